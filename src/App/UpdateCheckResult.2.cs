using System;

namespace Zalteno.Core.App;

/// <summary>
/// The result of an update check.
/// </summary>
/// <param name="Success">Whether the check itself succeeded.</param>
/// <param name="ConsentRequired">
/// True when the check was skipped because the player has not given consent. A skipped
/// check has <see cref="Success"/> false: nothing newer was found because nothing was looked for.
/// </param>
/// <param name="IsUpdateAvailable">Whether a newer version exists.</param>
/// <param name="CurrentVersion">The version of the running game.</param>
/// <param name="LatestVersion">The latest released version.</param>
/// <param name="HtmlUrl">The URL of the release page.</param>
/// <param name="MatchedAssetUrl">The download URL of the asset matching this platform, if any.</param>
/// <param name="MatchedAssetName">The file name of the matched asset, if any.</param>
/// <param name="MatchedAssetSize">The size in bytes of the matched asset, if any.</param>
/// <param name="ReleaseNotes">The release description.</param>
/// <param name="PublishedAt">When the release was published, if known.</param>
/// <param name="ErrorMessage">The reason the check did not succeed.</param>
public sealed record UpdateCheckResult(
    bool Success,
    bool ConsentRequired,
    bool IsUpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string? HtmlUrl,
    string? MatchedAssetUrl,
    string? MatchedAssetName,
    long? MatchedAssetSize,
    string? ReleaseNotes,
    DateTime? PublishedAt,
    string? ErrorMessage)
{
    /// <summary>
    /// A skipped check: the player has not given consent, so nothing was fetched. Distinct from
    /// a check that was attempted and failed by <see cref="ConsentRequired"/>.
    /// </summary>
    public static UpdateCheckResult RequireConsent() =>
        new(Success: false, ConsentRequired: true, IsUpdateAvailable: false, CurrentVersion: AppVersion.Version,
            LatestVersion: null, HtmlUrl: null, MatchedAssetUrl: null, MatchedAssetName: null, MatchedAssetSize: null,
            ReleaseNotes: null, PublishedAt: null, ErrorMessage: "Automatic update checking requires user consent.");

    /// <summary>
    /// A failed attempt: ConsentRequired is false, which tells it apart from RequireConsent even
    /// though both have Success false.
    /// </summary>
    public static UpdateCheckResult Fail(string error) =>
        new(Success: false, ConsentRequired: false, IsUpdateAvailable: false, CurrentVersion: AppVersion.Version,
            LatestVersion: null, HtmlUrl: null, MatchedAssetUrl: null, MatchedAssetName: null, MatchedAssetSize: null,
            ReleaseNotes: null, PublishedAt: null, ErrorMessage: error);
}
