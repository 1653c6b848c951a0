/*
 * Builds a random string of the requested length from the character sets whose static flags are
 * on. Each character comes from one byte of a cryptographic random number generator.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WelneVik.Impl
{
    /// <summary>
    /// Random strings from the character sets that are switched on.
    /// </summary>
    public static class PWGenerator
    {
        public static bool IncludeLowerCase = true;
        public static bool IncludeUpperCase = true;
        public static bool IncludeSpecialChars = true;
        public static bool IncludeNumbers = true;

        public static string Generate(int length)
        {
            string chars = (IncludeLowerCase ? "abcdefghijklmnopqrstuvwxyz" : "")
                           + (IncludeUpperCase ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "")
                           + (IncludeSpecialChars ? "!#$%&()*+-=?@_" : "")
                           + (IncludeNumbers ? "0123456789" : "");
            byte[] random = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            StringBuilder sb = new StringBuilder(length);
            foreach (byte b in random)
            {
                // Each byte picks a character by remainder. With all four sets on, the pool has 26
                // + 26 + 14 + 10 = 76 characters, and byte 200 gives 200 % 76 = 48, the uppercase
                // W.
                sb.Append(chars[b % chars.Length]);
            }
            return sb.ToString();
        }
    }
}
