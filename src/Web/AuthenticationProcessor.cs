/*
 * An ASP.NET HTTP module hooked into three request events. On authentication it turns the forms
 * cookie into the request principal through AuthenticationManager. After authentication it sets
 * the thread's UI culture from that user's settings. At request end it writes a Content-Type
 * header that other code left in the request's Items.
 */
using System;
using System.Web;
using System.Web.Security;
using RalreRa.Server.Managers;

namespace RalreRa.Server.Web
{
    public class AuthenticationProcessor : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication app)
        {

            app.AuthenticateRequest += app_AuthenticateRequest;
            app.EndRequest += app_EndRequest;
            app.PostAuthenticateRequest += app_setLanguage;
        }

        private void app_EndRequest(object sender, EventArgs e)
        {

            HttpApplication app = (HttpApplication)sender;
            if (app.Context.Items["hack-content-type"] != null)
            {
                app.Context.Response.AddHeader("Content-Type", app.Context.Items["hack-content-type"].ToString());
            }
        }

        void app_AuthenticateRequest(object sender, EventArgs e)
        {
            HttpApplication app = (HttpApplication)sender;

            HttpCookie authCookie = app.Context.Request.Cookies[FormsAuthentication.FormsCookieName];

            AuthenticationManager.ProcessAuthenticationCookie(authCookie, app.Context);
        }

        private void app_setLanguage(object sender, EventArgs e)
        {
            // PostAuthenticateRequest fires after AuthenticateRequest, so the principal built from
            // the cookie is already on the context when the culture is looked up.
            System.Threading.Thread.CurrentThread.CurrentUICulture = UserManager.GetUserCulture(AuthenticationManager.GetCurrentIdentity(HttpContext.Current).UserID).CultureInfo;
        }
    }
}
