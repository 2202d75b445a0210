/*
 * Wraps a CookieContainer for MediaInfo; Cookies stays null until something assigns it.
 */
using System.Net;

namespace CommonLib
{
    public class CookieInfo
    {
        public CookieContainer Cookies { get; set; }
    }
}
