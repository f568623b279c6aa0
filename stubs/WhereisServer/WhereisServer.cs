// Stand-in for the whereis server, which is not to be had. It answers the installer's JSON-RPC
// download_app (a POST at any path) for the packages listed in the folder's packages.txt, a line
// each: CODE FILE VERSION IS_CRITICAL_UPDATE IS_UNINSTALLATION_REQUIRED, for example
// 222 wbsetup.msi 1.0.30 false false. The hash and size are computed from the file, and the url
// is where it serves the file by GET. As JSON-RPC 2.0 asks, a reply holds either result or error.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Telritor.WhereisServer
{
    public class WhereisServer : IDisposable
    {
        #region Public Fields

        public const string LISTING_FILE_NAME = "packages.txt";

        #endregion

        #region Private Fields

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        #endregion

        #region Constructor

        public WhereisServer(string prefix, string folder)
        {
            this.folder = folder;
            this.listener.Prefixes.Add(prefix);
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        #endregion

        #region Private Methods

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    // Dispose closed the listener.
                    return;
                }

                ThreadPool.QueueUserWorkItem(this.Answer, context);
            }
        }

        private void Answer(object state)
        {
            var context = (HttpListenerContext)state;
            try
            {
                if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    this.AnswerRpc(context);
                }
                else
                {
                    this.ServeFile(context);
                }

                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.Abort();
            }
        }

        private void AnswerRpc(HttpListenerContext context)
        {
            JObject request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = JObject.Parse(reader.ReadToEnd());
            }

            var response = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"] };
            string[] package = this.FindPackage((string)request["params"]?["package_code"]);
            if ((string)request["method"] != "download_app")
            {
                response["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found" };
            }
            else if (package == null)
            {
                response["error"] = new JObject { ["code"] = -32602, ["message"] = "Unknown package code" };
            }
            else
            {
                string filePath = Path.Combine(this.folder, package[1]);
                string hash;
                using (var sha1 = SHA1.Create())
                using (var file = File.OpenRead(filePath))
                {
                    hash = BitConverter.ToString(sha1.ComputeHash(file)).Replace("-", string.Empty).ToLowerInvariant();
                }

                response["result"] = new JObject
                {
                    ["url"] = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/files/" + Uri.EscapeDataString(package[1]),
                    ["version"] = package[2],
                    ["hash"] = hash,
                    ["size"] = new FileInfo(filePath).Length,
                    ["is_critical_update"] = bool.Parse(package[3]),
                    ["is_uninstallation_required"] = bool.Parse(package[4])
                };
            }

            byte[] body = Encoding.UTF8.GetBytes(response.ToString());
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The listing line of a package code, split into its five fields, or null.
        /// </summary>
        private string[] FindPackage(string packageCode)
        {
            return File.ReadAllLines(Path.Combine(this.folder, LISTING_FILE_NAME))
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(fields => fields.Length == 5 && fields[0] == packageCode);
        }

        private void ServeFile(HttpListenerContext context)
        {
            string filePath = Path.Combine(this.folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
            if (!File.Exists(filePath))
            {
                context.Response.StatusCode = 404;
                return;
            }

            using (var file = File.OpenRead(filePath))
            {
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = file.Length;
                file.CopyTo(context.Response.OutputStream);
            }
        }

        #endregion
    }
}
