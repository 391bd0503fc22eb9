using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CydaNia.Configuration.Installation.InstallProcess
{
    /// <summary>
    /// Reads the resources embedded in an assembly (SQL scripts, data files).
    /// </summary>
    public static class Resource
    {
        /// <summary>The names of the resources whose name contains every fragment, in name order.</summary>
        public static string[] GetResourceNamesContaining(Assembly assembly, params string[] fragments)
        {
            // Matching is ordinal and case-sensitive, and with no fragments every resource name is
            // returned. Ordinal sorting keeps the order the same on every culture.
            return assembly.GetManifestResourceNames()
                .Where(name => fragments.All(fragment => name.IndexOf(fragment, StringComparison.Ordinal) >= 0))
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }

        public static string ReadText(Assembly assembly, string resourceName)
        {
            // An unknown resource name gives a null stream, and the StreamReader then throws
            // ArgumentNullException.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
