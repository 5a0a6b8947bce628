// Part of the stand-in for MySql.Data.Entity (the EF6 provider for MySQL, which no registry
// serves): the provider services of the invariant name MySql.Data.MySqlClient. Commands and
// connections are those of the served MySql.Data.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using MySql.Data.MySqlClient;

namespace MySql.Data.Entity
{
    public class MySqlProviderServices : DbProviderServices
    {
        public static readonly MySqlProviderServices Instance = new MySqlProviderServices();

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var generator = new SqlGenerator(false);
            var command = new MySqlCommand(generator.Generate(commandTree));
            foreach (var parameter in commandTree.Parameters)
            {
                command.Parameters.Add(new MySqlParameter { ParameterName = parameter.Key, DbType = ToDbType(parameter.Value) });
            }
            foreach (var constant in generator.Constants)
            {
                command.Parameters.AddWithValue(constant.Key, constant.Value);
            }
            return CreateCommandDefinition(command);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The token is fixed here and the connection is never opened, whereas the library
            // opens the connection and reads the server version from it.
            return "5.7";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            // The manifest token is ignored in this stub, whereas the library builds its manifest
            // for the given server version.
            return new MySqlProviderManifest();
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            string database;
            using (var server = ServerConnection(connection, out database))
            using (var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", server))
            {
                command.Parameters.AddWithValue("name", database);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // Only the empty database is made here and storeItemCollection is ignored, whereas
            // EF's contract for this method, which the library keeps, also creates the model's
            // tables.
            Execute(connection, "CREATE DATABASE IF NOT EXISTS ");
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            Execute(connection, "DROP DATABASE IF EXISTS ");
        }

        private static void Execute(DbConnection connection, string statement)
        {
            string database;
            using (var server = ServerConnection(connection, out database))
            using (var command = new MySqlCommand(statement + SqlGenerator.Quote(database), server))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// An open connection to the server of the given connection, with no database selected.
        /// </summary>
        private static MySqlConnection ServerConnection(DbConnection connection, out string database)
        {
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            database = builder.Database;
            builder.Database = "";
            var server = new MySqlConnection(builder.ConnectionString);
            server.Open();
            return server;
        }

        private static DbType ToDbType(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Byte: return DbType.Byte;
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.Single: return DbType.Single;
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.DateTime: return DbType.DateTime;
                case PrimitiveTypeKind.Time: return DbType.Time;
                case PrimitiveTypeKind.Guid: return DbType.Guid;
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                default: return DbType.String;
            }
        }
    }
}
