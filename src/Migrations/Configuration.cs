/*
 * Sets up Entity Framework migrations for LorvirenDb on MySQL, applying schema changes only
 * through explicit migrations.
 */
using System.Data.Entity.Migrations;
using RalreRa.Server.Db;
using MySql.Data.Entity;

namespace RalreRa.Server.Migrations
{
    public sealed partial class Configuration : DbMigrationsConfiguration<LorvirenDb>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            // Keyed by the MySQL provider name, so that provider's migration SQL comes from this
            // generator.
            SetSqlGenerator("MySql.Data.MySqlClient", new FixedMySqlMigrationSqlGenerator());
        }
    }
}
