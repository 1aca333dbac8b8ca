/*
 * Encrypts strings with the Rijndael cipher in CBC mode and returns Base64, and turns such Base64
 * back into text. Both directions derive a 32-byte key from the key string with
 * PasswordDeriveBytes and no salt, and use the UTF-8 bytes of the iv string as the IV. A value
 * therefore decrypts only with the same key and iv strings used to encrypt it. The second Decrypt
 * overload wraps the first and, on any exception, either rethrows or returns its input unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quadabex.Library
{
    /// <summary>
    /// A helper class that provides cryptography capabilities.
    /// </summary>
    public static class CryptoHelper
    {
        private const string __KEY = "DEFAULT_KEY_PLACEHOLDER";
        /// <summary>
        /// The UTF-8 bytes of any iv become the IV, so an iv must encode to exactly 16 bytes, the
        /// cipher's default block size, or creating the transform throws.
        /// </summary>
        private const string __IV = "IV_PLACEHOLDER16";

        #region Static Methods

        /// <summary>
        /// Encrypt plain text using the given text
        /// </summary>
        public static string Encrypt(string content, string key = __KEY, string iv = __IV)
        {
            byte[] vectorBytes = Encoding.UTF8.GetBytes(iv);
            byte[] contentBytes = Encoding.UTF8.GetBytes(content);

            // Requesting 32 bytes gives a 256-bit key, and Decrypt derives it the same way so the
            // keys match.
            byte[] keyBytes = new PasswordDeriveBytes(key, null).GetBytes(32);
            using (RijndaelManaged cipher = new RijndaelManaged())
            {
                cipher.Mode = CipherMode.CBC;

                ICryptoTransform encryptorTransform = cipher.CreateEncryptor(keyBytes, vectorBytes);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptorTransform, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(contentBytes, 0, contentBytes.Length); //Writing data to Crypto Stream
                        // FlushFinalBlock pads and writes the last block, so memoryStream must be
                        // read only after it runs.
                        cryptoStream.FlushFinalBlock(); //Making final Block of Data
                        byte[] cipherTextBytes = memoryStream.ToArray();
                        memoryStream.Close();
                        cryptoStream.Close();
                        return Convert.ToBase64String(cipherTextBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt plain text using the given text
        /// </summary>
        public static string Decrypt(string encryptedText, string key = __KEY, string iv = __IV)
        {
            byte[] vectorBytes = Encoding.UTF8.GetBytes(iv);
            // Invalid Base64 throws a FormatException here, and a wrong key or iv usually fails
            // later with a padding error.
            byte[] encryptedTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new PasswordDeriveBytes(key, null).GetBytes(32);

            using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
            {
                rijndaelManaged.Mode = CipherMode.CBC;

                ICryptoTransform decryptorTransform = rijndaelManaged.CreateDecryptor(keyBytes, vectorBytes);

                using (MemoryStream memoryStream = new MemoryStream(encryptedTextBytes))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptorTransform, CryptoStreamMode.Read))
                    {
                        // Padding makes the plaintext shorter than the ciphertext, so this buffer
                        // is large enough: 32 encrypted bytes hold at most 31 plain bytes.
                        byte[] plainTextBytes = new byte[encryptedTextBytes.Length];
                        int decryptedByteCount = 0;
                        int bytesRead;
                        // Read may return fewer bytes than requested, so the loop advances the
                        // offset until Read returns 0.
                        while ((bytesRead = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                        {
                            decryptedByteCount += bytesRead;
                        }
                        memoryStream.Close();
                        cryptoStream.Close();
                        // Only the filled part of the buffer is decoded, leaving its unused tail
                        // out.
                        return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt plain text using the given text
        /// </summary>
        public static string Decrypt(string encryptedText, bool throwException, string key = __KEY, string iv = __IV)
        {

            try
            {
                return Decrypt(encryptedText, key, iv);
            }
            catch (Exception)
            {
                if (throwException)
                {
                    throw;
                }
                else
                {
                    // An input that cannot be decrypted, such as text that was never encrypted,
                    // comes back as it was.
                    return encryptedText;
                }
            }
        } 
        #endregion
    }
}
