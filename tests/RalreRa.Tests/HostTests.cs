/*
 * Runs the web application in a separate ASP.NET host and checks, through a probe page, which user
 * and language each request runs as, judged by the .LORVIREN cookie. The probe answers with fields
 * joined by "|"; a guest gets "0||False|en-US|0||0". Host is a class fixture, so xUnit builds it
 * once before the HostTests and disposes it after them. Its constructor copies the configuration
 * and probe page, links the binaries, starts the server and waits until the probe answers; Dispose
 * stops the processes from their pid files. IdentityIsTheUsers calls AuthenticationManager
 * directly, with no host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using RalreRa.Core.Models;
using AuthenticationManager = RalreRa.Server.Managers.AuthenticationManager;
using RalreRa.Server.Web;
using Xunit;

namespace RalreRa.Tests
{
    /// <summary>
    /// Serves src/Web.config and src/bin with the test page host/probe.ashx through
    /// scripts/start.sh, so the module and AuthenticationManager run inside an ASP.NET host.
    /// </summary>
    public class Host : IDisposable
    {
        public const string Url = "http://127.0.0.1:8090/probe.ashx";
        private const string App = "/tmp/lorviren/app";
        /// <summary>
        /// Five levels up from the test output folder is the repository root, which holds src,
        /// tests and scripts.
        /// </summary>
        private static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        public Host()
        {
            Directory.CreateDirectory(App);
            File.Copy(Path.Combine(Top, "src/Web.config"), Path.Combine(App, "Web.config"), true);
            File.Copy(Path.Combine(Top, "tests/RalreRa.Tests/host/probe.ashx"), Path.Combine(App, "probe.ashx"), true);
            // -sfn replaces an existing link, so a second run points at the current binaries.
            Run("ln", "-sfn " + Path.Combine(Top, "src/bin") + " " + App + "/bin");
            // The port passed here is the one in Url and in the pid folder that Dispose reads.
            Run("bash", Path.Combine(Top, "scripts/start.sh") + " " + App + " 8090");
            // Up to 60 tries, 500 ms apart, give the server about 30 seconds; if it never answers
            // the constructor still returns and the tests fail at their first request.
            for (var i = 0; i < 60; i++)
            {
                try
                {
                    new WebClient().DownloadString(Url);
                    return;
                }
                catch (WebException)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// The call blocks until the process exits, so start.sh has to return while the server
        /// keeps running.
        /// </summary>
        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            foreach (var pid in Directory.GetFiles("/tmp/lorviren/host-8090", "*.pid"))
            {
                Run("kill", File.ReadAllText(pid).Trim());
            }
        }
    }

    public class HostTests : IClassFixture<Host>
    {
        [Fact]
        public void RequestsRunAsTheCookiesUserInTheirLanguage()
        {
            var paula = TestDb.AddUser("Paula", 3, "pt-BR");
            var client = new CookieAwareWebClient();
            var user = paula.Id + "|" + paula.Username + "|True|";
            // The login response still shows en-US; from the next request on, the cookie makes the
            // request run in Paula's pt-BR.
            Assert.Equal(user + "en-US|" + paula.Id + "||", client.DownloadString(Host.Url + "?do=login&user=" + paula.Id));
            Assert.Equal(user + "pt-BR|" + paula.Id + "||" + paula.Id, client.DownloadString(Host.Url + "?do=listener"));
            client.DownloadString(Host.Url + "?do=logout");
            // Logout sends an empty .LORVIREN cookie whose expiry is already past.
            var expired = System.Text.RegularExpressions.Regex.Match(client.ResponseHeaders["Set-Cookie"], "^\\.LORVIREN=;.*expires=([^;]+)");
            Assert.True(DateTime.Parse(expired.Groups[1].Value).ToUniversalTime() < DateTime.UtcNow);
        }

        [Fact]
        public void NoGarbledOrExpiredCookieRunsAsGuest()
        {
            // No cookie, a cookie that can't be read, and one set by the stale action all give the
            // guest answer.
            Assert.Equal("0||False|en-US|0||0", new WebClient().DownloadString(Host.Url + "?do=listener"));
            var client = new CookieAwareWebClient();
            client.CookieContainer.Add(new Cookie(".LORVIREN", "garbled", "/", "127.0.0.1"));
            Assert.Equal("0||False|en-US|0||0", client.DownloadString(Host.Url + "?do=listener"));
            client = new CookieAwareWebClient();
            client.DownloadString(Host.Url + "?do=stale&user=" + TestDb.AddUser("Stale").Id);
            Assert.Equal("0||False|en-US|0||0", client.DownloadString(Host.Url + "?do=listener"));
        }

        [Fact]
        public void SendsTheContentTypesOfHandlerAndClient()
        {
            var client = new CookieAwareWebClient { ContentType = "text/plain" };
            // The probe echoes the client's content type, while the response carries the handler's
            // own type.
            Assert.Equal("0||False|en-US|0|text/plain|", client.UploadString(Host.Url + "?do=type", "x"));
            Assert.Equal("application/x-probe", client.ResponseHeaders["Content-Type"]);
        }

        [Fact]
        public void IdentityIsTheUsers()
        {
            // Every field of the identity is copied from the user, and the second argument appears
            // as IsAuthenticated.
            var identity = AuthenticationManager.GetMWIdentity(new User { Id = 5, Username = "ann@example.com", DisplayName = "Ann", CompanyId = 2, IsAdmin = true, Language = "pt-BR" }, true);
            Assert.Equal("5 2 True ann@example.com Ann pt-BR True", string.Join(" ", identity.UserID, identity.CompanyID, identity.IsAdmin, identity.Name, identity.DisplayName, identity.CultureName, identity.IsAuthenticated));
            // Without an HttpContext the principal is kept on the thread.
            AuthenticationManager.StoreUserPrincipal(new System.Security.Principal.GenericPrincipal(identity, new string[0]), (System.Web.HttpContext)null);
            Assert.Equal(5, AuthenticationManager.GetCurrentIdentity((System.Web.HttpContext)null).UserID);
            // A User with no fields set is refused with this message.
            Assert.Equal("The user is not valid.", Assert.Throws<Exception>(() => AuthenticationManager.GetMWIdentity(new User(), true)).Message);
        }
    }
}
