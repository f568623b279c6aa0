using System;
using System.IO;
using System.Net;
using Telritor.Installer.InstallerService;
using Xunit;

namespace Telritor.Installer.Tests
{
    /// <summary>
    /// The download job through the installer's own JSON-RPC client, against the whereis stand-in.
    /// </summary>
    public class DownloadJobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, port and
        /// server.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "whereis-" + Guid.NewGuid().ToString("N"));
        private readonly string serverRoot = "http://localhost:" + TestSupport.FreePort() + "/";
        private readonly WhereisServer.WhereisServer server;
        private readonly byte[] package = new byte[300000];

        public DownloadJobTests()
        {
            Directory.CreateDirectory(this.folder);
            // The fixed seed gives the same package bytes on every run.
            new Random(7).NextBytes(this.package);
            File.WriteAllBytes(Path.Combine(this.folder, "wbsetup.msi"), this.package);
            File.WriteAllLines(Path.Combine(this.folder, WhereisServer.WhereisServer.LISTING_FILE_NAME), new[]
            {
                "111 wbsetup.msi 0.0.0 false false",
                "222 wbsetup.msi 1.0.30 true false"
            });
            this.server = new WhereisServer.WhereisServer(this.serverRoot, this.folder);
            this.server.Start();
            InstallerService.InstallerService.WHEREIS_SERVER = this.serverRoot + "index.php";
        }

        public void Dispose()
        {
            this.server.Dispose();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void DownloadAppAPICall_GivesThePackageAndItsFileHashesToTheAnsweredHash()
        {
            DownloadAppResponse packageInfo = new InstallerService.InstallerService().DownloadAppAPICall("222");

            // The url is the request's scheme, host and port plus "/files/" plus the escaped file
            // name. serverRoot ends with "/", so this gives serverRoot + "files/wbsetup.msi".
            Assert.Equal(this.serverRoot + "files/wbsetup.msi", packageInfo.Url);
            Assert.Equal("1.0.30", packageInfo.PackageVersion);
            Assert.Equal(this.package.Length, packageInfo.Size);
            Assert.True(packageInfo.IsCriticalUpdate);
            Assert.False(packageInfo.IsManualUninstallationRequired);

            string downloadPath = Path.Combine(this.folder, "downloaded.msi");
            using (var client = new WebClient())
            {
                client.DownloadFile(packageInfo.Url, downloadPath);
            }

            using (var helper = new InstallerHelper())
            {
                string hash = helper.GenerateHash(downloadPath, 3, InstallerHelper.HashType.SHA1_HASH);
                Assert.Equal(40, hash.Length);
                Assert.Equal(packageInfo.Hash, hash);
            }
        }

        [Fact]
        public void DownloadAppAPICall_UnknownCodeGivesNoPackage()
        {
            // A failed call would give an empty response instead: null is the server's answer.
            Assert.Null(new InstallerService.InstallerService().DownloadAppAPICall("999"));
        }
    }
}
