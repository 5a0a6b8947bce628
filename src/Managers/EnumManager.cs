using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RalreRa.Core.Models;

namespace RalreRa.Server.Managers
{
    public class EnumManager
    {
        /// <summary>
        /// This list is shared by all callers, so every read and write goes through
        /// EnumRecordsLock.
        /// </summary>
        private static List<EnumRecord> EnumRecords = new List<EnumRecord>();
        private static readonly object EnumRecordsLock = new object();

        /// <summary>
        /// This prefix is used when serializing C# enums to Javascript
        /// </summary>
        public static string SerializePrefix { get; set; }

        /// <summary>
        /// This will register all Enums with the given assembly and namespace so that they may be serialized to Javascript
        /// </summary>
        public static void RegisterEnumsIn(Assembly assembly, string @namespace)
        {
            // The namespace must match exactly and ordinally, so child namespaces are not
            // included. Registering the same enum twice adds a second record.
            var types = assembly.GetTypes().Where(t => string.Equals(t.Namespace, @namespace, StringComparison.Ordinal)).ToArray();

            for (var i = 0; i < types.Length; i++)
            {
                var type = types[i];
                if (type.IsEnum)
                {
                    lock (EnumRecordsLock)
                    {
                        EnumRecords.Add(new EnumRecord(type));
                    }
                }
            }
        }

        /// <summary>
        /// Registers the given type as an enum that should be serialized to JSON
        /// </summary>
        public static void RegisterEnum<T>() where T : struct, IConvertible, IFormattable, IComparable
        {
            // By default the enum's values are emitted to script.
            RegisterEnum<T>(true);
        }

        /// <summary>
        /// Registers the given type as an enum that should be serialized to JSON
        /// </summary>
        public static void RegisterEnum<T>(Boolean serializeToJson) where T : struct, IConvertible, IFormattable, IComparable
        {
            lock (EnumRecordsLock)
            {
                EnumRecords.Add(new EnumRecord(typeof(T), serializeToJson));
            }
        }

        /// <summary>
        /// Creates a Javascript object with JSON representation of the enum dictionary for easy client side usage
        /// </summary>
        public static string SerializeToJson()
        {
            lock (EnumRecordsLock)
            {
                // SerializePrefix must be set or this throws. With "App.Enums." the parts are App,
                // Enums and an empty one. The empty part is skipped, so window.App and
                // window.App.Enums are created in order.
                var parts = SerializePrefix.Split('.');
                var nsScript = string.Empty;
                var nsAccum = string.Empty;
                foreach (var part in parts)
                {
                    if (string.IsNullOrEmpty(part)) continue;
                    nsAccum += part;
                    nsScript += string.Format("if(!window.{0}){{ window.{0} = {{}}; }}\n", nsAccum);
                    nsAccum += ".";
                }

                // EnumList names every registered enum, including those registered with
                // serializeToJson false.
                var enumList = SerializePrefix + "EnumList = [" + string.Join(",", EnumRecords.Select(s => "\"" + s.Type.Name + "\"").ToArray()) + "];" + Environment.NewLine;
                var json = nsScript + enumList + string.Join(Environment.NewLine, EnumRecords.Where(x => x.SerializeToJson).ToList().ConvertAll(SerializeToJson).ToArray());
                return json;
            }
        }

        /// <summary>
        /// Creates a Javascript object with JSON representation of the given enum record
        /// </summary>
        public static string SerializeToJson(EnumRecord record)
        {
            var valueDataList = new List<string>();
            var displayDataList = new List<string>();
            var serverMapList = new List<string>();

            foreach (var item in record.Items)
            {
                // For CodeName Red with Value 1 this gives "Red": 1 here and 1: "Red" in the
                // Values map. Names are inserted without escaping.
                valueDataList.Add(string.Format("\"{0}\": {1}", item.CodeName, item.Value));
                displayDataList.Add(string.Format("\"{0}\": \"{1}\"", item.CodeName, item.DisplayName));
                serverMapList.Add(string.Format("{0}: \"{1}\"", item.Value, item.CodeName));
            }

            var codeMap = SerializePrefix + record.Type.Name + " = { " + string.Join(", ", valueDataList.ToArray()) + " };\n"; // This encoding makes single quotes inside displayDataList quotes not need to be escaped used (bad ad = { '"}'}; good ad = { "'}" };)
            codeMap += SerializePrefix + record.Type.Name + "Names = { " + string.Join(", ", displayDataList.ToArray()) + " };\n";
            codeMap += SerializePrefix + record.Type.Name + "Values = { " + string.Join(", ", serverMapList.ToArray()) + " };";

            return codeMap;
        }

        public static List<EnumRecord> GetRegisteredEnumRecords()
        {
            List<EnumRecord> data;

            lock (EnumRecordsLock)
            {
                // The JSON round trip returns new objects, so callers cannot change the shared
                // records.
                data = Newtonsoft.Json.JsonConvert.DeserializeObject<List<EnumRecord>>(Newtonsoft.Json.JsonConvert.SerializeObject(EnumRecords));
            }

            return data;
        }
    }
}
