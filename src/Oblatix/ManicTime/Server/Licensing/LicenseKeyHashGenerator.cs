/*
 * Turns a license key into the Base64 text of the MD5 digest of its UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        /// <summary>
        /// Created once and reused by every call.
        /// </summary>
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

        public static string GenerateHash(string licenseKey)
        {
            return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
        }
    }
}
