/*
 * Runs one external driver process per connected drive and passes its progress on to the web page.
 * startDrive builds a command line from the drive's JSON, picks a free drive letter counting down
 * from the requested one, starts the process with redirected streams, and records it in two maps
 * keyed both ways. Output lines starting with SYTAVEX go to the page's Bravora.sendMessage; exits
 * and ejects send SYTAVEX_TASK_COMPLETED and drop the drive. The prompt methods show dialogs on
 * the web view's UI thread, then either write the answer to the driver's standard input or kill
 * the driver on cancel.
 */
using CefSharp.WinForms;
using CefSharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Stronglib.Bridge
{
    public class SytaVex
    {
        private WebView _webview;
        /// <summary>
        /// Maps each driver process to its drive id; the output and exit handlers use it because
        /// they receive only the Process.
        /// </summary>
        private Dictionary<Process, string> _processes;
        /// <summary>
        /// Reverse map from drive id to process, used by writeLine, ejectDrive and the prompts; its
        /// count decides markActive and markInactive.
        /// </summary>
        private Dictionary<string, Process> _drives;
        private string _pythonHomePath;
        private string _pythonSitePath;
        private string _installDir;
        private string _pythonBinary;
        private PromptDialog _promptDialog;
        /// <summary>
        /// Holds the file path picked in keyPrompt until privateKeyData hands it out once.
        /// </summary>
        private string _privateKeyData;
        private BridgeForm _form;
        /// <summary>
        /// Maps a drive id to its single mount letter, for example "X", for revealConnectedDrive.
        /// </summary>
        private Dictionary<string, string> _driveLetters = new Dictionary<string, string>();


        public SytaVex(WebView web_view) : this(web_view, null)
        {
        }

        public SytaVex(WebView web_view, BridgeForm form)
        {
            _webview = web_view;
            _form = form;
            _privateKeyData = "";

            string exeLocation = System.Environment.GetCommandLineArgs()[0];
            _installDir = Path.GetDirectoryName(exeLocation);

            _pythonHomePath = _installDir + "\\fs";
            _pythonSitePath = _installDir + "\\fs\\site-win";
            _pythonBinary = _pythonHomePath + "\\sytavex_drivew.exe";

            _processes = new Dictionary<Process, string>();
            _drives = new Dictionary<string, Process>();
            _promptDialog = new PromptDialog();
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line: backslashes are
        /// literal except before a quote, where they are doubled and one more is added to escape
        /// the quote, so a\"b becomes a\\\"b. Trailing backslashes are doubled so the caller's
        /// closing quote stays unescaped, so C:\dir\ becomes C:\dir\\.
        /// </summary>
        private static string escapeArgument(object value)
        {
            string text = Convert.ToString(value);
            if (text == null)
            {
                return "";
            }

            var escaped = new StringBuilder();
            int backslashes = 0;
            foreach (char c in text)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    escaped.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    escaped.Append('\\', backslashes);
                }
                escaped.Append(c);
                backslashes = 0;
            }
            escaped.Append('\\', backslashes * 2);
            return escaped.ToString();
        }

        public void startDrive(string driveId, string driveJson, string password)
        {
            var driveConfig = JsonConvert.DeserializeObject<Dictionary<string, object>>(driveJson);
            // Throws if the JSON has no "type" key or its value is not a string.
            var fsType = (string)driveConfig["type"];
            fsType = fsType.ToLower();
            if (fsType == "bravora") {
                fsType = "sftp";
            }
            string driversDir = _pythonSitePath + "\\fs\\";
            string drivePath = driversDir + fsType + "fs\\Driver.pyo";
            // The type comes from the page, so the resolved driver path must stay inside the
            // drivers folder; a type such as ..\x resolves to site-win\xfs\Driver.pyo, outside it,
            // and is rejected.
            if (!Path.GetFullPath(drivePath).StartsWith(Path.GetFullPath(driversDir), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown drive type: " + fsType, "driveJson");
            }
            string pythonPath = _pythonSitePath + ";" + _pythonSitePath + "\\site.zip;" + _pythonHomePath + "\\lib.zip;" + _pythonSitePath + "\\fs;" + _pythonHomePath + ";";

            var info = new ProcessStartInfo();
            info.CreateNoWindow = false;
            // UseShellExecute must be false for the stream redirection and the environment
            // variable set below to work.
            info.UseShellExecute = false;
            info.FileName = _pythonBinary;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;

            info.EnvironmentVariables["PYTHONPATH"] = pythonPath;
            info.WorkingDirectory = _pythonHomePath;

            if (!driveConfig.ContainsKey("mountpoint"))
            {
                driveConfig["mountpoint"] = "Z:";
            }

            DriveInfo[] allDrives = DriveInfo.GetDrives();
            string mountPointCheck = driveConfig["mountpoint"] + "\\";
            var mountPoints = new Dictionary<string, bool>();
            foreach (DriveInfo d in allDrives)
            {
                mountPoints[d.Name] = true;
            }
            // Counts down from the requested letter while it is taken; with Z: and Y: in use, the
            // drive gets X:. DriveInfo names end in a backslash, which is why mountPointCheck
            // carries one.
            while (mountPoints.ContainsKey(mountPointCheck))
            {
                mountPointCheck = ((char)(mountPointCheck[0] - 1)) + ":\\";
            }

            // use the first free mount point we can find
            driveConfig["mountpoint"] = mountPointCheck.Substring(0,2);

            // Each key=value pair below is added only if its key is present, and its value is
            // quoted through escapeArgument; remotePath and port are also skipped when empty.
            string args = "-S -OO \"" + drivePath + "\"";

            if (driveConfig.ContainsKey("server"))
            {
                args += " host=\"" + escapeArgument(driveConfig["server"]) + "\"";
            }

            if (driveConfig.ContainsKey("username"))
            {
                args += " user=\"" + escapeArgument(driveConfig["username"]) + "\"";
            }

            if (driveConfig.ContainsKey("name"))
            {
                args += " volname=\"" + escapeArgument(driveConfig["name"]) + "\"";
            }

            if (driveConfig.ContainsKey("remotePath") && Convert.ToString(driveConfig["remotePath"]) != "")
            {
                args += " remotePath=\"" + escapeArgument(driveConfig["remotePath"]) + "\"";
            }

            if (driveConfig.ContainsKey("port") && Convert.ToString(driveConfig["port"]) != "")
            {
                args += " port=\"" + escapeArgument(driveConfig["port"]) + "\"";
            }

            if (driveConfig.ContainsKey("authentication") && fsType == "sftp")
            {
                // For sftp, an explicit method list always gets keyboard-interactive appended;
                // without one it defaults to password plus keyboard-interactive. Other types get
                // no authMethods.
                args += " authMethods=\"" + escapeArgument(driveConfig["authentication"]) + ",keyboard-interactive\"";
            }
            else if (fsType == "sftp") {
                args += " authMethods=password,keyboard-interactive";
            }

            // The chosen letter, for example X:, is passed both as mountPath= and as the last
            // positional argument.
            args += " mountPath=" + driveConfig["mountpoint"] + " " + driveConfig["mountpoint"];

            info.Arguments = args;

            var p = new Process();
            p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
            p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
            p.Exited += new EventHandler(p_Exited);
            p.EnableRaisingEvents = true;
            p.StartInfo = info;
            // The process starts before it is registered, and Dictionary.Add throws on a duplicate
            // key, so the id must not already be connected.
            p.Start();
            _processes.Add(p, driveId);
            _drives.Add(driveId, p);
            // The asynchronous reads start only after the process is recorded, so the output
            // handler can find its drive id.
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            
            _driveLetters[driveId] = mountPointCheck.Substring(0, 1);
            if (_form != null) _form.markActive();

            // Tells the page the drive is connecting; later SYTAVEX lines from the driver report
            // further progress.
            var script = "Bravora.sendMessage('" + driveId + "', 'SYTAVEX_CONNECT_PROGRESS:connecting');";
            _webview.EvaluateScript(script);
        }

        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            var process = (Process)sender;

            // Only lines starting with SYTAVEX reach the page, and null, which marks the end of
            // the stream, is ignored. Both values are JSON-serialized so any quotes in them still
            // make valid script literals.
            if (e.Data != null && e.Data.StartsWith("SYTAVEX"))
            {
                var driveId = _processes[process];
                string script = "Bravora.sendMessage(" + JsonConvert.SerializeObject(driveId) + ", " + JsonConvert.SerializeObject(e.Data) + ");";
                _webview.EvaluateScript(script);
            }
        }
        private void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("Received from standard error: " + e.Data);
        }
        private void p_Exited(object sender, EventArgs e)
        {
            var process = (Process)sender;
            // After ejectDrive the process is already out of _processes, so its exit sends no
            // second completion message.
            if (_processes.ContainsKey(process))
            {
                var driveId = _processes[process];
                var script = "Bravora.sendMessage(\"" + driveId + "\", \"SYTAVEX_TASK_COMPLETED\");";

                _webview.EvaluateScript(script);
                if (_drives.ContainsKey(driveId)) { 
                    _drives.Remove(driveId);
                }
                if (_drives.Count == 0 && _form != null) _form.markInactive();
            }
        }

        public void writeLine(string id, string message)
        {
            // Throws KeyNotFoundException if the id is not a running drive.
            var drive = _drives[id];
            drive.StandardInput.WriteLine(message);
        }

        public void revealConnectedDrive(string id) {
            if (_driveLetters.ContainsKey(id)) revealDrive(_driveLetters[id]);
        }

        public void revealDrive(string driveLetter) {
            driveLetter = driveLetter + ":";
            var info = new ProcessStartInfo();
            info.FileName = "explorer.exe";
            info.Arguments = driveLetter;
            info.WindowStyle = ProcessWindowStyle.Normal;
            info.WorkingDirectory = driveLetter;
            var p = new Process();
            p.StartInfo = info;
            p.Start();
        }

        public void ejectDrive(string id) {
            if (_drives.ContainsKey(id))
            {
                var process = _drives[id];
                var script = "Bravora.sendMessage('" + id + "', 'SYTAVEX_TASK_COMPLETED');";
                _webview.EvaluateScript(script);

                process.Kill();
                _processes.Remove(process);
                _drives.Remove(id);
                if (_drives.Count == 0 && _form != null) _form.markInactive();
            }
        }

        public void ejectAllDrives() {
            // The processes are copied first because each kill leads to an exit handler that
            // removes entries from _drives.
            foreach(Process drive in new List<Process>(_drives.Values))
            {
                drive.Kill();
            }
        }

        public void passwordPrompt(string id, string message) {
            // Invoke shows the dialog on the web view's UI thread and blocks the caller until it
            // closes.
            _webview.Invoke(new MethodInvoker(delegate {
                _promptDialog.message.Text = message;
                _promptDialog.input.UseSystemPasswordChar = true;
                
                // OK (Connect or Enter) sends the typed text as one line to the driver's standard
                // input; any other close kills the driver, and its exit then tells the page.
                if(_promptDialog.ShowDialog() == DialogResult.OK)
                {
                    writeLine(id, _promptDialog.input.Text);                    
                }
                else
                {
                    var process = _drives[id];
                    process.Kill();
                }
                // A new dialog is made after each prompt so the next one starts with an empty
                // input box.
                _promptDialog = new PromptDialog();
            }));
        }

        public void inputPrompt(string id, string message)
        {
            // Same flow as passwordPrompt, except the input is shown in clear text.
            _webview.Invoke(new MethodInvoker(delegate {
                _promptDialog.message.Text = message;
                _promptDialog.input.UseSystemPasswordChar = false;
                

                if (_promptDialog.ShowDialog() == DialogResult.OK)
                {
                    writeLine(id, _promptDialog.input.Text);                    
                }
                else
                {
                    var process = _drives[id];
                    process.Kill();
                }

                _promptDialog = new PromptDialog();
            }));
        }

        public string privateKeyData()
        {
            // Read once: the value is cleared, so a later call with no new selection returns "".
            string data = _privateKeyData;
            _privateKeyData = "";
            return data;
        }

        public void keyPrompt(string id, string message) {
            _webview.Invoke(new MethodInvoker(delegate {

                OpenFileDialog file = new OpenFileDialog();

                file.InitialDirectory = Environment.GetEnvironmentVariable("USERPROFILE");
                file.Filter = "All files (*.*)|*.*";
                file.FilterIndex = 1;
                file.RestoreDirectory = true;
                file.Title = message;

                try
                {
                    DialogResult result = file.ShowDialog();
                    if(result == DialogResult.OK)
                    {
                        // Only the chosen file's path is stored, not its contents; because Invoke
                        // is synchronous, it is set by the time keyPrompt returns.
                        _privateKeyData = file.FileName;
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }));
        }
    }
}
