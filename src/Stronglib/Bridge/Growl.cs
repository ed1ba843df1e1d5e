/*
 * Passes notification requests on to a BridgeForm when one was supplied.
 */
namespace Stronglib.Bridge
{
    public class Growl
    {
        private BridgeForm _form;

        /// <summary>
        /// With this constructor _form stays null, so postNotification does nothing.
        /// </summary>
        public Growl() {
        }

        public Growl(BridgeForm form) {
            _form = form;
        }

        public void postNotification(string title, string message) {
            if (_form != null) {
                _form.postNotification(title, message);
            }
        }
    }
}
