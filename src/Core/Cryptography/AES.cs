/*
 * Both methods rebuild their cipher through Create on every call, so a token parses only while the
 * aesKey setting keeps the value it had when the token was made. GenerateIDToken draws a new IV
 * each time, so the same id and time give a different token on each call. ParseIDToken takes the
 * IV back from the token's first block before it decrypts the rest.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalreRa.Core.Cryptography
{
    /// <summary>
    /// Id tokens: "id|ticks" encrypted with AES under the key of the aesKey setting, as URL-safe
    /// base64 with the IV in front.
    /// </summary>
    public class AES
    {
        public static string GenerateIDToken(int id, DateTime timestamp)
        {
            using (var aes = Create())
            {
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(id.ToString(CultureInfo.InvariantCulture) + "|" + timestamp.Ticks.ToString(CultureInfo.InvariantCulture));
                using (var output = new MemoryStream())
                {
                    // The IV goes first and unencrypted, because ParseIDToken needs it to decrypt
                    // and reads exactly one block of it.
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(plain, 0, plain.Length);
                    }
                    // Disposing the CryptoStream above writes the final padded block, so the array
                    // must be read after that block closes. Example: 21 plaintext bytes pad to 32,
                    // plus the 16-byte IV gives 48 bytes, which is 64 characters with no '=' to
                    // trim.
                    return Convert.ToBase64String(output.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                }
            }
        }

        /// <summary>
        /// Gives back the id of a token; a token that does not decrypt to "id|ticks" throws.
        /// </summary>
        public static string ParseIDToken(string token)
        {
            var base64 = token.Replace('-', '+').Replace('_', '/');
            // This puts back the '=' that GenerateIDToken trimmed. For 43 characters, (4 - 43 % 4)
            // % 4 = 1 '=' is added; for 44 characters, none is added.
            var data = Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
            using (var aes = Create())
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                // A wrong key or altered bytes usually fail the padding check here with a
                // CryptographicException. A token shorter than one block already throws at the
                // Array.Copy.
                var plain = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                var parts = plain.Split('|');
                int id;
                long ticks;
                // NumberStyles.None rejects signs and spaces, so "-5|…" or " 5|…" fail. The ticks
                // are parsed only to check their form.
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id) || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ticks))
                {
                    throw new CryptographicException("The token is not valid.");
                }
                return parts[0];
            }
        }

        private static Aes Create()
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, so the key is always 256 bits, whatever the
                // length of the setting. A missing setting makes GetBytes throw.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["aesKey"]));
            }
            return aes;
        }
    }
}
