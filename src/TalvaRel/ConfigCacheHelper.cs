/*
 * Keeps gateway and connection settings in an encrypted local cache file, and checks whether a
 * service answers. WriteConfigCache copies the current GARNODEXGlobals values, a key and a
 * timestamp into a Config record, serializes it to JSON and AES-encrypts it with the key from
 * KeyGen. ReadConfigCache reverses those steps and loads the values back into the globals. Because
 * both derive the AES key from the machine's identity, a file written on one machine does not
 * decrypt with another machine's key. CheckServiceStatus is independent and calls the service's
 * /api/Alive endpoint.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GARNODEXData;

namespace TalvaRel
{
    public class ConfigCacheHelper
    {
        /// <summary>
        /// Returns true only when the file exists, decrypts, deserializes and holds a non-null
        /// StoredKey; only then are key, ConfigDate and the five globals overwritten. Every other
        /// case returns false and leaves the ref arguments and globals unchanged, including any
        /// exception from reading, decryption or JSON.
        /// </summary>
        public static bool ReadConfigCache(string filePath, ref string key, ref DateTime ConfigDate)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return false;
                }

                var encryptedData = File.ReadAllBytes(filePath);
                var keyGen = new KeyGen();
                var decryptedData = Decrypt(encryptedData, keyGen.GetMachineKey());
                var cachedData = JsonSerializer.Deserialize<Config>(
                    Encoding.UTF8.GetString(decryptedData)
                    );

                if (cachedData == null)
                {
                    return false;
                }

                // StoredKey acts as the validity marker: a record without it counts as no cache at
                // all, even if its other fields are set.
                if (cachedData.StoredKey != null)
                {
                    key = cachedData.StoredKey;
                    GARNODEXGlobals.gGARNODEXGatewayDomain = cachedData.GatewayDomain;
                    GARNODEXGlobals.gGARNODEXGatewayPort   = cachedData.GatewayPort;
                    GARNODEXGlobals.gGARNODEXConnsDomain   = cachedData.ConnsDomain;
                    GARNODEXGlobals.gGARNODEXConnsPort     = cachedData.ConnsPort;
                    GARNODEXGlobals.gGARNODEXConnsEndpoints= cachedData.ConnsEndPoint;
                    ConfigDate = cachedData.ConfigDate;                          
                    return true;
                }
                
                return false; // Cached data is invalid
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading config cache: " + ex.Message);
                return false;
            }
        }

        public static async Task<bool> CheckServiceStatus(string Domain, int Port)
        {
            using HttpClient httpClient = new HttpClient();
            {
                var statusEndpoint = "https://"+ Domain +":"+ Port.ToString()+ "/api/Alive";   
                var response = await httpClient.GetAsync(statusEndpoint);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (content.Trim() != "OK")
                    {
                        Console.WriteLine($"Unexpected response from service. Expected 'OK', received: {content}");
                    }
                    return content.Trim() == "OK";
                }
                else
                {
                    throw new HttpRequestException($"Service check failed with status code {(int)response.StatusCode} - {response.ReasonPhrase}");
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the globals at call time, so call it only after they hold the values
        /// to persist. Failures are only written to the console: the method never throws, and the
        /// caller cannot tell whether the file was written.
        /// </summary>
        public static void WriteConfigCache(string filePath, string key, DateTime LatestUpdateTime)
        {
            try
            {
                var config = new Config
                {
                    GatewayDomain = GARNODEXGlobals.gGARNODEXGatewayDomain,
                    GatewayPort   = GARNODEXGlobals.gGARNODEXGatewayPort,
                    ConnsDomain   = GARNODEXGlobals.gGARNODEXConnsDomain,
                    ConnsPort     = GARNODEXGlobals.gGARNODEXConnsPort,
                    ConnsEndPoint = GARNODEXGlobals.gGARNODEXConnsEndpoints,
                    StoredKey     = key,
                    ConfigDate    = LatestUpdateTime
                };

                var serializedData = JsonSerializer.Serialize(config);
                var dataToEncrypt = Encoding.UTF8.GetBytes(serializedData);

                var keyGen = new KeyGen();
                var encryptedData = Encrypt(dataToEncrypt, keyGen.GetMachineKey());
                
                File.WriteAllBytes(filePath, encryptedData);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing config cache: " + ex.Message);
            }
        }

        /// <summary>
        /// The output is the random IV followed by the ciphertext; for example, a 20-byte JSON
        /// payload gives 16 IV bytes plus 32 ciphertext bytes under the default PKCS7 padding. The
        /// key string must be Base64 of 16, 24 or 32 bytes, and KeyGen's SHA-256 hash gives 32, so
        /// this is AES-256.
        /// </summary>
        private static byte[] Encrypt(byte[] data, string key)
        {
            using var aesAlg = Aes.Create();
            
            aesAlg.Key = Convert.FromBase64String(key);
            // A fresh IV on each write means the same settings encrypt to different bytes each
            // time. Decrypt recovers the IV from the first 16 bytes.
            aesAlg.GenerateIV();
            var iv = aesAlg.IV;

            using var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
            var encryptedData = encryptor.TransformFinalBlock(data, 0, data.Length);

            var ivLength = iv.Length;
            var result = new byte[ivLength + encryptedData.Length];
            iv.CopyTo(result, 0);
            encryptedData.CopyTo(result, ivLength);

            return result;
        }

        private static byte[] Decrypt(byte[] data, string key)
        {
            using var aesAlg = Aes.Create();
         
            aesAlg.Key = Convert.FromBase64String(key);
            // Expects the 16-byte IV prefix written by Encrypt. A file shorter than 16 bytes makes
            // Array.Copy throw, which ReadConfigCache catches.
            var iv = new byte[16];
            Array.Copy(data, iv, 16);
            aesAlg.IV = iv;

            using var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
        }

        /// <summary>
        /// Defines the shape of the cache file. Property names become the JSON keys, so renaming
        /// one makes existing cache files deserialize with that field at its default value.
        /// </summary>
        private class Config
        {
            public string GatewayDomain { get; set; }
            public int GatewayPort { get; set; }
            public string ConnsDomain { get; set; }
            public int ConnsPort { get; set; }
            public string ConnsEndPoint { get; set; }
            public string StoredKey { get; set; }
            public DateTime ConfigDate { get; set; }
        }
    }
}
