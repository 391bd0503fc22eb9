using System.Resources;

namespace CydaNia.Data.ClientTypes
{
	/// <summary>
	/// Shows an enum member as the text a resource manager holds for it
	/// The text is looked up under the enum's type name (or a given prefix) followed by the member's name
	/// </summary>
	public static class MaFormat
	{
		public static string FormatEnum<T>(ResourceManager resourceManager, T value, params object[] substitutions)
		{
			return Format(resourceManager, typeof(T).Name, value, substitutions);
		}

		/// <summary>
		/// With no substitutions the text is returned as it is, braces included.
		/// </summary>
		public static string FormatEnumAlt<T>(ResourceManager resourceManager, string prefix, T value)
		{
			return Format(resourceManager, prefix, value, null);
		}

		private static string Format(ResourceManager resourceManager, string prefix, object value, object[] substitutions)
		{
			// The key is the prefix plus the member name, so ResponseCode and Error give
			// "ResponseCodeError".
			string text = resourceManager == null ? null : resourceManager.GetString(prefix + value);
			bool substitute = substitutions != null && substitutions.Length > 0;

			if (text == null)
			{
				// No text: the member's name followed by the substitution values
				return substitute ? value + " " + string.Join(" ", substitutions) : value.ToString();
			}

			// string.Format throws FormatException when the text has more placeholders than there
			// are substitutions.
			return substitute ? string.Format(text, substitutions) : text;
		}
	}
}
