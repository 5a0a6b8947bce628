/*
 * Builds and removes the whole LorvirenDb schema in one step. Up creates each table with an
 * identity key, an index on each foreign-key column and the keys themselves. Several id columns,
 * such as chat users, participants, contact owners and user companies, are plain integers with no
 * constraint. Down reverses Up in an order the database accepts: every foreign key first, then the
 * indexes, then the tables.
 */
namespace RalreRa.Server.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Initial : DbMigration
    {
        /// <summary>
        /// Because of the cascading keys below, deleting a Users row also deletes that user's
        /// devices, sessions, session messages, internal chat files and messages, and role links.
        /// Through the sessions, it also deletes their invitations and participants.
        /// </summary>
        public override void Up()
        {
            // UserId is nullable and its key does not cascade, so a user with waiting-room
            // messages cannot be deleted while they remain. ChatId has no key to ChatRequests.
            // precision: 0 asks for whole-second times here and in every CreatedOn below.
            CreateTable(
                "dbo.ChatMessages",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ChatId = c.Int(nullable: false),
                        UserId = c.Int(),
                        Text = c.String(),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Users", t => t.UserId)
                .Index(t => t.UserId);
            
            // CompanyId has no foreign key, which is what lets RegisterUser store 0 when no
            // company owns the domain. DepartmentId is optional, and its key does not cascade.
            CreateTable(
                "dbo.Users",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Username = c.String(),
                        DisplayName = c.String(),
                        PasswordHash = c.String(),
                        IsAdmin = c.Boolean(nullable: false),
                        CompanyId = c.Int(nullable: false),
                        Language = c.String(),
                        PreferredTimezone = c.String(),
                        Presence = c.Int(nullable: false),
                        Temporary = c.Boolean(nullable: false),
                        IsDeleted = c.Boolean(nullable: false),
                        DepartmentId = c.Int(),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Departments", t => t.DepartmentId)
                .Index(t => t.DepartmentId);
            
            // CompanyId here is likewise a plain integer with no key to Companies.
            CreateTable(
                "dbo.Departments",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        CompanyId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Devices point at Locations without cascade, while Locations.DeviceId points back
            // with no constraint, so nothing in the schema keeps the two links matching.
            CreateTable(
                "dbo.Devices",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        UserId = c.Int(nullable: false),
                        NotificationToken = c.String(),
                        NotificationNetwork = c.String(),
                        IsDeleted = c.Boolean(nullable: false),
                        LocationId = c.Int(),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Locations", t => t.LocationId)
                .ForeignKey("dbo.Users", t => t.UserId, cascadeDelete: true)
                .Index(t => t.UserId)
                .Index(t => t.LocationId);
            
            // The decimal(9,4) columns match the HasPrecision calls in OnModelCreating.
            CreateTable(
                "dbo.Locations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        DeviceId = c.Int(nullable: false),
                        Latitude = c.Decimal(nullable: false, precision: 9, scale: 4),
                        Longitude = c.Decimal(nullable: false, precision: 9, scale: 4),
                        Hits = c.Int(nullable: false),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.Id);
            
            // Roles reach users only through the UserRoles table created last.
            CreateTable(
                "dbo.Roles",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                    })
                .PrimaryKey(t => t.Id);
            
            // The key column is ChatId, not Id, and it is what ChatManager passes to Find.
            CreateTable(
                "dbo.ChatRequests",
                c => new
                    {
                        ChatId = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        Email = c.String(),
                        Question = c.String(),
                        IsSMS = c.Boolean(nullable: false),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.ChatId);
            
            CreateTable(
                "dbo.Companies",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // A domain row is removed together with its company.
            CreateTable(
                "dbo.CompanyDomains",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        CompanyId = c.Int(nullable: false),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Companies", t => t.CompanyId, cascadeDelete: true)
                .Index(t => t.CompanyId);
            
            // Details are removed together with their contact.
            CreateTable(
                "dbo.ContactDetails",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ContactId = c.Int(nullable: false),
                        TypeName = c.String(),
                        Level1Name = c.String(),
                        Level2Name = c.String(),
                        Value = c.String(),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Contacts", t => t.ContactId, cascadeDelete: true)
                .Index(t => t.ContactId);
            
            // OwnerUserId is nullable and unconstrained, and ContactType holds the enum's integer
            // value: 0, 1 or 2.
            CreateTable(
                "dbo.Contacts",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        OwnerUserId = c.Int(),
                        ContactType = c.Int(nullable: false),
                        DisplayName = c.String(),
                        FamilyName = c.String(),
                        GivenName = c.String(),
                        MiddleName = c.String(),
                        Suffix = c.String(),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // A file row goes when either its chat or its uploader is deleted.
            CreateTable(
                "dbo.InternalChatFiles",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        InternalChatId = c.Int(nullable: false),
                        UserId = c.Int(nullable: false),
                        FileName = c.String(),
                        IsDeleted = c.Boolean(nullable: false),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.InternalChats", t => t.InternalChatId, cascadeDelete: true)
                .ForeignKey("dbo.Users", t => t.UserId, cascadeDelete: true)
                .Index(t => t.InternalChatId)
                .Index(t => t.UserId);
            
            // User1 and User2 are unconstrained integers.
            CreateTable(
                "dbo.InternalChats",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        User1 = c.Int(nullable: false),
                        User2 = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // The file key does not cascade, so a file that a message still references cannot be
            // deleted alone. Deleting the chat removes both through their own cascades.
            CreateTable(
                "dbo.InternalChatMessages",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        InternalChatId = c.Int(nullable: false),
                        UserId = c.Int(nullable: false),
                        InternalChatFileId = c.Int(),
                        Text = c.String(),
                        IsDeleted = c.Boolean(nullable: false),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.InternalChats", t => t.InternalChatId, cascadeDelete: true)
                .ForeignKey("dbo.InternalChatFiles", t => t.InternalChatFileId)
                .ForeignKey("dbo.Users", t => t.UserId, cascadeDelete: true)
                .Index(t => t.InternalChatId)
                .Index(t => t.UserId)
                .Index(t => t.InternalChatFileId);
            
            // UserId has no key to Users.
            CreateTable(
                "dbo.InternalChatInvitations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        UserId = c.Int(nullable: false),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.Id);
            
            // The composite key allows each user only once per chat, and neither column has a
            // foreign key.
            CreateTable(
                "dbo.InternalChatParticipants",
                c => new
                    {
                        InternalChatId = c.Int(nullable: false),
                        UserId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.InternalChatId, t.UserId });
            
            // Invitations go with their session, and UserId is unconstrained.
            CreateTable(
                "dbo.Invitations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        UserId = c.Int(nullable: false),
                        SessionId = c.Int(nullable: false),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Sessions", t => t.SessionId, cascadeDelete: true)
                .Index(t => t.SessionId);
            
            // Sessions go with their owner. All three times are nullable, matching the DateTime?
            // properties.
            CreateTable(
                "dbo.Sessions",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SessionCode = c.String(),
                        UserId = c.Int(nullable: false),
                        Name = c.String(),
                        Pinned = c.Boolean(nullable: false),
                        StartTime = c.DateTime(precision: 0),
                        CreatedOn = c.DateTime(precision: 0),
                        ModifiedOn = c.DateTime(precision: 0),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Users", t => t.UserId, cascadeDelete: true)
                .Index(t => t.UserId);
            
            // Participants go with their session, and UserId is unconstrained.
            CreateTable(
                "dbo.Participants",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        UserId = c.Int(nullable: false),
                        SessionId = c.Int(nullable: false),
                        Active = c.Boolean(nullable: false),
                        CreatedOn = c.DateTime(precision: 0),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Sessions", t => t.SessionId, cascadeDelete: true)
                .Index(t => t.SessionId);
            
            // Seats is required, while ExpiresOn may be null.
            CreateTable(
                "dbo.Licenses",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Key = c.String(),
                        Name = c.String(),
                        Seats = c.Int(nullable: false),
                        ExpiresOn = c.DateTime(precision: 0),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // SessionId has no key, so deleting a session leaves its messages, while deleting the
            // author removes them.
            CreateTable(
                "dbo.SessionMessages",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SessionId = c.Int(nullable: false),
                        UserId = c.Int(nullable: false),
                        Text = c.String(),
                        CreatedOn = c.DateTime(nullable: false, precision: 0),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Users", t => t.UserId, cascadeDelete: true)
                .Index(t => t.UserId);
            
            // This is the join table produced by the WithMany() mapping. The composite key stops
            // the same role being linked to a user twice, and both keys cascade.
            CreateTable(
                "dbo.UserRoles",
                c => new
                    {
                        User_Id = c.Int(nullable: false),
                        Role_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.User_Id, t.Role_Id })
                .ForeignKey("dbo.Users", t => t.User_Id, cascadeDelete: true)
                .ForeignKey("dbo.Roles", t => t.Role_Id, cascadeDelete: true)
                .Index(t => t.User_Id)
                .Index(t => t.Role_Id);
            
        }
        
        /// <summary>
        /// Down removes every table that Up creates, together with its rows.
        /// </summary>
        public override void Down()
        {
            // Every foreign key is dropped before any table, so no DropTable below is refused for
            // a table that is still referenced.
            DropForeignKey("dbo.SessionMessages", "UserId", "dbo.Users");
            DropForeignKey("dbo.Invitations", "SessionId", "dbo.Sessions");
            DropForeignKey("dbo.Sessions", "UserId", "dbo.Users");
            DropForeignKey("dbo.Participants", "SessionId", "dbo.Sessions");
            DropForeignKey("dbo.InternalChatFiles", "UserId", "dbo.Users");
            DropForeignKey("dbo.InternalChatFiles", "InternalChatId", "dbo.InternalChats");
            DropForeignKey("dbo.InternalChatMessages", "UserId", "dbo.Users");
            DropForeignKey("dbo.InternalChatMessages", "InternalChatFileId", "dbo.InternalChatFiles");
            DropForeignKey("dbo.InternalChatMessages", "InternalChatId", "dbo.InternalChats");
            DropForeignKey("dbo.ContactDetails", "ContactId", "dbo.Contacts");
            DropForeignKey("dbo.CompanyDomains", "CompanyId", "dbo.Companies");
            DropForeignKey("dbo.ChatMessages", "UserId", "dbo.Users");
            DropForeignKey("dbo.UserRoles", "Role_Id", "dbo.Roles");
            DropForeignKey("dbo.UserRoles", "User_Id", "dbo.Users");
            DropForeignKey("dbo.Devices", "UserId", "dbo.Users");
            DropForeignKey("dbo.Devices", "LocationId", "dbo.Locations");
            DropForeignKey("dbo.Users", "DepartmentId", "dbo.Departments");
            // The indexes go after their keys and before their tables.
            DropIndex("dbo.UserRoles", new[] { "Role_Id" });
            DropIndex("dbo.UserRoles", new[] { "User_Id" });
            DropIndex("dbo.SessionMessages", new[] { "UserId" });
            DropIndex("dbo.Participants", new[] { "SessionId" });
            DropIndex("dbo.Sessions", new[] { "UserId" });
            DropIndex("dbo.Invitations", new[] { "SessionId" });
            DropIndex("dbo.InternalChatMessages", new[] { "InternalChatFileId" });
            DropIndex("dbo.InternalChatMessages", new[] { "UserId" });
            DropIndex("dbo.InternalChatMessages", new[] { "InternalChatId" });
            DropIndex("dbo.InternalChatFiles", new[] { "UserId" });
            DropIndex("dbo.InternalChatFiles", new[] { "InternalChatId" });
            DropIndex("dbo.ContactDetails", new[] { "ContactId" });
            DropIndex("dbo.CompanyDomains", new[] { "CompanyId" });
            DropIndex("dbo.Devices", new[] { "LocationId" });
            DropIndex("dbo.Devices", new[] { "UserId" });
            DropIndex("dbo.Users", new[] { "DepartmentId" });
            DropIndex("dbo.ChatMessages", new[] { "UserId" });
            // No constraints remain at this point, so the tables can be dropped in this order.
            DropTable("dbo.UserRoles");
            DropTable("dbo.SessionMessages");
            DropTable("dbo.Licenses");
            DropTable("dbo.Participants");
            DropTable("dbo.Sessions");
            DropTable("dbo.Invitations");
            DropTable("dbo.InternalChatParticipants");
            DropTable("dbo.InternalChatInvitations");
            DropTable("dbo.InternalChatMessages");
            DropTable("dbo.InternalChats");
            DropTable("dbo.InternalChatFiles");
            DropTable("dbo.Contacts");
            DropTable("dbo.ContactDetails");
            DropTable("dbo.CompanyDomains");
            DropTable("dbo.Companies");
            DropTable("dbo.ChatRequests");
            DropTable("dbo.Roles");
            DropTable("dbo.Locations");
            DropTable("dbo.Devices");
            DropTable("dbo.Departments");
            DropTable("dbo.Users");
            DropTable("dbo.ChatMessages");
        }
    }
}
