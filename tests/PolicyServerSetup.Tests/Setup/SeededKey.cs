using System;
using Microsoft.Win32;

namespace PolicyServerSetup.Tests.Setup
{
	/// <summary>An HKLM key the test seeds with values; deleted, with its subkeys, when disposed.</summary>
	internal sealed class SeededKey : IDisposable
	{
		private readonly string _path;

		/// <param name="namesAndValues">Pairs of value name and value.</param>
		public SeededKey(string path, params object[] namesAndValues)
		{
			_path = path;
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
			{
				for (int i = 0; i < namesAndValues.Length; i += 2)
				{
					key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
				}
			}
		}

		public void Dispose()
		{
			Registry.LocalMachine.DeleteSubKeyTree(_path, false);
		}
	}
}
