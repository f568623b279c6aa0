using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Media.Imaging;
using System.Net;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.ServiceProcess;
using Telritor.DialogService;
using Telritor.Solution;
using Telritor.Helpers;
using Telritor.Installer.InstallerService;
using Timer = System.Timers.Timer;

namespace Telritor.Installer
{
    public partial class InstallerWindow : Window, IDisposable
    {
        #region InstallationStatus Enum
        /// <summary>
        /// Screens the wizard can show. ShowPanel makes exactly one panel and one border visible
        /// for each value and stores the value in LastInstallScreenStatus, where the keyboard
        /// handler reads it. INSTALL doubles as the terms screen and pauses the slideshow.
        /// </summary>
        public enum InstallationStatus
        {
            DOWNLOAD,
            DOWNLOADING_INPROGRESS,
            DOWNLOADING_ERROR,

            INSTALL,
            INSTALL_WAITING,
            INSTALLATION_INPROGRESS,
            INSTALLATION_ERROR,

            INSTALLATION_COMPLETED,
            STARTING_DESKTOPAPP,
        }
        #endregion

        #region <<Public Properties>>

        /// <summary>
        /// Set by CheckForUpdateOrFirstInstall when version checking is on and no registered
        /// version is found. It selects SetIsInstallFirstTime=YES, the contacts property rules and
        /// the first-install launch path.
        /// </summary>
        private static bool IsInstallFirstTime = false;
        /// <summary>
        /// When non-empty at the end of installation, StartTelritorAsPerRequirementTaskHandler
        /// passes it to LaunchTelritorApp and exits on success, in place of the first-install and
        /// upgrade launch choices.
        /// </summary>
        public static string CredentialsForAutoLaunch = string.Empty;
        /// <summary>
        /// Empty means no answer has arrived. While it is empty on a first install or old-version
        /// upgrade, the wizard waits up to 30 s and then shows the Install screen. A yes or no in
        /// any letter case becomes SetAutoImportMailContact unless the terms screen was shown, and
        /// any other value becomes IGNORE.
        /// </summary>
        public static string IsSeeMyContactsInTelritor = string.Empty;
        /// <summary>
        /// When true the run is unattended: InstallSSL and StartNancy are skipped on load, no
        /// dialogs are shown, the Install screen is never waited on, and download errors, install
        /// errors and the completion path all end the process.
        /// </summary>
        public static bool IsRunByScheduler = false;
        /// <summary>
        /// Becomes true the first time ShowPanel(INSTALL) runs. After that, InstallTelritorTask
        /// takes SetAutoImportMailContact from the checkbox even if IsSeeMyContactsInTelritor holds
        /// an answer.
        /// </summary>
        private static bool IsShownTermsAndConditionScreen = false;
        public static bool IsShowInstallWindowWhileUpgrade = false;    // Version 1.0.25 had bug for auto upgrade. On detecting old version user will be asked (default) to install manually

        /// <summary>
        /// Folder four levels above this assembly's file; for example, an assembly at
        /// A\B\C\D\Setup.exe gives A. It is passed to SendCloseApplicationCommandToNancy and to
        /// IsTelritorAppRunning.
        /// </summary>
        public static string AppDataLocationForSchedular = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetAssembly(typeof(InstallerWindow)).Location))));

        /// <summary>
        /// Set by ShowPanel on every screen change. Window_PreviewKeyDown reads it to decide what
        /// Enter and Alt+F4 do.
        /// </summary>
        public InstallationStatus LastInstallScreenStatus { get; set; }
        #endregion Public Properties

        #region <<Private/Protected Properties>>
        /// <summary>
        /// Guards Dispose(bool) so that managed resources are released at most once. The finalizer
        /// path also sets it.
        /// </summary>
        private bool IsDisposed = false;
        private const string WB_WIN_SERVICE_NAME = "Telritor Service";
        /// <summary>
        /// Request codes sent to DownloadAppAPICall. This one fetches installer metadata for the
        /// version check, and WB_PACKAGE_CODE fetches the package URL, hash, size and version.
        /// </summary>
        private const string WB_INSTALL_CODE = "111";
        private const string WB_PACKAGE_CODE = "222";
        /// <summary>
        /// File name of the downloaded package; msiFilePathInTempFolder gives the folder it is
        /// saved in.
        /// </summary>
        private const string DOWNLOAD_MSI_FILENAME = "wbsetup.msi";
        private const string PRIVACY_POLICY_URL_STRING = "https://vendor.example/privacy";
        private const string TERMS_AND_CONDITION_STRING = "https://vendor.example/terms";
        /// <summary>
        /// Free bytes required on the drive that holds the temp path. IsDiskspaceAvailable checks
        /// it before the download and again when the installation worker starts.
        /// </summary>
        public long MinRequiredDiskspaceForInstallerDrive = 314572800; //300 MB

        private const string WB_DESK_APP_EXE = "Telritor.exe";

        /// <summary>
        /// Response for WB_INSTALL_CODE. When the installer check is on, its PackageVersion must
        /// equal the running installer's trimmed version, otherwise the process exits.
        /// </summary>
        private InstallerService.DownloadAppResponse installerInfo = null;
        /// <summary>
        /// Response for WB_PACKAGE_CODE. Its Url, Hash, Size, PackageVersion and
        /// IsManualUninstallationRequired drive the download, the hash check, the progress bar and
        /// the version rules. It stays null until DownloadTelritor fills it, so every later step
        /// depends on that call having run.
        /// </summary>
        private InstallerService.DownloadAppResponse packageInfo = null;

        //Background Task
        private BackgroundWorker mInstallationWorker = null;

        // Donload Handling
        private WebClient mWebClient = new WebClient();
        /// <summary>
        /// Taken when the async download starts. client_DownloadFileCompleted subtracts it from the
        /// 30 s credential wait, so time spent downloading counts toward that wait.
        /// </summary>
        private DateTime mDownloadStartTime;
        /// <summary>
        /// Stall watchdog. A new one is created for each download with a 30000 ms interval, and it
        /// fails the download when the byte count has not moved between two ticks.
        /// </summary>
        private Timer mDownloadProgressTimer = null;

        //Slide show
        private Timer mSlideShowTimer = null;
        /// <summary>
        /// Slides are loaded as /Resources/WB-n.png. mChangeImageTimer_Elapsed shows how one full
        /// cycle is counted against this limit.
        /// </summary>
        private int nMaxSlideCount = 12;
        private int nCount = 1;
        /// <summary>
        /// Interval of the slideshow timer. StartTelritorAsPerRequirementTaskHandler also sleeps
        /// this long before launching in interactive runs.
        /// </summary>
        private int nSlideDisplayTimeInMilliSeconds = 6600;

        // Installation Progress
        private Timer mInstallProgressTimer = null;

        // Auto Installation
        private Timer mInstallerSkipTimer = null;
        /// <summary>
        /// Counts seconds without progress and is increased each second by mInstallerSkipTimer.
        /// Download progress, changes in install progress and each ShowPanel call reset it to 0.
        /// The two error screens set it straight to maxSkipCounter, so Skip is reported on the next
        /// tick.
        /// </summary>
        private int skipCounter = 0;
        /// <summary>
        /// Limit for skipCounter. It starts at 20, and mCheckInstallProgressTimer_Elapsed sets it
        /// to 20 at 0%, 30 below 50%, and 60 from 50% on.
        /// </summary>
        private int maxSkipCounter = 20;
        private int nWaitTimeForGettingCredentialsInMilliSeconds = 30000;  // Wait time in case it is first time installation and we need to wait for user to enter his email and password if he sees contacts in telritor
        private int nWaitTimeIntervalInMilliSeconds = 5000;  // If protocol handler has already started the msi installing then no need to wait for full wait time
        /// <summary>
        /// Upper limit on the one-second checks for the running app to exit. That makes about five
        /// minutes, which matches the waiting screen text.
        /// </summary>
        private int MaxWaitTimeForExitingTelritorInSeconds = 300;
        /// <summary>
        /// Set during the credential waits so the skip counter does not run out while the wizard is
        /// idle on purpose.
        /// </summary>
        private bool mIsStopIncrementingSkipCounter = false;

        /// <summary>
        /// Set when the slideshow wraps past its last slide. ShowInstallCompleted blocks until it
        /// is true, except under the scheduler. CheckForUpdateOrFirstInstall sets it for the
        /// up-to-date case so that wait is skipped.
        /// </summary>
        private bool mIsSlideShowCompletedAtleastOnce = false;
        /// <summary>
        /// True while the Install screen is shown. Slideshow ticks then return early, and ShowPanel
        /// restarts the timer when another screen replaces it.
        /// </summary>
        private bool mIsPauseSlideShow = false;

        /// <summary>
        /// Byte count seen at the previous stall-timer tick. It is compared with
        /// mCurrentReceivedByteCount, which the progress event updates.
        /// </summary>
        private long mLastReceivedByteCount = 0;
        /// <summary>
        /// Last install percentage read from the progress file. A different reading resets
        /// skipCounter.
        /// </summary>
        private double mLastReceivedPercentage = 0;
        private long mCurrentReceivedByteCount = 0;

        /// <summary>
        /// Set from KillExplorer after the MSI exits and forced to true on exit code 3010. It shows
        /// the reboot buttons, picks the completed screen over the starting screen, and stops the
        /// first-install launch when there are no credentials.
        /// </summary>
        private bool rebootRequired = false;

        /// <summary>
        /// Default package path two folders above this assembly; for example, A\B\C\D\Setup.exe
        /// gives A\B\C\wbsetup.msi. It is replaced by a developer MSI path, or by
        /// GetDestinationFileFolderName when this path cannot be cleared.
        /// </summary>
        private string msiFilePathInTempFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetAssembly(typeof(InstallerWindow)).Location)), DOWNLOAD_MSI_FILENAME);
        /// <summary>
        /// Text file in the temp folder that is read every 100 ms for the install percentage. It is
        /// deleted before a download and after each MSI run.
        /// </summary>
        private string installerProgressFilePath = Path.Combine(Path.GetTempPath(), "InstallationProgress.txt");

        /// <summary>
        /// Set by InstallTelritorTask when the package file is gone before the MSI run.
        /// mInstallationWorker_RunWorkerCompleted turns it into the download-error screen with a
        /// dialog and then clears it.
        /// </summary>
        private bool downloadedFileNotFound = false;
        /// <summary>
        /// Result of IsCheckInstallerVersion. Only 1 enables the installer version check and the
        /// version rules in CheckForUpdateOrFirstInstall; any other value lets installation
        /// proceed.
        /// </summary>
        private int nCheckInstallerVersion = 0;
        private AutoResetEvent mPeriodiTaskWaitHandler = new AutoResetEvent(false);

        #endregion Private/Protected Properties

        #region DLL Import
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetLastError();

        /// <summary>
        /// Win32 call used by ShowOnTop to ask for the foreground after the WPF activation steps.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion

        #region Content Properties

        /// <summary>
        /// Fixed English UI strings exposed as static getters. WB_TXTBLK_ERROR_IN_INSTALLING is
        /// also the default text in ShowInstallError.
        /// </summary>
        public static string WB_BTN_DOWNLOAD
        {
            get
            {
                return "Download and Install";
            }
        }

        public static string WB_TXTBLK_SELECT_LANGUAGE
        {
            get
            {
                return "Select your language:";
            }
        }

        public static string WB_TXTBLK_DOWNLOADING_IN_PROGRESS
        {
            get
            {
                return "Downloading";
            }
        }

        public static string WB_TXTBLK_DESKTOP_APP
        {
            get
            {
                return "Desktop App";
            }
        }

        public static string WB_TXTBLK_ERROR_IN_DOWNLOADING
        {
            get
            {
                return "Download error.";
            }
        }

        public static string WB_TXTBLK_USER_ACCEPTANCE
        {
            get
            {
                return "By clicking 'Next' you agree to Telritor";
            }
        }

        public static string WB_TXTBLK_AND
        {
            get
            {
                return "and";
            }
        }

        public static string WB_TXTBLK_INSTALLING_IN_PROGRESS
        {
            get
            {
                return "Installing";
            }
        }

        public static string WB_TXTBLK_STARTING_IN_PROGRESS
        {
            get
            {
                return "Starting";
            }
        }

        public static string WB_TXTBLK_INSTALLING_WAITING
        {
            get
            {
                // Shown on the INSTALL_WAITING screen. The five minutes match the 300 one-second
                // checks in WaitForApplicationToCloseAndThenStartInstallation.
                return "Gracefully exiting Telritor. This may take up to 5 minutes.";
            }
        }

        public static string WB_TXTBLK_ERROR_IN_INSTALLING
        {
            get
            {
                return "Installation error.";
            }
        }

        public static string WB_TXTBLK_INSTALL_SUCCESSFULLY
        {
            get
            {
                return "Telritor Desktop App was installed.";
            }
        }

        public static string WB_CHKBOX_CHK_TELRITOR_STARTUP
        {
            get
            {
                return "Start Telritor whenever your system starts";
            }
        }

        public static string WB_CHKBOX_CHK_DESKSTOPAPP_STARTUP
        {
            get
            {
                return "Start Telritor Desktop App whenever your system starts";
            }
        }

        public static string WB_CHKBOX_CHK_DEFAULT_HOMEPAGE
        {
            get
            {
                return "Make Telritor my homepage for Internet Explorer and Firefox.";
            }
        }

        public static string WB_CHKBOX_CHK_AUTO_IMPORT_MAIL_CONTACT
        {
            get
            {
                return "Import your contacts into Telritor for a faster and better experience.";
            }
        }

        public static string WB_BTN_RETRY_DOWNLOAD
        {
            get
            {
                return "Retry";
            }
        }

        public static string WB_BTN_TERM_OF_USE
        {
            get
            {
                return "Terms";
            }
        }

        public static string WB_BTN_PRIVACY_POLICY
        {
            get
            {
                return "Privacy.";
            }
        }

        public static string WB_BTN_I_AGREE
        {
            get
            {
                return "Next";
            }
        }

        public static string WB_BTN_RETRY_INSTALL
        {
            get
            {
                return "Retry";
            }
        }

        public static string WB_BTN_RESTART_COMPUTER
        {
            get
            {
                return "Restart Computer";
            }
        }

        public static string WB_BTN_LAUNCH
        {
            get
            {
                return "Start Telritor";
            }
        }

        public static string WB_BTN_TOOLTIP_MINIMIZE
        {
            get
            {
                return "Minimize";
            }
        }

        public static string WB_BTN_TOOLTIP_CLOSE
        {
            get
            {
                return "Close";
            }
        }

        public static string WB_BTN_TOOLTIP_START_SLIDESHOW
        {
            get
            {
                return "Start slideshow";
            }
        }

        public static string WB_BTN_TOOLTIP_PAUSE_SLIDESHOW
        {
            get
            {
                return "Pause slideshow";
            }
        }
        #endregion

        #region Constructor and Destructor
        // Implement IDisposable.
        public void Dispose()
        {
            // Also called from the Closed handler. Suppressing finalization stops the finalizer
            // from logging and calling Dispose(false) later.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only when Disposing is true does it dispose the web client, the four timers, the worker
        /// and the wait handle; the finalizer passes false and only marks the object disposed. Each
        /// member is null-checked because the timers and the worker are created only during
        /// download or install.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (!this.IsDisposed)
            {
                if (Disposing)
                {
                    //CLEAN UP MANAGED RESOURCES
                    InstallerLog.WriteToLogFile("Disposing In - InstallerWindow", "");

                    if (mWebClient != null)
                    {
                        mWebClient.Dispose();
                    }
                    if (mDownloadProgressTimer != null)
                    {
                        mDownloadProgressTimer.Dispose();
                    }
                    if (mSlideShowTimer != null)
                    {
                        mSlideShowTimer.Dispose();
                    }
                    if (mInstallProgressTimer != null)
                    {
                        mInstallProgressTimer.Dispose();
                    }
                    if (mInstallerSkipTimer != null)
                    {
                        mInstallerSkipTimer.Dispose();
                    }
                    if (mInstallationWorker != null)
                    {
                        mInstallationWorker.Dispose();
                    }
                    if (mPeriodiTaskWaitHandler != null)
                    {
                        mPeriodiTaskWaitHandler.Dispose();
                    }

                    InstallerLog.WriteToLogFile("Disposing Out - InstallerWindow", "");
                }
            }

            IsDisposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called. It passes false, so no managed objects are
        /// touched from the finalizer thread.
        /// </summary>
        ~InstallerWindow()
        {
            InstallerLog.WriteToLogFile("Disposing Out - ~InstallerWindow", "");
            Dispose(false);
            InstallerLog.WriteToLogFile("Disposing Out - ~InstallerWindow", "");
        }
        #endregion

        #region --Private/Protected Methods--
        #region "Set of events triggered by Main InstallerWindow"
        /// <summary>
        /// Wires up the loading and closing handlers after InitializeComponent. If
        /// InitializeComponent throws, the error is logged and the window has neither handler.
        /// </summary>
        public InstallerWindow()
        {
            try
            {
                this.InitializeComponent();
                // Lets XAML bindings resolve against this window's own properties.
                this.DataContext = this;
                this.Loaded += new RoutedEventHandler(InstallerWindowLoaded);
                this.Closed += InstallerWindow_Closed;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("InstallerWindow(). " + ex, "");
            }
        }

        /// <summary>
        /// Closing the window releases the timers, the web client and the worker through Dispose.
        /// </summary>
        private void InstallerWindow_Closed(object sender, EventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// Interactive runs start NancyStart and the SSL setup in the background and bring the
        /// window forward. Every run then starts the download, which goes on into the install.
        /// </summary>
        private void InstallerWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsRunByScheduler)
            {
                StartNancy();

                MakeScreenFront();
                InstallSSL();
            }

            StartDownloadProcess();
        }

        private void RegisterCertExceptionInFirefox()
        {
            // Runs the Firefox certificate registration on a pool task without waiting for it.
            var t1 = new Task(InstallerHelper.RegisterCertExceptionInFirefox);
            t1.Start();
        }

        /// <summary>
        /// The continuation is attached before Start and has no options, so it runs after
        /// InstallSSL ends whether InstallSSL finished or threw.
        /// </summary>
        private void InstallSSL()
        {
            var t1 = new Task(InstallerHelper.InstallSSL);
            // Register in Firefox certificate exception explictly, once InstallSSL has made the certificate.
            t1.ContinueWith(prevTask => this.RegisterCertExceptionInFirefox());
            t1.Start();
        }

        /// <summary>
        /// Runs NancyStart on a pool task so the load handler returns at once.
        /// StartTelritorAsPerRequirementTaskHandler later calls NancyStop.
        /// </summary>
        private void StartNancy()
        {
            var t1 = new Task(StartNancyTaskHandler);
            t1.Start();
        }

        private void StartNancyTaskHandler()
        {
            try
            {
                // Pool threads are reused and setting an already named thread can throw, so the
                // thread is named only when unnamed and any failure is ignored.
                if (string.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                {
                    System.Threading.Thread.CurrentThread.Name = "StartNancyTaskHandler";
                }
            }
            catch { }

            var installerHelper = new InstallerHelper();
            installerHelper.NancyStart(); ;
        }


        /// <summary>
        /// Cancels a close while the installation worker is busy. This covers the whole MSI run
        /// and, for exit code 0, the slideshow wait in ShowInstallCompleted. Environment.Exit still
        /// ends the process regardless.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                if ((mInstallationWorker != null) && (mInstallationWorker.IsBusy == true))
                {
                    e.Cancel = true;
                }

                base.OnClosing(e);
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("OnClosing(CancelEventArgs e). " + ex, "");
            }
        }


        /// <summary>
        /// Once the completed panel is visible, Close exits at once without a prompt; otherwise the
        /// user confirms first. Both paths call Environment.Exit, so the busy-worker guard in
        /// OnClosing does not apply.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (this.pnlInstallationCompleted.Visibility == System.Windows.Visibility.Visible)
            {
                InstallerLog.WriteToLogFile("btnClose_Click(1). Closing application.", "");
                Environment.Exit(0);
                return;
            }

            // Only the Left button, labelled with the close caption, leads to exit. Cancel just
            // returns to the wizard.
            WBDialogResult mDialogResult = WBDialogs.Show(this, StringConstants.WB_MSG_CONFORM_CLOSE, StringConstants.WB_MSG_CAPTION_CLOSE_INSATLLER, StringConstants.WB_MSG_BTN_CLOSE, StringConstants.WB_MSG_BTN_CANCEL, WBDialogImageType.Question);

            if (mDialogResult == WBDialogResult.Left)
            {
                InstallerLog.WriteToLogFile("btnClose_Click(2). Closing application.", "");
                Environment.Exit(0);
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    this.DragMove();
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e). " + ex, "");
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Swallows Alt+Space so the system menu does not open from the keyboard.
            if ((Keyboard.Modifiers == ModifierKeys.Alt) && (e.SystemKey == Key.Space))
            {
                e.Handled = true;
                return;
            }

            //if downloading error, pressing ENTER will start retry
            if ((e.Key == Key.Return) && ((LastInstallScreenStatus == InstallationStatus.DOWNLOAD) || (LastInstallScreenStatus == InstallationStatus.DOWNLOADING_ERROR)))
            {
                // Enter on the start or download-error screen follows the same path as
                // StartDownloadProcess. The continuation only disposes the finished task.
                this.ShowPanel(InstallationStatus.DOWNLOADING_INPROGRESS);
                Task.Factory.StartNew(() => this.DownloadPackage()).ContinueWith(prevTask => { prevTask.Dispose(); });
                e.Handled = true;
                return;
            }

            //if INSTALL or INSTALLATION_ERROR, pressing ENTER will start install again
            if ((e.Key == Key.Return) && ((LastInstallScreenStatus == InstallationStatus.INSTALL) || (LastInstallScreenStatus == InstallationStatus.INSTALLATION_ERROR)))
            {
                e.Handled = true;
                // Enter calls InstallTelritor again, which rechecks versions before closing the
                // app and running the MSI.
                this.InstallTelritor();
                return;
            }

            //if DOWNLOADING_INPROGRESS or INSTALLATION_INPROGRESS, pressing ENTER do nothing (shouldn't click twice)
            if ((e.Key == Key.Return) && ((LastInstallScreenStatus == InstallationStatus.DOWNLOADING_INPROGRESS) || (LastInstallScreenStatus == InstallationStatus.INSTALLATION_INPROGRESS)))
            {
                e.Handled = true;
                return;
            }

            //if INSTALLATION_INPROGRESS, pressing ALT-F4 do nothing (prevent closing)
            if ((Keyboard.Modifiers == ModifierKeys.Alt) && (e.SystemKey == Key.F4) && ((LastInstallScreenStatus == InstallationStatus.INSTALLATION_INPROGRESS)))
            {
                e.Handled = true;
                return;
            }

            //if INSTALLATION_COMPLETED, pressing ENTER will launch app and close the window.
            if ((e.Key == Key.Return) && ((LastInstallScreenStatus == InstallationStatus.INSTALLATION_COMPLETED)))
            {
                e.Handled = true;
                // The launch result is ignored; the window is closed whether or not the app
                // started.
                bool isOk = InstallerHelper.LaunchTelritorApp(false, "");
                this.Close();
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            StartDownloadProcess();
            e.Handled = true;
        }

        /// <summary>
        /// Shows the downloading screen on the UI thread, then runs DownloadPackage on a pool task
        /// so that service calls and waits do not block the window.
        /// </summary>
        private void StartDownloadProcess()
        {
            this.ShowPanel(InstallationStatus.DOWNLOADING_INPROGRESS);
            Task.Factory.StartNew(() => this.DownloadPackage()).ContinueWith(prevTask => { prevTask.Dispose(); });
        }

        /// <summary>
        /// Pool-thread entry for the download. It names the thread for logging and then runs
        /// DownloadTelritor.
        /// </summary>
        private void DownloadPackage()
        {
            try
            {
                if (string.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                {
                    System.Threading.Thread.CurrentThread.Name = "DownloadPackage";
                }
            }
            catch { }
            this.DownloadTelritor();
        }


        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            this.InstallTelritor();
        }

        /// <summary>
        /// Launches the app with an empty argument and closes, whatever LaunchTelritorApp returns.
        /// </summary>
        private void btnLaunch_Click(object sender, RoutedEventArgs e)
        {
            bool isOk = InstallerHelper.LaunchTelritorApp(false, "");
            this.Close();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // A maximize request is turned back into Normal, so the window cannot stay maximized.
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
                return;
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        #endregion Set of events triggered by Main InstallerWindow

        private void Privacy_Policy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process.Start with a URL hands it to the default browser through the shell. If
                // that throws, an info dialog appears and the URL is logged.
                Process.Start(PRIVACY_POLICY_URL_STRING);
            }
            catch (Exception ex)
            {
                try
                {
                    WBDialogs.Show(this, StringConstants.WB_MSG_NOTABLETOOPENBROWSER, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                }
                catch { }

                InstallerLog.WriteToLogFile("Privacy_Policy_Click(object sender, RoutedEventArgs e).  Unable to open web link. " + PRIVACY_POLICY_URL_STRING + "\n\n" + ex, "");
            }
        }

        private void Terms_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(TERMS_AND_CONDITION_STRING);
            }
            catch (Exception ex)
            {
                try
                {
                    WBDialogs.Show(this, StringConstants.WB_MSG_NOTABLETOOPENBROWSER, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                }
                catch { }

                InstallerLog.WriteToLogFile("Terms_Click(object sender, RoutedEventArgs e).  Unable to open web link. " + TERMS_AND_CONDITION_STRING + "\n\n" + ex, "");
            }
        }

        private void btnReboot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WBDialogResult mDialogResult = WBDialogs.Show(this, StringConstants.WB_MSG_REBOOT_CONFORM_CLOSE, StringConstants.WB_MSG_CAPTION_REBOOT_REQUIRED, WBDialogType.YesNo, WBDialogImageType.Question);

                if (mDialogResult == WBDialogResult.Yes)
                {
                    // Start the shutdown
                    try
                    {
                        // Runs the Windows shutdown command with a hidden window from the System
                        // folder; /r restarts and /t 0 means no delay. A failure to start it is
                        // logged but not shown to the user.
                        Process.Start(new ProcessStartInfo
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = true,
                            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
                            FileName = "shutdown",
                            Arguments = "/r /t 0"
                        });
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("btnReboot_Click() : " + ex, "");
                    }

                    InstallerLog.WriteToLogFile("User had rebooted his computer after installation", "");
                }
            }
            catch (Exception a)
            {
                InstallerLog.WriteToLogFile("Could not reboot the system " + a, "");
                WBDialogs.Show(this, StringConstants.WB_MSG_NOTABLETORESTART, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
            }
        }
       
        #region Show corresponding panel
        /// <summary>
        /// The one place that switches screens. It records the status, re-enables Close, resets the
        /// skip counter, pauses or resumes the slideshow, and then sets visibility so one pnl panel
        /// and one brd border show. It touches controls, so callers off the UI thread must go
        /// through the Dispatcher first.
        /// </summary>
        private void ShowPanel(InstallationStatus installStatus)
        {
            LastInstallScreenStatus = installStatus;

            this.btnClose.IsEnabled = true;       //<- else if install error then after scheduler we may need to uninstall Telritor

            // Used for auto Install
            this.skipCounter = 0;

            // Pause slideshow in case of installation
            if (installStatus == InstallationStatus.INSTALL)
            {
                // Pausing both stops the timer and makes any tick already queued return early.
                mIsPauseSlideShow = true;
                if (mSlideShowTimer != null)
                {
                    mSlideShowTimer.Stop();
                }
            }
            else
            {
                // Leaving INSTALL restarts the timer only if it was paused there, so other screen
                // changes leave a stopped timer alone.
                if (mIsPauseSlideShow == true)
                {
                    if (mSlideShowTimer != null)
                    {
                        mSlideShowTimer.Start();
                    }
                }
                mIsPauseSlideShow = false;
            }

            // Every InstallationStatus value has a case. The three install states share one panel
            // and differ only in which border shows, and the two download states do the same.
            // STARTING_DESKTOPAPP reuses the completed panel with its own border.
            switch (installStatus)
            {
                case InstallationStatus.DOWNLOAD:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Visible;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Visible;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;
                        break;
                    }

                case InstallationStatus.DOWNLOADING_INPROGRESS:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Visible;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Visible;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;
                        break;
                    }

                case InstallationStatus.DOWNLOADING_ERROR:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Visible;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Visible;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;

                        // Setting the counter to the limit makes the next skip-timer tick exceed
                        // it and report Skip. The window is also brought forward so the error is
                        // seen.
                        this.skipCounter = this.maxSkipCounter;
                        this.MakeScreenFront();
                        break;
                    }

                case InstallationStatus.INSTALL:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Visible;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Visible;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;

                        // The install screen also serves as the terms and condition screen
                        InstallerWindow.IsShownTermsAndConditionScreen = true;
                        // The terms screen waits for a click, so it is brought in front of other
                        // windows.
                        this.MakeScreenFront();
                        break;
                    }

                case InstallationStatus.INSTALL_WAITING:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Visible;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Visible;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;
                        break;
                    }

                case InstallationStatus.INSTALLATION_INPROGRESS:
                    {
                        //Hide and disable the close option during installtion process.
                        this.btnClose.IsEnabled = false;

                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Visible;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Visible;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;
                        break;
                    }

                case InstallationStatus.INSTALLATION_ERROR:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Visible;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Visible;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;

                        this.skipCounter = this.maxSkipCounter;
                        this.MakeScreenFront();
                        break;
                    }

                case InstallationStatus.INSTALLATION_COMPLETED:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Visible;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Visible;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Hidden;
                        this.MakeScreenFront();

                        // Set flag for auto launch to finish as installation is completed
                        InstallerHelper.InstallerStatus = InstallerStatus.Completed.ToString();
                        break;
                    }

                case InstallationStatus.STARTING_DESKTOPAPP:
                    {
                        this.pnlDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlDownloadingInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallallationInProgressOrError.Visibility = System.Windows.Visibility.Hidden;
                        this.pnlInstallationCompleted.Visibility = System.Windows.Visibility.Visible;

                        this.brdDownload.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdDownloadingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstall.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingWaiting.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingInProgress.Visibility = System.Windows.Visibility.Hidden;
                        this.brdInstallingError.Visibility = System.Windows.Visibility.Hidden;

                        this.brdInstallationCompleted.Visibility = System.Windows.Visibility.Hidden;
                        this.brdStartingDesktopApp.Visibility = System.Windows.Visibility.Visible;
                        this.MakeScreenFront();

                        // Set flag for auto launch to finish as installation is completed
                        InstallerHelper.InstallerStatus = InstallerStatus.Completed.ToString();
                        break;
                    }
            }
        }
        #endregion

        #region ScreenFocus
        /// <summary>
        /// Brings the window forward: it briefly sets Topmost, shows and restores the window,
        /// activates it, clears Topmost so the window does not stay above other apps, and finally
        /// asks Win32 for the foreground. Any failure is swallowed.
        /// </summary>
        private void MakeScreenFront()
        {
            try
            {
                this.Topmost = true;
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
                this.Activate();
                this.Topmost = false;
                this.Focus();
                ShowOnTop(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// WindowInteropHelper supplies the HWND that SetForegroundWindow needs. The bool result is
        /// not checked.
        /// </summary>
        private void ShowOnTop(System.Windows.Window win)
        {
            try
            {
                var hwnd = new WindowInteropHelper(win).Handle;
                SetForegroundWindow(hwnd);
            }
            catch { }
        }
        #endregion ScreenFocus

        #region Download Telritor
        /// <summary>
        /// Returns TotalFreeSpace of the ready drive whose Name equals driveName exactly, such as
        /// C:\. It returns -1 when no ready drive matches, and IsDiskspaceAvailable treats that as
        /// too little space.
        /// </summary>
        public long GetTotalFreeSpaceForDrive(string driveName)
        {
            foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                if (d.IsReady == true)
                {
                    if (d.Name == driveName)
                    {
                        return d.TotalFreeSpace;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Called from pool and worker threads, so the low-space dialog goes through a synchronous
        /// Dispatcher.Invoke before false is returned. Example: 200 MB free is below the 300 MB
        /// minimum, so the dialog appears (except under the scheduler) and the caller shows its
        /// error screen.
        /// </summary>
        public bool IsDiskspaceAvailable()
        {
            // Get current drive of temp path
            DriveInfo driveInfo = new DriveInfo(System.IO.Path.GetTempPath());
            string driveName = driveInfo.Name;

            long size = GetTotalFreeSpaceForDrive(driveName);

            if (size < MinRequiredDiskspaceForInstallerDrive)
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (!IsRunByScheduler)
                        {
                            WBDialogs.Show(this, "Could not install Telritor Desktop App due to low disk space. Please free some disk space on your computer and then try again.", "Low disk space", WBDialogType.OK, WBDialogImageType.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("IsDiskspaceAvailable(). Dispatcher issue : " + ex, "");
                    }
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pool-thread entry of the download path. It starts the skip and slideshow timers once,
        /// checks disk space, optionally checks the installer version, fetches package metadata and
        /// applies the version rules. It then either uses a local package and moves on to install,
        /// or starts an async download whose completion handler continues the flow. Any exception
        /// leads to the download-error screen.
        /// </summary>
        private void DownloadTelritor()
        {
            try
            {
                InstallerLog.WriteToLogFile("DownloadTelritor()", "");

                skipCounter = 0;
                // Later steps move this status on to Skip, Installing or Completed.
                InstallerHelper.InstallerStatus = InstallerStatus.Downloading.ToString();

                // Created only once, so a retry reuses the running one-second timer instead of
                // adding another handler.
                if (mInstallerSkipTimer == null)
                {
                    mInstallerSkipTimer = new Timer();
                    mInstallerSkipTimer.Interval = 1000;
                    mInstallerSkipTimer.Elapsed += mInstallerSkipTimer_Elapsed;
                    mInstallerSkipTimer.Start();
                }

                // Also created only once. nCount starts at 1, so the first tick loads slide 2.
                if (mSlideShowTimer == null)
                {
                    mSlideShowTimer = new Timer();
                    mSlideShowTimer.Interval = nSlideDisplayTimeInMilliSeconds;
                    mSlideShowTimer.Elapsed += mChangeImageTimer_Elapsed;
                    mSlideShowTimer.Start();
                }

                if (IsDiskspaceAvailable() == false)
                {
                    InstallerLog.WriteToLogFile("Low disk space error - ", "");
                    ShowDownloadError();
                    return;
                }

                downloadedFileNotFound = false;

                InstallerService.InstallerService service = new InstallerService.InstallerService();

                // Only a result of 1 turns on the installer check below and the version rules in
                // CheckForUpdateOrFirstInstall.
                nCheckInstallerVersion = InstallerHelper.IsCheckInstallerVersion();
                if (nCheckInstallerVersion == 1)
                {
                    installerInfo = service.DownloadAppAPICall(WB_INSTALL_CODE);
                    if (installerInfo == null || string.IsNullOrEmpty(installerInfo.Url))
                    {
                        InstallerLog.WriteToLogFile("Installer url is null or empty", "");
                        ShowDownloadError();
                        return;
                    }

                    Version currentVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                    string inputInstallerVer = currentVersion.ToString();

                    int indexOf = inputInstallerVer.IndexOf('.');
                    string curinstallerVer = inputInstallerVer.Substring(indexOf + 1);
                    InstallerLog.WriteToLogFile("Local Installer version : " + curinstallerVer, "");

                    InstallerLog.WriteToLogFile("Server Installer version : " + installerInfo.PackageVersion, "");
                    //Installer doesnt match show error
                    if (curinstallerVer != installerInfo.PackageVersion)
                    {
                        InstallerLog.WriteToLogFile("Please use latest installer : " + installerInfo.PackageVersion, "");
                        // The dialog and the exit are queued to the UI thread while this pool
                        // thread returns at once. The queued action shows the dialog (except under
                        // the scheduler) and then calls Environment.Exit.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            try
                            {
                                if (!IsRunByScheduler)
                                {
                                    WBDialogs.Show(this, StringConstants.WB_MSG_OLD_INSTALLER, StringConstants.WB_MSG_CAPTION_OLD_INSTALLER, WBDialogType.OK, WBDialogImageType.Information);
                                }
                                // Close the application
                                InstallerLog.WriteToLogFile("Closing application due to old installer version.", "");
                                Environment.Exit(0);
                            }
                            catch (Exception ex)
                            {
                                InstallerLog.WriteToLogFile("DownloadTelritor(). Dispatcher issue : " + ex, "");
                            }
                        }));
                        return;

                    }
                }
                // Package metadata is fetched whether or not the installer check ran. A null
                // response or an empty Url is treated as a download error.
                packageInfo = service.DownloadAppAPICall(WB_PACKAGE_CODE);

                if (packageInfo == null || string.IsNullOrEmpty(packageInfo.Url))
                {
                    InstallerLog.WriteToLogFile("Package url is null or empty", "");
                    ShowDownloadError();
                    return;
                }

                // False means the matching error or completed screen has already been queued, with
                // a dialog unless run by the scheduler, so only the status is set here.
                if (!CheckForUpdateOrFirstInstall())
                {
                    InstallerLog.WriteToLogFile("DownloadTelritor : InstallerStatus set to Skip", "");
                    InstallerHelper.InstallerStatus = InstallerStatus.Skip.ToString();
                    return;
                }
                
                //Downloading Telritor .msi package
                InstallerLog.WriteToLogFile("Package Hash : " + packageInfo.Hash + " Version : " + packageInfo.PackageVersion + " Size : " + packageInfo.Size, "");
                InstallerLog.WriteToLogFile("packageInfo.Url : " + packageInfo.Url, "");
                InstallerLog.WriteToLogFile("InstallerService.WHEREIS_SERVER : " + InstallerService.InstallerService.WHEREIS_SERVER, "");

                // Make packageInfo.Url's protocol equal to server protocol as we are geeting url from service
                if (InstallerService.InstallerService.WHEREIS_SERVER.StartsWith("https:"))
                {
                    if (!packageInfo.Url.StartsWith("https"))
                    {
                        if (packageInfo.Url.StartsWith("http"))
                        {
                            packageInfo.Url = packageInfo.Url.Replace("http", "https");
                        }
                        else
                        {
                            packageInfo.Url = "https://" + packageInfo.Url;
                        }
                    }
                }
                else if (InstallerService.InstallerService.WHEREIS_SERVER.StartsWith("http:"))
                {
                    if (!packageInfo.Url.StartsWith("http:"))
                    {
                        if (packageInfo.Url.StartsWith("https:"))
                        {
                            packageInfo.Url = packageInfo.Url.Replace("https", "http");
                        }
                        else
                        {
                            packageInfo.Url = "http://" + packageInfo.Url;
                        }
                    }
                }

                InstallerLog.WriteToLogFile("Updated packageInfo.Url : " + packageInfo.Url, "");

                // Delete lock file, partial download file
                InstallerHelper.DeleteFile(installerProgressFilePath);

                // A non-empty developer path replaces the download entirely. The file is used
                // without a hash check, and if it does not exist the user is told and the process
                // exits.
                string specificDeveloperMsi = InstallerHelper.GetDeveloperMsi();

                bool isDownloadPackageComplete = false;
                if (!string.IsNullOrEmpty(specificDeveloperMsi))
                {
                    if (File.Exists(specificDeveloperMsi))
                    {
                        msiFilePathInTempFolder = specificDeveloperMsi;
                        InstallerLog.WriteToLogFile("Specific developer msi file : " + specificDeveloperMsi + " exists.", "");
                        isDownloadPackageComplete = true;
                    }
                    else
                    {
                        InstallerLog.WriteToLogFile("Specific developer msi file : " + specificDeveloperMsi + " does not exists.", "");

                        // Show Download again Error
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                        {
                            try
                            {
                                if (!IsRunByScheduler)
                                {
                                    WBDialogs.Show(this, StringConstants.WB_MSG_DOWNLOAD_PACKAGE_AGAIN, StringConstants.WB_MSG_CAPTION_DOWNLOAD_PACKAGE_AGAIN, WBDialogType.OK, WBDialogImageType.Information);
                                }
                                // Close the application
                                Environment.Exit(0);
                            }
                            catch (Exception ex)
                            {
                                InstallerLog.WriteToLogFile("DownloadTelritor(). Dispatcher issue : " + ex, "");
                            }
                        }));
                        return;
                    }
                }
                else
                {
                    // A package already at the default path is reused only if its SHA1 matches
                    // packageInfo.Hash, so a retry does not download it again.
                    if (File.Exists(msiFilePathInTempFolder) && ValidateHashOfDownloadedPackage())
                    {
                        InstallerLog.WriteToLogFile("Hash matched for required msi file in temp folder.", "");
                        isDownloadPackageComplete = true;
                    }
                }

                if (isDownloadPackageComplete == true)
                {
                    // This is is delay so that user can enter the credential and we could auto launch it
                    bool isShowInstallScreen = (!InstallerWindow.IsRunByScheduler) &&
                                                ((InstallerWindow.IsInstallFirstTime) ||
                                                (InstallerWindow.IsShowInstallWindowWhileUpgrade)) &&
                                                (String.IsNullOrEmpty(InstallerWindow.IsSeeMyContactsInTelritor));

                    // The wait below gives IsSeeMyContactsInTelritor time to be filled. If it is,
                    // the terms screen is skipped and installation starts without a click.
                    if (isShowInstallScreen)
                    {
                        // Waits up to 30000 ms in 5000 ms steps and stops after any step that ends
                        // with the show condition false. Example: if the answer arrives at 12 s,
                        // the loop ends after the step that finishes at 15 s. With no answer it
                        // sleeps six steps, the last being the remaining 5000 ms.
                        int nTempTime = nWaitTimeForGettingCredentialsInMilliSeconds;

                        this.mIsStopIncrementingSkipCounter = true;
                        // Wait for the message to arrive
                        while (nTempTime > 0)
                        {
                            if (nTempTime > nWaitTimeIntervalInMilliSeconds)
                            {
                                Thread.Sleep(nWaitTimeIntervalInMilliSeconds);
                                nTempTime = nTempTime - nWaitTimeIntervalInMilliSeconds;
                                if ((!InstallerWindow.IsRunByScheduler) &&
                                    ((InstallerWindow.IsInstallFirstTime) ||
                                    (InstallerWindow.IsShowInstallWindowWhileUpgrade)) &&
                                    (String.IsNullOrEmpty(InstallerWindow.IsSeeMyContactsInTelritor)))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                Thread.Sleep(nTempTime);
                            }
                            break;
                        }
                        this.mIsStopIncrementingSkipCounter = false;
                        // Recomputed so the choice below reflects any answer that arrived during
                        // the wait.
                        isShowInstallScreen = (!InstallerWindow.IsRunByScheduler) &&
                                                ((InstallerWindow.IsInstallFirstTime) ||
                                                (InstallerWindow.IsShowInstallWindowWhileUpgrade)) &&
                                                (String.IsNullOrEmpty(InstallerWindow.IsSeeMyContactsInTelritor));
                    }

                    // ShowPanel and InstallTelritor must run on the UI thread. InstallTelritor
                    // itself moves the long work back onto a task.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                    {
                        try
                        {
                            if (isShowInstallScreen)
                            {
                                this.ShowPanel(InstallationStatus.INSTALL);
                            }
                            else
                            {
                                this.ShowPanel(InstallationStatus.INSTALLATION_INPROGRESS);
                                this.InstallTelritor();
                            }
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("DownloadTelritor(). Dispatcher issue : " + ex, "");
                        }
                    }));
                    return;
                }
                else
                {
                    // Removes any stale or mismatched package so that DownloadFileAsync writes a
                    // fresh file.
                    InstallerHelper.DeleteFile(msiFilePathInTempFolder);

                    // We do not have below scenario, but just in case
                    if ((File.Exists(msiFilePathInTempFolder)) ||
                        (Directory.Exists(msiFilePathInTempFolder)))
                    {
                        // If the path is still taken, for example by a folder,
                        // GetDestinationFileFolderName supplies another path. That path is then
                        // used for the download, the hash check and the install.
                        msiFilePathInTempFolder = InstallerHelper.GetDestinationFileFolderName(msiFilePathInTempFolder);
                    }

                    // The web client is created and started on the UI thread. WebClient raises its
                    // progress and completion events on the context captured here, so those
                    // handlers can touch controls directly.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                    {
                        try
                        {
                            // A new stall timer is made for each attempt. ShowDownloadError or a
                            // good completion stops and disposes it.
                            mDownloadProgressTimer = new Timer();
                            mDownloadProgressTimer.Interval = 30000;
                            mDownloadProgressTimer.Elapsed += mCheckProgressTimer_Elapsed;

                            mWebClient = new WebClient();
                            // Removing each handler before adding it keeps it attached only once.
                            mWebClient.DownloadProgressChanged -= client_DownloadProgressChanged;
                            mWebClient.DownloadProgressChanged += client_DownloadProgressChanged;
                            mWebClient.DownloadFileCompleted -= client_DownloadFileCompleted;
                            mWebClient.DownloadFileCompleted += client_DownloadFileCompleted;
                            // Both counters start at 0, so a first stall tick with no bytes
                            // received also counts as a stall.
                            mLastReceivedByteCount = 0;
                            mCurrentReceivedByteCount = 0;
                            mWebClient.DownloadFileAsync(new Uri(packageInfo.Url), msiFilePathInTempFolder);
                            InstallerLog.WriteToLogFile("Starting Download for : " + msiFilePathInTempFolder + " Time : " + DateTime.Now, "");

                            mDownloadStartTime = DateTime.Now;
                            mDownloadProgressTimer.Start();
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("DownloadTelritor(). Dispatcher issue : " + ex, "");
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("DownloadTelritor(). " + ex, "");
                ShowDownloadError();
            }
        }

        /// <summary>
        /// Runs on a pool thread every second. Once the counter reaches maxSkipCounter, Skip is
        /// written on this tick and every later one until the counter is reset or counting is
        /// paused. Example: with the default 20 and no progress, Skip first appears about 20 s
        /// after the last reset.
        /// </summary>
        private void mInstallerSkipTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (mIsStopIncrementingSkipCounter == true)
            {
                return;
            }

            skipCounter++;
            if (skipCounter >= maxSkipCounter)
            {
                InstallerHelper.InstallerStatus = InstallerStatus.Skip.ToString();
            }
        }

        /// <summary>
        /// Runs every 30 s on a pool thread. Equal counts mean no bytes arrived since the last
        /// tick, so the error screen is queued and the download is cancelled. Example: 5 MB at one
        /// tick and still 5 MB at the next fails the download; 5 MB then 9 MB just stores 9 MB for
        /// the next check.
        /// </summary>
        private void mCheckProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (mLastReceivedByteCount == mCurrentReceivedByteCount)
            {
                InstallerLog.WriteToLogFile("Download error : mCheckProgressTimer_Elapsed", "");
                ShowDownloadError();
                mWebClient.CancelAsync();
                return;
            }

            InstallerLog.WriteToLogFile("mLastReceivedByteCount : " + mLastReceivedByteCount + " mCurrentReceivedByteCount : " + mCurrentReceivedByteCount + " Time : " + DateTime.Now, "");
            mLastReceivedByteCount = mCurrentReceivedByteCount;
        }

        /// <summary>
        /// Raised on the UI thread because the download was started there, so the progress bar is
        /// set directly. Any progress also resets skipCounter.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                mCurrentReceivedByteCount = e.BytesReceived;
                skipCounter = 0;

                // Percent of the size the server reported. The double cast avoids long division,
                // which would give 0 until the download finished. Example: 52428800 of 104857600
                // bytes gives 50.
                double progress = ((mCurrentReceivedByteCount / (double)packageInfo.Size) * 100);
                this.DownloadingProgressBar.Value = progress;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("client_DownloadProgressChanged(). " + ex, "");
            }
        }

        /// <summary>
        /// Detaches and disposes the finished client, then treats a transfer error or a SHA1
        /// mismatch as a download error. On success it stops the stall timer and, like
        /// DownloadTelritor, chooses between the terms screen and an immediate install, counting
        /// the download time against the credential wait.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (mWebClient != null)
                {
                    mWebClient.DownloadProgressChanged -= client_DownloadProgressChanged;
                    mWebClient.DownloadFileCompleted -= client_DownloadFileCompleted;
                    mWebClient.Dispose();
                }

                // The hash is checked only when the transfer reported no error, because || stops
                // at the first true operand.
                if ((e.Error != null) || (ValidateHashOfDownloadedPackage() == false))
                {
                    InstallerLog.WriteToLogFile("Download error : client_DownloadFileCompleted.", "");
                    ShowDownloadError();
                    return;
                }

                // Comes after the error check because ShowDownloadError disposes this timer on the
                // error path.
                mDownloadProgressTimer.Stop();
                mDownloadProgressTimer.Dispose();
                mDownloadProgressTimer = null;

                // Same condition as in DownloadTelritor: an interactive run, a first install or
                // old-version upgrade, and no contacts answer yet.
                bool isShowInstallScreen = (!IsRunByScheduler) && 
                                            ((IsInstallFirstTime) || 
                                            (IsShowInstallWindowWhileUpgrade)) && 
                                            (String.IsNullOrEmpty(IsSeeMyContactsInTelritor));

                if (isShowInstallScreen)
                {
                    // This is is delay so that user can enter the credential and we could auto launch it
                    // Compute time after download is complete, so that we do not have to wait another 30 seconds
                    int remainingMilliSec = 0;

                    try
                    {
                        // Example: a download that took 8000 ms leaves 22000 ms. One that took
                        // 40000 ms gives a negative value, so there is no wait.
                        remainingMilliSec = (int)(nWaitTimeForGettingCredentialsInMilliSeconds - (DateTime.Now.Subtract(mDownloadStartTime)).TotalMilliseconds);
                    }
                    catch { }

                    if ((isShowInstallScreen) && (remainingMilliSec > 0))
                    {
                        InstallerLog.WriteToLogFile("Download Wait time (in ms) : " + remainingMilliSec, "");

                        // The remaining wait sleeps, and this handler runs on the UI thread, so
                        // the wait is moved to a pool task.
                        Task.Factory.StartNew(() => this.WaitCheckAndShowScreen(remainingMilliSec)).ContinueWith(prevTask => { prevTask.Dispose(); });
                        return;
                    }
                }
                
                // Reached when no wait is needed or the wait time has already been used up during
                // the download.
                if (isShowInstallScreen)
                {
                    this.ShowPanel(InstallationStatus.INSTALL);
                }
                else
                {
                    this.ShowPanel(InstallationStatus.INSTALLATION_INPROGRESS);
                    this.InstallTelritor();
                }
                return;
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Download error : client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e).   " + ex, "");
                ShowDownloadError();
                return;
            }
        }

        /// <summary>
        /// Same stepped 5000 ms wait as in DownloadTelritor, applied to the time left after the
        /// download and run on a pool thread. Example: 12000 ms remaining sleeps 5000, 5000 and
        /// then the last 2000, unless the answer arrives earlier. It then rechecks the condition
        /// and, on the UI thread, shows the Install screen or starts installing.
        /// </summary>
        private void WaitCheckAndShowScreen(int remainingMilliSec)
        {
            int nTempTime = remainingMilliSec;
            this.mIsStopIncrementingSkipCounter = true;
            // Wait for the message to arrive
            while (nTempTime > 0)
            {
                if (nTempTime > nWaitTimeIntervalInMilliSeconds)
                {
                    Thread.Sleep(nWaitTimeIntervalInMilliSeconds);
                    nTempTime = nTempTime - nWaitTimeIntervalInMilliSeconds;
                    if ((!IsRunByScheduler) &&
                        ((IsInstallFirstTime) ||
                        (IsShowInstallWindowWhileUpgrade)) &&
                        (String.IsNullOrEmpty(IsSeeMyContactsInTelritor)))
                    {
                        continue;
                    }
                }
                else
                {
                    Thread.Sleep(nTempTime);
                }
                break;
            }
            this.mIsStopIncrementingSkipCounter = false;
            bool isShowInstallScreen = (!IsRunByScheduler) &&
                                                 ((IsInstallFirstTime) ||
                                                 (IsShowInstallWindowWhileUpgrade)) &&
                                                 (String.IsNullOrEmpty(IsSeeMyContactsInTelritor));

            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
            {
                try
                {
                    if (isShowInstallScreen)
                    {
                        this.ShowPanel(InstallationStatus.INSTALL);
                    }
                    else
                    {
                        this.ShowPanel(InstallationStatus.INSTALLATION_INPROGRESS);
                        this.InstallTelritor();
                    }
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("WaitCheckAndShowScreen() " + ex, "");
                }
            }));
        }

        /// <summary>
        /// Returns true only when the package file exists and its SHA1 from InstallerHelper is
        /// non-empty and equal to packageInfo.Hash. A missing file is logged and gives false. It is
        /// used both to reuse a cached package and to accept a finished download.
        /// </summary>
        private bool ValidateHashOfDownloadedPackage()
        {
            // Validate if SHA1 Hash matches
            string msifileLocalPath = msiFilePathInTempFolder;
            string localMsiHash = String.Empty;

            if (File.Exists(msifileLocalPath))
            {
                using (InstallerHelper helper = new InstallerHelper())
                {
                    localMsiHash = helper.GenerateHash(msifileLocalPath, 3, InstallerHelper.HashType.SHA1_HASH);
                    InstallerLog.WriteToLogFile("ValidateHashOfDownloadedPackage : " + localMsiHash, "");
                }
            }
            else
            {
                InstallerLog.WriteToLogFile("ValidateHashOfDownloadedPackage. Package file not found.", "");
                return false;
            }

            // string.Equals is ordinal and case-sensitive, so the server hash and the GenerateHash
            // output must use the same letter case.
            if ((localMsiHash != String.Empty) && (packageInfo.Hash != String.Empty) && (packageInfo.Hash.Equals(localMsiHash)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Can be called from any thread because the work is queued to the UI thread. The
        /// parameter, not the field of the same name, decides whether the package-missing dialog
        /// appears.
        /// </summary>
        private void ShowDownloadError(bool downloadedFileNotFound = false)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
            {
                try
                {
                    // Stopping the stall timer first keeps it from firing again and re-entering
                    // this method while the error screen is shown.
                    if (mDownloadProgressTimer != null)
                    {
                        mDownloadProgressTimer.Stop();
                        mDownloadProgressTimer.Dispose();
                        mDownloadProgressTimer = null;
                    }

                    // Unattended runs end the process instead of waiting on the error screen for a
                    // retry.
                    if (IsRunByScheduler == true)
                    {
                        Environment.Exit(0);
                    }
                    else
                    {

                        this.ShowPanel(InstallationStatus.DOWNLOADING_ERROR);
                        if (downloadedFileNotFound == true)
                        {
                            WBDialogs.Show(this, StringConstants.WB_MSG_DOWNLOAD_PACKAGE_AGAIN, StringConstants.WB_MSG_CAPTION_DOWNLOAD_PACKAGE_AGAIN, WBDialogType.OK, WBDialogImageType.Information);
                        }

                    }
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("ShowDownloadError(). Dispatcher issue : " + ex, "");
                }
            }));
        }

        /// <summary>
        /// Compares the registered version with the server package and decides whether to install.
        /// It resets IsInstallFirstTime and IsShowInstallWindowWhileUpgrade, sets the first one
        /// when no version is registered, and shows the dialog and screen for each case that stops
        /// installation. The checks are not exclusive, so several can fire, and any of them makes
        /// the result false. A full run calls it twice, once from DownloadTelritor and again from
        /// InstallTelritor.
        /// </summary>
        public bool CheckForUpdateOrFirstInstall()
        {
            bool isProceedWithInstallation = true;

            // With the check off, both flags keep their earlier values and installation proceeds.
            if (nCheckInstallerVersion == 1)
            {
                // new Version throws on a badly formed PackageVersion. The callers' catch blocks
                // turn that into a download or install error.
                Version serverVersion = new Version(packageInfo.PackageVersion);
                bool isMoreThanOneVersion = false;

                InstallerWindow.IsInstallFirstTime = false;
                InstallerWindow.IsShowInstallWindowWhileUpgrade = false;        // Version 1.0.25 had bug for auto upgrade. On detecting old version user will be asked (default) to install manually

                // isMoreThanOneVersion comes back by ref. Several registered versions stop
                // installation, but the checks below still run on the returned version.
                string currentVersion = InstallerHelper.GetCurrentRegisteredVersion(ref isMoreThanOneVersion);
                if (isMoreThanOneVersion == true)
                {
                    if (!IsRunByScheduler)
                    {
                        WBDialogs.Show(this, StringConstants.WB_MSG_NEED_TO_INSTALL_MANUALLY, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                    }
                    InstallerLog.WriteToLogFile("InstallTelritor().  More then one version available.", "");
                    this.ShowInstallError(StringConstants.WB_MSG_NEED_TO_INSTALL_MANUALLY_TXT_MSG);
                    isProceedWithInstallation = false;
                }

                if (!string.IsNullOrEmpty(currentVersion))
                {
                    Version currentVerObj = new Version(currentVersion);
                    if (currentVerObj <= new Version("1.0.25"))        // Version 1.0.25 had bug for auto upgrade. On detecting old version user will be asked (default) to install manually
                    {
                        InstallerWindow.IsShowInstallWindowWhileUpgrade = true;
                    }

                    // Cannot downgrade software, need to install manually
                    if ((currentVerObj != null) && (!String.IsNullOrEmpty(currentVerObj.ToString()) == true))
                    {
                        if (currentVerObj > serverVersion)
                        {
                            if (!IsRunByScheduler)
                            {
                                WBDialogs.Show(this, StringConstants.WB_MSG_NEED_TO_INSTALL_MANUALLY, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                            }
                            InstallerLog.WriteToLogFile("InstallTelritor().  Current version is greater then server.", "");
                            this.ShowInstallError(StringConstants.WB_MSG_NEED_TO_INSTALL_MANUALLY_TXT_MSG);
                            isProceedWithInstallation = false;
                        }

                        // No need to install 
                        if (currentVerObj == serverVersion)
                        {
                            if (!IsRunByScheduler)
                            {
                                WBDialogs.Show(this, StringConstants.WB_MSG_ALREADY_INSTALL_UPTODATE, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                            }
                            InstallerLog.WriteToLogFile("InstallTelritor().  Current version is up to date.", "");
                            // Marking the slideshow complete first lets ShowInstallCompleted skip
                            // its wait for a full cycle.
                            mIsSlideShowCompletedAtleastOnce = true;
                            this.ShowInstallCompleted();
                            isProceedWithInstallation = false;
                        }

                        // Need to install manually
                        if (packageInfo.IsManualUninstallationRequired == true)
                        {
                            // The server can require a manual install even when the version
                            // comparison would allow an upgrade.
                            if (!IsRunByScheduler)
                            {
                                WBDialogs.Show(this, StringConstants.WB_MSG_NEED_TO_INSTALL_MANUALLY, StringConstants.WB_MSG_CAPTION_INFORMATION, WBDialogType.OK, WBDialogImageType.Information);
                            }
                            InstallerLog.WriteToLogFile("InstallTelritor().  User need to install manually.", "");

                            this.ShowInstallError(StringConstants.WB_MSG_NEED_TO_INSTALL_MANUALLY_TXT_MSG);
                            isProceedWithInstallation = false;
                        }
                    }
                }
                else
                {
                    // No registered version means a first install. That enables the terms screen
                    // wait, SetIsInstallFirstTime and the first-install launch path.
                    InstallerWindow.IsInstallFirstTime = true;
                }
            }

            return isProceedWithInstallation;
        }
        #endregion Download Telritor

        #region Install Telritor

        /// <summary>
        /// UI-thread entry for installing. It rechecks versions, marks the status Installing and
        /// hands the rest to a pool task, so the button and the Enter key return at once.
        /// </summary>
        private void InstallTelritor()
        {
            try
            {
                this.skipCounter = 0;

                if (!CheckForUpdateOrFirstInstall())
                {
                    InstallerLog.WriteToLogFile("InstallTelritor : InstallerStatus set to Skip", "");
                    InstallerHelper.InstallerStatus = InstallerStatus.Skip.ToString();
                    return;
                }
                
                InstallerHelper.InstallerStatus = InstallerStatus.Installing.ToString();
                // The close-and-wait step can sleep for about five minutes, so it has to stay off
                // the UI thread.
                Task.Factory.StartNew(() => this.WaitForApplicationToCloseAndThenStartInstallation()).ContinueWith(prevTask => { prevTask.Dispose(); });
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("InstallTelritor(). " + ex, "");
                this.ShowInstallError();
            }
        }

        /// <summary>
        /// Called from the waiting task. Invoke blocks that task until the timer and the worker
        /// exist. Because the BackgroundWorker is created and started on the UI thread, its
        /// completion event also runs there.
        /// </summary>
        private void StartInstallationProcess()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // The progress timer is created here, but InstallTelritorTask starts it only
                    // once the MSI arguments are built.
                    mInstallProgressTimer = new Timer();
                    mInstallProgressTimer.Interval = 100;
                    mInstallProgressTimer.Elapsed += mCheckInstallProgressTimer_Elapsed;

                    this.ShowPanel(InstallationStatus.INSTALLATION_INPROGRESS);

                    this.mInstallationWorker = new BackgroundWorker();
                    this.mInstallationWorker.WorkerSupportsCancellation = true;
                    this.mInstallationWorker.WorkerReportsProgress = true;
                    this.mInstallationWorker.DoWork += this.InstallTelritorTask;
                    this.mInstallationWorker.ProgressChanged += mInstallationWorker_ProgressChanged;
                    this.mInstallationWorker.RunWorkerCompleted += mInstallationWorker_RunWorkerCompleted;

                    if (this.mInstallationWorker.IsBusy != true)
                    {
                        this.mInstallationWorker.RunWorkerAsync();
                    }
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("StartInstallationProcess(). Dispatcher issue : " + ex, "");
                }
            }));
        }

        /// <summary>
        /// Pool-thread step between InstallTelritor and the MSI run. It shows the in-progress
        /// screen, sends the close command through SendCloseApplicationCommandToNancy, waits up to
        /// MaxWaitTimeForExitingTelritorInSeconds for the app to exit, calls KillApp if needed, and
        /// only then starts the installation process. If the app cannot be stopped, the error
        /// screen asks the user to try again later.
        /// </summary>
        private void WaitForApplicationToCloseAndThenStartInstallation()
        {
            try
            {
                if (string.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                {
                    System.Threading.Thread.CurrentThread.Name = "WaitForApplicationToCloseAndThenStartInstallation";
                }
            }
            catch { }

            bool isTelritorExited = false;

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    this.ShowPanel(InstallationStatus.INSTALLATION_INPROGRESS);
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("WaitForApplicationToCloseAndThenStartInstallation(). Dispatcher issue 1 : " + ex, "");
                }
            }));

            string msg1 = string.Empty;
            string processName = string.Empty;
            // msg1 and processName come back by ref. processName is then used to check whether the
            // app has exited.
            string result = InstallerHelper.SendCloseApplicationCommandToNancy(AppDataLocationForSchedular, ref msg1, ref processName);
            InstallerLog.WriteToLogFile("InstallTelritor() SendCloseApplicationCommandToNancy :  " + result, "");

            // A Failed result goes straight to KillApp. Otherwise the waiting screen explains the
            // possible five-minute delay while the app shuts down.
            if (result == "Failed")
            {
                // Make sure to kill the process so that we could proceed for installation, because app do exist.
                bool killResult = InstallerHelper.KillApp();
                InstallerLog.WriteToLogFile("InstallTelritor() KillApp :  " + killResult, "");
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    try
                    {
                        this.ShowPanel(InstallationStatus.INSTALL_WAITING);
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("WaitForApplicationToCloseAndThenStartInstallation(). Dispatcher issue 2 : " + ex, "");
                    }
                }));
            }

            // If not able to close aka HUNG app, then wait for some time
            for (int i = 0; i < MaxWaitTimeForExitingTelritorInSeconds; i++)
            {
                // Checks once a second; 300 checks make the longest wait about 300 s before
                // KillApp is used.
                if (InstallerHelper.IsTelritorAppRunning(AppDataLocationForSchedular, processName) == false)
                {
                    isTelritorExited = true;
                    break;
                }

                Thread.Sleep(1000);
            }

            // Installation continues whether the app exited by itself or was killed; only a failed
            // kill stops here.
            if (isTelritorExited == false)
            {
                // Make sure to kill the process so that we could proceed for installation, because app do exist.
                bool killResult = InstallerHelper.KillApp();

                if (killResult == false)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        try
                        {
                            this.ShowInstallError(StringConstants.WB_MSG_TRY_AFTER_SOME_TIME_TXT_MSG);
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("WaitForApplicationToCloseAndThenStartInstallation(). Dispatcher issue 3 : " + ex, "");
                        }
                    }));
                    return;
                }
                else
                {
                    this.StartInstallationProcess();
                }
            }
            else
            {
                this.StartInstallationProcess();
            }
        }

        /// <summary>
        /// Runs on a pool thread every 6600 ms and changes images on the UI thread. nCount goes
        /// from 2 to 12, then resets to 0 with no image change and marks one cycle done. The first
        /// cycle therefore ends on the 12th tick, about 79 s after the timer starts. A load failure
        /// resets nCount to 0.
        /// </summary>
        private void mChangeImageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (mIsPauseSlideShow == true)
            {
                return;
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        if (nCount >= nMaxSlideCount)
                        {
                            nCount = 0;
                            mIsSlideShowCompletedAtleastOnce = true;
                        }
                        else
                        {
                            nCount++;
                            // The downloading and installing screens both show the same slide,
                            // loaded from a relative resource path.
                            string imageURL = "/Resources/WB-" + nCount + ".png";

                            this.slideshowImageDownloading.Source = new BitmapImage(new Uri(imageURL, UriKind.Relative));
                            this.slideshowImageInstalling.Source = new BitmapImage(new Uri(imageURL, UriKind.Relative));
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("mChangeImageTimer_Elapsed(). Dispatcher issue 1 : " + ex, "");
                        nCount = 0;
                    }
                }));
        }

        /// <summary>
        /// Raised on the UI thread after InstallTelritorTask returns. Only the missing-package case
        /// is handled here; every other outcome has already queued its own screen.
        /// </summary>
        private void mInstallationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.downloadedFileNotFound == true)
            {
                this.ShowDownloadError(this.downloadedFileNotFound);
                this.downloadedFileNotFound = false;
            }
        }

        private void mInstallationWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }
       
        /// <summary>
        /// Uses the Shell.Application COM object, late-bound through dynamic, to find the file's
        /// context verb whose text, with &amp; removed and lowercased, equals pin to taskbar or
        /// unpin from taskbar, and runs it. With isCheckOnly it only reports whether that verb
        /// exists. It returns false for a missing file, no matching verb, or any exception.
        /// </summary>
        public static bool PinToTaskBar(string appPath, bool pin, bool isCheckOnly = false)
        {
            try
            {
                if (File.Exists(appPath) == false)
                {
                    return false;
                }

                Type shellAppType = Type.GetTypeFromProgID("Shell.Application");
                dynamic objShellApp = Activator.CreateInstance(shellAppType);

                string directory = Path.GetDirectoryName(appPath);
                string filename = Path.GetFileName(appPath);

                dynamic folder = objShellApp.NameSpace(directory);
                dynamic folderItem = folder.ParseName(filename);

                // Verb names are the shell's display text, so only English display names can match
                // these strings.
                string verb = pin ? "pin to taskbar" : "unpin from taskbar";
                dynamic verbs = folderItem.Verbs();

                for (int i = 0; i < verbs.Count(); i++)
                {
                    if (((String)(verbs.Item(i).Name.Replace("&", string.Empty))).ToLower() == verb)
                    {
                        if (isCheckOnly == true)
                        {
                            return true;
                        }

                        verbs.Item(i).DoIt();
                        return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// DoWork of the installation worker. It rechecks disk space and the package file, builds
        /// quiet MSI arguments from the checkboxes and static flags, starts the progress timer,
        /// runs the MSI and waits for it, then maps the exit code to a completed or error screen.
        /// The two early returns happen before the progress timer starts; every later path stops it
        /// and deletes the progress file.
        /// </summary>
        private void InstallTelritorTask(object sender, DoWorkEventArgs e)
        {
            Process process = null;

            try
            {
                if (!IsDiskspaceAvailable())
                {
                    this.ShowInstallError();
                    InstallerLog.WriteToLogFile("InstallTelritorTask(). Low disk space..", "");
                    return;
                }

                // A missing package is not shown here. downloadedFileNotFound carries it to
                // RunWorkerCompleted, which shows the download-error screen.
                if (File.Exists(msiFilePathInTempFolder) == false)
                {
                    InstallerLog.WriteToLogFile("InstallTelritorTask().  Package file does not exist. : " + msiFilePathInTempFolder, "");
                    this.downloadedFileNotFound = true;
                    return;
                }

                // Unpin from taskbar from old new by Installer
                string desktopAppPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Telritor", WB_DESK_APP_EXE);
                // The shortcut is unpinned only on Windows 7, using the app's path under Program
                // Files (x86).
                if (OSVersionInfo.Name.Equals("Windows 7"))
                {
                    PinToTaskBar(desktopAppPath, false);
                    InstallerLog.WriteToLogFile("InstallTelritorTask : Unpin from Taskbar in Windows 7", "");
                }
                
                //Run the msi file created and installed after download
                ProcessStartInfo psi = new ProcessStartInfo();
                // The .msi path is started directly, which needs shell execution and the .msi file
                // association; UseShellExecute is left at its default.
                psi.FileName = msiFilePathInTempFolder;

                // /quiet runs without UI and /norestart leaves any restart to the user, which is
                // how exit code 3010 leads to the reboot button. Example: a first install with the
                // homepage, desktop startup and contacts boxes checked and no contacts answer
                // gives /quiet /norestart SetHomePage="YES" SetStartupDesktopApp="YES"
                // SetAutoImportMailContact="YES" SetIsInstallFirstTime="YES".
                string argument = " /quiet /norestart ";

                bool? isHomePage = false;
                bool? isStartupDesktopApp = false;
                bool? isStartupTelritorWeb = false;
                bool? isAutoImportMailContact = false;

                // Make sure function is wrapped so that it could always return
                try
                {
                    // This runs on the worker thread, so each checkbox is read through its own
                    // Dispatcher. If a read throws, the values not yet read stay false and add no
                    // property.
                    chkStartupDesktopApp.Dispatcher.Invoke(() => { isStartupDesktopApp = chkStartupDesktopApp.IsChecked; });
                    chkStartupTelritorWeb.Dispatcher.Invoke(() => { isStartupTelritorWeb = chkStartupTelritorWeb.IsChecked; });
                    chkAutoImportMailContact.Dispatcher.Invoke(() => { isAutoImportMailContact = chkAutoImportMailContact.IsChecked; });
                    chkSetHomePage.Dispatcher.Invoke(() => { isHomePage = chkSetHomePage.IsChecked; });
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("InstallTelritorTask(). Dispatcher issue 1 : " + ex, "");
                }

                // == true already excludes null, so an indeterminate checkbox counts as unchecked.
                if ((isHomePage == true) && (isHomePage.HasValue == true))
                {
                    argument += " SetHomePage=\"YES\"";
                }

                if ((isStartupDesktopApp == true) && (isStartupDesktopApp.HasValue == true))
                {
                    argument += " SetStartupDesktopApp=\"YES\"";
                }

                if ((isStartupTelritorWeb == true) && (isStartupTelritorWeb.HasValue == true))
                {
                    argument += " SetStartupTelritorWeb=\"YES\"";
                }

                // Contacts rule. On a first install or old-version upgrade, the checkbox decides
                // when no answer arrived or the terms screen was shown; otherwise a yes or no
                // answer is passed through and anything else becomes IGNORE. Other upgrades always
                // send IGNORE.
                if ((IsInstallFirstTime == true) || (InstallerWindow.IsShowInstallWindowWhileUpgrade == true))
                {
                    if ((String.IsNullOrEmpty(IsSeeMyContactsInTelritor) == true) || (InstallerWindow.IsShownTermsAndConditionScreen == true))
                    {
                        if ((isAutoImportMailContact == true) && (isAutoImportMailContact.HasValue == true))
                        {
                            argument += " SetAutoImportMailContact=\"YES\"";
                        }
                        else
                        {
                            argument += " SetAutoImportMailContact=\"NO\"";
                        }
                    }
                    else if (IsSeeMyContactsInTelritor.ToLower().Equals("yes"))
                    {
                        argument += " SetAutoImportMailContact=\"YES\"";
                    }
                    else if (IsSeeMyContactsInTelritor.ToLower().Equals("no"))
                    {
                        argument += " SetAutoImportMailContact=\"NO\"";
                    }
                    else
                    {
                        argument += " SetAutoImportMailContact=\"IGNORE\"";
                    }
                }
                else        // This is for upgrade
                {
                    argument += " SetAutoImportMailContact=\"IGNORE\"";
                }

                // Only first installs get this property; upgrades leave it out instead of sending
                // NO.
                if (IsInstallFirstTime == true)
                {
                    argument += " SetIsInstallFirstTime=\"YES\""; 
                }

                InstallerLog.WriteToLogFile("InstallTelritorTask(). Starting Installation Progress timer", "");
                // Started just before the MSI so that the progress file is read every 100 ms
                // during the run.
                mInstallProgressTimer.Start();

                InstallerLog.WriteToLogFile("InstallTelritorTask(). Setting psi Arguments", "");
                psi.Arguments = argument;

                // Unregister shell integrations done for windows 7.
                if (IsInstallFirstTime == false)
                {
                    InstallerHelper.UnregisterShellAndRestartExp();
                }

                // Start the Msi process
                InstallerLog.WriteToLogFile("InstallTelritorTask(). Starting MSI Process", "");
                // WaitForExit blocks the worker and keeps it busy, which is what makes OnClosing
                // refuse to close during the MSI run.
                process = Process.Start(psi);
                process.WaitForExit();
                InstallerLog.WriteToLogFile("InstallTelritorTask().  process.ExitCode : " + process.ExitCode, "");

                if (mInstallProgressTimer != null)
                {
                    mInstallProgressTimer.Stop();
                    mInstallProgressTimer.Dispose();
                    mInstallProgressTimer = null;
                }

                // Delete installation lock file
                InstallerHelper.DeleteFile(installerProgressFilePath);

                // Msi return codes: 0 success, 1603 fatal error, 1638 another version already installed,
                // 3010 success but a reboot is required.
                
                System.Threading.Thread.Sleep(3000);
                // KillExplorer's result is used as the restart flag. With exit code 0 and this
                // true, the 0 branch still runs, but ShowInstallCompleted then picks the completed
                // screen and reboot button instead of the starting screen.
                rebootRequired = InstallerHelper.KillExplorer();

                // Exit code 0 calls ShowInstallCompleted on this worker thread, so its slideshow
                // wait keeps the worker busy until the cycle ends.
                if (process.ExitCode == 0)
                {
                    this.ShowInstallCompleted();
                }
                else if (process.ExitCode == 1603)
                {
                    // A fatal error still gets the error screen even when rebootRequired is set;
                    // ShowInstallError then shows the reboot button there.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        try
                        {
                            this.ShowInstallError();
                            InstallerLog.WriteToLogFile("InstallTelritorTask(). " + StringConstants.WB_MSG_FATAL_ERROR, "");
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("InstallTelritorTask(). Dispatcher issue : " + ex, "");
                        }
                    }));
                }
                else if (process.ExitCode == 1638)
                {
                    // ShowInstallCompleted waits for the slide show, which moves on the UI thread.
                    Task.Factory.StartNew(new Action(() =>
                    {
                        try
                        {
                            this.ShowInstallCompleted();
                            InstallerLog.WriteToLogFile("InstallTelritorTask(). " + StringConstants.WB_MSG_ALREADY_INSTALL_UPTODATE, "");
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("InstallTelritorTask(). Dispatcher issue : " + ex, "");
                        }
                    }));
                }
                else if ((process.ExitCode == 3010) || (rebootRequired == true))
                {
                    // Reached for 3010 and also for any unlisted exit code once KillExplorer has
                    // set rebootRequired, so such a code leads to the completed path rather than
                    // the error branch.
                    rebootRequired = true;
                    // ShowInstallCompleted waits for the slide show, which moves on the UI thread.
                    Task.Factory.StartNew(new Action(() =>
                    {
                        try
                        {
                            this.ShowInstallCompleted();
                            InstallerLog.WriteToLogFile("InstallTelritorTask(). " + StringConstants.WB_MSG_REBOOT_REQUIRED, "");
                        }
                        catch (Exception ex)
                        {
                            InstallerLog.WriteToLogFile("InstallTelritorTask(). Dispatcher issue : " + ex, "");
                        }
                    }));
                }
                else
                {
                    // Any other exit code is an error. The code is only logged, and the screen
                    // shows the default error text.
                    InstallerLog.WriteToLogFile("InstallTelritorTask().  Msi retrun error." + process.ExitCode.ToString(), "");
                    this.ShowInstallError();
                }
            }
            catch (Exception ex)
            {
                // Cleanup matches the normal path: the timer is stopped, the progress file deleted
                // and KillExplorer run, so rebootRequired is refreshed before ShowInstallError
                // reads it.
                InstallerLog.WriteToLogFile("InstallTelritorTask() Failed. " + ex, "");
                if (mInstallProgressTimer != null)
                {
                    mInstallProgressTimer.Stop();
                    mInstallProgressTimer.Dispose();
                    mInstallProgressTimer = null;
                }
                InstallerHelper.DeleteFile(installerProgressFilePath);
                rebootRequired = InstallerHelper.KillExplorer();
                this.ShowInstallError();
            }
            finally
            {
                // Releases the MSI process handle on every path once Start has returned a process.
                if (process != null)
                {
                    process.Close();
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Warns the user to restart the browser when a Firefox process is found. Wait blocks the
        /// caller until the queued dialog has finished.
        /// </summary>
        private void NotifyUserToRestartOpenBrowser()
        {
            if (InstallerWindow.IsAnyBrowserRunning() == true)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {
                    try
                    {
                        if (!IsRunByScheduler)
                        {
                            WBDialogs.Show(this, StringConstants.WB_MSG_RESTART_BROWSER, StringConstants.WB_MSG_CAPTION_RESTART_BROWSER, WBDialogType.OK, WBDialogImageType.Exclamation);
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("InstallTelritorTask(). Dispatcher issue : " + ex, "");
                    }
                })).Wait();
            }
        }

        private void mCheckInstallProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            string strProgress = InstallerHelper.ReadFile(installerProgressFilePath);
            if (String.IsNullOrEmpty(strProgress) == false)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    try
                    {
                        double progressValue = System.Convert.ToDouble(strProgress);

                        // If there is change on value, then reset the skipcounter
                        if (mLastReceivedPercentage != progressValue)
                        {
                            mLastReceivedPercentage = progressValue;
                            skipCounter = 0;
                        }

                        if ((progressValue >= 0) && (progressValue <= 100))
                        {
                            this.InstallingProgressBar.Value = progressValue;

                            // Example: a reading of 45 sets the bar to 45 and allows 30 silent
                            // seconds before Skip; 70 allows 60; 0 allows 20.
                            if (progressValue == 0)
                            {
                                this.maxSkipCounter = 20;
                            }
                            else if (progressValue < 50)
                            {
                                this.maxSkipCounter = 30;
                            }
                            else
                            {
                                this.maxSkipCounter = 60;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("mCheckInstallProgressTimer_Elapsed(). " + ex, "");
                    }
                }));
            }
        }

        /// <summary>
        /// Only processes named firefox are checked. Any failure while listing processes reports
        /// false.
        /// </summary>
        public static bool IsAnyBrowserRunning()
        {
            bool isAnyBrowserRunninng = false;

            try
            {
                isAnyBrowserRunninng = Process.GetProcesses().Any(x => (x.ProcessName == "firefox"));
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("IsAnyBrowserRunning : " + ex, "");
            }
            
            InstallerLog.WriteToLogFile("IsAnyBrowserRunning status : " + isAnyBrowserRunninng, "");
            
            return isAnyBrowserRunninng;
        }

        /// <summary>
        /// Queues the error display to the UI thread, so any thread may call it. An empty message
        /// means the default install-error text, and the reboot button follows rebootRequired.
        /// Unattended runs launch the app and exit instead of showing the screen.
        /// </summary>
        private void ShowInstallError(string installationErrorMsg = "")
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {
                    try
                    {
                        if (rebootRequired == true)
                        {
                            this.btnRebootInError.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            this.btnRebootInError.Visibility = System.Windows.Visibility.Hidden;
                        }

                        if (string.IsNullOrEmpty(installationErrorMsg))
                        {
                            this.txtInstallationErrorMsg.Text = WB_TXTBLK_ERROR_IN_INSTALLING;
                        }
                        else
                        {
                            this.txtInstallationErrorMsg.Text = installationErrorMsg;
                        }

                        if (IsRunByScheduler == true)
                        {
                            InstallerHelper.LaunchTelritorApp(true, "");
                            Environment.Exit(0);
                        }
                        else
                        {
                            this.ShowPanel(InstallationStatus.INSTALLATION_ERROR);
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("ShowInstallError(). " + ex, "");
                    }
                }));
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("ShowInstallError(). " + ex, "");
            }
        }

        /// <summary>
        /// Blocks the calling thread in 100 ms steps until the slideshow has completed one cycle.
        /// Then, on the UI thread, it picks the starting screen, or the completed screen when a
        /// reboot is pending, or no screen under the scheduler, and starts the launch logic. The
        /// slideshow advances on the UI thread, so calling this from that thread would never end
        /// the wait.
        /// </summary>
        private void ShowInstallCompleted()
        {
            try
            {
                if ((mIsSlideShowCompletedAtleastOnce == false) &&
                    (IsRunByScheduler == false))
                {
                    while (true)
                    {
                        if (mIsSlideShowCompletedAtleastOnce == true)
                        {
                            break;
                        }

                        Thread.Sleep(100);
                    }
                }

                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {
                    try
                    {
                        if ((rebootRequired == false) && (IsRunByScheduler == false))
                        {
                            this.ShowPanel(InstallationStatus.STARTING_DESKTOPAPP);
                        }
                        else if (IsRunByScheduler == false)
                        {
                            this.ShowPanel(InstallationStatus.INSTALLATION_COMPLETED);
                        }
                        this.StartTelritorAsPerRequirement();
                    }
                    catch (Exception ex)
                    {
                        InstallerLog.WriteToLogFile("ShowInstallCompleted(). " + ex, "");
                    }
                }));
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("ShowInstallCompleted(). " + ex, "");
            }
        }

        /// <summary>
        /// Runs the launch sequence on a pool task so its pause does not hold the UI thread.
        /// </summary>
        private void StartTelritorAsPerRequirement()
        {
            var t1 = new Task(this.StartTelritorAsPerRequirementTaskHandler);
            t1.Start();
        }

        /// <summary>
        /// Interactive runs first remove the SSL setup and call NancyStop, ignoring failures, and
        /// then pause for one slide interval. Then, on the UI thread, it sets the reboot button,
        /// disposes the slideshow and tries to launch: with credentials if present, otherwise the
        /// upgrade launch, or the first-install launch only when no reboot is pending. A successful
        /// launch exits, as does any scheduler run; otherwise the completed screen stays.
        /// </summary>
        private void StartTelritorAsPerRequirementTaskHandler()
        {
            try
            {
                if (string.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                {
                    System.Threading.Thread.CurrentThread.Name = "StartTelritorAsPerRequirementTaskHandler";
                }
            }
            catch { }

            // If run by protocol router then we may not need to uninstall certificate 
            // because it might be used by running wb installer for next package
            if (!IsRunByScheduler)
            {
                try
                {
                    InstallerHelper.UninstallSSL();
                    var installerHelper = new InstallerHelper();
                    installerHelper.NancyStop();
                }
                catch
                {
                }
                Thread.Sleep(nSlideDisplayTimeInMilliSeconds); 
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
            {
                try
                {
                    if (rebootRequired == true)
                    {
                        this.btnReboot.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        this.btnReboot.Visibility = System.Windows.Visibility.Hidden;
                    }

                    // The slideshow is finished at this point, so its timer is disposed and
                    // cleared.
                    if (mSlideShowTimer != null)
                    {
                        mSlideShowTimer.Stop();
                        mSlideShowTimer.Dispose();
                        mSlideShowTimer = null;
                    }

                    // Auto launch anyway, even if Only Upgrade is being done with api call from protocol router
                    bool isWBAutoLaunched = false;
                    // Credentials take priority over the first-install and upgrade choices. If
                    // that launch fails, no other launch is tried.
                    if (!String.IsNullOrEmpty(InstallerWindow.CredentialsForAutoLaunch) == true)
                    {
                        bool isOk = InstallerHelper.LaunchTelritorApp(false, InstallerWindow.CredentialsForAutoLaunch);

                        if (isOk == true)
                        {
                            // Close application installer is being auto launch again for login.
                            Environment.Exit(0);
                        }
                    }
                    else     // Scheduler or upgrade
                    {
                        // Upgrades launch with true as the first argument and first installs with
                        // false.
                        if (InstallerWindow.IsInstallFirstTime == false)
                        {
                            isWBAutoLaunched = InstallerHelper.LaunchTelritorApp(true, "");
                            if (isWBAutoLaunched == true)
                            {
                                Environment.Exit(0);
                            }
                        }
                        else
                        {
                            // If a restart of the computer is pending then telritor should not open for first time install.
                            if (rebootRequired == false)
                            {
                                isWBAutoLaunched = InstallerHelper.LaunchTelritorApp(false, "");
                                if (isWBAutoLaunched == true)
                                {
                                    Environment.Exit(0);
                                }
                            }
                        }
                    }

                    // Unattended runs end here whatever the launch result was.
                    if (IsRunByScheduler == true)
                    {
                        Environment.Exit(0);
                    }

                    // If there is failure during launching Telritor then only show the completemessage, not installation in-progress
                    // show the message as it is.
                    this.ShowPanel(InstallationStatus.INSTALLATION_COMPLETED);
                }
                catch (Exception ex)
                {
                    InstallerLog.WriteToLogFile("StartTelritorAsPerRequirementTaskHandler(). " + ex, "");
                }
            }));
        }
        #endregion Install Telritor
        #endregion --Private/Protected Methods--
    }
}
