using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CydaNia.Data.ClientTypes
{
    /// <summary>
    /// A Policy Server machine: its device ID, name and address. LocalServer is the machine the setup program
    /// runs on; its device ID is derived from the machine name, so it is the same on every run.
    /// </summary>
    public sealed class ServerInfo
    {
        /// <summary>
        /// Lazy defaults to thread-safe creation, so concurrent first reads build one instance. Its
        /// name, ID and address then stay fixed for the process.
        /// </summary>
        private static readonly Lazy<ServerInfo> _localServer = new Lazy<ServerInfo>(() => new ServerInfo(Environment.MachineName));

        private ServerInfo(string name)
        {
            Name = name;
            DeviceID = DeviceIdOf(name);
            // Read once here; an address change later in the process is not seen through
            // LocalServer.
            IPAddress = FirstIPv4Address();
        }

        public static ServerInfo LocalServer
        {
            get { return _localServer.Value; }
        }

        public Guid DeviceID { get; }

        public string Name { get; }

        public string IPAddress { get; }

        public static bool Is64BitMachine()
        {
            return Environment.Is64BitOperatingSystem;
        }

        private static Guid DeviceIdOf(string machineName)
        {
            using (var sha = SHA256.Create())
            {
                // Upper-casing first makes "host1" and "HOST1" give the same ID. The name is
                // hashed as UTF-16 bytes.
                byte[] hash = sha.ComputeHash(Encoding.Unicode.GetBytes(machineName.ToUpperInvariant()));
                var bytes = new byte[16];
                // A GUID is 16 bytes, so only the first 16 of SHA-256's 32 are kept, and its
                // version bits are whatever the hash gives.
                Array.Copy(hash, bytes, bytes.Length);
                return new Guid(bytes);
            }
        }

        private static string FirstIPv4Address()
        {
            try
            {
                // The first IPv4 address in the order DNS returns; an IPv6-only host falls through
                // to loopback.
                System.Net.IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                {
                    return address.ToString();
                }
            }
            catch (SocketException)
            {
                // No name resolution: the loopback address below
            }
            // Reached both when no IPv4 address exists and when resolution throws SocketException,
            // giving 127.0.0.1.
            return System.Net.IPAddress.Loopback.ToString();
        }
    }
}
