/*
 * Checks the sign-in windows opened through the oauth bridge object. One test calls each service's
 * start method by name and compares the opened window's address query and title with the values
 * the window holds. Redirect builds an OAuthForm whose token address is a local HttpListener,
 * loads a redirect into it, and returns both the request the listener received and the page's
 * script text. The exchange and error tests read these two results. The last test checks that a
 * height change keeps the window's bottom edge fixed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using CefSharp.WinForms;
using Stronglib;
using Xunit;
using OAuth2 = global::SytaVex.OAuth2;

namespace Tests
{
    public class OAuthTests
    {
        [Fact]
        public void S16_each_sign_in_opens_its_service_with_its_client_and_redirect() => Child.Run(() =>
        {
            StartTests.StartSytaVex();
            var oauth = Ui.Js<OAuth2>("oauth");
            var services = new[] { "GDrive", "GCloud", "Box", "Dropbox", "CloudDrive", "OneDrive", "OneDriveBusiness", "Sharepoint", "Hubic" };
            foreach (var service in services)
            {
                Ui.Call(oauth, "start" + service + "Auth");
                var form = oauth.oauthForm;
                var address = new Uri(form.WebView.Address);
                // Splits the query into name/value pairs at the first '=' only, leaving values
                // percent-encoded; a repeated name would make ToDictionary throw.
                var query = address.Query.TrimStart('?').Split('&').ToDictionary(p => p.Split('=')[0], p => p.Substring(p.IndexOf('=') + 1));
                Assert.True(form.Visible, service);
                Assert.Equal(Ui.Get<string>(form, "client_id"), query["client_id"]);
                // Both sides are decoded so the comparison does not depend on how each side
                // encoded the redirect.
                Assert.Equal(HttpUtility.UrlDecode(query["redirect_uri"]), HttpUtility.UrlDecode(Ui.Get<string>(form, "redirect_uri")));
                Assert.Equal(form.Text, Ui.Get<string>(form, "title"));
                // Closed before the next service, so each pass reads the window that service just
                // opened.
                Ui.On(form, form.Close);
            }
        });

        // Leads a sign-in window to the redirect, with a token address on this machine.
        static string Redirect(string query, out string request)
        {
            var app = StartTests.StartSytaVex();
            var listener = new HttpListener();
            // Port is drawn from 20000 to 59999, since the upper bound is exclusive; if the port
            // is already in use, Start throws.
            int port = new Random().Next(20000, 60000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string seen = null;
            var server = new Thread(() =>
            {
                HttpListenerContext context;
                // GetContext blocks until a request arrives; closing the listener makes it throw,
                // which ends the thread with seen still null.
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; } // no exchange after an error
                // Records path and query, a space, then the body, e.g. "/token?resource=r%2F
                // grant_type=authorization_code&...".
                seen = context.Request.Url.PathAndQuery + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
                var answer = System.Text.Encoding.UTF8.GetBytes("{\"access_token\":\"T1\"}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }) { IsBackground = true };
            server.Start();

            // The token address carries an encoded query value so the exchange test can check it
            // reaches the listener unchanged.
            var form = new OAuthForm(Ui.Get<WebView>(app, "web_view"), "Box.com", "https://auth.example/authorize?client_id=id",
                "http://127.0.0.1:" + port + "/token?resource=r%2F", "id", "", "https%3A%2F%2Fwww.mountapp.example%2Foauth");
            form.Show();
            Ui.On(form, () => form.WebView.Load("https://www.mountapp.example/oauth?" + query));
            Ui.WaitFor(() => !form.Visible, "the window to close");
            // Waits up to ten seconds only for a code redirect; for an error no request is
            // expected, and closing the listener then releases the blocked thread.
            server.Join(query.StartsWith("code=") ? 10000 : 0);
            listener.Close();
            request = seen;
            return Ui.Page.ToString();
        }

        [Fact]
        public void S16_the_code_is_exchanged_at_the_token_address_and_handed_to_the_page() => Child.Run(() =>
        {
            string request;
            string page = Redirect("code=4%2FAB&state=x", out request);
            // The body carries the code still encoded, the client id, an empty secret and the
            // encoded redirect.
            Assert.Equal("/token?resource=r%2F grant_type=authorization_code&code=4%2FAB&client_id=id&client_secret=&redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth", request);
            Assert.Contains("App.OAuthComplete(\"Box.com\", {\"access_token\":\"T1\"});", page);
        });

        [Fact]
        public void S16_an_error_redirect_is_handed_to_the_page() => Child.Run(() =>
        {
            string request;
            string page = Redirect("error=access_denied", out request);
            // A null request proves no token exchange happened for an error redirect.
            Assert.Null(request);
            Assert.Contains("App.OAuthComplete(\"Box.com\", {\"error\":\"access_denied\"});", page);
        });

        [Fact]
        public void S16_modifyUIHeight_keeps_the_bottom_edge_on_the_UI_thread() => Child.Run(() =>
        {
            var app = StartTests.StartSytaVex();
            var oauth = Ui.Js<OAuth2>("oauth");
            Ui.On(app, () =>
            {
                // Bottom is captured first; keeping it equal after the height becomes 800 means
                // the top moved by the height difference.
                int bottom = app.Bottom;
                oauth.modifyUIHeight(800);
                Assert.Equal(800, app.Height);
                Assert.Equal(bottom, app.Bottom);
            });
        });
    }
}
