/*
 * Checks how the command line reaches a program. Words given to a fresh start are judged by the
 * scripts or help text it prints. In a child process, the pipe listener runs on a pool thread, and
 * later starts are played by calling PassArgumentsToFirstInstance until it reports true. Each test
 * then waits for the matching script, dialog or window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Stronglib;
using Xunit;
using Program = global::SytaVex.Program;

namespace Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Exes are looked up beside the test assembly, in the install folder.
        /// </summary>
        static string Exe(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

        /// <summary>
        /// Collects stdout line by line until the marker has been read, the stream ends or 20
        /// seconds have passed, then kills the process if it is still running.
        /// </summary>
        static string FirstLines(string arguments, string until)
        {
            using (var p = Child.Mono(Exe("SytaVex.exe"), arguments))
            {
                string read = "", line;
                var deadline = DateTime.Now.AddSeconds(20);
                while (!read.Contains(until) && DateTime.Now < deadline && (line = p.StandardOutput.ReadLine()) != null)
                    read += line + "\n";
                if (!p.HasExited) p.Kill();
                return read;
            }
        }

        [Fact]
        public void S5_connect_and_eject_reach_the_page_and_other_words_print_the_help()
        {
            // An unknown word makes the program print its help and exit with 0.
            using (var p = Child.Mono(Exe("SytaVex.exe"), "foo"))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("connect <drivename>        # Connect drive by name", output);
            }
            Assert.Contains("App.ConnectDrive(\"Home\");", FirstLines("connect Home", "App.ConnectDrive"));
            Assert.Contains("App.EjectDrive(\"Home\");", FirstLines("eject Home", "App.EjectDrive"));
            // properties is read up to the Index Path marker, and the help must not have appeared
            // by then.
            Assert.DoesNotContain("# Connect drive by name", FirstLines("properties report.txt", "Index Path"));
        }

        // What a second start writes: the exe, its words, then the pipe closes.
        static void SecondStart(Func<string[], bool> pass, params string[] words)
        {
            var lines = new[] { Exe("SytaVex.exe") }.Concat(words).ToArray();
            // The send is retried until it returns true, so it succeeds even if the listener is
            // not yet ready.
            Ui.WaitFor(() => pass(lines), "the pipe");
        }

        [Fact]
        public void S6_lines_on_the_pipe_reach_the_running_program() => Child.Run(() =>
        {
            // The listener is reached by name with the pool's null state as its one argument.
            ThreadPool.QueueUserWorkItem(state => Ui.Call(typeof(Program), "ListenForArguments", state));
            SecondStart(Program.PassArgumentsToFirstInstance, "connect", "Home"); // while the first is still starting
            // The connect sent before the window existed is expected to reach the page once it
            // starts.
            var app = StartTests.StartSytaVex();
            Ui.WaitFor(() => Ui.Shows("App.ConnectDrive(\"Home\");"), "connect");
            SecondStart(Program.PassArgumentsToFirstInstance, "eject", "Home");
            Ui.WaitFor(() => Ui.Shows("App.EjectDrive(\"Home\");"), "eject");
            SecondStart(Program.PassArgumentsToFirstInstance, "list");
            Ui.WaitFor(() => Ui.Shows("List sessions"), "list");
            // Called on the window's thread; a null argument must reach the page as an empty
            // string.
            Ui.On(app, () => app.ListDrives(null));
            Ui.WaitFor(() => Ui.Shows("App.ListDrives(\"\");"), "the list");

            // The file sits in the support folder, so Folder must equal Ui.Support, and Size must
            // read 5 bytes for the five characters written.
            string file = Path.Combine(Ui.Support, "report.txt");
            File.WriteAllText(file, "12345");
            SecondStart(Program.PassArgumentsToFirstInstance, "properties", file);
            var dialog = Ui.Open<PropertiesDialog>();
            // Label reads run on the dialog's thread, looked up by the names the dialog gives its
            // value labels.
            Ui.On(dialog, () =>
            {
                Assert.Equal("report.txt", dialog.Controls["Name"].Text);
                Assert.Equal(Ui.Support, dialog.Controls["Folder"].Text);
                Assert.Equal("5 bytes", dialog.Controls["Size"].Text);
                Assert.Equal(File.GetLastWriteTime(file).ToString(), dialog.Controls["Modified"].Text);
            });

            // A bare second start, carrying only the exe path, must bring the hidden window back.
            Ui.On(app, app.Hide);
            Assert.False(app.Visible);
            SecondStart(Program.PassArgumentsToFirstInstance);
            Ui.WaitFor(() => app.Visible, "the window");
        });

        [Fact]
        public void L2_a_bare_second_start_shows_the_first() => Child.Run(() =>
        {
            // The other program's Program type and its private static app field are reached by
            // reflection.
            var program = typeof(global::Lordetra.Lordetra).Assembly.GetType("Lordetra.Program");
            ThreadPool.QueueUserWorkItem(state => Ui.Call(program, "ListenForArguments", state));
            Ui.WaitFor(() => (bool)Ui.Call(program, "PassArgumentsToFirstInstance", new object[] { new string[0] }), "the pipe"); // while the first is still starting
            var app = Ui.Start(() => new global::Lordetra.Lordetra(), runForm: true);
            // The test starts the form itself, so it stores it in app for the listener to find.
            program.GetField("app", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, app);
            Ui.WaitFor(() => app.Visible, "the window");
            Ui.On(app, app.Hide);
            Assert.False(app.Visible);
            Ui.WaitFor(() => (bool)Ui.Call(program, "PassArgumentsToFirstInstance", new object[] { new string[0] }), "the pipe");
            Ui.WaitFor(() => app.Visible, "the window again");
        });
    }
}
