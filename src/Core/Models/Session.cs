/*
 * Holds sessions, their participants, invitations and chat messages. A Session's activity is
 * worked out on read from StartTime and the local clock and is never stored, while the creation
 * stamps use UTC.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalreRa.Core.Models
{
    public class Session
    {
        public int Id { get; set; }
        public string SessionCode { get; set; }
        public int UserId { get; set; }
        public User User { get; set; }
        public string Name { get; set; }
        public bool Pinned { get; set; }
        public DateTime? StartTime { get; set; }
        /// <summary>
        /// CreatedOn and ModifiedOn default to the UTC time of construction.
        /// </summary>
        public DateTime? CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
        public bool IsDeleted { get; set; }
        public ICollection<Participant> Participants { get; set; }

        /// <summary>
        /// A session with no start time, or one that starts before the activation time, is active.
        /// </summary>
        [NotMapped]
        public bool IsActive
        {
            // Example: at 10:00 the activation time is 10:05. A start at 10:04 is active, but a
            // start at 10:05 is not, because the comparison is strict.
            get { return !StartTime.HasValue || StartTime.Value < ScheduledSessionActivationTime(); }
        }

        /// <summary>
        /// Scheduled sessions open five minutes before their StartTime, which is local time.
        /// </summary>
        public static DateTime ScheduledSessionActivationTime()
        {
            // This reads DateTime.Now, so each call gives a new value and IsActive can change
            // between reads.
            return DateTime.Now.AddMinutes(5);
        }
    }

    public class Participant
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int SessionId { get; set; }
        /// <summary>
        /// Active is a stored flag and is unrelated to Session.IsActive.
        /// </summary>
        public bool Active { get; set; }
        public DateTime? CreatedOn { get; set; } = DateTime.UtcNow;
    }

    public class Invitation
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int SessionId { get; set; }
        public Session Session { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class SessionMessage
    {
        public int Id { get; set; }
        public int SessionId { get; set; }
        public int UserId { get; set; }
        public User User { get; set; }
        public string Text { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }
}
