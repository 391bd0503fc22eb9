/*
 * Picks the single database upgrade step that applies to a given schema version.
 * GetNextDatabaseUpgrader tests fromVersion against a chain of ascending thresholds and returns an
 * upgrader for the first threshold it is below. It hands that upgrader the shared primary and log
 * databases and the progress queue, and, for later steps, one AuditLog built in the constructor.
 * Each step's Upgrade returns the version it reaches, which can be passed back in to get the
 * following step, and once no threshold lies above the version a NullDatabaseUpgrader is returned.
 * The public version constants are the targets that step classes such as
 * DatabaseUpgradeTo_6_0_0_1100 read as their LatestVersion.
 */
using Microsoft.Win32;
using CydaNia.Configuration.InstallProcesses;
using CydaNia.Data.Audit;
using CydaNia.Diagnostics;
using CydaNia.PS.Database.Upgrade._3_1_2;
using CydaNia.PS.Database.Upgrade._3_1_3;
using System;
using System.Data.Common;

namespace CydaNia.PS.Database.Upgrade
{
	public class DatabaseUpgradeFactory
	{
		/// <summary>
		/// The two databases and the progress queue are held only to be passed unchanged into
		/// whichever upgrader GetNextDatabaseUpgrader builds.
		/// </summary>
		readonly MonitoredProcessStatusQueue processStatusQueue;
		readonly IDatabaseClass primaryDatabaseClass;
		readonly IDatabaseClass logDatabaseClass;

		/// <summary>
		/// Created once per factory over both databases, so every step from 3.1.2 onward shares the
		/// same AuditLog instance; the first three branches build their upgraders without it.
		/// </summary>
		private readonly AuditLog _auditLog;

		static readonly Version VERSION_3_0_11_50 = new Version(3, 0, 11, 50);
		static readonly Version VERSION_3_0_12 = new Version(3, 0, 12);

		/// <summary>
		/// Public so step classes can use them as LatestVersion and as their own guards, e.g.
		/// DatabaseUpgradeTo_6_0_0_1078 compares fromVersion with VERSION_6_0_0_1078; VERSION_3_1_1
		/// also lacks a revision and sorts below every 3.1.1.x build listed.
		/// </summary>
		public static readonly Version VERSION_3_1_1 = new Version(3, 1, 1);
		public static readonly Version VERSION_3_1_1_9634 = new Version(3, 1, 1, 9634);
		public static readonly Version VERSION_3_1_1_9720 = new Version(3, 1, 1, 9720);
		public static readonly Version VERSION_3_1_1_9726 = new Version(3, 1, 1, 9726);
		public static readonly Version VERSION_3_1_1_9764 = new Version(3, 1, 1, 9764);
		public static readonly Version VERSION_3_1_1_9803 = new Version(3, 1, 1, 9803);
		public static readonly Version VERSION_3_1_1_9894 = new Version(3, 1, 1, 9894);
		public static readonly Version VERSION_3_1_1_10025 = new Version(3, 1, 1, 10025);

		public static readonly Version VERSION_3_1_2_9833 = new Version(3, 1, 2, 9833);
		public static readonly Version VERSION_3_1_2_10157 = new Version(3, 1, 2, 10157);
		public static readonly Version VERSION_3_1_2_10212 = new Version(3, 1, 2, 10212);
		public static readonly Version VERSION_3_1_2_10364 = new Version(3, 1, 2, 10364);
		public static readonly Version VERSION_3_1_2_10365 = new Version(3, 1, 2, 10365);
		public static readonly Version VERSION_3_1_2_10647 = new Version(3, 1, 2, 10647);
		public static readonly Version VERSION_3_1_2_10816 = new Version(3, 1, 2, 10816);

		public static readonly Version VERSION_3_1_3_10470 = new Version(3, 1, 3, 10470);
		public static readonly Version VERSION_3_1_3_12820 = new Version(3, 1, 3, 12820);
		public static readonly Version VERSION_3_1_3_12906 = new Version(3, 1, 3, 12906);

		public static readonly Version VERSION_5_0_0_1098 = new Version(5, 0, 0, 1098);
		public static readonly Version VERSION_5_0_0_1186 = new Version(5, 0, 0, 1186);
		public static readonly Version VERSION_5_0_0_1271 = new Version(5, 0, 0, 1271);
		public static readonly Version VERSION_5_0_0_1286 = new Version(5, 0, 0, 1286);
		public static readonly Version VERSION_5_0_0_3015 = new Version(5, 0, 0, 3015);
		public static readonly Version VERSION_5_0_0_5000 = new Version(5, 0, 0, 5000);
		public static readonly Version VERSION_5_0_0_6001 = new Version(5, 0, 0, 6001);

		public static readonly Version VERSION_6_0_0_1000 = new Version(6, 0, 0, 1000);
		public static readonly Version VERSION_6_0_0_1078 = new Version(6, 0, 0, 1078);
		public static readonly Version VERSION_6_0_0_1100 = new Version(6, 0, 0, 1100);
		public static readonly Version VERSION_6_0_0_1160 = new Version(6, 0, 0, 1160);
		public static readonly Version VERSION_6_0_0_2000 = new Version(6, 0, 0, 2000);
		public static readonly Version VERSION_6_0_0_3000 = new Version(6, 0, 0, 3000);

		/// <summary>
		/// Same instance as VERSION_6_0_0_3000, the target of the last branch in
		/// GetNextDatabaseUpgrader, so a database already at this version receives the
		/// NullDatabaseUpgrader.
		/// </summary>
		public static readonly Version CURRENT_VERSION = VERSION_6_0_0_3000;

		public DatabaseUpgradeFactory(IDatabaseClass primaryDatabaseClass, IDatabaseClass logDatabaseClass, MonitoredProcessStatusQueue processStatusQueue)
		{
			this.primaryDatabaseClass = primaryDatabaseClass;
			this.logDatabaseClass = logDatabaseClass;
			this.processStatusQueue = processStatusQueue;
			this._auditLog = new AuditLog(primaryDatabaseClass, logDatabaseClass);
		}

		/// <summary>
		/// Returns one step, not the whole path. Branches are tested top to bottom and the first
		/// threshold above fromVersion wins, so they must stay in ascending order and a new step
		/// belongs just before the final return. Example: 6.0.0.1078 is not below
		/// DatabaseUpgradeTo_6_0_0_1078.LatestVersion but is below 6.0.0.1100, so a
		/// DatabaseUpgradeTo_6_0_0_1100 comes back; its Upgrade returns 6.0.0.1100, which then
		/// selects the 6.0.0.1160 step.
		/// </summary>
		public IDatabaseUpgrader GetNextDatabaseUpgrader(Version fromVersion)
		{
			if (fromVersion < VERSION_3_0_11_50)
			{
				return new GenericScriptDatabaseUpgrader(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion);
			}
			else if (fromVersion < VERSION_3_0_12)
			{
				return new DatabaseUpgradeTo_3_0_12(primaryDatabaseClass, logDatabaseClass, processStatusQueue);
			}
			else if (fromVersion < DatabaseUpgradeTo_3_1_1.LatestVersion)
			{
				return new DatabaseUpgradeTo_3_1_1(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion);
			}
			else if (fromVersion < DatabaseUpgradeTo_3_1_2.LatestVersion)
			{
				return new DatabaseUpgradeTo_3_1_2(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_3_1_3.LatestVersion)
			{
				return new DatabaseUpgradeTo_3_1_3(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_3_1_3_12820.LatestVersion)
			{
				return new DatabaseUpgradeTo_3_1_3_12820(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_3_1_3_12906.LatestVersion)
			{
				return new DatabaseUpgradeTo_3_1_3_12906(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0_1186.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0_1186(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0_1271.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0_1271(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0_1286.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0_1286(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0_3015.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0_3015(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0_5000.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0_5000(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_5_0_0_6001.LatestVersion)
			{
				return new DatabaseUpgradeTo_5_0_0_6001(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_6_0_0_1000.LatestVersion)
			{
				return new DatabaseUpgradeTo_6_0_0_1000(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_6_0_0_1078.LatestVersion)
			{
				return new DatabaseUpgradeTo_6_0_0_1078(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_6_0_0_1100.LatestVersion)
			{
				return new DatabaseUpgradeTo_6_0_0_1100(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_6_0_0_1160.LatestVersion)
			{
				return new DatabaseUpgradeTo_6_0_0_1160(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_6_0_0_2000.LatestVersion)
			{
				return new DatabaseUpgradeTo_6_0_0_2000(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}
			else if (fromVersion < DatabaseUpgradeTo_6_0_0_3000.LatestVersion)
			{
				return new DatabaseUpgradeTo_6_0_0_3000(primaryDatabaseClass, logDatabaseClass, processStatusQueue, fromVersion, _auditLog);
			}

			// Reached when fromVersion is at or above 6.0.0.3000, including any newer version, so
			// the caller still gets an upgrader object rather than null.
			return new NullDatabaseUpgrader();
		}
	}
}
