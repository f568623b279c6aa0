/*
 * Asks a JSON-RPC endpoint for the download details of a package. The endpoint and a developer
 * flag come from two registry values, read once into static fields when the class is first used.
 * DownloadAppAPICall sends both, with the package code, as the download_app call and returns the
 * parsed reply. Registry and network problems are logged rather than thrown, and the defaults are
 * kept: the Production endpoint, developer 0, and an empty response.
 */
using System;
using Telritor.Solution;
using Telritor.Helpers;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
namespace Telritor.Installer.InstallerService
{
    /// <summary>
    /// Each JsonProperty names the JSON member to read; the C# names differ, so for example version
    /// fills PackageVersion.
    /// </summary>
    public class DownloadAppResponse
    {
        [JsonProperty("url")]
        public string Url { get; set; }
        [JsonProperty("version")]
        public string PackageVersion { get; set; }
        [JsonProperty("hash")]
        public string Hash { get; set; }
        [JsonProperty("size")]
        public int Size { get; set; }
        [JsonProperty("is_critical_update")]
        public bool IsCriticalUpdate { get; set; }
        [JsonProperty("is_uninstallation_required")]
        public bool IsManualUninstallationRequired { get; set; }
    }

    public class InstallerService
    {
        /// <summary>
        /// Both statics are filled by registry reads when the type is first touched; later registry
        /// changes take effect only in a new process.
        /// </summary>
        public static string WHEREIS_SERVER = GetWhereAsPerMode();
        public static int IS_DEVELOPER = IsDeveloper();

        public DownloadAppResponse DownloadAppAPICall(string package_code)
        {
            DownloadAppResponse downloadAppResponse = new DownloadAppResponse();
            try
            {
                // Anonymous object serialized as the JSON-RPC params, with members developer (0 or
                // 1) and package_code.
                var jsonRpcParams = new
                {
                    developer = IS_DEVELOPER,
                    package_code = package_code
                };
                JsonRpcRequest jsonRpcRequest = new JsonRpcRequest { ApiMethod = "download_app", Params = jsonRpcParams, Url = WHEREIS_SERVER };
                JsonWebRequestRpcRepository<DownloadAppResponse> jsonWebRequestRpcRepository = new JsonWebRequestRpcRepository<DownloadAppResponse>();
                JsonRpcResponse<DownloadAppResponse> jsonRpcResponseDownload = jsonWebRequestRpcRepository.RpcCall(jsonRpcRequest);
                // When the server sends an error instead of a result, Response is null here and
                // the error is only logged, so callers must check for null.
                downloadAppResponse = jsonRpcResponseDownload.Response;
                if (jsonRpcResponseDownload.Error != null)
                {
                    InstallerLog.WriteToLogFile("DownloadAppAPICall(string package_code) : " + jsonRpcResponseDownload, "");
                }
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("DownloadAppAPICall() : " + exe, "");
            }
            // If RpcCall throws, the assignment above never happens and callers get the object
            // built at the start: null strings, Size 0 and both flags false.
            return downloadAppResponse;
        }

        /// <summary>
        /// Maps the Mode value, compared case-insensitively, to an endpoint; Dev, Local and Demo
        /// share one, and Production matches the default. A missing key makes skey null and throws
        /// into the catch. An empty or unknown Mode, such as Staging, keeps the default.
        /// </summary>
        public static string GetWhereAsPerMode()
        {
            string _WHEREIS_SERVER = "https://whereis.service.example/index.php";
            RegistryKey rkey = null;
            RegistryKey skey = null;
            try
            {
                // Choosing the view by OS bitness makes a 32-bit process on 64-bit Windows read
                // the native 64-bit key rather than the redirected one.
                if (Environment.Is64BitOperatingSystem)
                {
                    rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                skey = rkey.OpenSubKey("SOFTWARE\\Telritor");
                Object obj = skey.GetValue("Mode");
                if (obj != null)
                {
                    string Mode = obj.ToString();
                    if (!string.IsNullOrEmpty(Mode))
                    {
                        if (string.Equals(Mode, "Dev", StringComparison.OrdinalIgnoreCase))
                        {
                            _WHEREIS_SERVER = "http://devwhereis.internal.example/index.php";
                        }
                        else if (string.Equals(Mode, "Local", StringComparison.OrdinalIgnoreCase))
                        {
                            _WHEREIS_SERVER = "http://devwhereis.internal.example/index.php";
                        }
                        else if (string.Equals(Mode, "Demo", StringComparison.OrdinalIgnoreCase))
                        {
                            _WHEREIS_SERVER = "http://devwhereis.internal.example/index.php";
                        }
                        else if (string.Equals(Mode, "QAProduction", StringComparison.OrdinalIgnoreCase))
                        {
                            _WHEREIS_SERVER = "https://qa-whereis.service.example/index.php";
                        }
                        else if (string.Equals(Mode, "Production", StringComparison.OrdinalIgnoreCase))
                        {
                            _WHEREIS_SERVER = "https://whereis.service.example/index.php";
                        }
                        else if (string.Equals(Mode, "QA", StringComparison.OrdinalIgnoreCase))
                        {
                            _WHEREIS_SERVER = "http://qawhereis.internal.example/index.php";
                        }
                    }
                }
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("GetMode() : " + exe, "");
            }
            finally
            {
                if(rkey != null) rkey.Dispose();
                if(skey != null) skey.Dispose();
            }
            return _WHEREIS_SERVER;
        }

        /// <summary>
        /// Returns 1 only when IsDeveloper converts to the integer 1: "1" gives 1 and "2" gives 0.
        /// "yes" throws a FormatException, which is logged before falling through to 0.
        /// </summary>
        public static int IsDeveloper()
        {
            RegistryKey rkey = null;
            RegistryKey skey = null;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                skey = rkey.OpenSubKey("SOFTWARE\\Telritor");

                Object obj = skey.GetValue("IsDeveloper");
                if (obj != null && Convert.ToInt32(obj.ToString()) == 1)
                {
                    return 1;
                }
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("IsDeveloper() : " + exe, "");
            }
            finally
            {
                if (rkey != null) rkey.Dispose();
                if (skey != null) skey.Dispose();
            }
            return 0;
        }
    }
}
