/*
 * Performs the HTTP requests: a GET that returns a page's text and a HEAD that returns a
 * resource's length. Both are built by one private helper that applies the proxy settings and the
 * cookie container. Both public methods catch every exception and report it as a false result
 * rather than throwing, so callers must check the bool.
 */
using System.IO;
using System.Net;

namespace WebProcessor
{
    public class DownloadProcessor
    {
        /// <summary>
        /// Reads the page at url into source. The container is made when cookies is null and is
        /// handed back. Returns false when the page can't be read.
        /// </summary>
        public static bool requestSource(string url, string proxyUrl, string proxyLogin, string proxyPassword, string referer, ref CookieContainer cookies, out string source)
        {
            source = null;
            // The new container reaches the caller through ref, so cookies that this response sets
            // can be sent again on the caller's later requests.
            if (cookies == null)
                cookies = new CookieContainer();

            try
            {
                HttpWebRequest req = createRequest(url, proxyUrl, proxyLogin, proxyPassword, cookies);
                if (referer != null)
                    req.Referer = referer;

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    source = reader.ReadToEnd();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the Content-Length of a HEAD request for url. Returns false when there is none or
        /// the request fails.
        /// </summary>
        public static bool getMediaSize(string url, string proxyUrl, string proxyLogin, string proxyPassword, CookieContainer cookies, out int size)
        {
            size = 0;
            try
            {
                HttpWebRequest req = createRequest(url, proxyUrl, proxyLogin, proxyPassword, cookies);
                req.Method = "HEAD";

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    // HttpWebResponse gives -1 here when the reply has no Content-Length header,
                    // so size stays 0 and the result is false.
                    if (response.ContentLength < 0)
                        return false;
                    size = (int)response.ContentLength;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static HttpWebRequest createRequest(string url, string proxyUrl, string proxyLogin, string proxyPassword, CookieContainer cookies)
        {
            // An exception here, such as one from a malformed url, lands in the caller's catch
            // block and becomes a false result.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            if (!string.IsNullOrEmpty(proxyUrl)) {
                req.Proxy = new WebProxy(proxyUrl);
                // Credentials are set only when both login and password are non-empty; otherwise
                // the proxy is used without them.
                if (!string.IsNullOrEmpty(proxyLogin) && !string.IsNullOrEmpty(proxyPassword))
                    req.Proxy.Credentials = new NetworkCredential(proxyLogin, proxyPassword);
            } else {
                // A null Proxy skips any system default proxy, so the request goes straight to the
                // host.
                req.Proxy = null;
            }

            // With a null container, as getMediaSize may receive, the request neither sends nor
            // keeps cookies.
            req.CookieContainer = cookies;
            return req;
        }
    }
}
