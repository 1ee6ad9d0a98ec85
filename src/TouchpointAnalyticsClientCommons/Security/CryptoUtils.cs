/*
 * Encrypts and decrypts strings with AES under one 256-bit key, and hashes salted data with
 * SHA-512. The key is derived once from a fixed passphrase and a SHA-512 hash of the assembly's
 * public key, then cached in a static field shared by all threads. Both string methods call
 * InitEnigmaAlgorithm first, so callers need no set-up step.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Symmetric encryption of the files the service keeps on disk: each record is one base64 line
    /// (random IV followed by the AES cipher text).
    /// </summary>
    public static class CryptoUtils
    {
        private static readonly object _sync = new object();
        private static byte[] _key;

        public static void InitEnigmaAlgorithm()
        {
            lock (_sync)
            {
                // The key is derived only on the first call and later calls return here; the lock
                // keeps two threads from deriving it at once.
                if (_key != null) return;
                var salt = typeof(CryptoUtils).Assembly.GetName().GetPublicKey() ?? new byte[0];
                using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes("IXVEVO Touchpoint Analytics Client"), Sha512(salt), 1000))
                {
                    _key = derive.GetBytes(32);
                }
            }
        }

        public static string EncryptString(string plainText)
        {
            InitEnigmaAlgorithm();
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                // A fresh random IV per call makes the same text encrypt differently each time; it
                // is stored in front of the cipher text so DecryptString can recover it.
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // With the default PKCS7 padding, 5 bytes of text give 16 cipher bytes, so 16
                    // IV bytes plus 16 make 32 bytes, or 44 base64 characters.
                    var result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        public static string DecryptString(string cipherText)
        {
            InitEnigmaAlgorithm();
            var data = Convert.FromBase64String(cipherText.Trim());
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                // BlockSize is 128 bits, so the first 16 decoded bytes are the IV; input that
                // decodes to fewer bytes makes BlockCopy throw.
                var iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        public static string HashWithSha512AndSalt(byte[] data, byte[] salt)
        {
            var salted = new byte[data.Length + salt.Length];
            Buffer.BlockCopy(data, 0, salted, 0, data.Length);
            Buffer.BlockCopy(salt, 0, salted, data.Length, salt.Length);
            return Convert.ToBase64String(Sha512(salted));
        }

        private static byte[] Sha512(byte[] data)
        {
            using (var sha = SHA512.Create())
            {
                return sha.ComputeHash(data);
            }
        }
    }
}
