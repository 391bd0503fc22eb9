/*
 * Carries a logon type and, for an account, its domain, user name and password. All of these are
 * set only through the constructors, and the whole object is serializable.
 */
using System;

namespace CydaNia.Data.ClientTypes
{
	/// <summary>
	/// A Windows account and the way it logs on
	/// </summary>
	[Serializable]
	public class WindowsCredentials
	{
		public WindowsLogonType Type { get; private set; }

		public string Domain { get; private set; }

		public string Username { get; private set; }

		public string Password { get; private set; }

		/// <summary>
		/// Domain, Username and Password stay null.
		/// </summary>
		public WindowsCredentials(WindowsLogonType type)
		{
			Type = type;
		}

		public WindowsCredentials(string username, string password, string domain, WindowsLogonType type)
		{
			Username = username;
			Password = password;
			Domain = domain;
			Type = type;
		}
	}
}
