/*
 * Holds users and the records around them: roles, departments, companies with their e-mail
 * domains, and notification devices with a last location. Most rows are soft-deleted through
 * IsDeleted. UserCulture is not stored, and is only the result type of UserManager.GetUserCulture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalreRa.Core.Enums;

namespace RalreRa.Core.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// UserManager stores the hash as base64 salt, then ':', then the base64 PBKDF2 output.
        /// </summary>
        public string PasswordHash { get; set; }
        public bool IsAdmin { get; set; }
        /// <summary>
        /// The value is 0 when RegisterUser found no company for the username's domain, and the
        /// column has no key to Companies.
        /// </summary>
        public int CompanyId { get; set; }
        /// <summary>
        /// The stored value is compared against the configured supported culture names by
        /// GetUserCulture.
        /// </summary>
        public string Language { get; set; }
        public string PreferredTimezone { get; set; }
        public Presence Presence { get; set; }
        /// <summary>
        /// Temporary is true for accounts that another user registered.
        /// </summary>
        public bool Temporary { get; set; }
        public bool IsDeleted { get; set; }
        public int? DepartmentId { get; set; }
        public Department Department { get; set; }
        /// <summary>
        /// Roles link through the UserRoles join table set up in OnModelCreating.
        /// </summary>
        public ICollection<Role> Roles { get; set; }
        public ICollection<Device> Devices { get; set; }
    }

    public class Role
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Department
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
    }

    public class Company
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class CompanyDomain
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public Company Company { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Device
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The device methods in UserManager select devices by this token, and one token may match
        /// rows of several users.
        /// </summary>
        public string NotificationToken { get; set; }
        public string NotificationNetwork { get; set; }
        public bool IsDeleted { get; set; }
        public int? LocationId { get; set; }
        public Location Location { get; set; }
    }

    public class Location
    {
        public int Id { get; set; }
        /// <summary>
        /// DeviceId has no constraint, and the link that the schema enforces is Device.LocationId.
        /// </summary>
        public int DeviceId { get; set; }
        /// <summary>
        /// These values are stored as decimal(9,4): four decimals and up to five integer digits.
        /// </summary>
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public int Hits { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// The language a user's requests run in.
    /// </summary>
    public class UserCulture
    {
        /// <summary>
        /// The culture is built from the user's language or from the configured default.
        /// </summary>
        public CultureInfo CultureInfo { get; set; }
    }
}
