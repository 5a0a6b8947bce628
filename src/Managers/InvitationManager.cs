/*
 * Invites a user, by email address, into a session the inviting user can access, creating a
 * temporary account and an address-book contact when needed. Invite saves the Invitation row
 * first, then hands off to one of two senders chosen by whether the session is active. The active
 * path sends a plain email and a notification, and the future path attaches an iCalendar event.
 * Both senders fill translation keys from the substitution map that CreateSubs builds, so
 * placeholders in those texts can only use the names that map holds.
 */
using DDay.iCal;
using log4net.Core;
using RalreRa.Core.Enums;
using RalreRa.Core.i18n;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Db;
using Lorviren.Server.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Web;

namespace RalreRa.Server.Managers
{
    public class InvitationManager
    {
        private static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(InvitationManager));

        /// <summary>
        /// Translation keys passed to i18n.TranslatedString; each message comes as a pair, one text
        /// for temporary users and one for existing users, picked by User.Temporary.
        /// </summary>
        private static string ActiveEmailBodyTempUser = "ralrera_invitationmanager_email_temporary_body";
        private static string ActiveEmailSubjectTempUser = "ralrera_invitation_active_email_temporaryuser_subject";

        private static string ActiveEmailBodyExistingUser = "ralrera_invitationmanager_email_existinguser_body";
        private static string ActiveEmailSubjectExistingUser = "ralrera_invitation_active_email_existinguser_subject";

        private static string ScheduledEMailSubjectTempUser = "ralrera_invitation_scheduled_email_temporaryuser_subject";
        private static string ScheduledEMailSubjectExistingUser = "ralrera_invitation_scheduled_email_existinguser_subject";

        private static string ScheduledEMailBodyTempUser = "ralrera_invitation_scheduled_email_temporaryuser_body";
        private static string ScheduledEMailBodyExistingUser = "ralrera_invitation_scheduled_email_existinguser_body";

        /// <summary>
        /// Keys for the texts inside the attached calendar event: its title, alarm text and the
        /// HTML and plain-text descriptions.
        /// </summary>
        private static string ScheduledEMailCalendarTitle = "ralrera_invitation_scheduled_event_title";
        private static string ScheduledEMailCalendarAlarm = "ralrera_invitation_scheduled_event_alarm";
        private static string ScheduledEMailCalendarDescriptionHtml = "ralrera_invitation_scheduled_event_description_html";
        private static string ScheduledEMailCalendarDescriptionText = "ralrera_invitation_scheduled_event_description_text";

        /// <summary>
        /// Returns the saved Invitation. invitedUserEmail must not be null, since it is trimmed
        /// before any check. An unknown or inaccessible session throws before the database is
        /// opened, and an invalid address throws before anything is written. A blank display name
        /// falls back to the trimmed email.
        /// </summary>
        public static Invitation Invite(int currentUserId, int sessionId, string invitedUserEmail, string invitedUserDisplayName)
        {
            var session = SessionManager.GetSessionForUser(currentUserId, sessionId);
            invitedUserEmail = invitedUserEmail.Trim();
            if (session == null)
            {
                throw new Exception(i18n.TranslatedString("ralrera_exception_invalid_session_id", new Dictionary<string, string> { { "SessionId", sessionId.ToString() } }));
            }

            if (string.IsNullOrEmpty(invitedUserDisplayName))
            {
                invitedUserDisplayName = invitedUserEmail;
            }

            var db = new LorvirenDb();
            try
            {
                if (!Email.IsValidEmail(invitedUserEmail))
                    throw new InvalidOperationException(i18n.TranslatedString("ralrera_exception_invalid_email"));

                var invitingUser = db.Users.Find(currentUserId);
                // Both sides are trimmed, so a stored username with stray spaces still matches the
                // trimmed address.
                var invitedUser = db.Users.Where(u => u.Username.Trim() == invitedUserEmail).FirstOrDefault();
                if (invitedUser == null)
                {
                    // A new account gets a random GUID password that is never sent, and the
                    // claim-account email is switched off for this registration.
                    var tempPassword = Guid.NewGuid().ToString();
                    invitedUser = UserManager.RegisterUser(invitingUser, new RegisterModel
                    {
                        Password = tempPassword,
                        ConfirmPassword = tempPassword,
                        DisplayName = invitedUserDisplayName,
                        Username = invitedUserEmail,
                        SendClaimAccountEmail = false
                    });
                }
                var invitation = new Invitation();
                invitation.UserId = invitedUser.Id;
                invitation.SessionId = session.Id;
                db.Invitations.Add(invitation);
                // The invitation is saved before any email is built, so a failure in sending
                // leaves the row in place. The active path logs such failures, while the future
                // path lets them reach the caller.
                db.SaveChanges();

                // The contact is looked up in the inviter's list by the invited address; a missing
                // one is added with that address as its work email.
                var contact = ContactManager.FindContact(invitingUser.Id, invitedUserEmail);
                if (contact == null)
                {
                    contact = new Contact
                    {
                        DisplayName = invitedUserDisplayName,
                        ContactType = ContactType.Regular,
                        OwnerUserId = invitingUser.Id,
                        ContactDetails = new List<ContactDetail>()
                        {
                            new ContactDetail()
                            {
                                TypeName = "email",
                                Level1Name = "work",
                                Value = invitedUserEmail
                            }
                        }
                    };
                    ContactManager.CreateContact(currentUserId, contact);
                }

                // Session state decides the message: an active session gets an immediate email, an
                // inactive one an email carrying a calendar event.
                if (session.IsActive)
                {
                    SendInviteForActiveSession(session, invitedUser, invitingUser);
                }
                else
                {
                    SendInviteForFutureSession(session, invitedUser, invitingUser);
                }
                return invitation;
            }
            finally
            {
                // The context is disposed even when validation or sending throws.
                db?.Dispose();

            }
        }

        public static Dictionary<string, string> CreateSubs(Session session, User invitedUser, User invitingUser)
        {
            var res = new Dictionary<string, string>
            {
                {"Scheme", ConfigManager.Instance.Scheme},
                {"Domain", ConfigManager.Instance.Domain },
                {"InvitedBy", invitingUser.DisplayName },
                {"Username", HttpUtility.UrlEncode(invitedUser.Username) },
                {"SessionId", session.Id.ToString() },
                {"SessionCode", session.SessionCode.ToString() }
            };

            if (invitedUser.Temporary)
            {
                //guest (temporary) user emails are different (unique code link)
                var code = UserManager.GetEmailCode(invitedUser, DateTime.UtcNow);
                res.Add("Code", code);
            }

            if (session.StartTime != null)
            {
                var local = session.StartTime.Value;
                //contact's timezone not found, set to universal

                try
                {
                    var tz = invitedUser.PreferredTimezone;
                    if (string.IsNullOrWhiteSpace(tz))
                    {
                        setDefaultStartTime(res, local);
                    }
                    else
                    {
                        // FindSystemTimeZoneById throws for an unknown id; the catch below then
                        // logs it and falls back to the UTC form, so an unusable timezone never
                        // stops the email.
                        var info = TimeZoneInfo.FindSystemTimeZoneById(tz);
                        // The formatted offset is followed by a space and the zone's standard
                        // name, or its daylight name when the converted time falls in daylight
                        // saving time.
                        local = TimeZoneInfo.ConvertTime(local, info);
                        //Tue, 24 Apr 2012 11:23:10 +5:30
                        res.Add("StartTime", new DateTimeOffset(local, info.GetUtcOffset(local)).ToString("ddd, dd MMM yyyy HH':'mm':'ss zzz ") + (info.IsDaylightSavingTime(local) ? info.DaylightName : info.StandardName));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    setDefaultStartTime(res, local);
                }
            }

            return res;
        }

        /// <summary>
        /// Converts to UTC and formats with the "R" (RFC 1123) pattern, e.g. "Tue, 24 Apr 2012
        /// 05:53:10 GMT"; ToUniversalTime treats a DateTime of unspecified kind as local time.
        /// </summary>
        private static void setDefaultStartTime(Dictionary<string, string> res, DateTime local)
        {
            local = local.ToUniversalTime();
            res.Add("StartTime", local.ToString("R"));
        }

        /// <summary>
        /// Sends the invitation for a session that is not active, with an iCalendar event attached.
        /// The session must have a StartTime, because CreateCalendarEvent reads its Value. Failures
        /// are not caught here.
        /// </summary>
        private static void SendInviteForFutureSession(Session session, User invitedUser, User invitingUser)
        {
            if (session.IsActive)
            {
                throw new Exception(i18n.TranslatedString("ralrera_exception_invalid_session_date"));
            }
            var calendar = CreateCalendarEvent(session, invitedUser, invitingUser);
            var subs = CreateSubs(session, invitedUser, invitingUser);

            var bodyKey = invitedUser.Temporary ? ScheduledEMailBodyTempUser : ScheduledEMailBodyExistingUser;
            var subjectKey = invitedUser.Temporary ? ScheduledEMailSubjectTempUser : ScheduledEMailSubjectExistingUser;

            // Values are HTML-encoded for the body only, so a display name such as "A & B" appears
            // as "A &amp; B" in the body but unchanged in the subject.
            var body = i18n.TranslatedString(bodyKey, subs.ToDictionary(s => s.Key, s => HttpUtility.HtmlEncode(s.Value)));
            var subject = i18n.TranslatedString(subjectKey, subs);

            var email = new Email(subject, body)
            {
                Calendar = calendar
            };
            email.Send(invitedUser.Username);
        }

        /// <summary>
        /// Builds a one-event iCalendar 2.0 object: a 30-minute event starting at the session's
        /// start time, organized by the inviting user, with plain-text and HTML descriptions and a
        /// display alarm.
        /// </summary>
        private static iCalendar CreateCalendarEvent(Session session, User invitedUser, User invitingUser)
        {
            var subs = CreateSubs(session, invitedUser, invitingUser);
            //Create the calendar and add an event to it
            iCalendar iCal = new iCalendar();
            iCal.Version = "2.0";
            var evt = iCal.Create<Event>();
            evt.Summary = i18n.TranslatedString(ScheduledEMailCalendarTitle, subs);
            evt.Start = new iCalDateTime(session.StartTime.Value);
            evt.Duration = TimeSpan.FromMinutes(30);
            evt.Description = i18n.TranslatedString(ScheduledEMailCalendarDescriptionText, subs);

            evt.Organizer = new Organizer(invitingUser.Username);
            evt.Organizer.CommonName = invitingUser.DisplayName;

            // A custom X-ALT-DESC property with FMTTYPE text/html carries the HTML description
            // next to the plain-text Description, for calendar clients that read it.
            CalendarProperty calProp = new CalendarProperty("X-ALT-DESC");
            calProp.AddParameter("FMTTYPE", "text/html");
            calProp.Value = i18n.TranslatedString(ScheduledEMailCalendarDescriptionHtml, subs);
            evt.AddProperty(calProp);

            var evtAlarm = iCal.Create<Alarm>();
            // A negative trigger fires before the start: -270 seconds is 4 minutes 30 seconds
            // ahead of the event.
            evtAlarm.Trigger = new Trigger(TimeSpan.FromSeconds(-270));
            evtAlarm.Action = AlarmAction.Display;
            evtAlarm.Description = i18n.TranslatedString(ScheduledEMailCalendarAlarm, subs);
            evt.Alarms.Add(evtAlarm);

            return iCal;
        }

        /// <summary>
        /// Sends the invitation for a running session. Any failure, including one in CreateSubs or
        /// the send, is logged and swallowed, so Invite still returns the saved invitation.
        /// </summary>
        private static void SendInviteForActiveSession(Session session, User invitedUser, User invitingUser)
        {
            try
            {
                var subs = CreateSubs(session, invitedUser, invitingUser);

                var bodyKey = invitedUser.Temporary ? ActiveEmailBodyTempUser : ActiveEmailBodyExistingUser;
                var subjectKey = invitedUser.Temporary ? ActiveEmailSubjectTempUser : ActiveEmailSubjectExistingUser;

                var body = i18n.TranslatedString(bodyKey, subs.ToDictionary(s => s.Key, s => HttpUtility.HtmlEncode(s.Value)));
                var subject = i18n.TranslatedString(subjectKey, subs);

                var email = new Email(subject, body);
                email.Send(invitedUser.Username);
                // Only existing users get the in-app notification, and only after the email was
                // sent, since a send failure jumps to the catch.
                if (!invitedUser.Temporary)
                {
                    NotificationManager.Instance.SessionInvitation(invitingUser, invitedUser, session.Id.ToString(), session.SessionCode);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
