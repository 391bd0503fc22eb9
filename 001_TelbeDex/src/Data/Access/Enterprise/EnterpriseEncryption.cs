using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CydaNia.Data.Access.Enterprise
{
    /// <summary>
    /// Encrypts secrets an enterprise keeps in the database (former passwords, AD sync passcodes) with AES-256-CBC
    /// under a key derived from the enterprise's device ID. The result is a random 16-byte IV followed by the
    /// PKCS7-padded ciphertext.
    /// </summary>
    public class EnterpriseEncryption
    {
        // Keeps this key apart from the policy HMAC key, which is the plain SHA-256 of the same device ID
        private const string KeyPurpose = "EnterpriseEncryption:";

        private readonly EnterpriseDataAccess _enterpriseDataAccess;
        private readonly int _enterpriseIndex;

        public EnterpriseEncryption(EnterpriseDataAccess enterpriseDataAccess, int enterpriseIndex)
        {
            _enterpriseDataAccess = enterpriseDataAccess;
            _enterpriseIndex = enterpriseIndex;
        }

        /// <summary>
        /// A null data array throws NullReferenceException at data.Length.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                // The key is the SHA-256 of the UTF-16LE text of the prefix plus the device ID: 32
                // bytes, hence AES-256. It is re-read on every call, so changing the device ID
                // changes the key.
                aes.Key = sha.ComputeHash(Encoding.Unicode.GetBytes(KeyPurpose + _enterpriseDataAccess.GetEnterpriseDeviceId(_enterpriseIndex)));
                // A fresh IV per call makes equal plaintexts encrypt differently.
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var output = new MemoryStream())
                {
                    // The IV goes first and in clear; decryption has to take the first 16 bytes as
                    // the IV.
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var encryptor = aes.CreateEncryptor())
                    using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data, 0, data.Length);
                        // Writes the final padded block. For example, 20 data bytes give 16 + 32 =
                        // 48 output bytes.
                        cryptoStream.FlushFinalBlock();
                        return output.ToArray();
                    }
                }
            }
        }
    }
}
