namespace Zalteno.Core.Net
{
    /// <summary>The account's tokens, as far as this game uses them.</summary>
    public sealed record AuthTokens(string AccessToken, long AccessExpiresUnix, string RefreshToken,
        string Username, string Subject);

    /// <summary>The account's answer to step one of device sign-in.</summary>
    public sealed record DeviceSignIn(string UserCode, string VerificationUri,
        string VerificationUriComplete, string DeviceCode, string Verifier, int IntervalSeconds,
        long ExpiresUnix);
}
