/*
 * Exercises the internal chat managers against the test database. Covers opening a chat for a pair
 * of users, its participant list, publishing a message notification over WebSync, listing and
 * clearing messages, file records backed by files on disk and by tokens, and email invitations.
 * Each test makes its own users through TestDb.AddUser, so rows left by other tests don't change
 * the results.
 */
using System;
using System.IO;
using System.Linq;
using FM.WebSync.Server;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
    public class ChatTests
    {
        /// <summary>
        /// Both users get 7 as the second AddUser argument, the same number that starts the WebSync
        /// channels /7/user/{id} used below.
        /// </summary>
        private static InternalChat OpenChat(out User ann, out User bob)
        {
            ann = TestDb.AddUser("Ann", 7);
            bob = TestDb.AddUser("Bob", 7);
            return InternalChatManager.CreateInternalChat(new InternalChat { User1 = ann.Id, User2 = bob.Id });
        }

        [Fact]
        public void OpensOneChatForItsTwoUsersAndNotifiesTheOther()
        {
            User ann, bob;
            var chat = OpenChat(out ann, out bob);
            // Asking again with the two users swapped returns the chat already made, so a pair has
            // one chat whichever user opens it.
            Assert.Equal(chat.Id, InternalChatManager.CreateInternalChat(new InternalChat { User1 = bob.Id, User2 = ann.Id }).Id);
            // A member gets the chat back with User1 still Ann, while Eve, who is in no chat, gets
            // null.
            Assert.Equal(ann.Id, InternalChatManager.GetInternalChat(chat.Id, bob.Id).User1);
            Assert.Null(InternalChatManager.GetInternalChat(chat.Id, TestDb.AddUser("Eve").Id));
            var cy = TestDb.AddUser("Cy", 7);
            using (var db = new LorvirenDb())
            {
                // Cy joins only through a participant row, yet the id list holds the chat's two
                // users and Cy; it is sorted because the manager's order isn't asserted.
                db.InternalChatParticipants.Add(new InternalChatParticipant { InternalChatId = chat.Id, UserId = cy.Id });
                db.SaveChanges();
            }
            Assert.Equal(new[] { ann.Id, bob.Id, cy.Id }, InternalChatParticipantManager.GetInternalChatParticipantIds(chat.Id).OrderBy(i => i));

            // One client listens on Bob's channel and one on Ann's, so the test can check that the
            // notification reaches only users other than the sender.
            var client = WebSyncServer.Connect();
            client.Subscribe("/7/user/" + bob.Id);
            var self = WebSyncServer.Connect();
            self.Subscribe("/7/user/" + ann.Id);
            var message = InternalChatMessageManager.LogInternalChatMessage(chat.Id, ann.Id, new InternalChatMessage { Text = "Hi Bob" });
            InternalChatManager.NotifyOtherUsers(chat.Id, ann.Id, new InternalChatNotification { NotificationType = "internalchatmessage", Message = message });
            var publication = Assert.Single(client.Received);
            // The published JSON carries the type, the sender's display name under From, the chat
            // id and the logged message text.
            var json = Newtonsoft.Json.Linq.JObject.Parse(publication.DataJson);
            Assert.Equal("internalchatmessage", (string)json["NotificationType"]);
            Assert.Equal("Ann", (string)json["From"]["DisplayName"]);
            Assert.Equal(chat.Id, (int)json["InternalChat"]["Id"]);
            Assert.Equal("Hi Bob", (string)json["Message"]["Text"]);
            // Ann sent the message, so her own channel receives nothing.
            Assert.Empty(self.Received);
            // Disconnecting ends both subscriptions so they can't receive publications from later
            // tests.
            WebSyncServer.Disconnect(client);
            WebSyncServer.Disconnect(self);
        }

        [Fact]
        public void ListsRecentMessagesOldestFirstAndClears()
        {
            User ann, bob;
            var chat = OpenChat(out ann, out bob);
            var start = DateTime.UtcNow.AddHours(-1);
            using (var db = new LorvirenDb())
            {
                // Twenty-seven messages m0 to m26 are written one minute apart, starting an hour
                // ago.
                for (var i = 0; i < 27; i++)
                {
                    db.InternalChatMessages.Add(new InternalChatMessage { InternalChatId = chat.Id, UserId = ann.Id, Text = "m" + i, CreatedOn = start.AddMinutes(i) });
                }
                // The 31-day-old message and the deleted one must not show up in the list.
                db.InternalChatMessages.Add(new InternalChatMessage { InternalChatId = chat.Id, UserId = ann.Id, Text = "old", CreatedOn = DateTime.UtcNow.AddDays(-31) });
                db.InternalChatMessages.Add(new InternalChatMessage { InternalChatId = chat.Id, UserId = ann.Id, Text = "gone", IsDeleted = true });
                db.SaveChanges();
            }
            var messages = InternalChatMessageManager.GetInternalChatMessages(chat.Id, bob.Id);
            // Only the 25 newest of m0 to m26 come back, m2 to m26, ordered oldest first.
            Assert.Equal(Enumerable.Range(2, 25).Select(i => "m" + i), messages.Select(m => m.Text));
            // The author is loaded with each message.
            Assert.Equal("Ann", messages[0].User.DisplayName);
            // Eve is no participant: she reads an empty list, and logging a message as her throws.
            Assert.Empty(InternalChatMessageManager.GetInternalChatMessages(chat.Id, TestDb.AddUser("Eve").Id));
            Assert.Throws<InvalidOperationException>(() => InternalChatMessageManager.LogInternalChatMessage(chat.Id, TestDb.AddUser("Eve").Id, new InternalChatMessage { Text = "x" }));

            // This call takes the user id first and the chat id second, the reverse of
            // GetInternalChatMessages; after it Bob sees no messages.
            InternalChatMessageManager.ClearInternalChatMessages(bob.Id, chat.Id);
            Assert.Empty(InternalChatMessageManager.GetInternalChatMessages(chat.Id, bob.Id));
        }

        [Fact]
        public void KeepsFilesOnDiskBehindTokens()
        {
            User ann, bob;
            var chat = OpenChat(out ann, out bob);
            // The older file is dated one minute back, so it sorts after the new one.
            var older = InternalChatFileManager.LogInternalChatFile(ann.Id, new InternalChatFile { InternalChatId = chat.Id, FileName = "scan.pdf", CreatedOn = DateTime.UtcNow.AddMinutes(-1) });
            var file = InternalChatFileManager.LogInternalChatFile(bob.Id, new InternalChatFile { InternalChatId = chat.Id, FileName = "xray.png" });
            // The logged record comes back with its uploader loaded.
            Assert.Equal("Bob", file.User.DisplayName);
            // Files are listed newest first.
            Assert.Equal(new[] { "xray.png", "scan.pdf" }, InternalChatFileManager.GetInternalChatFiles(chat.Id).Select(f => f.FileName));

            // A record with no file at its disk path reads as null; once the file is written, the
            // same id returns the record.
            Assert.Null(InternalChatFileManager.GetInternalChatFile(file.Id));
            // The path is taken from the file with its chat attached, so the chat is set before
            // asking for it.
            file.InternalChat = chat;
            var path = InternalChatFile.GetInternalChatFilePath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "image");
            Assert.Equal("xray.png", InternalChatFileManager.GetInternalChatFile(file.Id).FileName);

            // A token made from the id and the current time parses back to the same file.
            var token = InternalChatFileManager.GenerateToken(file.Id, DateTime.UtcNow);
            Assert.Equal(file.Id, InternalChatFileManager.ParseFileToken(token).Id);
            // A changed character in the first cipher block garbles the whole "id|ticks" text.
            var tampered = token.Substring(0, 30) + (token[30] == 'A' ? 'B' : 'A') + token.Substring(31);
            // Parsing the altered token throws instead of returning null.
            Assert.ThrowsAny<Exception>(() => InternalChatFileManager.ParseFileToken(tampered));

            // Deleting removes the file from disk; the old token then parses to null and only the
            // older file is still listed.
            InternalChatFileManager.DeleteInternalChatFile(file.Id);
            Assert.False(File.Exists(path));
            Assert.Null(InternalChatFileManager.ParseFileToken(token));
            Assert.Equal(new[] { older.Id }, InternalChatFileManager.GetInternalChatFiles(chat.Id).Select(f => f.Id));
        }

        [Fact]
        public void InvitesByEmail()
        {
            // The inviter's name holds HTML tags, to check that the invitation mail encodes them.
            var me = TestDb.AddUser("Dr <b>Me</b>");
            var member = TestDb.AddUser("Member");
            var fresh = TestDb.Unique("new") + "@example.com";
            // The first address belongs to no user and the second to an existing one, and each
            // gets a different mail.
            InternalChatInvitationManager.CreateInternalChatInvitation(me.Id, new InternalChatInvitationModel { Email = fresh, DisplayName = "Newcomer" });
            InternalChatInvitationManager.CreateInternalChatInvitation(me.Id, new InternalChatInvitationModel { Email = member.Username, DisplayName = "Member" });

            Assert.Contains("Subject: HIPAA-compliant secure texting and telemedicine app", Assert.Single(Mail.To(fresh)));
            Assert.Contains("Dr &lt;b&gt;Me&lt;/b&gt; has added you as a buddy", Assert.Single(Mail.To(member.Username)));
            // The unknown address becomes a temporary user among the inviter's personal contacts,
            // and a contact named as given in the invitation.
            Assert.True(UserManager.GetUsersThatArePersonalContacts(me.Id).Single(u => u.Username == fresh).Temporary);
            Assert.Equal("Newcomer", ContactManager.FindContact(me.Id, fresh).DisplayName);
            // An address that isn't valid email throws instead of sending.
            Assert.Throws<InvalidOperationException>(() => InternalChatInvitationManager.CreateInternalChatInvitation(me.Id, new InternalChatInvitationModel { Email = "bad address" }));
        }
    }
}
