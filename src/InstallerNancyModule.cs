using Nancy;

namespace Telritor.Installer
{
    /// <summary>
    /// The website's side of the install, served by NancyStart on the installer's local endpoint.
    /// </summary>
    public class InstallerNancyModule : NancyModule
    {
        public InstallerNancyModule()
        {
            // Downloading, Installing, Completed or Skip; empty before the download starts.
            this.Get["/installerStatus"] = parameters => InstallerHelper.InstallerStatus ?? string.Empty;

            // The website hands over the credentials to log in with once the app is installed.
            this.Get["/launchWithAutoLogin"] = parameters =>
            {
                string launchCredentials = this.Request.Query["launchCredentials"];
                AutoLoginInfo autoLoginInfo = InstallerHelper.GetLaunchAutoLoginInfo(launchCredentials);
                if (autoLoginInfo == null)
                {
                    return "Failed";
                }

                InstallerWindow.CredentialsForAutoLaunch = launchCredentials;
                InstallerWindow.IsSeeMyContactsInTelritor = autoLoginInfo.IsSeeMyContactsInTelritor;
                return "success";
            };
        }
    }
}
