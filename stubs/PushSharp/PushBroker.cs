// Stand-in for PushSharp, which no registry serves. The Apple and Google push services and the
// devices behind them are not rebuilt: a registered service "delivers" each notification by
// appending it to push.log in the folder of the pushOutbox setting, and the feedback that the
// real services give (a token changed or expired) is reported through PushFeedback.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using PushSharp.Core;

namespace PushSharp.Core
{
    public interface INotification
    {
        /// <summary>The token or registration id the notification goes to.</summary>
        string DeviceToken { get; }

        /// <summary>What the device receives.</summary>
        string Payload { get; }
    }

    public interface IPushChannel
    {
    }

    public delegate void NotificationSentDelegate(object sender, INotification notification);
    public delegate void NotificationFailedDelegate(object sender, INotification notification, Exception error);
    public delegate void ChannelExceptionDelegate(object sender, IPushChannel pushChannel, Exception error);
    public delegate void ServiceExceptionDelegate(object sender, Exception error);
    public delegate void DeviceSubscriptionExpiredDelegate(object sender, string expiredSubscriptionId, DateTime expirationDateUtc, INotification notification);
    public delegate void DeviceSubscriptionChangedDelegate(object sender, string oldSubscriptionId, string newSubscriptionId, INotification notification);
    public delegate void ChannelCreatedDelegate(object sender, IPushChannel pushChannel);
    public delegate void ChannelDestroyedDelegate(object sender);

    /// <summary>
    /// What the push services report about device tokens: a token that has a new id, or one that
    /// no longer reaches a device. The next notification sent to such a token raises the broker's
    /// matching event.
    /// </summary>
    public static class PushFeedback
    {
        internal static readonly Dictionary<string, string> Changed = new Dictionary<string, string>();
        internal static readonly HashSet<string> Expired = new HashSet<string>();

        public static void TokenChanged(string oldToken, string newToken)
        {
            lock (Changed) Changed[oldToken] = newToken;
        }

        public static void TokenExpired(string token)
        {
            lock (Changed) Expired.Add(token);
        }
    }
}

namespace PushSharp
{
    public class PushBroker : IPushChannel
    {
        public event NotificationSentDelegate OnNotificationSent;
        public event NotificationFailedDelegate OnNotificationFailed;
        public event ChannelExceptionDelegate OnChannelException;
        public event ServiceExceptionDelegate OnServiceException;
        public event DeviceSubscriptionExpiredDelegate OnDeviceSubscriptionExpired;
        public event DeviceSubscriptionChangedDelegate OnDeviceSubscriptionChanged;
        public event ChannelCreatedDelegate OnChannelCreated;
        public event ChannelDestroyedDelegate OnChannelDestroyed;

        private readonly Dictionary<Type, string> services = new Dictionary<Type, string>();

        /// <summary>
        /// The settings are ignored in this stub, which only maps GcmNotification to the name
        /// written to push.log, unlike PushSharp, which opens a GCM channel with the sender token.
        /// </summary>
        public void RegisterGcmService(Android.GcmPushChannelSettings settings)
        {
            Register(typeof(Android.GcmNotification), "GCM");
        }

        /// <summary>
        /// The settings, certificate included, are ignored in this stub, unlike PushSharp, which
        /// uses them to connect to the Apple service.
        /// </summary>
        public void RegisterAppleService(Apple.ApplePushChannelSettings settings)
        {
            Register(typeof(Apple.AppleNotification), "APN");
        }

        private void Register(Type notificationType, string name)
        {
            lock (services) services[notificationType] = name;
            OnChannelCreated?.Invoke(this, this);
        }

        /// <summary>
        /// Delivers the notification through the service registered for its type; without one it
        /// fails.
        /// </summary>
        public void QueueNotification(INotification notification)
        {
            // The whole delivery runs on the caller's thread and every event fires before this
            // method returns, unlike PushSharp, which queues the notification and raises its
            // events later from its own worker threads.
            string service;
            lock (services)
            {
                if (!services.TryGetValue(notification.GetType(), out service))
                {
                    service = null;
                }
            }
            if (service == null)
            {
                OnNotificationFailed?.Invoke(this, notification, new InvalidOperationException("No push service is registered for " + notification.GetType().Name + "."));
                return;
            }
            string newToken;
            bool expired;
            lock (PushFeedback.Changed)
            {
                PushFeedback.Changed.TryGetValue(notification.DeviceToken, out newToken);
                expired = PushFeedback.Expired.Contains(notification.DeviceToken);
            }
            if (expired)
            {
                OnDeviceSubscriptionExpired?.Invoke(this, notification.DeviceToken, DateTime.UtcNow, notification);
                return;
            }
            var outbox = ConfigurationManager.AppSettings["pushOutbox"];
            if (!string.IsNullOrEmpty(outbox))
            {
                Directory.CreateDirectory(outbox);
                lock (services)
                {
                    File.AppendAllText(Path.Combine(outbox, "push.log"), service + " " + (newToken ?? notification.DeviceToken) + " " + notification.Payload + Environment.NewLine);
                }
            }
            OnNotificationSent?.Invoke(this, notification);
            if (newToken != null)
            {
                OnDeviceSubscriptionChanged?.Invoke(this, notification.DeviceToken, newToken, notification);
            }
        }
    }
}

namespace PushSharp.Android
{
    public class GcmPushChannelSettings
    {
        public string SenderAuthToken { get; private set; }

        public GcmPushChannelSettings(string senderAuthToken)
        {
            SenderAuthToken = senderAuthToken;
        }
    }

    public class GcmNotification : INotification
    {
        public string RegistrationId { get; private set; }
        public string JsonData { get; private set; }

        public string DeviceToken { get { return RegistrationId; } }
        public string Payload { get { return JsonData; } }

        public GcmNotification ForDeviceRegistrationId(string registrationId)
        {
            RegistrationId = registrationId;
            return this;
        }

        public GcmNotification WithJson(string json)
        {
            JsonData = json;
            return this;
        }
    }
}

namespace PushSharp.Apple
{
    public class ApplePushChannelSettings
    {
        public bool Production { get; private set; }
        public byte[] Certificate { get; private set; }
        public string CertificatePassword { get; private set; }

        /// <summary>
        /// This stub only stores the certificate bytes and password, unlike PushSharp, which loads
        /// them as an X509 certificate here and throws if they are invalid.
        /// </summary>
        public ApplePushChannelSettings(bool production, byte[] certificate, string certificatePassword)
        {
            Production = production;
            Certificate = certificate;
            CertificatePassword = certificatePassword;
        }
    }

    /// <summary>
    /// The payload is the APNs JSON: alert, sound and badge under "aps", custom items beside it.
    /// </summary>
    public class AppleNotification : INotification
    {
        private readonly Dictionary<string, object> aps = new Dictionary<string, object>();
        private readonly Dictionary<string, object> payload = new Dictionary<string, object>();

        public string DeviceToken { get; private set; }

        public string Payload
        {
            get
            {
                var all = new Dictionary<string, object> { { "aps", aps } };
                foreach (var item in payload) all[item.Key] = item.Value;
                return Newtonsoft.Json.JsonConvert.SerializeObject(all);
            }
        }

        public AppleNotification ForDeviceToken(string deviceToken)
        {
            DeviceToken = deviceToken;
            return this;
        }

        public AppleNotification WithAlert(string alert)
        {
            aps["alert"] = alert;
            return this;
        }

        public AppleNotification WithSound(string sound)
        {
            aps["sound"] = sound;
            return this;
        }

        public AppleNotification WithBadge(int badge)
        {
            aps["badge"] = badge;
            return this;
        }

        public AppleNotification WithCustomItem(string key, params object[] values)
        {
            payload[key] = values.Length == 1 ? values[0] : values;
            return this;
        }
    }
}
