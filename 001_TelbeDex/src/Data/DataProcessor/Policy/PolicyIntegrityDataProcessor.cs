/*
 * Computes HMAC-SHA256 tags for policy values. The key for an enterprise is the SHA-256 of its
 * DeviceID text, read from the database once and then cached. The message is the value's bytes
 * followed by an ASCII owner string that names the policy, enterprise and group.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

namespace CydaNia.Data.DataProcessor.Policy
{
    /// <summary>
    /// The HMACs that protect policy values and policy files against tampering: HMAC-SHA256 keyed by the
    /// enterprise's device ID, over the value and the policy, enterprise and group it belongs to.
    /// </summary>
    public class PolicyIntegrityDataProcessor
    {
        private readonly IDatabaseClass _primaryDatabase;
        /// <summary>
        /// Keys by enterprise index, kept for the life of this object, so each enterprise's
        /// DeviceID is read once per instance unless the read fails.
        /// </summary>
        private readonly Dictionary<int, byte[]> _keys = new Dictionary<int, byte[]>();

        public PolicyIntegrityDataProcessor(IDatabaseClass primaryDatabase)
        {
            _primaryDatabase = primaryDatabase;
        }

        public byte[] GetPolicyValueHmac(string value, int policyIndex, int enterpriseIndex, int? groupIndex = null)
        {
            // A null string is hashed as empty text, encoded as UTF-16LE; changing this encoding
            // would change every tag already stored.
            return GetPolicyValueHmac(Encoding.Unicode.GetBytes(value ?? string.Empty), policyIndex, enterpriseIndex, groupIndex);
        }

        public byte[] GetPolicyValueHmac(byte[] value, int policyIndex, int enterpriseIndex, int? groupIndex = null)
        {
            using (var hmac = new HMACSHA256(Key(enterpriseIndex)))
            {
                hmac.TransformBlock(value, 0, value.Length, null, 0);
                // For policy 5, enterprise 2 and no group the owner string is "5:2:-"; with group
                // 7 it is "5:2:7".
                byte[] owner = Encoding.ASCII.GetBytes(policyIndex + ":" + enterpriseIndex + ":" + (groupIndex.HasValue ? groupIndex.ToString() : "-"));
                hmac.TransformFinalBlock(owner, 0, owner.Length);
                return hmac.Hash;
            }
        }

        private byte[] Key(int enterpriseIndex)
        {
            byte[] key;
            if (!_keys.TryGetValue(enterpriseIndex, out key))
            {
                object deviceId = _primaryDatabase.SelectValue("SELECT DeviceID FROM Enterprise WHERE EnterpriseIndex = @EnterpriseIndex",
                    new List<DbParameter> { _primaryDatabase.GetDbParameter("@EnterpriseIndex", MAParameterDataType.Int, enterpriseIndex) });
                // Nothing is cached when this throws, so a later call reads the DeviceID again.
                if (deviceId == null || deviceId is DBNull)
                {
                    throw new InvalidOperationException("Enterprise " + enterpriseIndex + " has no device ID to key its policy HMACs.");
                }
                using (var sha = SHA256.Create())
                {
                    key = sha.ComputeHash(Encoding.Unicode.GetBytes(deviceId.ToString()));
                }
                _keys[enterpriseIndex] = key;
            }
            return key;
        }
    }
}
