/*
 * Runs an authorization-code sign-in in a window of its own. The constructor keeps the exchange
 * details and loads the authorize address, and each later address change of the view drives the
 * rest. The outcome reaches the parent view as one script. Only the first address that carries a
 * code or an error completes the form.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Web;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;

namespace Stronglib
{
    /// <summary>
    /// A sign-in window: its web view starts at the service's authorize address. When the view
    /// reaches the redirect with a code, the code is exchanged at the token address and the answer
    /// is handed to the page in the parent view as App.OAuthComplete(service, answer).
    /// </summary>
    public class OAuthForm : Form
    {
        private WebView parentWebView;
        private WebView web_view;
        private string title;
        private string token_uri;
        private string client_id;
        private string client_secret;
        private string redirect_uri;
        /// <summary>
        /// Set once a code or error has been handled, so later address changes return early and no
        /// second answer is sent.
        /// </summary>
        private bool completed;

        public OAuthForm(WebView parentWebView, string title, string auth_uri, string token_uri, string client_id, string client_secret, string redirect_uri)
        {
            this.parentWebView = parentWebView;
            this.title = title;
            this.token_uri = token_uri;
            this.client_id = client_id;
            this.client_secret = client_secret;
            this.redirect_uri = redirect_uri;

            Text = title;
            ClientSize = new System.Drawing.Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen;
            web_view = new WebView(auth_uri, new BrowserSettings());
            web_view.Dock = DockStyle.Fill;
            web_view.PropertyChanged += web_view_PropertyChanged;
            Controls.Add(web_view);
        }

        public WebView WebView { get { return web_view; } }

        /// <summary>The page asks for the window from its own thread: it is shown on the parent's.</summary>
        public new void Show()
        {
            // With no parent view, or when already on its thread, the form is shown directly.
            if (parentWebView != null && parentWebView.InvokeRequired)
                parentWebView.Invoke((MethodInvoker)delegate { base.Show(); });
            else
                base.Show();
        }

        private void web_view_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Address changes matter; other property names and any change after completion
            // are ignored.
            if (e.PropertyName != "Address" || completed)
                return;
            // An address without a query gives an empty collection, so both lookups below return
            // null and the handler returns without completing.
            var query = HttpUtility.ParseQueryString(new Uri(web_view.Address).Query);
            string answer;
            if (query["code"] != null)
            {
                // Only the code is escaped, for example a/b becomes a%2Fb; the client id, secret
                // and redirect address are joined exactly as they were given.
                string body = "grant_type=authorization_code&code=" + Uri.EscapeDataString(query["code"])
                    + "&client_id=" + client_id + "&client_secret=" + client_secret + "&redirect_uri=" + redirect_uri;
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        // UploadString posts the form body and returns the response text, which is
                        // spliced into the script unchanged, so it must be a JavaScript value such
                        // as a JSON object.
                        answer = client.UploadString(token_uri, body);
                    }
                }
                catch (WebException ex)
                {
                    // A failed exchange still completes the form: the page receives a JSON object
                    // whose error holds the exception message.
                    answer = JsonConvert.SerializeObject(new { error = ex.Message });
                }
            }
            else if (query["error"] != null)
            {
                // An error in the redirect is passed on under error, e.g.
                // {"error":"access_denied"}.
                answer = JsonConvert.SerializeObject(new { error = query["error"] });
            }
            else
            {
                return;
            }
            // Marked before the script and Close run, so any address change after this point
            // cannot answer twice.
            completed = true;
            // The title is serialized as a JSON string, so quotes in it stay inside the first
            // argument of the call.
            parentWebView.ExecuteScript("App.OAuthComplete(" + JsonConvert.SerializeObject(title) + ", " + answer + ");");
            // Address changes may arrive off the form's thread, so Close is posted to the form's
            // thread instead of being called directly.
            if (InvokeRequired)
                BeginInvoke((MethodInvoker)Close);
            else
                Close();
        }
    }
}
