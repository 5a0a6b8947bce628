/*
 * Invites someone by email to chat with the current user. It reuses the account whose username
 * equals the email, or registers one with a random password. It then records an invitation row and
 * adds the address to the inviter's contacts if it is not already there. Finally it emails one of
 * two HTML bodies, chosen by whether the invited account is temporary. Mail failures are only
 * logged, so the saved invitation and contact remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
    public class InternalChatInvitationManager
    {
        /// <summary>
        /// Used only to record exceptions thrown while building or sending the invitation email.
        /// </summary>
        static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(InternalChatInvitationManager));
        /// <summary>
        /// HTML body (line breaks are &lt;br/&gt; tags) sent when the invited account is temporary.
        /// </summary>
        static string TemporaryUserBodyTemplate = @"Check out this app called ""Lorviren Messenger""! We can use it for secure, 100% HIPAA-compliant texting and video calls for telemedicine. It also has a great file-sharing feature you can use to send me large studies securely; faster and easier than email!<br/>
<br/>
The HIPAA-compliant video calling works just like Facetime or Skype – it makes telemedicine way cheaper and easier than a phone call!<br/>
<br/>
Also, check out their ""Collage"" telemedicine suite - it's amazing!<br/>
<br/>
Here's a link to download the app - you can open it from your iPad or Android device right away: https://app.example/getitnow
<br/><br/>
Also, you can use it right in your browser - open Chrome or Firefox, and browse directly to https://app.example!";
        /// <summary>
        /// HTML body for an account that is not temporary; {InvitedBy} is replaced with the
        /// inviter's HTML-encoded display name before sending.
        /// </summary>
        static string ExistingUserBodyTemplate = @"{InvitedBy} has added you as a buddy in ""Lorviren Messenger"". <br/>
<br/>
Visit them online and have a secure chat or video conference now! <br/>
<br/>
Here's a link to download the app - you can open it from your iPad or Android device right away: https://app.example/getitnow
<br/><br/>
Also, you can use it right in your browser - open Chrome or Firefox, and browse directly to https://app.example!
";

        /// <summary>
        /// Steps run in a fixed order: validate, resolve or register the user, save the invitation,
        /// add the contact, then send mail. Each step before the email commits on its own, so an
        /// exception in a later step leaves the earlier rows saved.
        /// </summary>
        public static InternalChatInvitation CreateInternalChatInvitation(int currentUserId, InternalChatInvitationModel model)
        {
            using (var applicationDb = new LorvirenDb())
            {
                // Rejects a bad address before any lookup or write, so nothing is registered or
                // saved for it.
                if (!Lorviren.Server.Network.Email.IsValidEmail(model.Email))
                    throw new InvalidOperationException("The specified email address is invalid.");

                var currentUser = applicationDb.Users.Find(currentUserId);

                // The email address doubles as the username, so an exact username match identifies
                // an existing account.
                var user = applicationDb.Users.Where(u => u.Username == model.Email).FirstOrDefault();

                if (user == null)
                {
                    // A fresh GUID string fills both password fields, so the confirmation always
                    // matches and nobody knows the password.
                    var password = Guid.NewGuid().ToString();
                    user = UserManager.RegisterUser(currentUser, new RegisterModel
                    {
                        Password = password,
                        ConfirmPassword = password,
                        Username = model.Email,
                        SendClaimAccountEmail = false // we need to send our own template
                    });
                }

                // Saved immediately so the row exists even if contact creation or mailing later
                // fails.
                var internalChatInvitation = new InternalChatInvitation();
                internalChatInvitation.UserId = user.Id;
                applicationDb.InternalChatInvitations.Add(internalChatInvitation);
                applicationDb.SaveChanges();
                
                //add user to my personal address book
                var existing = ContactManager.FindContact(currentUser.Id, model.Email);
                // Skipping an existing contact keeps repeated invitations of the same address from
                // creating duplicate address-book entries.
                if(existing == null)
                {
                    var contact = new Contact
                    {
                        DisplayName = model.DisplayName,
                        ContactType = Core.Enums.ContactType.External,
                        OwnerUserId = currentUser.Id,
                        ContactDetails = new List<ContactDetail>
                        {
                            new ContactDetail
                            {
                                // Stored as a "work" email detail.
                                TypeName = "email",
                                Level1Name = "work",
                                Value = model.Email,
                            },
                        },
                    };
                    ContactManager.CreateContact(currentUserId, contact);
                }
                
                // Any exception from composing or sending is caught and logged, so the caller
                // still receives the invitation.
                try
                {
                    if (user.Temporary)
                    {
                        //send crafted letter to temporary user inviting them to the app
                        var emailBody = TemporaryUserBodyTemplate
                            .Replace("{InvitedBy}", currentUser.DisplayName)
                            .Replace("{Invited}", user.DisplayName);
                        var email = new Lorviren.Server.Network.Email(@"HIPAA-compliant secure texting and telemedicine app", emailBody);
                        email.Send(user.Username);
                    }
                    else
                    {
                        //send crafted letter to existing user telling them a user has added them as a buddy
                        var emailBody = ExistingUserBodyTemplate
                            .Replace("{InvitedBy}", HttpUtility.HtmlEncode(currentUser.DisplayName))
                            .Replace("{Invited}", HttpUtility.HtmlEncode(user.DisplayName));
                        var email = new Lorviren.Server.Network.Email(@"You've been added as a Buddy", emailBody);
                        email.Send(user.Username);
                    }
                } 
                catch (Exception x){
                    Log.Error(x);
                }
                // Returned even when the email could not be sent.
                return internalChatInvitation;
            }

        }
        
    }
}
