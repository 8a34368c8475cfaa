/*
 * Encrypts and decrypts strings with AES under a key derived from FingerPrint.MachineId, so the
 * text reads back only where the machine id is the same. Each Aes instance gets a fresh random IV.
 * Encryption stores the IV in front of the cipher text, and decryption reads it back from there.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Setup;

namespace Helper
{
    /// <summary>
    /// AES with a key bound to this machine, for the files the app keeps to itself.
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// Computed once per process from LabelSetup, so the key varies only with the machine id.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes(LabelSetup.LabelNameNoSpace + LabelSetup.LabelId);

        /// <summary>
        /// The text encrypted, as base64 of the IV followed by the cipher text.
        /// </summary>
        public string EncryptStringAes(string plainText)
        {
            using (Aes aes = NewAes())
            using (var output = new MemoryStream())
            {
                output.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream writes the final padded block, which is why ToArray
                // comes after this block.
                using (var stream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    stream.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public string DecryptStringAes(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = NewAes())
            {
                // AES has a 128-bit block, so the first 16 bytes are the IV and the rest is cipher
                // text.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes NewAes()
        {
            Aes aes = Aes.Create();
            // PBKDF2 with 1000 iterations turns the machine id into a 32-byte AES-256 key. The
            // same id and salt always give the same key.
            using (var key = new Rfc2898DeriveBytes(FingerPrint.MachineId, Salt, 1000))
            {
                aes.Key = key.GetBytes(32);
            }
            return aes;
        }
    }
}
