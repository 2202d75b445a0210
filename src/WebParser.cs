using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

using WebProcessor;

namespace CommonLib
{
    public class WebParser
    {
        public static void isExpressionExist(string source, string pattern, out bool result)
        {
            result = Regex.IsMatch(source, pattern);
        }

        /// <summary>
        /// Gives the text between begin and end, or to the end of source when end is null. Returns
        /// false, with a null element, when begin or end is not found.
        /// </summary>
        public static bool getHtmlElement(string source, string begin, string end, out string element)
        {
            element = null;
            int start = source.IndexOf(begin);
            if (start < 0)
                return false;
            start += begin.Length;

            int stop = end == null ? source.Length : source.IndexOf(end, start);
            if (stop < 0)
                return false;

            element = source.Substring(start, stop - start);
            return true;
        }

        public static bool parseXmlValues(string url, List<string> keys, out Hashtable values)
        {
            return parseXML(url, "xml", keys, out values);
        }

        /// <summary>
        /// Reads the page at url and each key's value from &lt;key&gt;value&lt;/key&gt;, or, for the
        /// type "json", from "key": "value" or a bare number. Returns false when the page can't be
        /// read or a key is missing.
        /// </summary>
        public static bool parseXML(string url, string type, List<string> keys, out Hashtable values)
        {
            values = new Hashtable();
            string source = null;
            CookieContainer cookies = null;
            if (!DownloadProcessor.requestSource(url, null, null, null, null, ref cookies, out source))
                return false;

            foreach (string key in keys)
            {
                string name = Regex.Escape(key);
                string pattern = type == "json" ? "\"" + name + "\"\\s*:\\s*(?:\"(?<v>[^\"]*)\"|(?<v>\\d+))" : "<" + name + ">(?<v>.*?)</" + name + ">";
                Match match = Regex.Match(source, pattern, RegexOptions.Singleline);
                if (!match.Success)
                    return false;
                values[key] = match.Groups["v"].Value;
            }
            return true;
        }
    }
}
