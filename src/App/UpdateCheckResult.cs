/*
 * Carries the outcome of an update check: the success flags, the current and latest versions, the
 * matched asset's url, name and size, the release notes and publish time, and an error message.
 * Both factory methods build a result with Success false, the running AppVersion.Version and every
 * release field null; they differ only in ConsentRequired and the error text.
 */
using System;

namespace Zalteno.Core.App;

public sealed record UpdateCheckResult(
    bool Success,
    bool ConsentRequired,
    bool IsUpdateAvailable,
    string CurrentVersion,
    string LatestVersion,
    string HtmlUrl,
    string MatchedAssetUrl,
    string MatchedAssetName,
    long? MatchedAssetSize,
    string ReleaseNotes,
    DateTime? PublishedAt,
    string ErrorMessage)
{
    /// <summary>
    /// ConsentRequired is true here, so callers can tell a check that was never allowed to run
    /// apart from one that failed.
    /// </summary>
    public static UpdateCheckResult RequireConsent()
    {
        return new UpdateCheckResult(
            Success: false,
            ConsentRequired: true,
            IsUpdateAvailable: false,
            CurrentVersion: AppVersion.Version,
            LatestVersion: null,
            HtmlUrl: null,
            MatchedAssetUrl: null,
            MatchedAssetName: null,
            MatchedAssetSize: null,
            ReleaseNotes: null,
            PublishedAt: null,
            ErrorMessage: "Automatic update checking requires user consent.");
    }

    /// <summary>
    /// Keeps ConsentRequired false and passes the caller's error through as the message.
    /// </summary>
    public static UpdateCheckResult Fail(string error)
    {
        return new UpdateCheckResult(
            Success: false,
            ConsentRequired: false,
            IsUpdateAvailable: false,
            CurrentVersion: AppVersion.Version,
            LatestVersion: null,
            HtmlUrl: null,
            MatchedAssetUrl: null,
            MatchedAssetName: null,
            MatchedAssetSize: null,
            ReleaseNotes: null,
            PublishedAt: null,
            ErrorMessage: error);
    }
}
