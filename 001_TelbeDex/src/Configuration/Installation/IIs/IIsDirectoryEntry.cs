/*
 * Wraps an IIS metabase DirectoryEntry so that subclasses can read and change it and look up its
 * children. The wrapper owns the entry: Dispose releases it, and FindChild hands ownership of the
 * entry it returns to the caller.
 */
using System;
using System.DirectoryServices;

namespace CydaNia.Configuration.Installation.IIs
{
	// The classes in this folder all wrap a System.DirectoryServices.DirectoryEntry.

	public class IIsDirectoryEntry : IDisposable
	{
		internal IIsDirectoryEntry( DirectoryEntry dirEntry )
		{
			this.dirEntry = dirEntry;
		}

		public DirectoryEntry DirectoryEntry 
		{
			set {this.dirEntry = value;}
			get { return this.dirEntry; }
		}

		public string ActiveDirectoryPath
		{
			get { return dirEntry.Path; }
		}

		public virtual void Dispose()
		{
			dirEntry.Dispose();
		}
		
		/// <summary>
		/// Walks every child and disposes each one that does not match both the schema class and
		/// the name. It returns null when no child matches, and the caller must dispose the entry
		/// it gets back.
		/// </summary>
		public DirectoryEntry FindChild( string name, string schemaClassName )
		{
			DirectoryEntry find = null;

			foreach ( DirectoryEntry entry in this.dirEntry.Children )
				if ( entry.SchemaClassName == schemaClassName && entry.Name == name )
					find = entry;
				else
					entry.Dispose();

			return find;
		}

		public override string ToString()
		{
			return dirEntry.SchemaClassName + " :: " + dirEntry.Name;
		}

		private DirectoryEntry dirEntry;
	}
}
