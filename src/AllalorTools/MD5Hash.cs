using System;
using System.Security.Cryptography;

namespace AllalorTools
{
    public static class MD5Hash
    {
        /// <summary>
        /// The MD5 of the bytes, in lower-case hex.
        /// </summary>
        public static string GetHash(byte[] aBytes)
        {
            return Convert.ToHexStringLower(MD5.HashData(aBytes));
        }

        /// <summary>
        /// Whether the file holds bytes of that MD5; false when there is no file.
        /// </summary>
        public static bool CompareHashToFile(string aHash, string aPath)
        {
            return System.IO.File.Exists(aPath) && string.Equals(GetHash(System.IO.File.ReadAllBytes(aPath)), aHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
