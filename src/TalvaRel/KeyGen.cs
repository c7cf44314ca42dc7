/*
 * Derives a per-machine AES key by parsing the Windows MachineGuid registry value as a GUID,
 * hashing its bytes with SHA-256 and Base64-encoding the result. This gives a 44-character string
 * that decodes to 32 bytes. The key is computed once in the constructor and then returned
 * unchanged.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TalvaRel
{
    public class KeyGen
    {
        private readonly string _machineKey;

        public KeyGen()
        {
            _machineKey = GenerateMachineKeyUsingGuid();
        }

        public string GetMachineKey()
        {
            return _machineKey;
        }

        private static string GenerateMachineKeyUsingGuid()
        {
            var guid = GetMachineGuid();
            var guidBytes = Guid.Parse(guid).ToByteArray();
            var hash = GenerateHash(guidBytes);
            return Convert.ToBase64String(hash);
        }

        private static string GetMachineGuid()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If the registry key or value is missing, this yields an empty string or null.
            // Guid.Parse then throws, so the KeyGen constructor fails.
            return key == null ? string.Empty : key.GetValue("MachineGuid") as string; 
        }

        private static byte[] GenerateHash(byte[] input)
        {
            SHA256 sha256 = SHA256.Create();
            return sha256.ComputeHash(input);
        }

    }
}
