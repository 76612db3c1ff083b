using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Zalteno.Core.Net;

/// <summary>
/// Reads the claims of a JWT's payload. The signature is never checked: the token came straight
/// from the sign-in server over TLS, and only the game server that receives it trusts it.
/// </summary>
public static class Jwt
{
    /// <summary>
    /// The payload's top-level claims, strings as they are and any other value as its raw JSON
    /// text. Anything that is not a three-part token with a JSON object payload gives no claims.
    /// </summary>
    public static Dictionary<string, string> Claims(string token)
    {
        var claims = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] parts = (token ?? string.Empty).Split('.');
        if (parts.Length != 3)
        {
            return claims;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return claims;
            }
            foreach (JsonProperty claim in document.RootElement.EnumerateObject())
            {
                claims[claim.Name] = claim.Value.ValueKind == JsonValueKind.String
                    ? claim.Value.GetString() ?? string.Empty
                    : claim.Value.GetRawText();
            }
        }
        catch (Exception error) when (error is FormatException or JsonException or ArgumentException)
        {
            claims.Clear();
        }
        return claims;
    }

    /// <summary>Base64url without padding, as <see cref="Pkce.Base64Url"/> writes it.</summary>
    private static byte[] FromBase64Url(string text)
    {
        string standard = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '='));
    }
}
