/*
 * Runs the program as one instance per Windows session. The first start holds a global mutex,
 * creates the SytaVex object, runs the message loop and listens on a named pipe, while later
 * starts with a known command send their command line through that pipe and return.
 * ListenForArguments reads one connection's lines on a pool thread, passes them to
 * CallOnArgumentsReceived and queues itself again. CallOnArgumentsReceived waits for app's window
 * handle, then runs each command on the UI thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SytaVex
{
	internal static class Program
	{
		public static SytaVex app;

		/// <summary>
		/// The session id keeps mutex and pipe names apart per logon session, e.g. session 1 gives
		/// a name ending "SytaVex5.1".
		/// </summary>
		private static string appId = "com.sytavex.SytaVex5." + Process.GetCurrentProcess().SessionId;

		private static Mutex mutex = new Mutex(false, "Global\\" + Program.appId);

		private const int ATTACH_PARENT_PROCESS = -1;

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("kernel32.dll")]
		private static extern bool AttachConsole(int dwProcessId);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern int FreeConsole();

		[STAThread]
		private static void Main()
		{
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			// No arguments or a listed command takes the single-instance path, and any other first
			// argument only prints usage.
			if (commandLineArgs.Length <= 1 || commandLineArgs[1] == "connect" || commandLineArgs[1] == "eject" || commandLineArgs[1] == "list" || commandLineArgs[1] == "properties" || commandLineArgs[1] == "/AUTORUN")
			{
				// If another start already holds the mutex after 0.1 s, this start forwards its
				// arguments and returns without showing a window.
				if (!Program.mutex.WaitOne(TimeSpan.FromSeconds(0.1), false))
				{
					Program.PassArgumentsToFirstInstance(commandLineArgs);
					return;
				}
				ThreadPool.QueueUserWorkItem(new WaitCallback(Program.ListenForArguments));
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				// If this second mutex is already taken, app is never created and Main returns
				// without running the message loop.
				using (Mutex mutex = new Mutex(false, "Global\\ED" + Program.appId))
				{
					if (mutex.WaitOne(0, false))
					{
						Program.app = new SytaVex();
						Application.Run();
						Program.mutex.ReleaseMutex();
					}
				}
			}
			else
			{
				// Attaching to the parent's console lets the usage text appear in the shell that
				// launched the program.
				Program.AttachConsole(ATTACH_PARENT_PROCESS);
				Console.WriteLine("\r\n=== General Commands\r\nconnect <drivename>        # Connect drive by name\r\neject <drivename>          # Eject drive by name");
				Program.FreeConsole();
				Environment.Exit(0);
			}
		}

		private static void ListenForArguments(object state)
		{
			try
			{
				using (NamedPipeServerStream namedPipeServerStream = new NamedPipeServerStream(Program.appId))
				{
					using (StreamReader streamReader = new StreamReader(namedPipeServerStream))
					{
						// Each listener makes a new pipe server and serves exactly one client
						// before requeuing.
						namedPipeServerStream.WaitForConnection();
						List<string> list = new List<string>();
						while (namedPipeServerStream.IsConnected)
						{
							string line = streamReader.ReadLine();
							// The final null is stored too, so a bare second start sends [exe
							// path, null], length 2.
							list.Add(line);
							if (line == null) break; // the end of what the second start wrote
						}
						ThreadPool.QueueUserWorkItem(new WaitCallback(Program.CallOnArgumentsReceived), list.ToArray());
					}
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				// Requeuing in finally keeps the pipe served even after an IOException from a
				// dropped client.
				ThreadPool.QueueUserWorkItem(new WaitCallback(Program.ListenForArguments));
			}
		}

		public static bool PassArgumentsToFirstInstance(string[] arguments)
		{
			try
			{
				using (NamedPipeClientStream namedPipeClientStream = new NamedPipeClientStream(Program.appId))
				{
					using (StreamWriter streamWriter = new StreamWriter(namedPipeClientStream))
					{
						// After 200 ms without a server this throws, and the method returns false.
						namedPipeClientStream.Connect(200);
						foreach (string argument in arguments)
						{
							streamWriter.WriteLine(argument);
						}
					}
				}
				return true;
			}
			catch (TimeoutException)
			{
			}
			catch (IOException)
			{
			}
			return false;
		}

		private static void CallOnArgumentsReceived(object state)
		{
			string[] arguments = (string[])state;
			while (Program.app == null || !Program.app.IsHandleCreated) Thread.Sleep(100); // the first start is still making its window
			// A bare second start arrives as [exe path, null] and brings the existing window
			// forward.
			if (arguments.Length == 2 && arguments[1] == null)
			{
				Program.app.Invoke(new MethodInvoker(delegate
				{
					Program.app.Show();
					Program.app.Activate();
				}));
			}
			if (arguments.Length > 1)
			{
				// Arguments must be [exe path, "properties", file], and the file path goes to
				// PropertiesForFile.
				if (arguments[1] == "properties" && arguments.Length > 2)
				{
					Program.app.Invoke(new MethodInvoker(delegate
					{
						Program.app.Activate();
						Program.app.PropertiesForFile(arguments[2]);
					}));
				}
				if (arguments[1] == "list")
				{
					Program.app.Invoke(new MethodInvoker(delegate
					{
						Console.WriteLine("List sessions");
						Program.AttachConsole(ATTACH_PARENT_PROCESS);
						Console.WriteLine("list");
						Program.FreeConsole();
					}));
				}
				// connect and eject both need the drive name as the third argument.
				if (arguments[1] == "connect" && arguments.Length > 2)
				{
					Program.app.Invoke(new MethodInvoker(delegate
					{
						Program.app.ConnectSession(arguments[2]);
					}));
				}
				if (arguments[1] == "eject" && arguments.Length > 2)
				{
					Program.app.Invoke(new MethodInvoker(delegate
					{
						Program.app.EjectSession(arguments[2]);
					}));
				}
			}
		}
	}
}
