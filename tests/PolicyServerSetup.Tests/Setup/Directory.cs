/*
 * Supplies a running LDAP directory for tests. The constructor writes a slapd.conf with the mdb
 * backend and an LDIF holding the base entry and the account, loads the LDIF offline with slapadd,
 * then starts slapd on the chosen port. It polls until a TCP connection succeeds. Dispose kills
 * slapd and deletes the folder, database included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace PolicyServerSetup.Tests.Setup
{
	/// <summary>
	/// Starts Debian's slapd on a free loopback port with a fresh directory, dc=example,dc=test, holding one
	/// account; stops it when disposed.
	/// </summary>
	internal sealed class LdapDirectory : IDisposable
	{
		public const string Account = "uid=svc,dc=example,dc=test", Password = "Svc#Pass1";

		private readonly string _folder = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));
		private readonly Process _process;

		public LdapDirectory()
		{
			int port = StandIns.FreePort();
			Host = "127.0.0.1:" + port;

			Directory.CreateDirectory(Path.Combine(_folder, "db"));
			string config = Path.Combine(_folder, "slapd.conf"), entries = Path.Combine(_folder, "entries.ldif");
			File.WriteAllText(config, string.Join("\n",
				"include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema",
				"modulepath /usr/lib/ldap", "moduleload back_mdb", "database mdb", "suffix \"dc=example,dc=test\"", "directory " + Path.Combine(_folder, "db"), ""));
			File.WriteAllText(entries, string.Join("\n",
				"dn: dc=example,dc=test", "objectClass: dcObject", "objectClass: organization", "o: Example", "dc: example", "",
				"dn: " + Account, "objectClass: inetOrgPerson", "uid: svc", "cn: svc", "sn: Service", "userPassword: " + Password, ""));

			// Waits for slapadd to finish so the entries are in the database before slapd opens
			// it.
			Run("/usr/sbin/slapadd", "-f " + config + " -l " + entries).WaitForExit();
			// -d 0 keeps slapd in the foreground, so _process is the server itself and Kill stops
			// it.
			_process = Run("/usr/sbin/slapd", "-f " + config + " -h ldap://" + Host + "/ -d 0");
			// Retries every 100 ms until the port accepts. If slapd exits first, for example on a
			// bad configuration, the constructor throws instead of looping.
			while (!Accepts(port))
			{
				if (_process.HasExited)
				{
					throw new InvalidOperationException("slapd did not start");
				}
				Thread.Sleep(100);
			}
		}

		/// <summary>The server as a domain is given: host:port.</summary>
		public string Host { get; }

		public void Dispose()
		{
			_process.Kill();
			_process.WaitForExit();
			Directory.Delete(_folder, true);
		}

		private static Process Run(string program, string arguments)
		{
			return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
		}

		private static bool Accepts(int port)
		{
			try
			{
				// A successful connect is closed at once; a refused one raises SocketException,
				// read as not listening yet.
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
