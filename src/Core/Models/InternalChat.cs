/*
 * Holds the entities of one-to-one internal chat: a chat between two users, its messages, its
 * uploaded files, its invitations and its participant pairs. A message may point at a file, and
 * files sit on disk at a path built from the chat id and file id. InternalChatNotification is not
 * stored. It bundles a sender, a receiver, a chat and a message or file so the text and id to send
 * can be read in one place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.IO;

namespace RalreRa.Core.Models
{
    public class InternalChat
    {
        public int Id { get; set; }
        /// <summary>
        /// User1 and User2 are plain user ids, with no key or navigation to User.
        /// </summary>
        public int User1 { get; set; }
        public int User2 { get; set; }
        public ICollection<InternalChatMessage> InternalChatMessages { get; set; }
    }

    public class InternalChatMessage
    {
        public int Id { get; set; }
        public int InternalChatId { get; set; }
        public InternalChat InternalChat { get; set; }
        public int UserId { get; set; }
        public User User { get; set; }
        /// <summary>
        /// A message that carries an upload points at its file record, and the field is null for
        /// plain text.
        /// </summary>
        public int? InternalChatFileId { get; set; }
        public InternalChatFile InternalChatFile { get; set; }
        public string Text { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// CreatedOn takes the current UTC time when the object is built, and is kept unless it is
        /// overwritten before saving.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }

    public class InternalChatFile
    {
        public int Id { get; set; }
        public int InternalChatId { get; set; }
        public InternalChat InternalChat { get; set; }
        public int UserId { get; set; }
        public User User { get; set; }
        public string FileName { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Files lie under the folder of the internalChatFileFolder setting, one folder per chat,
        /// each named by its record's Id.
        /// </summary>
        public static string GetInternalChatFilePath(InternalChatFile file)
        {
            // The InternalChat navigation must be loaded, because LorvirenDb has lazy loading off
            // and a null chat throws here. Example: with chat 7 and file 12, the path is the
            // configured folder plus "7\12". The stored FileName is not part of the path.
            return Path.Combine(ConfigurationManager.AppSettings["internalChatFileFolder"], file.InternalChat.Id.ToString(), file.Id.ToString());
        }
    }

    public class InternalChatInvitation
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }

    public class InternalChatParticipant
    {
        /// <summary>
        /// InternalChatId and UserId together form the key, so the same user cannot be listed twice
        /// for one chat.
        /// </summary>
        [Key, Column(Order = 0)]
        public int InternalChatId { get; set; }
        [Key, Column(Order = 1)]
        public int UserId { get; set; }
    }

    /// <summary>
    /// What one chat user tells the others: a message, a file or a video call.
    /// </summary>
    [NotMapped]
    public class InternalChatNotification
    {
        /// <summary>
        /// NotificationType is free text here and is checked nowhere in this class.
        /// </summary>
        public string NotificationType { get; set; }
        public User From { get; set; }
        public User To { get; set; }
        public InternalChat InternalChat { get; set; }
        public InternalChatMessage Message { get; set; }
        public InternalChatFile File { get; set; }

        public string NotificationDetail()
        {
            // The message wins when both are set: its text comes first, then the file name, and an
            // empty string when neither is set.
            return Message != null ? Message.Text : File != null ? File.FileName : string.Empty;
        }

        public int NotificationDetailId()
        {
            // This follows the same precedence as NotificationDetail and returns 0 when neither a
            // message nor a file is set.
            return Message != null ? Message.Id : File != null ? File.Id : 0;
        }
    }
}
