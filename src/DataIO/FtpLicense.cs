/*
 * Checks a licence by logging in to each configured FTP server with the given credentials.
 */
using System;
using System.Runtime.CompilerServices;

namespace DataIO {
    public static class FtpLicense {
        /// <summary>
        /// The licence FTP servers, tried in turn.
        /// </summary>
        public static string[] Servers { get; set; } =
            {
                "ftp://203.0.113.10/",
                "ftp://license.ftphost.example/"
            };

        /// <summary>
        /// Tries servers in array order and stops at the first successful login. Returns false if
        /// none succeed or Servers is empty.
        /// </summary>
        public static bool Check(string username, string password) {
            var result = false;
            foreach (var s in Servers) {
                result = TestFtpServer(s, username, password);
                if (result) {
                    break;
                }
            }

            return result;
        }


        /// <summary>
        /// Tries FtpLogin with its last argument true, then with false if that fails; any exception
        /// counts as a failed login.
        /// </summary>
        private static bool TestFtpServer(string server, string username, string password) {
            var result = false;
            try {
                var r = FtpUtils.FtpLogin(server, username, password, true);
                if (!r.LoginSuccess) {
                    r = FtpUtils.FtpLogin(server, username, password, false);
                }

                result = r.LoginSuccess;
            }
            catch (Exception) {
                result = false;
            }

            return result;
        }
    }
}
