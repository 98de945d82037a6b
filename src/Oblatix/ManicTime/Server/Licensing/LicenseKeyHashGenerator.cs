/*
 * Hashes a license key's UTF-8 bytes with MD5 and returns the Base64 text; the 16-byte digest
 * always encodes to 24 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        /// <summary>
        /// One algorithm instance is created once and reused by every call.
        /// </summary>
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

        public static string GenerateHash(string licenseKey)
        {
            var asciiBytes = Encoding.UTF8.GetBytes(licenseKey);
            var hash = HashAlgorithm.ComputeHash(asciiBytes);
            var hashed = Convert.ToBase64String(hash);
            return hashed;
        }
    }
}
