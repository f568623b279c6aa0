/*
 * Sends a JSON-RPC 2.0 request over HTTP POST and turns the reply into a typed result plus an
 * optional error. Callers fill a JsonRpcRequest with URL, method and params. RpcCall wraps them in
 * the 2.0 envelope, posts it as UTF-8 JSON and reads result, error and id from the reply. A reply
 * whose id differs from the request's becomes a local error instead of a result. Transport, parse
 * and certificate failures are logged and rethrown.
 */
using System;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Telritor.Helpers;

namespace Telritor.Installer
{
    #region json RPC Itilities
    public class JsonRpcInternalStructure
    {
        public int id { get; set; }
        public object @params { get; set; }
        public string method { get; set; }
        public string jsonrpc { get; set; }
    }
    public class JsonRpcRequest
    {
        public string Url { get; set; }
        public object Params { get; set; }
        public string ApiMethod { get; set; }
    }

    /// <summary>
    /// Either member may be null: a result reply leaves Error null, and an error reply leaves
    /// Response at its default.
    /// </summary>
    public class JsonRpcResponse<T>
    {
        public T Response { get; set; }
        public JsonRpcError Error { get; set; }
    }

    public class JsonRpcError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
    #endregion
    #region Implemenatation of Json Web Request

    public class JsonWebRequestRpcRepository<T>
    {
        private const int _timeoutInSeconds = 25;

        public int TimeoutInMilliSeconds { get; set; }

        public JsonWebRequestRpcRepository()
        {
            // 25 seconds becomes 25000 milliseconds; the property can be changed after
            // construction and before RpcCall.
            TimeoutInMilliSeconds = Convert.ToInt32(TimeSpan.FromSeconds(_timeoutInSeconds).TotalMilliseconds);
        }

        public JsonRpcResponse<T> RpcCall(JsonRpcRequest requestStructure)
        {
            WebResponse webResponse = null;
            StreamReader streamReader = null;
            JsonRpcResponse<T> jsonRpcResponse;

            try
            {
                // For the request id.
                Random randomGenerator = new Random(1);
                // The fixed seed 1 makes Next return the same number on every call, so every
                // request carries the same id.
                int randomNumber = randomGenerator.Next();

                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    throw new Exception("Network not available3");
                }

                System.Net.ServicePointManager.Expect100Continue = false;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestStructure.Url);

                httpWebRequest.ServicePoint.BindIPEndPointDelegate = null;
                httpWebRequest.Timeout = TimeoutInMilliSeconds;
                var jsonRpcParameters = new JsonRpcInternalStructure
                {
                    id = randomNumber,
                    method = requestStructure.ApiMethod,
                    @params = requestStructure.Params,
                    jsonrpc = "2.0"
                };

                var jsonRpcParams = JsonConvert.SerializeObject(jsonRpcParameters);

                System.Net.ServicePointManager.Expect100Continue = false;
                httpWebRequest.Method = "Post";
                httpWebRequest.ContentType = "text/json";
                httpWebRequest.UserAgent = "TelriTor Agent";
                httpWebRequest.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(this.ValidateCertificate);
                // Keep-alive off, HTTP 1.0 and a zero lease timeout give each call its own
                // connection, closed afterwards.
                httpWebRequest.KeepAlive = false;
                httpWebRequest.ProtocolVersion = HttpVersion.Version10;
                httpWebRequest.ServicePoint.ConnectionLeaseTimeout = 0;

                using (Stream webRequestStream = httpWebRequest.GetRequestStream())
                {
                    byte[] jsonRequestBytes = System.Text.Encoding.UTF8.GetBytes(jsonRpcParams);
                    webRequestStream.Write(jsonRequestBytes, 0, jsonRequestBytes.Length);
                }

                webResponse = httpWebRequest.GetResponse();
                streamReader = new StreamReader(webResponse.GetResponseStream());

                String jsonReturnString = streamReader.ReadToEnd();
                // A body that is not a JSON object makes this cast throw.
                JObject jsonResponse = (JObject)JsonConvert.DeserializeObject(jsonReturnString);
                // A JSON-RPC 2.0 reply holds either result or error; the missing member reads as null.
                var returnResult = (jsonResponse["result"] ?? JValue.CreateNull()).ToObject<T>();
                var returnError = (jsonResponse["error"] ?? JValue.CreateNull()).ToObject<JsonRpcError>();
                // A reply with no id member returns null here, so this call throws and the
                // exception is rethrown.
                var returnId = jsonResponse["id"].ToObject<int>();

                if (jsonRpcParameters.id == returnId)
                {
                    jsonRpcResponse = new JsonRpcResponse<T> { Response = returnResult, Error = returnError };
                }
                else
                {
                    // Built locally, so callers see a non-null Error with Response at its default.
                    jsonRpcResponse = new JsonRpcResponse<T> { Response = default(T), Error = new JsonRpcError { Code = "0000", Message = "Request Id Mismatch" } };
                }

            }
            catch (Exception ex)
            {
                InstallerLog.WriteToLogFile("Exception in RpcCall : " + ex, "");
                // Rethrown after logging, so callers such as DownloadAppAPICall decide how to
                // recover.
                throw;
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }

                if (streamReader != null)
                {
                    streamReader.Close();
                }
            }

            return jsonRpcResponse;
        }

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None; a name mismatch, chain
        /// error or missing certificate fails the handshake and the request throws.
        /// </summary>
        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

    }
    #endregion
}
