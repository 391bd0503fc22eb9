using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;

namespace CydaNia.Diagnostics.Properties
{
	/// <summary>
	/// Ties the diagnostics enums that a TraceRecord carries to the texts of DiagnosticsResources,
	/// in every process that reads the records, those that only deserialize them too
	/// </summary>
	public static class DiagnosticsResourcesEnums
	{
		/// <summary>
		/// Must run before TraceMessage or ResponseCode values are shown as text. Calling it again
		/// sets the same managers.
		/// </summary>
		public static void Register()
		{
			EnumDisplay<TraceMessage>.ResourceManager = DiagnosticsResources.ResourceManager;
			EnumDisplay<ResponseCode>.ResourceManager = DiagnosticsResources.ResourceManager;
		}
	}
}
