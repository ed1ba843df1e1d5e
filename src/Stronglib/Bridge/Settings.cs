/*
 * Stores settings in one static string-to-object dictionary, kept as JSON in settings.js through
 * ConfigurationFile. Getters reload the file and replace the dictionary before they read it.
 * Setters change the dictionary in memory and then rewrite the whole file. When deserializing
 * gives null, three default flags are added and saved.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Stronglib.Bridge
{
    public class Settings
    {
        static Dictionary<string, object> _settings = new Dictionary<string, object>();
        
        public bool getBool(string key)
        {
            object setting = false;
            loadSettings();
            // On a missing key TryGetValue sets setting to null, so the check below turns it into
            // false.
            _settings.TryGetValue(key, out setting);
            if (setting == null)
            {
                setting = false;
            }
            // Throws if the stored value is not a bool.
            return (bool)setting;
        }

        public void setBool(bool value, string key)
        {
            // There is no reload first, so this saves the dictionary from the last load with this
            // one change.
            _settings[key] = value;
            saveSettings();
        }
        
        public string getString(string key)
        {
            loadSettings();
            if (_settings.ContainsKey(key))
            {
                return (string)_settings[key];
            } 

            return null;
        }

        public void setString(string value, string key)
        {
            _settings[key] = value;
            saveSettings();
        }

        // The version of the program that asks: SytaVex.exe or Lordetra.exe.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string bundle_version()
        {
            // NoInlining keeps this method in its own frame, so GetCallingAssembly reports the
            // caller's assembly; ToString(3) gives major.minor.build.
            return Assembly.GetCallingAssembly().GetName().Version.ToString(3);
        }

        public string platform()
        {
            return "windows";
        }
        
        void loadSettings()
        {
            string settingsFile = ConfigurationFile.readFile("settings.js");
            _settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(settingsFile);
            if (_settings == null)
            {
                _settings = new Dictionary<string, object>();
                _settings["RevealAfterConnect"] = true;
                _settings["ShowManagerAtLaunch"] = true;
                _settings["SUEnableAutomaticChecks"] = true;
                saveSettings();
            }
        }

        void saveSettings()
        {
            string serializedSettings = JsonConvert.SerializeObject(_settings);
            ConfigurationFile.writeFile(serializedSettings, "settings.js");
        }

        public void sendFeedback()
        {
            string url = "http://www.vendor.example/feedback";
            System.Diagnostics.Process.Start(url);
        }
    }
}
