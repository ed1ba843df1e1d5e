/*
 * Exercises the drive bridge end to end: each test starts the app, fetches the bridge object the
 * page uses, and calls it from background threads the way the page does. Results are read back as
 * the script lines the app sends to the page: connect progress, the driver's mounting line, echoed
 * input and task completion. Each later step for a drive id (writing a line, raising a prompt,
 * ejecting) is issued only after that id's mounting line has been seen. The tray test instead
 * watches the tray icon's colour between start and eject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Stronglib;
using Xunit;
using Bridge = Stronglib.Bridge;

namespace Tests
{
    public class DriveTests
    {
        /// <summary>
        /// Drive description in JSON with the port as a string; tests derive variants by replacing
        /// the type text, and the expected mounting line reorders these fields as host, user,
        /// volname, remotePath, port.
        /// </summary>
        const string Drive = "{\"type\":\"sftp\",\"server\":\"files.example\",\"username\":\"ann\",\"name\":\"Work\",\"port\":\"2222\",\"remotePath\":\"/srv\"}";

        // The page calls the bridge from a thread of its own, not the UI thread.
        static void FromPage(Action call)
        {
            // Background, so a call still blocked when the test ends cannot keep the process
            // alive; nothing joins the thread, so its effect is seen only through what the page
            // later shows.
            var thread = new Thread(() => call()) { IsBackground = true };
            thread.Start();
        }

        [Fact]
        public void S7_a_drive_runs_its_driver_relays_its_lines_and_ejects() => Child.Run(() =>
        {
            // Set before the app starts, so the driver is launched with this unrelated value in
            // its environment; the mounting and echo lines below must still arrive.
            Environment.SetEnvironmentVariable("PYTHONPATH", "elsewhere"); // the user's own Python path
            StartTests.StartSytaVex();
            var sytavex = Ui.Js<Bridge.SytaVex>("sytavex");
            FromPage(() => sytavex.startDrive("d1", Drive, ""));
            // Progress arrives with single-quoted arguments while relayed driver lines use double
            // quotes, so each expected string must match its exact quoting.
            Ui.WaitFor(() => Ui.Shows("Bravora.sendMessage('d1', 'SYTAVEX_CONNECT_PROGRESS:connecting');"), "connecting");
            // The relayed line shows the driver got host, user, name, remote path and port from
            // the JSON, plus fixed auth methods and a mount path of Z:.
            Ui.WaitFor(() => Ui.Shows("Bravora.sendMessage(\"d1\", \"SYTAVEX_MOUNTING:sftp host=files.example user=ann volname=Work remotePath=/srv port=2222 authMethods=password,keyboard-interactive mountPath=Z: on Z:\");"), "the driver's line");
            // Called directly rather than through FromPage; the driver's echo comes back as
            // SYTAVEX_RECEIVED with the same text.
            sytavex.writeLine("d1", "hello");
            Ui.WaitFor(() => Ui.Shows("Bravora.sendMessage(\"d1\", \"SYTAVEX_RECEIVED:hello\");"), "the driver's answer");
            sytavex.ejectDrive("d1");
            Ui.WaitFor(() => Ui.Shows("Bravora.sendMessage('d1', 'SYTAVEX_TASK_COMPLETED');"), "the eject");

            // The type becomes "bravora", yet the wait below still expects an "sftp " mounting
            // line for d2, so this other type runs the same driver.
            FromPage(() => sytavex.startDrive("d2", Drive.Replace("sftp", "bravora"), ""));
            FromPage(() => sytavex.startDrive("d3", Drive, ""));
            // Both drives were started concurrently, so both mounting lines are awaited together
            // before ejecting all.
            Ui.WaitFor(() => Ui.Shows("\"d2\", \"SYTAVEX_MOUNTING:sftp ") && Ui.Shows("\"d3\", \"SYTAVEX_MOUNTING:sftp "), "both drivers");
            sytavex.ejectAllDrives();
            Ui.WaitFor(() => Ui.Shows("Bravora.sendMessage(\"d2\", \"SYTAVEX_TASK_COMPLETED\");") && Ui.Shows("Bravora.sendMessage(\"d3\", \"SYTAVEX_TASK_COMPLETED\");"), "both ends");
        });

        [Fact]
        public void S7_a_type_that_leaves_the_drivers_folder_is_refused() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var sytavex = Ui.Js<Bridge.SytaVex>("sytavex");
            // A type containing parent-directory steps must throw ArgumentException on the calling
            // thread, which is why this call is not wrapped in FromPage; no connect progress may
            // follow.
            Assert.Throws<ArgumentException>(() => sytavex.startDrive("d1", Drive.Replace("sftp", "../../../../x"), ""));
            Assert.DoesNotContain("SYTAVEX_CONNECT_PROGRESS", Ui.Page.ToString());
        });

        [Fact]
        public void S4_the_tray_shows_ed5_on_while_a_drive_is_connected() => Child.Run(() =>
        {
            var app = StartTests.StartSytaVex();
            var tray = Ui.Get<NotifyIcon>(app, "notifyIcon");
            Color off = Ui.Colour(global::SytaVex.Properties.Resources.ed5), on = Ui.Colour(global::SytaVex.Properties.Resources.ed5_on);
            // Guards the waits below: if both images had the same colour, the on and off checks
            // would pass without any change.
            Assert.NotEqual(off, on);
            var sytavex = Ui.Js<Bridge.SytaVex>("sytavex");
            FromPage(() => sytavex.startDrive("d1", Drive, ""));
            Ui.WaitFor(() => Ui.Colour(tray.Icon) == on, "ed5_on");
            sytavex.ejectDrive("d1");
            Ui.WaitFor(() => Ui.Colour(tray.Icon) == off, "ed5");
        });

        [Fact]
        public void S8_prompts_answer_the_driver_or_end_it() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var sytavex = Ui.Js<Bridge.SytaVex>("sytavex");
            FromPage(() => sytavex.startDrive("d1", Drive, ""));
            Ui.WaitFor(() => Ui.Shows("SYTAVEX_MOUNTING"), "the driver");

            // The prompt text becomes the dialog's message, and the password prompt masks its
            // input.
            FromPage(() => sytavex.passwordPrompt("d1", "Password for ann"));
            var dialog = Ui.Open<PromptDialog>();
            Ui.On(dialog, () =>
            {
                Assert.Equal("Password for ann", dialog.message.Text);
                Assert.True(dialog.input.UseSystemPasswordChar);
                dialog.input.Text = "secret";
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Ui.WaitFor(() => Ui.Shows("SYTAVEX_RECEIVED:secret"), "the password at the driver");

            // Ensures the second prompt is raised only after the first dialog has gone.
            Ui.WaitFor(() => !dialog.Visible, "the first dialog to close");
            FromPage(() => sytavex.inputPrompt("d1", "Verification code"));
            dialog = Ui.Open<PromptDialog>();
            Ui.On(dialog, () =>
            {
                Assert.Equal("Verification code", dialog.message.Text);
                Assert.False(dialog.input.UseSystemPasswordChar);
                // Closing without accepting is a cancel, which must end the driver and send task
                // completion.
                dialog.Close();
            });
            Ui.WaitFor(() => Ui.Shows("Bravora.sendMessage(\"d1\", \"SYTAVEX_TASK_COMPLETED\");"), "the driver to end on cancel");
            // After the cancel the bridge still reports an empty private key string.
            Assert.Equal("", sytavex.privateKeyData());
        });
    }
}
