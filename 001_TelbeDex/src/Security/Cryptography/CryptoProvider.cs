/*
 * Decrypts data whose first block holds the IV, through the single shared instance Aes. Each call
 * makes its own AES object, which uses the platform's default CBC mode and PKCS7 padding.
 */
using System;
using System.Security.Cryptography;

namespace CydaNia.Security.Cryptography
{
    /// <summary>
    /// Symmetric decryption: AES-CBC with PKCS7 padding, the 16-byte IV in front of the cipher text.
    /// </summary>
    public sealed class CryptoProvider
    {
        public static readonly CryptoProvider Aes = new CryptoProvider();

        private CryptoProvider()
        {
        }

        public byte[] Decrypt(byte[] data, byte[] key)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // With 48 bytes of data, bytes 0 to 15 are the IV and the other 32 bytes are
                    // decrypted.
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }
    }
}
