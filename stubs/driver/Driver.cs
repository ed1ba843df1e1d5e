// Stand-in for the drive driver <install>\fs\sytavex_drivew.exe, the separate program that mounts
// a drive. It mounts nothing: it says what it would mount, taken from its arguments
// (-S -OO "<drivers>\<type>fs\Driver.pyo" key="value"... <mount point>), answers each line written
// to it with a SYTAVEX line, and exits when its input ends.
using System;
using System.Collections.Generic;
using System.Linq;

static class Driver
{
    static int Main(string[] args)
    {
        var words = args.Where(a => !a.StartsWith("-")).ToList();
        if (words.Count < 2)
        {
            Console.Error.WriteLine("usage: sytavex_drivew -S -OO <driver> key=value... <mount point>");
            return 2;
        }
        var folders = words[0].Split('\\', '/');
        string type = folders.Length > 1 ? folders[folders.Length - 2] : "";
        if (type.EndsWith("fs")) type = type.Substring(0, type.Length - 2);

        var options = new Dictionary<string, string>();
        foreach (var word in words.Skip(1).Where(w => w.Contains("=")))
        {
            options[word.Substring(0, word.IndexOf('='))] = word.Substring(word.IndexOf('=') + 1);
        }
        Console.WriteLine("SYTAVEX_MOUNTING:" + type + " " + string.Join(" ", options.Select(o => o.Key + "=" + o.Value))
            + " on " + words[words.Count - 1]);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("SYTAVEX_RECEIVED:" + line);
        }
        return 0;
    }
}
