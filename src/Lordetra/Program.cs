/*
 * Keeps a single copy of the app running: a named mutex detects an existing instance, and a later
 * start connects to a named pipe and then exits. The first instance listens on that pipe from the
 * thread pool and re-arms the listener after each connection. On each contact it switches to the
 * form's UI thread to show the window and display an "already running" balloon.
 */
using Stronglib.Bridge;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Lordetra
{
    static class Program
    {
        private static string appId = "com.sytavex.SytaVex3";
        /// <summary>
        /// Created with initiallyOwned false, so ownership is taken only by the WaitOne in Main.
        /// </summary>
        private static Mutex mutex = new Mutex(false, appId);
        private static Lordetra app;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [STAThread]
        static void Main()
        {
            // Failing to get the mutex within 0.1 s means another process holds it; the empty
            // argument list still opens a pipe connection, and that connection is what wakes the
            // first instance.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(.1), false))
            {
                // The app is currently running, focus first instance
                PassArgumentsToFirstInstance(new string[0]);
                return;
            }
            else
            {
                // setup named pipe to receive messages from other instances
                ThreadPool.QueueUserWorkItem(ListenForArguments);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(app = new Lordetra());
            // Released on the thread that acquired it, after the message loop ends, because only
            // the owning thread can release a mutex.
            mutex.ReleaseMutex();
        }

        private static void ListenForArguments(object state)
        {
            try
            {
                using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(appId))
                using (StreamReader sr = new StreamReader(pipeServer))
                {
                    pipeServer.WaitForConnection();
                    List<string> args = new List<string>();
                    while (pipeServer.IsConnected)
                    {
                        string line = sr.ReadLine();
                        args.Add(line);
                        if (line == null) break; // the end of what the second start wrote
                    }
                    // The collected lines, including the final null, go to another pool thread so
                    // this listener can be re-armed at once.
                    ThreadPool.QueueUserWorkItem(
                        CallOnArgumentsReceived,
                        args.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                // Queued again in finally so a new pipe server is listening after every client and
                // also after an IOException.
                ThreadPool.QueueUserWorkItem(ListenForArguments);
            }
        }

        public static bool PassArgumentsToFirstInstance(string[] arguments)
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(appId))
                using (StreamWriter sw = new StreamWriter(pipeClient))
                {
                    // Waits up to 200 ms for the first instance's pipe; a timeout or a pipe error
                    // makes the method return false.
                    pipeClient.Connect(200);
                    foreach (string argument in arguments)
                    {
                        sw.WriteLine(argument);
                    }
                }
                return true;
            }
            catch (TimeoutException) { }
            catch (IOException) { }
            return false;
        }
        private static void CallOnArgumentsReceived(object state)
        {
            string[] arguments = (string[])state;
            
            while (app == null || !app.IsHandleCreated) Thread.Sleep(100); // the first start is still making its window
            // Invoke runs the delegate on the form's UI thread, which needs the window handle
            // waited for above.
            app.Invoke(new MethodInvoker(delegate {
                    app.Show();
                    app.Activate();
                    app.NotifyUserAppAlreadyRunning();
            }));
        }
    }
}
