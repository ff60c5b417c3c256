/*
 * Reports the firmware interface of an IDP device as Connected only when a device object was
 * supplied and the inherited CanDoInterfaceOperations is true.
 */
using SolbeVo.Device_Discovery;
using SolbeVo.Ethernet.IDP;

namespace SolbeVo.Device_Interfaces.Ethernet
{
    public class IdpFirmwareInterface : BaseFirmwareInterface
    {
        /// <summary>
        /// Typed IdpDevice reference to the same object passed to the base constructor.
        /// </summary>
        protected IdpDevice _activeDevice;

        public IdpFirmwareInterface(IdpDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        public override InterfaceConnectionStatus GetConnectionStatus()
        {
            if (_activeDevice != null && CanDoInterfaceOperations)
                return InterfaceConnectionStatus.Connected;
            else
                return InterfaceConnectionStatus.NotConnected;
        }
    }
}
