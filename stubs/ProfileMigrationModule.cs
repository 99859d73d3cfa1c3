// Stand-in for the MigrateAnonymous event of ASP.NET's ProfileModule: Mono's module raises it only
// when the anonymous cookie carries an Expires date, which a browser never sends. Registered in
// web.config under the name "Profile", so Global's Profile_MigrateAnonymous is wired to this event;
// Mono's ProfileModule stays registered under another name to save profiles at the end of requests.
using System;
using System.Text;
using System.Web;
using System.Web.Profile;

namespace ims.stubs
{
    public class ProfileMigrationModule : IHttpModule
    {
        private const string AnonymousCookie = ".ASPXANONYMOUS";

        public event ProfileMigrateEventHandler MigrateAnonymous;

        public void Init(HttpApplication app)
        {
            app.PostAuthenticateRequest += OnPostAuthenticateRequest;
        }

        /// <summary>
        /// An authenticated request that still carries the visitor's anonymous ID migrates it once.
        /// </summary>
        private void OnPostAuthenticateRequest(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            HttpCookie cookie = context.Request.Cookies[AnonymousCookie];
            if (!context.Request.IsAuthenticated || cookie == null || string.IsNullOrEmpty(cookie.Value) || MigrateAnonymous == null)
                return;
            string anonymousId;
            try
            {
                anonymousId = Encoding.Unicode.GetString(Convert.FromBase64String(cookie.Value));
            }
            catch (FormatException)
            {
                return;
            }
            MigrateAnonymous(this, new ProfileMigrateEventArgs(context, anonymousId));
            HttpCookie expired = new HttpCookie(AnonymousCookie, "");
            expired.Expires = DateTime.Now.AddYears(-1);
            context.Response.Cookies.Set(expired);
        }

        public void Dispose()
        {
        }
    }
}
