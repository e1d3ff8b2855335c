using System;
using System.Net;

namespace DataIO {
    public static class FtpUtils {
        /// <summary>
        /// Logs in by listing the server's root; LoginSuccess is false on a refusal or any error,
        /// and Exception then holds the error.
        /// </summary>
        public static FtpOperationResult FtpLogin(string server, string username, string password, bool usePassive) {
            var result = new FtpOperationResult();
            try {
                var request = (FtpWebRequest)WebRequest.Create(new Uri(server));
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential(username, password);
                request.UsePassive = usePassive;
                request.Timeout = 5000;
                using (request.GetResponse()) {
                    result.LoginSuccess = true;
                }
            }
            catch (Exception ex) {
                result.Exception = ex;
            }

            return result;
        }
    }
}
