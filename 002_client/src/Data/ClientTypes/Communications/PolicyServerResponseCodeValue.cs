using System;

namespace CydaNia.Data.ClientTypes.Communications
{
	/// <summary>
	/// A response code with the values that its text is completed with
	/// </summary>
	[Serializable]
	public class PolicyServerResponseCodeValue
	{
		public int ResponseCode { get; set; }

		/// <summary>
		/// These fill the text's first placeholders, ahead of any substitutions the caller adds.
		/// </summary>
		public string[] ResponseCodeSubstitutionValues { get; set; }
	}
}
