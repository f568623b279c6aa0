/*
 * Starts the installer. Main checks the registry for a minimum .NET Framework release, then runs a
 * named single-instance check so only one copy goes on. Constructing App runs the whole install:
 * it picks scheduler or interactive mode from the command line, loads three embedded assemblies,
 * hooks assembly resolution to serve them, shows the installer window modally and then shuts down.
 * The static InstallerWindow.IsRunByScheduler flag set here decides whether later errors show a
 * dialog or are only logged. SignalExternalCommandLineArgs, the single-instance callback, brings
 * the existing window forward.
 */
using System;
using System.Data;
using System.Windows;
using Telritor.Solution;
using Telritor.Helpers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Shell;
using Telritor.DialogService;
using Microsoft.Win32;

namespace Telritor.Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Key handed to the single-instance check in Main; processes passing the same key are
        /// treated as one application.
        /// </summary>
        const string WBInstallerUnique = @"4E17F2A0-F42A-45C1-9B1B-BFD4DA2881D9";

        /// <summary>
        /// Returns true only when the Release value is at least work_Framework, so any later
        /// release also passes: 378389 passes and 378388 fails. A missing key leaves rkey null, and
        /// a missing value casts null to int. Both throw, are logged and yield false, as does a
        /// Release stored as a non-integer type.
        /// </summary>
        private static bool GetFramworkValue()
        {
            RegistryKey rkey = null;
            try
            {
                int work_Framework = 378389; //4.5

                string keyName = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

                rkey = Registry.LocalMachine.OpenSubKey(keyName);
                Object obj = rkey.GetValue("Release");

                InstallerLog.WriteToLogFile(OSVersionInfo.SystemInformation(), "");
                InstallerLog.WriteToLogFile("Local Framework : " + obj, "");
                InstallerLog.WriteToLogFile("Server Framework : " + work_Framework, "");
                if ((int)obj >= work_Framework)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("GetFrameworkValue : Exception - " + exe, "");
                return false;
            }
            finally
            {
                if (rkey != null) rkey.Dispose();
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // The framework check runs before the single-instance check, so a machine below
                // the required release gets the information message and exits with code 0.
                if (GetFramworkValue())
                {
                    // Only the first instance builds and runs App; when this returns false, Main
                    // falls through and the process ends without showing anything.
                    if (SingleInstance<App>.InitializeAsFirstInstance(WBInstallerUnique))
                    {
                        var application = new App();
                        application.InitializeComponent();
                        application.Run();

                        // Allow single instance code to perform cleanup operations
                        SingleInstance<App>.Cleanup();
                    }
                }
                    else
                {
                    WBDialogs.Show(null, StringConstants.WB_MSG_FRAMEWORK_REQUIRED
                          , StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                    InstallerLog.WriteToLogFile("Required framework does not exists.", "");
                    //Exit here.
                    Environment.Exit(0);
                    return;
                }
            }
            catch (Exception exe)
            {
                // A startup failure is logged and exits with code 0, the same code as a normal
                // run.
                InstallerLog.WriteToLogFile("Main : Exception - " + exe, "");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// The whole installer runs inside the constructor: ShowDialog blocks until the window
        /// closes, then shutdown is requested. Any exception is logged, shown in a dialog only for
        /// interactive runs, and ends the process.
        /// </summary>
        public App()
        {
            try
            {
                this.InitializeComponent();
                string[] args = System.Environment.GetCommandLineArgs();
                InstallerWindow installer = new InstallerWindow();
                // GetCommandLineArgs puts the executable path at index 0, so Length 2 means
                // exactly one argument. Only the exact text /scheduler selects scheduler mode;
                // /Scheduler or an extra argument takes the interactive branch.
                if (args.Length == 2 && args[1] == "/scheduler")
                {
                    installer.WindowState = WindowState.Minimized;
                    InstallerWindow.IsRunByScheduler = true;
                }
                else
                {
                    InstallerWindow.AppDataLocationForSchedular = string.Empty;
                }
                // Load Dlla 
                EmbeddedAssembly.Load(@"Telritor.Installer.EmbeddedDll.Interop.NetFwTypeLib.dll", "Interop.NetFwTypeLib.dll");
                EmbeddedAssembly.Load(@"Telritor.Installer.EmbeddedDll.Interop.SHDocVw.dll", "Interop.SHDocVw.dll");
                EmbeddedAssembly.Load(@"Telritor.Installer.EmbeddedDll.Newtonsoft.Json.dll", "Newtonsoft.Json.dll");
                // Registered after the three Load calls so the resolver can return those
                // assemblies, and before ShowDialog so window code that needs them at run time
                // finds them.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                installer.ShowDialog();
                Application.Current.Shutdown();
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("App : Exception - " + exe, "");
                if (!InstallerWindow.IsRunByScheduler)
                {
                    WBDialogs.Show(null, StringConstants.WB_MSG_ERROR_WHILE_INSTALLING
                      , StringConstants.WB_MSG_CAPTION_INSTALLER_ERROR, WBDialogType.OK, WBDialogImageType.Error);
                }
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Serves only assemblies stored by EmbeddedAssembly.Load, and args.Name must equal the
        /// stored FullName exactly. Otherwise null is returned and the runtime reports the load
        /// failure as usual.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                return EmbeddedAssembly.Get(args.Name);
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("CurrentDomain_AssemblyResolve : Exception - " + exe, "");
                if (!InstallerWindow.IsRunByScheduler)
                {
                    WBDialogs.Show(null, StringConstants.WB_MSG_ERROR_WHILE_INSTALLING
                       , StringConstants.WB_MSG_CAPTION_INSTALLER_ERROR, WBDialogType.OK, WBDialogImageType.Error);
                }
                return null;
            }
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            //Activate my app here
            //To bring your app to the front, use main window’s Activate method
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                Application.Current.MainWindow.Activate();
                // Turning Topmost on and straight off lifts the window above others without
                // leaving it pinned on top.
                Application.Current.MainWindow.Topmost = true;
                Application.Current.MainWindow.Topmost = false;
                Application.Current.MainWindow.Focus();
            }
            return true;
        }
    }
}
