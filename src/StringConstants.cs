namespace Telritor.Helpers
{
    /// <summary>
    /// These are const, so their values are copied into every assembly that uses them when it is
    /// compiled. Changing a text means rebuilding those assemblies too.
    /// </summary>
    public class StringConstants
    {
        #region Button texts

        public const string WB_MSG_BTN_CLOSE = "Close";
        public const string WB_MSG_BTN_CANCEL = "Cancel";

        #endregion

        #region Dialog captions

        public const string WB_MSG_CAPTION_INFORMATION = "Information";
        public const string WB_MSG_CAPTION_INSTALLER_ERROR = "Installer error";
        public const string WB_MSG_CAPTION_CLOSE_INSATLLER = "Close installer";
        public const string WB_MSG_CAPTION_DOWNLOAD_PACKAGE_AGAIN = "Download again";
        public const string WB_MSG_CAPTION_OLD_INSTALLER = "Old installer";
        public const string WB_MSG_CAPTION_REBOOT_REQUIRED = "Restart required";
        /// <summary>
        /// Names Firefox, matching WB_MSG_RESTART_BROWSER, so it only fits the Firefox path.
        /// </summary>
        public const string WB_MSG_CAPTION_RESTART_BROWSER = "Restart Firefox";

        #endregion

        #region Messages

        public const string WB_MSG_FRAMEWORK_REQUIRED = "Telritor Desktop App needs Microsoft .NET Framework 4.5 or later. Please install it and then try again.";
        public const string WB_MSG_ERROR_WHILE_INSTALLING = "An error occurred while installing Telritor Desktop App. Please try again.";
        /// <summary>
        /// Worded as a yes/no question, so it needs a dialog whose buttons answer one.
        /// </summary>
        public const string WB_MSG_CONFORM_CLOSE = "Telritor Desktop App is not installed yet. Do you want to close the installer?";
        public const string WB_MSG_NOTABLETOOPENBROWSER = "Could not open your web browser. Please open the link from your browser.";
        /// <summary>
        /// Also a yes/no question. A yes leads to a restart, so the warning to save work comes
        /// first.
        /// </summary>
        public const string WB_MSG_REBOOT_CONFORM_CLOSE = "Your computer will restart now. Please save your work first. Do you want to restart now?";
        public const string WB_MSG_NOTABLETORESTART = "Could not restart your computer. Please restart it yourself.";
        public const string WB_MSG_OLD_INSTALLER = "This installer is out of date. Please download the latest installer from Telritor.";
        public const string WB_MSG_DOWNLOAD_PACKAGE_AGAIN = "The installation package was not found. Please download the installer again.";
        public const string WB_MSG_NEED_TO_INSTALL_MANUALLY = "Telritor Desktop App cannot be updated automatically on this computer. Please uninstall it and install the latest version.";
        public const string WB_MSG_ALREADY_INSTALL_UPTODATE = "Telritor Desktop App is already up to date.";
        public const string WB_MSG_FATAL_ERROR = "A fatal error occurred during installation.";
        public const string WB_MSG_REBOOT_REQUIRED = "Please restart your computer to complete the installation.";
        public const string WB_MSG_RESTART_BROWSER = "Please restart Firefox to finish setting up Telritor.";

        #endregion

        #region Error panel texts

        /// <summary>
        /// Short texts for the error panel, kept apart from the longer dialog messages above them.
        /// </summary>
        public const string WB_MSG_NEED_TO_INSTALL_MANUALLY_TXT_MSG = "Please uninstall Telritor Desktop App and install it again.";
        public const string WB_MSG_TRY_AFTER_SOME_TIME_TXT_MSG = "Telritor could not be closed. Please try again later.";

        #endregion
    }
}
