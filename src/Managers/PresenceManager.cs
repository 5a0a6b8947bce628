/*
 * Works out a user's presence from the WebSync clients bound to their username, and builds
 * per-company presence channel names.
 */
using System;
using System.Linq;
using FM.WebSync.Server;
using Newtonsoft.Json;
using RalreRa.Core.Enums;
using RalreRa.Core.Models;
using System.Collections.Generic;

namespace RalreRa.Server.Managers {
    public class PresenceManager
    {
        public PresenceManager()
        {
        }
        
        public static Presence GetWebSyncPresence(string username)
        {
            string usernameJson = JsonConvert.SerializeObject(username); // need the JSON encoded username for the record
            // Matching the record needs the quoted form: bob is looked up as "bob", quotes
            // included.
            ClientReference[] clients = WebSyncServer.GetBoundClients(new FM.WebSync.Record("username", usernameJson));
            return GetPresence(clients);
        }
        /// <summary>
        /// Null or no clients gives Offline; otherwise Busy when any client has a subscription
        /// whose channel contains videoconference, else Available.
        /// </summary>
        public static Presence GetPresence(ClientReference[] clients)
        {
            Presence presence = Presence.Offline;
            if (clients != null && clients.Count() > 0) {
                presence = clients.Any(r => r.Subscriptions.Any(sub => sub.Channel.Contains("videoconference"))) ? Presence.Busy : Presence.Available;
            }

            return presence;
        }
        
        public static string GetPresenceChannel(string companyId)
        {
            // For example company 42 gives /42/presence; the int overload formats the same way.
            return string.Format("/{0}/presence", companyId);
        }
        
        public static string GetPresenceChannel(int companyId)
        {
            return GetPresenceChannel(companyId.ToString());
        }

        /// <summary>
        /// Sets Presence on each user in place, one WebSync lookup per user, and returns the same
        /// list.
        /// </summary>
        public static List<User> ApplyWebSyncPresence(List<User> users)
        {
            foreach (User user in users) {
                user.Presence = GetWebSyncPresence(user.Username);
            }
            return users;
        }
    }
}
