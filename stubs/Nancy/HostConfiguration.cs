// Stand-in for Nancy's self-host configuration: only the members that the Telritor Installer uses.
namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        /// <summary>
        /// When true, a localhost base URI listens on every host name ("+") instead.
        /// </summary>
        public bool RewriteLocalhost { get; set; }

        public UrlReservations UrlReservations { get; set; }
    }
}
