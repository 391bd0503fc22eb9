using System;
using System.IO;
using System.Reflection;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Configuration.Installation.Windows;
using CydaNia.Data.AdminTypes;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.Installers
{
    /// <summary>
    /// Describes a product installation to the Installer. It provides a shared install interface
    /// for the products that are installed.
    /// </summary>
    public abstract class Product
    {
        #region Fields

        /// <summary>
        /// Static, so one RefreshProductList call replaces the list for every Product. It stays
        /// null until the first call.
        /// </summary>
        static InstalledProductList   _installedProductList;
        /// <summary>
        /// Per instance, unlike the static list. The primary assembly path is built from it, so a
        /// product that never called RefreshProductList combines a null here.
        /// </summary>
        protected string              CompanyName;

        readonly string      displayName;
        protected readonly Version    embeddedVersion;
        protected Version    installedVersion;
        
        protected MonitoredProcess installProcess;
        protected MonitoredProcess uninstallProcess;
        
        readonly bool        allowInstall;
        protected bool       allowRestore;
        protected bool       allowUninstall;

        #endregion

        #region Abstract Properties

        protected abstract string PrimaryAssembly { get; }
        protected abstract string InstalledProductDir { get; }
        protected abstract string FallbackVersion { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// allowInstall is readonly and always true. Subclasses may change the restore and
        /// uninstall defaults.
        /// </summary>
        public Product(string displayName, Version embeddedVersion)
        {
            this.displayName = displayName;
            this.embeddedVersion = embeddedVersion;

            this.allowInstall = true;
            this.allowRestore = false;
            this.allowUninstall = true;
        }

        #endregion

        #region Public Properties

        public string DisplayName
        {
            get { return displayName; }
        }

        public Version InstalledVersion
        {
            get { return installedVersion; }
        }

        public string InstalledVersionDisplayText
        {
            get { return installedVersion != null ? installedVersion.ToString() : NonBrandedResources.NotInstalled; }
        }

        public Version EmbeddedVersion
        {
            get { return embeddedVersion; }
        }

        public string EmbeddedVersionDisplayText
        {
            get { return embeddedVersion != null ? embeddedVersion.ToString() : NonBrandedResources.NotAvailable; }
        }

        public MonitoredProcess InstallProcess
        {
            get { return installProcess; }
        }

        public MonitoredProcess UninstallProcess
        {
            get { return uninstallProcess; }
        }

        public bool AllowInstall
        {
            get { return allowInstall; }
        }

        public bool AllowRestore
        {
            get { return allowRestore; }
        }

        public bool AllowUninstall
        {
            get { return allowUninstall; }
        }

        #endregion
        
        /// <summary>
        /// Gets the product that matches the given display name.
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns><see cref="InstalledProduct"/> matching the supplied display name, or null.</returns>
        protected InstalledProduct GetInstalledProduct(string displayName)
        {
            // Any failure yields null, including an unknown name and a list that was never built
            // (the null index throws and is caught).
            try
            {
                return _installedProductList[displayName];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Refreshes the list of known products on the machine.
        /// </summary>
        protected void RefreshProductList(string companyName)
        {
            CompanyName = companyName;
            _installedProductList = new InstalledProductList(companyName);
        }

        /// <summary>
        /// Determines the version of the installed product from its primary assembly,
        /// which is looked up in the product install directory under the program files folders.
        /// </summary>
        /// <returns>
        /// A <see cref="Version"/> value representing the version of the installed code, or
        /// null if the currently installed product version couldn't be determined. If this returns
        /// null it is assumed the product isn't installed.
        /// </returns>
        protected Version GetInstalledVersionFromPrimaryAssembly()
        {
            var assemblyPath = GetPathToPrimaryPolicyServerAssembly();
            
            if (assemblyPath != null)
            {
                // GetAssemblyName throws if the file is not a managed assembly, and that exception
                // is not caught here.
                return AssemblyName.GetAssemblyName(assemblyPath).Version;
            }

            return null;
        }

        /// <summary>
        /// Candidates are tried in order: SpecialFolder.ProgramFiles, then ProgramFiles(x86), then
        /// ProgramW6432, and the first file that exists wins. In a 32-bit process
        /// SpecialFolder.ProgramFiles resolves to the x86 folder, so ProgramW6432 is what reaches
        /// the 64-bit one.
        /// </summary>
        private string GetPathToPrimaryPolicyServerAssembly()
        {
            var assemblyPath = AppendPathToPsExe(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

            if(File.Exists(assemblyPath))
            {
                return assemblyPath;
            }

            var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            if (programFilesX86 != null)
            {
                assemblyPath = AppendPathToPsExe(programFilesX86);
            }

            // If the variable is unset, assemblyPath still holds the previous candidate, so this
            // repeats a check that already failed.
            if(File.Exists(assemblyPath))
            {
                return assemblyPath;
            }

            var programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");

            if(programW6432 != null)
            {
                assemblyPath = AppendPathToPsExe(programW6432);
            }

            if(File.Exists(assemblyPath))
            {
                return assemblyPath;
            }

            return null;
        }

        private string AppendPathToPsExe(string programFiles)
        {
            // Example: "C:\Program Files" gives C:\Program
            // Files\<CompanyName>\<InstalledProductDir>\<PrimaryAssembly>.
            return Path.Combine(Path.Combine(Path.Combine(programFiles, CompanyName), InstalledProductDir), PrimaryAssembly);
        }

        /// <summary>
        /// Version resolution order is primary assembly, then fallback version.
        /// </summary>
        protected Version GetInstalledVersion()
        {
            Version assemblyVersion = GetInstalledVersionFromPrimaryAssembly();
            
            if (assemblyVersion != null)
            {
                return assemblyVersion;
            }

            Version fallbackVersion = null;
            
            try
            {
                // "5.1" parses, but "5", null or "abc" throws, and the result is null. A null
                // result is taken to mean the product is not installed.
                fallbackVersion = new Version(FallbackVersion);
            }
            catch{}

            return fallbackVersion;
        }
    }
}
