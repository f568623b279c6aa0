// Stand-in for Nancy's URL reservation settings: only the member that the Telritor Installer uses.
namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        /// <summary>
        /// When true and Windows refuses to listen for lack of rights, the host reserves its
        /// URLs for everyone with netsh and tries again.
        /// </summary>
        public bool CreateAutomatically { get; set; }
    }
}
