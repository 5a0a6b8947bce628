/*
 * Reads an enum type's public static fields through reflection to produce one code name, numeric
 * value and display text per member. A Description attribute supplies the display text when
 * present, and the member name is used otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RalreRa.Core.Models
{
    /// <summary>
    /// An enum registered for the client side: its type and one item per member.
    /// </summary>
    public class EnumRecord
    {
        public Type Type { get; set; }
        public bool SerializeToJson { get; set; }
        public List<EnumItem> Items { get; set; }

        /// <summary>
        /// The parameterless constructor leaves Type null and Items null.
        /// </summary>
        public EnumRecord()
        {
        }

        public EnumRecord(Type type) : this(type, true)
        {
        }

        public EnumRecord(Type type, bool serializeToJson)
        {
            Type = type;
            SerializeToJson = serializeToJson;
            // An enum's members are exactly its public static fields. Convert.ToInt64 widens any
            // underlying type, and a ulong member above long.MaxValue throws. Example:
            // Presence.Busy gives CodeName "Busy", Value 2 and DisplayName "Busy".
            Items = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(f => new EnumItem
            {
                CodeName = f.Name,
                Value = Convert.ToInt64(f.GetValue(null)),
                DisplayName = f.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().Select(d => d.Description).FirstOrDefault() ?? f.Name
            }).ToList();
        }
    }

    public class EnumItem
    {
        public string CodeName { get; set; }
        public long Value { get; set; }
        public string DisplayName { get; set; }
    }
}
