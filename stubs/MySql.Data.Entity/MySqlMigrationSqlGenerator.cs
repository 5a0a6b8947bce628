// Part of the stand-in for MySql.Data.Entity (the EF6 provider for MySQL, which no registry
// serves): MySQL DDL for EF's migration operations. Table names lose their schema ("dbo.Users"
// becomes `Users`), except in foreign-key operations, whose names are taken as given.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MySql.Data.Entity
{
    public class MySqlMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            var statements = new List<MigrationStatement>();
            foreach (var operation in migrationOperations)
            {
                if (operation is CreateTableOperation) statements.Add(Generate((CreateTableOperation)operation));
                else if (operation is DropTableOperation) statements.Add(Statement("DROP TABLE " + Table(((DropTableOperation)operation).Name)));
                else if (operation is RenameTableOperation) statements.Add(Statement("RENAME TABLE " + Table(((RenameTableOperation)operation).Name) + " TO " + Table(((RenameTableOperation)operation).NewName)));
                else if (operation is AddForeignKeyOperation) statements.Add(Generate((AddForeignKeyOperation)operation));
                else if (operation is DropForeignKeyOperation) statements.Add(Generate((DropForeignKeyOperation)operation));
                else if (operation is CreateIndexOperation)
                {
                    var index = (CreateIndexOperation)operation;
                    statements.Add(Statement("CREATE " + (index.IsUnique ? "UNIQUE " : "") + "INDEX " + Name(index.Name) + " ON " + Table(index.Table) + " (" + Columns(index.Columns) + ")"));
                }
                else if (operation is DropIndexOperation) statements.Add(Statement("DROP INDEX " + Name(((DropIndexOperation)operation).Name) + " ON " + Table(((DropIndexOperation)operation).Table)));
                else if (operation is AddPrimaryKeyOperation) statements.Add(Statement("ALTER TABLE " + Table(((AddPrimaryKeyOperation)operation).Table) + " ADD PRIMARY KEY (" + Columns(((AddPrimaryKeyOperation)operation).Columns) + ")"));
                else if (operation is DropPrimaryKeyOperation) statements.Add(Statement("ALTER TABLE " + Table(((DropPrimaryKeyOperation)operation).Table) + " DROP PRIMARY KEY"));
                else if (operation is AddColumnOperation) statements.Add(Statement("ALTER TABLE " + Table(((AddColumnOperation)operation).Table) + " ADD " + Column(((AddColumnOperation)operation).Column)));
                else if (operation is AlterColumnOperation) statements.Add(Statement("ALTER TABLE " + Table(((AlterColumnOperation)operation).Table) + " MODIFY " + Column(((AlterColumnOperation)operation).Column)));
                else if (operation is DropColumnOperation) statements.Add(Statement("ALTER TABLE " + Table(((DropColumnOperation)operation).Table) + " DROP COLUMN " + SqlGenerator.Quote(((DropColumnOperation)operation).Name)));
                else if (operation is RenameColumnOperation)
                {
                    var rename = (RenameColumnOperation)operation;
                    statements.Add(Statement("ALTER TABLE " + Table(rename.Table) + " RENAME COLUMN " + SqlGenerator.Quote(rename.Name) + " TO " + SqlGenerator.Quote(rename.NewName)));
                }
                else if (operation is SqlOperation) statements.Add(Statement(((SqlOperation)operation).Sql));
                else if (operation is HistoryOperation)
                {
                    statements.AddRange(((HistoryOperation)operation).CommandTrees.Select(t => Statement(new SqlGenerator(true).Generate(t))));
                }
                else throw new NotSupportedException(operation.GetType().Name);
            }
            return statements;
        }

        protected virtual MigrationStatement Generate(CreateTableOperation op)
        {
            var columns = op.Columns.Select(Column).ToList();
            if (op.PrimaryKey != null)
            {
                columns.Add("PRIMARY KEY (" + Columns(op.PrimaryKey.Columns) + ")");
            }
            return Statement("CREATE TABLE " + Table(op.Name) + " (" + string.Join(", ", columns) + ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4");
        }

        protected virtual MigrationStatement Generate(AddForeignKeyOperation op)
        {
            return Statement("ALTER TABLE " + Qualified(op.DependentTable) + " ADD CONSTRAINT " + Name(op.Name) + " FOREIGN KEY (" + Columns(op.DependentColumns) + ") REFERENCES " + Qualified(op.PrincipalTable) + " (" + Columns(op.PrincipalColumns) + ")" + (op.CascadeDelete ? " ON DELETE CASCADE" : ""));
        }

        protected virtual MigrationStatement Generate(DropForeignKeyOperation op)
        {
            return Statement("ALTER TABLE " + Qualified(op.DependentTable) + " DROP FOREIGN KEY " + Name(op.Name));
        }

        private static MigrationStatement Statement(string sql)
        {
            return new MigrationStatement { Sql = sql };
        }

        private static string Table(string name)
        {
            return SqlGenerator.Quote(name.Substring(name.IndexOf('.') + 1));
        }

        /// <summary>
        /// A name as given: "dbo.Users" is table Users of database dbo.
        /// </summary>
        private static string Qualified(string name)
        {
            return string.Join(".", name.Split('.').Select(SqlGenerator.Quote));
        }

        /// <summary>
        /// MySQL names hold 64 characters; a longer one is cut and keeps a hash of the whole.
        /// </summary>
        private static string Name(string name)
        {
            if (name.Length > 64)
            {
                using (var md5 = MD5.Create())
                {
                    var hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(name))).Replace("-", "").Substring(0, 8);
                    name = name.Substring(0, 55) + "_" + hash;
                }
            }
            return SqlGenerator.Quote(name);
        }

        private static string Columns(IEnumerable<string> columns)
        {
            return string.Join(", ", columns.Select(SqlGenerator.Quote));
        }

        private static string Column(ColumnModel column)
        {
            var sql = SqlGenerator.Quote(column.Name) + " " + ColumnType(column) + (column.IsNullable == false ? " NOT NULL" : " NULL");
            if (column.IsIdentity) sql += " AUTO_INCREMENT";
            if (column.DefaultValueSql != null) sql += " DEFAULT " + column.DefaultValueSql;
            else if (column.DefaultValue != null)
            {
                var value = column.DefaultValue is bool ? ((bool)column.DefaultValue ? "1" : "0") : column.DefaultValue is IFormattable && !(column.DefaultValue is DateTime) ? ((IFormattable)column.DefaultValue).ToString(null, CultureInfo.InvariantCulture) : "'" + column.DefaultValue.ToString().Replace("'", "''") + "'";
                sql += " DEFAULT " + value;
            }
            return sql;
        }

        private static string ColumnType(ColumnModel column)
        {
            switch (column.Type)
            {
                case PrimitiveTypeKind.Boolean: return "tinyint(1)";
                case PrimitiveTypeKind.Byte: return "tinyint unsigned";
                case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Int32: return "int";
                case PrimitiveTypeKind.Int64: return "bigint";
                case PrimitiveTypeKind.Single: return "float";
                case PrimitiveTypeKind.Double: return "double";
                case PrimitiveTypeKind.Decimal: return "decimal(" + (column.Precision ?? 18) + ", " + (column.Scale ?? 2) + ")";
                case PrimitiveTypeKind.DateTime: return "datetime";
                case PrimitiveTypeKind.Time: return "time";
                case PrimitiveTypeKind.Guid: return "char(36)";
                case PrimitiveTypeKind.String: return column.MaxLength.HasValue && column.MaxLength <= 16383 ? "varchar(" + column.MaxLength + ")" : "longtext";
                case PrimitiveTypeKind.Binary: return column.MaxLength.HasValue && column.MaxLength <= 65535 ? "varbinary(" + column.MaxLength + ")" : "longblob";
                default: throw new NotSupportedException("No MySQL type for " + column.Type);
            }
        }
    }
}
