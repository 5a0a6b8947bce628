// Stand-in for SugarRest, which no registry serves, and for the CRM server behind it: an
// in-process store that keeps the beans of each module per server URL, finds them by a query over
// the fields asked for and reads them back. Like the CRM, it fills full_name from the names and
// the email field from email1 and email2.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SugarRest
{
    public class SearchOptions
    {
        public string query { get; set; }
        public string fields { get; set; }
    }

    public class ReadBeansResult<T>
    {
        public List<T> records { get; set; }
    }

    public class SugarClient
    {
        private static readonly Dictionary<string, Dictionary<string, List<JObject>>> Servers = new Dictionary<string, Dictionary<string, List<JObject>>>();
        private readonly Dictionary<string, List<JObject>> modules;

        public SugarClient(string url, string username, string password)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(url ?? "", out modules))
                {
                    modules = new Dictionary<string, List<JObject>>();
                    Servers[url ?? ""] = modules;
                }
            }
        }

        /// <summary>
        /// Stores the object as a new bean of the module; gives its id.
        /// </summary>
        public string Create(string module, object data)
        {
            var bean = JObject.FromObject(data);
            bean["id"] = Guid.NewGuid().ToString();
            if (bean["first_name"] != null || bean["last_name"] != null)
            {
                bean["full_name"] = ((string)bean["first_name"] + " " + (string)bean["last_name"]).Trim();
            }
            bean["email"] = string.Join(",", new[] { (string)bean["email1"], (string)bean["email2"] }.Where(e => !string.IsNullOrEmpty(e)));
            lock (modules)
            {
                if (!modules.ContainsKey(module))
                {
                    modules[module] = new List<JObject>();
                }
                modules[module].Add(bean);
            }
            return (string)bean["id"];
        }

        public T GetBean<T>(string module, string id)
        {
            return Beans(module).Where(b => (string)b["id"] == id).Select(b => b.ToObject<T>()).FirstOrDefault();
        }

        /// <summary>
        /// The beans of which one of the fields, compared without case, is the query; with no
        /// query, every bean of the module.
        /// </summary>
        public ReadBeansResult<T> GetBeans<T>(string module, SearchOptions options)
        {
            var fields = (options.fields ?? "").Split(',').Select(f => f.Trim()).ToList();
            var found = Beans(module).Where(b => string.IsNullOrEmpty(options.query) || fields.Any(f => b[f] != null && ((string)b[f]).Split(',').Contains(options.query, StringComparer.OrdinalIgnoreCase)));
            return new ReadBeansResult<T> { records = found.Select(b => b.ToObject<T>()).ToList() };
        }

        private List<JObject> Beans(string module)
        {
            lock (modules)
            {
                List<JObject> beans;
                return modules.TryGetValue(module, out beans) ? beans.ToList() : new List<JObject>();
            }
        }
    }
}

namespace SugarRest.Model
{
    public class Contact
    {
        public string id { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string full_name { get; set; }
        public string description { get; set; }
        public string email { get; set; }
        public string email1 { get; set; }
        public string email2 { get; set; }
        public string phone_home { get; set; }
        public string phone_mobile { get; set; }
        public string phone_work { get; set; }
        public string phone_other { get; set; }
    }

    public class Lead : Contact
    {
    }
}
