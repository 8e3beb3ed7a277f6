/*
 * Hashes a whole file with SHA-256 and returns it as 64 lowercase hex digits with no dashes. Other
 * readers may open the file while it is hashed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TalbeDor
{
    public static class HashHelper
    {
        public static string Sha256File(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
