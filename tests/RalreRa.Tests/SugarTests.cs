/*
 * Runs SugarManager against the Sugar instance named by the sugarUrl setting. AddChat stores a
 * chat request with a three-message transcript, and CreateLead turns that request into a lead.
 * Find looks a record up by email, and UpdateLead or UpdateContact attaches the transcript as a
 * note. The tests read the note back with their own SugarClient.
 */
using System;
using System.Linq;
using RalreRa.Core.Models.Binding;
using RalreRa.Core.Models.WaitingRoom;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using SugarRest;
using SugarRest.Model;
using Xunit;

namespace RalreRa.Tests
{
    public class SugarTests
    {
        private static ChatRequest AddChat(string name, string email, bool sms, out string agentName)
        {
            var agent = TestDb.AddUser("Agent");
            agentName = agent.Username;
            using (var db = new LorvirenDb())
            {
                // Saved first so the generated ChatId exists before the messages refer to it.
                var request = db.ChatRequests.Add(new ChatRequest { Name = name, Email = email, Question = "Is the clinic open?", IsSMS = sms });
                db.SaveChanges();
                // Messages are one minute apart, which fixes their order in the transcript. The
                // agent's message is the only one with a UserId.
                var start = DateTime.UtcNow.AddMinutes(-5);
                db.ChatMessages.Add(new ChatMessage { ChatId = request.ChatId, Text = "Hello", CreatedOn = start });
                // Break tags in either case and with or without a space must each become a newline
                // in the note.
                db.ChatMessages.Add(new ChatMessage { ChatId = request.ChatId, UserId = agent.Id, Text = "Yes<br/>until 6", CreatedOn = start.AddMinutes(1) });
                db.ChatMessages.Add(new ChatMessage { ChatId = request.ChatId, Text = "Thanks<BR />", CreatedOn = start.AddMinutes(2) });
                db.SaveChanges();
                return request;
            }
        }

        [Fact]
        public void CreatesLeadFindsItAndAddsTheTranscript()
        {
            var email = TestDb.Unique("ana") + "@example.com";
            string agent;
            var chat = AddChat("Ana Maria Lopez", email, false, out agent);
            var lead = SugarManager.CreateLead(chat);
            // The name is split at its first space: the first word becomes first_name and the rest
            // becomes last_name.
            Assert.Equal("Ana", lead.first_name);
            Assert.Equal("Maria Lopez", lead.last_name);
            Assert.Equal(email, lead.email1);
            Assert.Equal("Is the clinic open?", lead.description);

            var found = SugarManager.Find(new SugarSearchParamModel { Email = email });
            Assert.Equal(lead.id, found.Lead.id);
            // Only a lead exists for this address, so Contact stays null.
            Assert.Null(found.Contact);

            SugarManager.UpdateLead(new SugarNote { ChatId = chat.ChatId, RecordId = lead.id });
            var client = new SugarClient(System.Configuration.ConfigurationManager.AppSettings["sugarUrl"], "admin", "admin");
            // The note is found by searching for the lead id in its parent_id field.
            var note = client.GetBeans<Newtonsoft.Json.Linq.JObject>("Notes", new SearchOptions { query = lead.id, fields = "parent_id" }).records.Single();
            Assert.Equal("Leads", (string)note["parent_type"]);
            Assert.StartsWith("Chat with Ana Maria Lopez on ", (string)note["summary"]);
            // Visitor lines carry the request name and agent lines the agent's username, and every
            // line ends with a newline.
            Assert.Equal("Ana Maria Lopez : Hello\n" + agent + " : Yes\nuntil 6\nAna Maria Lopez : Thanks\n", (string)note["description"]);
        }

        [Fact]
        public void SmsLeadKeepsEmailEmptyAndContactNotes()
        {
            string agent;
            // For an SMS chat the Email field holds a phone number.
            var chat = AddChat("Cher", "+15550100", true, out agent);
            var lead = SugarManager.CreateLead(chat);
            Assert.Equal("Cher", lead.first_name);
            // A one-word name leaves last_name empty rather than null.
            Assert.Equal("", lead.last_name);
            // The number goes to phone_mobile, and email1 stays empty.
            Assert.Equal("", lead.email1);
            Assert.Equal("+15550100", lead.phone_mobile);

            var email = TestDb.Unique("contact") + "@example.com";
            var client = new SugarClient(System.Configuration.ConfigurationManager.AppSettings["sugarUrl"], "admin", "admin");
            // The contact is created directly in Sugar, so Find has a contact record to return for
            // this address.
            var contactId = client.Create("Contacts", new { first_name = "Dee", last_name = "Ray", email1 = email });
            Assert.Equal(contactId, SugarManager.Find(new SugarSearchParamModel { Email = email }).Contact.id);
            SugarManager.UpdateContact(new SugarNote { ChatId = chat.ChatId, RecordId = contactId });
            var note = client.GetBeans<Newtonsoft.Json.Linq.JObject>("Notes", new SearchOptions { query = contactId, fields = "parent_id" }).records.Single();
            Assert.Equal("Contacts", (string)note["parent_type"]);
        }
    }
}
