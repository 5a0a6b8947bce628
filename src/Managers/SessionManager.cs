/*
 * Static methods read and change sessions, participants, invitations and chat messages, and each
 * opens and disposes its own LorvirenDb context. A user's session list joins the sessions they own
 * with sessions reached through an invitation, one entry per Id. GetSessionForUser filters that
 * list, and UpdateSessionForUser uses it as an access check before editing. New sessions get a
 * five-digit code that no non-deleted session already uses. ExpireEmptySessions and
 * DeleteInvalidInvitations clean up by setting flags instead of removing rows, and an invitation
 * is flagged only once its session is already marked deleted.
 */
using RalreRa.Core.Extensions;
using RalreRa.Core.Helpers;
using RalreRa.Core.i18n;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace RalreRa.Server.Managers
{
    public class SessionManager
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(SessionManager));
        /// <summary>
        /// Shared by all threads in the process, so only one GenerateSessionId check loop runs at a
        /// time.
        /// </summary>
        private static Object SessionIdLocker = new Object();

        /// <summary>
        /// Sessions the user owns plus sessions they are invited to, leaving out deleted ones;
        /// invitations to the user's own sessions are excluded, so those come only from the first
        /// query.
        /// </summary>
        public static List<Session> GetCurrentSessionsForUser(int userId)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                IQueryable<Session> sessions =
                    from session in db.Sessions.Include(i => i.User)
                    where session.UserId == userId && !session.IsDeleted
                    select session;
                IQueryable<Session> invitedSessions =
                    from invitation in db.Invitations.Include(i => i.Session.User)
                    where invitation.UserId == userId && !invitation.Session.IsDeleted && invitation.Session.UserId != userId
                    select invitation.Session;
                // Newest StartTime first, then newest ModifiedOn, then collapsed to one entry per
                // session Id.
                var allSessions = sessions.Concat(invitedSessions).OrderByDescending(o => o.StartTime).ThenByDescending(o => o.ModifiedOn).DistinctBy(s => s.Id).ToList();
                return allSessions;
            }
        }

        public static List<Session> GetCurrentActiveSessions(int userId)
        {
            // Computed once, before the query, and used as the cutoff for sessions that have a
            // StartTime.
            var start = Session.ScheduledSessionActivationTime();
            using (LorvirenDb db = new LorvirenDb())
            {
                // A session counts as active when it is not deleted and either has no StartTime or
                // starts before the activation time from ScheduledSessionActivationTime.
                var allSessions = (from session in db.Sessions where (!session.IsDeleted && (session.StartTime == null || session.StartTime < start)) select session.Id);
                // allSessions is still a query of Ids, so Contains composes it into this query as
                // a subquery rather than loading the Ids first.
                IQueryable<Session> sessions =
                    from session in db.Sessions.Include(s => s.User)
                    where (allSessions.Contains(session.Id) && session.UserId == userId)
                    select session;
                // Unlike GetCurrentSessionsForUser, deleted invitations are skipped here and owned
                // sessions are not excluded, so one session can arrive from both queries.
                IQueryable<Session> invitedSessions =
                     from invitation in db.Invitations.Include(i => i.Session.User)
                     where ((allSessions.Contains(invitation.SessionId) && !invitation.IsDeleted) && invitation.UserId == userId)
                     select invitation.Session;
                // ToList runs before DistinctBy, so duplicates are removed in memory after the
                // sorted rows are loaded.
                var allActiveSessions = sessions.Concat(invitedSessions).OrderByDescending(o => o.StartTime).ThenByDescending(o => o.ModifiedOn).ToList().DistinctBy(s => s.Id).ToList();

                return allActiveSessions;
            }
        }

        /// <summary>
        /// Returns null when the session is deleted or the user neither owns it nor is invited to
        /// it, because only GetCurrentSessionsForUser's list is searched.
        /// </summary>
        public static Session GetSessionForUser(int userId, int sessionId)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                var currentSessions = GetCurrentSessionsForUser(userId);
                return currentSessions.Where(s => s.Id == sessionId).FirstOrDefault();
            }
        }

        public static Session CreateSessionForUser(int userId)
        {
            return CreateSessionForUser(userId, null);
        }

        public static Session CreateSessionForUser(int userId, DateTime? startTime)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                Session session = new Session();
                session.SessionCode = GenerateSessionId();
                session.UserId = userId;
                // A lifted comparison with null is false, so a null, present or past startTime
                // leaves StartTime unset.
                if (startTime > DateTime.Now)
                {
                    session.StartTime = startTime;
                }
                db.Sessions.Add(session);
                //Make sure the user has been loaded
                db.Entry(session).Reference(s => s.User).Load();
                db.SaveChanges();
                return session;
            }
        }

        /// <summary>
        /// Each call inserts a new active row and does not look for an existing one for the same
        /// user and session.
        /// </summary>
        public static Participant JoinSession(int userId, int sessionId)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                Participant participant = new Participant();
                participant.UserId = userId;
                participant.SessionId = sessionId;
                participant.Active = true;
                db.Participants.Add(participant);
                db.SaveChanges();
                return participant;
            }
        }

        /// <summary>
        /// Deactivates only the first active row found and returns null when there is none.
        /// </summary>
        public static Participant LeaveSession(int userId, int sessionId)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                var participant = db.Participants.Where(p => p.UserId == userId && p.SessionId == sessionId && p.Active).FirstOrDefault();
                if (participant != null)
                {
                    participant.Active = false;
                    db.SaveChanges();
                    return participant;
                }
                return null;
            }
        }

        public static void ExpireEmptySessions(int sessionExpirationMinutes, int participantExpirationMinutes)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                try
                {
                    // With participantExpirationMinutes = 30 at 12:00 UTC the cutoff is 11:30, and
                    // active participants created before 11:30 are deactivated; rows with no
                    // CreatedOn are never touched.
                    var maxParticipantAge = DateTime.UtcNow.AddMinutes(-participantExpirationMinutes);
                    // First mark all Participants that have been inactive as Inactive
                    var inactiveParticipants = (from participant in db.Participants where (participant.Active == true && participant.CreatedOn.HasValue && participant.CreatedOn.Value < maxParticipantAge) select participant);
                    foreach (var inactiveParticipant in inactiveParticipants)
                    {
                        inactiveParticipant.Active = false;
                    }
                    // Saved before the session query runs, so the database sees these
                    // deactivations when it counts active participants.
                    db.SaveChanges();
                    // Now change the state of all Sessions that have no Participants left
                    var maxSessionAge = DateTime.UtcNow.AddMinutes(-sessionExpirationMinutes);
                    // A session expires when it has no active participants, is not deleted or
                    // pinned, and is older than the cutoff by StartTime if set, otherwise by
                    // CreatedOn; sessions with neither date never expire.
                    var expiredSessions = (from session in db.Sessions where (session.Participants.Where(p => p.Active).Count() == 0 && session.IsDeleted == false && session.Pinned == false && ((session.StartTime.HasValue && session.StartTime.Value < maxSessionAge) || (!session.StartTime.HasValue && session.CreatedOn.HasValue && session.CreatedOn.Value < maxSessionAge))) select session);
                    foreach (var expiredSession in expiredSessions)
                    {
                        expiredSession.IsDeleted = true;
                    }
                    db.SaveChanges();
                }
                catch (Exception e)
                {
                    // Any exception is logged and not rethrown; if the second SaveChanges fails,
                    // the participant changes from the first are already saved.
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Generate a new session id
        /// </summary>
        /// <returns>SessionId</returns>
        private static String GenerateSessionId()
        {
            // Try to create a valid unique session code (only numbers) up to 100 times
            lock (SessionIdLocker)
            {
                int iterations = 0;
                string random = string.Empty;
                using (LorvirenDb db = new LorvirenDb())
                {
                    // Each attempt draws a new five-digit number string; codes of deleted sessions
                    // may be drawn again.
                    while (iterations < 100)
                    {
                        random = StringHelpers.RandomNumberString(5);
                        var sessionWithSameCode = db.Sessions.Where(s => s.SessionCode == random && s.IsDeleted == false).FirstOrDefault();
                        // No SessionId with the same Code in the DB found, return it
                        if (sessionWithSameCode == null)
                        {
                            break;
                        }
                        iterations++;
                    }
                }
                // iterations reaches 100 only when every attempt matched a live session.
                if (iterations < 100)
                {
                    return random;
                }
            }
            // Thrown after the lock is released, with a translated message.
            throw new Exception(i18n.TranslatedString("ralrera_exception_sesssion_cannotcreate"));
        }

        /// <summary>
        /// Store a message in the messages table of the database
        /// </summary>
        /// <param name="sendingUserId">Id of the User that sent the message</param>
        /// <param name="sessionId">Id of the session the message was sent in </param>
        /// <param name="message">Content of the given message</param>
        public static void LogMessage(int sendingUserId, int sessionId, SessionMessage message)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                db.SessionMessages.Add(message);
                db.SaveChanges();

                // The sender is attached after saving, so the caller's message object comes back
                // with User filled in.
                User user = db.Users.Find(sendingUserId);
                message.User = user;
            }
        }

        /// <summary>
        /// Get all messages for the session with the given identifier sorted by time
        /// </summary>
        /// <param name="sessionId">Id of the session to get all messages for</param>
        /// <returns>List of messages</returns>
        public static List<SessionMessage> GetMessages(int sessionId)
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                // User is loaded eagerly so senders can still be read after the context is
                // disposed.
                IQueryable<SessionMessage> messages = db.SessionMessages.Include("User").Where(m => m.SessionId == sessionId);
                // Oldest message first.
                var allMessages = messages.OrderBy(m => m.CreatedOn).ToList();
                return allMessages;
            }
        }

        /// <summary>
        /// Delete all Invitations with a deleted session.
        /// </summary>
        public static void DeleteInvalidInvitations()
        {
            using (LorvirenDb db = new LorvirenDb())
            {
                // Flags invitations whose session is already deleted; sessions expired later are
                // caught on a later run.
                IQueryable<Invitation> invitations = db.Invitations.Include(i => i.Session).Where(invitation => invitation.Session.IsDeleted && !invitation.IsDeleted);
                foreach (var invitation in invitations)
                {
                    invitation.IsDeleted = true;
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Updates a Session
        /// </summary>
        /// <param name="userId">Id of the User</param>
        /// <param name="sessionId">Id of the Session</param>
        /// <param name="session">Session with new data</param>
        public static Session UpdateSessionForUser(int userId, int sessionId, Session session)
        {
            // Does the user have access to the session?
            var ownerSession = GetSessionForUser(userId, sessionId);
            // Because the check goes through GetSessionForUser, invited users as well as owners
            // pass it.
            if (ownerSession != null)
            {
                using (LorvirenDb db = new LorvirenDb())
                {
                    // Loaded again in a fresh context and only Name and Pinned are copied; setting
                    // Pinned keeps ExpireEmptySessions from deleting the session.
                    var theSession = db.Sessions.Find(sessionId);
                    theSession.Name = session.Name;
                    theSession.Pinned = session.Pinned;
                    db.SaveChanges();
                    return theSession;
                }
            }
            return null;
        }
    }
}
