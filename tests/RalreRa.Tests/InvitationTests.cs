/*
 * Exercises InvitationManager.Invite end to end. Each test creates users and a session through
 * TestDb and SessionManager, sends invitations, then reads the captured mail through Mail.To and
 * Mail.Part. It also reads rows back with a fresh LorvirenDb context. The scheduled test checks
 * the calendar part and the rendering of the invitee's timezone. The active test checks the join
 * code, contact de-duplication and HTML escaping, and the last test checks both refusal messages.
 */
using System;
using System.Linq;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
    public class InvitationTests
    {
        [Fact]
        public void ScheduledInviteSendsCalendarEvent()
        {
            var owner = TestDb.AddUser("Dr Owner");
            // Tomorrow at 10:00 local time, so the session is created as scheduled rather than
            // active and its invitations carry a calendar event.
            var start = DateTime.Now.AddDays(1).Date.AddHours(10);
            var session = SessionManager.CreateSessionForUser(owner.Id, start);
            var first = TestDb.Unique("ana") + "@example.com";
            var second = TestDb.Unique("bo") + "@example.com";
            var abroad = TestDb.AddUser("Abroad");
            InvitationManager.Invite(owner.Id, session.Id, first, "Ana");
            // The spaces around the address test that it is trimmed before use, since the later
            // lookup uses the bare address. The null display name tests that the new temporary
            // user takes the address as its display name.
            InvitationManager.Invite(owner.Id, session.Id, " " + second + " ", null);
            using (var db = new LorvirenDb())
            {
                // Saved in its own context before the invite, so the manager reads the preference
                // from the database.
                db.Users.Find(abroad.Id).PreferredTimezone = "Asia/Kolkata";
                db.SaveChanges();
            }
            InvitationManager.Invite(owner.Id, session.Id, abroad.Username, null);
            // The expected time is the start in UTC plus the fixed 5.5 hour offset for
            // Asia/Kolkata. For example, a start of 10:00 UTC must appear as 15:30:00 followed by
            // +05:30.
            Assert.Contains(start.ToUniversalTime().AddHours(5.5).ToString("dd MMM yyyy HH':'mm':'ss") + " +05:30", Mail.To(abroad.Username)[0]);

            foreach (var address in new[] { first, second })
            {
                var mail = Assert.Single(Mail.To(address));
                Assert.Contains("invites you to a session on", mail);
                var calendar = Mail.Part(mail, "text/calendar");
                Assert.Contains("BEGIN:VEVENT", calendar);
                // DTSTART holds the local start with no UTC suffix, in the compact yyyyMMddTHHmmss
                // form.
                Assert.Contains("DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss"), calendar);
                Assert.Contains("DURATION:PT30M", calendar);
                Assert.Contains("ORGANIZER;CN=Dr Owner:mailto:" + owner.Username, calendar);
                // The alarm must use CRLF line endings and fire a display reminder four and a half
                // minutes before the start.
                Assert.Contains("BEGIN:VALARM\r\nTRIGGER:-PT4M30S\r\nACTION:DISPLAY", calendar);
                Assert.Contains("X-ALT-DESC;FMTTYPE=text/html:", calendar);
            }
            using (var db = new LorvirenDb())
            {
                // Single also proves that only one user was created for the padded address.
                var user = db.Users.Single(u => u.Username == second);
                Assert.True(user.Temporary);
                Assert.Equal(second, user.DisplayName);
            }
        }

        [Fact]
        public void ActiveInviteSendsCodeAndAddsOneContact()
        {
            var owner = TestDb.AddUser("Owner & Co");
            var member = TestDb.AddUser("Member");
            var session = SessionManager.CreateSessionForUser(owner.Id);
            var guest = TestDb.Unique("guest") + "@example.com";
            InvitationManager.Invite(owner.Id, session.Id, guest, "Guest");
            InvitationManager.Invite(owner.Id, session.Id, guest, "Guest");
            InvitationManager.Invite(owner.Id, session.Id, member.Username, "Member");

            var mail = Mail.To(guest)[0];
            Assert.Contains("Subject: Owner & Co invites you to a session", mail);
            Assert.Contains("Owner &amp; Co invites you to join session", mail);
            Assert.Contains("join session " + session.SessionCode + " now", mail);
            var code = System.Text.RegularExpressions.Regex.Match(mail, "code=([A-Za-z0-9_-]+)").Groups[1].Value;
            using (var db = new LorvirenDb())
            {
                var user = db.Users.Single(u => u.Username == guest);
                Assert.Equal(user.Id.ToString(), RalreRa.Core.Cryptography.AES.ParseIDToken(code));
                Assert.Equal(1, db.ContactDetails.Count(d => d.Value == guest));
                Assert.Equal(2, db.Invitations.Count(i => i.UserId == user.Id && i.SessionId == session.Id));
            }
            var memberMail = Assert.Single(Mail.To(member.Username));
            Assert.DoesNotContain("code=", memberMail);
            Assert.Equal("Guest", ContactManager.FindContact(owner.Id, guest).DisplayName);
        }

        [Fact]
        public void RefusesInvalidAddressAndUnseenSession()
        {
            var owner = TestDb.AddUser("Owner");
            var session = SessionManager.CreateSessionForUser(owner.Id);
            var invalid = Assert.Throws<InvalidOperationException>(() => InvitationManager.Invite(owner.Id, session.Id, "not an address", null));
            Assert.Equal("The specified email address is invalid.", invalid.Message);
            var unseen = Assert.Throws<Exception>(() => InvitationManager.Invite(TestDb.AddUser("Other").Id, session.Id, "x@example.com", null));
            Assert.Equal("The session " + session.Id + " could not be found.", unseen.Message);
        }
    }
}
