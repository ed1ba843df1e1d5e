namespace Stronglib
{
    // The window that hands the bridge objects to the page: the bridge tells it when drives are
    // connected and asks it to show notifications.
    public interface BridgeForm
    {
        void markActive();
        void markInactive();
        void postNotification(string title, string message);
    }
}
