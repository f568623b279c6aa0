/*
 * Plain container for a user name, a password and a string-typed flag.
 */
namespace Telritor.Installer
{
    public class AutoLoginInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string IsSeeMyContactsInTelritor { get; set; }
    }
}
