/*
 * Declares the native entry points of WinSparkle.dll that the bridge uses to set up and run update
 * checks. The app-details call marshals its strings as Unicode and the appcast address as ANSI;
 * the others take an int flag or nothing.
 */
using System.Runtime.InteropServices;

namespace Stronglib.Bridge
{
    public static class WinSparkle
    {
        [DllImport("WinSparkle.dll", CharSet = CharSet.Unicode)]
        public static extern void win_sparkle_set_app_details(string company_name, string app_name, string app_version);

        [DllImport("WinSparkle.dll", CharSet = CharSet.Ansi)]
        public static extern void win_sparkle_set_appcast_url(string url);

        [DllImport("WinSparkle.dll")]
        public static extern void win_sparkle_set_automatic_check_for_updates(int state);

        [DllImport("WinSparkle.dll")]
        public static extern void win_sparkle_init();

        [DllImport("WinSparkle.dll")]
        public static extern void win_sparkle_check_update_with_ui();
    }
}
