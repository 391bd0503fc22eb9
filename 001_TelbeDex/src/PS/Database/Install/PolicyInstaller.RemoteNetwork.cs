/*
 * Registers the remote-network policy definitions for CydaNiaApplication.Firewall by making one
 * InsertPolicy call per PolicyIndex, passing the member's nameof text as the policy name. Each
 * call supplies a data type, an enforcer, a constraint argument, a default value and, for grouped
 * entries, the PolicyIndex of the Section entry they belong to. Enum, Boolean and Integer entries
 * build their constraint as XML with _serializationHelper.SerializeToXml from a list.
 * CollectionString entries pass a plain numeric string in that position instead. The calls run in
 * a fixed sequence in which each Section entry is inserted directly before the entries that name
 * it as parent.
 */
#pragma warning restore 1591
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using Policy = CydaNia.Data.ClientTypes.Policy;
using System.Windows.Forms;
using CydaNia.Data.AdminTypes;
using CydaNia.Data.ClientTypes;


namespace CydaNia.PS.Database.Install
{
    public partial class PolicyInstaller
    {
		/// <summary>
		/// Takes no input and returns nothing; every result is a side effect of InsertPolicy, so
		/// running it twice issues each insert a second time. The default argument is always a
		/// string. Enum defaults are the member cast to int and converted with ToString, and in
		/// every enum entry here that member is the first one in its choice list. Boolean defaults
		/// come from bool.ToString, giving "True" or "False". String defaults are empty, except for
		/// DNS and WINS.
		/// </summary>
		private void InsertRemoteNetworkPolicies()
		{
			// Top-level string entries such as CRL pass "1024" or "255" in the constraint position
			// and an empty default, and name no parent section.
			InsertPolicy(Policy.PolicyIndex.CRL, nameof(Policy.PolicyIndex.CRL), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", "");

			InsertPolicy(Policy.PolicyIndex.Description, nameof(Policy.PolicyIndex.Description), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "");

			// DNS keeps the "1024" constraint of the longer string entries but passes a serialized
			// empty List<string> in the default position instead of "", and sets
			// policyMultipleValue to true; WINS below is set up the same way.
			InsertPolicy(Policy.PolicyIndex.DNS, nameof(Policy.PolicyIndex.DNS), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", _serializationHelper.SerializeToXml(new List<string>())/*No valid values*/, policyMultipleValue: true);

			// Boolean entries list both true and false as their allowed values; DNSFlag defaults
			// to "False" while PFSFlag below defaults to "True".
			InsertPolicy(Policy.PolicyIndex.DNSFlag, nameof(Policy.PolicyIndex.DNSFlag), CydaNiaApplication.Firewall, Policy.PolicyDataType.Boolean, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<bool>() { true, false }), false.ToString());
			// GWAuth offers PSK and XAUTH; the stored default is PSK's integer value as text, so
			// it follows whatever number PolicyValueEnum assigns to PSK.
			InsertPolicy(Policy.PolicyIndex.GWAuth, nameof(Policy.PolicyIndex.GWAuth), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.PSK, Policy.PolicyValueEnum.XAUTH }), ((int)Policy.PolicyValueEnum.PSK).ToString());

			// GWIP and GWIPAlt are inserted as two separate policies with identical settings.
			InsertPolicy(Policy.PolicyIndex.GWIP, nameof(Policy.PolicyIndex.GWIP), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "");
			InsertPolicy(Policy.PolicyIndex.GWIPAlt, nameof(Policy.PolicyIndex.GWIPAlt), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "");
			// GWType offers four gateway kinds and defaults to IKE, the first of them.
			InsertPolicy(Policy.PolicyIndex.GWType, nameof(Policy.PolicyIndex.GWType), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.IKE, Policy.PolicyValueEnum.IPSEC, Policy.PolicyValueEnum.DialUp, Policy.PolicyValueEnum.MobileVPN }), ((int)Policy.PolicyValueEnum.IKE).ToString());

			//PFS
			InsertPolicy(Policy.PolicyIndex.PFSFlag, nameof(Policy.PolicyIndex.PFSFlag), CydaNiaApplication.Firewall, Policy.PolicyDataType.Boolean, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<bool>() { true, false }), true.ToString());

			// Retries and Timeout pass the two-element integer list 1 and 65535 and default to
			// "1", the list's first element.
			InsertPolicy(Policy.PolicyIndex.Retries, nameof(Policy.PolicyIndex.Retries), CydaNiaApplication.Firewall, Policy.PolicyDataType.Integer, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<int>() { 1, 65535 }), "1");
			InsertPolicy(Policy.PolicyIndex.Timeout, nameof(Policy.PolicyIndex.Timeout), CydaNiaApplication.Firewall, Policy.PolicyDataType.Integer, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<int>() { 1, 65535 }), "1");

			InsertPolicy(Policy.PolicyIndex.VirtualIP, nameof(Policy.PolicyIndex.VirtualIP), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", "");
			InsertPolicy(Policy.PolicyIndex.WINS, nameof(Policy.PolicyIndex.WINS), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", _serializationHelper.SerializeToXml(new List<string>())/*No valid values*/, policyMultipleValue: true);

			//Identity
			InsertPolicy(Policy.PolicyIndex.Identity, nameof(Policy.PolicyIndex.Identity), CydaNiaApplication.Firewall, Policy.PolicyDataType.Section, Policy.PolicyEnforcer.All, _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());
			// The Identity children pass Policy.PolicyIndex.Identity after the default, tying them
			// to the Section entry inserted just above; IdentityFile uses "1024" where
			// IdentityPassword uses "255".
			InsertPolicy(Policy.PolicyIndex.IdentityFile, nameof(Policy.PolicyIndex.IdentityFile), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", "", Policy.PolicyIndex.Identity);
			InsertPolicy(Policy.PolicyIndex.IdentityPassword, nameof(Policy.PolicyIndex.IdentityPassword), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "", Policy.PolicyIndex.Identity);
			// IdentityType offers PASSPHRASE and CERTIFICATE and defaults to PASSPHRASE.
			InsertPolicy(Policy.PolicyIndex.IdentityType, nameof(Policy.PolicyIndex.IdentityType), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.PASSPHRASE, Policy.PolicyValueEnum.CERTIFICATE }), ((int)Policy.PolicyValueEnum.PASSPHRASE).ToString(), Policy.PolicyIndex.Identity);

			//IKE
			InsertPolicy(Policy.PolicyIndex.IKE, nameof(Policy.PolicyIndex.IKE), CydaNiaApplication.Firewall, Policy.PolicyDataType.Section, Policy.PolicyEnforcer.All, _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());
			// IKE children start here, each naming Policy.PolicyIndex.IKE as parent; the members
			// of each list reach SerializeToXml in the order written.
			InsertPolicy(Policy.PolicyIndex.IKEAuthentication, nameof(Policy.PolicyIndex.IKEAuthentication), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.SHA_1, Policy.PolicyValueEnum.SHA_256, Policy.PolicyValueEnum.SHA_512 }), ((int)Policy.PolicyValueEnum.SHA_1).ToString(), Policy.PolicyIndex.IKE);
			InsertPolicy(Policy.PolicyIndex.IKEEncryption, nameof(Policy.PolicyIndex.IKEEncryption), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.BLOWFISH448, Policy.PolicyValueEnum.DES, Policy.PolicyValueEnum.TRIPLEDES, Policy.PolicyValueEnum.Cast, Policy.PolicyValueEnum.AES128, Policy.PolicyValueEnum.AES256 }), ((int)Policy.PolicyValueEnum.BLOWFISH448).ToString(), Policy.PolicyIndex.IKE);
			InsertPolicy(Policy.PolicyIndex.IKEGroup, nameof(Policy.PolicyIndex.IKEGroup), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.Group1, Policy.PolicyValueEnum.Group2, Policy.PolicyValueEnum.Group5 }), ((int)Policy.PolicyValueEnum.Group1).ToString(), Policy.PolicyIndex.IKE);
			// IKELT's list ends at 131070, twice the 65535 used by Retries and Timeout; IPSECLT
			// below uses the same pair 1 and 131070.
			InsertPolicy(Policy.PolicyIndex.IKELT, nameof(Policy.PolicyIndex.IKELT), CydaNiaApplication.Firewall, Policy.PolicyDataType.Integer, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<int>() { 1, 131070 }), "1", Policy.PolicyIndex.IKE);
			// IKEPRF offers the same three SHA members as IKEAuthentication, with AUTO added in
			// front as the default.
			InsertPolicy(Policy.PolicyIndex.IKEPRF, nameof(Policy.PolicyIndex.IKEPRF), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.AUTO, Policy.PolicyValueEnum.SHA_1, Policy.PolicyValueEnum.SHA_256, Policy.PolicyValueEnum.SHA_512 }), ((int)Policy.PolicyValueEnum.AUTO).ToString(), Policy.PolicyIndex.IKE);

			//IPSEC
			InsertPolicy(Policy.PolicyIndex.IPSEC, nameof(Policy.PolicyIndex.IPSEC), CydaNiaApplication.Firewall, Policy.PolicyDataType.Section, Policy.PolicyEnforcer.All, _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());
			// IPSEC children name Policy.PolicyIndex.IPSEC as parent; IPSECAuthentication and
			// IPSEncryption both default to BLOWFISH448, the first member of each list.
			InsertPolicy(Policy.PolicyIndex.IPSECAuthentication, nameof(Policy.PolicyIndex.IPSECAuthentication), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.BLOWFISH448, Policy.PolicyValueEnum.SHA_1, Policy.PolicyValueEnum.SHA_256, Policy.PolicyValueEnum.SHA_512 }), ((int)Policy.PolicyValueEnum.BLOWFISH448).ToString(), Policy.PolicyIndex.IPSEC);
			InsertPolicy(Policy.PolicyIndex.IPSEncryption, nameof(Policy.PolicyIndex.IPSEncryption), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.BLOWFISH448, Policy.PolicyValueEnum.DES, Policy.PolicyValueEnum.TRIPLEDES, Policy.PolicyValueEnum.Cast, Policy.PolicyValueEnum.AES128, Policy.PolicyValueEnum.AES256 }), ((int)Policy.PolicyValueEnum.BLOWFISH448).ToString(), Policy.PolicyIndex.IPSEC);
			// IPSECGroup is the IKEGroup list with NONE put in front, so its default is NONE
			// rather than Group1.
			InsertPolicy(Policy.PolicyIndex.IPSECGroup, nameof(Policy.PolicyIndex.IPSECGroup), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.NONE, Policy.PolicyValueEnum.Group1, Policy.PolicyValueEnum.Group2, Policy.PolicyValueEnum.Group5 }), ((int)Policy.PolicyValueEnum.NONE).ToString(), Policy.PolicyIndex.IPSEC);
			InsertPolicy(Policy.PolicyIndex.IPSECLT, nameof(Policy.PolicyIndex.IPSECLT), CydaNiaApplication.Firewall, Policy.PolicyDataType.Integer, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<int>() { 1, 131070 }), "1", Policy.PolicyIndex.IPSEC);

			//Subnet
			InsertPolicy(Policy.PolicyIndex.Subnet, nameof(Policy.PolicyIndex.Subnet), CydaNiaApplication.Firewall, Policy.PolicyDataType.Section, Policy.PolicyEnforcer.All, _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString(), policyMultipleValue: true);
			// Subnet is the only Section entry inserted with policyMultipleValue set to true;
			// SubnetAddress and SubnetMask do not pass that argument.
			InsertPolicy(Policy.PolicyIndex.SubnetAddress, nameof(Policy.PolicyIndex.SubnetAddress), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "", Policy.PolicyIndex.Subnet);
			InsertPolicy(Policy.PolicyIndex.SubnetMask, nameof(Policy.PolicyIndex.SubnetMask), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "", Policy.PolicyIndex.Subnet);

			//XAuth
			InsertPolicy(Policy.PolicyIndex.XAUTH, nameof(Policy.PolicyIndex.XAUTH), CydaNiaApplication.Firewall, Policy.PolicyDataType.Section, Policy.PolicyEnforcer.All, _serializationHelper.SerializeToXml(new List<bool>() { true }), true.ToString());
			// XAUTH children start with LocalAuth, the longest choice list in this method at nine
			// members, defaulting to PSK.
			InsertPolicy(Policy.PolicyIndex.LocalAuth, nameof(Policy.PolicyIndex.LocalAuth), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.PSK, Policy.PolicyValueEnum.CACertChain, Policy.PolicyValueEnum.XAUTH, Policy.PolicyValueEnum.SHA_1, Policy.PolicyValueEnum.PKIAuthPluto, Policy.PolicyValueEnum.HybridRSA, Policy.PolicyValueEnum.SWAN_RSA_SIG, Policy.PolicyValueEnum.PSKxauth, Policy.PolicyValueEnum.RSAxauth }), ((int)Policy.PolicyValueEnum.PSK).ToString(), Policy.PolicyIndex.XAUTH);
			// LocalID and LocalPSK use "1024" while LocalXANm and LocalXAPw use "255", all four
			// with empty defaults.
			InsertPolicy(Policy.PolicyIndex.LocalID, nameof(Policy.PolicyIndex.LocalID), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", "", Policy.PolicyIndex.XAUTH);
			InsertPolicy(Policy.PolicyIndex.LocalPSK, nameof(Policy.PolicyIndex.LocalPSK), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "1024", "", Policy.PolicyIndex.XAUTH);
			InsertPolicy(Policy.PolicyIndex.LocalXANm, nameof(Policy.PolicyIndex.LocalXANm), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "", Policy.PolicyIndex.XAUTH);
			InsertPolicy(Policy.PolicyIndex.LocalXAPw, nameof(Policy.PolicyIndex.LocalXAPw), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionString, Policy.PolicyEnforcer.User, "255", "", Policy.PolicyIndex.XAUTH);
			// LocalXType is the last insert, offering Generic, RADIUS_CHAP and OTP and defaulting
			// to Generic; an entry added after it needs Policy.PolicyIndex.XAUTH as its parent
			// argument to sit under XAUTH like the entries above.
			InsertPolicy(Policy.PolicyIndex.LocalXType, nameof(Policy.PolicyIndex.LocalXType), CydaNiaApplication.Firewall, Policy.PolicyDataType.CollectionEnum, Policy.PolicyEnforcer.User, _serializationHelper.SerializeToXml(new List<Policy.PolicyValueEnum>() { Policy.PolicyValueEnum.Generic, Policy.PolicyValueEnum.RADIUS_CHAP, Policy.PolicyValueEnum.OTP }), ((int)Policy.PolicyValueEnum.Generic).ToString(), Policy.PolicyIndex.XAUTH);

		}
    }
}
