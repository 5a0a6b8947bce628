/*
 * Request and result shapes are filled from client input or from search results. Their fields are
 * read by the managers, and no rules are attached here.
 */
namespace RalreRa.Core.Models.Binding
{
    public class RegisterModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// This is a client-set flag carried alongside the registration fields.
        /// </summary>
        public bool SendClaimAccountEmail { get; set; }
    }

    public class InternalChatInvitationModel
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    public class SugarSearchParamModel
    {
        public string Email { get; set; }
    }

    public class SugarSearchResultModel
    {
        /// <summary>
        /// Contact and Lead come from the SugarRest.Model types, so the result can hold either,
        /// both or neither.
        /// </summary>
        public SugarRest.Model.Contact Contact { get; set; }
        public SugarRest.Model.Lead Lead { get; set; }
    }

    public class SugarNote
    {
        public int ChatId { get; set; }
        public string RecordId { get; set; }
    }
}
