/*
 * Reads, appends and soft-deletes messages of a one-to-one chat. Each operation first confirms the
 * current user is one of the chat's two members. Reads return a recent window in chronological
 * order, and clearing only flags rows as deleted.
 */
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace RalreRa.Server.Managers
{
    public class InternalChatMessageManager
    {
        /// <summary>
        /// Membership is checked inside the query through the chat's two user columns. Deleted
        /// messages and messages older than 30 days are dropped. Of the rest, the newest 25 are
        /// taken, then reversed: with 40 recent messages, the latest 25 come back oldest first.
        /// </summary>
        public static List<InternalChatMessage> GetInternalChatMessages(int chatId, int currentUserId)
        {
            using (var appDb = new LorvirenDb())
            {
                var query = appDb.InternalChatMessages
                    .Include(icm => icm.User).Include(icm => icm.InternalChatFile)
                    .Where(message => message.InternalChat.Id == chatId && !message.IsDeleted && (message.InternalChat.User1 == currentUserId || message.InternalChat.User2 == currentUserId));

                //limit to the last 30 days!
                var dt = DateTime.UtcNow.AddDays(-30);
                var messages = query.OrderByDescending(m => m.CreatedOn).Where(m => m.CreatedOn > dt).Take(25).ToList();
                messages.Reverse();
                return messages;
            }
        }

        /// <summary>
        /// Throws if the user is not a member of the chat. The chat and sender ids are overwritten
        /// from the arguments, so whatever the caller put there is ignored.
        /// </summary>
        public static InternalChatMessage LogInternalChatMessage(int chatId, int currentUserId, InternalChatMessage internalChatMessage)
        {
            using (var appDb = new LorvirenDb())
            {
                var chat = InternalChatManager.GetInternalChat(chatId, currentUserId);
                if (chat == null)
                    throw new InvalidOperationException("The specified chat was not found.");

                internalChatMessage.InternalChatId = chatId;
                internalChatMessage.UserId = currentUserId;
                appDb.InternalChatMessages.Add(internalChatMessage);
                appDb.SaveChanges();
                // Sender loaded after saving, so the returned message carries the user object that
                // reads normally include.
                internalChatMessage.User = appDb.Users.Find(internalChatMessage.UserId);
                return internalChatMessage;
            }
        }
        
        /// <summary>
        /// Marks every message in the chat deleted for both participants in one SQL update without
        /// loading rows. A non-member call silently does nothing.
        /// </summary>
        public static void ClearInternalChatMessages(int currentUserId, int chatId)
        {
            using (var appDb = new LorvirenDb())
            {
                var chat = InternalChatManager.GetInternalChat(chatId, currentUserId);

                if (chat != null)
                {
                    appDb.Database.ExecuteSqlCommand("update InternalChatMessages set IsDeleted = 1 where InternalChatId = @p0", chat.Id);
                }

            }
        }

    }

}
