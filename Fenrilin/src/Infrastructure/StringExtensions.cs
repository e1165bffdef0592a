/*
 * Hashes text as UTF-8 with SHA-256 and returns the 32-byte digest as a 44-character Base64
 * string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fenrilin.Infrastructure;

public static class StringExtensions
{
    public static string CalculateSHA256Hash(this string text)
    {
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
