using System;
using System.DirectoryServices;

using CydaNia.Data.ClientTypes;

namespace CydaNia.Configuration.Installation.IIs
{
	public class IIsApplicationPool : IIsDirectoryEntry
	{
		internal IIsApplicationPool( DirectoryEntry dirEntry ) : 
			base( dirEntry )
		{
		}

		/// <summary>Identifies the type of account used for an application pool process.</summary>
		public WindowsLogonType IdentityType
		{
			// Convert.ToInt32 returns 0 for a null Value, so a pool without AppPoolIdentityType
			// reads as the logon type with value 0.
			get { return (WindowsLogonType) Convert.ToInt32(DirectoryEntry.Properties["AppPoolIdentityType"].Value); }
		}

		/// <summary>Specifies the user name that an application pool uses to access system resources.</summary>
		public string Username
		{
			get { return (string) this.DirectoryEntry.Properties["WAMUserName"].Value; }
		}

		/// <summary>Specifies the password for the account specified by the WAMUserName registry key.</summary>
		public string Password
		{
			get { return (string) this.DirectoryEntry.Properties["WAMUserPass"].Value; }
		}

		public string Name
		{
			get { return this.DirectoryEntry.Name; }
		}
		
		public void SetIdentity(WindowsCredentials logon)
		{
			DirectoryEntry.Properties["AppPoolIdentityType"][0] = (int)logon.Type;
			// The account is stored as "Domain\Username". An empty Domain still yields a leading
			// backslash.
			DirectoryEntry.Properties["WAMUserName"][0] = logon.Domain + "\\" + logon.Username;
			DirectoryEntry.Properties["WAMUserPass"][0] = logon.Password;
			// A single commit writes all three properties together. Without it the changes stay
			// only in the local property cache.
			DirectoryEntry.CommitChanges();
		}
	}
}
