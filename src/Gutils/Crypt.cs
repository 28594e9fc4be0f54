/*
 * Encrypts strings with AES and returns Base64, plus a URL-friendly form for query strings. Key
 * and IV both come from the CryptKey setting, so Decrypt needs only the Base64 text. Any failure
 * while decrypting yields an empty string, the same result an empty plaintext gives.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace bratalix.Gutils
{
    public class Crypt
    {
        /// <summary>
        /// SHA-256 gives 32 bytes, so AES runs with a 256-bit key; it is computed once, when the
        /// class is first used.
        /// </summary>
        private static byte[] secret = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["CryptKey"]));

        private ICryptoTransform transform(bool encrypt)
        {
            using (Aes aes = Aes.Create())
            using (MD5 md5 = MD5.Create())
            {
                aes.Key = secret;
                // MD5's 16 bytes match the AES block size, and the IV follows from the key, so
                // encryption and decryption derive the same one.
                aes.IV = md5.ComputeHash(secret);
                return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
            }
        }

        public string Encrypt(string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
            using (ICryptoTransform encryptor = transform(true))
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string Decrypt(string text)
        {
            try
            {
                byte[] cipher = Convert.FromBase64String(text);
                using (ICryptoTransform decryptor = transform(false))
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string EncryptForQueryString(string text)
        {
            return Encrypt(text).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public string DecryptForQueryString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Restores the Base64 padding trimmed on encryption. A 22-character token has 22 % 4 =
            // 2, so two '=' are added to reach 24; a length already divisible by 4 gets none.
            return Decrypt(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
