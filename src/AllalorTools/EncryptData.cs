using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AllalorTools
{
    /// <summary>
    /// AES-128 (CBC, PKCS7) with the game's key; the IV stands in front of the encrypted bytes.
    /// </summary>
    public static class EncryptData
    {
        static readonly byte[] m_Key = Encoding.ASCII.GetBytes("Allalor.SaveData");

        public static byte[] Encrypt(byte[] aPlain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = m_Key;
                MemoryStream output = new MemoryStream();
                output.Write(aes.IV, 0, aes.IV.Length);
                byte[] encrypted = aes.EncryptCbc(aPlain, aes.IV);
                output.Write(encrypted, 0, encrypted.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// The plain bytes, or null when the stream does not decrypt.
        /// </summary>
        public static byte[] Decrypt(Stream aStream)
        {
            MemoryStream input = new MemoryStream();
            aStream.CopyTo(input);
            byte[] data = input.ToArray();
            if (data.Length < 16)
                return null;
            using (Aes aes = Aes.Create())
            {
                aes.Key = m_Key;
                try
                {
                    return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
        }
    }
}
