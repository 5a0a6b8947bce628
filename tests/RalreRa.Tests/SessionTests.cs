/*
 * Covers the session lifecycle in SessionManager against the database. It tests creating sessions
 * now or scheduled, listing owned and invited sessions, joining, leaving, renaming, logging
 * messages and the expiry sweep. Each test edits rows directly through a LorvirenDb context to
 * reach states the manager offers no call for, such as backdated times, deleted rows or duplicate
 * invitations. It then calls the manager and checks the result or the stored rows.
 */
using System;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
    public class SessionTests
    {
        [Fact]
        public void CreatesSessionsNowOrScheduled()
        {
            var owner = TestDb.AddUser("Owner");
            var now = SessionManager.CreateSessionForUser(owner.Id);
            // A future start gives a scheduled session that is not yet active.
            var later = SessionManager.CreateSessionForUser(owner.Id, DateTime.Now.AddDays(1));
            // A start in the past is expected to be dropped, leaving StartTime null.
            var past = SessionManager.CreateSessionForUser(owner.Id, DateTime.Now.AddDays(-1));
            // Session codes are exactly five digits.
            Assert.Matches("^[0-9]{5}$", now.SessionCode);
            Assert.Equal("Owner", now.User.DisplayName);
            Assert.True(now.IsActive);
            Assert.False(later.IsActive);
            Assert.Null(past.StartTime);
        }

        [Fact]
        public void ListsOwnedAndInvitedSessionsOnceInOrder()
        {
            var owner = TestDb.AddUser("Owner");
            var guest = TestDb.AddUser("Guest");
            var first = SessionManager.CreateSessionForUser(owner.Id);
            var second = SessionManager.CreateSessionForUser(guest.Id);
            var scheduled = SessionManager.CreateSessionForUser(guest.Id, DateTime.Now.AddDays(2));
            var deleted = SessionManager.CreateSessionForUser(guest.Id);
            using (var db = new LorvirenDb())
            {
                db.Sessions.Find(deleted.Id).IsDeleted = true;
                // Backdating first puts it last, because the listing is expected in descending
                // order of modification time.
                db.Sessions.Find(first.Id).ModifiedOn = DateTime.UtcNow.AddMinutes(-10);
                // The session second is invited twice and the deleted session once, so the listing
                // must remove duplicates and skip deleted sessions.
                foreach (var s in new[] { second, second, scheduled, deleted })
                {
                    db.Invitations.Add(new Invitation { UserId = owner.Id, SessionId = s.Id });
                }
                db.SaveChanges();
            }

            var all = SessionManager.GetCurrentSessionsForUser(owner.Id);
            // The owner sees invited sessions beside owned ones, newest modification first and
            // each only once.
            Assert.Equal(new[] { scheduled.Id, second.Id, first.Id }, all.Select(s => s.Id));
            // The owner of an invited session is loaded with it, so DisplayName can be read
            // without a further query.
            Assert.Equal("Guest", all[0].User.DisplayName);
            var active = SessionManager.GetCurrentActiveSessions(owner.Id);
            // The active list leaves out the scheduled session but keeps the same order.
            Assert.Equal(new[] { second.Id, first.Id }, active.Select(s => s.Id));
            // A user who neither owns the session nor is invited gets null rather than an
            // exception.
            Assert.Null(SessionManager.GetSessionForUser(TestDb.AddUser("Stranger").Id, first.Id));
        }

        [Fact]
        public void JoinsLeavesRenamesAndLogsMessages()
        {
            var owner = TestDb.AddUser("Owner");
            var guest = TestDb.AddUser("Guest");
            var session = SessionManager.CreateSessionForUser(owner.Id);
            Assert.True(SessionManager.JoinSession(guest.Id, session.Id).Active);
            Assert.False(SessionManager.LeaveSession(guest.Id, session.Id).Active);
            // A second leave finds no active participant and returns null.
            Assert.Null(SessionManager.LeaveSession(guest.Id, session.Id));

            var renamed = SessionManager.UpdateSessionForUser(owner.Id, session.Id, new Session { Name = "Rounds", Pinned = true });
            Assert.Equal("Rounds", renamed.Name);
            Assert.True(SessionManager.GetSessionForUser(owner.Id, session.Id).Pinned);
            // Only the owner may update a session; any other user gets null and nothing changes.
            Assert.Null(SessionManager.UpdateSessionForUser(guest.Id, session.Id, new Session { Name = "No" }));

            // The earlier CreatedOn is what puts hello before hi when the messages are read back.
            var hello = new SessionMessage { SessionId = session.Id, UserId = guest.Id, Text = "hello", CreatedOn = DateTime.UtcNow.AddSeconds(-5) };
            SessionManager.LogMessage(guest.Id, session.Id, hello);
            SessionManager.LogMessage(owner.Id, session.Id, new SessionMessage { SessionId = session.Id, UserId = owner.Id, Text = "hi" });
            // LogMessage fills in User on the very object passed to it.
            Assert.Equal("Guest", hello.User.DisplayName);
            var messages = SessionManager.GetMessages(session.Id);
            Assert.Equal(new[] { "hello", "hi" }, messages.Select(m => m.Text));
            Assert.Equal("Owner", messages[1].User.DisplayName);
        }

        [Fact]
        public void ExpiresOnlyOldUnpinnedSessionsWithNoActiveParticipant()
        {
            var owner = TestDb.AddUser("Owner");
            var old = SessionManager.CreateSessionForUser(owner.Id);
            var pinned = SessionManager.CreateSessionForUser(owner.Id);
            var busy = SessionManager.CreateSessionForUser(owner.Id);
            var fresh = SessionManager.CreateSessionForUser(owner.Id);
            using (var db = new LorvirenDb())
            {
                foreach (var id in new[] { old.Id, pinned.Id, busy.Id })
                {
                    // Backdating by three hours puts these sessions past the age given to
                    // ExpireEmptySessions. The session fresh keeps its new creation time and must
                    // survive.
                    db.Sessions.Find(id).CreatedOn = DateTime.UtcNow.AddHours(-3);
                }
                db.Sessions.Find(pinned.Id).Pinned = true;
                db.Participants.Add(new Participant { UserId = owner.Id, SessionId = busy.Id, Active = true });
                // This participant is marked active but was created two hours ago, and old is
                // still expected to expire. The participant just added to busy keeps that session
                // alive.
                db.Participants.Add(new Participant { UserId = owner.Id, SessionId = old.Id, Active = true, CreatedOn = DateTime.UtcNow.AddHours(-2) });
                db.Invitations.Add(new Invitation { UserId = owner.Id, SessionId = old.Id });
                db.SaveChanges();
            }

            SessionManager.ExpireEmptySessions(60, 30);
            // Runs after expiry so that the invitation to the session just deleted is marked
            // deleted too.
            SessionManager.DeleteInvalidInvitations();

            using (var db = new LorvirenDb())
            {
                Assert.True(db.Sessions.Find(old.Id).IsDeleted);
                Assert.False(db.Sessions.Find(pinned.Id).IsDeleted);
                Assert.False(db.Sessions.Find(busy.Id).IsDeleted);
                Assert.False(db.Sessions.Find(fresh.Id).IsDeleted);
                Assert.True(db.Invitations.Single(i => i.SessionId == old.Id).IsDeleted);
            }
        }
    }
}
