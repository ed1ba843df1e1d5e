/*
 * Hosts a local HTML page (ui\index.html beside the executable) in an embedded Chromium view,
 * gives its scripts a set of bridge objects, and keeps running in the system tray. The constructor
 * starts CEF, WinSparkle and the web view, registers the bridge objects, then wires up the tray
 * icon and close handling. Lordetra_Load reads back the window's position, size and state, and
 * every close attempt saves them through the same Bridge.Settings instance. A normal close only
 * hides the window; only the tray menu's quit item or a Windows shutdown reaches CEF.Shutdown.
 */
using MetroFramework.Forms;
using Newtonsoft.Json;
using Stronglib.Bridge;
using Bridge = Stronglib.Bridge;
using System;
using System.Drawing;
using System.IO.Pipes;
using System.Windows.Forms;
using CefSharp.WinForms;
using CefSharp;

namespace Lordetra
{
    public class Lordetra : MetroForm
    {
        
        private readonly WebView web_view;
        private Bridge.Settings _settings;
        /// <summary>
        /// Only OnExit sets this; it tells Lordetra_FormClosing to let the close go ahead instead
        /// of hiding to the tray.
        /// </summary>
        private bool shouldActuallyQuit;
        private Bridge.SytaVex _sytavex;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                notifyIcon.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.Windows.Forms.NotifyIcon notifyIcon;

        private System.Windows.Forms.Panel content;
        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Lordetra));
            this.content = new System.Windows.Forms.Panel();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // content
            // 
            this.content.Dock = System.Windows.Forms.DockStyle.Fill;
            this.content.Location = new System.Drawing.Point(23, 60);
            this.content.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.content.Name = "content";
            this.content.Size = new System.Drawing.Size(994, 381);
            this.content.TabIndex = 1;
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon.BalloonTipText = "SytaVex";
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "SytaVex3";
            this.notifyIcon.Visible = true;
            // 
            // Lordetra
            // 
            this.ClientSize = new System.Drawing.Size(1040, 461);
            this.Controls.Add(this.content);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.Location = new System.Drawing.Point(0, 0);
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximumSize = new System.Drawing.Size(1575, 2000);
            this.MinimumSize = new System.Drawing.Size(605, 300);
            this.MinimizeBox = false;
            this.Name = "SytaVex";
            this.Padding = new System.Windows.Forms.Padding(23, 60, 23, 20);
            this.ShadowType = MetroFramework.Forms.ShadowType.DropShadow;
            this.Text = "SytaVex";
            this.TransparencyKey = System.Drawing.Color.Lime;
            this.Load += new System.EventHandler(this.Lordetra_Load);
            this.ResumeLayout(false);

        }

        public Lordetra()
        {
            MinimizeBox = false;
            InitializeComponent();

            CefSharp.Settings settings = new CefSharp.Settings();
            // CEF has to be initialized before the WebView below is created and before any JS
            // object is registered.
            CefSharp.CEF.Initialize(settings);

            var browserSettings = new CefSharp.BrowserSettings()
            {
                WebSecurityDisabled = false,
                PluginsDisabled = false,
                FileAccessFromFileUrlsAllowed = true,
                JavaScriptDisabled = false,
                XssAuditorEnabled = false,
                AcceleratedPluginsDisabled = false,
                DeveloperToolsDisabled = false,
            };
            _settings = new Bridge.Settings();

            WinSparkle.win_sparkle_set_app_details("SytaVex", "SytaVex", "3.0.0 build 3008");
            WinSparkle.win_sparkle_set_appcast_url("https://updates.example/appcast.dev.xml");
            WinSparkle.win_sparkle_init();

            // Element 0 of the command-line arguments is the executable's path, so the page loads
            // from the ui folder next to it.
            string exeLocation = System.Environment.GetCommandLineArgs()[0];
            string indexPath = System.IO.Path.GetDirectoryName(exeLocation);
            indexPath += "\\ui\\index.html";
            web_view = new WebView(indexPath, browserSettings);
            web_view.Dock = DockStyle.Fill;

            _sytavex = new Bridge.SytaVex(web_view);

            // Each object is exposed to page scripts under the given name; "settings" gets its own
            // Bridge.Settings instance, separate from _settings, which is used for window
            // placement.
            CEF.RegisterJsObject("file", new Bridge.ConfigurationFile());
            CEF.RegisterJsObject("growl", new Bridge.Growl());
            CEF.RegisterJsObject("keychain", new Bridge.Keychain());
            CEF.RegisterJsObject("settings", new Bridge.Settings());
            CEF.RegisterJsObject("loginitem", new Bridge.LoginItem());
            CEF.RegisterJsObject("updater", new Bridge.Updater());
            CEF.RegisterJsObject("sytavex", _sytavex);
            content.Controls.Add(web_view);
            
            this.FormClosing += Lordetra_FormClosing;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;

            ContextMenu trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Quit SytaVex", OnExit);
            notifyIcon.ContextMenu = trayMenu;
            // Show the app when user clicks the tray icon
            notifyIcon.Click += (sender, args) =>
            {
                this.BringToFront();
                this.Show();
                this.Activate();
            };
        }

        private void Lordetra_Load(object sender, EventArgs e)
        {
            // Placement is restored only after a location has been saved; the first start keeps
            // the designer's defaults.
            if (_settings.getString("location") != null)
            {
                var location = (Point)JsonConvert.DeserializeObject(_settings.getString("location"), typeof(Point));
                var size = (Size)JsonConvert.DeserializeObject(_settings.getString("size"), typeof(Size));
                string windowState = _settings.getString("windowState");

                this.DesktopBounds = new Rectangle(location, size);
                // The state name was written with Enum.GetName on close, so Enum.Parse turns it
                // back into the same value, for example "Maximized".
                this.WindowState = (FormWindowState)Enum.Parse(typeof(FormWindowState), windowState);
            }
        }
        private void Lordetra_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When the window is minimized or maximized, RestoreBounds holds its normal-size
            // rectangle, so that rectangle is saved rather than the current bounds.
            var bounds = this.WindowState == FormWindowState.Normal ? this.DesktopBounds : this.RestoreBounds;

            var locationJson = JsonConvert.SerializeObject(bounds.Location);
            var sizeJson = JsonConvert.SerializeObject(bounds.Size);
            var windowState = Enum.GetName(typeof(FormWindowState), this.WindowState);

            _settings.setString(locationJson, "location");
            _settings.setString(sizeJson, "size");
            _settings.setString(windowState, "windowState");

            if (shouldActuallyQuit || e.CloseReason == CloseReason.WindowsShutDown) {
                CEF.Shutdown();
            }
            else
            {
                // The tray hint appears once; after the flag is set to true, later hides skip it.
                if (!_settings.getBool("showHelpBalloon"))
                {
                    notifyIcon.ShowBalloonTip(2000, "SytaVex", "Click here whenever you need to access the SytaVex manager. Right click if you need to fully close SytaVex.", ToolTipIcon.Info);
                    _settings.setBool(true, "showHelpBalloon");
                }
                // Cancelling the close and hiding keeps the process, the web view and any running
                // drives alive in the tray.
                e.Cancel = true;
                this.Hide();
            }
        }

        public void NotifyUserAppAlreadyRunning() {
            notifyIcon.ShowBalloonTip(2000, "SytaVex", "SytaVex was already running and is accessible by clicking this icon in the system tray. To disconnect all drives and fully quit, right click this icon.", ToolTipIcon.Info);
        }

        void OnExit(object sender, EventArgs e)
        {
            // The flag has to be set before Application.Exit, which raises FormClosing; without it
            // the handler would cancel the exit and just hide the window.
            shouldActuallyQuit = true;
            Application.Exit();
        }
    }
}
