/*
 * Tests InstallerHelper's static file helpers inside a temp folder that is new for each test. That
 * folder holds a Telritor subfolder, because the helpers read FOLDER\Telritor\currentuser.wbee
 * when given FOLDER. The tests cover four helpers: choosing a free name for a download, deleting a
 * file, reading the install folder and port from the current-user file, and sending the close
 * command to the desktop app on that port.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Telritor.Installer.Tests
{
    /// <summary>
    /// The file rules of the download and what the installer reads of the running desktop app.
    /// </summary>
    public class FileAndDesktopAppTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));

        public FileAndDesktopAppTests()
        {
            // The current-user tests write currentuser.wbee here but pass the parent folder to the
            // helpers.
            Directory.CreateDirectory(Path.Combine(this.folder, "Telritor"));
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void GetDestinationFileFolderName_SkipsNamesTakenByFilesAndFolders()
        {
            string msiPath = Path.Combine(this.folder, "wbsetup.msi");
            // When nothing exists at the path, the same path comes back unchanged.
            Assert.Equal(msiPath, InstallerHelper.GetDestinationFileFolderName(msiPath));

            File.WriteAllText(msiPath, "old");
            // The "(1)" name is taken by a folder and the "(2)" name by a file. The expected "(3)"
            // shows that both kinds count as taken and the count goes on until a free name is
            // found.
            Directory.CreateDirectory(Path.Combine(this.folder, "wbsetup (1).msi"));
            File.WriteAllText(Path.Combine(this.folder, "wbsetup (2).msi"), "older");

            Assert.Equal(Path.Combine(this.folder, "wbsetup (3).msi"), InstallerHelper.GetDestinationFileFolderName(msiPath));
        }

        [Fact]
        public void DeleteFile_RemovesTheFileAndIgnoresAMissingOne()
        {
            string msiPath = Path.Combine(this.folder, "wbsetup.msi");
            File.WriteAllText(msiPath, "package");

            InstallerHelper.DeleteFile(msiPath);
            // The second call meets a missing file, and the test passes only if that call does not
            // throw.
            InstallerHelper.DeleteFile(msiPath);

            Assert.False(File.Exists(msiPath));
        }

        [Fact]
        public void GetTargetDirectoryAndNancyPort_ReadsTheCurrentUserFile()
        {
            string userInfoFile = Path.Combine(this.folder, "Telritor", "currentuser.wbee");
            // The file holds the folder and the port, split by "##$##". The asserts show that the
            // folder comes back lower-cased and the port comes back as written.
            File.WriteAllText(userInfoFile, @"C:\Program Files\Telritor##$##9101", Encoding.UTF8);
            string targetDir = string.Empty;
            string nancyPort = string.Empty;

            InstallerHelper.GetTargetDirectoryAndNancyPort(this.folder, ref targetDir, ref nancyPort);
            Assert.Equal(@"c:\program files\telritor", targetDir);
            Assert.Equal("9101", nancyPort);

            // Without the separator only the folder is read, and the port stays as it was.
            File.WriteAllText(userInfoFile, @"D:\Telritor", Encoding.UTF8);
            InstallerHelper.GetTargetDirectoryAndNancyPort(this.folder, ref targetDir, ref nancyPort);
            Assert.Equal(@"d:\telritor", targetDir);
            Assert.Equal("9101", nancyPort);
        }

        [Fact]
        public void SendCloseApplicationCommandToNancy_FailsWhenNothingListens()
        {
            // The port was free when probed and nothing is started on it, so the close command has
            // nothing to reach.
            string port = TestSupport.FreePort().ToString();
            File.WriteAllText(Path.Combine(this.folder, "Telritor", "currentuser.wbee"), @"C:\Telritor##$##" + port, Encoding.UTF8);
            string targetDir = string.Empty;
            string nancyPort = string.Empty;

            Assert.Equal("Failed", InstallerHelper.SendCloseApplicationCommandToNancy(this.folder, ref targetDir, ref nancyPort));
            // The port is read from the file even though sending fails.
            Assert.Equal(port, nancyPort);
        }
    }
}
