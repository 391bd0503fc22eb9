/*
 * Holds string constants for product identity, legal text and attribute names used to tell
 * application versions apart.
 */
using System;



 /// <summary>
 /// Has only const members, so it keeps no state; const values are copied into calling assemblies
 /// when they compile, so any change needs those assemblies rebuilt.
 /// </summary>
 static class Branding
 {
	/// <summary>
	/// CompanyShortName is CompanyName with the spaces removed; each value is written out in full,
	/// so a rename must update all related constants.
	/// </summary>
	public const string
		CompanyName = "Northwind Labs",
		CompanyShortName = "NorthwindLabs",
		Trademark = "All Rights Reserved",
		ProductName = "PolicyServer",
		FileDescription = "Northwind Labs Endpoint Encryption Security Components",
		LegacyCompanyName="Fabrikam Systems",
		CompanyNameInc = "Northwind Labs Incorporated.",
		Copyright = "Copyright © 2021. Northwind Labs Incorporated.";

	// Used to upgrade attributes for FD and LS
	public const string
		OldAttributeNameFDEVersion = "DataArmor Version",
		OldAttributeNameFaVersion = "FileArmor Version";

	// Application types
	public const string
		AttributeNameFDEVersion = "Full Disk Encryption Version",
		AttributeNameFaVersion = "File Encryption Version",
		OldFDECydaNiaApplicationName = "DataArmor",
		OldFaCydaNiaApplicationName = "FileArmor";

	// TMEE Proxy Installation Tool Name
	public const string TMEEProxyInstallerProductName = "Proxy Installation Tool";
}
