/*
 * Lets each xUnit test run inside a separate Mono process. Run, called from a test, starts this
 * assembly's exe with the test's type and method names. In that process Main sets Inside, captures
 * console output into Ui.Page, invokes the same test, whose Run now just runs the body, and exits
 * through libc _exit. Ui gives the bodies a UI thread per form, polling waits, reflective access
 * to private members and the collected output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs each test in a Mono process of its own, started from this assembly's exe, as the
    /// programs are started: they find their install folder (with the stand-ins) beside the exe,
    /// keep their settings in a fresh support folder, and a Quit may end the process.
    /// </summary>
    static class Child
    {
        /// <summary>
        /// Set only by Main in the child; it decides whether Run executes the body or spawns a
        /// process.
        /// </summary>
        public static bool Inside;

        /// <summary>
        /// Not inlined, so frame 1 is the test method that called Run; if Run were inlined, the
        /// stack walk would name the wrong method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Run(Action body, bool quits = false)
        {
            if (Inside)
            {
                body();
                return null;
            }
            // The caller's declaring type and name become the child's two arguments, which Main
            // resolves back to the same test.
            var test = new StackFrame(1).GetMethod();
            // The loop repeats only when the child could not open the display, and then at most
            // three attempts are made; every other outcome returns or fails on the pass it happens
            // in.
            for (int attempt = 1; ; attempt++)
            {
                using (var p = Mono(new Uri(typeof(Child).Assembly.CodeBase).LocalPath, test.DeclaringType.FullName + " " + test.Name))
                {
                    // Both streams are read asynchronously before waiting, so a child that fills
                    // one pipe cannot stall while the parent waits.
                    var output = p.StandardOutput.ReadToEndAsync();
                    var error = p.StandardError.ReadToEndAsync();
                    // A child still running after 60 seconds is killed and reported as exit none.
                    bool ended = p.WaitForExit(60000);
                    if (!ended) p.Kill();
                    if (error.Result.Contains("Could not open display") && attempt < 3) continue; // Xvfb was busy
                    // With quits false the child must exit with 0; with quits true it must exit
                    // with a nonzero code. On failure, both streams are printed.
                    Assert.True(ended && (p.ExitCode == 0) != quits, "exit " + (ended ? p.ExitCode.ToString() : "none") + "\n" + output.Result + error.Result);
                    return output.Result + error.Result;
                }
            }
        }

        /// <summary>Starts an exe of the install folder under Mono with an empty support folder.</summary>
        public static Process Mono(string exe, string arguments)
        {
            // The exe path is quoted so folders with spaces survive; the arguments follow as
            // given.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono accept Windows-style separators and case differences in
            // paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A new folder per process under XDG_DATA_HOME gives each child an empty support
            // folder.
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Path.GetTempPath(), "sytavex-test-" + Guid.NewGuid().ToString("N"));
            return Process.Start(info);
        }

        static int Main(string[] args)
        {
            Inside = true;
            // Everything written to standard output, including each script a WebView is given,
            // collects in Ui.Page; Synchronized serializes writes coming from several threads.
            Console.SetOut(TextWriter.Synchronized(Ui.Page));
            // Creates the Run key up front, so tests that open it find it before anything is
            // written there.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();
            var type = typeof(Child).Assembly.GetType(args[0]);
            try
            {
                // A new instance of the test class runs the method; since Inside is set, its
                // Child.Run call runs the body here.
                type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null);
                // On success the page is echoed to standard error, so the text Run returns in the
                // parent includes it.
                Console.Error.WriteLine(Ui.Page);
                // _exit ends the process with this code at once, skipping finalizers and
                // still-running threads.
                _exit(0);
            }
            catch (TargetInvocationException e)
            {
                // Failures surface as the inner exception of the reflective call; they are printed
                // with the page and end the process with code 1.
                Console.Error.WriteLine(e.InnerException + "\n--- page:\n" + Ui.Page);
                _exit(1);
            }
            return 2;
        }

        // Ends at once: Mono's finalizers of tray icons fail once the display connection is gone.
        [System.Runtime.InteropServices.DllImport("libc")]
        static extern void _exit(int status);
    }

    static class Ui
    {
        /// <summary>
        /// Holds the child's console output, so it has every script sent to the page.
        /// </summary>
        public static readonly StringWriter Page = new StringWriter();
        /// <summary>
        /// Any reaches private and static members, which the tests read and call by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// The folder of the running exe, which the summary above calls the install folder.
        /// </summary>
        public static string Install { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        public static string Support { get { return Stronglib.Bridge.ConfigurationFile.supportDirName(); } }

        /// <summary>Creates a form on a UI thread of its own and runs that thread's message loop.</summary>
        public static T Start<T>(Func<T> create, bool runForm = false) where T : Form
        {
            T form = null;
            Exception error = null;
            var ready = new ManualResetEvent(false);
            // The form is created on this thread; a creation error is carried back and rethrown in
            // the caller, otherwise the thread enters a message loop bound to the form or a bare
            // one.
            var thread = new Thread(() =>
            {
                try { form = create(); }
                catch (Exception e) { error = e; }
                ready.Set();
                if (error != null) return;
                if (runForm) Application.Run(form); else Application.Run();
            });
            // Windows Forms needs a single-threaded apartment on its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            // Background, so the message loop does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            if (error != null) throw new Exception("the form did not start", error);
            // The handle must exist before Invoke can marshal to the form; ready alone only says
            // create has returned.
            WaitFor(() => form.IsHandleCreated, "the window handle");
            return form;
        }

        public static void On(Control control, Action action)
        {
            // Invoke blocks until the action has run on the control's thread and rethrows its
            // exceptions in the caller, so asserts inside still fail the test.
            control.Invoke((MethodInvoker)delegate { action(); });
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 50 ms for up to 15 seconds, then throws, naming what was awaited.
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Matches any text written to standard output so far, not only page scripts.
        /// </summary>
        public static bool Shows(string text) { return Page.ToString().Contains(text); }

        public static T Get<T>(object target, string field)
        {
            // A Type as target means a static member, reached with a null instance; any other
            // object is itself the instance.
            var type = target as Type ?? target.GetType();
            return (T)type.GetField(field, Any).GetValue(target is Type ? null : target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, Any).Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// Fetches an object that the window registered with CEF, by the name the page uses for it.
        /// </summary>
        public static T Js<T>(string name) { return (T)CEF.JsObjects[name]; }

        public static T Open<T>() where T : Form
        {
            T form = null;
            // Polls until a visible open form of the type exists and returns the first one.
            WaitFor(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, typeof(T).Name);
            return form;
        }

        public static System.Drawing.Color Colour(System.Drawing.Icon icon)
        {
            // Tests compare icons by the colour of this one pixel of their bitmaps.
            return icon.ToBitmap().GetPixel(8, 8);
        }

        /// <summary>What the WinSparkle stand-in was given.</summary>
        public static string Sparkle()
        {
            // The native state is read as an ANSI C string.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(win_sparkle_stub_state());
        }

        [System.Runtime.InteropServices.DllImport("WinSparkle.dll")]
        static extern IntPtr win_sparkle_stub_state();
    }
}
