/*
 * Exercises the directory-side managers: contacts and who may see or change them, buddies and
 * presence, company lookup by mail domain, rounded location tracking, licences, enum serialization
 * to a browser script, and the configuration and email helpers. Each test works on freshly added
 * users or unique names, so data from other tests or earlier runs doesn't match its lookups.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using RalreRa.Core.Enums;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
    public class DirectoryTests
    {
        /// <summary>
        /// One work email and one mobile phone; the email is what FindContact and the buddy list
        /// match users by.
        /// </summary>
        private static Contact NewContact(string name, string email)
        {
            return new Contact
            {
                DisplayName = name,
                ContactDetails = new List<ContactDetail>
                {
                    new ContactDetail { TypeName = "email", Level1Name = "work", Value = email },
                    new ContactDetail { TypeName = "phone", Level1Name = "mobile", Value = "555-0100" }
                }
            };
        }

        [Fact]
        public void CreatesFindsListsAndUpdatesContacts()
        {
            var owner = TestDb.AddUser("Owner");
            var other = TestDb.AddUser("Other");
            // NewContact sets no type, yet the created contact comes back Personal.
            var ana = ContactManager.CreateContact(owner.Id, NewContact("Ana", "ana@example.com"));
            ContactManager.CreateContact(owner.Id, NewContact("Bo", "bo@example.com"));
            ContactManager.CreateContact(other.Id, NewContact("Cy", "cy@example.com"));
            using (var db = new LorvirenDb())
            {
                // This Regular contact is written straight to the table; it still appears in the
                // owner's list, while Cy, a personal contact of another user, does not. The
                // owner's id keeps its name unique.
                db.Contacts.Add(new Contact { DisplayName = "Shared " + owner.Id, ContactType = ContactType.Regular });
                db.SaveChanges();
            }

            Assert.Equal(ContactType.Personal, ana.ContactType);
            Assert.Equal(2, ana.ContactDetails.Count);
            var names = ContactManager.GetContacts(owner.Id).Select(c => c.DisplayName).ToList();
            Assert.Contains("Ana", names);
            Assert.Contains("Bo", names);
            Assert.Contains("Shared " + owner.Id, names);
            Assert.DoesNotContain("Cy", names);
            // The padded address still finds the contact, and the search only covers the given
            // user's contacts.
            Assert.Equal(ana.Id, ContactManager.FindContact(owner.Id, " ana@example.com ").Id);
            Assert.Null(ContactManager.FindContact(other.Id, "ana@example.com"));
            // Another user gets null even when asking by id.
            Assert.Null(ContactManager.GetContact(other.Id, ana.Id));

            // The edit sends only the phone detail, with spaces around its value and around the
            // display name.
            var phone = ana.ContactDetails.Single(d => d.TypeName == "phone");
            phone.Value = " 555-0199 ";
            var edit = new Contact { DisplayName = " Ana Lopez ", FamilyName = "Lopez", GivenName = "Ana", MiddleName = "", ContactType = ContactType.External, ContactDetails = new List<ContactDetail> { phone } };
            // The update trims both values and keeps the email detail the edit left out, so
            // missing details are not removed.
            var updated = ContactManager.UpdateContact(owner.Id, ana.Id, edit);
            Assert.Equal("Ana Lopez", updated.DisplayName);
            Assert.Equal("555-0199", updated.ContactDetails.Single(d => d.TypeName == "phone").Value);
            Assert.Equal("ana@example.com", updated.ContactDetails.Single(d => d.TypeName == "email").Value);
            // Assert.Throws needs exactly Exception here, not a subclass, when another user tries
            // the same update.
            Assert.Throws<Exception>(() => ContactManager.UpdateContact(other.Id, ana.Id, edit));
        }

        [Fact]
        public void BuddiesAreColleaguesAndPersonalContactsOnce()
        {
            // A random company number keeps users from other tests and runs out of this company.
            var company = new Random().Next(100000, 999999);
            var me = TestDb.AddUser("Me", company);
            var colleague = TestDb.AddUser("Colleague", company);
            var outsider = TestDb.AddUser("Outsider", company + 1);
            var stranger = TestDb.AddUser("Stranger", company + 1);
            // The colleague is both in the company and a contact, the outsider only a contact, the
            // stranger neither, and the user's own address is also a contact.
            ContactManager.CreateContact(me.Id, NewContact("Colleague", colleague.Username));
            ContactManager.CreateContact(me.Id, NewContact("Outsider", outsider.Username));
            ContactManager.CreateContact(me.Id, NewContact("Myself", me.Username));

            Device device;
            using (var db = new LorvirenDb())
            {
                // The device is added directly so the tracked location can be tied to the
                // colleague.
                device = db.Devices.Add(new Device { UserId = colleague.Id, NotificationToken = "t" });
                db.SaveChanges();
            }
            LocationManager.TrackLocation(new Location { DeviceId = device.Id, Latitude = 1.5m, Longitude = 2.5m });

            // Buddies are the colleague and the outsider, each once; the user and the stranger are
            // left out.
            var buddies = BuddyManager.GetBuddies(me.Id);
            Assert.Equal(new[] { colleague.Id, outsider.Id }.OrderBy(i => i), buddies.Select(u => u.Id).OrderBy(i => i));
            // Each buddy's devices come with their latest location loaded, both from the list and
            // from GetBuddy.
            Assert.Equal(1.5m, buddies.Single(u => u.Id == colleague.Id).Devices.Single().Location.Latitude);
            Assert.Equal(2.5m, BuddyManager.GetBuddy(colleague.Id).Devices.Single().Location.Longitude);

            using (var db = new LorvirenDb())
            {
                db.Users.Find(me.Id).Presence = Presence.Busy;
                db.SaveChanges();
            }
            // Everyone is set offline, including the user who was Busy.
            BuddyManager.SetEveryoneOffline();
            Assert.Equal(Presence.Offline, UserManager.GetUser(me.Id).Presence);
        }

        [Fact]
        public void FindsCompanyByDomain()
        {
            var domain = TestDb.Unique("clinic") + ".example";
            using (var db = new LorvirenDb())
            {
                var company = db.Companies.Add(new Company { Name = "Clinic" });
                db.CompanyDomains.Add(new CompanyDomain { Name = domain, Company = company });
                db.CompanyDomains.Add(new CompanyDomain { Name = "old-" + domain, Company = company, IsDeleted = true });
                db.SaveChanges();
            }
            // Upper-case input still finds the domain, so the match ignores case.
            Assert.Equal("Clinic", CompanyManager.GetCompanyByDomain(domain.ToUpperInvariant()).Name);
            // A deleted domain finds nothing, as does an unknown one.
            Assert.Null(CompanyManager.GetCompanyByDomain("old-" + domain));
            Assert.Null(CompanyManager.GetCompanyByDomain("unknown.example"));
        }

        [Fact]
        public void TracksLocationsRoundedWithHits()
        {
            var user = TestDb.AddUser("Walker");
            Device device;
            using (var db = new LorvirenDb())
            {
                device = db.Devices.Add(new Device { UserId = user.Id, NotificationToken = "t" });
                db.SaveChanges();
            }
            // Coordinates are kept to four decimals: 40.712776 and -74.005974 become 40.7128 and
            // -74.0060.
            var first = LocationManager.TrackLocation(new Location { DeviceId = device.Id, Latitude = 40.712776m, Longitude = -74.005974m });
            // 40.71281 and -74.00601 round to the same point, so the first row is returned with
            // Hits raised to 1.
            var again = LocationManager.TrackLocation(new Location { DeviceId = device.Id, Latitude = 40.71281m, Longitude = -74.00601m });
            Assert.Equal(first.Id, again.Id);
            Assert.Equal(1, again.Hits);
            // A point that rounds differently makes a new row, and the device's LocationId moves
            // to it.
            var moved = LocationManager.TrackLocation(new Location { DeviceId = device.Id, Latitude = 41m, Longitude = -74m, CreatedOn = DateTime.UtcNow.AddSeconds(1) });
            Assert.NotEqual(first.Id, moved.Id);
            using (var db = new LorvirenDb())
            {
                Assert.Equal(40.7128m, db.Locations.Find(first.Id).Latitude);
                Assert.Equal(-74.0060m, db.Locations.Find(first.Id).Longitude);
                Assert.Equal(moved.Id, db.Devices.Find(device.Id).LocationId);
            }
        }

        [Fact]
        public void ManagesLicencesAndNeverPassesTheServerCheck()
        {
            // A licence can be created already deleted.
            var license = LicenseManager.CreateLicense(new License { Key = "K-1", Name = "Clinic", Seats = 5 });
            var gone = LicenseManager.CreateLicense(new License { Key = "K-2", Name = "Old", IsDeleted = true });
            LicenseManager.UpdateLicense(license.Id, new License { Id = license.Id, Key = "K-1", Name = "Clinic", Seats = 10 });
            Assert.Equal(10, LicenseManager.GetLicense(license.Id).Seats);
            // A deleted licence is still read by id but left out of GetLicenses.
            Assert.True(LicenseManager.GetLicense(gone.Id).IsDeleted);
            var ids = LicenseManager.GetLicenses().Select(l => l.Id).ToList();
            Assert.Contains(license.Id, ids);
            Assert.DoesNotContain(gone.Id, ids);
            // The server check fails even for an existing key.
            Assert.False(LicenseManager.CheckServerLicense("K-1"));
        }

        /// <summary>
        /// Blue carries a Description, so its display name differs from its code name.
        /// </summary>
        public enum Color
        {
            Red = 1,
            [System.ComponentModel.Description("Deep blue")]
            Blue = 2
        }

        /// <summary>
        /// Registered below with false, so it is listed but not written into the script.
        /// </summary>
        public enum Secret
        {
            Hidden = 7
        }

        [Fact]
        public void SerializesRegisteredEnums()
        {
            // The prefix is static and shared, and the script first creates each object on its
            // path under window.
            EnumManager.SerializePrefix = "App.Enums.";
            EnumManager.RegisterEnum<Color>();
            EnumManager.RegisterEnum<Secret>(false);
            var script = EnumManager.SerializeToJson();
            Assert.StartsWith("if(!window.App){ window.App = {}; }\nif(!window.App.Enums){ window.App.Enums = {}; }\n", script);
            // EnumList names every registered enum in registration order, including the one not
            // serialized.
            Assert.Contains("App.Enums.EnumList = [\"Color\",\"Secret\"];", script);
            Assert.Contains("App.Enums.Color = { \"Red\": 1, \"Blue\": 2 };", script);
            // Names use the Description where one is set and the code name otherwise; Values map
            // each number back to its code name.
            Assert.Contains("App.Enums.ColorNames = { \"Red\": \"Red\", \"Blue\": \"Deep blue\" };", script);
            Assert.Contains("App.Enums.ColorValues = { 1: \"Red\", 2: \"Blue\" };", script);
            Assert.DoesNotContain("App.Enums.Secret =", script);
            // Records keep registration order and still describe the enum left out of the script.
            var copy = EnumManager.GetRegisteredEnumRecords();
            Assert.Equal(typeof(Color), copy[0].Type);
            Assert.False(copy[1].SerializeToJson);
            Assert.Equal("Hidden", copy[1].Items[0].CodeName);
        }

        [Fact]
        public void ReadsSettingsAndChecksAddresses()
        {
            // These values are the ones the test configuration supplies.
            var config = ConfigManager.Instance;
            Assert.Equal(new[] { "collage", "evisit", "mymedweb", "internalchat" }, config.AvailableModules);
            Assert.Equal("http://localhost:8080", config.FullyQualifiedDomain);
            Assert.Equal("en-US", config.DefaultLanguage);
            Assert.True(Lorviren.Server.Network.Email.IsValidEmail("ana@example.com"));
            Assert.False(Lorviren.Server.Network.Email.IsValidEmail("ana at example"));
            // GetDomain takes the part after the @ even in the "Name <address>" form, and gives an
            // empty string when there is none.
            Assert.Equal("example.com", Lorviren.Server.Network.Email.GetDomain("Ana <ana@example.com>"));
            Assert.Equal(string.Empty, Lorviren.Server.Network.Email.GetDomain("nope"));

            var to = TestDb.Unique("mail") + "@example.com";
            // The mail goes to a unique address so Mail.To finds just this message, with its HTML
            // body kept as is.
            new Lorviren.Server.Network.Email("Hello", "<b>Hi</b>") { Cc = "cc@example.com" }.Send(to);
            var mail = Assert.Single(Mail.To(to));
            Assert.Contains("Subject: Hello", mail);
            Assert.Contains("<b>Hi</b>", mail);
        }
    }
}
