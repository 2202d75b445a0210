/*
 * Carries one video's request settings (page address, credentials, proxy, cookies) and the
 * resolved title, duration, thumbnail and variants. The nested objects start non-null, so callers
 * can set their properties directly.
 */
using System.Collections.Generic;

namespace CommonLib
{
    public class MediaInfo
    {
        public string PageUrl { get; set; }
        public string Title { get; set; }
        public int Duration { get; set; }
        public string ThumbUrl { get; set; }
        public List<QualityInfo> QualityInfos { get; set; } = new List<QualityInfo>();
        public LoginInfo Login { get; set; } = new LoginInfo();
        public ProxyInfo Proxy { get; set; } = new ProxyInfo();
        public CookieInfo Cookie { get; set; } = new CookieInfo();
    }
}
