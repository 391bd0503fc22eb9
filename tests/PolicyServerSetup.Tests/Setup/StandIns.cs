using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PolicyServerSetup.Tests.Setup
{
	/// <summary>
	/// Puts the netsh and msiexec stand-ins (stubs/bin) first on this process's PATH, with a fresh journal, for
	/// the processes it starts; restores PATH when disposed.
	/// </summary>
	internal sealed class StandIns : IDisposable
	{
		/// <summary>
		/// Read at field initialisation, before the constructor changes PATH, so Dispose puts back
		/// the value from before.
		/// </summary>
		private readonly string _path = Environment.GetEnvironmentVariable("PATH");

		public StandIns()
		{
			// A new file per instance, so the journals of separate tests never mix.
			JournalFile = Path.Combine(Path.GetTempPath(), "stubs-" + Guid.NewGuid().ToString("N") + ".log");
			Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + _path);
			Environment.SetEnvironmentVariable("STUBS_JOURNAL", JournalFile);
		}

		/// <summary>The repository's root folder.</summary>
		public static string Root
		{
			get
			{
				string directory = AppDomain.CurrentDomain.BaseDirectory;
				while (!Directory.Exists(Path.Combine(directory, "stubs")))
				{
					// BaseDirectory ends in a separator, and GetDirectoryName would return the
					// same folder without TrimEnd.
					directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
				}
				return directory;
			}
		}

		/// <summary>A loopback port that nothing listens on, for a server a test starts.</summary>
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// The port is released, so the test's own server can bind it.
			listener.Stop();
			return port;
		}

		public string JournalFile { get; }

		/// <summary>The command lines netsh and msiexec got, in order.</summary>
		public string[] Journal
		{
			get { return File.Exists(JournalFile) ? File.ReadAllLines(JournalFile) : new string[0]; }
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("PATH", _path);
			Environment.SetEnvironmentVariable("STUBS_JOURNAL", null);
			File.Delete(JournalFile);
		}
	}
}
