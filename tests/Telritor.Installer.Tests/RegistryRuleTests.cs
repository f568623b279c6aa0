/*
 * Tests how the installer reads HKLM. One part is the installed product version, reached from the
 * upgrade code's packed product codes to the product's Uninstall entry. The other part is the
 * values under SOFTWARE\Telritor that choose the whereis server, the installer version check,
 * developer mode and a developer MSI. The constructor runs Dispose first to clear anything left by
 * an earlier run, and Dispose clears again after each test, so every test starts with none of
 * these keys. Running the tests needs rights to write under HKLM.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Telritor.Installer.Tests
{
    /// <summary>
    /// The registry values that decide where the installer downloads from and whether it installs.
    /// </summary>
    public class RegistryRuleTests : IDisposable
    {
        /// <summary>
        /// Under this key, each upgrade code is a subkey named by its packed form. The subkey's
        /// value names are the packed product codes.
        /// </summary>
        private const string UpgradeCodesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
        // {9BCFC08A-AC71-42EB-8032-4E29A6FF19DA} with each group of 8,4,4,2,2,2,2,2,2,2,2 reversed.
        private const string PackedUpgradeCode = "A80CFCB917CABE240823E4926AFF91AD";
        // {12345678-90AB-CDEF-1234-567890ABCDEF} packed the same way.
        private const string PackedProductCode = "87654321BA09FEDC2143658709BADCFE";
        /// <summary>
        /// The Uninstall entry is named by the product code in its usual braced form, while
        /// UpgradeCodes holds it packed. For example, 12345678 reversed gives 87654321 and 90AB
        /// gives BA09.
        /// </summary>
        private const string ProductCode = "{12345678-90AB-CDEF-1234-567890ABCDEF}";

        /// <summary>
        /// The path is chosen by the bitness of the OS, not of the test process. On 64-bit Windows
        /// the entry is written under Wow6432Node.
        /// </summary>
        private static readonly string UninstallKey = (Environment.Is64BitOperatingSystem
            ? @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
            : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\") + ProductCode;

        public RegistryRuleTests()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // A null value deletes the whole SOFTWARE\Telritor key, which clears Mode, IsDeveloper
            // and the other values.
            TestSupport.SetTelritorValue(null, null);
            // With false, a missing key does not throw, so this also works on a clean machine.
            Registry.LocalMachine.DeleteSubKeyTree(UpgradeCodesKey + "\\" + PackedUpgradeCode, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        }

        /// <summary>
        /// Each packed code becomes an empty value name under the upgrade code. Only ProductCode
        /// gets an Uninstall entry, with DisplayVersion 1.0.27.
        /// </summary>
        private static void RegisterProduct(params string[] packedProductCodes)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpgradeCodesKey + "\\" + PackedUpgradeCode))
            {
                foreach (string packedProductCode in packedProductCodes)
                {
                    key.SetValue(packedProductCode, string.Empty);
                }
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayVersion", "1.0.27");
            }
        }

        [Fact]
        public void GetCurrentRegisteredVersion_ReadsTheVersionOfTheProductOfTheUpgradeCode()
        {
            RegisterProduct(PackedProductCode);
            // The flag starts true, so the assert below proves the method sets it to false rather
            // than leaving it alone.
            bool isManyProductCodeExist = true;

            Assert.Equal("1.0.27", InstallerHelper.GetCurrentRegisteredVersion(ref isManyProductCodeExist));
            Assert.False(isManyProductCodeExist);
        }

        [Fact]
        public void GetCurrentRegisteredVersion_TwoProductCodesAreFlaggedAndGiveNoVersion()
        {
            // The second code has no Uninstall entry. With two codes, the method gives an empty
            // version and raises the flag.
            RegisterProduct(PackedProductCode, "0123456789ABCDEF0123456789ABCDEF");
            // The flag starts false, so a true result can only come from the method.
            bool isManyProductCodeExist = false;

            Assert.Equal(string.Empty, InstallerHelper.GetCurrentRegisteredVersion(ref isManyProductCodeExist));
            Assert.True(isManyProductCodeExist);
        }

        [Fact]
        public void GetCurrentRegisteredVersion_NoUpgradeCodeKeyGivesNoVersion()
        {
            // The constructor removed the upgrade code key, so there is nothing to read.
            bool isManyProductCodeExist = false;

            Assert.Equal(string.Empty, InstallerHelper.GetCurrentRegisteredVersion(ref isManyProductCodeExist));
            Assert.False(isManyProductCodeExist);
        }

        [Theory]
        [InlineData("Dev", "http://devwhereis.internal.example/index.php")]
        [InlineData("local", "http://devwhereis.internal.example/index.php")]
        [InlineData("Demo", "http://devwhereis.internal.example/index.php")]
        [InlineData("QAProduction", "https://qa-whereis.service.example/index.php")]
        [InlineData("QA", "http://qawhereis.internal.example/index.php")]
        [InlineData("Production", "https://whereis.service.example/index.php")]
        [InlineData("Other", "https://whereis.service.example/index.php")]
        [InlineData(null, "https://whereis.service.example/index.php")]
        public void GetWhereAsPerMode_ChoosesTheServerOfTheMode(string mode, string expectedServer)
        {
            // For the null case, SetTelritorValue deletes the whole key. That row therefore checks
            // a missing Mode value, which gets the production server just as an unknown mode such
            // as "Other" does.
            TestSupport.SetTelritorValue("Mode", mode);

            Assert.Equal(expectedServer, InstallerService.InstallerService.GetWhereAsPerMode());
        }

        [Theory]
        [InlineData("0", 0)]
        [InlineData("1", 1)]
        [InlineData(null, 1)]
        public void IsCheckInstallerVersion_IsOffOnlyForZero(string value, int expected)
        {
            // The null row removes the key, so a missing value leaves the check on. Only "0" turns
            // it off.
            TestSupport.SetTelritorValue("IsCheckInstallerVersion", value);

            Assert.Equal(expected, InstallerHelper.IsCheckInstallerVersion());
        }

        [Theory]
        [InlineData("1", 1)]
        [InlineData("0", 0)]
        [InlineData(null, 0)]
        public void IsDeveloper_IsOnOnlyForOne(string value, int expected)
        {
            // Only "1" gives developer mode. A missing value gives 0, as "0" does.
            TestSupport.SetTelritorValue("IsDeveloper", value);

            Assert.Equal(expected, InstallerService.InstallerService.IsDeveloper());
        }

        [Fact]
        public void GetDeveloperMsi_GivesTheValueOrEmpty()
        {
            // The key was cleared by the constructor, so a missing DeveloperMsi gives an empty
            // string, not null.
            Assert.Equal(string.Empty, InstallerHelper.GetDeveloperMsi());

            TestSupport.SetTelritorValue("DeveloperMsi", @"C:\builds\wbsetup.msi");
            Assert.Equal(@"C:\builds\wbsetup.msi", InstallerHelper.GetDeveloperMsi());
        }
    }
}
