/*
 * Encrypts strings with AES, using a key and IV derived from a passphrase through
 * Rfc2898DeriveBytes, and decrypts them back. Encrypt draws a fresh random salt on each call, so
 * the same input encrypts differently each time, and it stores that salt at the start of the
 * Base64 output. Decrypt splits the salt off and derives the same key and IV from the passphrase
 * and that salt. Null or empty text passes through both methods unchanged, while a null or empty
 * passphrase throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

#pragma warning disable 1591

namespace Paprika.Utils
{
    public static class Crypto
    {        
        /// <summary>
        /// Salt length in bytes. Encrypt writes exactly this many bytes at the start of the payload
        /// and Decrypt reads exactly this many, so both depend on the same value.
        /// </summary>
        private static int saltSize = 32;
        
        public static string Encrypt(string plainText, string passphrase)
        {           
            if (string.IsNullOrEmpty(plainText)) return plainText;
            if (string.IsNullOrEmpty(passphrase)) throw new ArgumentNullException("passphrase");

            string cipherText = null;
            using (var rfc2898 = new Rfc2898DeriveBytes(passphrase, saltSize))
            {
                byte[] salt = rfc2898.Salt;
                // The 32 key bytes select AES-256. The next 16 derived bytes become the IV, and
                // Decrypt takes them in the same order.
                byte[] key = rfc2898.GetBytes(32);
                byte[] iv = rfc2898.GetBytes(16);

                // Encrypt the given plaintext
                using (var aesMan = new AesManaged())
                {
                    using (var encryptor = aesMan.CreateEncryptor(key, iv))
                    {
                        using (var stream = new MemoryStream())
                        {
                            using (var crypto = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                            using (var writer = new StreamWriter(crypto)) {
                                writer.Write(plainText);
                            };
                            // The array is read only after the writer and CryptoStream are
                            // disposed, because disposing flushes the final padded block into the
                            // memory stream.
                            var cipherBytes = stream.ToArray();
                            // Grows the salt array and copies the ciphertext in at offset
                            // saltSize, giving the salt followed by the ciphertext.
                            Array.Resize(ref salt, salt.Length + cipherBytes.Length);
                            Array.Copy(cipherBytes, 0, salt, saltSize, cipherBytes.Length);
                            cipherText = Convert.ToBase64String(salt);
                        }
                    }
                }
            }            
            return cipherText;
        }

        public static string Decrypt(string cipherText, string passphrase)
        {
            if (string.IsNullOrEmpty(cipherText)) return cipherText;
            if (string.IsNullOrEmpty(passphrase)) throw new ArgumentNullException("passphrase");

            // Input that is not valid Base64 throws FormatException here.
            var bytes = Convert.FromBase64String(cipherText);       

            var salt = bytes.Take(saltSize).ToArray();
            var cipher = bytes.Skip(saltSize).Take(bytes.Length - saltSize).ToArray();
                        
            string plainText = null;
            using (var rfc2898 = new Rfc2898DeriveBytes(passphrase, salt))
            {
                byte[] key = rfc2898.GetBytes(32);
                byte[] iv = rfc2898.GetBytes(16);

                // Decrypt the given ciphertext
                using (var aesMan = new AesManaged())
                {
                    using (var encryptor = aesMan.CreateDecryptor(key, iv))
                    {
                        using (var stream = new MemoryStream(cipher))
                        {
                            using (var crypto = new CryptoStream(stream, encryptor, CryptoStreamMode.Read))
                            using (var reader = new StreamReader(crypto))
                                plainText = reader.ReadToEnd();
                        }
                    }
                }
            }            
            return plainText;
        }
    }
}
