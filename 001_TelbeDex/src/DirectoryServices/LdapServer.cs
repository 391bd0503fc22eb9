using System;
using System.DirectoryServices;

namespace CydaNia.DirectoryServices
{
    /// <summary>
    /// A connection to a directory server, bound with the given account.
    /// </summary>
    public sealed class LdapServer : IDisposable
    {
        private readonly DirectoryEntry _entry;

        /// <param name="host">The server (a domain name or host[:port]).</param>
        /// <param name="sizeLimit">The most entries a search may return; this class makes no search.</param>
        /// <param name="authenticationType">How the account binds (Basic, the only one: a simple bind).</param>
        /// <param name="searchBase">The distinguished name of the entry bound to ("" for the server's root).</param>
        public LdapServer(string host, int sizeLimit, AuthenticationType authenticationType, string searchBase, string userName, string password)
        {
            _entry = new DirectoryEntry("LDAP://" + host + "/" + searchBase, userName, password, AuthenticationTypes.None);
        }

        /// <summary>Binds to the server: true when the account is accepted.</summary>
        public bool IsConnected()
        {
            try
            {
                _entry.RefreshCache();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Closes the connection; a failure to close it does not change what the bind gave.</summary>
        public void Dispose()
        {
            try
            {
                _entry.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    public static class LdapConstants
    {
        public const int LDAP_NO_LIMIT = 0;
    }

    /// <summary>How an account binds to a directory server: Basic is a simple bind with name and password.</summary>
    public enum AuthenticationType
    {
        Basic
    }
}
