using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Telritor.Helpers;

namespace Telritor.Installer
{
    /// <summary>
    /// Tells Firefox, which does not use the Windows certificate stores, to accept the installer's
    /// self-signed localhost certificate on the installer's ports.
    /// </summary>
    public class AddExceptionInFirefox
    {
        #region Private Fields

        private const string SHA256_OID = "OID.2.16.840.1.101.3.4.2.1";
        // U: the certificate's issuer is not trusted.
        private const string OVERRIDE_FLAGS = "U";
        private static readonly string[] OverrideFileHeader =
        {
            "# PSM Certificate Override Settings file",
            "# This is a generated file!  Do not edit."
        };

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes one line per installer port into cert_override.txt of every Firefox profile,
        /// replacing earlier lines for those localhost ports and keeping every other line.
        /// </summary>
        public void AddExceptionInFirefoxFile()
        {
            try
            {
                X509Certificate2 cert = InstallerHelper.GetCertificteFromStore();
                if (cert == null)
                {
                    InstallerLog.WriteToLogFile("AddExceptionInFirefoxFile : Installer certificate not found.");
                    return;
                }

                string profilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
                if (!Directory.Exists(profilesPath))
                {
                    InstallerLog.WriteToLogFile("AddExceptionInFirefoxFile : Firefox profiles not found : " + profilesPath);
                    return;
                }

                string fingerprint;
                using (var sha256 = SHA256.Create())
                {
                    fingerprint = BitConverter.ToString(sha256.ComputeHash(cert.RawData)).Replace("-", ":");
                }

                string dbKey = GetDbKey(cert);
                foreach (string profilePath in Directory.GetDirectories(profilesPath))
                {
                    string overrideFilePath = Path.Combine(profilePath, "cert_override.txt");
                    List<string> lines = File.Exists(overrideFilePath) ? File.ReadAllLines(overrideFilePath).ToList() : OverrideFileHeader.ToList();
                    foreach (string port in InstallerHelper.NANCYPORTS_FOR_WIN_INSTALLER)
                    {
                        string host = "localhost:" + port;
                        lines.RemoveAll(line => line.StartsWith(host + "\t"));
                        lines.Add(string.Join("\t", host, SHA256_OID, fingerprint, OVERRIDE_FLAGS, dbKey));
                    }

                    File.WriteAllLines(overrideFilePath, lines);
                    InstallerLog.WriteToLogFile("AddExceptionInFirefoxFile : Exception added in " + overrideFilePath);
                }
            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("AddExceptionInFirefoxFile : Exception - " + ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Firefox's key of a certificate: two zero 32-bit ids, the big-endian 32-bit lengths of
        /// the serial number and of the issuer's DER name, then those bytes, in Base64.
        /// </summary>
        private static string GetDbKey(X509Certificate2 cert)
        {
            // GetSerialNumber gives the serial's bytes least significant first.
            byte[] serial = cert.GetSerialNumber().Reverse().ToArray();
            byte[] issuer = cert.IssuerName.RawData;
            var key = new List<byte>(new byte[8]);
            key.AddRange(GetBigEndianBytes(serial.Length));
            key.AddRange(GetBigEndianBytes(issuer.Length));
            key.AddRange(serial);
            key.AddRange(issuer);
            return Convert.ToBase64String(key.ToArray());
        }

        private static byte[] GetBigEndianBytes(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        #endregion
    }
}
