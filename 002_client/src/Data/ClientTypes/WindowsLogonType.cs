namespace CydaNia.Data.ClientTypes
{
	/// <summary>
	/// How a service or an application pool logs on (values as IIS AppPoolIdentityType takes them: a domain account is SpecifiedUser under each of its names)
	/// </summary>
	public enum WindowsLogonType
	{
		System = 0,
		Service = 3,
		/// <summary>
		/// The aliases share the value 3, so ToString cannot tell them apart.
		/// </summary>
		User = Service,
		NewCredentials = Service
	}
}
