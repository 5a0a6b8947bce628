/*
 * Lists everyone who should receive a chat's notifications. These are the users recorded as
 * participants plus the chat's two members.
 */
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
    public class InternalChatParticipantManager
    {
        public static List<int> GetInternalChatParticipantIds(int internalChatId)
        {
            using (var applicationDb = new LorvirenDb())
            {
                var participantIds = applicationDb.InternalChatParticipants
                    .Where(participant => participant.InternalChatId == internalChatId)
                    .Select(participant => participant.UserId);

                var chat = applicationDb.InternalChats.Find(internalChatId);
                // Distinct removes overlap, so the two members appear once even if they are also
                // participant rows.
                return participantIds.Concat(new int[] { chat.User1, chat.User2 }).Distinct().ToList();
            }
        }


    }

}
