/*
 * Strips the "dbo." schema prefix from both table names of foreign-key add and drop operations,
 * then lets the MySQL base generator build the SQL, so the statements name bare tables.
 */
using MySql.Data.Entity;
using System;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Model;

namespace RalreRa.Server.Migrations
{
    public class FixedMySqlMigrationSqlGenerator : MySqlMigrationSqlGenerator
    {
        protected override System.Data.Entity.Migrations.Sql.MigrationStatement Generate(AddForeignKeyOperation op)
        {
            op.PrincipalTable = TrimSchema(op.PrincipalTable);
            op.DependentTable = TrimSchema(op.DependentTable);
            return base.Generate(op);
        }

        protected override System.Data.Entity.Migrations.Sql.MigrationStatement Generate(DropForeignKeyOperation op)
        {
            op.PrincipalTable = TrimSchema(op.PrincipalTable);
            op.DependentTable = TrimSchema(op.DependentTable);
            return base.Generate(op);
        }

        private string TrimSchema(string table)
        {
            // Replace removes every occurrence, not just a leading one: "dbo.Users" becomes
            // "Users". A null table name throws here.
            return table.Replace("dbo.", "");
        }    
    }
}
