using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HQ.Connector.Configuration.App.Helper
{
    /// <summary>
    /// Encrypts the secrets of the settings file with AES. The key is derived from a fixed pass
    /// phrase, so every program that reads the file decrypts it alike; each value gets a random IV,
    /// stored in front of the cipher text, and the whole is written as Base64.
    /// </summary>
    public static class CryptoGraphy
    {
        private const string PassPhrase = "HQ.Connector.Configuration.Settings";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("bLoyalConfig-V-0001");

        public static string EncryptPlainTextToCipherText(string plainText)
        {
            using (var aes = CreateAes())
            using (var output = new MemoryStream())
            {
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string DecryptCipherTextToPlainText(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var aes = CreateAes())
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(PassPhrase, Salt, 10000))
            {
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }
}
