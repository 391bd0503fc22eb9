/*
 * Represents an IIS web directory or virtual directory. It resolves the directory's physical path
 * by walking up through parent entries, finds a child directory by name, and assigns an
 * application pool by name with an immediate commit.
 */
using System.DirectoryServices;

namespace CydaNia.Configuration.Installation.IIs
{
	public class IIsWebDirectory : IIsDirectoryEntry
	{
		internal IIsWebDirectory( DirectoryEntry dirEntry ) : 
			base( dirEntry )
		{
		}

		public string DirectoryPath
		{
			get { return (string) this.DirectoryEntry.Properties["Path"][0]; }
		}
		
		/// <summary>
		/// Stores only the pool's Name in AppPoolId and commits at once, so the pool's own wrapper
		/// stays unchanged.
		/// </summary>
		public IIsApplicationPool ApplicationPool
		{
			set
			{
				this.DirectoryEntry.Properties["AppPoolId"].Value = value.Name;
				this.DirectoryEntry.CommitChanges();
			}
		}
				
		/// <summary>
		/// A virtual directory answers with its own Path property. A plain web directory appends
		/// its name to its parent's result, recursing upward until it reaches a virtual directory.
		/// For example, under a virtual directory with Path "C:\Sites\App", a web directory "Adf"
		/// resolves to "C:\Sites\App\Adf".
		/// </summary>
		public string GetPhysicalDirectoryPath()
		{
			string retPath;

			if (this.DirectoryEntry.SchemaClassName == "IIsWebVirtualDir")
			{
				retPath = (string) this.DirectoryEntry.Properties["Path"][0];
			}
			else
			{
				retPath = this.GetParentDirectory().GetPhysicalDirectoryPath() + "\\" + this.DirectoryEntry.Name;
			}

			return retPath;
		}

		/// <summary>
		/// Returns null when the parent is neither a web directory nor a virtual directory.
		/// </summary>
		private IIsWebDirectory GetParentDirectory()
		{
			IIsWebDirectory retDir = null;
		
			DirectoryEntry parent = this.DirectoryEntry.Parent;
			if (parent.SchemaClassName == "IIsWebDirectory" || parent.SchemaClassName == "IIsWebVirtualDir")
			{
				retDir = new IIsWebDirectory (parent);
			}

			return retDir;
		}

		public IIsWebDirectory GetSubDirectory( string appDirectoryName )
		{
			IIsWebDirectory retDir = null;

			// Support both virtual directories and web directories (e.g. the Adf directory)
			DirectoryEntry entry = this.FindChild( appDirectoryName, "IIsWebVirtualDir" );

			// The virtual directory is searched first, so it wins over a web directory with the
			// same name.
			if (entry == null)
			{
				entry = this.FindChild(appDirectoryName, "IIsWebDirectory");
			}

			if (entry != null)
			{
				retDir = new IIsWebDirectory(entry);
			}
			return retDir;
		}

	}
}
