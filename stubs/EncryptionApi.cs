// Stand-in for the product's encryption library: AES from the framework with the key kept as
// Base64 under AnonymizationKey in settings.ini. A zero IV keeps equal values equal once
// anonymised. Base64 text out.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    public static class EncryptionApi
    {
        public static string EncryptStringForAnon(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(selmcrmi.Config.Setting("AnonymizationKey"));
                aes.IV = new byte[16];
                byte[] plain = Encoding.UTF8.GetBytes(text);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }
    }
}
