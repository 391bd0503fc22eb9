namespace CydaNia.Data.ClientTypes.Communications
{
	/// <summary>
	/// The outcome that the Policy Server returns for a request
	/// </summary>
	public enum ResponseCode
	{
		/// <summary>
		/// Values start at 1, and Logging casts the server's integer code straight to this type.
		/// </summary>
		Warning = 1,
		Error = 2
	}
}
