/*
 * Builds and inspects IIS web sites through the ADSI metabase provider rooted at _rootPath, and
 * also reads the installed IIS version from the registry. CreateWebSite checks its inputs, turns
 * IP, port and host name into a binding string, creates the site, configures its Root virtual
 * directory as an application and then starts it. IsSiteNameInUse, WebSiteExists and the string
 * overload of IsPortInUse each walk the IIsWebServer children of the root and compare
 * ServerComment or the first ServerBindings entry. The other checks work on text alone, or on a
 * test socket bind, without touching the metabase.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;

using Microsoft.Win32;

using CydaNia.Diagnostics;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Configuration;
using CydaNia.DirectoryServices;
using CydaNia.DirectoryServices.ActiveDirectory;
using CydaNia.Data.AdminTypes;
using CydaNia.PS.Database;

namespace CydaNia.Configuration.Installation
{
    #region WebSite Class
    /// <summary>
    /// Carries one site's settings as properties, but every operation is static and takes its data
    /// as arguments.
    /// </summary>
    public class WebSite
    {
        /// <summary>
        /// ADSI path of the local IIS web service; site enumeration and site creation all start
        /// from this entry, and new sites are addressed beneath it by their numeric id.
        /// </summary>
        private const string _rootPath = "IIS://localhost/W3SVC";

        #region Constructor

        /// <summary>
        /// WebSite Constructor
        /// </summary>
        /// <param name="siteName"></param>
        /// <param name="homeFolder"></param>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="hostName"></param>
        public WebSite(string siteName, string homeFolder, string ipAddress, int port, string hostName)
        {
            // BindingType is not set here and keeps its null default.
            this.SiteName = siteName;
            this.HomeFolder = homeFolder;
            this.IPAddress = ipAddress;
            this.Port = port;
            this.HostName = hostName;
        }

        #endregion

        #region Properties

        public string SiteName { get; set; }
        public string HomeFolder { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string HostName { get; set; }
        public string BindingType { get; set; }

        #endregion

        #region Public Methods

        public static int CreateWebSite(WebSite webSiteInfo)
        {
            // Only the five constructor values are forwarded, so BindingType has no effect on the
            // created site.
            return CreateWebSite(webSiteInfo.SiteName, webSiteInfo.HomeFolder, webSiteInfo.IPAddress, webSiteInfo.Port, webSiteInfo.HostName);
        }

        /// <summary>
        /// Create a Website
        /// </summary>
        /// <param name="siteName"></param>
        /// <param name="homeFolder"></param>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public static int CreateWebSite(string siteName, string homeFolder, string ipAddress, int port, string hostName)
        {
            if (siteName == null)
            {
                throw new ArgumentNullException("siteName");
            }

            if (homeFolder == null)
            {
                throw new ArgumentNullException("homeFolder");
            }

            if (ipAddress == null)
            {
                throw new ArgumentNullException("ipAddress");
            }

            if (hostName == null)
            {
                throw new ArgumentNullException("hostName");
            }

            // A home folder that does not exist is rejected before anything is written to IIS, so
            // no half-made site is left behind.
            if (!Directory.Exists(homeFolder))
            {
                throw new ArgumentNullException("homeFolder");
            }

            // The name "localhost" is refused, matching IsSiteNameInUse, which always reports that
            // name as taken.
            if (siteName.Trim().ToLower() == "localhost")
            {
                throw new ArgumentException("Invalid Site Name.");
            }

            // "localhost" is not a numeric address, so it is mapped to the loopback address before
            // TryParse sees it.
            if (ipAddress.Trim().ToLower() == "localhost")
            {
                ipAddress = "127.0.0.1";
            }

            IPAddress ipAdr;
            if (!System.Net.IPAddress.TryParse(ipAddress, out ipAdr))
            {
                throw new ArgumentException("Invalid IP Address.");
            }

            //Use localhost to bind to the default IP address All can use localhost.
            string ipAddressPort = string.Empty;
            if (ipAddress.ToLower() != "localhost" && ipAddress.ToLower() != "127.0.0.1")
            {
                ipAddressPort += string.Format("{0}:{1}:", ipAddress.Trim(), port);
            }
            else
            {
                ipAddressPort = string.Format(":{0}:", port);
            }

            if (string.IsNullOrEmpty(hostName) == false)
            {
                ipAddressPort += hostName;
            }

            using DirectoryEntry root = new DirectoryEntry(_rootPath);
            // CreateNewSite expects, in this order, the site comment, an array of binding strings
            // and the home path, and returns the new site's numeric id.
            object[] createSiteParams = new object[3];
            createSiteParams[0] = siteName;
            createSiteParams[1] = new object[] { ipAddressPort };
            createSiteParams[2] = homeFolder;
            int siteId = (int)root.Invoke("CreateNewSite", createSiteParams);
            // Commits the new site to the metabase before its Root child is opened by id below.
            root.CommitChanges();

            // Turn on the site for ASP.Net execution. This will allow the site to function properly.
            using DirectoryEntry newSite = new DirectoryEntry("IIS://localhost/W3SVC/" + siteId + "/Root");
            // The ASP.NET application settings are applied only when the Root entry is a virtual
            // directory; otherwise the site is started without them.
            if (newSite.SchemaClassName.EndsWith("VirtualDir"))
            {
                newSite.Properties["AuthNTLM"][0] = true;
                newSite.Properties["AuthAnonymous"][0] = true;
                newSite.Properties["AppIsolated"][0] = "2";
                newSite.Properties["AppFriendlyName"].Add(newSite.Name);
                newSite.Properties["AccessFlags"].Add(513);
                // Properties are committed before AppCreate3 so the application is created on the
                // saved entry.
                newSite.CommitChanges();
                object[] objArr = new object[3];
                objArr[0] = 0;
                objArr[1] = siteName;
                objArr[2] = true;
                newSite.Invoke("AppCreate3", objArr);
            }
            using DirectoryEntry newSiteService = new DirectoryEntry("IIS://localhost/W3SVC/" + siteId);
            try
            {
                // A fixed 3 second pause comes before the first Start; if Start raises a COM error
                // wrapped in TargetInvocationException, one more attempt follows after 10 seconds,
                // and a failure on that retry, or any other error, propagates to the caller.
                Thread.Sleep(3000);
                newSiteService.Invoke("Start");
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                if (ex.InnerException != null && ex.InnerException is System.Runtime.InteropServices.COMException)
                {
                    Thread.Sleep(10000);
                    newSiteService.Invoke("Start");
                }
                else
                {
                    throw;
                }
            }
            return siteId;
        }

        /// <summary>
        /// Checking for SiteName Validity
        /// </summary>
        /// <param name="siteName"></param>
        /// <returns></returns>
        public static bool IsSiteNameValid(string siteName)
        {
            // Every character must be a letter or digit, so "CydaNiaPS" passes and "Cyda-Nia"
            // fails; an empty string passes because the loop never runs.
            foreach (char ch in siteName)
            {
                if (!Char.IsLetterOrDigit(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checking for IP Address validity
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsIPAddressValid(string ipAddress)
        {
            // Same localhost-to-loopback mapping as in CreateWebSite, so both accept the same
            // inputs.
            if (ipAddress.Trim().ToLower() == "localhost")
            {
                ipAddress = "127.0.0.1";
            }

            IPAddress ipAdr;

            return (System.Net.IPAddress.TryParse(ipAddress, out ipAdr));
        }

        ///// <summary>
        ///// Checking for port validity
        ///// </summary>
        ///// <param name="port"></param>
        ///// <returns></returns>
        public static bool IsPortValid(string port)
        {
            try
            {
                // Non-numeric text throws FormatException and out-of-range text OverflowException,
                // both caught as false; a null string converts to 0 and fails the range test, so
                // "8002" is true and "0" or "65536" are false.
                int num = Convert.ToInt32(port);
                return (num > 0 && num < 65536);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsSiteNameInUse(string siteName)
        {
            // "localhost" is reported as in use without looking at IIS, which keeps
            // CreateWebSite's refusal of that name consistent.
            if (siteName.Trim().ToLower() == "localhost")
            {
                return true;
            }
            using (DirectoryEntry iisDir = new DirectoryEntry(_rootPath))
            {
                foreach (DirectoryEntry site in iisDir.Children)
                {
                    using (site)
                    {
                        if (site != null && site.SchemaClassName == "IIsWebServer")
                        {
                            // Site names are compared on ServerComment, lowercased on both sides
                            // and trimmed only on the input.
                            string existingSiteName = site.Properties["ServerComment"][0].ToString().ToLower();

                            if (existingSiteName == siteName.Trim().ToLowerInvariant())
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check whether the website exists or not.
        /// </summary>
        /// <param name="siteName">After installing Policy Server, the site name will be "CydaNiaPS".</param>
        /// <param name="ipaddress">
        /// If the value is "localhost" or "127.0.0.1" or "::1", 
        /// the installer considers IP Address bindings configuration of all the websites.
        /// </param>
        /// <param name="port">Default value in the installer is "8002".</param>
        /// <param name="ignorePorts">array of ignored port in string format </param>
        /// <returns></returns>
        public static bool WebSiteExists(string siteName, string ipaddress, string port, string ignorePorts = null )
        {
            string checkBinding = string.Empty;
            string checkBindingIgnore = string.Empty;
            // Any loopback form, including "::1", is turned into the all-addresses binding
            // ":port:" that CreateWebSite writes for loopback input.
            if (ipaddress == "localhost" || ipaddress == "127.0.0.1" || ipaddress == "::1")
            {
                checkBinding = string.Empty + ":" + port + ":";
                if (ignorePorts != null)
                {
                    checkBindingIgnore = string.Empty + ":" + ignorePorts + ":";
                }
            }
            else
            {
                checkBinding = ipaddress + ":" + port + ":";
                if (ignorePorts != null)
                {
                    checkBindingIgnore = ipaddress + ":" + ignorePorts + ":";
                }
            }

            using (DirectoryEntry iisDirEntry = new DirectoryEntry(_rootPath))
            {
                foreach (DirectoryEntry iisDirEntry_Site in iisDirEntry.Children)
                {
                    if (iisDirEntry_Site != null && iisDirEntry_Site.SchemaClassName == "IIsWebServer")
                    {
                        // A site counts as existing if its name matches, whatever its binding.
                        if (iisDirEntry_Site.Properties["ServerComment"][0].ToString().ToLower() == siteName.Trim().ToLowerInvariant())
                        {
                            return true;
                        }
                        if (ignorePorts == null)
                        {
                            // Only the first ServerBindings entry is compared, and only as an
                            // exact string, so ":8002:ps" does not match ":8002:".
                            if (iisDirEntry_Site.Properties["ServerBindings"][0].ToString() == checkBinding)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // With ignorePorts equal to port, for example both "8002", the two
                            // strings are identical and this test can never pass, so only a name
                            // match is reported.
                            if ((iisDirEntry_Site.Properties["ServerBindings"][0].ToString() == checkBinding)
                                && (iisDirEntry_Site.Properties["ServerBindings"][0].ToString() != checkBindingIgnore ))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check port existed already or not.
        /// </summary>
        /// <param name="port">port string</param>
        /// <param name="ignorePorts">array of ignored port in string format </param>
        /// <returns></returns>
        public static bool IsPortInUse(string port, params string[] ignorePorts)
        {
            using (DirectoryEntry iisDirEntry = new DirectoryEntry(_rootPath))
            {
                foreach (DirectoryEntry iisDirEntry_Site in iisDirEntry.Children)
                {
                    using (iisDirEntry_Site)
                    {
                        if (iisDirEntry_Site != null && iisDirEntry_Site.SchemaClassName == "IIsWebServer")
                        {
                            string siteName = iisDirEntry_Site.Name;
                            if (iisDirEntry_Site.Properties["ServerComment"] != null && iisDirEntry_Site.Properties["ServerComment"].Value != null)
                            {
                                siteName = iisDirEntry_Site.Properties["ServerComment"].Value.ToString();
                            }

                            // Only the first binding of each site is examined; sites without
                            // bindings are logged and skipped.
                            if (iisDirEntry_Site.Properties["ServerBindings"].Count > 0)
                            {
                                string bindInfo = (string)iisDirEntry_Site.Properties["ServerBindings"][0];
                                string[] splitInfo = bindInfo.Split(':');

                                if (splitInfo.Length >= 2)
                                {
                                    if (int.Parse(port) == int.Parse(splitInfo[1]))
                                    {
                                        if (ignorePorts != null)
                                        {
                                            foreach (string portIgnore in ignorePorts)
                                            {
                                                // When the matched port is listed in ignorePorts the
                                                // method returns false at once, without checking the
                                                // remaining sites.
                                                if (int.Parse(port) == int.Parse(portIgnore))
                                                {
                                                    return false;
                                                }
                                            }
                                        }
                                        return true;
                                    }
                                    else
                                    {
                                        // Reached when this site's port differs from the one asked
                                        // for; the search goes on with the next site.
                                        Logging.Debug(string.Format("[IsPortInUse] cannot get port number that web site {0} binds at IP={1}", siteName, splitInfo[0]));
                                    }
                                }
                            }
                            else
                            {
                                Logging.Debug("[IsPortInUse] cannot get property of ServerBindings for web site " + siteName);
                            }
                        }
                    }
                }
            }
            return false;
        }
        
        public static bool IsPortInUse(int port)
        {
            bool inUse = false;

            // Only the first address that "localhost" resolves to is tested, and the listener is
            // started and stopped straight away.
            IPAddress localhost = Dns.GetHostEntry("localhost").AddressList[0];

            try
            {
                TcpListener tcpl = new TcpListener(localhost, port);
                tcpl.Start();
                tcpl.Stop();
            }
            catch (SocketException)
            {
                Logging.Debug("Port is occupied in " + port.ToString());
                inUse = true;
            }

            return inUse;
        }

        /// <summary>
        /// Sets the "scriptMaps" to ASP.Net version 4.0! necessary due to older .Net 1.1/2.0 version of directory entry settings are
        /// not compatible with .Net 4.0! must be set to the 4.0.30319 value!
        /// </summary>
        /// <param name="siteDE">siteDE The DirectoryEntry object pointing to the desired website to adjust ScriptMaps property.</param>
        public static void SetAspNetVersion40(DirectoryEntry siteDE)
        {
            string aspNet40Version = "4.0.30319";
            // Each ScriptMaps entry has any of the three older framework version strings replaced
            // by "4.0.30319", so an entry containing "2.0.50727" ends up containing "4.0.30319" at
            // that point; entries without them are written back unchanged.
            for (int i = 0; i < siteDE.Properties["ScriptMaps"].Count; i++)
            {
                Logging.Debug(siteDE.Properties["ScriptMaps"][i].ToString());
                siteDE.Properties["ScriptMaps"][i] = siteDE.Properties["ScriptMaps"][i].ToString().Replace("1.0.3705", aspNet40Version);
                siteDE.Properties["ScriptMaps"][i] = siteDE.Properties["ScriptMaps"][i].ToString().Replace("1.1.4322", aspNet40Version);
                siteDE.Properties["ScriptMaps"][i] = siteDE.Properties["ScriptMaps"][i].ToString().Replace("2.0.50727", aspNet40Version);
            }

            // All entries are changed first and committed together in one call.
            siteDE.CommitChanges();
        }

        public static Version GetIisVersion()
        {
            using (RegistryKey componentsKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\InetStp", false))
            {
                if (componentsKey != null)
                {
                    // Missing values default to -1, and a key with MajorVersion 10 and
                    // MinorVersion 0 yields 10.0.
                    int majVersion = (int)componentsKey.GetValue("MajorVersion", -1);
                    int minVersion = (int)componentsKey.GetValue("MinorVersion", -1);
                    if (majVersion != -1 && minVersion != -1)
                    {
                        return new Version(majVersion, minVersion);
                    }
                }

                // Version 0.0 is returned both when the InetStp key is absent and when either
                // version value is missing.
                return new Version(0, 0); // return default Version if IIS is not installed                
            }
        }

        #endregion
    }
    #endregion
}
