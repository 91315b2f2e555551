/*
 * Encrypts and decrypts strings with Triple DES, using the MD5 hash of the UTF-8 key string as the
 * cipher key, and carries ciphertext as Base64 text. Decrypt reverses Encrypt only when it gets
 * the same key string, because both methods derive the key the same way on each call and share no
 * state between calls.
 */
using System;
using System.Text;

using System.Security.Cryptography;

namespace TestCustomInstallerAction
{
    public static class CryptoService
    {
        public static readonly string SaltGuid = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Encrypt a string
        /// </summary>
        /// <param name="toEncrypt"></param>
        /// <returns></returns>
        public static string Encrypt(string toEncrypt, string key)
        {
            var toEncryptBytes = Encoding.UTF8.GetBytes(toEncrypt);

            // MD5 always yields 16 bytes, a length TripleDES accepts as a key, so a key string of
            // any length works.
            byte[] keyHash = null;
            using (var md5 = new MD5CryptoServiceProvider())
            { keyHash = md5.ComputeHash(Encoding.UTF8.GetBytes(key)); md5.Clear(); }

            using (var tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = keyHash;
                // ECB uses no IV, so the key alone is enough to decrypt, and equal plaintexts
                // under one key give equal ciphertexts.
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                var cTransform = tdes.CreateEncryptor();
                // PKCS7 pads up to whole 8-byte blocks: 5 input bytes become 8, and an empty
                // string still gives 8 bytes of padding (12 Base64 characters).
                var encryptedBytes = cTransform.TransformFinalBlock(toEncryptBytes, 0, toEncryptBytes.Length);
                tdes.Clear();

                return Convert.ToBase64String(encryptedBytes, 0, encryptedBytes.Length);
            }
        }

        public static string Decrypt(string cipherString, string key)
        {
            // Text that is not valid Base64 throws a FormatException here.
            var encryptedBytes = Convert.FromBase64String(cipherString);
            byte[] keyHash = null;

            using (var md5 = new MD5CryptoServiceProvider())
            { keyHash = md5.ComputeHash(Encoding.UTF8.GetBytes(key)); md5.Clear(); }

            byte[] decryptedBytes = null;

            using (var tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = keyHash;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                var cTransform = tdes.CreateDecryptor();
                // With a different key, the padding check fails and this can throw a
                // CryptographicException.
                decryptedBytes = cTransform.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                tdes.Clear();
            }

            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
