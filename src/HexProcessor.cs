using System;
using System.Text.RegularExpressions;

namespace CommonLib
{
    public class HexProcessor
    {
        /// <summary>
        /// Turns each \uXXXX escape into its character, for example "Caf\u00e9" into "Café".
        /// </summary>
        public static void fromUTF8toString(string source, out string result)
        {
            result = Regex.Replace(source, "\\\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }
}
