/*
 * Sends push notifications for session invitations and internal chat messages to each non-deleted
 * device of a recipient, through one shared PushSharp broker that routes Apple tokens to APN and
 * the rest to GCM. Callers register the GCM key and the APN certificate on the singleton, then
 * call the send methods. The send methods return at once and do their device lookups and queueing
 * on a thread-pool thread. Each device's network comes from its stored value, or is guessed from
 * the token's shape when blank, and devices marked none are skipped. Broker events about changed
 * or expired subscriptions go back to UserManager, which recovers the owning user from the GCM
 * JSON payload when there is one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using log4net;
using PushSharp;
using PushSharp.Android;
using PushSharp.Apple;
using PushSharp.Core;
using RalreRa.Core.i18n;
using RalreRa.Core.Models;
using RalreRa.Core.Attributes;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace RalreRa.Server.Managers
{
    /// <summary>
    /// Singleton wrapping one PushBroker; the private constructor means every caller shares the
    /// same broker, so services registered by any caller serve every later send.
    /// </summary>
    public sealed class NotificationManager
    {
        /// <summary>
        /// Values stored in Device.NotificationNetwork; the send methods compare against APN
        /// exactly, while NONE is matched case-insensitively through IsNoneToken, so "none" or
        /// "None" also suppress pushes.
        /// </summary>
        public const string NETWORKAPPLE = "APN";
        public const string NETWORKGOOGLE = "GCM";
        public const string NETWORKNONE = "NONE";

        private PushBroker push;
        /// <summary>
        /// Built during type initialization, before any caller can reach Instance, so there is
        /// exactly one set of event subscriptions on the broker.
        /// </summary>
        private static readonly NotificationManager instance = new NotificationManager();
        private readonly ILog Log = LogManager.GetLogger(typeof(NotificationManager));
        
        public static NotificationManager Instance
        {
            get
            {
                return instance;
            }
        }
        
        private NotificationManager()
        {
            push = new PushBroker();

            // Wire up the events for all the services that the broker registers
            push.OnNotificationSent += NotificationSent;
            push.OnChannelException += ChannelException;
            push.OnServiceException += ServiceException;
            push.OnNotificationFailed += NotificationFailed;
            // These two handlers update or remove stored devices in UserManager, keeping saved
            // tokens in step with what the push services report.
            push.OnDeviceSubscriptionExpired += DeviceSubscriptionExpired;
            push.OnDeviceSubscriptionChanged += DeviceSubscriptionChanged;
            push.OnChannelCreated += ChannelCreated;
            push.OnChannelDestroyed += ChannelDestroyed;
        }

        /// <summary>
        /// GCM notifications queued by the send methods rely on this service being registered on
        /// the shared broker first.
        /// </summary>
        public void RegisterGcm(string key){
            // Registering the GCM service takes an auth key
            push.RegisterGcmService(new GcmPushChannelSettings(key));
        }
        
        public void RegisterAPN(string certificatePath, string certificatePassword, bool useProduction){
            // Reads the whole certificate file into memory; a missing or unreadable path throws
            // here, before anything is registered with the broker.
            byte[] certData = File.ReadAllBytes(certificatePath);
            // useProduction selects Apple's production environment instead of the sandbox.
            push.RegisterAppleService(new ApplePushChannelSettings(useProduction, certData, certificatePassword));
        }

        public void SessionInvitation(User from, User to, string sessionId, string sessionName){
            // Work runs on a thread-pool thread, so the caller returns at once and never sees a
            // failure; any exception is only logged.
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object args) {
                // One try block surrounds the whole loop, so an exception on one device stops
                // invitations to the devices after it.
                try {
                    string network = string.Empty;
                    foreach (Device device in UserManager.GetUserDevices(to)){
                        // Deleted devices remain in the user's device list but get no push.
                        if (device.IsDeleted)
                        {
                            continue;
                        }

                        network = device.NotificationNetwork;

                        // A blank network falls back to the token's shape: a token starting with
                        // 64 hex digits is treated as Apple, anything else, including a null
                        // token, as GCM.
                        if(String.IsNullOrWhiteSpace(network)){
                            network = IsAPNToken(device.NotificationToken) ? NETWORKAPPLE : NETWORKGOOGLE;
                        }

                        // Apple pushes carry the alert text plus every invitation field as custom
                        // items, with a fixed badge of 1 and the default sound.
                        if(network == NETWORKAPPLE){
                            push.QueueNotification(new AppleNotification()
                                    .ForDeviceToken(device.NotificationToken)
                                    .WithAlert(String.Format("{0} has invited {1} to Collage Session {2}", from.DisplayName, to.DisplayName, sessionName))
                                    .WithSound("default")
                                    .WithBadge(1)
                                    .WithCustomItem("CreatedOn", DateTime.UtcNow)
                                    .WithCustomItem("ToUserId", to.Id.ToString())
                                    .WithCustomItem("ToUserName", to.DisplayName)
                                    .WithCustomItem("ToUserEmail", to.Username)
                                    .WithCustomItem("FromUserEmail", from.Username)
                                    .WithCustomItem("FromUserName", from.DisplayName)
                                    .WithCustomItem("FromId", from.Id.ToString())
                                    .WithCustomItem("SessionId", sessionId)
                                    .WithCustomItem("SessionName", sessionName)
                                    .WithCustomItem("Type", "invitation"));

                        }else if(!IsNoneToken(network)){
                            // Any network that is neither APN nor none, such as GCM or an
                            // unrecognized value, goes to GCM with the same fields serialized as
                            // JSON; its ToUserId is what the subscription event handlers read
                            // back.
                            GcmInviteNotice notification = new GcmInviteNotice(){
                                CreatedOn = DateTime.UtcNow,
                                ToUserId = to.Id.ToString(),
                                ToUserName = to.DisplayName,
                                FromUserName = from.DisplayName,
                                FromId = from.Id.ToString(),
                                ToUserEmail = to.Username,
                                FromUserEmail = from.Username,
                                SessionId = sessionId,
                                SessionName = sessionName,
                                Type = "invitation"};
                            push.QueueNotification(new GcmNotification()
                                                   .ForDeviceRegistrationId(device.NotificationToken)
                                                   .WithJson(JsonConvert.SerializeObject(notification))
                                                   );
                        }
                    }
                }catch(Exception e){
                    Log.Error("Could not sent Invites", e);
                }
            }));
        }

        public void InternalChatNotification(User from, User to, InternalChatNotification userNotification) {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object args) {
                try {
                    string network = string.Empty;
                    string messageKey;
                    // Three known chat types get their own message key; for example
                    // internalchatfile yields
                    // ralrera_notificationmanager_internalchat_message_internalchatfile, and any
                    // other type uses the _default key.
                    switch (userNotification.NotificationType) {
                        case "internalchatmessage":
                        case "internalchatfile":
                        case "internalchatvideo":
                            messageKey = "ralrera_notificationmanager_internalchat_message_" + userNotification.NotificationType;
                            break;
                        default:
                            messageKey = "ralrera_notificationmanager_internalchat_message_default";
                            break;
                    }
                    // The message is translated once, before the loop, passing the sender's
                    // display name and the notification detail under FromName and Detail, so every
                    // device receives the same text.
                    string message = i18n.TranslatedString(messageKey, new Dictionary<string, string> {{"FromName", from.DisplayName}, {"Detail", userNotification.NotificationDetail()}});

                    // Same device filtering and network fallback as SessionInvitation: deleted
                    // devices skipped, blank networks guessed from the token, none skipped.
                    foreach (Device device in UserManager.GetUserDevices(to)){
                        if (device.IsDeleted)
                        {
                            continue;
                        }

                        network = device.NotificationNetwork;

                        if(String.IsNullOrWhiteSpace(network)){
                            network = IsAPNToken(device.NotificationToken) ? NETWORKAPPLE : NETWORKGOOGLE;
                        }

                        if(network == NETWORKAPPLE){
                            // The Apple alert is the translated message; the payload also carries
                            // the chat id and detail id so the app can locate the item.
                            push.QueueNotification(new AppleNotification()
                                    .ForDeviceToken(device.NotificationToken)
                                    .WithAlert(message)
                                    .WithSound("default")
                                    .WithBadge(1)
                                    .WithCustomItem("CreatedOn", DateTime.UtcNow)
                                    .WithCustomItem("ToUserId", to.Id.ToString())
                                    .WithCustomItem("ToUserName", to.DisplayName)
                                    .WithCustomItem("FromUserName", from.DisplayName)
                                    .WithCustomItem("FromId", from.Id.ToString())
                                    .WithCustomItem("ToUserEmail", to.Username)
                                    .WithCustomItem("FromUserEmail", from.Username)
                                    .WithCustomItem("Detail", userNotification.NotificationDetail())
                                    .WithCustomItem("DetailId", userNotification.NotificationDetailId())
                                    .WithCustomItem("InternalChatId", userNotification.InternalChat.Id)
                                    .WithCustomItem("Type", userNotification.NotificationType));
                        }else if(!IsNoneToken(network)){
                            // The caller's notification object is changed here, only on the GCM
                            // branch, so after the work item reaches a GCM device the caller may
                            // see To and From set.
                            userNotification.To = to;
                            userNotification.From = from;

                            // This type also has a string ToUserId, so the event handlers, which
                            // parse every GCM payload as GcmInviteNotice, can still recover the
                            // user id from chat notifications.
                            GcmUserNotification notification = new GcmUserNotification(){
                                CreatedOn = DateTime.UtcNow,
                                ToUserId = to.Id.ToString(),
                                ToUserName = to.DisplayName,
                                FromUserName = from.DisplayName,
                                FromId = from.Id.ToString(),
                                ToUserEmail = to.Username,
                                FromUserEmail = from.Username,
                                InternalChatId = userNotification.InternalChat.Id.ToString(),
                                Detail = userNotification.NotificationDetail(),
                                DetailId = userNotification.NotificationDetailId().ToString(),
                                Type = userNotification.NotificationType };
                            push.QueueNotification(new GcmNotification()
                                                   .ForDeviceRegistrationId(device.NotificationToken)
                                                   .WithJson(JsonConvert.SerializeObject(notification))
                                                   );
                            Log.Debug("Queued for GCM");
                        }
                    }
                }catch(Exception e){
                    Log.Error("Could not send Internal Chat notification", e);
                }
            }));
        }

        /// <summary>
        /// Accepts any token that begins with 64 hex digits in either case; longer tokens still
        /// match because the pattern has no end anchor, and null returns false.
        /// </summary>
        public static bool IsAPNToken(string token){
            if (token == null) return false;
            return Regex.Match(token, "^[A-Fa-f0-9]{64}").Success;
        }

        /// <summary>
        /// Lower-cases before comparing, so NONE, None and none all match; null returns false.
        /// </summary>
        public static bool IsNoneToken(string token){
            return token != null && token.ToLower() == "none";
        }

        #region Event Handlers
        /// <summary>
        /// Raised when a push service reports a new id for a device. For a GCM notification the
        /// owner comes from the payload's ToUserId, so only that user's device is updated;
        /// otherwise, with no user to go on, every stored device holding the old id is updated.
        /// </summary>
        private void DeviceSubscriptionChanged(object sender, string oldSubscriptionId, string newSubscriptionId, INotification notification)
        {
            GcmNotification gcm = null;
            if(notification != null){
                gcm = notification as GcmNotification;
            }

            if(gcm != null){
                GcmInviteNotice gcmMessage = JsonConvert.DeserializeObject<GcmInviteNotice>(gcm.JsonData);
                // Convert.ToInt32 throws on a non-numeric id, so the payload's ToUserId has to
                // hold the integer user id the send methods write.
                int userId = Convert.ToInt32(gcmMessage.ToUserId);
                UserManager.UpdateUserDevice(userId, oldSubscriptionId, newSubscriptionId);
            }else{
                //this occurs for iOS platform as we don't know the users
                UserManager.UpdateAllDevices(oldSubscriptionId, newSubscriptionId);
            }
        }

        /// <summary>
        /// Removes a token the push service reports as expired: for a GCM notification only that
        /// user's device, rebuilt from the payload's user id and the token with its network guessed
        /// from the token's shape; otherwise every stored device with that token.
        /// </summary>
        private void DeviceSubscriptionExpired(object sender, string expiredDeviceSubscriptionId, DateTime timestamp, INotification notification)
        {

            GcmNotification gcm = null;
            if(notification != null){
                gcm = notification as GcmNotification;
            }

            if(gcm != null){
                GcmInviteNotice gcmMessage = JsonConvert.DeserializeObject<GcmInviteNotice>(gcm.JsonData);
                int userId = Convert.ToInt32(gcmMessage.ToUserId);
                UserManager.DeleteUserDevice(new Device(){UserId = userId, NotificationToken = expiredDeviceSubscriptionId, NotificationNetwork = IsAPNToken(expiredDeviceSubscriptionId) ? NETWORKAPPLE : NETWORKGOOGLE });
            }else{
                UserManager.DeleteAllDevices(expiredDeviceSubscriptionId);
            }
        }

        private void NotificationSent(object sender, INotification notification)
        {
        }

        private void NotificationFailed(object sender, INotification notification, Exception notificationFailureException)
        {
        }

        private void ChannelException(object sender, IPushChannel channel, Exception exception)
        {
        }

        private void ServiceException(object sender, Exception exception)
        {
        }

        private void ChannelDestroyed(object sender)
        {
        }

        private void ChannelCreated(object sender, IPushChannel pushChannel)
        {
        }

        #endregion

    }

    /// <summary>
    /// JSON payload for GCM invitations, and also the type the subscription handlers deserialize
    /// every GCM payload into; its property names become the JSON keys the client reads.
    /// </summary>
    internal class GcmInviteNotice {
        [ReadOnly(true)]
        [DateTimeKind(DateTimeKind.Utc)]
        public DateTime? CreatedOn {get; set;}

        public string Type { get; set; }
        public string ToUserId { get; set; }
        public string ToUserName { get; set; }
        public string FromUserName { get; set; }
        public string FromId { get; set; }
        public string ToUserEmail { get; set; }
        public string FromUserEmail { get; set; }
        public string SessionId { get; set; }
        public string SessionName { get; set; }
    }

    /// <summary>
    /// JSON payload for GCM chat notifications; ids travel as strings, for example a chat id of 7
    /// is sent as "7".
    /// </summary>
    internal class GcmUserNotification {
        [ReadOnly(true)]
        [DateTimeKind(DateTimeKind.Utc)]
        public DateTime? CreatedOn {get; set;}

        public string Type { get; set; }
        public string ToUserId { get; set; }
        public string ToUserName { get; set; }
        public string FromUserName { get; set; }
        public string FromId { get; set; }
        public string ToUserEmail { get; set; }
        public string FromUserEmail { get; set; }
        public string InternalChatId { get; set; }
        public string Detail {get; set;}
        public string DetailId { get; set; }
    }
}
