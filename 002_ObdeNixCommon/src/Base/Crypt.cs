/*
 * Encrypts and decrypts UTF-8 strings with AES-256 in CBC mode, and carries the ciphertext as
 * Base64. The caller's secret is hashed with SHA-256. That hash and the class's fixed salt then go
 * through 1000 rounds of PBKDF2 (Rfc2898DeriveBytes) to give both the 32-byte key and the 16-byte
 * IV. So one secret always yields one key and IV, and one plaintext always yields one ciphertext.
 * A round trip works only when Encrypt and Decrypt get the same secret.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObdeNix.Common.Base
{
    public static class Crypt
    {
        /// <summary>
        /// Both directions use this salt. Changing it changes the derived key and IV, so text
        /// encrypted before the change no longer decrypts.
        /// </summary>
        private static byte[] saltBytes = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        public static string Encrypt(string text, string secretKey)
        {
            // Failures reach the caller as exceptions, unlike Decrypt, which returns null.
            try
            {
                var clearBytes = Encoding.UTF8.GetBytes(text);
                var dataBytes = Encoding.UTF8.GetBytes(secretKey);
                // Hashing first makes the PBKDF2 password 32 bytes whatever the secret's length.
                dataBytes = SHA256.Create().ComputeHash(dataBytes);

                return Convert.ToBase64String(EncryptSHA256(clearBytes, dataBytes));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Encrypt(text) and Decrypt(text) both fall back to this key, so values made with the
        /// one-argument overloads only read back through them.
        /// </summary>
        private const string defaultSecretKey = "<DEFAULT_SECRET_KEY>";
        public static string Encrypt(string text)
        {
            return Encrypt(text, defaultSecretKey);
        }

        private static byte[] EncryptSHA256(byte[] bytesToBeEncrypted, byte[] dataBytes)
        {
            byte[] encryptedBytes = null;
            using (var ms = new MemoryStream())
            {
                using (var rmd = new RijndaelManaged())
                {
                    var key = new Rfc2898DeriveBytes(dataBytes, saltBytes, 1000);

                    rmd.KeySize = 256;
                    rmd.BlockSize = 128;
                    // Key and IV come from one PBKDF2 stream: first 256/8 = 32 bytes for the key,
                    // then the next 128/8 = 16 bytes for the IV. DecryptSHA256 must request them
                    // in this same order and size.
                    rmd.Key = key.GetBytes(rmd.KeySize / 8);
                    rmd.IV = key.GetBytes(rmd.BlockSize / 8);
                    rmd.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, rmd.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing the CryptoStream flushes the final padded block into ms before
                        // ToArray reads it. With the default PKCS7 padding, 20 plaintext bytes
                        // become 32 ciphertext bytes.
                        cs.Close();
                    }

                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        public static string Decrypt(string encryptedText, string secretKey)
        {
            try
            {
                var bytesToBeDecrypted = Convert.FromBase64String(encryptedText);
                var dataBytes = Encoding.UTF8.GetBytes(secretKey);
                dataBytes = SHA256.Create().ComputeHash(dataBytes);

                var decryptedBytes = DecryptSHA256(bytesToBeDecrypted, dataBytes);
                return Encoding.UTF8.GetString(decryptedBytes);

            }
            catch(Exception)
            {
                // Bad Base64 or a failed decryption comes back as null rather than an exception,
                // so callers must check for null.
                return null;
            }
        }

        public static string Decrypt(string encryptedText)
        {
            return Decrypt(encryptedText, defaultSecretKey);
        }

        private static byte[] DecryptSHA256(byte[] bytesToBeDecrypted, byte[] dataBytes)
        {
            byte[] decryptedBytes = null;
            using (var ms = new MemoryStream())
            {
                using (var rmd = new RijndaelManaged())
                {
                    // This is the same derivation as EncryptSHA256, so the same secret reproduces
                    // the same key and IV.
                    var key = new Rfc2898DeriveBytes(dataBytes, saltBytes, 1000);

                    rmd.KeySize = 256;
                    rmd.BlockSize = 128;
                    rmd.Key = key.GetBytes(rmd.KeySize / 8);
                    rmd.IV = key.GetBytes(rmd.BlockSize / 8);
                    rmd.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, rmd.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }
    }
}
