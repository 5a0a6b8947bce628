/*
 * A WebClient that shares one CookieContainer across all its requests. Each outgoing
 * HttpWebRequest gets that container and the optional ContentType, and each response's cookies and
 * final URI are captured. Cookies set by one response, such as a login, are then sent on later
 * calls from the same instance.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace RalreRa.Server.Web
{
    [DesignerCategory("Code")]
    public class CookieAwareWebClient : WebClient
    {
        public string ContentType { get; set; }

        public CookieAwareWebClient()
        {
            CookieContainer = new CookieContainer();
        }
        public CookieContainer CookieContainer { get; private set; }
        public Uri ResponseUri { get; private set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // Only HTTP requests take a cookie container and content type; requests for other
            // schemes pass through unchanged.
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).CookieContainer = this.CookieContainer;
                if (!string.IsNullOrEmpty(this.ContentType))
                {
                    (request as HttpWebRequest).ContentType = this.ContentType;
                }
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            var response = base.GetWebResponse(request, result);
            // After any redirects this is the address the response actually came from, not the one
            // requested.
            ResponseUri = response.ResponseUri;
            ReadCookies(response);
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var response = base.GetWebResponse(request);
            ResponseUri = response.ResponseUri;
            ReadCookies(response);
            return response;
        }

        private void ReadCookies(WebResponse r)
        {
            var response = r as HttpWebResponse;
            if (response != null)
            {
                CookieCollection cookies = response.Cookies;
                // Copies the response's cookies into the shared container so the next request
                // built in GetWebRequest sends them.
                CookieContainer.Add(cookies);
            }
        }
    }   
}
