/*
 * Provides salted PBKDF2 password hashes and their check, a plain SHA-256 hex digest, and an
 * HMAC-SHA256 signature keyed by a secret loaded at run time. HashPassword and VerifyPassword
 * share one layout: 16 salt bytes followed by a 32-byte key derived with 10000 SHA-256 iterations,
 * stored as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using BelvoTo.Secrets;

namespace TorvoLia.UnityUtil
{
    public static class HashGenerator
    {
        private const int SaltSize = 16, KeySize = 32, Iterations = 10000;
        /// <summary>
        /// The HMAC key is not in the code: it is a secret the build supplies as a SecretHolder
        /// under Resources.
        /// </summary>
        private static readonly Secret HmacKey = new Secret("Secrets/HmacKey");
        public static string HashPassword(string password)
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                var salt = new byte[SaltSize];
                rng.GetBytes(salt);
                using (var rfc = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                {
                    // The 48 stored bytes become a 64-character Base64 string; a fresh salt per
                    // call means the same password hashes differently each time.
                    var hash = rfc.GetBytes(KeySize);
                    var hashBytes = new byte[SaltSize + KeySize];
                    Array.Copy(salt, 0, hashBytes, 0, SaltSize);
                    Array.Copy(hash, 0, hashBytes, SaltSize, KeySize);
                    return Convert.ToBase64String(hashBytes);
                }
            }
        }
        public static bool VerifyPassword(string password, string hashedPassword)
        {
            if (string.IsNullOrEmpty(hashedPassword))
            {
                return false;
            }
            // Text that is not valid Base64 makes FromBase64String throw a FormatException rather
            // than returning false.
            var hashBytes = Convert.FromBase64String(hashedPassword);
            var salt = new byte[SaltSize];
            Array.Copy(hashBytes, 0, salt, 0, SaltSize);
            using (var rfc = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
            {
                byte[] hash = rfc.GetBytes(KeySize);
                for (int i = 0; i < KeySize; i++)
                {
                    // The length test means a stored value that holds the salt but fewer than 32
                    // key bytes is reported as a mismatch instead of raising an index exception.
                    if (i + SaltSize >= hashBytes.Length || hashBytes[i + SaltSize] != hash[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public static string GetHashString(string inputString)
        {
            // Null or empty input gives an empty string; anything else gives 64 upper-case hex
            // characters, two per byte of the 32-byte digest.
            if (string.IsNullOrEmpty(inputString))
            {
                return string.Empty;
            }
            
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Signs the text with the HMAC key; upper-case hex like GetHashString, so it can stand in
        /// a URL query as it is.
        /// </summary>
        public static string ComputeHmacSha256(string data)
        {
            // The key is the UTF-8 bytes of the secret's value; ToHexString yields 64 upper-case
            // hex characters for the 32-byte MAC.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(HmacKey.Value)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        private static byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = SHA256.Create())
            {
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
            }
        }
    }
}
