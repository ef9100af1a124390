// Stand-in for the maker's SecurityHelper library: AES with a key derived from this stand-in's
// own passphrase, a random IV written before the cipher text, Base64.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SecurityHelper
{
    public static class Cryptography
    {
        private const string Passphrase = "stand-in passphrase for SecurityHelper";

        private static byte[] Key()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Passphrase));
            }
        }

        public static string Encrypt(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var data = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var input = new MemoryStream(data, iv.Length, data.Length - iv.Length))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
