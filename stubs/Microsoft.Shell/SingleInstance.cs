// Stand-in for the Microsoft.Shell single-instance helper, which no package registry serves:
// written for the Telritor Installer, with only the members that it calls. A named mutex marks
// the running instance of a name, and a named pipe carries a later instance's command line to it.
// Only the thread that took the name (App.Main's) gives it up in Cleanup.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        #region Private Fields

        private const int ConnectTimeoutInMilliSeconds = 5000;

        private static Mutex singleInstanceMutex = null;
        private static NamedPipeServerStream pipeServer = null;
        private static int ownerThreadId = 0;

        #endregion

        #region Public Static Methods

        /// <summary>
        /// True in the first process of this user that asks for the name; it then listens for the
        /// command lines of later ones. A later process hands its arguments to the first one and
        /// gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string channelName = GetChannelName(uniqueName);
            bool isFirstInstance;
            singleInstanceMutex = new Mutex(true, channelName, out isFirstInstance);
            if (isFirstInstance)
            {
                ownerThreadId = Thread.CurrentThread.ManagedThreadId;
                pipeServer = new NamedPipeServerStream(channelName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var listener = new Thread(Listen) { IsBackground = true, Name = "SingleInstanceListener" };
                listener.Start(pipeServer);
            }
            else
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
                SignalFirstInstance(channelName, Environment.GetCommandLineArgs().Skip(1).ToList());
            }

            return isFirstInstance;
        }

        /// <summary>
        /// Whether a process holds the name now. The name is only looked at, not taken.
        /// </summary>
        public static bool CheckIfInstanceRunning(string uniqueName)
        {
            Mutex runningInstanceMutex;
            if (Mutex.TryOpenExisting(GetChannelName(uniqueName), out runningInstanceMutex))
            {
                runningInstanceMutex.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Releases the name and the listening pipe that this process holds when called on the
        /// thread that took the name; on any other thread it leaves both in place. It may be
        /// called more than once and does not throw.
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                if (Thread.CurrentThread.ManagedThreadId != ownerThreadId)
                {
                    return;
                }

                Mutex mutex = Interlocked.Exchange(ref singleInstanceMutex, null);
                if (mutex != null)
                {
                    mutex.Dispose();
                }

                NamedPipeServerStream server = Interlocked.Exchange(ref pipeServer, null);
                if (server != null)
                {
                    server.Dispose();
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Private Static Methods

        private static string GetChannelName(string uniqueName)
        {
            return uniqueName + Environment.UserName;
        }

        /// <summary>
        /// Reads one command line per connection, an argument a line, and hands it to the
        /// application on its UI thread, until Cleanup closes the pipe.
        /// </summary>
        private static void Listen(object state)
        {
            var server = (NamedPipeServerStream)state;
            try
            {
                while (true)
                {
                    server.WaitForConnection();
                    var args = new List<string>();
                    using (var reader = new StreamReader(server, System.Text.Encoding.UTF8, false, 1024, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            args.Add(line);
                        }
                    }

                    server.Disconnect();
                    Application application = Application.Current;
                    if (application != null)
                    {
                        application.Dispatcher.BeginInvoke(new Action(() => ((TApplication)application).SignalExternalCommandLineArgs(args)));
                    }
                }
            }
            catch
            {
                // The pipe was closed by Cleanup or broke; this instance stops listening.
            }
        }

        private static void SignalFirstInstance(string channelName, IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", channelName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeoutInMilliSeconds);
                    using (var writer = new StreamWriter(client))
                    {
                        foreach (string arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
            catch
            {
                // The first instance keeps running even when it cannot be told; nothing to add.
            }
        }

        #endregion
    }
}
