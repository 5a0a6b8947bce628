/*
 * Reads and writes contacts and their detail rows, opening a new LorvirenDb context for each call.
 * Create and update save the contact row first, then hand the same object to UpdateContactDetails,
 * which needs the contact's Id to link details. Both then reload through GetContact so the
 * returned contact carries its details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using System.Data.Entity;
using RalreRa.Core.Enums;

namespace RalreRa.Server.Managers
{
    public class ContactManager
    {
        public static List<Contact> GetContacts(int userId)
        {
            using (var context = new LorvirenDb())
            {
                // Contacts with a null owner are returned to every user alongside the user's own.
                // Details are eager-loaded because the context is disposed before the caller reads
                // them.
                return context.Contacts.Include(c => c.ContactDetails).Where(c => c.OwnerUserId == userId || c.OwnerUserId == null).ToList();
            }
        }

        public static Contact FindContact(int ownerId, string email)
        {
            // A null email throws here. Stored values are trimmed too, so " a@b " matches "a@b".
            email = email.Trim();

            using (var context = new LorvirenDb())
            {
                return (from contact in context.Contacts
                        join detail in context.ContactDetails on contact.Id equals detail.ContactId
                        where (detail.TypeName == "email" && detail.Value.Trim() == email) && contact.OwnerUserId == ownerId
                        select contact).FirstOrDefault();
            }
        }

        public static Contact GetContact(int userId, int contactId)
        {
            using (var context = new LorvirenDb())
            {
                var contacts = context.Contacts.Include(c => c.ContactDetails);
                // Requiring an exact owner means null-owner contacts listed by GetContacts are not
                // returned here.
                return contacts.Where(c => c.OwnerUserId == userId && c.Id == contactId).FirstOrDefault();
            }
        }

        public static Contact CreateContact(int userId, Contact contact)
        {
            using (var context = new LorvirenDb())
            {
                contact.OwnerUserId = userId;
                contact.ContactType = ContactType.Personal;

                // After SaveChanges the tracked entity holds the database-assigned Id, which
                // UpdateContactDetails copies into new detail rows.
                contact = context.Contacts.Add(contact);
                context.SaveChanges();

                UpdateContactDetails(contact);

                return GetContact(userId, contact.Id);
            }
        }

        public static Contact UpdateContact(int userId, int contactId, Contact contact)
        {
            using (var context = new LorvirenDb())
            {
                var org = context.Contacts.Find(contactId);

                // Missing and foreign contacts raise the same exception.
                if (org == null || org.OwnerUserId != userId)
                {
                    throw new Exception("The specified contact could not be found.");
                }

                org.OwnerUserId = userId;
                org.ContactType = contact.ContactType;
                // Trim requires the name fields to be non-null; Suffix is copied untrimmed.
                org.DisplayName = contact.DisplayName.Trim();
                org.FamilyName = contact.FamilyName.Trim();
                org.GivenName = contact.GivenName.Trim();
                org.MiddleName = contact.MiddleName.Trim();
                org.Suffix = contact.Suffix;
                org.IsDeleted = contact.IsDeleted;

                context.SaveChanges();

                // Sets the Id so that new details attach to this contact and existing ones pass
                // the ownership check.
                contact.Id = contactId;
                UpdateContactDetails(contact);

                return GetContact(userId, contactId);
            }
        }

        public static void UpdateContactDetails(Contact contact)
        {
            if (contact.ContactDetails == null)
            {
                return;
            }

            using (var context = new LorvirenDb())
            {
                foreach (var item in contact.ContactDetails)
                {
                    // An Id of zero or less marks a new row; for example, Id 0 is inserted under
                    // this contact.
                    if (item.Id <= 0)
                    {
                        item.ContactId = contact.Id;
                        context.ContactDetails.Add(item);
                    }
                    else
                    {
                        var org = context.ContactDetails.Find(item.Id);

                        // Ids that are missing or belong to another contact are skipped without
                        // error. Rows are never removed here, only flagged through IsDeleted.
                        if (org != null && org.ContactId == contact.Id)
                        {
                            org.TypeName = item.TypeName;
                            org.Level1Name = item.Level1Name.Trim();
                            org.Level2Name = item.Level2Name.Trim();
                            org.Value = item.Value.Trim();
                            org.IsDeleted = item.IsDeleted;
                            org.ContactId = contact.Id;
                        }
                    }
                }

                context.SaveChanges();
            }
        }
    }
}
