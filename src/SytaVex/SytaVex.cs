/*
 * Hosts a browser-based manager UI in a tray-anchored window and connects it to native bridge
 * objects. The constructor applies branding, sets up the embedded browser and updater, registers
 * the JavaScript bridge objects, wires focus and tray-icon handlers, and starts two timers. Focus
 * decides visibility: losing activation hides the window, and a tray click shows it again. Closing
 * normally only hides the form; the process ends only after the tray Quit item or a session-end
 * message. Command-line drive requests and tray-icon state are polled on timer threads through the
 * static _app and sytavex_active.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Stronglib;
using Stronglib.Bridge;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using Bridge = Stronglib.Bridge;

namespace SytaVex
{
    /// <summary>
    /// Main window; it also serves as the BridgeForm handed to Bridge.SytaVex, so bridge code can
    /// call markActive, postNotification and the other public methods.
    /// </summary>
    public class SytaVex : Form, BridgeForm
    {
       
        /// <summary>
        /// Static so the timer callbacks and InitializeComponent can read it; the constructor
        /// replaces it with the branded product name when one exists.
        /// </summary>
        public static string appName = "SytaVex";
        private readonly WebView web_view;
        /// <summary>
        /// Set by Activated, cleared by Deactivate and by the tray click that hides the window; the
        /// tray click reads it to choose between show and hide.
        /// </summary>
        public bool isActive = false;
        /// <summary>
        /// While true, Deactivate returns early, so the window stays visible and isActive is left
        /// unchanged.
        /// </summary>
        public bool activeSubview = false;
        /// <summary>
        /// Becomes true on the first activation, after which moveToTaskbar returns at once and the
        /// window keeps its position.
        /// </summary>
        public bool snappedToTaskbar = false;
        private DateTime deactivatedAt;
        private DateTime lastActivityAt;

        private Bridge.Settings _settings;
        private Bridge.SytaVex _sytavex;
        /// <summary>
        /// Set only by OnExit; FormClosing reads it to kill the process instead of hiding.
        /// </summary>
        private bool shouldActuallyQuit = false;
        /// <summary>
        /// Set from WndProc when Windows asks to end the session, so FormClosing lets the app go
        /// instead of cancelling.
        /// </summary>
        private bool shutdown = false;
        private PropertiesDialog propertiesDialog;
        private System.Timers.Timer commandLineTimer;
        /// <summary>
        /// Static copy of the form so the static timer handlers can reach it; assigned before
        /// commandLineTimer starts.
        /// </summary>
        private static SytaVex _app;
		private static OAuth2 _oauth;
		private static LoginItem _loginItem;

        /// <summary>
        /// Written by markActive/markInactive and read every 500 ms by updateNotifyIcon to pick the
        /// on or off tray icon.
        /// </summary>
        private bool sytavex_active = false;
        /// <summary>
        /// Milliseconds passed to ShowBalloonTip.
        /// </summary>
        private const int BalloonTipTimeout = 2000;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel content;
        private System.Windows.Forms.NotifyIcon notifyIcon;

        protected override void WndProc(ref Message m)
        {
            // The flag is only recorded here; the message still goes on to base.WndProc.
            if (m.Msg == WM_QUERYENDSESSION)
            {
                shutdown = true;
            }
            base.WndProc(ref m);
        }
        private static int WM_QUERYENDSESSION = 0x0011;
        
        public SytaVex()
		{
            // apply branding
            InstallBranding();

            // dont connect drives that are mounted from a previous session
            foreach (var proc in Process.GetProcessesByName("exfs"))
            {
                // Only exfs processes in the current session are killed, so other users' sessions
                // keep theirs; any exception from a process is swallowed.
                try
                {   // for some strange reason sometimes this throws access denied exceptions
                    if (proc.SessionId == Process.GetCurrentProcess().SessionId)
                    {
                        proc.Kill();
                    }
                }
                catch { }
            }

            // if we have a name for the product, use it!
            string brandFile = Path.Combine(Bridge.ConfigurationFile.supportDirName(), "branding\\ProductName.txt");
            // InstallBranding has already copied the branding folder, so this reads the copied
            // file; the whole file content becomes appName. It must run before
            // InitializeComponent, which uses appName for the tray text and window title.
            if (File.Exists(brandFile))
            {
                appName = Encoding.UTF8.GetString(File.ReadAllBytes(brandFile));
            }

			InitializeComponent();
            VerifyAppSignature();

            var settings = new CefSharp.Settings();
            settings.AutoDetectProxySettings = true;
            settings.PackLoadingDisabled = true; // we need to be able to reload, Found things were freezing on occasion
            settings.UserAgent = "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) SytaVex";
            // CEF is initialized before the WebView is created.
            CEF.Initialize(settings);


            var browserSettings = new CefSharp.BrowserSettings();
            _settings = new Bridge.Settings();
            
            browserSettings.WebSecurityDisabled = false;
			browserSettings.PluginsDisabled = true;
			browserSettings.FileAccessFromFileUrlsAllowed = true;
			browserSettings.JavaScriptDisabled = false;
			browserSettings.XssAuditorEnabled = false;
            browserSettings.AcceleratedPluginsDisabled = false;
            browserSettings.DeveloperToolsDisabled = true;  // don't allow for now


            WinSparkle.win_sparkle_set_app_details("SytaVex", "SytaVex", "5.4.6");

            // The default name picks the beta or stable feed from the ReleaseChannel setting; any
            // other name gets a feed named after appName in lower case.
            if (appName == "SytaVex")
            {
                if (_settings.getString("ReleaseChannel")=="beta")
                {
                    WinSparkle.win_sparkle_set_appcast_url("https://updates.example/appcast/sytavex_win.beta.xml?version=4");
                }
                else {
                    WinSparkle.win_sparkle_set_appcast_url("https://updates.example/appcast/sytavex_win.xml?version=4");
                }
            }
            else {
                WinSparkle.win_sparkle_set_appcast_url("https://updates.example/appcast/"+appName.ToLower()+".xml?version=4");
            }

            if (!_settings.getBool("SUEnableAutomaticChecks"))
            {
                WinSparkle.win_sparkle_set_automatic_check_for_updates(0);
            }
            else {
                WinSparkle.win_sparkle_set_automatic_check_for_updates(1);
            }

            // Runs after the app details, feed address and automatic-check choice are set.
            WinSparkle.win_sparkle_init();

              // The UI is loaded from ui\index.html in the executable's folder.
              string url = Path.GetDirectoryName(Application.ExecutablePath);
              url += "\\ui\\index.html";
              Logger.log("Index Path: " + url);

			web_view = new WebView(url, browserSettings);
			web_view.Dock = DockStyle.Fill;

			_sytavex = new Bridge.SytaVex(web_view, this);
            _oauth = new OAuth2(web_view);
			_loginItem = new LoginItem("SytaVex");
			// Each object registered here is exposed to the page's JavaScript under the given
			// name; registration happens before web_view.CreateControl.
			CEF.RegisterJsObject("oauth", _oauth);
			CEF.RegisterJsObject("file", new ConfigurationFile());
            CEF.RegisterJsObject("growl", new Growl(this));
            CEF.RegisterJsObject("keychain", new Keychain());
            // A separate Bridge.Settings instance from _settings.
            CEF.RegisterJsObject("settings", new Bridge.Settings());
            CEF.RegisterJsObject("license", new Bridge.License());
			CEF.RegisterJsObject("loginitem", _loginItem);
			CEF.RegisterJsObject("updater", new Stronglib.Bridge.Updater(appName));
			CEF.RegisterJsObject("sytavex", _sytavex);
            CEF.RegisterJsObject("preferencesMenu", new PreferencesMenu(this, web_view));


            web_view.CreateControl();
            
            web_view.ConsoleMessage += web_view_ConsoleMessage;
            content.Controls.Add(web_view);
            
            FormClosing += SytaVex_FormClosing;
            
            var contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add("Quit "+appName, new EventHandler(OnExit));
            notifyIcon.ContextMenu = contextMenu;           
            
            // Both times start 100 seconds in the past so the 0.25 s guard in the tray click
            // handler cannot swallow the first click.
            deactivatedAt = System.DateTime.Now.AddSeconds(-100);
            lastActivityAt = System.DateTime.Now.AddSeconds(-100);

            // detect lost of focus
            Deactivate += SytaVex_Deactivate;
            Activated += SytaVex_Activated;


            TopMost = false;
            TopLevel = true;

            // Places the window at the taskbar corner before it is first shown.
            moveToTaskbar();

            // show/hide the form on clicking the notify icon
            notifyIcon.Click += (object sender, EventArgs args) =>
            {
                this.Opacity = 1;   // stop fading click on icon

                // don't allow close on recent deactivate
                if (deactivatedAt.AddSeconds(.25) > DateTime.Now)
                {
                    return;
                }

                if (isActive== false)
                {
                    this.BringToFront();
                    this.Show();
                    this.Activate();
}
                else {
                    isActive = false;
                    this.Hide();
                }
               
            };
            // Forces the window handle to exist, which the BeginInvoke calls in timer callbacks
            // depend on.
            this.CreateHandle();



            // check if our stat changed.
			notifyTimer = new System.Timers.Timer(500);             // Create a timer with a given ms interval.
            notifyTimer.Elapsed += updateNotifyIcon;
            notifyTimer.Enabled = true;
			notifyTimer.AutoReset = true;
            // This timer fires every 500 ms on a thread-pool thread.
            notifyTimer.Start();

            // check for command line requests
			commandLineTimer = new System.Timers.Timer(2000);             // Create a timer with a given ms interval.
            // Hook up the Elapsed event for the timer.
            commandLineTimer.Elapsed += processCommandLineArguments;
            commandLineTimer.Enabled = true;
            // With AutoReset false, the command line is checked once, two seconds after startup.
            commandLineTimer.AutoReset = false;
            _app = this;
            commandLineTimer.Start();

			this.Show();

        }
        System.Timers.Timer notifyTimer;

        void updateNotifyIcon(Object source, ElapsedEventArgs e)
        {
            // notifyIcon.Text holds appName, so for a branded name the branded icon is kept and
            // never swapped.
            if ( notifyIcon.Text != "SytaVex")
            {
   
                return;
            }

            // if we are active show active icon if any connections are active
            if (sytavex_active)
            {
                notifyIcon.Icon = global::SytaVex.Properties.Resources.ed5_on;
            }
            else
            {
                notifyIcon.Icon = global::SytaVex.Properties.Resources.ed5;
            }
            
			
        }

        void web_view_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            Logger.log("J: " + e.Source + ":" +e.Line+" - "+ e.Message);
        }

		/// <summary>
		/// Passes script straight to the browser with no escaping.
		/// </summary>
		public void ExecuteScript(string script) {
			 web_view.ExecuteScript(script);
		}


        private void SytaVex_Load(object sender, EventArgs e)
        {
            _settings.getBool("ShowInDock");
            
            // ignoring dock use
            if (!_settings.getBool("ShowManagerAtLaunch") || _loginItem.launchedAtLogon())
            {
                this.Opacity = 0;

                // Create a timer with a given ms interval.
                System.Timers.Timer timer = new System.Timers.Timer(1000);

                // Hook up the Elapsed event for the timer.
                timer.Elapsed += processCloseWindow;
                timer.Enabled = true;
                timer.AutoReset = false;
                timer.Start();
            }


        }

        /// <summary>
        /// Hiding on focus loss gives the popup behaviour of a tray panel.
        /// </summary>
        private void SytaVex_Deactivate(object sender, System.EventArgs e)
        {
            if (this.activeSubview) {
                return;
            }
            this.isActive = false;
            
            // record the time we deactive and hide the window
            if (Visible)
            {
                deactivatedAt = DateTime.Now;
                this.Hide();
            }
         }

        private void SytaVex_Activated(object sender, System.EventArgs e)
        {
            this.isActive = true;

            moveToTaskbar();

            // we have to fight chrome not rendering for a few cycles. The Form NEEDS to have an odd height if the parent before we call REFRESH!!!
            // im sure there is a better way to fire this, but this works, so we'll take it.
            this.BeginInvoke((MethodInvoker)delegate()
            {
                web_view.Refresh();
                if (Top % 2 == 0)
                {
                    Top += 1;
                    Height -= 1;
                }
                else
                {
                    Top -= 1;
                    Height += 1;
                }
            });
            // From here on moveToTaskbar does nothing for the rest of the run.
            this.snappedToTaskbar = true;
        }

        public void markActivity()
        {
			
        }
        public void markActive() {
           
			sytavex_active = true;
            
           
        }

        public void markInactive() {
          
            sytavex_active = false;
	  
        }

        /// <summary>
        /// BeginInvoke queues the balloon on the form's thread and returns without waiting.
        /// </summary>
        public void postNotification(string title, string message) {
            this.BeginInvoke((MethodInvoker)delegate()
            {
                notifyIcon.BalloonTipTitle = title;
                notifyIcon.BalloonTipText = message;
                notifyIcon.ShowBalloonTip(BalloonTipTimeout);
            });
        }

        /// <summary>
        /// Keeps a 5-pixel gap from the working area of the screen holding the window's top-left
        /// corner. With the taskbar at the bottom, a working area ending at x 1920 and y 1040, and
        /// a 466 by 700 window, the window lands at Left 1449 and Top 335.
        /// </summary>
        void moveToTaskbar()
        {
            if (snappedToTaskbar)
            {
                return;
            }
            

            // need to know if the taskbar is at the bottom,right,left,top
            Taskbar taskBar = new Taskbar();

            Screen screen = Screen.FromPoint(this.Location);
            if (taskBar.Position == TaskbarPosition.Top || taskBar.Position == TaskbarPosition.Bottom)
            {
                this.Left = screen.WorkingArea.Right - this.Width - 5;
                if (taskBar.Position == TaskbarPosition.Bottom)
                {
                    this.Top = screen.WorkingArea.Bottom - this.Height - 5;
                }
                else
                {
                    //taskbarposition = top
                    this.Top = screen.WorkingArea.Top + 5;
                }
            }
            else
            {
                // With the taskbar at the left or right, the window always sits at the bottom, in
                // the corner on the taskbar's side.
                this.Top = screen.WorkingArea.Bottom - this.Height - 5;
                if (taskBar.Position == TaskbarPosition.Left)  // bottom left
                {
                    this.Left = screen.WorkingArea.Left + 5;
                }
                else  // bottom right
                {
                    this.Left = screen.WorkingArea.Right - this.Width - 5;
                }
            }
        }


		/// <summary>
		/// True as soon as any screen's working area overlaps rect; false when none does.
		/// </summary>
		private bool IsVisibleOnAnyScreen(Rectangle rect) {
			foreach (Screen screen in Screen.AllScreens) {
				if (screen.WorkingArea.IntersectsWith(rect)) {
					return true;
				}
			}
			return false;
		}

        private void SytaVex_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When the window is minimized or maximized, RestoreBounds gives its normal bounds, so
            // the saved values describe the restored window.
            Rectangle rect = this.WindowState == FormWindowState.Normal ? this.DesktopBounds : this.RestoreBounds;

            string location = JsonConvert.SerializeObject(rect.Location);
            string size = JsonConvert.SerializeObject(rect.Size);
            string windowState = Enum.GetName(typeof(FormWindowState), this.WindowState);
            // setString takes the value first and the key second; location and size are stored as
            // JSON text.
            _settings.setString(location, "location");
            _settings.setString(size, "size");
            _settings.setString(windowState, "windowState");


			
            // Only OnExit sets this, and it has already ejected the drives, so the process is
            // killed here without further cleanup.
            if (shouldActuallyQuit)
            {
                Process.GetCurrentProcess().Kill();
                return;
            }

            // if we are shutting down, let the shut down.
            if (shutdown == true )
            {
                this.Hide();
                Process.GetCurrentProcess().Kill();
                return;
            }

            // showHelpBalloon false means the tip has not been shown yet; saving true makes it
            // show only once.
            if (_settings.getBool("showHelpBalloon") == false)
            {
                notifyIcon.ShowBalloonTip(BalloonTipTimeout, "SytaVex",
                    "Click here whenever you need to access the SytaVex manager. Right click if you need to fully close SytaVex.",
                    ToolTipIcon.Info);
                _settings.setBool(true,"showHelpBalloon");
            }
            
            // Cancelling turns a normal close (title bar X, Alt+F4) into a hide, so the app stays
            // in the tray.
            e.Cancel = true;
            this.Hide();

        }


        /// <summary>
        /// args[0] is the executable path, so "SytaVex.exe connect abc" calls
        /// ConnectSession("abc"). Both checks are independent and run on the timer thread.
        /// </summary>
        private static void processCommandLineArguments(Object source, ElapsedEventArgs e)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 2 && args[1] == "connect")
            {
                _app.ConnectSession(args[2]);
            }

            if (args.Length > 2 && args[1] == "eject")
            {
                _app.EjectSession(args[2]);
            }
		}

		/// <summary>
		/// Runs on a timer thread, so Hide is marshalled to the form's thread with BeginInvoke.
		/// </summary>
		private static void processCloseWindow(Object source, ElapsedEventArgs e)
		{
            _app.BeginInvoke((MethodInvoker)delegate()
            {
                _app.Hide();
            });
           
        }


        // needs to be called on a thread/window handle
        public void NotifyUserAppAlreadyRunning() {
            notifyIcon.ShowBalloonTip(BalloonTipTimeout, "SytaVex",
                 "SytaVex was already running and is accessible by clicking this icon in the system tray. To disconnect all drives and fully quit, right click this icon.",
                 ToolTipIcon.Info);   
        }

        /// <summary>
        /// Each call makes a new dialog and overwrites the field; dialogs opened earlier stay open.
        /// </summary>
        public void PropertiesForFile(string filename) {
            propertiesDialog = new PropertiesDialog(filename, _sytavex);
            propertiesDialog.Show();
		}

        /// <summary>
        /// The Quit item of the tray menu.
        /// </summary>
        public void OnExit(object sender, EventArgs e)
        {
            // Set before Application.Exit so the FormClosing it triggers takes the kill path
            // instead of hiding.
            shouldActuallyQuit = true;
            _sytavex.ejectAllDrives();
            Application.Exit();    // we don't close the app in any other place.
        }

        public void ConnectSession(string driveId) {
            // JSON serialization turns the id into a quoted, escaped JavaScript string, so a"b
            // becomes "a\"b"; a null id becomes "" and yields App.ConnectDrive("").
            string command = "App.ConnectDrive(" + JsonConvert.SerializeObject(driveId ?? "") + ");";
            web_view.ExecuteScript(command);
        }

        public void EjectSession(string driveId) {
            string command = "App.EjectDrive(" + JsonConvert.SerializeObject(driveId ?? "") + ");";
            web_view.ExecuteScript(command);
        }

        public void ListDrives(string driveId)
        {
            string command = "App.ListDrives(" + JsonConvert.SerializeObject(driveId ?? "") + ");";
            web_view.ExecuteScript(command);
        }

        /// <summary>
        /// Reads the string two hex digits at a time, so "0a1f" gives {0x0A, 0x1F}. With an odd
        /// length the final Substring runs past the end and throws.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
        

        /// <summary>
        /// Copies the branding folder beside the executable into the support directory, overwriting
        /// existing files, and marks the support directory hidden.
        /// </summary>
        private void InstallBranding() {
            String sourcesSytaVex = Path.GetDirectoryName(Application.ExecutablePath);
            
            if (!Directory.Exists(sourcesSytaVex))
            {
                return;
            }

            sourcesSytaVex = sourcesSytaVex + "\\branding";


            String destSytaVex = Path.Combine(ConfigurationFile.supportDirName(), "branding");
            try
            {
                Directory.CreateDirectory(ConfigurationFile.supportDirName());
                File.SetAttributes(ConfigurationFile.supportDirName(), File.GetAttributes(ConfigurationFile.supportDirName()) | FileAttributes.Hidden);
                Directory.CreateDirectory(destSytaVex);
            }
            catch { }
            

            // A missing source branding folder makes GetDirectories throw, and the catch turns
            // that into a silent no-op; other errors likewise abandon the rest of the copy.
            try {
                // Create All Directories
                foreach (string dirPath in Directory.GetDirectories(sourcesSytaVex, "*", SearchOption.AllDirectories))
                {
                    // Destination paths are built by replacing the source prefix with the
                    // destination folder, which mirrors the subfolder tree.
                    Directory.CreateDirectory(dirPath.Replace(sourcesSytaVex, destSytaVex));
                }

                //Copy all the files
                foreach (string newPath in Directory.GetFiles(sourcesSytaVex, "*.*", SearchOption.AllDirectories))
                {
                    File.Copy(newPath, newPath.Replace(sourcesSytaVex, destSytaVex), true);
                }
            }
            catch { }


        }
        void VerifyAppSignature() {
        }

        protected override void Dispose(bool disposing)
        {
            // The tray icon is disposed here as well as through components, so it is removed from
            // the notification area when the form goes away.
            if (disposing && components != null)
            {
                notifyIcon.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the content panel, tray icon and form properties, preferring
        /// branding\images\icon.ico from the support directory over the built-in icons. The window
        /// is fixed at 466 pixels wide and can resize only between 675 and 900 pixels tall; appName
        /// must already be final when this runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SytaVex));
            this.content = new System.Windows.Forms.Panel();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();

            // content
            this.content.Dock = System.Windows.Forms.DockStyle.Fill;
            this.content.Location = new System.Drawing.Point(0, 0);
            this.content.Name = "content";
            this.content.Size = new System.Drawing.Size(450, 504);
            this.content.TabIndex = 2;

            // notifyIcon
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon.BalloonTipText = appName;
            string brandIcon = Path.Combine(Bridge.ConfigurationFile.supportDirName(), "branding\\images\\icon.ico");
            if (File.Exists(brandIcon))
            {
                this.notifyIcon.Icon = new System.Drawing.Icon(brandIcon);
            }
            else
            {
                this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("ed5")));
            }
            this.notifyIcon.Text = appName;
            this.notifyIcon.Visible = true;

            // form
            this.ClientSize = new System.Drawing.Size(450, 675);
            this.Controls.Add(this.content);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            if (File.Exists(brandIcon))
            {
                this.Icon = new System.Drawing.Icon(brandIcon);
            }
            else
            {
                this.Icon = ((System.Drawing.Icon)(resources.GetObject("SytaVex5")));
            }
            this.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(466, 900);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(466, 675);
            this.Name = appName;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = appName + " v" + Bridge.Settings.bundle_version();
            this.TransparencyKey = System.Drawing.Color.Lime;
            this.Load += new System.EventHandler(this.SytaVex_Load);
            this.ResumeLayout(false);
        }

    }
}
