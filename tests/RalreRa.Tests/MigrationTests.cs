/*
 * Checks the MySQL schema built by the migrations. The first TestDb call creates the database, and
 * the first test then counts its tables and foreign keys. The second test compares the SQL that
 * FixedMySqlMigrationSqlGenerator and the stock MySqlMigrationSqlGenerator produce for one
 * AddForeignKeyOperation.
 */
using System.Data.Entity.Migrations.Model;
using System.Linq;
using MySql.Data.Entity;
using RalreRa.Server.Db;
using RalreRa.Server.Migrations;
using Xunit;

namespace RalreRa.Tests
{
    public class MigrationTests
    {
        [Fact]
        public void FirstUseCreatesEveryTableWithForeignKeysOutsideDbo()
        {
            TestDb.AddUser("First");
            using (var db = new LorvirenDb())
            {
                // DATABASE() limits both queries to the schema the test connection is using.
                var tables = db.Database.SqlQuery<string>("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()").ToList();
                Assert.Equal(23, tables.Count);
                Assert.Contains("__MigrationHistory", tables);
                var keys = db.Database.SqlQuery<string>("SELECT REFERENCED_TABLE_NAME FROM information_schema.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_SCHEMA = DATABASE()").ToList();
                Assert.Equal(17, keys.Count);
                // Every referenced table must exist under its plain name, so no key may point at a
                // dbo-qualified table.
                Assert.All(keys, k => Assert.Contains(k, tables));
            }
        }

        [Fact]
        public void ForeignKeysLoseTheSchemaThatTheBaseGeneratorKeeps()
        {
            var operation = new AddForeignKeyOperation { PrincipalTable = "dbo.Users", DependentTable = "dbo.Devices", CascadeDelete = true };
            operation.DependentColumns.Add("UserId");
            operation.PrincipalColumns.Add("Id");
            // The stock generator keeps the dbo prefix in the referenced table name, which the
            // fixed generator must drop.
            Assert.Contains("REFERENCES `dbo`.`Users`", new MySqlMigrationSqlGenerator().Generate(new[] { operation }, "5.7").Single().Sql);
            Assert.Equal("ALTER TABLE `Devices` ADD CONSTRAINT `FK_Devices_Users_UserId` FOREIGN KEY (`UserId`) REFERENCES `Users` (`Id`) ON DELETE CASCADE", new FixedMySqlMigrationSqlGenerator().Generate(new[] { operation }, "5.7").Single().Sql);
        }
    }
}
