/*
 * Checks push delivery and presence. NotificationManager writes each push to the file at Log,
 * Pushed reads back the lines for one token, and WaitFor polls because delivery does not finish
 * within the calling thread. The push test runs one ordered sequence against the shared
 * NotificationManager.Instance. It sends first with no service registered, then after RegisterGcm
 * and RegisterAPN, then after PushFeedback reports a changed and an expired token. The presence
 * test binds WebSync clients by username and subscribes them to channels before asking
 * PresenceManager for each user's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FM.WebSync.Server;
using PushSharp.Core;
using RalreRa.Core.Models;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
    public class PushTests
    {
        private const string Log = "/tmp/lorviren/push/push.log";

        private static string[] Pushed(string token)
        {
            // The surrounding spaces match the token as a whole field, so it never matches inside
            // a longer token. A missing log yields an empty array.
            return File.Exists(Log) ? File.ReadAllLines(Log).Where(l => l.Contains(" " + token + " ")).ToArray() : new string[0];
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Up to 100 tries 100 ms apart, about ten seconds in all. The final assert checks the
            // condition again, so a timeout fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static Device AddDevice(User user, string token, string network = null, bool deleted = false)
        {
            using (var db = new LorvirenDb())
            {
                var device = db.Devices.Add(new Device { UserId = user.Id, NotificationToken = token, NotificationNetwork = network, IsDeleted = deleted });
                db.SaveChanges();
                return device;
            }
        }

        private static string AppleToken()
        {
            // Two 32-character hex GUIDs give a 64-character upper-case hex token. The test
            // expects the Apple alert payload in the log for tokens of this form.
            return (Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")).ToUpperInvariant();
        }

        [Fact]
        public void SendsToEachDeviceAndFollowsTheServicesFeedback()
        {
            var from = TestDb.AddUser("Ann");
            var to = TestDb.AddUser("Bob");
            var other = TestDb.AddUser("Cy");
            var android = "gcm-" + Guid.NewGuid();
            var apple = AppleToken();
            var gone = "gcm-" + Guid.NewGuid();
            var none = "none-" + Guid.NewGuid();
            // A deleted device and a device on NETWORKNONE must never receive a push; both are
            // checked after each send.
            AddDevice(to, gone, NotificationManager.NETWORKGOOGLE, true);
            AddDevice(to, none, NotificationManager.NETWORKNONE);
            AddDevice(to, android);
            AddDevice(to, apple);
            var chat = InternalChatManager.CreateInternalChat(new InternalChat { User1 = from.Id, User2 = to.Id });
            var notice = new InternalChatNotification { NotificationType = "internalchatfile", InternalChat = chat, File = new InternalChatFile { Id = 9, FileName = "scan.pdf" } };

            // No service registered yet: the notification fails, and the program goes on.
            NotificationManager.Instance.InternalChatNotification(from, to, notice);
            // A fixed sleep rather than WaitFor, because the expected outcome is that nothing
            // arrives.
            Thread.Sleep(1000);
            Assert.Empty(Pushed(android));

            var certificate = Path.GetTempFileName();
            NotificationManager.Instance.RegisterGcm("key");
            NotificationManager.Instance.RegisterAPN(certificate, "secret", false);

            NotificationManager.Instance.SessionInvitation(from, to, "12", "Rounds");
            WaitFor(() => Pushed(android).Length == 1 && Pushed(apple).Length == 1);
            Assert.Contains("\"alert\":\"Ann has invited Bob to Collage Session Rounds\"", Pushed(apple)[0]);
            Assert.Contains("\"ToUserId\":\"" + to.Id + "\"", Pushed(android)[0]);
            Assert.Empty(Pushed(gone).Concat(Pushed(none)));

            NotificationManager.Instance.InternalChatNotification(from, to, notice);
            WaitFor(() => Pushed(apple).Length == 2 && Pushed(android).Length == 2);
            Assert.Contains("\"alert\":\"Ann sent you the file scan.pdf\"", Pushed(apple)[1]);
            Assert.Empty(Pushed(gone).Concat(Pushed(none)));

            var renewed = "gcm-" + Guid.NewGuid();
            // A second user's devices reuse both tokens, to show how far each kind of feedback
            // reaches.
            var shared = AddDevice(other, android);
            AddDevice(other, apple);
            PushFeedback.TokenChanged(android, renewed);
            PushFeedback.TokenExpired(apple);
            // The renewed token must appear on the recipient's device while the other user's
            // shared Android device keeps the old token. The expired Apple token must mark both
            // users' devices deleted, hence the count of 2.
            NotificationManager.Instance.SessionInvitation(from, to, "12", "Rounds");
            WaitFor(() =>
            {
                using (var db = new LorvirenDb())
                {
                    return db.Devices.Any(d => d.UserId == to.Id && d.NotificationToken == renewed) && db.Devices.Count(d => d.NotificationToken == apple && d.IsDeleted) == 2;
                }
            });
            using (var db = new LorvirenDb())
            {
                Assert.Equal(android, db.Devices.Find(shared.Id).NotificationToken);
            }
        }

        [Fact]
        public void TellsPresenceFromBoundClients()
        {
            var away = TestDb.AddUser("Away");
            var here = TestDb.AddUser("Here");
            var busy = TestDb.AddUser("Busy");
            var hereClient = WebSyncServer.Connect();
            // Bound record values are JSON, hence the quoted username.
            hereClient.Bind(new FM.WebSync.Record("username", "\"" + here.Username + "\""));
            hereClient.Subscribe(PresenceManager.GetPresenceChannel(7));
            var busyClient = WebSyncServer.Connect();
            busyClient.Bind(new FM.WebSync.Record("username", "\"" + busy.Username + "\""));
            // A client subscribed to a videoconference channel is expected to show as Busy, and
            // one on the presence channel as Available. A user with no bound client shows as
            // Offline.
            busyClient.Subscribe("/7/videoconference/3");

            var users = PresenceManager.ApplyWebSyncPresence(new List<User> { away, here, busy });
            Assert.Equal("Offline,Available,Busy", string.Join(",", users.Select(u => u.Presence)));
            // The string overload must build the same channel path as the numeric one.
            Assert.Equal("/7/presence", PresenceManager.GetPresenceChannel("7"));
            // Disconnecting keeps these clients from changing presence results in other tests.
            WebSyncServer.Disconnect(hereClient);
            WebSyncServer.Disconnect(busyClient);
        }
    }
}
