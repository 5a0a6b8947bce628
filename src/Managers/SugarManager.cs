/*
 * Connects chat requests to the Sugar service through the SugarRest client. It finds contacts and
 * leads matching a search term, files a chat transcript as a note on an existing contact or lead,
 * and creates a lead from a chat request. Each public method builds its own SugarClient from the
 * three app settings held in static fields. Beyond those settings there is no shared state.
 * Transcripts come from ChatManager and are shaped by GetNotes (note body) and GetSummary (title
 * line) before the note is created.
 */
using RalreRa.Core.Models.Binding;
using RalreRa.Core.Models.WaitingRoom;
using RalreRa.Server.Extensions;
using SugarRest;
using SugarRest.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;

namespace RalreRa.Server.Managers
{
    public class SugarManager
    {
        /// <summary>
        /// These settings are read once, when the class is first used. A missing key leaves the
        /// value null.
        /// </summary>
        static string Url = ConfigurationManager.AppSettings["sugarUrl"];
        static string Username = ConfigurationManager.AppSettings["sugarUsername"];
        static string Password = ConfigurationManager.AppSettings["sugarPassword"];

        public static SugarSearchResultModel Find(SugarSearchParamModel search)
        {
            var client = new SugarClient(Url, Username, Password);

            List<string> fields = new List<string>() {
                "full_name",
                "phone_home",
                "email",
                "phone_mobile",
                "phone_work",
                "phone_other",
                "email_1",
                "email_2"
            };

            // Both the Contacts and Leads searches use this same email query and field list.
            var sso = new SearchOptions { query = search.Email, fields = string.Join(",", fields.ToArray()) };

            // Search for existing Contacts first
            var contacts = client.GetBeans<Contact>("Contacts", sso);
            var leads = client.GetBeans<Lead>("Leads", sso);

            // Only the first match in each module is kept. Either property is null when the
            // response is null or has no records.
            var res = new SugarSearchResultModel()
            {
                Contact = contacts == null || contacts.records.Count == 0 ? null : contacts.records[0],
                Lead =  leads == null || leads.records.Count == 0 ? null : leads.records[0]
            };

            return res;
        }

        private static string GetNotes(ChatRequest request)
        {
            var allmessages = ChatManager.GetChatMessages(request.ChatId);
            // Messages with no User came from the visitor and are labelled with the request's
            // name. Messages are joined with a line break.
            var notes = string.Join("\n", allmessages.Select(m => (m.User == null ? request.Name : m.User.Username) + " : " + m.Text.BrToNewlines()));
            return notes;
        }

        private static string GetSummary(ChatRequest chatRequest)
        {
            // The date is today's UTC date in the current culture's short format, not the date of
            // the chat.
            return "Chat with " + chatRequest.Name + " on " + DateTime.UtcNow.ToShortDateString();
        }

        public static SugarNote UpdateContact(SugarNote note)
        {
            var client = new SugarClient(Url, Username, Password);
            var chat = ChatManager.GetChatRequest(note.ChatId);
            var notes = GetNotes(chat);
            var summary = GetSummary(chat);
            // The parent_type value ties the note to a contact, and the record id serves as both
            // the note's name and its parent.
            client.Create("Notes", new { name = note.RecordId, parent_type = "Contacts", parent_id = note.RecordId, summary, description = notes });

            return note;
        }

        public static SugarNote UpdateLead(SugarNote note)
        {
            var client = new SugarClient(Url, Username, Password);
            var chat = ChatManager.GetChatRequest(note.ChatId);
            var notes = GetNotes(chat);
            var summary = GetSummary(chat);
            // This matches UpdateContact except that parent_type attaches the note to a lead.
            client.Create("Notes", new { name = note.RecordId, parent_type = "Leads", parent_id = note.RecordId, summary, description = notes });

            return note;
        }

        public static Lead CreateLead(ChatRequest data)
        {
            var client = new SugarClient(Url, Username, Password);

            var first = string.Empty;
            var last = string.Empty;

            // The name is split at its first space. For example, "Ana Maria Lopez" gives first
            // "Ana" and last "Maria Lopez", while " Ana" gives an empty first name.
            if (data.Name.Contains(' '))
            {
                first = data.Name.Substring(0, data.Name.IndexOf(' '));
                last = data.Name.Substring(data.Name.IndexOf(' ') + 1);
            }
            else
            {
                first = data.Name;
                last = string.Empty;
            }

            // For SMS requests the Email field holds the phone number, so it goes to phone_mobile
            // and email1 is left blank.
            var lead = new { first_name = first, last_name = last, description = data.Question, email1 = data.IsSMS ? "" : data.Email, phone_mobile = data.IsSMS ? data.Email : "" };

            // Create's string result is used as the new lead's id, and the full record is then
            // fetched back with it.
            string response = client.Create("Leads", lead);
            var leadResponse = client.GetBean<Lead>("Leads", response);
            return leadResponse;
        }
    }
}
