/*
 * Manages a per-user startup entry in the HKCU Run key, stored under the given name (SytaVex by
 * default) with the executable path plus /AUTORUN as its value. It also checks whether the current
 * process was started with that flag.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace Stronglib.Bridge
{
    public class LoginItem
    {
        private string _name;

        public LoginItem() : this("SytaVex") {
        }

        public LoginItem(string name) {
            _name = name;
        }

        public bool willLaunchAtLogon() {

            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            // GetValue returns null when there is no entry, so the comparison below gives false.
            string value = (string)rk.GetValue(_name);
            rk.Close();
            // Only an exact string match counts, so an entry pointing at a different executable
            // path reads as not enabled.
            if (value == autoRunString()) {
                return true;
            }

            return false;
        }

        public void setLaunchAtLogon(bool enabled) {
            RegisterInStartup(enabled);
        }
        public bool launchedAtLogon() {
            string[] arguments = System.Environment.GetCommandLineArgs();
            if (arguments.Length > 1 && arguments[1] == "/AUTORUN")
            {
                return true;
            }
            return false;
        }

        private void RegisterInStartup(bool enabled)
        {
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (enabled) {
                registryKey.SetValue(_name, autoRunString());
            }
            else {
                // Passing false means no exception is thrown when the entry is already gone.
                registryKey.DeleteValue(_name, false);
            }
            registryKey.Close();
        }

        private string autoRunString() {
            return Application.ExecutablePath + " /AUTORUN";
        }
    }
}
