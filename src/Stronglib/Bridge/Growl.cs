namespace Lordetra.Bridge
{
    class Growl
    {
        public void postNotification(string title, string message) {
        }
    }
}
