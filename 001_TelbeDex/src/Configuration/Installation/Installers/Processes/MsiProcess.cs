using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using CydaNia.Configuration.Installation.IIs;
using CydaNia.Configuration.Installation.Windows;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.Installers.Processes
{
    /// <summary>
    /// What the install and uninstall processes share: the bundled installers (copied from ResourceBasePath into
    /// MsiDirectoryPath and run through msiexec), the FIPS and common packages, Windows services, IIS resources
    /// and the firewall rules to remove.
    /// </summary>
    public abstract class MsiProcess : MonitoredProcess
    {
        /// <summary>
        /// msiexec exit codes that mean success but need a restart. They set RebootRequiredFlag
        /// instead of throwing.
        /// </summary>
        private const int ErrorSuccessRebootInitiated = 1641, ErrorSuccessRebootRequired = 3010;

        protected MsiProcess(int waitTime, string waitMessage)
            : base(waitTime, waitMessage)
        {
        }

        /// <summary>The prefix of the bundled installers' paths (a folder ending with its separator).</summary>
        public virtual string ResourceBasePath { get; set; }

        /// <summary>The folder the bundled installers are copied to before they run.</summary>
        public virtual string MsiDirectoryPath { get; set; }

        public string WebServiceVirtualDirectory
        {
            get { return "MAWebService2"; }
        }

        protected string WirelessServiceVirtualDirectory
        {
            get { return "MAWirelessService"; }
        }

        protected string ApplicationPoolName
        {
            get { return "PolicyServerAppPool"; }
        }

        /// <summary>Firewall rules (port, rule name) the process removes.</summary>
        protected List<KeyValuePair<int, string>> FirewallRuleForRemoving { get; } = new List<KeyValuePair<int, string>>();

        /// <summary>An installer asked for a restart.</summary>
        protected bool RebootRequiredFlag { get; private set; }

        public void RemoveFirewallRule(int port, string ruleName)
        {
            FirewallRuleForRemoving.Add(new KeyValuePair<int, string>(port, ruleName));
        }

        /// <summary>
        /// Installs the bundled FIPS packages, or uninstalls the installed ones given (the bundled ones when none are given).
        /// </summary>
        public void InstallUninstallFips(InstallUninstall operation, List<InstalledProduct> maFips = null, List<InstalledProduct> tmFips = null)
        {
            // Only an uninstall that is given at least one list removes those products. An
            // uninstall with both lists null falls back to the bundled packages, and an install
            // ignores the lists.
            if (operation == InstallUninstall.Uninstall && (maFips != null || tmFips != null))
            {
                // A null list counts as empty, so passing just one of the two lists is enough.
                foreach (InstalledProduct product in (maFips ?? new List<InstalledProduct>()).Concat(tmFips ?? new List<InstalledProduct>()))
                {
                    UninstallProduct(product);
                }
                return;
            }
            InstallUninstallPackage(operation, "MAFIPSL2CommonSetup");
            InstallUninstallPackage(operation, "TMFIPSSetup");
        }

        protected void InstallUninstallCommon(InstallUninstall operation)
        {
            InstallUninstallPackage(operation, "MACommonSetup");
        }

        private void InstallUninstallPackage(InstallUninstall operation, string packageName)
        {
            // On 64-bit machines the package gets the _x64 suffix, e.g. "MACommonSetup" becomes
            // "MACommonSetup_x64.msi".
            string msiName = packageName + (ServerInfo.Is64BitMachine() ? "_x64.msi" : ".msi");
            string msiPath = Path.Combine(MsiDirectoryPath, msiName);
            // The package is copied out even for an uninstall, because msiexec /x is given this
            // file path.
            ExtractFile(ResourceBasePath + msiName, msiPath);

            if (operation == InstallUninstall.Install)
            {
                InstallMsi_NoUI(msiPath, new Dictionary<string, string>());
            }
            else
            {
                ExecuteMsi(" /x \"" + msiPath + "\" /qn");
            }
        }

        /// <summary>Copies a bundled installer to where it runs from.</summary>
        protected void ExtractFile(string sourceFullPath, string destinationPath)
        {
            // Creates the destination folder if it is missing. The overwrite flag replaces a copy
            // left by an earlier run.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath)));
            File.Copy(sourceFullPath, destinationPath, true);
        }

        /// <summary>Runs a program and waits for it: its exit code.</summary>
        protected int ExecuteShellProcess(string exePath, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(exePath, args) { UseShellExecute = false }))
            {
                // Waits with no timeout, so a program that never exits blocks the process here.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Runs msiexec with the arguments given; a failure exit code throws.</summary>
        protected void ExecuteMsi(string args)
        {
            int exitCode = ExecuteShellProcess("msiexec", args);

            if (exitCode == ErrorSuccessRebootRequired || exitCode == ErrorSuccessRebootInitiated)
            {
                RebootRequiredFlag = true;
            }
            else if (exitCode != 0)
            {
                // Every args string starts with a space, so "msiexec" + args reads as the full
                // command line in the error.
                throw new PolicyServerException(PSException.Installation_InstallFailed, "msiexec" + args, exitCode);
            }
        }

        protected void InstallMsi_NoUI(string msiPath, Dictionary<string, string> properties)
        {
            // Builds a silent install command line, e.g. {A: "1"} gives ` /i "C:\p.msi" /qn
            // A="1"`.
            string args = " /i \"" + msiPath + "\" /qn";
            foreach (KeyValuePair<string, string> property in properties)
            {
                args += " " + property.Key + "=\"" + property.Value + "\"";
            }
            ExecuteMsi(args);
        }

        /// <summary>Installs a web setup package into a virtual directory of an IIS site (targetSitePath: /LM/W3SVC/n).</summary>
        protected void InstallWebMsi(string msiPath, string virtualDirectory, string targetSitePath, string extraArgs)
        {
            // extraArgs is appended as is, so it must begin with a space when it is not empty.
            ExecuteMsi(" /i \"" + msiPath + "\" /qn TARGETVDIR=\"" + virtualDirectory + "\" TARGETSITE=\"" + targetSitePath + "\"" + extraArgs);
        }

        protected void UninstallProduct(InstalledProduct product)
        {
            // A null product, or one with no uninstall arguments, is skipped. Otherwise its
            // arguments go to msiexec with /qn added for a silent run.
            if (product != null && !string.IsNullOrEmpty(product.UninstallArgs))
            {
                ExecuteMsi(product.UninstallArgs + " /qn");
            }
        }

        /// <summary>The Policy Server's application pool, made if missing, running as the account given.</summary>
        protected IIsApplicationPool GetAppPool(IIsWebService service, WindowsCredentials logon)
        {
            // An existing pool is reused. The identity is set on every call, so a reused pool also
            // takes the account given.
            IIsApplicationPool appPool = service.GetApplicationPool(ApplicationPoolName) ?? service.CreateApplicationPool(ApplicationPoolName);
            appPool.SetIdentity(logon);
            return appPool;
        }

        protected void RemoveVirtualDirectory(IIsWebServer server, string virtualDirectory)
        {
            // A missing virtual directory is left alone. DeleteTree removes the directory together
            // with everything below it.
            IIsWebDirectory directory = server.GetRootDirectory().GetSubDirectory(virtualDirectory);
            if (directory != null)
            {
                directory.DirectoryEntry.DeleteTree();
            }
        }

        protected void RemoveApplicationPool(string appPoolName)
        {
            // Always looks up the pool on the local machine's IIS.
            IIsApplicationPool appPool = new IIsWebService("localhost").GetApplicationPool(appPoolName);
            if (appPool != null)
            {
                appPool.DirectoryEntry.DeleteTree();
            }
        }

        /// <summary>Makes the account a member of a local group; throws when the group does not exist.</summary>
        protected void AddLogonToLocalGroup(WindowsCredentials logon, string groupName)
        {
            using (var group = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + groupName + ",group"))
            {
                string member = "WinNT://" + logon.Domain + "/" + logon.Username;
                // Membership is checked first, so Add runs only for an account that is not yet in
                // the group.
                if (!(bool)group.Invoke("IsMember", member))
                {
                    group.Invoke("Add", member);
                }
            }
        }

        /// <summary>Registers ASP.NET of the running framework with IIS.</summary>
        protected void RegisterAspNet()
        {
            // Using the running runtime's directory picks the aspnet_regiis of that framework
            // version. Any nonzero exit code throws.
            string aspNetRegIis = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "aspnet_regiis.exe");
            if (ExecuteShellProcess(aspNetRegIis, "-iru") != 0)
            {
                throw new PolicyServerException(PSException.Iis7SettingFailedAspNet4Applies);
            }
        }

        /// <summary>Stops a Windows service; one that is not installed is left alone.</summary>
        protected void StopService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    // Only a running or pending service is stopped. It gets up to one minute to
                    // reach Stopped, or the wait throws.
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    }
                }
                catch (InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1060)
                {
                    // Not installed (ERROR_SERVICE_DOES_NOT_EXIST)
                }
            }
        }

        protected void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                // Unlike StopService, a missing service is not caught here. The wait allows up to
                // one minute to reach Running.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>Deletes the copies of the bundled installers.</summary>
        protected void UninstallRemoveResources()
        {
            // Deletes the folder recursively, and a missing folder is no error.
            if (Directory.Exists(MsiDirectoryPath))
            {
                Directory.Delete(MsiDirectoryPath, true);
            }
        }
    }
}
