/*
 * Hashes a byte array with SHA-256 and returns the 32-byte digest as 64 lowercase hex characters,
 * two per byte through "x2".
 */
using System.Security.Cryptography;

namespace SysaVo
{
    internal static class Yardim
    {
        public static string Sha256Hex(byte[] veri)
        {
            using (var s = SHA256.Create())
            {
                byte[] h = s.ComputeHash(veri);
                var sb = new System.Text.StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
