// Stand-in for the vendor's crypto helper library (not available here): RSA (PKCS#1 v1.5)
// over texts of any length, block by block, base64 out and in, with a time limit that the
// encrypting side sets and the decrypting side enforces.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VALRELIO.Runtime.Common.Crypto
{
    public static class RSA
    {
        private const char _separator = '|';

        public static string RSAEncryptLongString2(string text, string publicKeyXml, int timeoutMinutes)
        {
            string stamped = DateTime.UtcNow.AddMinutes(timeoutMinutes).Ticks.ToString() + _separator + text;
            byte[] data = Encoding.UTF8.GetBytes(stamped);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            using (MemoryStream cipher = new MemoryStream())
            {
                rsa.FromXmlString(publicKeyXml);
                int blockSize = rsa.KeySize / 8 - 11;
                for (int offset = 0; offset < data.Length; offset += blockSize)
                {
                    byte[] block = new byte[Math.Min(blockSize, data.Length - offset)];
                    Array.Copy(data, offset, block, 0, block.Length);
                    byte[] encrypted = rsa.Encrypt(block, false);
                    cipher.Write(encrypted, 0, encrypted.Length);
                }
                return Convert.ToBase64String(cipher.ToArray());
            }
        }

        public static string RSADecryptLongString2(string cipherText, string privateKeyXml)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            string stamped;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            using (MemoryStream plain = new MemoryStream())
            {
                rsa.FromXmlString(privateKeyXml);
                int blockSize = rsa.KeySize / 8;
                if (data.Length == 0 || data.Length % blockSize != 0)
                {
                    throw new CryptographicException("Bad length of cipher text.");
                }
                for (int offset = 0; offset < data.Length; offset += blockSize)
                {
                    byte[] block = new byte[blockSize];
                    Array.Copy(data, offset, block, 0, blockSize);
                    byte[] decrypted = rsa.Decrypt(block, false);
                    plain.Write(decrypted, 0, decrypted.Length);
                }
                stamped = Encoding.UTF8.GetString(plain.ToArray());
            }
            int separator = stamped.IndexOf(_separator);
            long expiry;
            if (separator < 0 || !long.TryParse(stamped.Substring(0, separator), out expiry))
            {
                throw new CryptographicException("The cipher text carries no time limit.");
            }
            if (DateTime.UtcNow.Ticks > expiry)
            {
                throw new CryptographicException("The cipher text has expired.");
            }
            return stamped.Substring(separator + 1);
        }
    }
}
