using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.IIs
{
    /// <summary>
    /// This class wraps the "IIsWebService" schema object in IIS's Active Directory hierarchy.
    /// </summary>
    public class IIsWebService : IIsDirectoryEntry
    {
        /// <summary>
        /// Initializes an instance of the <see cref="IIsWebService"/> with the given <see cref="DirectoryEntry"/>
        /// </summary>
        /// <param name="dirEntry">A <see cref="DirectoryEntry"/> that this instance will wrap.</param>
        internal IIsWebService(DirectoryEntry dirEntry)
            : base(dirEntry)
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="IIsWebService"/> with the name of the host on which the Web server is running, such as "localhost".
        /// </summary>
        /// <param name="hostName">The host name of the Web server.</param>
        public IIsWebService(string hostName)
            : base(new DirectoryEntry(string.Format("IIS://{0}/W3SVC", hostName)))
        {
        }

        /// <summary>
        /// Gets a list of <see cref="IIsWebServer"/> instances, which are the immediate children of this service.
        /// </summary>
        private IList<IIsWebServer> GetIIsWebServers()
        {
            /* Start out by defining our iis web servers list */
            List<IIsWebServer> webServers = new List<IIsWebServer>();

            /* Iterate through each of the child directory entries */
            foreach (DirectoryEntry childDir in DirectoryEntry.Children)
            {
                /* If the directory entry is an IIsWebServer then wrap it in an IIsWebServer object and add it to our list*/
                if (childDir.SchemaClassName == "IIsWebServer")
                {
                    // Each wrapper holds the child entry it was given. Children of any other
                    // schema class are left out.
                    webServers.Add(new IIsWebServer(childDir));
                }
            }

            /* Return the list of web servers */
            return webServers;
        }

        /// <summary>
        /// Gets a string array containing the comment for each of the <see cref="IIsWebServer"/> instances
        /// that are immediate children of this service.
        /// </summary>
        /// <returns>An array of strings.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public string[] GetIIsWebServerNames()
        {
            /* Get the web servers into a list */
            var webServers = GetIIsWebServers();

            /* Size the names list to the number of web servers */
            var serverNames = new List<string>(webServers.Count);

            /* Iterate through each of our web servers */
            foreach (var webServer in webServers)
            {
                /* Grab the comment */
                serverNames.Add(webServer.Comment);
            }

            /* Return them all rolled up into an array */
            return serverNames.ToArray();
        }

        /// <summary>
        /// Gets the <see cref="IIsWebServer"/> with the given name.
        /// </summary>
        /// <param name="serverComment">The comment of a <see cref="IIsWebServer"/>.</param>
        /// <returns>An <see cref="IIsWebServer"/> instance</returns>
        public virtual IIsWebServer GetWebServer(string serverComment)
        {
            // Null when no server's comment matches.
            IIsWebServer retVal = null;
            /* Iterate through each of our web servers */
            foreach (var webServer in GetIIsWebServers())
            {
                // An exact, case-sensitive match on ServerComment. When comments repeat, the last
                // match in child order wins.
                if (webServer.Comment == serverComment)
                {
                    retVal = webServer;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets an <see cref="IIsApplicationPool"/> with the given name.
        /// </summary>
        public IIsApplicationPool GetApplicationPool(string appPoolName)
        {
            IIsApplicationPool iisAppPool = null;
            try
            {
                // Only DirectoryNotFoundException is turned into a null result; any other
                // exception from Find reaches the caller.
                iisAppPool = new IIsApplicationPool(GetApplicationPoolList().Children.Find(appPoolName,
                                                                                           "IIsApplicationPool"));
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                // The requested IIsApplicationPool is not found
            }
            return iisAppPool;
        }

        /// <summary>
        /// Gets the IIsApplicationPools container.
        /// </summary>
        private DirectoryEntry GetApplicationPoolList()
        {
            // The pools container is the child named AppPools of class IIsApplicationPools.
            return DirectoryEntry.Children.Find("AppPools", "IIsApplicationPools");
        }

        /// <summary>
        /// Creates an <see cref="IIsApplicationPool"/> with the given name.
        /// </summary>
        /// <param name="appPoolName">Name of the application pool.</param>
        public IIsApplicationPool CreateApplicationPool(string appPoolName)
        {
            DirectoryEntry appPoolList = GetApplicationPoolList();

            // A missing pools container is reported as TaskCancelOrParameterError.
            if (appPoolList == null)
            {
                throw new PolicyServerException(PSException.TaskCancelOrParameterError);
            }

            // Create is invoked on the container itself; a result that is not a DirectoryEntry
            // counts as failure below.
            var appPoolEntry = appPoolList.Invoke("Create", "IIsApplicationPool", appPoolName) as DirectoryEntry;
            
            if (appPoolEntry == null)
            {
                throw new PolicyServerException(PSException.CreateIISVirtualDirectoryFailed);
            }

            return new IIsApplicationPool(appPoolEntry);
        }
    }
}
