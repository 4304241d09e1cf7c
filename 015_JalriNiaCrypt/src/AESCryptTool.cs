using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalriNia.Crypt
{
    /// <summary>
    /// Encrypts the passwords kept in the configuration files and decrypts them for the programs.
    /// Key file: one line holding a base64 AES key of 16, 24 or 32 bytes (RunInteractive writes a
    /// new 32-byte key when the file named does not exist). Cipher text: base64 of the 16-byte IV
    /// followed by the AES-CBC (PKCS7) encryption of the UTF-8 text.
    /// </summary>
    public static class AESCryptTool
    {
        static void Main()
        {
            RunInteractive();
        }

        /// <summary>
        /// Asks on the console for the key file and the text, and prints the cipher text to put in
        /// the configuration (e.g. DRAROVIODbEncryptedPassword, with the key file path in
        /// DRAROVIODbEncryptionKeyLocation).
        /// </summary>
        public static void RunInteractive()
        {
            Console.Write("Key file (a new key is written when it does not exist): ");
            string keyFilePath = Console.ReadLine().Trim();
            if (!File.Exists(keyFilePath))
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.GenerateKey();
                    File.WriteAllText(keyFilePath, Convert.ToBase64String(aes.Key) + Environment.NewLine);
                }
                Console.WriteLine("New key written to " + keyFilePath);
            }
            Console.Write("Text to encrypt: ");
            string plainText = Console.ReadLine();
            Console.WriteLine("Encrypted text:");
            Console.WriteLine(EncryptString(plainText, keyFilePath));
        }

        /// <summary>
        /// The text that EncryptString (RunInteractive) encrypted with the key in keyFilePath.
        /// </summary>
        public static string DecryptString(string cipherText, string keyFilePath)
        {
            byte[] data = Convert.FromBase64String(cipherText.Trim());
            using (Aes aes = Aes.Create())
            {
                aes.Key = ReadKey(keyFilePath);
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }

        private static string EncryptString(string plainText, string keyFilePath)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = ReadKey(keyFilePath);
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] data = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(data, 0);
                    cipher.CopyTo(data, aes.IV.Length);
                    return Convert.ToBase64String(data);
                }
            }
        }

        private static byte[] ReadKey(string keyFilePath)
        {
            return Convert.FromBase64String(File.ReadAllText(keyFilePath).Trim());
        }
    }
}
