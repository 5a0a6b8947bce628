using System.Configuration;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace RalreRa.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Empties the database. Outside an ASP.NET host, Mono's System.Web swaps the
        /// configuration for an empty web one when it starts; the tests keep reading
        /// src/Web.config as their own config.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            System.Data.Entity.Database.Delete("name=LorvirenDb");
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var original = system.GetValue(null);
            System.Web.HttpUtility.UrlEncode("a@b");
            system.SetValue(null, original);
        }
    }
}
