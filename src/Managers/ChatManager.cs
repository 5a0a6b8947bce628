/*
 * Reads waiting-room chat data, opening a fresh LorvirenDb for each call so that the results come
 * back detached.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using RalreRa.Core.Models.WaitingRoom;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
    public class ChatManager
    {
        public static ChatRequest GetChatRequest(int chatId)
        {
            using (var db = new LorvirenDb())
            {
                // Find uses the ChatRequests key, ChatId, and returns null when no row matches.
                return db.ChatRequests.Find(chatId);
            }
        }

        /// <summary>
        /// The messages of a waiting-room chat, oldest first, each with its sender.
        /// </summary>
        public static List<ChatMessage> GetChatMessages(int chatId)
        {
            using (var db = new LorvirenDb())
            {
                // CreatedOn is stored without fractional seconds, so messages can tie on it, and
                // Id then keeps their insertion order. Include is needed because lazy loading is
                // off.
                return db.ChatMessages.Include(m => m.User).Where(m => m.ChatId == chatId).OrderBy(m => m.CreatedOn).ThenBy(m => m.Id).ToList();
            }
        }
    }
}
