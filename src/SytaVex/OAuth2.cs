/*
 * Starts OAuth2 authorization-code sign-in for several cloud storage providers and adjusts the
 * window that hosts the app's WebView. Each start method fixes a provider's authorize and token
 * endpoints, client id, secret and redirect value, and appends a query string to the authorize
 * endpoint. It then hands these, with the parent WebView, to a new OAuthForm and shows that form.
 * The class keeps no per-provider state; oauthForm holds only the form from the most recent start
 * call. modifyUIHeight and preventUIClose act on the form that contains the same WebView.
 */
using System;
using System.Windows.Forms;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Stronglib;
namespace SytaVex
{
    class OAuth2
    {
        /// <summary>
        /// Replaced by every start method, so after two calls only the second form is reachable
        /// through this field.
        /// </summary>
        public OAuthForm oauthForm;
        /// <summary>
        /// Passed to each OAuthForm, and used to find the hosting window for the resize and
        /// close-flag methods.
        /// </summary>
        private WebView parentWebView;
        

        public OAuth2 (WebView webView){
            parentWebView = webView;
        }
        
        /// <summary>
        /// Requests the Drive scope plus email and profile. access_type=offline asks Google to
        /// issue a refresh token, and approval_prompt=force shows the consent screen again on each
        /// sign-in.
        /// </summary>
        public void startGDriveAuth(){
            String auth_uri = "https://accounts.google.com/o/oauth2/auth";
            String token_uri = "https://accounts.google.com/o/oauth2/token";
            String client_id = "GOOGLE_CLIENT_ID";
            String client_secret = "GOOGLE_CLIENT_SECRET";
            String redirect_uri = "http%3A%2F%2Flocalhost";

            //Builds static part of request uri
            auth_uri += "?redirect_uri=http%3A%2F%2Flocalhost&";
            // The redirect in the query string is a literal copy of redirect_uri above, so
            // changing one requires changing the other. Scopes are joined with '+'.
            auth_uri += "approval_prompt=force&access_type=offline&response_type=code&client_id=GOOGLE_CLIENT_ID&scope=https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fdrive+https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fuserinfo.email+https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fuserinfo.profile";


            oauthForm = new OAuthForm(parentWebView, "Google", auth_uri, token_uri, client_id, client_secret, redirect_uri);
            
            oauthForm.Show();
        }

        /// <summary>
        /// Same flow as startGDriveAuth; only the scope differs, requesting full control of Cloud
        /// Storage instead of Drive.
        /// </summary>
        public void startGCloudAuth()
        {
            String auth_uri = "https://accounts.google.com/o/oauth2/auth";
            String token_uri = "https://accounts.google.com/o/oauth2/token";
            String client_id = "GOOGLE_CLIENT_ID";
            String client_secret = "GOOGLE_CLIENT_SECRET";
            String redirect_uri = "http%3A%2F%2Flocalhost";

            //Builds static part of request uri
            auth_uri += "?redirect_uri=http%3A%2F%2Flocalhost&";
            auth_uri += "approval_prompt=force&access_type=offline&response_type=code&client_id=GOOGLE_CLIENT_ID&scope=https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fdevstorage.full_control+https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fuserinfo.email+https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fuserinfo.profile";


            oauthForm = new OAuthForm(parentWebView, "Google", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }

        /// <summary>
        /// The query asks for response_type=code with no scope parameter.
        /// </summary>
        public void startBoxAuth()
        {
            String auth_uri = "https://www.box.com/api/oauth2/authorize";
            String token_uri = "https://www.box.com/api/oauth2/token";
            String client_id = "BOX_CLIENT_ID";
            String client_secret = "BOX_CLIENT_SECRET";
            String redirect_uri = "https%3A%2F%2Fwww.mountapp.example%2Foauth";

            //Builds static part of request uri
            auth_uri += "?redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth&";
            auth_uri += "response_type=code&client_id=BOX_CLIENT_ID";

            oauthForm = new OAuthForm(parentWebView, "Box.com", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }
        public void startDropboxAuth()
        {
            String auth_uri = "https://www.dropbox.com/oauth2/authorize";
            String token_uri = "https://api.dropbox.com/oauth2/token";
            String client_id = "DROPBOX_CLIENT_ID";
            String client_secret = "DROPBOX_CLIENT_SECRET";
            // Unlike the other providers, the query below appends this variable instead of
            // repeating the encoded redirect literally, so it stays in step with what OAuthForm
            // receives.
            String redirect_uri = "https%3A%2F%2Fwww.mountapp.example%2Foauth";

            //Builds static part of request uri
            auth_uri += "?response_type=code&client_id=DROPBOX_CLIENT_ID&redirect_uri=" + redirect_uri;

            oauthForm = new OAuthForm(parentWebView, "Dropbox.com", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }
        public void startCloudDriveAuth()
        {
            String auth_uri = "https://www.amazon.com/ap/oa";
            String token_uri = "https://api.amazon.com/auth/o2/token";
            String client_id = "AMAZON_CLIENT_ID";
            String client_secret = "AMAZON_CLIENT_SECRET";
            String redirect_uri = "https%3A%2F%2Fwww.mountapp.example%2Foauth";

            //Builds static part of request uri
            auth_uri += "?redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth&";
            // Scopes here are separated by an encoded space (%20), not '+'.
            auth_uri += "response_type=code&client_id=AMAZON_CLIENT_ID&scope=clouddrive%3Aread%20clouddrive%3Awrite";

            oauthForm = new OAuthForm(parentWebView, "Amazon CloudDrive", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }

        /// <summary>
        /// wl.offline_access in the scope below is the part that asks for long-lived access. The
        /// scopes are joined with %20.
        /// </summary>
        public void startOneDriveAuth()
        {
            String auth_uri = "https://login.live.com/oauth20_authorize.srf";
            String token_uri = "https://login.live.com/oauth20_token.srf";
            String client_id = "ONEDRIVE_CLIENT_ID";
            String client_secret = "ONEDRIVE_CLIENT_SECRET";
            String redirect_uri = "https%3A%2F%2Fwww.mountapp.example%2Foauth";

            //Builds static part of request uri
            auth_uri += "?redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth&";
            auth_uri += "response_type=code&client_id=ONEDRIVE_CLIENT_ID&scope=wl.skydrive_update%20wl.offline_access";

            oauthForm = new OAuthForm(parentWebView, "Microsoft OneDrive", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }

        /// <summary>
        /// Both the authorize query and the token endpoint carry the same resource parameter, so
        /// the token request targets the same resource the user consented to.
        /// </summary>
        public void startOneDriveBusinessAuth()
        {
            String auth_uri = "https://login.windows.net/common/oauth2/authorize";
            String token_uri = "https://login.windows.net/common/oauth2/token?resource=https%3A%2F%2Fapi.office.com%2Fdiscovery%2F";
            String client_id = "ONEDRIVE_BUSINESS_CLIENT_ID";
            String client_secret = "";
            // Here the redirect value given to OAuthForm is unencoded, while the query string
            // below embeds the encoded form.
            String redirect_uri = "https://www.mountapp.example/oauth";

            //Builds static part of request uri
            auth_uri += "?resource=https%3A%2F%2Fapi.office.com%2Fdiscovery%2F&redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth&";
            auth_uri += "response_type=code&client_id=ONEDRIVE_BUSINESS_CLIENT_ID";

            oauthForm = new OAuthForm(parentWebView, "OneDrive for Business", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }

        /// <summary>
        /// Identical to startOneDriveBusinessAuth apart from the client id and the display name
        /// passed to OAuthForm.
        /// </summary>
        public void startSharepointAuth()
        {
            String auth_uri = "https://login.windows.net/common/oauth2/authorize";
            String token_uri = "https://login.windows.net/common/oauth2/token?resource=https%3A%2F%2Fapi.office.com%2Fdiscovery%2F";
            String client_id = "SHAREPOINT_CLIENT_ID";
            String client_secret = "";
            String redirect_uri = "https://www.mountapp.example/oauth";

            //Builds static part of request uri
            auth_uri += "?resource=https%3A%2F%2Fapi.office.com%2Fdiscovery%2F&redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth&";
            auth_uri += "response_type=code&client_id=SHAREPOINT_CLIENT_ID";

            oauthForm = new OAuthForm(parentWebView, "Sharepoint", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();
        }
      
        /// <summary>
        /// The redirect here ends with an encoded trailing slash, and that slash appears in both
        /// the variable and the query literal.
        /// </summary>
        public void startHubicAuth()
        {
            String auth_uri = "https://api.hubic.com/oauth/auth/";

            String token_uri = "https://api.hubic.com/oauth/token/";

            String client_id = "HUBIC_CLIENT_ID";

            String client_secret = "HUBIC_CLIENT_SECRET";

            String redirect_uri = "https%3A%2F%2Fwww.mountapp.example%2Foauth%2F";

            auth_uri += "?redirect_uri=https%3A%2F%2Fwww.mountapp.example%2Foauth%2F&";

            // Scopes are comma-separated, each carrying an access suffix after the dot.
            auth_uri += "response_type=code&client_id=HUBIC_CLIENT_ID&scope=usage.r,account.r,getAllLinks.r,credentials.r,activate.w,links.drw";

            oauthForm = new OAuthForm(parentWebView, "hubiC", auth_uri, token_uri, client_id, client_secret, redirect_uri);

            oauthForm.Show();

        }

        /// <summary>
        /// Keeps the window's bottom edge fixed while resizing. Top is moved first because it uses
        /// the old Height: with Top 100, Height 500 and a new height of 300, Top becomes 300 and
        /// the bottom stays at 600. The change is marshalled onto the UI thread when called from
        /// another thread.
        /// </summary>
        public void modifyUIHeight(int height)
        {
            // The cast throws if the view is hosted on a form that is not SytaVex.
            SytaVex form = (SytaVex)parentWebView.FindForm();
            // Both assignments run together inside one delegate, so the Top change always uses the
            // old Height.
            MethodInvoker resize = delegate {
                    form.Top = form.Top + form.Height - height;
                    form.Height = height;
                };
            // Invoke blocks the caller until the UI thread has applied both assignments.
            if (form.InvokeRequired)
                form.Invoke(resize);
            else
                resize();
        }

        /// <summary>
        /// Only writes a flag on the hosting form; whatever the form does with activeSubview is
        /// decided there.
        /// </summary>
        public void preventUIClose(Boolean preventClose)
        {
            SytaVex form = (SytaVex)parentWebView.FindForm();
            form.activeSubview = preventClose;
        
        }
    }

      
}
