using System.Resources;

namespace CydaNia.Data.ClientTypes
{
    /// <summary>
    /// Shows enum members through a resource manager, under a prefix of the caller's choosing (e.g. the "Name_"
    /// texts of policies).
    /// </summary>
    public static class ResourceManagerExtensions
    {
        /// <summary>The text held under prefix + member name; the member's name when there is none.</summary>
        public static string FormatEnum<T>(this ResourceManager resourceManager, T value, string prefix)
        {
            // FormatEnumAlt takes the prefix before the value, the reverse of this method's order.
            return MaFormat.FormatEnumAlt(resourceManager, prefix, value);
        }
    }
}
