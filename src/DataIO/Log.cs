/*
 * Wraps one shared NLog logger behind static methods and prunes old log files from a folder. The
 * static constructor sets process environment variables for the app name, version and process id.
 * It then reconfigures NLog before fetching the logger, so NLog configuration that reads these
 * variables sees their values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using NLog;

namespace DataIO {

    public class Log {

        #region  Static
        public static NLog.Logger Instance { get; private set; }

        static Log() {            
            Environment.SetEnvironmentVariable("APPNAME", AppVersion.SHORTNAME);
            Environment.SetEnvironmentVariable("APPVERSION", AppVersion.Version);
            Environment.SetEnvironmentVariable("APPPID", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            NLog.LogManager.ReconfigExistingLoggers();
            
            Instance = NLog.LogManager.GetCurrentClassLogger();            
        }

        public static void Debug(string message)
        {
            Instance.Debug(message);
        }

        public static void Info(string message)
        {
            Instance.Info(message);
        }

        public static void Warn(string message)
        {
            Instance.Warn(message);
        }

        /// <summary>
        /// Only the exception's message is logged, not its type or stack trace; Error(Exception)
        /// does the same.
        /// </summary>
        public static void Warn(Exception ex)
        {
            Instance.Warn(ex.Message);
        }

        public static void Error(string message)
        {
            Instance.Error(message);
        }

        public static void Error(Exception ex)
        {
            Instance.Error(ex.Message);
        }

        /// <summary>
        /// Deletes top-level .log files whose last access time is more than seven days before the
        /// local current time; a missing folder does nothing.
        /// </summary>
        public static void RemoveOldLogFiles(string folder)
        {
            if (Directory.Exists(folder))
            {
                string[] files = Directory.GetFiles(folder, "*.log");
                DateTime now = DateTime.Now;
                var cutoff = now.AddDays(-7);                
                foreach (var f in files)
                {
                    var fi = new FileInfo(f);
                    if (fi.LastAccessTime < cutoff)
                    {
                        Log.Info("Delete log file: " + f);
                        fi.Delete();
                    }
                }
            }
        }

        #endregion
    }
}
