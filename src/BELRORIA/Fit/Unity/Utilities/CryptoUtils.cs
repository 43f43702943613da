/*
 * Creates random URL-safe strings and SHA-256 digests: the random bytes are base64-encoded, then
 * "+" and "/" are swapped for "-" and "_" and "=" padding is dropped.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BELRORIA.Fit.Unity.Utilities;

public class CryptoUtils
{
    /// <summary>
    /// The length is a byte count, not a character count: 32 bytes give 44 base64 characters with
    /// one "=", so 43 remain.
    /// </summary>
    public static string RandomDataBase64URL(uint length)
    {
        var rng = new RNGCryptoServiceProvider();
        var bytes = new byte[length];
        rng.GetBytes(bytes);
        return Base64URLEncodeNoPadding(bytes);
    }

    public static byte[] SHA256(string input)
    {
        // With ASCII encoding, characters outside ASCII become "?" before hashing.
        var bytes = Encoding.ASCII.GetBytes(input);
        SHA256Managed sha256 = new SHA256Managed();
        return sha256.ComputeHash(bytes);
    }

    public static string Base64URLEncodeNoPadding(byte[] buffer)
    {
        var base64 = Convert.ToBase64String(buffer);
        base64 = base64.Replace("+", "-").Replace("/", "_").Replace("=", "");
        return base64;
    }

}
