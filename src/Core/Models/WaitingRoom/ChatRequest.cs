using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalreRa.Core.Models.WaitingRoom
{
    /// <summary>
    /// A visitor's request for a chat in the waiting room. For an SMS request Email holds the
    /// phone number.
    /// </summary>
    public class ChatRequest
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ChatId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Question { get; set; }
        public bool IsSMS { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// One line of a waiting-room chat; User is null for the visitor.
    /// </summary>
    public class ChatMessage
    {
        public int Id { get; set; }
        public int ChatId { get; set; }
        public int? UserId { get; set; }
        public User User { get; set; }
        public string Text { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }
}
