using FM.WebSync.Server;
using RalreRa.Core.i18n;
using RalreRa.Core.Models;
using RalreRa.Core.Web;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;

namespace RalreRa.Server.Managers
{
    /// <summary>
    /// Keeps the signed-in MWIdentity in three places that must agree: the forms cookie,
    /// HttpContext.User and Thread.CurrentPrincipal.
    /// </summary>
    public class AuthenticationManager
    {
        public static MWIdentity GetMWIdentity(User user, bool authenticated)
        {

            // Id 0 is what the guest identities built in this class carry, so a real user with Id
            // 0 could not be told apart from a guest.
            if(user.Id == 0)
            {
                throw new Exception(i18n.TranslatedString("ralrera_exception_invalid_username"));
            }

            // This object is serialized as JSON into the ticket's UserData. Every property set
            // here comes back on later requests and adds to the cookie's size.
            MWIdentity id = new MWIdentity()
            {
                UserID = user.Id,
                IsAdmin = user.IsAdmin,
                CompanyID = user.CompanyId,
                Name = user.Username,
                DisplayName = user.DisplayName,
                IsAuthenticated = authenticated,
                CultureName = user.Language,

            };

            return id;
        }

        /// <summary>
        /// Stores the user principal on either the HttpContext - used for Web requests - logging in or Thread.CurrentPrincipal - non-web requests
        /// </summary>
        /// <param name="userPrincipal">valid user principal</param>
        /// <param name="context">http context - can be null </param>
        public static void StoreUserPrincipal(GenericPrincipal userPrincipal, HttpContext context)
        {

            StoreUserPrincipal(userPrincipal, context == null ? null : new HttpContextWrapper(context));
        }

        /// <summary>
        /// Stores the user principal on either the HttpContext - used for Web requests - logging in or Thread.CurrentPrincipal - non-web requests
        /// </summary>
        /// <param name="userPrincipal">valid user principal</param>
        /// <param name="context">http context - can be null </param>
        public static void StoreUserPrincipal(GenericPrincipal userPrincipal, HttpContextBase context)
        {

            // An unauthenticated principal is never written to the context, so the context keeps
            // whatever user it held. The thread principal is replaced in every case.
            if (userPrincipal.Identity.IsAuthenticated)
            {
                if (context != null)
                {
                    context.User = userPrincipal;
                }
            }

            Thread.CurrentPrincipal = userPrincipal;
        }

        /// <summary>
        /// For HttpListener requests only the thread principal is set.
        /// </summary>
        public static void StoreUserPrincipal(GenericPrincipal userPrincipal, System.Net.HttpListenerContext context)
        {
            Thread.CurrentPrincipal = userPrincipal;
        }

        /// <summary>
        /// Retrieves the current authenticated identity from the current request context
        /// </summary>
        /// <returns>Valid user identity or Guest</returns>
        public static MWIdentity GetCurrentIdentity(WebSyncContext context) 
        {
            // WebSync calls are resolved through the HTTP context they came from. Without one, a
            // guest with ids 0 is returned and nothing is stored.
            if (context != null && context.OriginalContext is HttpContextBase)
            {
                return GetCurrentIdentity(context.OriginalContext as HttpContextBase);
            }
            else
            {
                return new MWIdentity()
                {
                    UserID = 0,
                    CompanyID = 0,
                    IsAuthenticated = false
                };
            }
        }

        public static MWIdentity GetCurrentIdentity(HttpContext httpContext)
        {

            return GetCurrentIdentity(httpContext == null ? null : new HttpContextWrapper(httpContext));
        }

        public static MWIdentity GetCurrentIdentity(HttpContextBase httpContextBase)
        {

            IIdentity identity = null;
            //It's a web page
            if (httpContextBase != null)
            {
                // Ensures User is not null before Identity is read below. This placeholder is an
                // MWIdentity, so the cookie fallback further down does not run for this call.
                if (httpContextBase.User == null)
                {
                    httpContextBase.User = new GenericPrincipal(new MWIdentity()
                    {
                        UserID = 0,
                        IsAuthenticated = false
                    }, new string[] { });
                }

                identity = httpContextBase.User.Identity;
            }
                //It's a service 
            else
            {
                identity = Thread.CurrentPrincipal.Identity;
            }

            // Any identity of another type is replaced, first from the forms cookie and otherwise
            // by a guest. The result is cached on the thread and the context, so later calls in
            // the same request skip this branch.
            if (!(identity is MWIdentity))
            {

                if (httpContextBase != null)
                {
                    identity = GetIdentityFromCookie(httpContextBase.Request.Cookies[FormsAuthentication.FormsCookieName]);
                }

                if (!(identity is MWIdentity))
                {
                    identity = new MWIdentity()
                    {
                        UserID = 0,
                        CompanyID = 0,
                        IsAuthenticated = false
                    };
                }

                GenericPrincipal principal = new GenericPrincipal(identity, new string[] { });
                Thread.CurrentPrincipal = principal;
                if (httpContextBase != null)
                {
                    httpContextBase.User = principal;
                }
            }

            // Never null, since the branch above always leaves an MWIdentity.
            return identity as MWIdentity;
        }

        /// <summary>
        /// Removes the current authentication ticket
        /// </summary>
        public static void RemoveAuthTicket(HttpContextBase context)
        {

            // An empty value with an expiry in the past makes the browser delete the cookie. The
            // domain has to match the one used at login, or a different cookie is targeted.
            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, "");
            cookie.Domain = FormsAuthentication.CookieDomain;
            cookie.Expires = DateTime.UtcNow.AddMinutes(-1);

            context.Response.Cookies.Add(cookie);

            // The incoming cookie was already processed for this request, so the current principal
            // is reset to a guest here.
            ProcessAuthenticationCookie(null, context);
        }

        /// <summary>
        /// Sets a new authentication ticket, used as part of login 
        /// </summary>
        /// <param name="user">Authenticated user</param>
        /// <param name="context">Valid HttpContext</param>
        public static void SetAuthTicket(User user, HttpContextBase context)
        {
            MWIdentity identity = GetMWIdentity(user, true);
            // Version 1, persistent, expiring after the configured forms timeout. The whole
            // identity travels in UserData, so it can be rebuilt without a database lookup.
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, user.Username, DateTime.UtcNow,
                                                                             DateTime.UtcNow.AddMinutes(FormsAuthentication.Timeout.TotalMinutes), true, JsonConvert.SerializeObject(identity));

            string encryptedTicket = FormsAuthentication.Encrypt(ticket);

            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket);
            // Without a configured domain, the cookie is left to default to the request host.
            if (!string.IsNullOrEmpty(FormsAuthentication.CookieDomain))
            {
                cookie.Domain = FormsAuthentication.CookieDomain;
            }

            // add it to the cookie container too - to get requests working right away
            context.Response.SetCookie(cookie);

            // Makes the new identity current for the rest of this request, because the browser
            // only sends the cookie back on the next one.
            ProcessAuthenticationCookie(cookie, context);

        }

        public static void SetAuthTicket(User user, HttpContext context)
        {

            SetAuthTicket(user, new HttpContextWrapper(context));
        }


        /// <summary>
        /// Gets the identity from the cookie
        /// </summary>
        /// <param name="authCookie">valid http auth cookie</param>
        /// <returns>identity</returns>
        public static MWIdentity GetIdentityFromCookie(HttpCookie authCookie)
        {

            FormsAuthenticationTicket ticket = null;

            try
            {
                // A missing or unreadable cookie leaves the ticket null instead of throwing.
                // Callers treat null as a guest.
                if (authCookie != null)
                {
                    ticket = FormsAuthentication.Decrypt(authCookie.Value);
                }
            }
            catch { }

            //There is a ticket that has not expired - attempt to turn it back into an identity.
            // SetAuthTicket writes UTC times: .NET reads them back as local time, Mono as written.
            if (ticket != null && (ticket.Expiration.Kind == DateTimeKind.Local ? ticket.Expiration.ToUniversalTime() : ticket.Expiration) > DateTime.UtcNow)
            {
                try
                {
                    // Malformed JSON, or JSON that yields null, ends in the catch below and
                    // returns null.
                    MWIdentity identity = JsonConvert.DeserializeObject<MWIdentity>(ticket.UserData);
                    // Any unexpired ticket that decrypts counts as authenticated, whatever flag was
                    // stored.
                    identity.IsAuthenticated = true;

                    return identity;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Always leaves a principal on the thread. A missing or unreadable cookie gives the
        /// "Unauthenticated" guest.
        /// </summary>
        public static void ProcessAuthenticationCookie(HttpCookie authCookie, HttpContextBase context)
        {
            MWIdentity identity = null;


            if (authCookie != null)
            {
                identity = GetIdentityFromCookie(authCookie);
            }


            if (identity != null)
            {
                GenericPrincipal userPrincipal = new GenericPrincipal(identity, new string[] { });

                StoreUserPrincipal(userPrincipal, context);

            }
            else
            {
                // This guest only reaches the thread and not the context, because
                // StoreUserPrincipal skips unauthenticated principals for the context.
                GenericPrincipal userPrincipal = new GenericPrincipal(new MWIdentity()
                {
                    Name = "Unauthenticated",
                    IsAuthenticated = false

                }, new string[] { });

                StoreUserPrincipal(userPrincipal, context);
            }
        }

        public static void ProcessAuthenticationCookie(HttpCookie authCookie, HttpContext context)
        {

            ProcessAuthenticationCookie(authCookie, context == null ? null : new HttpContextWrapper(context));
        }

        /// <summary>
        /// Creates user principal
        /// </summary>
        /// <param name="authCookie">cookie containing the auth ticket</param>
        /// <param name="context">Valid Http Context</param>
        /// <returns></returns>
        public static GenericPrincipal ProcessAuthenticationCookie(HttpCookie authCookie, System.Net.HttpListenerContext context)
        {

            MWIdentity identity = null;

            if (authCookie != null)
            {
                identity = GetIdentityFromCookie(authCookie);
            }


            if (identity != null)
            {
                GenericPrincipal userPrincipal = new GenericPrincipal(identity, new string[] { });

                StoreUserPrincipal(userPrincipal, context);
                return userPrincipal;
            }
            else
            {
                GenericPrincipal userPrincipal = new GenericPrincipal(new MWIdentity()
                {
                    Name = "Unauthenticated",
                    IsAuthenticated = false
                    
                }, new string[] { });

                StoreUserPrincipal(userPrincipal, context);
                return userPrincipal;
            }
        }
    }
}
