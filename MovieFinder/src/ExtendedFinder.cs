using System.Text.RegularExpressions;
using System.Web;

namespace MovieFinder
{
    /// <summary>
    /// Helpers shared by the extended solutions.
    /// </summary>
    public static class ExtendedFinder
    {
        /// <summary>
        /// Gets group 1 of the first match of the pattern in content. With no match it gives null
        /// when allowNull is set, else an empty string.
        /// </summary>
        public static string GetRegExResult(string pattern, string content, bool allowNull)
        {
            Match match = new Regex(pattern).Match(content);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return allowNull ? null : string.Empty;
        }

        /// <summary>
        /// Makes a text read from a site's XML fit to show: HTML entities are decoded and the
        /// surrounding white space is trimmed. Null stays null.
        /// </summary>
        public static string CleanString(string text)
        {
            return text == null ? null : HttpUtility.HtmlDecode(text).Trim();
        }
    }
}
