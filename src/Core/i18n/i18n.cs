using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace RalreRa.Core.i18n
{
    /// <summary>
    /// Texts by key, from the embedded Strings.{culture}.json resources.
    /// </summary>
    public class i18n
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Cultures = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The text of key in the current UI culture, else in the default language, else the key.
        /// </summary>
        public static string TranslatedString(string key)
        {
            string text;
            if (!Strings(Thread.CurrentThread.CurrentUICulture.Name).TryGetValue(key, out text) && !Strings(ConfigurationManager.AppSettings["defaultLang"] ?? "en-US").TryGetValue(key, out text))
            {
                text = key;
            }
            return text;
        }

        /// <summary>
        /// As TranslatedString(key), with each {Name} replaced by the value of Name in subs.
        /// </summary>
        public static string TranslatedString(string key, Dictionary<string, string> subs)
        {
            var text = TranslatedString(key);
            foreach (var sub in subs)
            {
                text = text.Replace("{" + sub.Key + "}", sub.Value);
            }
            return text;
        }

        private static Dictionary<string, string> Strings(string culture)
        {
            lock (Cultures)
            {
                Dictionary<string, string> strings;
                if (!Cultures.TryGetValue(culture, out strings))
                {
                    var stream = typeof(i18n).Assembly.GetManifestResourceStream("RalreRa.Core.i18n.Strings." + culture + ".json");
                    strings = stream == null ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(new StreamReader(stream).ReadToEnd());
                    Cultures[culture] = strings;
                }
                return strings;
            }
        }
    }
}
