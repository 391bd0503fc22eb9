using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Configuration.Installation.InstallProcess;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Text;

namespace CydaNia.Configuration.Installation.Installers.Processes
{
    /// <summary>
    /// Runs the Policy Server prerequisite checks in a fixed order. The first failed check throws a
    /// PolicyServerException and the rest do not run. Local SQL Server availability is only
    /// recorded and never fails the run.
    /// </summary>
    public class CheckPrerequisitesProcess : MonitoredProcess
    {
        
        #region constant

        /// <summary>
        /// IIS service process name
        /// </summary>
        const string IIsServiceProcessName = "IISADMIN";

        /// <summary>
        /// IIS 7.0x Common Services
        /// </summary>
        const string IIsServiceProcessName_WindowsProcessActivationService = "WAS";
        const string IIsServiceProcessName_worldWideWebPublishingService = "W3SVC";

        /// <summary>
        /// SQL Server service process name
        /// </summary>
        const string SqlServerServiceProcessName = "MSSQLSERVER";

        /// <summary>
        /// SQL Express service process name
        /// </summary>
        const string SqlExpressServiceProcessName = "MSSQL$SQLEXPRESS";
        #endregion

        #region properties
        /// <summary>
        /// Set by FindSqlServerServiceProcess; false until that check has run.
        /// </summary>
        private bool localSqlServerAvailable;

        /// <summary>
        /// Local SQL Server is availabe or not
        /// </summary>
        public bool LocalSqlServerAvailable
        {
            get { return localSqlServerAvailable; }
        }
        #endregion

        #region psapi methods

        /// <summary>
        /// The psapi.dll method to enumerate all the modules for a process.
        /// </summary>
        /// <param name="hProcess">The process handle.</param>
        /// <param name="lphModule">The lphModule.</param>
        /// <param name="cb">The cb.</param>
        /// <param name="lpcbNeeded">The lpcb needed.</param>
        /// <returns>The number of modules for a process.</returns>
        [DllImport("psapi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int EnumProcessModules(IntPtr hProcess, [Out]IntPtr lphModule, UInt32 cb, 
                                                out UInt32 lpcbNeeded);

        /// <summary>
        /// The psapi.dll methods to return the modules name for a given process and module handle.
        /// </summary>
        /// <param name="hProcess">The process handle.</param>
        /// <param name="hModule">The module handle.</param>
        /// <param name="lpFilename">The lpFilename.</param>
        /// <param name="nSize">Size of the module.</param>
        [DllImport("psapi.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetModuleFileNameEx(IntPtr hProcess, [In] IntPtr hModule,
                    [Out] StringBuilder lpFilename, [In, MarshalAs(UnmanagedType.U4)]  uint nSize);
        #endregion

        public CheckPrerequisitesProcess()
            : base(10, NonBrandedResources.CheckingSystemPrerequisites)
        {
        }

        protected override void OnProcessRun()
        {
            // CheckOSVersion comes first and also runs the open-console check, so an open console
            // is reported before any framework or IIS message.
            CheckOSVersion();
            CheckFrameworkVersion20();
            CheckFrameworkVersion();
            FindIIsServiceProcess();
            IsapiInstalled();
            ASP_NETEnable();
            FindWindowsInstaller4();
            ExistTmeeForwardService();
            // Runs after most of the checks that throw, so LocalSqlServerAvailable is filled in
            // only when all of them passed.
            FindSqlServerServiceProcess();
            ExistFDEDraService();
        }

        private void ExistFDEDraService()
        {
            // Service names are compared exactly, with case.
            foreach (var sc in ServiceController.GetServices())
            {
                if (sc.ServiceName.Equals("DrAService"))
                {
                    // found
                    throw new PolicyServerException(PSException.FDEDraServiceExists);
                }
            }
        }

        /// <summary>
        /// Determines whether exists TMEE forward service.
        /// </summary>
        /// <exception cref="PolicyServerException"></exception>
        private void ExistTmeeForwardService()
        {
            foreach (var sc in ServiceController.GetServices())
            {
                if (sc.ServiceName.Equals("TMEEForward"))
                {
                    // found
                    throw new PolicyServerException(PSException.TmeeForwardServiceExists);
                }
            }
        }

        /// <summary>
        /// Check MMC open or not. 
        /// The way of detecting TMEE mmc is never failed. 
        /// But detecting TMEE mmc by module name works only for 32-bit platform. 
        /// For 64-bit platform, it got AccessDenied when open other process (within another user account). 
        /// Hence, it only detects the mmc opened via itself every time.
        /// Therefore, we have to detect in two ways for dedicating on 32-bit or 64-bit platform.
        /// </summary>
        /// <exception cref="PolicyServerException"></exception>
        private void CheckMMCOpen()
        {
            bool createdNew = true;
            // A named event in the Global namespace is visible across sessions. createdNew is
            // false when another process already holds a handle to it. The handle is released when
            // this block ends, so it exists only during the check.
            using (var tmeeMMCMutex = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\TMEE_PS_MMC", out createdNew))
            {
                if (createdNew == false)
                {
                    throw new PolicyServerException(PSException.TMEEMMCIsTurnedOn);
                }

                // Every running mmc process is searched, and a match in any of them throws.
                foreach (Process p in Process.GetProcesses())
                {
                    string processName = p.ProcessName.Trim().ToLower();
                    if (processName == "mmc" || processName == "mmc.exe")
                    {
                        // The 32-bit path compares the exact module name. The 64-bit path matches
                        // the name anywhere in the module's full file path.
                        if (!Environment.Is64BitOperatingSystem)
                        {
                            foreach (ProcessModule module in p.Modules)
                            {
                                if (module.ModuleName.Trim().ToLower() == "mmcformsshim.dll")
                                {
                                    throw new PolicyServerException(PSException.TMEEMMCIsTurnedOn);
                                }
                            }
                        }
                        else
                        {
                            // The array is pinned so EnumProcessModules can write module handles
                            // straight into it. gch.Free in finally unpins it even when a match
                            // throws.
                            IntPtr[] modulesPointers = new IntPtr[1024];
                            GCHandle gch = GCHandle.Alloc(modulesPointers, GCHandleType.Pinned);
                            try
                            {
                                IntPtr pModules = gch.AddrOfPinnedObject();
                                // Size in bytes, not handles: 1024 handles of 8 bytes give 8192 on
                                // a 64-bit process.
                                uint uiSize = (uint)(Marshal.SizeOf(typeof(IntPtr)) * (modulesPointers.Length));
                                uint cbNeeded = 0;

                                if (EnumProcessModules(p.Handle, pModules, uiSize, out cbNeeded) == 1)
                                {
                                    // cbNeeded is in bytes; for example 800 bytes / 8 = 100
                                    // modules.
                                    int uiTotalNumberOfModules = (int)(cbNeeded / (Marshal.SizeOf(typeof(IntPtr))));
                                    for (int i = 0; i < uiTotalNumberOfModules; i++)
                                    {
                                        StringBuilder moduleName = new StringBuilder(1024);
                                        GetModuleFileNameEx(p.Handle, modulesPointers[i], moduleName, (uint)(moduleName.Capacity));
                                        if (moduleName.ToString().ToLower().IndexOf("mmcformsshim.dll") >= 0)
                                        {
                                            throw new PolicyServerException(PSException.TMEEMMCIsTurnedOn);
                                        }
                                    }
                                }
                            }
                            catch (Win32Exception)
                            {
                                // an mmc of another account, or with higher rights, whose handle this process may not read
                            }
                            finally
                            {
                                gch.Free();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check's if .NET Framework version-2.0 and .NET Framework version-3.5 installation is present or not on the system. Throws exception on failure to installation requirements.
        /// We do not need to check for .NET Framework 3.5 as all the three supported operating system mandatorily have .NET Framework 3.5
        /// </summary>
        private void CheckFrameworkVersion20()
        {
            OnProcessStatus(TraceMessage.CheckingPrerequesiteNetframewor20);

            if (EnvironmentChecker.IsFrameworkVersion20Installed() == false)
            {
                throw new PolicyServerException(PSException.NetFrameworkV2ShouldBeInstalled);
            }
        }

        /// <summary>
        /// Check if Microsoft Framework 4.0 is installed. Throws exception on failure to installation requirements.
        /// </summary>
        private void CheckFrameworkVersion()
        {
            OnProcessStatus(TraceMessage.CheckingPrerequesiteNetframewor20);

            if (EnvironmentChecker.IsFrameworkVersion40Installed() == false)
            {
                throw new PolicyServerException(PSException.PolicyServerShouldInstallNetFramework40);
            }
        }
        
        /// <summary>
        /// Find IIS service process
        /// </summary>
        private void FindIIsServiceProcess()
        {
            OnProcessStatus(TraceMessage.CheckingPrerequesiteIIS);

            try
            {
                // GetIISVersion returns 0 when IIS is absent, and 0 goes down the IIS 6 branch
                // below.
                int iisVersion = EnvironmentChecker.GetIISVersion();

                Logging.Debug("IIS version = " + iisVersion);
                if (iisVersion <= 6)
                {
                    // ServiceController.Status throws InvalidOperationException for a service that
                    // does not exist; the catch below turns that into NeedInstalledIis.
                    using var windowsService = new ServiceController(IIsServiceProcessName);
                    if (windowsService.Status != ServiceControllerStatus.Running)
                    {
                        throw new PolicyServerException(PSException.NeedStartIIsService);
                    }
                }
                else
                {
                    if (iisVersion >= 7)
                    {
                        // IIS 7 and later need both WAS and W3SVC running.
                        using var was_service = new ServiceController(IIsServiceProcessName_WindowsProcessActivationService);
                        using var w3svc_service = new ServiceController(IIsServiceProcessName_worldWideWebPublishingService);
                        if (was_service.Status != ServiceControllerStatus.Running ||
                            w3svc_service.Status != ServiceControllerStatus.Running)
                        {
                            throw new PolicyServerException(PSException.NeedStartIIsService);
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                throw new PolicyServerException(PSException.NeedInstalledIis);
            }
        }

        // http://msdn.microsoft.com/en-us/library/ms525204(v=vs.110).aspx
        /// <summary>
        /// Make sure that correct ASP.NET ISAPI extension is installed
        /// (Windows 7 / 2008)
        /// </summary>
        private void IsapiInstalled()
        {
            Logging.Debug("Checking ISAPI and IIS6 Metabase Compatibility.");
            
            OperatingSystem version = Environment.OSVersion;

            // Windows XP 64bit does not have ASP NET Features. It has been verified on Windows XP Pro SP2 64bit.
            if ((version.Version.Major == 5) && (version.Version.Minor == 2))
            {
                return;
            }

            bool isapiExtFlag = false;
            bool isapiFilterFlag = false;
            bool iis6MetabaseCompatibilityFlag = false;

            var currentOs = EnvironmentChecker.CurrentOS();

            // Windows 2000 and 2003 need no ISAPI feature check.
            if ((currentOs == PolicyServerSupportedOperatingSystems.Win2003) || (currentOs == PolicyServerSupportedOperatingSystems.Win2000))
            {
                return;
            }

            if ((currentOs == PolicyServerSupportedOperatingSystems.Win2008) || (currentOs == PolicyServerSupportedOperatingSystems.Win2008R2))
            {
                var serverFeatures = EnvironmentChecker.GetServerFeatures();
                // IDs 152, 153 and 179 set the ISAPI extension, ISAPI filter and
                // metabase-compatibility flags. The unbox to uint throws InvalidCastException if
                // ID is not a boxed uint.
                foreach (ManagementObject feature in serverFeatures)
                {
                    // http://msdn.microsoft.com/en-us/library/cc233278.aspx
                    if ((uint)feature["ID"] == 152)
                    {
                        isapiExtFlag = true;
                    }
                    else if ((uint)feature["ID"] == 153)
                    {
                        isapiFilterFlag = true;
                    }
                    else if ((uint)feature["ID"] == 179)
                    {
                        iis6MetabaseCompatibilityFlag = true;
                    }
                }
            }
            else if (currentOs == PolicyServerSupportedOperatingSystems.Win2012 || currentOs == PolicyServerSupportedOperatingSystems.Win2012R2 ||
                currentOs == PolicyServerSupportedOperatingSystems.WindowsServer2016)
            {
                // The 32-bit registry view is read whatever the bitness of this process.
                using var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                
                using (var subKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\InetStp\Components"))
                {
                    // Here only metabase compatibility comes from the feature list; the two ISAPI
                    // flags come from the registry values below.
                    var serverFeatureList = EnvironmentChecker.GetServerFeatures();
                    
                    foreach (var obj in serverFeatureList)
                    {
                        if ((uint)((ManagementObject)obj)["ID"] == 179)
                        {
                            iis6MetabaseCompatibilityFlag = true;
                            break;
                        }
                    }
                    
                    if (subKey != null)
                    {
                        // A missing value reads as 0; a value that is not a DWORD makes the int
                        // cast throw.
                        if (1 == (int)subKey.GetValue("ISAPIExtensions", 0))
                        {
                            isapiExtFlag = true;
                        }

                        if (1 == (int)subKey.GetValue("ISAPIFilter", 0))
                        {
                            isapiFilterFlag = true;
                        }
                    }
                }
            }
            else
            {
                // On any other OS all three flags stay false, so the ISAPI extension error below
                // is thrown.
                Logging.Debug("Unsupported OS version.");
            }

            // Only the first missing component is reported.
            if (!isapiExtFlag)
            {
                throw new PolicyServerException(PSException.NeedToInstallAspNetIsapiExtension);
            }
            if (!isapiFilterFlag)
            {
                throw new PolicyServerException(PSException.NeedToInstallAspNetIsapiFilter);
            }
            if (!iis6MetabaseCompatibilityFlag)
            {
                throw new PolicyServerException(PSException.NeedToInstallIisMetabaseCompatibility);
            }
        }

        /// <summary>
        /// Find SQL Server service process
        /// </summary>
        private void FindSqlServerServiceProcess()
        {
            OnProcessStatus(TraceMessage.CheckingPrerequesiteSql);

            // Find SQL Server
            try
            {
                using ServiceController service = new ServiceController(SqlServerServiceProcessName);
                // Any error while reading the default instance leaves the flag false, and the
                // named-instance scan runs.
                localSqlServerAvailable = (service.Status == ServiceControllerStatus.Running);
            }
            catch (Exception)
            { }

            // Find SQL Express
            try
            {
                // http://msdn.microsoft.com/en-us/library/Microsoft.Win32.ServiceProcess.ServiceController.servicename(v=VS.80).aspx
                if (!LocalSqlServerAvailable)
                {
                    // Named instances are found by service registry keys that start with MSSQL$,
                    // in any case, and the first one running sets the flag. All errors here are
                    // swallowed, so this check never fails the run.
                    bool availableFlag = false;
                    using var serviceRegistry = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services", false);
                    if (serviceRegistry != null)
                    {
                        string[] serviceNames = serviceRegistry.GetSubKeyNames();
                        foreach (var serviceName in serviceNames)
                        {
                            if (serviceName.ToUpper().StartsWith("MSSQL$"))
                            {
                                using ServiceController service = new ServiceController(serviceName);
                                try
                                {
                                    if (service.Status == ServiceControllerStatus.Running)
                                    {
                                        availableFlag = true;
                                        break;
                                    }
                                }
                                catch (InvalidOperationException)
                                { }
                            }
                        }
                    }

                    // Overwrites the flag only when the default instance was not running.
                    localSqlServerAvailable = availableFlag;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Allow different versions of the OS to check it's architecture type.
        /// </summary>
        internal virtual void CheckOSVersion()
        {
            OnProcessStatus(TraceMessage.CheckingPrerequesiteOS);
            Logging.Debug("Current OS version: " + Environment.OSVersion);
            // Runs before the OS test, so an open console is reported even on an unsupported OS.
            CheckMMCOpen();

            var resolver = GetSupportedOSResolver();

            if (resolver.GetSupportedOperatingSystems(Environment.OSVersion) == PolicyServerSupportedOperatingSystems.NotSupported)
            {
                throw new PolicyServerException(PSException.OsIsNotSupported, BrandedResources.CydaNiaApplicationPolicyServer);
            }
        }

        /// <summary>
        /// Virtual so that a subclass can supply another resolver for the OS test.
        /// </summary>
        internal virtual SupportedOperatingSystemResolver GetSupportedOSResolver() 
        {
            return new SupportedOperatingSystemResolver();
        }

        /// <summary>
        /// Make sure that Widows Installer 4.5 is installed
        /// </summary>
        private void FindWindowsInstaller4()
        {
            OnProcessStatus(TraceMessage.CheckingPrerequesiteWindowsInstaller);

            if (IsWindowsInstaller45Installed() == false)
            {
                throw new PolicyServerException(PSException.NeedToInstallWindowsInstaller);
            }
        }

        /// <summary>
        /// Checks is windows Installer 4.5 installed.
        /// </summary>
        /// <returns>
        /// True if Windows Installer is installed.
        /// False if Windows Installer is not installed.
        /// </returns>
        private bool IsWindowsInstaller45Installed()
        {
            FileVersionInfo msiFileVersionInfo;
            string msiFilePath = Path.Combine(Environment.SystemDirectory, "msi.dll");

            try
            {
                msiFileVersionInfo = FileVersionInfo.GetVersionInfo(msiFilePath);
            }
            catch (FileNotFoundException)
            {
                return false;
            }

            // 4.5 or later passes: 5.0 and 4.5 pass, 4.0 and 3.1 fail. A missing msi.dll counts as
            // not installed.
            if (msiFileVersionInfo.FileMajorPart > 4)
            {
                return true;
            }

            if (msiFileVersionInfo.FileMajorPart < 4)
            {
                return false;
            }

            return msiFileVersionInfo.FileMinorPart >= 5;
        }
        
        /// <summary>
        /// Make sure the ASP NET feature is enabled in Windows Server 2008 and Windows 7
        /// </summary>
        private void ASP_NETEnable()
        {
            Logging.Debug("Checking ASP.NET is enabled or not.");
            // Either the ASPNET or the ASPNET45 IIS component value set to 1 is enough.
            if (!EnvironmentChecker.IsASPNETEnabled())
            {
                throw new PolicyServerException(PSException.NeedToEnableAspNet);
            }
        }
    }
}
