/*
 * Starts each app and checks what it shows and registers at launch: window text, tray text and its
 * first menu item, the page address, the sorted names of the script objects registered with CEF,
 * and the update settings line. StartSytaVex is shared by the other test classes to start the main
 * app. Settings written before startup must be reflected in the update line.
 */
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Stronglib.Bridge;
using Xunit;
using App = global::SytaVex.SytaVex;

namespace Tests
{
    public class StartTests
    {
        internal static App StartSytaVex()
        {
            // The assignment stores the new window in Program.app and also yields it as the
            // lambda's result.
            return Ui.Start(() => global::SytaVex.Program.app = new App());
        }

        [Fact]
        public void S1_start_opens_the_window_and_tray_and_registers_the_bridge() => Child.Run(() =>
        {
            var app = StartSytaVex();
            var tray = Ui.Get<NotifyIcon>(app, "notifyIcon");
            Assert.Equal("SytaVex v5.4.6", app.Text);
            Assert.True(app.Visible);
            Assert.Equal("SytaVex", tray.Text);
            Assert.Equal("Quit SytaVex", tray.ContextMenu.MenuItems[0].Text);
            Assert.EndsWith("\\ui\\index.html", Ui.Get<WebView>(app, "web_view").Address);
            // Sorted ordinally so the check is independent of registration order and culture; the
            // main app registers ten objects.
            Assert.Equal(new[] { "file", "growl", "keychain", "license", "loginitem", "oauth", "preferencesMenu", "settings", "sytavex", "updater" },
                CEF.JsObjects.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray());
            Assert.Equal("app=SytaVex version=5.4.6 appcast=https://updates.example/appcast/sytavex_win.xml?version=4 automatic=1 initialized=1 checks=0", Ui.Sparkle());
        });

        [Fact]
        public void S1_beta_channel_and_no_automatic_checks_reach_WinSparkle() => Child.Run(() =>
        {
            // Written before start so they are read at launch: the beta channel switches the
            // appcast to the .beta.xml file, and disabled checks give automatic=0.
            var settings = new Stronglib.Bridge.Settings();
            settings.setString("beta", "ReleaseChannel");
            settings.setBool(false, "SUEnableAutomaticChecks");
            StartSytaVex();
            Assert.Contains("appcast=https://updates.example/appcast/sytavex_win.beta.xml?version=4 automatic=0", Ui.Sparkle());
        });

        [Fact]
        public void L1_start_opens_the_window_and_tray_and_registers_the_bridge() => Child.Run(() =>
        {
            var app = Ui.Start(() => new global::Lordetra.Lordetra(), runForm: true);
            var tray = Ui.Get<NotifyIcon>(app, "notifyIcon");
            Ui.WaitFor(() => app.Visible, "the window");
            Assert.Equal("SytaVex", app.Text);
            Assert.Equal("SytaVex3", tray.Text);
            Assert.Equal("Quit SytaVex", tray.ContextMenu.MenuItems[0].Text);
            Assert.EndsWith("\\ui\\index.html", Ui.Get<WebView>(app, "web_view").Address);
            // This app registers seven objects, without license, oauth or preferencesMenu.
            Assert.Equal(new[] { "file", "growl", "keychain", "loginitem", "settings", "sytavex", "updater" },
                CEF.JsObjects.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray());
            Assert.Equal("app=SytaVex version=3.0.0 build 3008 appcast=https://updates.example/appcast.dev.xml automatic=-1 initialized=1 checks=0", Ui.Sparkle());
        });
    }
}
