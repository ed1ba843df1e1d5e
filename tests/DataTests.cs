/*
 * Checks, each in a child process, what the started tray manager keeps on disk and hands to the
 * page: branding, favourites, settings, keychain, login item, updater and notifications. Bridge
 * objects are fetched from CEF by the names the page uses and called directly. Their effects are
 * checked in the support folder, the registry, the tray icon and the state the updater library
 * recorded.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Bridge = Stronglib.Bridge;

namespace Tests
{
    public class DataTests
    {
        [Fact]
        public void S2_branding_renames_the_app_and_replaces_its_icons() => Child.Run(() =>
        {
            // The branding folder sits beside the exe and is deleted in finally, so later tests
            // start unbranded.
            string branding = Path.Combine(Ui.Install, "branding");
            try
            {
                Directory.CreateDirectory(Path.Combine(branding, "images"));
                File.WriteAllText(Path.Combine(branding, "ProductName.txt"), "Acme Drive");
                // An icon from the source tree, four levels above the install folder, serves as
                // the brand icon.
                File.Copy(Path.Combine(Ui.Install, "..", "..", "..", "..", "src", "Lordetra", "Resources", "SytaVex3.ico"), Path.Combine(branding, "images", "icon.ico"));
                var app = StartTests.StartSytaVex();
                var tray = Ui.Get<NotifyIcon>(app, "notifyIcon");
                // Start is expected to copy the branding into the support folder.
                Assert.True(File.Exists(Path.Combine(Ui.Support, "branding", "ProductName.txt")));
                Assert.Equal("Acme Drive v5.4.6", app.Text);
                Assert.Equal("Acme Drive", tray.Text);
                Assert.Equal("Quit Acme Drive", tray.ContextMenu.MenuItems[0].Text);
                // The appcast address is built from the product name in lower case, with spaces
                // kept and a version query; the trailing space ends that entry in the recorded
                // state.
                Assert.Contains("appcast=https://updates.example/appcast/acme drive.xml?version=4 ", Ui.Sparkle());
                // The tray must show the brand icon, and the window the same icon, compared by one
                // sample pixel.
                Assert.Equal(Ui.Colour(new System.Drawing.Icon(Path.Combine(branding, "images", "icon.ico"))), Ui.Colour(tray.Icon));
                Assert.Equal(Ui.Colour(tray.Icon), Ui.Colour(app.Icon));
            }
            finally
            {
                Directory.Delete(branding, true);
            }
        });

        [Fact]
        public void S10_favourites_are_written_and_read_back_else_the_drives() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var file = Ui.Js<Bridge.ConfigurationFile>("file");
            // Favourites are written verbatim to favorites.js and read back unchanged.
            file.writer("[{\"name\":\"Work\"}]");
            Assert.Equal("[{\"name\":\"Work\"}]", File.ReadAllText(Path.Combine(Ui.Support, "favorites.js")));
            Assert.Equal("[{\"name\":\"Work\"}]", file.reader());
            File.WriteAllText(Path.Combine(Ui.Support, "drives.js"), "[{\"name\":\"Old\"}]");
            // After an empty write, reader falls back to drives.js, and it does the same once
            // favorites.js is gone.
            file.writer("");
            Assert.Equal("[{\"name\":\"Old\"}]", file.reader());
            File.Delete(Path.Combine(Ui.Support, "favorites.js"));
            Assert.Equal("[{\"name\":\"Old\"}]", file.reader());
        });

        [Fact]
        public void S11_settings_keep_their_values_and_start_from_the_defaults() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var settings = Ui.Js<Bridge.Settings>("settings");
            // Start is expected to have written the defaults, so settings.js already holds these
            // keys as true.
            string stored = File.ReadAllText(Path.Combine(Ui.Support, "settings.js"));
            Assert.Contains("\"RevealAfterConnect\":true", stored);
            Assert.Contains("\"ShowManagerAtLaunch\":true", stored);
            Assert.Contains("\"SUEnableAutomaticChecks\":true", stored);
            // Keys never stored read as false for booleans and as null for strings.
            Assert.False(settings.getBool("ShowInDock"));
            Assert.Null(settings.getString("ReleaseChannel"));
            settings.setBool(false, "RevealAfterConnect");
            settings.setString("beta", "ReleaseChannel");
            // A fresh Settings object reads the stored file, which shows the changes were saved
            // and not only held in memory.
            var again = new Bridge.Settings();
            Assert.False(again.getBool("RevealAfterConnect"));
            Assert.Equal("beta", again.getString("ReleaseChannel"));
            // platform reports windows even when run under Mono.
            Assert.Equal("windows", settings.platform());
        });

        [Fact]
        public void S12_the_keychain_encrypts_and_decrypts_for_the_user() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var keychain = Ui.Js<Bridge.Keychain>("keychain");
            // The non-ASCII letter checks that the text survives the round trip.
            string saved = keychain.save("files.example", "ann", "pa55 wörd", "sftp", "22");
            // The saved value is Base64; decoded, it must not contain the password in plain text.
            Assert.DoesNotContain("pa55", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(saved)));
            Assert.Equal("pa55 wörd", keychain.get("files.example", "ann", "sftp", "22", saved));
            // A null saved value yields an empty string.
            Assert.Equal("", keychain.get("files.example", "ann", "sftp", "22", null));
        });

        [Fact]
        public void S13_the_login_item_writes_and_removes_the_Run_value() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var item = Ui.Js<Bridge.LoginItem>("loginitem");
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            item.setLaunchAtLogon(true);
            // The Run value is named SytaVex and holds the exe path followed by /AUTORUN.
            Assert.Equal(Application.ExecutablePath + " /AUTORUN", Registry.CurrentUser.OpenSubKey(run).GetValue("SytaVex"));
            Assert.True(item.willLaunchAtLogon());
            item.setLaunchAtLogon(false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("SytaVex"));
            Assert.False(item.willLaunchAtLogon());
            // This process was not started with /AUTORUN, and launchedAtLogon reports false.
            Assert.False(item.launchedAtLogon());
        });

        [Fact]
        public void S14_the_updater_runs_the_check_with_UI() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            Ui.Js<Bridge.Updater>("updater").checkForUpdates();
            // The recorded state must end with one initialization and one check.
            Assert.EndsWith("initialized=1 checks=1", Ui.Sparkle());
        });

        [Fact]
        public void S15_growl_shows_a_tray_balloon() => Child.Run(() =>
        {
            var app = StartTests.StartSytaVex();
            var tray = Ui.Get<NotifyIcon>(app, "notifyIcon");
            Ui.Js<Bridge.Growl>("growl").postNotification("Work connected", "Drive Z: is ready");
            // The balloon is polled for, since the notification may reach the tray only after this
            // call returns.
            Ui.WaitFor(() => tray.BalloonTipTitle == "Work connected" && tray.BalloonTipText == "Drive Z: is ready", "the balloon");
        });
    }
}
