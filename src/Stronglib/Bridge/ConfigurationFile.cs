/*
 * Reads and writes text files in a SytaVex folder under the user's local application data;
 * favorites.js is the main store and drives.js is a fallback when reading.
 */
using System;
using System.IO;

namespace Stronglib.Bridge
{
    public class ConfigurationFile
    {
        public static string supportDirName() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytaVex");
        }

        public void writer(string data) {
            writeFile(data, "favorites.js");
        }

        public static void writeFile(string data, string filename) {
            string configurationDirectory = supportDirName();

            // CreateDirectory does nothing if the folder already exists, so the first write works
            // as well as later ones.
            Directory.CreateDirectory(configurationDirectory);

            string filepath = Path.Combine(configurationDirectory, filename);
            File.WriteAllText(filepath, data);
        }

        public string reader() {
            string data = readFile("favorites.js");
            // readFile returns "" both for an empty file and for any read error, so either case
            // falls back to drives.js; if that also fails, the result is "".
            if (data == "") {
                data = readFile("drives.js");
            }

            return data;
        }

        public static string readFile(string filename) {
            string data = "";
            string configurationDirectory = supportDirName();

            string filepath = Path.Combine(configurationDirectory, filename);
            try
            {
                data = File.ReadAllText(filepath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return data;
        }
    }
}
