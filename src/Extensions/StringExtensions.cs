using System.Text.RegularExpressions;

namespace RalreRa.Server.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Turns each HTML line break (br, br/ or br /) into a newline.
        /// </summary>
        public static string BrToNewlines(this string text)
        {
            return text == null ? null : Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        }
    }
}
