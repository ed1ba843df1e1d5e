using System.Windows.Forms;
using CefSharp.WinForms;

namespace Stronglib
{
    // Handed to the page as "preferencesMenu"; the page calls no member of it.
    public class PreferencesMenu
    {
        private Form _form;
        private WebView _webView;

        public PreferencesMenu(Form form, WebView webView)
        {
            _form = form;
            _webView = webView;
        }
    }
}
