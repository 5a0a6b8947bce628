/*
 * Stores and reads License records, with each method opening its own LorvirenDb context and
 * disposing it before returning, and asks a remote license service about a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RalreRa.Server.Db;
using RalreRa.Core.Models;
using RalreRa.Core.Enums;

namespace RalreRa.Server.Managers
{
    public class LicenseManager
    {
        private static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(LicenseManager));

        /// <summary>
        /// Failures of the request or of parsing the reply are logged rather than thrown.
        /// </summary>
        public static bool CheckServerLicense(string key)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://license.example/rest.ashx/license/" + key);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var json = sr.ReadToEnd();
                    var license = Newtonsoft.Json.JsonConvert.DeserializeObject<License>(json);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        public static RalreRa.Core.Models.License CreateLicense(RalreRa.Core.Models.License license)
        {
            using (var db = new LorvirenDb())
            {
                db.Licenses.Add(license);
                db.SaveChanges();
                return license;
            }
        }

        /// <summary>
        /// Find returns null for an unknown id; soft-deleted licenses are still returned here,
        /// unlike in GetLicenses.
        /// </summary>
        public static RalreRa.Core.Models.License GetLicense(int id)
        {
            using (var db = new LorvirenDb())
            {
                var license = db.Licenses.Find(id);
                return license;
            }
        }

        public static List<RalreRa.Core.Models.License> GetLicenses()
        {
            using (var db = new LorvirenDb())
            {
                // Licenses flagged IsDeleted are left out of the list.
                return db.Licenses.Where(l => l.IsDeleted == false).ToList();
            }
        }

        public static RalreRa.Core.Models.License UpdateLicense(int id, RalreRa.Core.Models.License license)
        {
            using (var db = new LorvirenDb())
            {
                var existing = db.Licenses.Find(id);
                var entry = db.Entry(existing);
                // SetValues copies the given object's scalar property values onto the row found by
                // id; the argument itself, not the tracked entity, is returned.
                entry.CurrentValues.SetValues(license);
                db.SaveChanges();
                return license;
            }
        }
    }
}
