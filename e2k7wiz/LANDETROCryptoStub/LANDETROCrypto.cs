using System;
using System.Security.Cryptography;
using System.Text;

namespace LANDETROCryptoStub
{
    /// <summary>
    /// Encrypts a short secret with a key: AES-256 in CBC mode, the key the SHA-256 of the key
    /// text, a random IV before the cipher text, all in Base64.
    /// </summary>
    public static class LANDETROCrypto
    {
        public static string SimpleEncrypt(string key, string plainText)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText ?? "");
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
