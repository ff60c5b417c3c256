// SKELETON: to be written (USB issue).
using SolbeVo.Usb;

namespace SolbeVo.Device_Interfaces.USB
{
    public class UsbMassStorageConfigurationInterface : BaseConfigurationInterface
    {
        public UsbMassStorageConfigurationInterface(SytarexUsb.SytarexUsbDevice activeDevice) : base(activeDevice) { }
    }

    public class UsbMassStorageFirmwareInterface : BaseFirmwareInterface
    {
        public UsbMassStorageFirmwareInterface(SytarexUsb.SytarexUsbDevice activeDevice) : base(activeDevice) { }
    }
}
