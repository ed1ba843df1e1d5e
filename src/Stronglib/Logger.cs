/*
 * Writes a message to standard output after a local timestamp to the second.
 */
using System;

namespace Stronglib
{
    public static class Logger
    {
        public static void log(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
        }
    }
}
