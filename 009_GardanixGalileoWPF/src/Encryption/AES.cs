/*
 * Symmetric byte-array encryption where both directions derive the cipher key the same way, so one
 * key of any length decrypts what it encrypted. Aes.Create defaults to CBC with PKCS7 padding, so
 * output is 16 IV bytes plus the data padded to the next 16-byte block: 20 input bytes give 16 +
 * 32 = 48 bytes.
 */
using System.Linq;
using System.Security.Cryptography;

namespace Gardanix.Galileo.Library.Encryption
{
    /// <summary>
    /// AES-256 over a key of any length (hashed to 32 bytes); the random IV leads the cipher text.
    /// </summary>
    public class AES
    {
        public byte[] Encrypt(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(key);
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    return aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
                }
            }
        }

        public byte[] Decrypt(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(key);
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    // Skips the IV prefix read above; input shorter than 16 bytes gives a negative
                    // count, and TransformFinalBlock throws.
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }
    }
}
