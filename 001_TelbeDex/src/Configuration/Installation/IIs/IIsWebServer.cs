using System;
using System.DirectoryServices;

namespace CydaNia.Configuration.Installation.IIs
{
	public class IIsWebServer : IIsDirectoryEntry
	{
		internal IIsWebServer( DirectoryEntry dirEntry ) : 
			base( dirEntry )
		{
		}

		public string Comment
		{
			get { return (string) this.DirectoryEntry.Properties["ServerComment"][0]; }
		}

		public string HostRootAddress
		{
			get
			{
				// Index 2 = HostHeader
				// Index 1 = Port#
				// Index 0 = IP Addr

				// Can't really give a conclusive IP address, so let's assume localhost if nothing is given...
                string retStr = string.Empty;
				// Only the first binding is read, split as IP:Port:HostHeader. An empty IP becomes
				// localhost, and a port other than 80 is appended. For example, ":8080:" gives
				// localhost:8080.
				string[] serverBindings = ((string) this.DirectoryEntry.Properties["ServerBindings"][0]).Split(':');
                retStr = !string.IsNullOrEmpty(serverBindings[0]) ? serverBindings[0] : "localhost";

			    if( serverBindings[ 1 ] != "80" )
				{
					retStr += String.Format( ":{0}", serverBindings[ 1 ] );
				}
				
				if (!string.IsNullOrEmpty(serverBindings[2]))
				{
					retStr = serverBindings[ 2 ] + ( serverBindings[ 1 ] != "80" ? String.Format( ":{0}", serverBindings[ 1 ] ) : String.Empty );
				}

				return retStr;
			}
		}

		public int Port
		{
			get 
			{ 
                string[] serverBindings = ((string) this.DirectoryEntry.Properties["ServerBindings"][0]).Split(':');
                // int.Parse throws when the port part is not a number.
                return int.Parse(serverBindings[1]);
			}
			set
			{
				string[] serverBindings = ((string) this.DirectoryEntry.Properties["ServerBindings"][0]).Split(':');
				// Only the port of the first binding changes; its IP and host header are written
				// back unchanged.
				serverBindings[1] = value.ToString();

                string serverBinding = String.Format("{0}:{1}:{2}",
                  string.IsNullOrEmpty(serverBindings[0]) ? "" : serverBindings[0],
                  serverBindings[1],
                  string.IsNullOrEmpty(serverBindings[2]) ? "" : serverBindings[2]);

				this.DirectoryEntry.Properties["ServerBindings"][0] = serverBinding;
				// Each set commits at once.
				this.DirectoryEntry.CommitChanges();	// Save the changes
			}
		}

        public string InstallTargetPath
        {
            get
            {
                // Convert the server path into a format that lets us do msiexec /a properly, as
                // we cannot target the /IIs path directly.
                return (this.ActiveDirectoryPath.Replace("IIS://localhost/", "/LM/"));
            }
        }

		public IIsWebService GetParentService()
		{
			return new IIsWebService (this.DirectoryEntry.Parent);
		}
		
		public IIsWebDirectory GetRootDirectory()
		{
			return new IIsWebDirectory( this.DirectoryEntry.Children.Find( "ROOT", "IIsWebVirtualDir" ) );
		}

		/// <summary>Starts the web server.</summary>
		public void Start()
		{
			try
			{
				// Errors raised by the server's Start method are swallowed, so the call returns
				// even when the server did not start.
				this.DirectoryEntry.Invoke( "Start" );   
			}
			catch( System.Reflection.TargetInvocationException )
			{}
		}

		/// <summary>Stops the web server.</summary>
		public void Stop()
		{
			try
			{
				// As with Start, errors from Stop are swallowed and the call returns regardless.
				this.DirectoryEntry.Invoke( "Stop" );
			}

			catch( System.Reflection.TargetInvocationException )
			{}
		}
	}
}
