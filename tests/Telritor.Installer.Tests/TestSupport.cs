using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

// The tests share HKLM keys, static fields of the installer and the certificate store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telritor.Installer.Tests
{
    public static class TestSupport
    {
        public const string TelritorKey = @"SOFTWARE\Telritor";

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sets a value under HKLM\SOFTWARE\Telritor; null removes the whole key.
        /// </summary>
        public static void SetTelritorValue(string name, object value)
        {
            if (value == null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(TelritorKey, false);
                return;
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TelritorKey))
            {
                key.SetValue(name, value);
            }
        }
    }
}
