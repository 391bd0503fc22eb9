/*
 * Lets the diagnostics tests change one viewer's preferences for the length of a using block. The
 * constructor writes the values and then calls Start on that viewer's DiagnosticsPreferences.
 * Dispose deletes the key tree and calls Start again, so the preferences are read back without the
 * seeded values.
 */
using System;
using CydaNia.Diagnostics;
using Microsoft.Win32;

namespace PolicyServerSetup.Tests.Diagnostics
{
	/// <summary>
	/// Seeds a viewer's diagnostics preferences in the registry, restarts them, and removes them again when disposed
	/// </summary>
	internal sealed class ViewerSettings : IDisposable
	{
		private readonly RegistryHive _hive;
		private readonly string _keyPath;
		private readonly DiagnosticsPreferences _preferences;

		public ViewerSettings(DiagnosticsViewer viewer, RegistryHive hive, params string[] nameValuePairs)
		{
			_hive = hive;
			_keyPath = @"SOFTWARE\Northwind Labs\PolicyServer\Diagnostics\" + viewer;
			_preferences = Logging.Prefs[viewer];
			using (RegistryKey key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(_keyPath))
			{
				// Expects an even count: names at even indexes, each followed by its value.
				for (int i = 0; i < nameValuePairs.Length; i += 2)
				{
					key.SetValue(nameValuePairs[i], nameValuePairs[i + 1]);
				}
			}
			_preferences.Start();
		}

		public void Dispose()
		{
			RegistryKey.OpenBaseKey(_hive, RegistryView.Default).DeleteSubKeyTree(_keyPath, false);
			_preferences.Start();
		}
	}
}
