using System;
using System.IO;

namespace Telritor.Helpers
{
    public class InstallerLog
    {
        #region Private Fields

        private static readonly object logLock = new object();
        private static readonly string logFilePath = Path.Combine(Path.GetTempPath(), "TelritorInstaller.log");

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Appends one timestamped line to the installer's log file in the temp folder. Callers
        /// write from many threads at once, so the writes are serialised, and a failure to write
        /// is ignored, as the log is the only place it could be reported.
        /// </summary>
        public static void WriteToLogFile(string message, string second = "")
        {
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + message + second + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
