using System;
using System.Net;

namespace SolbeVo.Device_Interfaces.Ethernet
{
    /// <summary>
    /// Helpers shared by the interfaces that reach a network device.
    /// </summary>
    public static class EthernetInterfaceUtilities
    {
        /// <summary>
        /// Makes the folder that uri names on the device's FTP server, and each folder above it,
        /// from the root down. A folder that is already there counts as made. Other FTP errors,
        /// such as a refused login, leave as the WebException for the caller to map.
        /// </summary>
        /// <returns>True once every folder is there.</returns>
        public static bool CreateFtpDirectory(string uri, string user, string password)
        {
            Uri target = new Uri(uri.Replace('\\', '/'));
            string folderUri = target.GetLeftPart(UriPartial.Authority);

            foreach (string folder in target.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folderUri += "/" + folder;
                FtpWebRequest ftpReq = (FtpWebRequest)WebRequest.Create(folderUri);
                ftpReq.Proxy = null;
                ftpReq.Credentials = new NetworkCredential(user, password);
                ftpReq.Method = WebRequestMethods.Ftp.MakeDirectory;
                try
                {
                    ftpReq.GetResponse().Close();
                }
                catch (WebException ex)
                {
                    FtpWebResponse response = ex.Response as FtpWebResponse;
                    if (response == null || response.StatusCode != FtpStatusCode.ActionNotTakenFileUnavailable)
                    {
                        throw;
                    }
                }
            }
            return true;
        }
    }
}
