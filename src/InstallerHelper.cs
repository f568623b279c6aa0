/*
 * Installer helpers for a Windows desktop product: moving aside or hashing files, hosting a local
 * HTTPS endpoint with Nancy, starting the Windows service, restarting Explorer, unregistering
 * shell extension assemblies via RegAsm, reading the installed version from Windows Installer
 * registry keys, and managing a self-signed localhost certificate. A thumbprint under
 * HKLM\SOFTWARE\Telritor links the certificate steps: GenerateAndInstallCert writes it,
 * AddSslcertUrlaclBinding and GetCertificteFromStore read it, and UninstallSSL reads then deletes
 * it. NancyStart and the netsh binding methods share NANCYPORTS_FOR_WIN_INSTALLER, so ReBindSSL
 * binds the ports the host tries. Most methods catch their own exceptions, log via InstallerLog,
 * and signal failure by return value.
 */
#region

using Microsoft.Win32;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Shell;
using Telritor.Helpers;
using Telritor.Helpers.Crypto;
using Telritor.Solution;

#endregion

namespace Telritor.Installer
{
    /// <summary>
    /// Mixes static helpers with one per-instance resource, the NancyHost created by NancyStart;
    /// disposing an instance disposes that host. Static state such as mIsNancyStarted, the port
    /// arrays and InstallerStatus is shared by every instance in the process.
    /// </summary>
    public class InstallerHelper : IDisposable
    {
        #region Public fields

        /// <summary>
        /// Passed to netsh as the appid when the certificate is bound to each installer port, so
        /// every binding made here carries this id.
        /// </summary>
        public const string CA_APPID = "{e3c8fd47-83c1-4110-88ac-09f585529a82}";
        /// <summary>
        /// Identifier handed to SingleInstance&lt;App&gt;.CheckIfInstanceRunning in
        /// IsTelritorAppRunning to detect an already running app.
        /// </summary>
        public const string WBUniqueAppID = @"WB56988C95-005E-4CAF-87A5-5CEB335ECF90";

        /// <summary>
        /// File names of the shell extension assemblies under WB_PROG_FILES that
        /// UnregisterShellIcons and UnRegisterContextMenu pass to RegAsm with /U.
        /// </summary>
        public const string WB_SHELL_OVERLAY_DLL = "Telritor.ShellOverlay.dll";
        public const string WB_SHELL_MENU_DLL = "Telritor.ShellMenu.dll";

        /// <summary>
        /// Windows Installer upgrade code; GetCurrentRegisteredVersion converts it to the packed
        /// registry form to find the installed product code.
        /// </summary>
        private const string WB_INSTALLER_UPGRADATION_KEY = @"{9BCFC08A-AC71-42EB-8032-4E29A6FF19DA}";
        /// <summary>
        /// Ports tried in order by NancyStart, where the first that starts wins;
        /// AddSslcertUrlaclBinding reserves and binds every one of them, so a host on any of them
        /// can serve HTTPS. Changing this list changes both the host and the bindings together.
        /// </summary>
        public static string[] NANCYPORTS_FOR_WIN_INSTALLER = { "9103", "5363", "12460", "13087", "19615", "24922" };
        /// <summary>
        /// Static, so one started host anywhere in the process makes NancyStart do nothing on every
        /// other instance; it is set before each port attempt and cleared when that attempt throws.
        /// </summary>
        public static bool mIsNancyStarted = false;
        /// <summary>
        /// ProgramFilesX86 resolves to the plain Program Files folder on 32-bit Windows, so this
        /// path works on both kinds of system.
        /// </summary>
        public static string WB_PROG_FILES = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Telritor");

        /// <summary>
        /// Key under HKLM, in the native registry view, that holds the certificate thumbprint
        /// (REG_WB_CERT_KEY) and the IsCheckInstallerVersion and DeveloperMsi values.
        /// </summary>
        public const string REG_WB_KEY = @"SOFTWARE\Telritor";
        public const string REG_WB_CERT_KEY = "CertThumbPrintInstaller";

        /// <summary>
        /// Friendly name stamped on the generated certificate; UninstallSSL also removes by this
        /// name, which catches certificates whose thumbprint is no longer recorded in the registry.
        /// </summary>
        public const string CERT_FRIENDLY_NAME = "TelritorInstaller";

        /// <summary>
        /// Opened under HKLM; each subkey name is an upgrade code in packed form, and its value
        /// names are the packed product codes installed under it.
        /// </summary>
        private const string UpgradeCodeRegistryKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";

        /// <summary>
        /// Service name used by every ServiceController here, both for starting the service and for
        /// sending it custom control codes.
        /// </summary>
        private static string WB_WIN_SERVICE_NAME = "Telritor Service";

        #endregion

        #region Private Fields

        // Telritor product code for Guid Formatted like xx-xx-xx-xx-xx-xx-xx-xx-xx-xx
        private static readonly int[] GuidRegistryFormatPattern = new[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };
        /// <summary>
        /// Number of full uninstall, generate and bind rounds ReBindSSL makes before giving up.
        /// </summary>
        private const int maxBindSslWithAppRetryCount = 3;

        /// <summary>
        /// Assigned only in NancyStart and set back to null when a port attempt throws, so the next
        /// port builds a fresh host.
        /// </summary>
        private NancyHost nancyHost = null;

        #endregion

        #region Public Fields

        /// <summary>
        /// Ports of the Windows service's own endpoint, tried in order by
        /// TelritorServiceForAutoLaunchWithCredentialsNancyCall; each is one below the installer
        /// port at the same index, so the two hosts never share a port.
        /// </summary>
        public static string[] NANCYPORTS_FOR_WIN_SERVICE = { "9102", "5362", "12459", "13086", "19614", "24921" };

        #endregion

        #region Properties

        public static string InstallerStatus { get; set; }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Deletes a file; if deletion throws, for example on a locked or read-only file, it moves
        /// the file to a free numbered name beside it instead, which frees the original path when
        /// the move succeeds. A missing file is a no-op and nothing is thrown to the caller.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            try
            {
                InstallerLog.WriteToLogFile("Deletefile : " + Path.GetFileName(filePath));

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    InstallerLog.WriteToLogFile("DeleteFile Failed to delete file : " + Path.GetFileName(filePath) +
                                                "  Exception - " + ex);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // The original still exists at this moment, so
                        // GetDestinationFileFolderName yields a numbered name such as "a (1).log"
                        // for "a.log".
                        File.Move(filePath, GetDestinationFileFolderName(filePath));
                    }
                }
                catch (Exception extmp)
                {
                    InstallerLog.WriteToLogFile("DeleteFile(string filePath) Failed to rename file : " +
                                                Path.GetFileName(filePath) + "  Exception - " + extmp);
                }
            }
        }

        /// <summary>
        /// Returns the first path used by neither a file nor a directory, built from the given path
        /// plus " (n)". For C:\x\a.log with both a.log and "a (1).log" present: base is C:\x\a and
        /// the extension .log; C:\x\a.log and "C:\x\a (1).log" are taken, so the result is "C:\x\a
        /// (2).log". A free path is returned unchanged.
        /// </summary>
        public static string GetDestinationFileFolderName(string destinationPath)
        {
            string baseFileName = Path.GetDirectoryName(destinationPath) + Path.DirectorySeparatorChar +
                                  Path.GetFileNameWithoutExtension(destinationPath);
            var counter = 1;

            string fileExtension = Path.GetExtension(destinationPath);
            // A name without a dot has an empty extension, so readme becomes "readme (1)".
            if (string.IsNullOrEmpty(fileExtension))
            {
                fileExtension = string.Empty;
            }

            string newFilePath = baseFileName + fileExtension;
            while (File.Exists(newFilePath) || Directory.Exists(newFilePath))
            {
                string tryPath = string.Format("{0} ({1})", baseFileName, counter++);
                newFilePath = tryPath + fileExtension;
            }

            return newFilePath;
        }

        /// <summary>
        /// Opens the file for exclusive read/write and closes it at once; any IOException counts as
        /// locked. FileNotFoundException derives from IOException, so a missing file also gives
        /// true, while other exceptions such as access denied are not caught here.
        /// </summary>
        private bool IsFileLocked(string filename)
        {
            var info = new FileInfo(filename);
            FileStream fStream = null;
            try
            {
                using (fStream = info.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException ex)
            {
                InstallerLog.WriteToLogFile("IsFileLocked : Exception - " + ex);
                return true;
            }
            finally
            {
                if (fStream != null)
                {
                    fStream.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the whole file text, or an empty string on any error, so an unreadable file and
        /// an empty file look the same to the caller.
        /// </summary>
        public static string ReadFile(string filePath)
        {
            try
            {
                return File.ReadAllText(filePath);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Dispatches on hashType; SHA1_HASH delegates to Sha1HashGenerate with retryCount attempts
        /// and the yield between steps enabled.
        /// </summary>
        public string GenerateHash(string filePath, int retryCount, HashType hashType = HashType.SHA1_HASH)
        {
            var hashValue = string.Empty;

            switch (hashType)
            {
                case HashType.SHA1_HASH:
                    hashValue = Sha1HashGenerate(filePath, retryCount, true);
                break;
                case HashType.SHA1_HASHOF_PIECEHASH:
                break;
                case HashType.SHA1_PIECEBYPIECE_HASH:
                break;
            }

            return hashValue;
        }

        /// <summary>
        /// Returns the lowercase hex SHA-1 of the file, 40 characters with no dashes, or an empty
        /// string when the file is absent, retryCount is zero or every attempt fails. IOExceptions
        /// such as a sharing violation are retried after 200 ms, up to retryCount times in all; any
        /// other exception stops at once.
        /// </summary>
        private string Sha1HashGenerate(string filePath, int retryCount, bool IsSleepRequired = true)
        {
            if (!FileExists(filePath))
            {
                return string.Empty;
            }

            var hashValue = string.Empty;
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    // FileShare.ReadWrite lets the hash be taken while another process still has
                    // the file open for writing.
                    using (
                        var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                        )
                    {
                        var sha1 = SHA1.Create();
                        sha1.ComputeHash(fileStream);
                        // BitConverter gives text like "A1-B2-C3"; removing dashes and lowering
                        // turns it into "a1b2c3".
                        hashValue = BitConverter.ToString(sha1.Hash).Replace("-", string.Empty).ToLower();
                        if (IsSleepRequired)
                        {
                            // Sleep(0) only gives up the rest of the time slice to other ready
                            // threads.
                            Thread.Sleep(0);
                        }

                        // Leaves the retry loop after the first successful hash.
                        break;
                    }
                }
                catch (IOException ex)
                {
                    InstallerLog.WriteToLogFile("Sha1HashGenerate : Exception1 - " + ex + " FilePath : " + filePath);
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("Sha1HashGenerate : Exception - " + ex + " FilePath : " + filePath);
                    return string.Empty;
                }
            }

            return hashValue;
        }

        /// <summary>
        /// Reports whether something is present at path. When File.Exists says no, the attributes
        /// are read directly: a missing path throws and gives false, while an existing entry counts
        /// only if its Archive attribute is set. Access denied is treated as present, so callers
        /// such as Sha1HashGenerate go on and try to open it.
        /// </summary>
        public static bool FileExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return true;
                }
                else
                {
                    var attr = File.GetAttributes(path);
                    File.GetAttributes(path);

                    var isFileExist = (attr & FileAttributes.Archive) == FileAttributes.Archive;
                    return isFileExist;
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                InstallerLog.WriteToLogFile("FileExists : Exception1 - " + uae + " FilePath : " + path);
                return true;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("FileExists : Exception2 - " + ex + " FilePath : " + path);
                return false;
            }
        }

        /// <summary>
        /// Delegates to AddExceptionInFirefox and writes start and end times to the console.
        /// </summary>
        public static void RegisterCertExceptionInFirefox()
        {
            Console.WriteLine("RegisterCertExceptionInFirefox Time for execution");
            Console.WriteLine("RegisterCertExceptionInFirefox Start time : " + DateTime.Now);
            var af = new AddExceptionInFirefox();
            af.AddExceptionInFirefoxFile();
            Console.WriteLine("RegisterCertExceptionInFirefox End time : " + DateTime.Now);
        }

        #endregion

        #region Nancy Host

        /// <summary>
        /// Starts one self-hosted HTTPS Nancy listener, trying NANCYPORTS_FOR_WIN_INSTALLER in
        /// order and stopping at the first port whose start succeeds. Does nothing while
        /// mIsNancyStarted is set. A port that throws is logged and the next one is tried; if all
        /// fail, the flag ends false and nancyHost null. No exception escapes.
        /// </summary>
        public void NancyStart()
        {
            try
            {
                if (!mIsNancyStarted)
                {
                    InstallerLog.WriteToLogFile("Starting Nancy Server - NancyStart - InstallerHelper");
                    for (var i = 0; i < NANCYPORTS_FOR_WIN_INSTALLER.Length; i++)
                    {
                        try
                        {
                            mIsNancyStarted = true;
                            var str = "https://localhost:" + NANCYPORTS_FOR_WIN_INSTALLER[i] + "/";
                            var hostConfig = new HostConfiguration()
                            {
                                RewriteLocalhost = false,
                                UrlReservations = new UrlReservations()
                                {
                                    CreateAutomatically = true
                                }
                            };

                            // A host kept from an earlier successful start is reused and only
                            // logged again.
                            if (nancyHost == null)
                            {
                                nancyHost = new NancyHost(hostConfig, new Uri(str));
                                nancyHost.Start();
                            }

                            System.Console.WriteLine("Started Nancy Server - On Port : " +
                                                     NANCYPORTS_FOR_WIN_INSTALLER[i] + " :: " + DateTime.Now);
                            InstallerLog.WriteToLogFile("Started Nancy Server - On Port : " +
                                                        NANCYPORTS_FOR_WIN_INSTALLER[i] + " :: " + DateTime.Now);
                            break;
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine("Not able to start Nancy Server - On Port : " +
                                                     NANCYPORTS_FOR_WIN_INSTALLER[i] + " Exception : " + ex);
                            InstallerLog.WriteToLogFile("Not able to start Nancy Server - On Port : " +
                                                        NANCYPORTS_FOR_WIN_INSTALLER[i] + " Exception : " + ex);
                            // Clearing both lets the next iteration build a new host for the next
                            // port.
                            mIsNancyStarted = false;
                            nancyHost = null;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops and disposes the host if NancyStart created one; failures are only logged.
        /// </summary>
        public void NancyStop()
        {
            try
            {
                if (nancyHost != null)
                {
                    nancyHost.Stop();
                    nancyHost.Dispose();
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("NancyStop : Exception : " + ex);
            }
        }

        #endregion

        #region StartService

        /// <summary>
        /// Starts the Windows service unless it is already Running or StartPending, then blocks up
        /// to waitTime seconds for Running. A timeout, a missing service or a lack of rights is
        /// logged and swallowed, so callers that need the outcome check the status again
        /// afterwards, as LaunchTelritorApp does.
        /// </summary>
        public static void StartServiceWithAdmin(double waitTime)
        {
            try
            {
                try
                {
                    // Thread.Name can be set only once per thread; the guard and the empty catch
                    // keep a thread that already has a name from failing here.
                    if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
                    {
                        Thread.CurrentThread.Name = "StartServiceWithAdmin";
                    }
                }
                catch (Exception ex)
                {
                }

                InstallerLog.WriteToLogFile("Starting Telritor services - StartServiceWithAdmin - InstallerHelper");
                var serviceController = new ServiceController(WB_WIN_SERVICE_NAME);
                if (serviceController.Status != ServiceControllerStatus.Running &&
                    serviceController.Status != ServiceControllerStatus.StartPending)
                {
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(waitTime));
                }

                InstallerLog.WriteToLogFile("Starting Telritor services - StartServiceWithAdmin - InstallerHelper - End");
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("StartServiceWithAdmin : Exception - " + ex);
            }
        }

        #endregion


        #region Admin Execution methods

        /// <summary>
        /// Order matters: both shell extension assemblies are unregistered first, then Explorer is
        /// killed so the running shell drops the extensions it has loaded and comes back without
        /// them. The result of each step is not checked.
        /// </summary>
        public static void UnregisterShellAndRestartExp()
        {
            InstallerLog.WriteToLogFile("UnregisterShellAndRestartExp : Started");
            UnregisterShellIcons();
            UnRegisterContextMenu();
            KillExplorer();
            InstallerLog.WriteToLogFile("UnregisterShellAndRestartExp : Ended");
        }

        /// <summary>
        /// Calls RegisterDll with register false, which runs RegAsm /U on the overlay assembly.
        /// </summary>
        public static bool UnregisterShellIcons()
        {
            try
            {
                InstallerLog.WriteToLogFile("UnregisterShellIcons : Started");
                var dllPath = Path.Combine(WB_PROG_FILES, WB_SHELL_OVERLAY_DLL);
                var result = RegisterDll(dllPath, false);
                return result;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("UnregisterShellIcons : Exception - " + ex);
                return false;
            }
        }

        public static bool UnRegisterContextMenu()
        {
            try
            {
                var dllPath = Path.Combine(WB_PROG_FILES, WB_SHELL_MENU_DLL);
                var result = RegisterDll(dllPath, false);
                return result;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("UnRegisterContextMenu : Exception - " + ex);
                return false;
            }
        }

        /// <summary>
        /// Builds an elevated cmd line that runs RegAsm on the assembly. With register false on a
        /// 64-bit OS the argument looks like /C
        /// &lt;Windows&gt;\Microsoft.NET\Framework64\&lt;version&gt;\RegAsm.exe "&lt;dll&gt;" /U;
        /// register true appends /codebase instead. The result comes from ProcessRunner, which is
        /// true once cmd has run, not whether RegAsm succeeded.
        /// </summary>
        private static bool RegisterDll(string dllPath, bool register)
        {
            try
            {
                var path = "\"" + dllPath + "\"";
                var regAsmPath = "/C " + Path.Combine(GetFrameWorkPath(), "RegAsm.exe") + " " + path;
                if (register)
                {
                    regAsmPath += " /codebase";
                }
                else
                {
                    regAsmPath += " /U";
                }

                // 32-bit Windows has no Framework64 folder, so any such segment is turned back
                // into Framework.
                if (!Environment.Is64BitOperatingSystem)
                {
                    regAsmPath = regAsmPath.Replace("Framework64", "Framework");
                }

                var result = ProcessRunner(regAsmPath);
                return result;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("RegisterDll : Exception - " + ex);
                return false;
            }
        }

        /// <summary>
        /// Takes the runtime folder of the current CLR and moves it to the Framework64 sibling on a
        /// 64-bit OS, so even a 32-bit installer reaches the 64-bit RegAsm and registers the
        /// assembly for 64-bit processes.
        /// </summary>
        private static string GetFrameWorkPath()
        {
            var fwPath = RuntimeEnvironment.GetRuntimeDirectory();
            if (Environment.Is64BitOperatingSystem && !fwPath.Contains("Framework64"))
            {
                fwPath = fwPath.Replace("Framework", "Framework64");
            }

            return fwPath;
        }

        /// <summary>
        /// Runs cmd.exe with the given arguments through the shell with the runas verb, hidden,
        /// from the System folder, optionally waiting for exit. Returns true once the process was
        /// started (and waited for), whatever its exit code; a declined elevation prompt or any
        /// start failure throws inside and gives false.
        /// </summary>
        private static bool ProcessRunner(string cmdArgument, bool wait = true)
        {
            try
            {
                InstallerLog.WriteToLogFile("Admin Process Starting : " + cmdArgument + " IsWait : " + wait);
                var procStartInfo = new ProcessStartInfo();
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // The runas verb is honoured only when UseShellExecute is true; this also means
                // output cannot be redirected here, which is why the binding step uses
                // ProcessRunner2.
                procStartInfo.UseShellExecute = true;
                procStartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
                procStartInfo.Verb = "runas";

                procStartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                procStartInfo.Arguments = cmdArgument;

                using (var wbProcess = Process.Start(procStartInfo))
                {
                    if (wait)
                    {
                        wbProcess.WaitForExit();
                    }
                }

                InstallerLog.WriteToLogFile("Admin Process End : " + cmdArgument);
                return true;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("ProcessRunner1 : Exception - " + ex);
                return false;
            }
        }

        /// <summary>
        /// Starts the service (up to 60 s), sends it the custom StartExp control code, then checks
        /// once a second, up to 10 checks, for an explorer process. Returns true on failure,
        /// meaning no explorer after all checks or an exception. For example, explorer appearing on
        /// the third check logs count 2 and returns false.
        /// </summary>
        private static bool StartExplorerUsingService()
        {
            bool hasError = true;
            int count = 0;
            try
            {
                StartServiceWithAdmin(60);
                ServiceController srvController = new ServiceController(WB_WIN_SERVICE_NAME);
                // The service acts on this control code; the installer itself only waits to see an
                // explorer process appear.
                srvController.ExecuteCommand((int)WBServiceCommands.StartExp);

                for (count = 0; count < 10; count++)
                {
                    var proc = Process.GetProcesses().Where(p => p.ProcessName == "explorer").ToList();
                    if (proc == null || proc.Count == 0)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        hasError = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                hasError = true;
                InstallerLog.WriteToLogFile("Could not start explorer using Telritor window service. Exception - " + ex);
            }

            InstallerLog.WriteToLogFile("StartExplorerUsingService Status : " + (!hasError ? "true" : "false") + " Check Status count in seconds : " + count);
            return hasError;
        }

        /// <summary>
        /// Kills every explorer process, waits 5 s, then polls once a second, up to 10 polls, for
        /// Windows to restart it. If none is running afterwards, it asks the service to start
        /// Explorer. Returns true on failure. When a kill throws, polling and the service fallback
        /// are skipped and true is returned; any other exception falls back to starting
        /// explorer.exe from this process.
        /// </summary>
        public static bool KillExplorer()
        {
            bool hasError = false;
            try
            {
                var procs = Process.GetProcesses().Where(p => p.ProcessName == "explorer").ToList();
                if (procs != null && procs.Count > 0)
                {
                    InstallerLog.WriteToLogFile("Explorer is running, try to auto start explorer using killExplorer. Count : " + procs.Count);
                    foreach (var proc in procs)
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("KillExplorer : Exception - " + ex);
                            hasError = true;
                        }
                    }

                    // Gives Windows time to restart Explorer on its own, after every copy has
                    // died, before polling begins.
                    Thread.Sleep(5000);
                    if (!hasError)
                    {
                        int tmpCount = 0;
                        for (tmpCount = 0; tmpCount < 10; tmpCount++)
                        {
                            procs = Process.GetProcesses().Where(p => p.ProcessName == "explorer").ToList();
                            if (procs != null && procs.Count > 0)
                            {
                                break;
                            }

                            Thread.Sleep(1000);
                        }

                        // tmpCount is the index of the poll where Explorer was seen, so seeing it
                        // on the first poll logs 1 Sec, while never seeing it leaves tmpCount at
                        // 10 and logs 11 Sec.
                        InstallerLog.WriteToLogFile("KillExplorer : Auto Restart wait - " + (tmpCount + 1) + " Sec");
                    }
                }

                // Also reached when no Explorer was running to begin with, so that case starts one
                // through the service as well.
                if (!hasError)
                {
                    procs = Process.GetProcesses().Where(p => p.ProcessName == "explorer").ToList();
                    if (procs == null || procs.Count == 0)
                    {
                        InstallerLog.WriteToLogFile("KillExplorer : Telritor window service is called to start explorer. ");
                        hasError = StartExplorerUsingService();
                    }
                }
            }
            catch (Exception ex)
            {
                hasError = true;
                InstallerLog.WriteToLogFile("KillExplorer : Starting explorer using installer. This will create issue related to system \r\n" +
                                            "tray icon. User must have to restart application. Provide reboot message here to user as msi may not have given reboot exitcode so at least we must give this message. : " + ex);
                try
                {
                    // Fallback when anything above threw: Explorer is started directly by the
                    // installer process.
                    Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
                }
                catch (Exception exx)
                {
                    InstallerLog.WriteToLogFile("KillExplorer : Exception while starting explorer manually in Admin mode - " + exx);
                }
            }

            return hasError;
        }

        /// <summary>
        /// Kills every process named Telritor. The result is overwritten per process, true after a
        /// successful kill and false after a failed one, so it reflects the last process tried.
        /// With no matching process it stays true, and an error while listing processes gives
        /// false.
        /// </summary>
        public static bool KillApp()
        {
            bool hasError = true;
            try
            {
                var procs = Process.GetProcesses().Where(p => p.ProcessName == "Telritor").ToList();
                if (procs != null)
                {
                    InstallerLog.WriteToLogFile("Running Telritor app found. Trying to kill its process. ");
                    foreach (var proc in procs)
                    {
                        try
                        {
                            proc.Kill();
                            hasError = true;
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("KillApp() : " + ex);
                            hasError = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("KillApp() : " + ex);
                hasError = false;
            }

            return hasError;
        }

        #endregion 

        #region Nancy Port method to call respective API's

        public static string SendCloseApplicationCommandToNancy(string AppDataLocationForSchedular, ref string targetDirectory, ref string nancyPort)
        {
            string result = "Failed";
            try
            {
                using (var client = new WebClient())
                {
                    GetTargetDirectoryAndNancyPort(AppDataLocationForSchedular, ref targetDirectory, ref nancyPort);
                    if (!string.IsNullOrEmpty(nancyPort))
                    {
                        result =
                            client.DownloadString("https://localhost:" + nancyPort + "/closeApp/");
                    }
                    else
                    {
                        result = client.DownloadString("https://localhost:9101/closeApp/");
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("SendCloseApplicationCommandToNancy() : " + ex);
                result = "Failed";
            }

            return result;
        }

        /// <summary>
        /// Reads &lt;root&gt;\Telritor\currentuser.wbee, where root is the given folder or the
        /// roaming AppData folder, and splits its text on "##$##". For "C:\Data##$##9101",
        /// targetDir becomes "c:\data" and nancyPort "9101". Empty parts leave the ref values as
        /// passed; a missing file, or text with no second part, is logged, the latter only after
        /// targetDir has been set.
        /// </summary>
        public static void GetTargetDirectoryAndNancyPort(string appDataLocationForSchedular, ref string targetDir,
            ref string nancyPort)
        {
            try
            {
                string[] seperator = { "##$##" };
                // Path.Combine with a single argument returns it unchanged.
                var appdataPath = string.IsNullOrEmpty(appDataLocationForSchedular)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
                    : appDataLocationForSchedular;
                string userInfoFile = Path.Combine(appdataPath, "Telritor", "currentuser.wbee");
                var userInfo = string.Empty;
                using (var sr = new StreamReader(userInfoFile, Encoding.UTF8))
                {
                    userInfo = sr.ReadToEnd();
                }

                if (string.IsNullOrEmpty(userInfo) || string.IsNullOrWhiteSpace(userInfo))
                {
                    return;
                }

                try
                {
                    // StringSplitOptions.None keeps empty parts, so the port stays in the second
                    // slot even when the directory part is empty.
                    var userInfos = userInfo.Split(seperator, StringSplitOptions.None);
                    if (userInfos != null && !string.IsNullOrEmpty(userInfos[0]))
                    {
                        targetDir = userInfos[0].ToLowerInvariant();
                    }

                    if (userInfos != null && !string.IsNullOrEmpty(userInfos[1]))
                    {
                        nancyPort = userInfos[1].ToLowerInvariant();
                    }
                }
                catch (Exception ex1)
                {
                    InstallerLog.WriteToLogFile("Exception1 in GetTargetDirectoryAndNancyPort : " + ex1);
                    return;
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception2 in GetTargetDirectoryAndNancyPort : " + ex);
            }
        }

        /// <summary>
        /// Asks SingleInstance&lt;App&gt; whether an instance registered under WBUniqueAppID exists
        /// and calls its Cleanup either way; only when none is found does it fall back to pinging
        /// the app's HTTP endpoint.
        /// </summary>
        public static bool IsTelritorAppRunning(string appDataLocationForSchedular, string nancyPort)
        {
            var isWindowCreated = SingleInstance<App>.CheckIfInstanceRunning(WBUniqueAppID);
            SingleInstance<App>.Cleanup();
            if (isWindowCreated)
            {
                return true;
            }

            return IsTelritorApRunningChkByNancy(appDataLocationForSchedular, nancyPort);
        }

        /// <summary>
        /// Any successful GET of /PingTelritor on the given port, or on 9101 when the port is
        /// empty, means running, and the body is ignored. A WebException, including refused
        /// connections and certificate errors, means not running; other exceptions are not caught.
        /// </summary>
        public static bool IsTelritorApRunningChkByNancy(string appDataLocationForSchedular, string nancyPort)
        {
            try
            {
                using (var client = new WebClient())
                {
                    if (!string.IsNullOrEmpty(nancyPort))
                    {
                        var result =
                            client.DownloadString("https://localhost:" + nancyPort + "/PingTelritor");
                    }
                    else
                    {
                        var result = client.DownloadString("https://localhost:9101/PingTelritor");
                    }
                }
            }
            catch (WebException ex)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Get Installed Version

        /// <summary>
        /// Looks up the installed product's DisplayVersion: the upgrade code is mapped to the
        /// single installed product code, then the Uninstall entry named {PRODUCTCODE} is read.
        /// Returns an empty string when there is no product, several products
        /// (isManyProductCodeExist set true), no Uninstall entry, no DisplayVersion, or any
        /// exception.
        /// </summary>
        public static string GetCurrentRegisteredVersion(ref bool isManyProductCodeExist)
        {
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            try
            {
                var version = string.Empty;
                // Getting product code from upgradation code
                var key = GetUpgradeCode(new Guid(WB_INSTALLER_UPGRADATION_KEY.ToLower()), ref isManyProductCodeExist).ToString();
                if (string.IsNullOrEmpty(key))
                {
                    InstallerLog.WriteToLogFile("GetCurrentRegisteredVersion : No product code found or get null. ");
                    return string.Empty;
                }

                var telritorProductKeyPath = string.Empty;
                // On 64-bit Windows the 32-bit Uninstall entries sit under Wow6432Node in the
                // 64-bit view, so that path is opened explicitly; the product is therefore looked
                // up as a 32-bit install on such systems.
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    telritorProductKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    telritorProductKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                }

                // Builds a path such as ...\Uninstall\{12345678-9ABC-DEF0-1234-56789ABCDEF0}.
                telritorProductKeyPath = telritorProductKeyPath + "\\{" + key.ToUpper() + "}";
                subKey = regKey.OpenSubKey(telritorProductKeyPath);

                if (subKey == null)
                {
                    InstallerLog.WriteToLogFile("GetCurrentRegisteredVersion : No product code found or get null. Product Key : " + telritorProductKeyPath);
                    return version;
                }

                object objDisplayVersion = subKey.GetValue("DisplayVersion");
                if (objDisplayVersion != null)
                {
                    version = objDisplayVersion.ToString();
                    InstallerLog.WriteToLogFile("DisplayVersion : " + version);
                    return version;
                }
                else
                {
                    InstallerLog.WriteToLogFile("GetCurrentRegisteredVersion : DisplayVersion " + telritorProductKeyPath + " not found.");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception in GetCurrentRegisteredVersion : " + ex);
                return string.Empty;
            }
            finally
            {
                if (regKey != null)
                    regKey.Dispose();

                if (subKey != null)
                    subKey.Dispose();
            }
        }

        /// <summary>
        /// Finds the product code registered under an upgrade code: it scans UpgradeCodes for the
        /// subkey whose name ends with the packed form of upgradeGuid. If that subkey has a
        /// 32-character value name and exactly one value in all, the name is unpacked and returned
        /// with isManyProductCodeExist false; with several values the flag is set true and null is
        /// returned. No match, a missing key or an exception gives null.
        /// </summary>
        public static Guid? GetUpgradeCode(Guid upgradeGuid, ref bool isManyProductCodeExist)
        {
            RegistryKey regkey = null;
            RegistryKey regSubkey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                // 32-bit : SOFSTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes
                // 64-bit : SOFSTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes
                regSubkey = regkey.OpenSubKey(UpgradeCodeRegistryKey);
                if (regSubkey == null)
                {
                    InstallerLog.WriteToLogFile("Key not found : SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes");
                    return null;
                }

                // Packed form, lowercased because the key path it is compared with is lowercased
                // too.
                string stringUpgradeCode = ConvertToRegistryFormat(upgradeGuid);
                stringUpgradeCode = stringUpgradeCode.ToLower();
                foreach (string subKeyName in regSubkey.GetSubKeyNames())
                {
                    using (RegistryKey productCodes = regSubkey.OpenSubKey(subKeyName))
                    {
                        // RegistryKey.ToString gives the full path, such as
                        // HKEY_LOCAL_MACHINE\...\UpgradeCodes\<name>, so EndsWith in effect
                        // matches on the subkey name.
                        if (productCodes != null && productCodes.ToString().ToLower().EndsWith(stringUpgradeCode))
                        {
                            if (productCodes.GetValueNames().Any(s =>
                            {
                                return s.Length == 32;
                            }))
                            {
                                var subValues = productCodes.GetValueNames();
                                if (subValues.Length == 1)
                                {
                                    isManyProductCodeExist = false;
                                    return
                                        ConvertFromRegistryFormat(subValues.FirstOrDefault(s => s.Length == 32));
                                }
                                else if (subValues.Length > 1)
                                {
                                    isManyProductCodeExist = true;
                                    InstallerLog.WriteToLogFile("GetUpgradeCode(). More then one product key found.");
                                    return null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception in GetUpgradeCode : " + ex);
            }
            finally
            {
                if (regSubkey != null)
                    regSubkey.Dispose();

                if (regkey != null)
                    regkey.Dispose();
            }

            InstallerLog.WriteToLogFile("GetUpgradeCode(). No product key found.");
            return null;
        }

        /// <summary>
        /// Packs a GUID into the form Windows Installer uses for registry names, using Reverse with
        /// the 8, 4, 4 and eight 2-character groups.
        /// </summary>
        private static string ConvertToRegistryFormat(Guid productCode)
        {
            return Reverse(productCode, GuidRegistryFormatPattern);
        }

        /// <summary>
        /// Unpacks a 32-character registry name back to a GUID. Reversing the same groups twice
        /// restores the original order, so Reverse is its own inverse here, and Guid.Parse accepts
        /// 32 hex digits without hyphens. Anything that is not exactly 32 characters throws
        /// FormatException.
        /// </summary>
        private static Guid ConvertFromRegistryFormat(string upgradeCode)
        {
            if (upgradeCode == null || upgradeCode.Length != 32)
            {
                throw new FormatException("Product code was in an invalid format");
            }

            upgradeCode = Reverse(upgradeCode, GuidRegistryFormatPattern);
            return Guid.Parse(upgradeCode);
        }

        /// <summary>
        /// Drops hyphens from the value's text, then reverses each consecutive group whose lengths
        /// come from pattern. For 12345678-9abc-def0-1234-56789abcdef0, the groups 12345678, 9abc,
        /// def0, 12, 34, 56, 78, 9a, bc, de, f0 become 87654321cba90fed21436587a9cbed0f. The
        /// pattern lengths must not add up to more than the text length, 32 here, or Substring
        /// throws.
        /// </summary>
        private static string Reverse(object value, params int[] pattern)
        {
            string stringValue = value.ToString().Replace("-", "");

            var result = new StringBuilder();
            int start = 0;
            foreach (int length in pattern)
            {
                result.Append(new string(stringValue.Substring(start, length).Reverse().ToArray()));
                start += length;
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns 0 only when HKLM\SOFTWARE\Telritor has IsCheckInstallerVersion and it parses to
        /// 0. A missing key, a missing value, any other number or a non-numeric value gives 1; the
        /// missing-key and non-numeric cases pass through a logged exception.
        /// </summary>
        public static int IsCheckInstallerVersion()
        {
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                subKey = regKey.OpenSubKey(REG_WB_KEY);
                object isCheckInstallerVersion = subKey.GetValue("IsCheckInstallerVersion");
                if (isCheckInstallerVersion != null)
                {
                    if (Convert.ToInt32(isCheckInstallerVersion.ToString()) == 0)
                    {
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("IsCheckInstallerVersion() : " + ex);
            }
            finally
            {
                if (regKey != null)
                    regKey.Dispose();

                if (subKey != null)
                    subKey.Dispose();
            }

            return 1;
        }

        /// <summary>
        /// Returns the DeveloperMsi string from HKLM\SOFTWARE\Telritor, or an empty string when the
        /// key or value is missing or reading fails; only a non-empty value is logged.
        /// </summary>
        public static string GetDeveloperMsi()
        {
            var developerMsi = string.Empty;
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                subKey = regKey.OpenSubKey(REG_WB_KEY);
                object objDeveloperMsi = subKey.GetValue("DeveloperMsi");
                if (objDeveloperMsi != null)
                {
                    developerMsi = objDeveloperMsi.ToString();
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("GetDeveloperMsi() : " + ex);
            }
            finally
            {
                if (subKey != null)
                    subKey.Dispose();

                if (regKey != null)
                    regKey.Dispose();
            }

            if (!string.IsNullOrEmpty(developerMsi))
            {
                InstallerLog.WriteToLogFile("DeveloperMsi : " + developerMsi);
            }

            return developerMsi;
        }

        #endregion

        #region Certificate Code

        /// <summary>
        ///     To install SSL
        ///     1. Call Unbind ssl from app and certificate to ensure we should not register multiple certificates.
        ///     2. Create a certificate if not present
        ///     3. Bind it to our app to enable secure web communication
        /// </summary>
        public static void InstallSSL()
        {
            Console.WriteLine("InstallSSL Time for execution");
            Console.WriteLine("InstallSSL Start time : " + DateTime.Now);
            ReBindSSL();
            Console.WriteLine("InstallSSL End time : " + DateTime.Now);
        }

        // Bind and unbind can be used for SSL repairng...
        public static void ReBindSSL()
        {
            // Each round removes old bindings and certificates, creates and trusts a fresh
            // certificate, then binds it to every installer port, for up to
            // maxBindSslWithAppRetryCount rounds. It stops after the first round whose binding
            // succeeds, or at once when a netsh process could not be started at all.
            InstallerLog.WriteToLogFile("ReBindSSL");
            // Initialised true once and turned false only by ProcessRunner2, when starting cmd
            // throws.
            bool isProcessExecuted = true;

            for (int certBindRetry = 0; certBindRetry < maxBindSslWithAppRetryCount; certBindRetry++)
            {
                Console.WriteLine("UninstallSSL Time for execution");
                Console.WriteLine("UninstallSSL Start time : " + DateTime.Now);
                UninstallSSL();
                Console.WriteLine("UninstallSSL End time : " + DateTime.Now);
                Console.WriteLine("GenerateAndInstallCert Time for execution");
                Console.WriteLine("GenerateAndInstallCert Start time : " + DateTime.Now);
                GenerateAndInstallCert();
                Console.WriteLine("GenerateAndInstallCert End time : " + DateTime.Now);
                Console.WriteLine("AddSslcertUrlaclBinding Time for execution");
                Console.WriteLine("AddSslcertUrlaclBinding Start time : " + DateTime.Now);
                var isCertBindSuccessfull = AddSslcertUrlaclBinding(ref isProcessExecuted);

                Console.WriteLine("AddSslcertUrlaclBinding End time : " + DateTime.Now);
                if (!isProcessExecuted)
                {
                    return;
                }

                InstallerLog.WriteToLogFile("ReBindSSL\n certBindRetry = " + certBindRetry + " IsCertBindSuccessfull: " + isCertBindSuccessfull + "\n");
                if (isCertBindSuccessfull)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Creates the self-signed certificate, re-imports it so its private key lives in a
        /// persisted machine key container, trusts it in LocalMachine Root under
        /// CERT_FRIENDLY_NAME, and records its thumbprint for later binding and removal. A null
        /// certificate ends the method early; exceptions are logged.
        /// </summary>
        private static void GenerateAndInstallCert()
        {
            try
            {
                InstallerLog.WriteToLogFile("GenerateAndInstallCert");
                var cert = GenerateCert();

                // let us generate one certificate
                if (cert == null)
                {
                    InstallerLog.WriteToLogFile("Could not generate runtime certificate.");
                    //Generate runtime Cert Failed
                    return; // We could not generate cert and could not install as well
                }

                // Round-tripping through PKCS#12 with MachineKeySet and PersistKeySet keeps the
                // private key after this object is gone and makes it usable machine-wide,
                // including by HTTP.sys, to which netsh binds it. Exporting the key requires
                // IsPrivateKeyExportable, which GenerateCert sets.
                var certData = cert.Export(X509ContentType.Pkcs12);
                cert = new X509Certificate2(certData, (string)null,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                cert.FriendlyName = CERT_FRIENDLY_NAME;

                // We have the certificate so put it in proper store
                var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                // The LocalMachine Root store makes every user on the machine trust the
                // certificate, which HTTPS clients connecting to localhost need.
                AddCertToStore(store, cert);

                // Let us store thumb print on local machine so that we can use it for unbinding as well.
                SetRegistryValue(RegistryHive.LocalMachine, REG_WB_KEY,
                    REG_WB_CERT_KEY, cert.Thumbprint, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception in GenerateAndInstallCert : " + ex);
            }
        }

        /// <summary>
        /// Opens the store read-write, adds the certificate and closes it; returns false for a null
        /// store or any exception.
        /// </summary>
        public static bool AddCertToStore(X509Store store, X509Certificate2 cert)
        {
            try
            {
                if (store == null)
                {
                    return false;
                }

                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("AddCertToStore : " + ex);
                return false;
            }
            finally
            {
                if (store != null)
                    store.Close();
            }

            return true;
        }

        /// <summary>
        /// Removes every certificate in the LocalMachine store with the given thumbprint, expired
        /// ones included, since validOnly is false. Finding none still counts as success; only an
        /// exception gives false.
        /// </summary>
        public static bool FindAndRemoveCertificatesByThumbPrint(StoreName storeName, string thumbprint)
        {
            X509Store store = null;
            try
            {
                //Remove all charactes other then alpha numeric
                thumbprint = Regex.Replace(thumbprint, @"[^\da-zA-z]", string.Empty).ToUpper();

                store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // The lookup uses the normalised uppercase text, so "ab cd ef" is searched as
                // "ABCDEF".
                var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certCollection.Count == 0)
                {
                    return true;
                }

                store.RemoveRange(certCollection);
                return true;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("FindAndRemoveCertificatesByThumbPrint() : " + ex);
                return false;
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
        }

        /// <summary>
        /// Removes every certificate in the LocalMachine store whose FriendlyName equals the
        /// argument exactly, case included; returns true unless an exception occurs.
        /// </summary>
        public static bool FindAndRemoveCertificatesByFriendlyName(StoreName storeName, string friendlyName)
        {
            X509Store store = null; ;
            try
            {

                store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                var certCollection = store.Certificates;
                foreach (var cert in certCollection)
                {
                    if (cert.FriendlyName == friendlyName)
                    {
                        store.Remove(cert);
                    }
                }

               return true;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("FindAndRemoveCertificatesByFriendlyName() : " + ex);
                return false;
            }
            finally
            {
                if (store != null)
                    store.Close();
            }
        }

        /// <summary>
        /// Builds a self-signed certificate for cn=localhost with a 4096-bit exportable key, valid
        /// from three days before today for 20 years, so a clock running a little behind still sees
        /// it as valid. Returns null when creation throws.
        /// </summary>
        private static X509Certificate2 GenerateCert()
        {
            X509Certificate2 cert = null;
            try
            {
                var today = DateTime.Today;
                var properties = new SelfSignedCertProperties
                {
                    Name = new X500DistinguishedName("cn=localhost"),
                    ValidFrom = today.AddDays(-3),
                    ValidTo = today.AddYears(20),
                    KeyBitLength = 4096,
                    IsPrivateKeyExportable = true
                };

                using (var store = new CryptContext())
                {
                    store.Open();
                    cert = store.CreateSelfSignedCertificate(properties);
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("GenerateCert : " + ex);
            }

            return cert;
        }

        /// <summary>
        /// Loads the certificate recorded in the registry from LocalMachine Root, read-only. A
        /// missing thumbprint becomes an empty search and yields null.
        /// </summary>
        public static X509Certificate2 GetCertificteFromStore()
        {
            X509Certificate2 cert = null;
            X509Store store = null; ;
            try
            {
                var thumbPrint = GetRegistryValue(RegistryHive.LocalMachine, REG_WB_KEY,
                    REG_WB_CERT_KEY);
                thumbPrint = Regex.Replace(thumbPrint, @"[^\da-zA-z]", string.Empty).ToUpper();
                store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);

                if (certCollection != null && certCollection.Count > 0)
                {
                    cert = certCollection[0];
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception in GetCertificteFromStore : " + ex);
            }
            finally
            {
                store.Close();
            }

            return cert;
        }

        //Below function should note be called from Nancy. Timeout
        public static bool AddSslcertUrlaclBinding(ref bool isProcessExecuted)
        {
            // Here true is the success value: it turns false only when a certificate add reports
            // failure in its output or ProcessRunner2 could not start cmd. An empty thumbprint
            // returns false before any netsh call.
            bool hasError = true;
            var thumbPrint = GetRegistryValue(RegistryHive.LocalMachine, REG_WB_KEY,
                REG_WB_CERT_KEY);
            try
            {
                if (string.IsNullOrEmpty(thumbPrint))
                {
                    InstallerLog.WriteToLogFile("AddSslcertUrlaclBinding : thumbPrint not found");
                    return false;
                }

                // Keeps only hex digits, as netsh certhash expects, so "ab:cd" becomes "abcd".
                thumbPrint = Regex.Replace(thumbPrint, @"[^\da-fA-F]", string.Empty);

                for (int i = 0; i < NANCYPORTS_FOR_WIN_INSTALLER.Length; i++)
                {
                    string netURl = "\"https://localhost:" + NANCYPORTS_FOR_WIN_INSTALLER[i] + "/\"";
                    string ipPort = "\"0.0.0.0:" + NANCYPORTS_FOR_WIN_INSTALLER[i] + "\"";

                    var result = ProcessRunner("/C netsh http add urlacl url=" + netURl + " user=Everyone");
                    // ProcessRunner2 is used for the binding because its output must be read to
                    // detect failure, which the shell-execute path of ProcessRunner cannot
                    // redirect.
                    var processOutput = ProcessRunner2(
                        "/C netsh http add sslcert ipport=" + ipPort + " certhash=" + thumbPrint +
                        " appid=" + CA_APPID + " certstorename=Root", ref isProcessExecuted);
                    if (!isProcessExecuted)
                    {
                        InstallerLog.WriteToLogFile("Could not execute the ProcessRunner2");
                        hasError = false;
                        break;
                    }

                    // netsh can run and still fail, for example when a binding already exists on
                    // the port, so the text "SSL Certificate add failed, Error:" in its output is
                    // what marks the failure.
                    if (processOutput.IsSuccess && !string.IsNullOrEmpty(processOutput.StandardOutput) && processOutput.StandardOutput.Contains("SSL Certificate add failed, Error:"))
                    {
                        InstallerLog.WriteToLogFile("AddSslcertUrlaclBinding()" + "\n Fail to bind app with certificate = " + processOutput.StandardOutput);
                        hasError = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception in AddSslcertUrlaclBinding : " + ex);
            }

            return hasError;
        }

        /// <summary>
        /// Deletes the URL reservation and the certificate binding for every installer port; each
        /// command is elevated through ProcessRunner, and a failure on one port does not stop the
        /// rest.
        /// </summary>
        public static void DeleteSslcertUrlaclBinding()
        {
            for (int i = 0; i < NANCYPORTS_FOR_WIN_INSTALLER.Length; i++)
            {
                try
                {
                    string netURl = "\"https://localhost:" + NANCYPORTS_FOR_WIN_INSTALLER[i] + "/\"";
                    string ipPort = "\"0.0.0.0:" + NANCYPORTS_FOR_WIN_INSTALLER[i] + "\"";
                    ProcessRunner("/C netsh http delete urlacl url=" + netURl);
                    ProcessRunner("/C netsh http delete sslcert ipport=" + ipPort);
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("DeleteSslcertUrlaclBinding : " + ex);
                }
            }
        }

        /// <summary>
        /// Removes what earlier certificate setups left: bindings on every port, the recorded
        /// thumbprint, the certificate with that thumbprint, and any certificate carrying
        /// CERT_FRIENDLY_NAME in LocalMachine Root. The thumbprint is read before its registry
        /// value is deleted because removal by thumbprint needs it afterwards.
        /// </summary>
        public static void UninstallSSL()
        {
            InstallerLog.WriteToLogFile("UninstallSSL Started");
            // Unbind from app and certificate ....
            var thumbPrint = GetRegistryValue(RegistryHive.LocalMachine, REG_WB_KEY,
                REG_WB_CERT_KEY);
            // Bindings go first, so no port still references a certificate that is about to be
            // removed.
            DeleteSslcertUrlaclBinding();

            // Unregistering Cert
            DeleteRegistry(RegistryHive.LocalMachine, REG_WB_KEY,
                REG_WB_CERT_KEY);

            // An empty thumbprint, meaning nothing was recorded, skips removal by thumbprint; the
            // friendly-name pass below still runs.
            if (!string.IsNullOrEmpty(thumbPrint))
            {
                FindAndRemoveCertificatesByThumbPrint(StoreName.Root, thumbPrint);
            }

            FindAndRemoveCertificatesByFriendlyName(StoreName.Root, CERT_FRIENDLY_NAME);
            InstallerLog.WriteToLogFile("UninstallSSL Ended");
        }

        /// <summary>
        /// Runs cmd with the arguments, hidden and without the shell, capturing standard output and
        /// error. IsSuccess only means the process ran to exit, not that the command succeeded.
        /// With UseShellExecute false the runas verb has no effect, so the command runs with this
        /// process's own rights; an exception sets isProcessExecuted false and stores its message
        /// in StandardError.
        /// </summary>
        private static ProcessRunnnerResult ProcessRunner2(string cmdArgument, ref bool isProcessExecuted)
        {
            var result = new ProcessRunnnerResult();
            try
            {
                InstallerLog.WriteToLogFile("Admin Process2 Starting : " + cmdArgument);
                var procStartInfo = new ProcessStartInfo();
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                procStartInfo.CreateNoWindow = true;
                procStartInfo.UseShellExecute = false;
                procStartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
                procStartInfo.Verb = "runas";
                procStartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                procStartInfo.Arguments = cmdArgument;
                procStartInfo.RedirectStandardError = true;
                procStartInfo.RedirectStandardInput = true;
                procStartInfo.RedirectStandardOutput = true;

                var process = Process.Start(procStartInfo);
                result.StandardOutput = process.StandardOutput.ReadToEnd();
                result.StandardError = process.StandardError.ReadToEnd();
                process.WaitForExit();
                process.Dispose();
                result.IsSuccess = true;
                InstallerLog.WriteToLogFile("Admin Process2 End : " + cmdArgument + " result.IsSuccess : " + result.IsSuccess);
            }
            catch (Exception ex)
            {
                isProcessExecuted = false;
                result.IsSuccess = false;
                result.StandardError = ex.Message;
                InstallerLog.WriteToLogFile("ProcessRunner2 : " + ex);
            }

            return result;
        }

        /// <summary>
        /// Reads a value as text from the native registry view of the hive, so a 32-bit installer
        /// on 64-bit Windows sees the same keys SetRegistryValue writes. A missing key gives an
        /// empty string directly; a missing value makes GetValue return null, whose ToString throws
        /// and is logged before the empty string is returned.
        /// </summary>
        private static string GetRegistryValue(RegistryHive registryHive, string key, string subkey)
        {
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
                }

                subKey = regKey.OpenSubKey(key, false);
                if (subKey == null)
                {
                    return string.Empty;
                }

                return subKey.GetValue(subkey).ToString();
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("GetRegistryValue : " + ex + " key : " + key + " subkey : " + subkey);
                return string.Empty;
            }
            finally
            {
                if (regKey != null)
                    regKey.Dispose();

                if (subKey != null)
                    subKey.Dispose();
            }
        }

        /// <summary>
        /// Writes a value in the native registry view, creating the key when absent. Only the
        /// String and DWord kinds write anything; for DWord the string must be numeric, or SetValue
        /// throws and false is returned. Creating keys under HKLM needs an elevated process.
        /// </summary>
        private static bool SetRegistryValue(RegistryHive registryHive, string key, string subkey, string value,
            RegistryValueKind regType = RegistryValueKind.String)
        {
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
                }

                subKey = regKey.OpenSubKey(key, true);
                if (subKey == null)
                {
                    subKey = regKey.CreateSubKey(key);
                }

                if (regType == RegistryValueKind.String)
                {
                    subKey.SetValue(subkey, value);
                }
                else if (regType == RegistryValueKind.DWord)
                {
                    subKey.SetValue(subkey, value, RegistryValueKind.DWord);
                }

                return true;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("SetRegistryValue : " + ex + " Key : " + key + " Subkey : " + subkey + " Value : " + value);
                return false;
            }
            finally
            {
                if (regKey != null)
                    regKey.Dispose();

                if (subKey != null)
                    subKey.Dispose();
            }
        }

        /// <summary>
        /// Deletes one value from a key in the native view. A missing key counts as success; a
        /// missing value makes DeleteValue throw, which is logged and returns false.
        /// </summary>
        private static bool DeleteRegistry(RegistryHive registryHive, string key, string subkey)
        {
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
                }

                subKey = regKey.OpenSubKey(key, true);
                if (subKey != null)
                {
                    subKey.DeleteValue(subkey);
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("DeleteRegistry : " + ex + " Key : " + key + " Subkey : " + subkey);
                return false;
            }
            finally
            {
                if (regKey != null)
                    regKey.Dispose();

                if (subKey != null)
                    subKey.Dispose();
            }

            return true;
        }

        #endregion

        #region Launch

        /// <summary>
        /// Tries each service port in turn. Only the exact body "success" counts. A port that fails
        /// is passed over for the next one.
        /// </summary>
        public static bool TelritorServiceForAutoLaunchWithCredentialsNancyCall(string credentialsForAutoLaunch)
        {
            //Here and more places 3rd url is just dummy so that we can call similar functions
            var ports = NANCYPORTS_FOR_WIN_SERVICE;
            // A fresh WebClient per port keeps the launchCredentials query parameter from being
            // added more than once; the credentials travel in the URL query string.
            for (int i = 0; i < ports.Count(); i++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        string result = string.Empty;
                        client.QueryString.Add("launchCredentials", credentialsForAutoLaunch);
                        if (!string.IsNullOrEmpty(ports[i]))
                        {
                            result = client.DownloadString("https://localhost:" + ports[i] + "/launchWithAutoLogin/a");
                        }
                        else
                        {
                            result = client.DownloadString("https://localhost:9102/S/a");
                        }

                        if (result.Equals("success"))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Makes sure the service is running, then asks it to show the app. With credentials, the
        /// service's auto-login endpoint is tried first and success ends there; otherwise, or if
        /// that call fails, the Show or ShowMinimized control code is sent. Returns false if the
        /// service is not Running after the start attempt or if any step throws.
        /// </summary>
        public static bool LaunchTelritorApp(bool IsMinimized = false, string CredentialsForAutoLaunch = "")
        {
            InstallerLog.WriteToLogFile("LaunchTelritorApp");
            Task checkAndStartService;
            try
            {
                // The start runs on a pool task that is waited on, so this call still blocks up to
                // the 60 s start timeout.
                checkAndStartService =
                    Task.Factory.StartNew(
                        delegate { StartServiceWithAdmin(60); });

                checkAndStartService.Wait();
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("LaunchTelritorApp1 : " + ex);
                return false;
            }

            ServiceController serviceController;
            try
            {
                serviceController = new ServiceController(WB_WIN_SERVICE_NAME);
                // Status is read again because StartServiceWithAdmin hides its own failures.
                if (serviceController != null &&
                    serviceController.Status == ServiceControllerStatus.Running)
                {
                    if (!string.IsNullOrEmpty(CredentialsForAutoLaunch))
                    {
                        if (TelritorServiceForAutoLaunchWithCredentialsNancyCall(CredentialsForAutoLaunch))
                        {
                            return true;
                        }
                    }

                    if (IsMinimized)
                        serviceController.ExecuteCommand((int)WBServiceCommands.ShowMinimized);
                    else
                        serviceController.ExecuteCommand((int)WBServiceCommands.Show);
                }
                else
                {
                    if (serviceController != null)
                    {
                        InstallerLog.WriteToLogFile("Could not launch application as Service status : " + serviceController.Status);
                        return false;
                    }
                    else
                    {
                        InstallerLog.WriteToLogFile("Could not launch application as services is not started...");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("LaunchTelritorApp2 : " + ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decodes the argument with EncodingDecodeString.DecodeFrom64 twice and deserialises the
        /// result as JSON into AutoLoginInfo. Empty input, an empty result from either decode, or
        /// any exception gives null.
        /// </summary>
        public static AutoLoginInfo GetLaunchAutoLoginInfo(string jsonInfoEncoded)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonInfoEncoded))
                {
                    return null;
                }

                var jsonInfo = EncodingDecodeString.DecodeFrom64(jsonInfoEncoded);
                if (string.IsNullOrEmpty(jsonInfo))
                {
                    return null;
                }

                var jsonInfoFinal = EncodingDecodeString.DecodeFrom64(jsonInfo);
                if (string.IsNullOrEmpty(jsonInfoFinal))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<AutoLoginInfo>(jsonInfoFinal);
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("GetLaunchAutoLoginInfo : Exception - " + ex);
                return null;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Guards Dispose so the cleanup runs at most once.
        /// </summary>
        private bool IsDisposed = false;

        /// <summary>
        /// Standard dispose pattern: the finalizer is suppressed because managed cleanup has been
        /// done here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing true, from Dispose, releases handle and the Nancy host; false, from the
        /// finalizer, skips them, since other managed objects may already have been finalized.
        /// IsDisposed is set on both paths.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (!IsDisposed)
            {
                if (Disposing)
                {
                    InstallerLog.WriteToLogFile("Disposing In - InstallerHelper");
                    handle.Dispose();

                    if (nancyHost != null)
                    {
                        nancyHost.Dispose();
                    }

                    InstallerLog.WriteToLogFile("Disposing Out - InstallerHelper");
                }
            }

            IsDisposed = true;
        }

        /// <summary>
        /// Wraps a zero pointer, holds no open file, and is only disposed together with this
        /// object.
        /// </summary>
        SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);
        /// <summary>
        /// Runs only when Dispose was never called; it logs and performs the non-managed half of
        /// Dispose.
        /// </summary>
        ~InstallerHelper()
        {
            InstallerLog.WriteToLogFile("~InstallerHelper In");
            Dispose(false);
            InstallerLog.WriteToLogFile("~InstallerHelper Out");
        }

        #endregion

        /// <summary>
        /// Result of ProcessRunner2. Both texts default to empty strings so callers can test them
        /// without null checks; IsSuccess tells only that the process was started and waited on.
        /// </summary>
        public class ProcessRunnnerResult
        {
            private string standartOutput = string.Empty;
            private string standardError = string.Empty;


            public string StandardOutput
            {
                get { return standartOutput; }
                set { standartOutput = value; }
            }

            public string StandardError
            {
                get { return standardError; }
                set { standardError = value; }
            }

            public bool IsSuccess
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Mode for GenerateHash; SHA1_HASH gives a 40-character lowercase hex digest of the whole
        /// file.
        /// </summary>
        public enum HashType
        {
            SHA1_HASH = 0,
            SHA1_HASHOF_PIECEHASH = 1,
            SHA1_PIECEBYPIECE_HASH = 2
        }
    }
}
