// Stand-in for FM.WebSync, which no registry serves: an in-process real-time server. Clients
// connect, bind records and subscribe to channels; a publication reaches the subscribers of its
// channel.
using System.Collections.Generic;
using System.Linq;

namespace FM.WebSync
{
    public class Record
    {
        public string Key { get; set; }
        public string ValueJson { get; set; }

        public Record(string key, string valueJson)
        {
            Key = key;
            ValueJson = valueJson;
        }
    }

    public class Publication
    {
        public string Channel { get; set; }
        public string DataJson { get; set; }
    }

    public class Subscription
    {
        public string Channel { get; set; }
    }
}

namespace FM.WebSync.Server
{
    public class ClientReference
    {
        public List<Subscription> Subscriptions { get; } = new List<Subscription>();
        public List<Record> BoundRecords { get; } = new List<Record>();

        /// <summary>
        /// The publications this client has received, oldest first.
        /// </summary>
        public List<Publication> Received { get; } = new List<Publication>();

        public void Bind(Record record)
        {
            lock (WebSyncServer.Clients) BoundRecords.Add(record);
        }

        public void Subscribe(string channel)
        {
            lock (WebSyncServer.Clients) Subscriptions.Add(new Subscription { Channel = channel });
        }
    }

    /// <summary>
    /// The request a WebSync call came in on.
    /// </summary>
    public class WebSyncContext
    {
        public object OriginalContext { get; set; }
    }

    public static class WebSyncServer
    {
        internal static readonly List<ClientReference> Clients = new List<ClientReference>();

        public static ClientReference Connect()
        {
            var client = new ClientReference();
            lock (Clients) Clients.Add(client);
            return client;
        }

        public static void Disconnect(ClientReference client)
        {
            lock (Clients) Clients.Remove(client);
        }

        /// <summary>
        /// The clients that have bound a record with this key and value.
        /// </summary>
        public static ClientReference[] GetBoundClients(Record record)
        {
            lock (Clients)
            {
                return Clients.Where(c => c.BoundRecords.Any(r => r.Key == record.Key && r.ValueJson == record.ValueJson)).ToArray();
            }
        }

        /// <summary>
        /// Delivers the publication to every client subscribed to its channel; gives their number.
        /// </summary>
        public static int Publish(Publication publication)
        {
            lock (Clients)
            {
                var subscribers = Clients.Where(c => c.Subscriptions.Any(s => s.Channel == publication.Channel)).ToList();
                subscribers.ForEach(c => c.Received.Add(publication));
                return subscribers.Count;
            }
        }
    }
}
