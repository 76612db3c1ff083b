using System;
using System.Security.Cryptography;
using System.Text;

namespace Zalteno.Core.Net;

/// <summary>
/// Password proof that never puts the secret itself on the wire. The client sends a fresh nonce
/// and HMAC_SHA256(SHA256(UTF8(password)), UTF8(nonce)) as uppercase hex; the
/// server recomputes from its own copy and compares in constant time. A LAN or invite password is
/// a soft lock, not encryption, but this avoids replaying one capture on a future socket and
/// avoids storing the password as the MAC key.
/// </summary>
public static class JoinPassword
{
    /// <summary>
    /// 16 random bytes give a 32-character hex nonce; a fresh one per attempt keeps a captured
    /// proof from matching a later socket.
    /// </summary>
    public static string NewNonce()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }

    public static string Proof(string password, string nonce)
    {
        // Hashing first means the raw password bytes never serve as the MAC key; any password
        // length yields a 32-byte key.
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        byte[] msg = Encoding.UTF8.GetBytes(nonce);
        // Uppercase hex, 64 characters, which Verify compares against byte for byte.
        return Convert.ToHexString(HMACSHA256.HashData(key, msg));
    }

    public static bool Verify(string password, string nonce, string proof)
    {
        // A null proof becomes empty, which fails on length; any mismatch returns false without an
        // early exit on the first differing byte.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Proof(password, nonce)),
            Encoding.ASCII.GetBytes(proof ?? string.Empty));
    }
}
