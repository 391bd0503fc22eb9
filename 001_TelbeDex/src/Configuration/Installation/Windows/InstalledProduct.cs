/*
 * Finds installed products whose publisher matches a given name or the branded company name, by
 * scanning the Windows uninstall registry entries. InstalledProductList fills itself in its
 * constructor and on Refresh, reading the default registry view, then the 32-bit view, then the
 * 64-bit view. It wraps each matching braced subkey in an InstalledProduct keyed by display name.
 * InstalledProduct reads its details from that open subkey on every property access, so the key
 * must stay open while the product is in use.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Win32;
using CydaNia.Data.ClientTypes;
using CydaNia.Diagnostics;

namespace CydaNia.Configuration.Installation.Windows
{
	public class InstalledProduct
	{
		public InstalledProduct(RegistryKey uninstallRegKey)
		{
			regKey = uninstallRegKey;
		}

		public string DisplayName
		{
			// A missing value gives an empty string rather than null.
			get { return (string) regKey.GetValue("DisplayName", String.Empty); }
		}

		public string Publisher
		{
			get { return (string)regKey.GetValue("Publisher", String.Empty); }
		}

		public string Version
		{
			get { return (string)regKey.GetValue("DisplayVersion", String.Empty); }
		}

		public string UninstallString
		{
			get { return (string)regKey.GetValue("UninstallString", String.Empty); }
		}

		/// <summary>
		/// Returns everything from the first space onward, including the space. For example,
		/// "MsiExec.exe /I{X}" gives " /I{X}", and a string with no space gives an empty string.
		/// </summary>
		public string InstallArgs
		{
			get
			{
				int pos = this.UninstallString.IndexOf(' ');

				if (pos >= 0)
				{
					return this.UninstallString.Substring(pos);
				}
				else
				{
					return String.Empty;
				}
			}
		}
		
		/// <summary>
		/// Replaces every case-sensitive "/I" with "/X", so " /I{X}" becomes " /X{X}".
		/// </summary>
		public string UninstallArgs
		{
			get { return this.InstallArgs.Replace("/I", "/X"); }
		}

        /// <summary>
        /// Stays open for as long as the product exists. The list disposes only the keys it does
        /// not keep.
        /// </summary>
        public RegistryKey regKey;
	}

    /// <summary>
    /// Keyed by DisplayName, so two products with the same display name cannot both be stored.
    /// </summary>
    public class InstalledProductList : Dictionary<string, InstalledProduct>
    {
        public InstalledProductList(string publisherName)
        {
            this._publisherName = publisherName;
            Refresh();
        }

        /// <summary>
        /// Clears the current entries before populating, so removed products disappear.
        /// </summary>
        public void Refresh()
        {
            Clear();
            Populate();
        }

        #region implementation helpers

        /// <summary>
        /// The default view is read first, and any exception from it propagates. The 32-bit and
        /// 64-bit reads follow with their exceptions ignored. Because Add skips display names that
        /// are already present, the earliest view that lists a product decides which key is kept.
        /// </summary>
        private void Populate()
        {
            // First, pick up 64-bit or 32-bit applications, based on which platform we are running in
            PopulateProductsFromKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", AccessRegMode.Auto);

            // Check also the complement path, in case we are running on a 64-bit platform...
            // This try / catch block causes all exceptions to be swallowed.
            try
            {
                PopulateProductsFromKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", AccessRegMode.OnlyX86);
            }
            catch (Exception)
            {
            }

            try
            {
                PopulateProductsFromKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", AccessRegMode.OnlyX64);
            }
            catch (Exception)
            {
            }

            foreach (KeyValuePair<string, InstalledProduct> installedProduct in this)
            {
                Logging.Debug(installedProduct.Value.DisplayName + " - " + installedProduct.Value.regKey?.ToString());
            }
        }

        enum AccessRegMode
        {
            OnlyX86,            // Open only the 32-bit registry, even on a 64-bit platform
            OnlyX64,            // Open only for 64-bit apps...
            Auto                // Automatically determine 32/64 bit based on platform
        }

        /// <summary>
        /// Only subkeys named in braces are considered. A product is kept when its Publisher starts
        /// with the given publisher name or the branded company name. The subkey of a non-matching
        /// publisher is disposed.
        /// </summary>
        private void PopulateProductsFromKey(string keyPath, AccessRegMode mode)
        {
            RegistryKey rootKey = null;
            switch (mode)
            {
                case AccessRegMode.OnlyX86:
                    rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    break;
                    
                case AccessRegMode.OnlyX64:
                    rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    break;
                    
                case AccessRegMode.Auto:
                    rootKey = Registry.LocalMachine;
                    break;
            }

            // Only reachable if mode is not one of the three enum values.
            if (rootKey == null)
            {
                return;
            }

            using RegistryKey parentKey = rootKey.OpenSubKey(keyPath);

            // Enumerate all registry subkeys (e.g. recognized installers)
            string[] subkeysNames = GetUninstallSubKeyNames(parentKey);

            foreach (string regSubKeyName in subkeysNames)
            {
                if (regSubKeyName.StartsWith("{") && regSubKeyName.EndsWith("}"))
                {
                    RegistryKey tmpRegKey = parentKey?.OpenSubKey(regSubKeyName);

                    if (tmpRegKey != null)
                    {
                        InstalledProduct product = new InstalledProduct(tmpRegKey);

                        // Check the product publisher, to ensure that it's ours
                        if (product.Publisher != null && (product.Publisher.StartsWith(_publisherName) || product.Publisher.StartsWith(BrandedResources.CompanyName)))
                        {
                            if (!ContainsValue(product) && !ContainsKey(product.DisplayName))
                            {
                                Add(product.DisplayName, product);
                            }
                            // Skips the Dispose below, so both added and skipped duplicate
                            // products keep their keys open.
                            continue;
                        }
                        tmpRegKey.Dispose();
                    }
                }
            }
        }
        #endregion

        #region helpers

        /// <summary>
        /// Returns an empty array when the uninstall key could not be opened, so the caller's loop
        /// simply does nothing.
        /// </summary>
        private string[] GetUninstallSubKeyNames(RegistryKey uninstallRegKey)
        {
            string[] subkeysNames = new string[0];

            if (uninstallRegKey != null)
            {
                subkeysNames = uninstallRegKey.GetSubKeyNames();
            }

            return subkeysNames;
        }

        readonly string _publisherName;
        #endregion
    }

}
