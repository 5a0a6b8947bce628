/*
 * The Entity Framework context maps every entity set of the core and waiting-room models. It sets
 * up the one many-to-many link and the decimal precision of locations, and the rest is left to
 * convention.
 */
using System.Data.Entity;
using RalreRa.Core.Models;
using RalreRa.Core.Models.WaitingRoom;

namespace RalreRa.Server.Db
{
    /// <summary>
    /// The application's database, on the connection string named LorvirenDb. Navigation
    /// properties load only through Include or Load, since every context is short-lived.
    /// </summary>
    public class LorvirenDb : DbContext
    {
        /// <summary>
        /// The connection string must exist in configuration under the name LorvirenDb, or
        /// construction fails.
        /// </summary>
        public LorvirenDb() : base("name=LorvirenDb")
        {
            // With lazy loading off, an unloaded navigation stays null instead of querying, and it
            // must be filled through Include or Load before the context is disposed.
            Configuration.LazyLoadingEnabled = false;
            // Turning proxies off makes queries return plain instances of the model types, which
            // stay usable after the context is disposed.
            Configuration.ProxyCreationEnabled = false;
        }

        public DbSet<User> Users { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<CompanyDomain> CompanyDomains { get; set; }
        public DbSet<Contact> Contacts { get; set; }
        public DbSet<ContactDetail> ContactDetails { get; set; }
        public DbSet<Device> Devices { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<Participant> Participants { get; set; }
        public DbSet<Invitation> Invitations { get; set; }
        public DbSet<SessionMessage> SessionMessages { get; set; }
        public DbSet<License> Licenses { get; set; }
        public DbSet<InternalChat> InternalChats { get; set; }
        public DbSet<InternalChatMessage> InternalChatMessages { get; set; }
        public DbSet<InternalChatFile> InternalChatFiles { get; set; }
        public DbSet<InternalChatInvitation> InternalChatInvitations { get; set; }
        public DbSet<InternalChatParticipant> InternalChatParticipants { get; set; }
        public DbSet<ChatRequest> ChatRequests { get; set; }
        public DbSet<ChatMessage> ChatMessages { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // WithMany() with no inverse makes Entity Framework create the UserRoles join table,
            // with User_Id and Role_Id as its key.
            modelBuilder.Entity<User>().HasMany(u => u.Roles).WithMany();
            // LocationManager rounds positions to four places.
            modelBuilder.Entity<Location>().Property(l => l.Latitude).HasPrecision(9, 4);
            // Precision 9 with scale 4 leaves five integer digits, so any coordinate up to
            // ±180.0000 fits.
            modelBuilder.Entity<Location>().Property(l => l.Longitude).HasPrecision(9, 4);
        }
    }
}
