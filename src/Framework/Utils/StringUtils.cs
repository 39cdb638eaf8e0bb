using System;
using System.Text.RegularExpressions;

namespace PHP.ControlFlow.Framework.Utils
{
    public static class StringUtils
    {
        public static bool EqualsOrdinalIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a pattern with the wildcards ? (any one character) and * (any run of characters)
        /// into a regular expression that matches the whole string; every other character stands
        /// for itself.
        /// </summary>
        public static string WildcardToRegex(this string wildcard)
        {
            return "^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }
    }
}
