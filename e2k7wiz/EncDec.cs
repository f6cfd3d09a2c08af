using System;
using System.Security.Cryptography;

namespace E2007Install
{
    /// <summary>
    /// Encrypt and Decrypt are a pair. Text round-trips only when both get the same passphrase,
    /// salt, hash name, iteration count, IV and key size.
    /// </summary>
    internal class EncDec
    {

        public static string Encrypt(string plainText, string passPhrase, string saltValue,
                                      string hashAlgorithm, int passwordIterations,
                                      string initVector, int keySize)
        {
            // Rijndael's default 128-bit block needs a 16-byte IV, so initVector must be 16 ASCII
            // characters.
            byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);

            byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(saltValue);

            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase,
                                                                    saltValueBytes, hashAlgorithm, passwordIterations);

            // keySize is in bits and GetBytes takes bytes. For example, 256 gives a 32-byte key.
            byte[] keyBytes = password.GetBytes(keySize / 8);

            RijndaelManaged symmetricKey = new RijndaelManaged();

            symmetricKey.Mode = CipherMode.CBC;

            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes,
                                                                      initVectorBytes);

            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();

            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                    encryptor, CryptoStreamMode.Write);

            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

            // This writes the final padded block. Without it, the ciphertext would lack its last
            // block. With default padding, 5 plaintext bytes give 16 ciphertext bytes and 16 give
            // 32.
            cryptoStream.FlushFinalBlock();

            byte[] cipherTextBytes = memoryStream.ToArray();

            memoryStream.Close();

            cryptoStream.Close();

            string cipherText = Convert.ToBase64String(cipherTextBytes);

            return cipherText;
        }

        public static string Decrypt(string cipherText, string passPhrase, string saltValue,
                                      string hashAlgorithm, int passwordIterations,
                                      string initVector, int keySize)
        {
            byte[] initVectorBytes = System.Text.Encoding.ASCII.GetBytes(initVector);

            byte[] saltValueBytes = System.Text.Encoding.ASCII.GetBytes(saltValue);

            // Input that is not valid Base64 throws FormatException here, before any decryption is
            // attempted.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase,
                                                                   saltValueBytes, hashAlgorithm, passwordIterations);

            byte[] keyBytes = password.GetBytes(keySize / 8);

            RijndaelManaged symmetricKey = new RijndaelManaged();

            symmetricKey.Mode = CipherMode.CBC;

            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes,
                                                                     initVectorBytes);

            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipherTextBytes);

            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                          decryptor,
                                                          CryptoStreamMode.Read);
            // Padded ciphertext is never shorter than the plaintext, so this buffer is large
            // enough. decryptedByteCount trims off the unused tail.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0,
                                                       plainTextBytes.Length);

            memoryStream.Close();

            cryptoStream.Close();

            string plainText = System.Text.Encoding.UTF8.GetString(plainTextBytes,
                                                    0, decryptedByteCount);

            return plainText;
        }
    }
}
