/*
 * Works on users and their devices, and each method opens its own short-lived LorvirenDb, so the
 * entities it returns are detached. RegisterUser checks the password pair, looks up a company by
 * the username's domain and stores a PBKDF2 hash from HashPassword. GetEmailCode turns a user id
 * into an AES token. All four device methods send a filter and a change to UpdateDevices, which
 * loads the matching rows, changes them in memory and saves once. GetUserCulture falls back to the
 * configured default language whenever the stored one is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
    public class UserManager
    {
        public static User GetUser(int userId)
        {
            using (var db = new LorvirenDb())
            {
                // This returns null for an unknown id, and the Roles, Devices and Department
                // navigations are not loaded.
                return db.Users.Find(userId);
            }
        }

        /// <summary>
        /// Creates an account. One registered by another user is temporary until its owner claims
        /// it; its company is the one of its e-mail domain, if any.
        /// </summary>
        public static User RegisterUser(User registeredBy, RegisterModel model)
        {
            // The pair is checked before the database is opened, so a mismatch writes nothing.
            if (model.Password != model.ConfirmPassword)
            {
                throw new InvalidOperationException("The password and its confirmation differ.");
            }
            using (var db = new LorvirenDb())
            {
                // A null company leads to CompanyId 0 below.
                var company = CompanyManager.GetCompanyByDomain(Lorviren.Server.Network.Email.GetDomain(model.Username));
                // An empty or null DisplayName falls back to the username. New users start in the
                // default language.
                var user = new User
                {
                    Username = model.Username,
                    DisplayName = string.IsNullOrEmpty(model.DisplayName) ? model.Username : model.DisplayName,
                    PasswordHash = HashPassword(model.Password),
                    CompanyId = company == null ? 0 : company.Id,
                    Language = ConfigManager.Instance.DefaultLanguage,
                    Temporary = registeredBy != null
                };
                db.Users.Add(user);
                // SaveChanges fills in the identity Id, so the returned user already carries its
                // database key.
                db.SaveChanges();
                return user;
            }
        }

        /// <summary>
        /// The code of a temporary user's e-mail link, issued for the given time.
        /// </summary>
        public static string GetEmailCode(User user, DateTime timestamp)
        {
            // The token encrypts the user's Id with the timestamp, and AES.ParseIDToken gives the
            // id back as a string.
            return RalreRa.Core.Cryptography.AES.GenerateIDToken(user.Id, timestamp);
        }

        public static List<Device> GetUserDevices(User user)
        {
            using (var db = new LorvirenDb())
            {
                // No IsDeleted filter is applied, so soft-deleted devices are returned too.
                return db.Devices.Where(d => d.UserId == user.Id).ToList();
            }
        }

        public static void UpdateUserDevice(int userId, string oldToken, string newToken)
        {
            // Only this user's rows holding the old token are changed.
            UpdateDevices(d => d.UserId == userId && d.NotificationToken == oldToken, d => d.NotificationToken = newToken);
        }

        public static void UpdateAllDevices(string oldToken, string newToken)
        {
            // Every row with the old token is changed, whichever user owns it.
            UpdateDevices(d => d.NotificationToken == oldToken, d => d.NotificationToken = newToken);
        }

        public static void DeleteUserDevice(Device device)
        {
            // Matching goes by the device's user and token, so every row with that pair is
            // flagged, not only the given device.
            UpdateDevices(d => d.UserId == device.UserId && d.NotificationToken == device.NotificationToken, d => d.IsDeleted = true);
        }

        public static void DeleteAllDevices(string token)
        {
            UpdateDevices(d => d.NotificationToken == token, d => d.IsDeleted = true);
        }

        private static void UpdateDevices(System.Linq.Expressions.Expression<Func<Device, bool>> filter, Action<Device> update)
        {
            using (var db = new LorvirenDb())
            {
                // The filter is an expression, so it runs as SQL. The update delegate then runs in
                // memory on the tracked rows, and one SaveChanges writes them all. With no match,
                // nothing is saved.
                foreach (var device in db.Devices.Where(filter))
                {
                    update(device);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Users whose username is an e-mail address among the user's own contacts.
        /// </summary>
        public static List<User> GetUsersThatArePersonalContacts(int userId)
        {
            using (var db = new LorvirenDb())
            {
                // Distinct removes repeats, because a user matched by several contacts or e-mail
                // details would otherwise appear more than once. The match on Value is an exact
                // comparison with Username.
                return (from contact in db.Contacts
                        join detail in db.ContactDetails on contact.Id equals detail.ContactId
                        join user in db.Users on detail.Value equals user.Username
                        where contact.OwnerUserId == userId && !contact.IsDeleted && detail.TypeName == "email" && !detail.IsDeleted && !user.IsDeleted
                        select user).Distinct().ToList();
            }
        }

        /// <summary>
        /// The user's language when it is supported, else the default language; guests (id 0)
        /// get the default language.
        /// </summary>
        public static UserCulture GetUserCulture(int userId)
        {
            var config = ConfigManager.Instance;
            var name = config.DefaultLanguage;
            // An id of 0 skips the database, and an unknown id also yields null, so both get the
            // default.
            var user = userId == 0 ? null : GetUser(userId);
            // The culture name must match exactly, so "de" does not match "de-DE". A null Language
            // never matches.
            if (user != null && config.SupportedCultures.Any(c => c.Name == user.Language))
            {
                name = user.Language;
            }
            // GetCultureInfo throws CultureNotFoundException for an unknown name, so the default
            // language must be a valid culture name.
            return new UserCulture { CultureInfo = CultureInfo.GetCultureInfo(name) };
        }

        private static string HashPassword(string password)
        {
            // This constructor makes a random 16-byte salt and runs 10,000 iterations with its
            // default HMAC-SHA1.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, 16, 10000))
            {
                // The salt is stored in the result because checking a password needs it again. A
                // 16-byte salt gives 24 characters and 32 hash bytes give 44, so the value is 69
                // characters with the ':'.
                return Convert.ToBase64String(pbkdf2.Salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }
    }
}
