namespace Stronglib.Bridge
{
    public class Updater
    {
        public Updater() {
        }

        // The form sets the appcast of appName before win_sparkle_init.
        public Updater(string appName) {
        }

        public void checkForUpdates()
        {
            WinSparkle.win_sparkle_check_update_with_ui();
        }
    }
}
