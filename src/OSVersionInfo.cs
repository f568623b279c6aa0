using System;

namespace Telritor.Solution
{
    public class OSVersionInfo
    {
        #region Properties

        /// <summary>
        /// The Windows name of the running system, for example "Windows 7" or "Windows 10".
        /// </summary>
        public static string Name
        {
            get
            {
                // Windows 8.1 and 10 give version 6.3 and 10 here only when the runtime reports
                // the true version. Otherwise they fall into an earlier branch or the fallback.
                Version version = Environment.OSVersion.Version;
                if (version.Major == 6 && version.Minor == 0)
                {
                    return "Windows Vista";
                }
                else if (version.Major == 6 && version.Minor == 1)
                {
                    return "Windows 7";
                }
                else if (version.Major == 6 && version.Minor == 2)
                {
                    return "Windows 8";
                }
                else if (version.Major == 6 && version.Minor == 3)
                {
                    return "Windows 8.1";
                }
                else if (version.Major == 10)
                {
                    // Windows 11 still reports major version 10. Only a build of 22000 or more
                    // tells it apart.
                    return version.Build >= 22000 ? "Windows 11" : "Windows 10";
                }

                // Any other version, such as 5.x or a non-Windows system, falls back to the
                // runtime's own text.
                return Environment.OSVersion.VersionString;
            }
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// One line describing the operating system, for the log.
        /// </summary>
        public static string SystemInformation()
        {
            // For example "OS : Windows 10 (Microsoft Windows NT 10.0.19045.0, 64-bit)".
            return "OS : " + Name + " (" + Environment.OSVersion.VersionString + ", " +
                   (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ")";
        }

        #endregion
    }
}
