<%@ WebHandler Language="C#" Class="Probe" %>
// Test page: signs a user in or out through AuthenticationManager (do=stale: with a ticket that
// expired an hour ago) and reports, separated by |,
// the identity and UI culture the request runs as, the identity through a WebSync context, the
// request's content type and, for do=listener, the identity an HttpListener request gets from
// the same cookie.
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Security;
using FM.WebSync.Server;
using AuthenticationManager = RalreRa.Server.Managers.AuthenticationManager;
using UserManager = RalreRa.Server.Managers.UserManager;

public class Probe : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var action = context.Request.QueryString["do"];
        var culture = Thread.CurrentThread.CurrentUICulture.Name;
        if (action == "login") AuthenticationManager.SetAuthTicket(UserManager.GetUser(int.Parse(context.Request.QueryString["user"])), context);
        if (action == "stale") context.Response.SetCookie(new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(new FormsAuthenticationTicket(1, "stale", System.DateTime.UtcNow.AddHours(-2), System.DateTime.UtcNow.AddHours(-1), true, Newtonsoft.Json.JsonConvert.SerializeObject(AuthenticationManager.GetMWIdentity(UserManager.GetUser(int.Parse(context.Request.QueryString["user"])), true))))));
        if (action == "logout") AuthenticationManager.RemoveAuthTicket(new HttpContextWrapper(context));
        if (action == "type") context.Items["hack-content-type"] = "application/x-probe";
        var identity = AuthenticationManager.GetCurrentIdentity(context);
        var websync = AuthenticationManager.GetCurrentIdentity(new WebSyncContext { OriginalContext = new HttpContextWrapper(context) });
        context.Response.Write(string.Join("|", identity.UserID, identity.Name, identity.IsAuthenticated, culture, websync.UserID, context.Request.ContentType, action == "listener" ? Listener(context) : ""));
    }

    private static string Listener(HttpContext context)
    {
        var cookie = context.Request.Cookies[FormsAuthentication.FormsCookieName];
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:8095/");
            listener.Start();
            var pending = listener.BeginGetContext(null, null);
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8095/");
            if (cookie != null) request.Headers["Cookie"] = cookie.Name + "=" + cookie.Value;
            var responding = request.BeginGetResponse(null, null);
            var listened = listener.EndGetContext(pending);
            var sent = listened.Request.Cookies[FormsAuthentication.FormsCookieName];
            var principal = AuthenticationManager.ProcessAuthenticationCookie(sent == null ? null : new HttpCookie(sent.Name, sent.Value), listened);
            listened.Response.Close();
            request.EndGetResponse(responding).Close();
            return ((RalreRa.Core.Web.MWIdentity)principal.Identity).UserID.ToString();
        }
    }
}
