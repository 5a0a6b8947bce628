// Part of the stand-in for MySql.Data.Entity (the EF6 provider for MySQL, which no registry
// serves): the store types of ProviderManifest.xml and their mapping to EDM types.
using System;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Xml;

namespace MySql.Data.Entity
{
    public class MySqlProviderManifest : DbXmlEnabledProviderManifest
    {
        public MySqlProviderManifest()
            : base(XmlReader.Create(typeof(MySqlProviderManifest).Assembly.GetManifestResourceStream("MySql.Data.Entity.ProviderManifest.xml")))
        {
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // Every information type throws in this stub, whereas the library returns the store
            // schema definition and mapping that EF uses to read a database's schema.
            throw new NotSupportedException(informationType);
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var name = storeType.EdmType.Name;
            var edm = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
            Facet facet;
            switch (name)
            {
                case "varchar":
                    return TypeUsage.CreateStringTypeUsage(edm, true, false, storeType.Facets.TryGetValue("MaxLength", false, out facet) && facet.Value is int ? (int)facet.Value : 255);
                case "longtext":
                    return TypeUsage.CreateStringTypeUsage(edm, true, false);
                case "varbinary":
                    return TypeUsage.CreateBinaryTypeUsage(edm, false, storeType.Facets.TryGetValue("MaxLength", false, out facet) && facet.Value is int ? (int)facet.Value : 255);
                case "longblob":
                    return TypeUsage.CreateBinaryTypeUsage(edm, false);
                case "decimal":
                    byte precision = 18, scale = 2;
                    if (storeType.Facets.TryGetValue("Precision", false, out facet) && facet.Value is byte) precision = (byte)facet.Value;
                    if (storeType.Facets.TryGetValue("Scale", false, out facet) && facet.Value is byte) scale = (byte)facet.Value;
                    return TypeUsage.CreateDecimalTypeUsage(edm, precision, scale);
                case "datetime":
                    return TypeUsage.CreateDateTimeTypeUsage(edm, null);
                case "time":
                    return TypeUsage.CreateTimeTypeUsage(edm, null);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            Facet facet;
            switch (kind)
            {
                case PrimitiveTypeKind.Boolean: return Default("bool");
                case PrimitiveTypeKind.Byte: return Default("utinyint");
                case PrimitiveTypeKind.Int16: return Default("smallint");
                case PrimitiveTypeKind.Int32: return Default("int");
                case PrimitiveTypeKind.Int64: return Default("bigint");
                case PrimitiveTypeKind.Single: return Default("float");
                case PrimitiveTypeKind.Double: return Default("double");
                case PrimitiveTypeKind.Guid: return Default("guid");
                case PrimitiveTypeKind.DateTime: return TypeUsage.CreateDateTimeTypeUsage(StoreTypeNameToStorePrimitiveType["datetime"], null);
                case PrimitiveTypeKind.Time: return TypeUsage.CreateTimeTypeUsage(StoreTypeNameToStorePrimitiveType["time"], null);
                case PrimitiveTypeKind.Decimal:
                    byte precision = 18, scale = 2;
                    if (edmType.Facets.TryGetValue("Precision", false, out facet) && !facet.IsUnbounded && facet.Value != null) precision = (byte)facet.Value;
                    if (edmType.Facets.TryGetValue("Scale", false, out facet) && !facet.IsUnbounded && facet.Value != null) scale = (byte)facet.Value;
                    return TypeUsage.CreateDecimalTypeUsage(StoreTypeNameToStorePrimitiveType["decimal"], precision, scale);
                case PrimitiveTypeKind.String:
                    if (edmType.Facets.TryGetValue("MaxLength", false, out facet) && !facet.IsUnbounded && facet.Value != null && (int)facet.Value <= 16383)
                        return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, (int)facet.Value);
                    return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["longtext"], true, false);
                case PrimitiveTypeKind.Binary:
                    if (edmType.Facets.TryGetValue("MaxLength", false, out facet) && !facet.IsUnbounded && facet.Value != null && (int)facet.Value <= 65535)
                        return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["varbinary"], false, (int)facet.Value);
                    return TypeUsage.CreateBinaryTypeUsage(StoreTypeNameToStorePrimitiveType["longblob"], false);
                default:
                    throw new NotSupportedException("No MySQL type for " + kind);
            }
        }

        private TypeUsage Default(string name)
        {
            return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType[name]);
        }
    }
}
