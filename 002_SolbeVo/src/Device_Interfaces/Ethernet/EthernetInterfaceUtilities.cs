// SKELETON: body to be written (FTP issue).
using System;

namespace SolbeVo.Device_Interfaces.Ethernet
{
    public static class EthernetInterfaceUtilities
    {
        public static bool CreateFtpDirectory(string uri, string user, string password) { throw new NotImplementedException(); }
    }
}
