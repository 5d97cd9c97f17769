using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Paprika.Misc
{
    /// <summary>
    /// Lets one instance of the application run per user. The first instance owns a mutex and a
    /// named pipe, both named from the unique id; a later launch sends its command line (program
    /// path first, then the arguments) through the pipe and exits.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex _singleInstanceMutex;
        private static string _channelName;
        private static bool _listening;

        /// <summary>
        /// True in the first instance, which then listens for later launches. A later launch
        /// signals the first instance with its arguments and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            _channelName = uniqueName + "." + Environment.UserName;

            bool firstInstance;
            _singleInstanceMutex = new Mutex(true, _channelName, out firstInstance);
            if (firstInstance)
            {
                _listening = true;
                new Thread(ListenForArguments) { IsBackground = true }.Start();
            }
            else
            {
                SignalFirstInstance(NativeMethods.CommandLineToArgvW(Environment.CommandLine));
            }
            return firstInstance;
        }

        /// <summary>
        /// Releases the mutex and stops listening.
        /// </summary>
        public static void Cleanup()
        {
            _listening = false;
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.Close();
                _singleInstanceMutex = null;
            }
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _channelName, PipeDirection.Out))
                {
                    pipe.Connect(5000);
                    using (var writer = new StreamWriter(pipe))
                    {
                        foreach (var arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not signal the running instance: " + ex.Message);
            }
        }

        private static void ListenForArguments()
        {
            while (_listening)
            {
                var args = new List<string>();
                using (var pipe = new NamedPipeServerStream(_channelName, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    using (var reader = new StreamReader(pipe))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            args.Add(line);
                        }
                    }
                }

                var application = Application.Current;
                if (application != null)
                {
                    application.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        ((TApplication)application).SignalExternalCommandLineArgs(args);
                    }));
                }
            }
        }
    }
}
