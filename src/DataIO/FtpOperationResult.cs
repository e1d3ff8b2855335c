/*
 * Carries an FTP operation's success flags, a last-modified time and any caught exception.
 */
using System;

namespace DataIO {
    public class FtpOperationResult {
        public bool LoginSuccess { get; set; }
        public bool UploadSuccess { get; set; }
        public bool RemoteUriExists { get; set; }
        public DateTime LastModified { get; set; }
        public Exception Exception { get; set; }
    }
}
