/*
 * Adds users to the test database with usernames unique to each call, so tests can share one
 * database without colliding.
 */
using System;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalreRa.Tests
{
    /// <summary>
    /// The tests share one database, emptied when the run starts; each test makes its own rows.
    /// </summary>
    public static class TestDb
    {
        private static int counter;

        public static string Unique(string name)
        {
            // The counter keeps two calls within the same tick apart: the first call with "ann"
            // gives "ann", the ticks, then "-1".
            return name + DateTime.UtcNow.Ticks + "-" + ++counter;
        }

        public static User AddUser(string displayName, int companyId = 0, string language = "en-US")
        {
            using (var db = new LorvirenDb())
            {
                // "Ann Lee" becomes "annlee<ticks>-<n>@example.com".
                var user = new User { Username = Unique(displayName.ToLowerInvariant().Replace(" ", "")) + "@example.com", DisplayName = displayName, CompanyId = companyId, Language = language };
                db.Users.Add(user);
                db.SaveChanges();
                return user;
            }
        }
    }
}
