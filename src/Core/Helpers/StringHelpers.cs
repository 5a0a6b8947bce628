/*
 * Builds digit strings from a cryptographic random source.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalreRa.Core.Helpers
{
    public class StringHelpers
    {
        public static string RandomNumberString(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            var result = new StringBuilder(length);
            foreach (var b in bytes)
            {
                // Each byte becomes one digit, for example 237 % 10 = 7. A length of 0 gives an
                // empty string.
                result.Append((char)('0' + b % 10));
            }
            return result.ToString();
        }
    }
}
