/*
 * Decides whether a trace record of a given category and level passes for one viewer. Start reads
 * that viewer's registry key in the given hive once and builds a fresh general level and a fresh
 * per-category table. It then swaps both in and sets _started. Passes reads these fields without a
 * lock. Before Start runs, and after Stop, Passes returns false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CydaNia.Diagnostics
{
	/// <summary>
	/// Which trace records a viewer receives: a level threshold, and thresholds per category,
	/// kept in the registry (SOFTWARE\company\product\Diagnostics\viewer, values "Level" and one per category name)
	/// and read when started. A stopped viewer receives nothing.
	/// </summary>
	public class DiagnosticsPreferences
	{
		private const string LevelValueName = "Level";

		private readonly DiagnosticsViewer _viewer;
		private readonly RegistryHive _hive;
		private readonly ActivityLogLevel _defaultLevel;
		private ActivityLogLevel _level;
		private Dictionary<TraceCategory, ActivityLogLevel> _categoryLevels = new Dictionary<TraceCategory, ActivityLogLevel>();
		private volatile bool _started;

		public DiagnosticsPreferences(DiagnosticsViewer viewer, RegistryHive hive, ActivityLogLevel level)
		{
			_viewer = viewer;
			_hive = hive;
			_defaultLevel = level;
			_level = level;
		}

		private string KeyPath
		{
			get { return @"SOFTWARE\" + Branding.CompanyName + @"\" + Branding.ProductName + @"\Diagnostics\" + _viewer; }
		}

		public void Start()
		{
			ActivityLogLevel level = _defaultLevel;
			Dictionary<TraceCategory, ActivityLogLevel> categoryLevels = new Dictionary<TraceCategory, ActivityLogLevel>();

			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Default))
			using (RegistryKey key = baseKey.OpenSubKey(KeyPath))
			{
				if (key != null)
				{
					foreach (string name in key.GetValueNames())
					{
						ActivityLogLevel threshold;
						TraceCategory category;
						// A value whose data does not parse as a level (ignoring case) is skipped,
						// whatever its name. The name Level itself is matched case-sensitively.
						if (!Enum.TryParse(Convert.ToString(key.GetValue(name)), true, out threshold))
						{
							continue;
						}

						if (name == LevelValueName)
						{
							level = threshold;
						}
						else if (Enum.TryParse(name, true, out category))
						{
							categoryLevels[category] = threshold;
						}
					}
				}
			}

			// The fields are replaced only after the whole key has been read. A missing key leaves
			// the default level in place and no category entries.
			_level = level;
			_categoryLevels = categoryLevels;
			_started = true;
		}

		public void Stop()
		{
			_started = false;
		}

		public bool Passes(TraceCategory category, ActivityLogLevel level)
		{
			ActivityLogLevel threshold;
			if (!_categoryLevels.TryGetValue(category, out threshold))
			{
				threshold = _level;
			}

			// A category's own entry overrides the general level. NoLogging in either place blocks
			// everything; otherwise levels are compared by their enum values.
			return _started && threshold != ActivityLogLevel.NoLogging && level >= threshold;
		}
	}
}
