using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Nancy.Hosting.Self;
using Telritor.Solution;
using Xunit;

namespace Telritor.Installer.Tests
{
    /// <summary>
    /// What the website reaches through the installer's local endpoint, and Firefox's exception
    /// for its certificate.
    /// </summary>
    public class LocalEndpointTests
    {
        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void InstallerStatusRoute_AnswersTheInstallerStatus()
        {
            InstallerHelper.InstallerStatus = InstallerStatus.Installing.ToString();
            string root = "http://localhost:" + TestSupport.FreePort() + "/";
            var hostConfig = new HostConfiguration { RewriteLocalhost = false, UrlReservations = new UrlReservations() };
            using (var host = new NancyHost(hostConfig, new Uri(root)))
            using (var client = new WebClient())
            {
                host.Start();

                Assert.Equal("Installing", client.DownloadString(root + "installerStatus"));
                var ex = Assert.Throws<WebException>(() => client.DownloadString(root + "closeApp/"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
            }
        }

        [Fact]
        public void GetLaunchAutoLoginInfo_ReadsDoubleBase64JsonOnly()
        {
            string json = "{\"UserName\":\"ann@example.com\",\"Password\":\"pässword\",\"IsSeeMyContactsInTelritor\":\"yes\"}";

            AutoLoginInfo info = InstallerHelper.GetLaunchAutoLoginInfo(Base64(Base64(json)));
            Assert.Equal("ann@example.com", info.UserName);
            Assert.Equal("pässword", info.Password);
            Assert.Equal("yes", info.IsSeeMyContactsInTelritor);

            Assert.Null(InstallerHelper.GetLaunchAutoLoginInfo(Base64(json)));
            Assert.Null(InstallerHelper.GetLaunchAutoLoginInfo("not base64!"));
        }

        [Fact]
        public void AddExceptionInFirefoxFile_WritesTheInstallerPortsIntoEveryProfile()
        {
            // SHA-256 fingerprint and Firefox dbKey of Data/localhost.cer, computed outside .NET.
            const string Fingerprint = "52:F1:71:4A:CA:F2:5E:AB:3B:AC:22:6E:72:E2:83:85:B2:47:C0:71:A6:AE:E4:3E:AA:AA:2D:DE:78:CA:6E:03";
            const string DbKey = "AAAAAAAAAAAAAAAEAAAAFhI0q80wFDESMBAGA1UEAwwJbG9jYWxob3N0";
            var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "localhost.cer"));
            string configHome = Path.Combine(Path.GetTempPath(), "firefox-" + Guid.NewGuid().ToString("N"));
            string profiles = Path.Combine(configHome, "Mozilla", "Firefox", "Profiles");
            string usedProfile = Path.Combine(profiles, "a1.default");
            string newProfile = Path.Combine(profiles, "b2.default-release");
            Directory.CreateDirectory(usedProfile);
            Directory.CreateDirectory(newProfile);
            File.WriteAllLines(Path.Combine(usedProfile, "cert_override.txt"), new[]
            {
                "# PSM Certificate Override Settings file",
                "example.org:443\tOID.2.16.840.1.101.3.4.2.1\tAA:BB\tU\tAAAA",
                "localhost:9103\tOID.2.16.840.1.101.3.4.2.1\tCC:DD\tU\tBBBB"
            });

            string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
                TestSupport.SetTelritorValue("CertThumbPrintInstaller", cert.Thumbprint);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);

                new AddExceptionInFirefox().AddExceptionInFirefoxFile();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
                TestSupport.SetTelritorValue(null, null);
                store.Remove(cert);
                store.Close();
            }

            var expectedLines = InstallerHelper.NANCYPORTS_FOR_WIN_INSTALLER
                .Select(port => "localhost:" + port + "\tOID.2.16.840.1.101.3.4.2.1\t" + Fingerprint + "\tU\t" + DbKey);
            string[] usedLines = File.ReadAllLines(Path.Combine(usedProfile, "cert_override.txt"));
            Assert.Equal(new[] { "# PSM Certificate Override Settings file", "example.org:443\tOID.2.16.840.1.101.3.4.2.1\tAA:BB\tU\tAAAA" }.Concat(expectedLines), usedLines);
            string[] newLines = File.ReadAllLines(Path.Combine(newProfile, "cert_override.txt"));
            Assert.Equal(new[] { "# PSM Certificate Override Settings file", "# This is a generated file!  Do not edit." }.Concat(expectedLines), newLines);
            Directory.Delete(configHome, true);
        }
    }
}
