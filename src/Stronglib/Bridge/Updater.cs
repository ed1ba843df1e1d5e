using MetroFramework;
using MetroFramework.Controls;
using MetroFramework.Drawing;

namespace Lordetra.Bridge
{
    class Updater
    {
        public void checkForUpdates()
        {
            WinSparkle.win_sparkle_check_update_with_ui();
        }
    }
}
