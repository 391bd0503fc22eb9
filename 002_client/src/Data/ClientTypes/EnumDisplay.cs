using System;
using System.Resources;

namespace CydaNia.Data.ClientTypes
{
	/// <summary>
	/// An enum member with its substitution values, shown as the text its resources hold for it
	/// Serializable: it travels as a TraceRecord's message
	/// </summary>
	[Serializable]
	public class EnumDisplay<T>
	{
		// Set per enum type by DiagnosticsResourcesEnums.Register
		internal static ResourceManager ResourceManager;

		public T Value { get; private set; }

		public object[] Substitutions { get; private set; }

		/// <summary>
		/// Substitutions may be null when a caller passes null explicitly; the text is then shown
		/// without formatting.
		/// </summary>
		public EnumDisplay(T value, params object[] substitutions)
		{
			Value = value;
			Substitutions = substitutions;
		}

		public EnumDisplay(T value, object[] values, object[] substitutions)
			: this(value, Concat(values, substitutions))
		{
		}

		private static object[] Concat(object[] values, object[] substitutions)
		{
			// Either array may be null. For example, 2 values and 1 substitution give 3 slots,
			// with the substitution last.
			object[] result = new object[(values == null ? 0 : values.Length) + (substitutions == null ? 0 : substitutions.Length)];
			values?.CopyTo(result, 0);
			substitutions?.CopyTo(result, result.Length - substitutions.Length);
			return result;
		}

		/// <summary>
		/// The text is looked up when shown, through the static ResourceManager, which is never
		/// serialized with the object.
		/// </summary>
		public override string ToString()
		{
			return MaFormat.FormatEnum(ResourceManager, Value, Substitutions);
		}
	}
}
