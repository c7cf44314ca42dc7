/*
 * Stores one secret string per application name in a .sec file under the user's local application
 * data folder. The file is AES-encrypted with a key built from the EncryptionKey constant. Save,
 * Get and Delete all resolve the path through GetFilePath, so the same name always maps to the
 * same file, and Save overwrites any existing file. Errors are caught and written to the console:
 * Save and Delete never throw, and Get returns null both for a missing file and for a failed read
 * or decryption. GenerateGarnoDexKey only creates a random Base64 value and touches no file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalvaRel
{
    public class CredentialManagerGarnoDex
    {
        private const string EncryptionKey = "YourEncryptionKey123"; // Replace with a strong key
        private const string FileExtension = ".sec";

        // Save GarnoDexKey
        public static void SaveGarnoDexKey(string applicationName, string garnoDexKey)
        {
            try
            {
                string filePath = GetFilePath(applicationName);
                byte[] encryptedData = EncryptData(garnoDexKey, EncryptionKey);

                File.WriteAllBytes(filePath, encryptedData);
                Console.WriteLine("GarnoDexKey saved successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving GarnoDexKey: {ex.Message}");
            }
        }

        // Retrieve GarnoDexKey
        public static string? GetGarnoDexKey(string applicationName)
        {
            try
            {
                string filePath = GetFilePath(applicationName);

                if (!File.Exists(filePath))
                {
                    Console.WriteLine("GarnoDexKey not found.");
                    return null;
                }

                byte[] encryptedData = File.ReadAllBytes(filePath);
                return DecryptData(encryptedData, EncryptionKey);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving GarnoDexKey: {ex.Message}");
                return null;
            }
        }

        // Delete GarnoDexKey
        public static void DeleteGarnoDexKey(string applicationName)
        {
            try
            {
                string filePath = GetFilePath(applicationName);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Console.WriteLine("GarnoDexKey deleted successfully.");
                }
                else
                {
                    Console.WriteLine("GarnoDexKey not found.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting GarnoDexKey: {ex.Message}");
            }
        }

        // Generate a random GarnoDexKey
        public static string GenerateGarnoDexKey(int length = 32)
        {
            // length counts random bytes, not characters. The default 32 bytes encode to a
            // 44-character Base64 string, since 4 × ceil(32/3) = 44, with one '=' of padding.
            if (length <= 0)
            {
                throw new ArgumentException("Length must be greater than zero.", nameof(length));
            }

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] randomBytes = new byte[length];
                rng.GetBytes(randomBytes);
                return Convert.ToBase64String(randomBytes);
            }
        }

        /// <summary>
        /// applicationName is used as-is in the file name; for example, App becomes App.sec inside
        /// the LocalApplicationData folder.
        /// </summary>
        private static string GetFilePath(string applicationName)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                $"{applicationName}{FileExtension}");
        }

        private static byte[] EncryptData(string data, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // PadRight(32) followed by Substring(0, 32) forces exactly 32 characters: a
                // shorter constant is padded with spaces and a longer one is cut. As long as every
                // character is ASCII, this gives the 32 bytes AES-256 needs.
                aesAlg.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32)); // AES-256
                aesAlg.IV = new byte[16]; // Zero IV for simplicity (improve for production)

                // The writer is flushed and the final block forced before ToArray, because until
                // FlushFinalBlock runs, the padded last block is still held inside the
                // CryptoStream and missing from the MemoryStream.
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                using (MemoryStream msEncrypt = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(data);
                    swEncrypt.Flush();
                    csEncrypt.FlushFinalBlock(); // Ensure all data is written

                    return msEncrypt.ToArray();
                }
            }
        }

        /// <summary>
        /// Key and IV must match EncryptData's exactly. StreamReader decodes the plaintext as
        /// UTF-8, which matches the StreamWriter default used when saving.
        /// </summary>
        private static string? DecryptData(byte[] encryptedData, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32)); // AES-256
                aesAlg.IV = new byte[16]; // Zero IV for simplicity (improve for production)

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                using (MemoryStream msDecrypt = new MemoryStream(encryptedData))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // A wrong key usually surfaces as a CryptographicException, which
                    // GetGarnoDexKey catches.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
    }
}
