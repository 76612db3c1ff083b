using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalteno.Core.Net;

/// <summary>
/// The challenge-response behind password-protected servers. The password never crosses the wire:
/// the joiner sends `HMAC(SHA256(password), nonce)` and both ends compare in constant time.
/// </summary>
public static class JoinPassword
{
    /// <summary>
    /// Sixteen random bytes, encoded as 32 hex characters.
    /// </summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public static string Proof(string password, string nonce)
    {
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(nonce)));
    }

    public static bool Verify(string password, string nonce, string proof)
    {
        byte[] expected = Encoding.ASCII.GetBytes(Proof(password, nonce));
        // A null proof becomes empty. Its length differs from the 64-character expected proof, so
        // it fails the comparison.
        byte[] given = Encoding.ASCII.GetBytes(proof ?? string.Empty);
        return CryptographicOperations.FixedTimeEquals(expected, given);
    }
}
