/*
 * Checks the window's life cycle: showing and hiding from the tray, hiding on deactivation and its
 * suppression, closing that hides to the tray while saving bounds and state, starting hidden, and
 * quitting. The Settings objects created here read and write the same stored values the app uses,
 * so values set before start steer launch, and values read after close show what was saved. The
 * quit test runs the app in a child, prints the driver's process id to the error output, and waits
 * from the parent for that process to end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using Newtonsoft.Json;
using Xunit;
using Bridge = Stronglib.Bridge;

namespace Tests
{
    public class WindowTests
    {
        static void ClickTray(Form app)
        {
            var tray = Ui.Get<NotifyIcon>(app, "notifyIcon");
            System.Threading.Thread.Sleep(300); // a click just after the window lost focus is ignored
            // OnClick is protected, so it is invoked by name on the UI thread.
            Ui.On(app, () => Ui.Call(tray, "OnClick", EventArgs.Empty));
        }

        [Fact]
        public void S3_the_tray_shows_and_hides_and_closing_hides_to_the_tray() => Child.Run(() =>
        {
            var app = StartTests.StartSytaVex();
            var settings = new Bridge.Settings();
            Ui.On(app, app.Hide);
            ClickTray(app);
            Ui.WaitFor(() => app.Visible, "the window");
            // Marks the window active so the next tray click hides it instead of showing it.
            app.isActive = true;
            ClickTray(app);
            Ui.WaitFor(() => !app.Visible, "the window to hide");

            ClickTray(app);
            Ui.WaitFor(() => app.Visible, "the window");
            // While prevented, deactivation must leave the window visible; turning prevention off
            // lets the same deactivation hide it.
            Ui.Js<global::SytaVex.OAuth2>("oauth").preventUIClose(true);
            Ui.On(app, () => Ui.Call(app, "OnDeactivate", EventArgs.Empty));
            Assert.True(app.Visible);
            Ui.Js<global::SytaVex.OAuth2>("oauth").preventUIClose(false);
            Ui.On(app, () => Ui.Call(app, "OnDeactivate", EventArgs.Empty));
            Assert.False(app.Visible);

            ClickTray(app);
            Ui.WaitFor(() => app.Visible, "the window");
            // The balloon flag is false before closing and must turn true once closing hides the
            // window.
            Assert.False(settings.getBool("showHelpBalloon"));
            Rectangle bounds = Rectangle.Empty;
            Ui.On(app, () => { bounds = app.DesktopBounds; app.Close(); });
            Ui.WaitFor(() => !app.Visible, "the window to hide");
            // Closing only hides the window; the form must not be disposed.
            Assert.False(app.IsDisposed);
            Assert.True(settings.getBool("showHelpBalloon"));
            // Location and size are stored as JSON and must match the bounds captured just before
            // closing.
            Assert.Equal(bounds.Location, JsonConvert.DeserializeObject<Point>(settings.getString("location")));
            Assert.Equal(bounds.Size, JsonConvert.DeserializeObject<Size>(settings.getString("size")));
            Assert.Equal("Normal", settings.getString("windowState"));
        });

        [Fact]
        public void S3_it_starts_hidden_when_the_manager_is_not_shown_at_launch() => Child.Run(() =>
        {
            new Bridge.Settings().setBool(false, "ShowManagerAtLaunch");
            var app = StartTests.StartSytaVex();
            Ui.WaitFor(() => !app.Visible, "the window to hide");
        });

        [Fact]
        public void S3_quit_ejects_the_drives_and_ends_the_program()
        {
            string output = Child.Run(() =>
            {
                var app = StartTests.StartSytaVex();
                var sytavex = Ui.Js<Bridge.SytaVex>("sytavex");
                // Minimal description with only type and name; the mounting line is still
                // expected.
                sytavex.startDrive("d1", "{\"type\":\"sftp\",\"name\":\"Work\"}", "");
                Ui.WaitFor(() => Ui.Shows("SYTAVEX_MOUNTING"), "the driver");
                var driver = Ui.Get<System.Collections.Generic.Dictionary<string, Process>>(sytavex, "_drives")["d1"];
                // Flushed so the id is in the output the parent reads even though the child ends
                // by quitting.
                Console.Error.WriteLine("driver " + driver.Id);
                Console.Error.Flush();
                Ui.On(app, () => Ui.Get<NotifyIcon>(app, "notifyIcon").ContextMenu.MenuItems[0].PerformClick());
                System.Threading.Thread.Sleep(5000);
            }, quits: true);
            // Takes the digits after "driver " from the child's output.
            int id = int.Parse(System.Text.RegularExpressions.Regex.Match(output, "driver ([0-9]+)").Groups[1].Value);
            // GetProcessById throws ArgumentException when no process has that id, which also
            // counts as ended.
            Ui.WaitFor(() => { try { return Process.GetProcessById(id).HasExited; } catch (ArgumentException) { return true; } }, "the driver to end");
        }

        [Fact]
        public void L2_the_window_restores_its_bounds_and_hides_to_the_tray() => Child.Run(() =>
        {
            var settings = new Bridge.Settings();
            settings.setString(JsonConvert.SerializeObject(new Point(40, 30)), "location");
            settings.setString(JsonConvert.SerializeObject(new Size(700, 400)), "size");
            settings.setString("Normal", "windowState");
            var app = Ui.Start(() => new global::Lordetra.Lordetra(), runForm: true);
            // The window must open at the saved location and size.
            Ui.WaitFor(() => app.DesktopBounds == new Rectangle(40, 30, 700, 400), "the saved bounds");

            Ui.On(app, () => { app.DesktopBounds = new Rectangle(60, 50, 800, 500); app.Close(); });
            Ui.WaitFor(() => !app.Visible, "the window to hide");
            Assert.True(settings.getBool("showHelpBalloon"));
            Assert.Equal(new Point(60, 50), JsonConvert.DeserializeObject<Point>(settings.getString("location")));
            Assert.Equal(new Size(800, 500), JsonConvert.DeserializeObject<Size>(settings.getString("size")));

            ClickTray(app);
            Ui.WaitFor(() => app.Visible, "the window");
            // A shutdown close must not be cancelled, and CEF must be shut down afterwards.
            var logoff = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            Ui.On(app, () => Ui.Call(app, "Lordetra_FormClosing", app, logoff));
            Assert.False(logoff.Cancel);
            Assert.False(CEF.IsInitialized);
            // CEF is initialised again before quitting, and after the quit it must again report
            // not initialised.
            CEF.Initialize(new CefSharp.Settings());
            Ui.On(app, () => Ui.Get<NotifyIcon>(app, "notifyIcon").ContextMenu.MenuItems[0].PerformClick());
            Ui.WaitFor(() => app.IsDisposed, "the program to end");
            Assert.False(CEF.IsInitialized);
        });
    }
}
