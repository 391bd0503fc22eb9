/*
 * Lets tests place registry values under HKEY_LOCAL_MACHINE for a using block. The constructor
 * finds the deepest key on the path that already exists, then creates the path and writes the
 * values. Dispose deletes those values, then deletes keys upward until it reaches that ancestor or
 * a key that still holds subkeys or values.
 */
using System;
using Microsoft.Win32;

namespace PolicyServerSetup.Tests
{
	/// <summary>
	/// A key under HKLM with the values given; disposing removes the values, and the key and its parents that it created.
	/// </summary>
	internal sealed class SeededKey : IDisposable
	{
		private readonly string _path;
		private readonly string _existing;
		private readonly string[] _names;

		public SeededKey(string path, params object[] namesAndValues)
		{
			_path = path;
			_existing = path;
			// Example: for A\B\C where only A exists, this tries A\B\C, then A\B, and stops at A;
			// with no existing ancestor it ends at null.
			while (_existing != null && !Exists(_existing))
			{
				_existing = _existing.Contains("\\") ? _existing.Substring(0, _existing.LastIndexOf('\\')) : null;
			}
			_names = new string[namesAndValues.Length / 2];
			using (var key = Registry.LocalMachine.CreateSubKey(path))
			{
				for (int i = 0; i < _names.Length; i++)
				{
					_names[i] = (string)namesAndValues[2 * i];
					key.SetValue(_names[i], namesAndValues[2 * i + 1]);
				}
			}
		}

		private static bool Exists(string path)
		{
			using (var key = Registry.LocalMachine.OpenSubKey(path))
			{
				return key != null;
			}
		}

		public void Dispose()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(_path, true))
			{
				foreach (var name in _names)
				{
					key.DeleteValue(name, false);
				}
			}
			for (var path = _path; path != _existing; path = path.Substring(0, path.LastIndexOf('\\')))
			{
				using (var key = Registry.LocalMachine.OpenSubKey(path))
				{
					if (key.SubKeyCount > 0 || key.ValueCount > 0)
					{
						return;
					}
				}
				Registry.LocalMachine.DeleteSubKey(path);
			}
		}
	}
}
