/*
 * Manages one-to-one chats between two users and delivers chat notifications. A chat is stored
 * once per pair, whichever user is listed first. Access checks pass only when the current user is
 * one of the pair. Notifications go to every participant except the sender, by two routes: a
 * real-time WebSync publish and the notification manager.
 */
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using System;
using System.Linq;
using System.Web;
using FM.WebSync;
using FM.WebSync.Server;
using Newtonsoft.Json;
using System.Data.Entity;

namespace RalreRa.Server.Managers
{
    public class InternalChatManager
    {
        /// <summary>
        /// Looks the pair up in both orders, so (3, 8) and (8, 3) resolve to the same row. A new
        /// chat is created only when neither order exists. The existing chat comes back with its
        /// messages loaded.
        /// </summary>
        public static InternalChat CreateInternalChat(InternalChat model)
        {
            using (var applicationDb = new LorvirenDb())
            {

                var user1 = model.User1;
                var user2 = model.User2;
                var chat = applicationDb.InternalChats.Include(ic => ic.InternalChatMessages).Where(chats => (chats.User1 == user1 && chats.User2 == user2) || (chats.User1 == user2 && chats.User2 == user1)).FirstOrDefault();


                if (chat == null)
                {
                    chat = new InternalChat
                    {
                        User1 = user1,
                        User2 = user2
                    };

                    applicationDb.InternalChats.Add(chat);
                    applicationDb.SaveChanges();
                }
                return chat;
            }
        }
        

        /// <summary>
        /// Returns null both when the chat does not exist and when the user is not one of its two
        /// members, so callers cannot tell these cases apart.
        /// </summary>
        public static InternalChat GetInternalChat(int chatId, int currentUserId)
        {
            using (var appDb = new LorvirenDb())
            {
                var chat = appDb.InternalChats.Find(chatId);
                if (chat != null && (chat.User1 == currentUserId || chat.User2 == currentUserId))
                {
                    return chat;
                }

                return null;
            }
        }

        /// <summary>
        /// Does nothing if the sender is not a member of the chat. Otherwise it sets From and
        /// InternalChat on the caller's notification object before fanning it out.
        /// </summary>
        public static void NotifyOtherUsers(int chatId, int currentUserId, InternalChatNotification notification)
        {
            var user = UserManager.GetUser(currentUserId);
            var chat = GetInternalChat(chatId, currentUserId);
            if (chat == null)
                return;

            notification.From = user;
            notification.InternalChat = chat;

            var internalChatParticipantIds = InternalChatParticipantManager.GetInternalChatParticipantIds(chatId);
            foreach (var participantId in internalChatParticipantIds)
            {
                // The sender is in the participant list too, so it is skipped to avoid notifying
                // them of their own action.
                if (participantId == user.Id)
                    // skip current user!
                    continue;

                SendUserNotification(user.Id, participantId, notification);
            }
        }
        
        public static void SendUserNotification(int fromId, int toId, InternalChatNotification userNotification)
        {
            var toUser = UserManager.GetUser(toId);
            var fromUser = UserManager.GetUser(fromId);

            //send it over web sync so the messenger receives it in real-time
            var channel = String.Format("/{0}/user/{1}", toUser.CompanyId, toUser.Id);
            var publication = new Publication();
            publication.DataJson = JsonConvert.SerializeObject(userNotification);
            publication.Channel = channel;
            WebSyncServer.Publish(publication);

            //send it via notification systems (PUSH or whatever)
            NotificationManager.Instance.InternalChatNotification(fromUser, toUser, userNotification);
        }
        
    }
}
