using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalreRa.Tests
{
    /// <summary>
    /// Reads the e-mails that the pickup folder of the config holds.
    /// </summary>
    public static class Mail
    {
        public const string Folder = "/tmp/lorviren/mail";

        public static string[] To(string address)
        {
            Directory.CreateDirectory(Folder);
            return Directory.GetFiles(Folder, "*.eml").Select(File.ReadAllText)
                .Where(m => Regex.IsMatch(m, "^To: .*" + Regex.Escape(address), RegexOptions.Multiline | RegexOptions.IgnoreCase)).ToArray();
        }

        /// <summary>
        /// The decoded text of the message's part of the given content type.
        /// </summary>
        public static string Part(string message, string contentType)
        {
            var match = Regex.Match(message, "Content-Type: " + Regex.Escape(contentType) + "[^\\n]*\\n(?:[^\\n]+\\n)*?\\r?\\n(?<body>[\\s\\S]*?)\\r?\\n(--|$)", RegexOptions.IgnoreCase);
            var body = match.Groups["body"].Value;
            if (Regex.IsMatch(message, "Content-Type: " + Regex.Escape(contentType) + "[\\s\\S]*?Content-Transfer-Encoding: base64", RegexOptions.IgnoreCase))
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, "\\s", "")));
            }
            return body;
        }
    }
}
