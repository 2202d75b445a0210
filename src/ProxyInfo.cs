/*
 * Proxy address and credentials, each null until it is set.
 */
namespace CommonLib
{
    public class ProxyInfo
    {
        public string ProxyUrl { get; set; }
        public string ProxyLogin { get; set; }
        public string ProxyPassword { get; set; }
    }
}
