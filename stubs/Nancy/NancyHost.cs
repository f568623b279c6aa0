// Stand-in for Nancy's self host, which the package registry here does not serve: written for the
// Telritor Installer, with only the members that it uses. It serves the GET routes of the
// NancyModule classes in the loaded assemblies over HttpListener; on Windows, HTTP.sys does the
// TLS of an https base URI with the certificate bound to its port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        #region Private Fields

        private const int AccessDeniedErrorCode = 5;

        private readonly HostConfiguration configuration;
        private readonly string[] prefixes;
        private HttpListener listener = null;
        private List<Type> moduleTypes = null;

        #endregion

        #region Constructor

        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            this.configuration = configuration;
            this.prefixes = baseUris.Select(this.GetPrefix).ToArray();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts listening and answering on a background thread of its own, which keeps this
        /// host alive until Stop, Dispose or the end of the process.
        /// </summary>
        public void Start()
        {
            this.moduleTypes = FindModuleTypes();
            try
            {
                this.listener = this.StartListener();
            }
            catch (HttpListenerException ex)
            {
                if (!this.configuration.UrlReservations.CreateAutomatically || ex.ErrorCode != AccessDeniedErrorCode)
                {
                    throw;
                }

                this.ReserveUrls();
                this.listener = this.StartListener();
            }

            var listenerThread = new Thread(this.Listen) { IsBackground = true, Name = "NancyHost" };
            listenerThread.Start(this.listener);
        }

        public void Stop()
        {
            HttpListener runningListener = Interlocked.Exchange(ref this.listener, null);
            if (runningListener != null)
            {
                runningListener.Close();
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        #endregion

        #region Private Methods

        private string GetPrefix(Uri baseUri)
        {
            string prefix = baseUri.ToString();
            if (this.configuration.RewriteLocalhost && baseUri.IsLoopback && baseUri.Host == "localhost")
            {
                prefix = baseUri.Scheme + "://+:" + baseUri.Port + baseUri.AbsolutePath;
            }

            return prefix.EndsWith("/") ? prefix : prefix + "/";
        }

        private HttpListener StartListener()
        {
            var newListener = new HttpListener();
            foreach (string prefix in this.prefixes)
            {
                newListener.Prefixes.Add(prefix);
            }

            newListener.Start();
            return newListener;
        }

        private void ReserveUrls()
        {
            foreach (string prefix in this.prefixes)
            {
                var startInfo = new ProcessStartInfo("netsh", "http add urlacl url=\"" + prefix + "\" user=Everyone")
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// The concrete NancyModule classes of every loaded assembly. Types that cannot be loaded
        /// are passed over.
        /// </summary>
        private static List<Type> FindModuleTypes()
        {
            var types = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] assemblyTypes;
                try
                {
                    assemblyTypes = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    assemblyTypes = ex.Types;
                }

                foreach (Type type in assemblyTypes)
                {
                    try
                    {
                        if (type != null && !type.IsAbstract && typeof(NancyModule).IsAssignableFrom(type))
                        {
                            types.Add(type);
                        }
                    }
                    catch (TypeLoadException)
                    {
                        // A type that refers to an assembly that is not there is no module here.
                    }
                }
            }

            return types;
        }

        private void Listen(object state)
        {
            var runningListener = (HttpListener)state;
            while (runningListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = runningListener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }

                ThreadPool.QueueUserWorkItem(this.Answer, context);
            }
        }

        /// <summary>
        /// A new module instance answers each request, as in Nancy. The route's value is sent as
        /// text; a path that no GET route has is 404, and a route that throws is 500.
        /// </summary>
        private void Answer(object state)
        {
            var context = (HttpListenerContext)state;
            int statusCode = 404;
            string body = string.Empty;
            try
            {
                if (context.Request.HttpMethod == "GET")
                {
                    foreach (Type moduleType in this.moduleTypes)
                    {
                        var module = (NancyModule)Activator.CreateInstance(moduleType);
                        Func<dynamic, dynamic> action = module.Get.Find(context.Request.Url.AbsolutePath);
                        if (action != null)
                        {
                            module.Request = new Request(context.Request.QueryString);
                            body = Convert.ToString(action(new ExpandoObject()));
                            statusCode = 200;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                statusCode = 500;
                body = string.Empty;
            }

            HttpListenerResponse response = context.Response;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                response.StatusCode = statusCode;
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away before the answer was sent.
                response.Abort();
            }
        }

        #endregion
    }
}
