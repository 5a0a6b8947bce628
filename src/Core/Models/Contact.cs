/*
 * These are address-book entries, each with a list of typed detail rows. UserManager matches a
 * contact to a user by joining through a detail whose TypeName is "email" and whose Value equals a
 * username.
 */
using System.Collections.Generic;
using RalreRa.Core.Enums;

namespace RalreRa.Core.Models
{
    public class Contact
    {
        public int Id { get; set; }
        public int? OwnerUserId { get; set; }
        public ContactType ContactType { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// The name parts start as empty strings rather than null.
        /// </summary>
        public string FamilyName { get; set; } = "";
        public string GivenName { get; set; } = "";
        public string MiddleName { get; set; } = "";
        public string Suffix { get; set; }
        /// <summary>
        /// Rows are hidden by this flag rather than removed, and queries filter on it.
        /// </summary>
        public bool IsDeleted { get; set; }
        public ICollection<ContactDetail> ContactDetails { get; set; }
    }

    public class ContactDetail
    {
        public int Id { get; set; }
        public int ContactId { get; set; }
        public string TypeName { get; set; }
        /// <summary>
        /// Level1Name and Level2Name start empty, so a new detail that sets only TypeName and Value
        /// still has non-null parts.
        /// </summary>
        public string Level1Name { get; set; } = "";
        public string Level2Name { get; set; } = "";
        public string Value { get; set; } = "";
        public bool IsDeleted { get; set; }
    }
}
