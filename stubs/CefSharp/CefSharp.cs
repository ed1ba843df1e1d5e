// Stand-in for CefSharp 1, the Chromium renderer that the programs host their page in. It renders
// nothing: a WebView is a plain Control that keeps its address and writes each script it is given
// to standard output, and CEF keeps the objects handed to the page by name so that whatever plays
// the page can call them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace CefSharp
{
    public class Settings
    {
        public bool AutoDetectProxySettings { get; set; }
        public bool PackLoadingDisabled { get; set; }
        public string UserAgent { get; set; }
    }

    public class BrowserSettings
    {
        public bool WebSecurityDisabled { get; set; }
        public bool PluginsDisabled { get; set; }
        public bool FileAccessFromFileUrlsAllowed { get; set; }
        public bool JavaScriptDisabled { get; set; }
        public bool XssAuditorEnabled { get; set; }
        public bool AcceleratedPluginsDisabled { get; set; }
        public bool DeveloperToolsDisabled { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(string message, string source, int line)
        {
            Message = message;
            Source = source;
            Line = line;
        }

        public string Message { get; private set; }
        public string Source { get; private set; }
        public int Line { get; private set; }
    }

    public static class CEF
    {
        static readonly Dictionary<string, object> jsObjects = new Dictionary<string, object>();

        public static bool IsInitialized { get; private set; }

        /// <summary>The objects handed to the page, by the name the page knows them by.</summary>
        public static IDictionary<string, object> JsObjects { get { return jsObjects; } }

        public static bool Initialize(Settings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void RegisterJsObject(string name, object objectToBind)
        {
            lock (jsObjects)
            {
                jsObjects[name] = objectToBind;
            }
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}

namespace CefSharp.WinForms
{
    public class WebView : Control, INotifyPropertyChanged
    {
        string address;

        public WebView(string address, BrowserSettings settings)
        {
            this.address = address;
            BrowserSettings = settings;
        }

        public BrowserSettings BrowserSettings { get; private set; }

        public string Address
        {
            get { return address; }
            set
            {
                address = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Address"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        public void Load(string url)
        {
            Address = url;
        }

        public void ExecuteScript(string script)
        {
            Console.WriteLine(script);
        }

        public object EvaluateScript(string script)
        {
            Console.WriteLine(script);
            return null;
        }
    }
}
