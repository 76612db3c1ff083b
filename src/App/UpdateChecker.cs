using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Checks the download website for a newer game version.
///
/// Nothing is requested until the user has given consent, or asks for a
/// check explicitly. After that, a single HTTPS request goes to the release
/// API, both periodically in the background and on demand. The result is
/// printed to the Godot console, the server console and the HUD chat log.
/// </summary>
public static class UpdateChecker
{
	/// <summary>Page the user is sent to so they can fetch the newest build (see <see cref="Endpoints"/>).</summary>
	public static string ReleasePageUrl => Endpoints.ReleasePage;

	/// <summary>Release API of the download website (see <see cref="Endpoints"/>).</summary>
	public static string ReleaseApiUrl => Endpoints.ReleaseApi;

	/// <summary>
	/// One client is shared by every check, so requests reuse connections; a request that runs past
	/// ten seconds throws and ends up as a failed result.
	/// </summary>
	private static readonly System.Net.Http.HttpClient Http = new()
	{
		Timeout = TimeSpan.FromSeconds(10)
	};

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// Allows one check at a time. A second caller waits for the first check to finish and then
	/// sends its own request rather than sharing the first result.
	/// </summary>
	private static readonly SemaphoreSlim CheckLock = new(1, 1);
	private static CancellationTokenSource? _periodicCts;

	/// <summary>Raised on the main thread after a check finishes (success or failure).</summary>
	public static event Action<UpdateCheckResult>? CheckCompleted;

	/// <summary>
	/// Overwritten by every finished check, failures included, so after a failed check HasUpdate
	/// falls back to the version saved in settings.
	/// </summary>
	public static UpdateCheckResult? LastResult { get; private set; }
	public static bool IsChecking { get; private set; }

	/// <summary>
	/// Whether update checking is allowed to run automatically (consent granted
	/// or previously saved to settings).
	/// </summary>
	public static bool IsConsentGiven => LaunchOptions.CheckUpdates || GameSettings.CheckForUpdates;

	static UpdateChecker()
	{
		try
		{
			// The default headers belong to the shared client. Setting them once here keeps later
			// requests from changing a collection that another request may be reading.
			Http.DefaultRequestHeaders.UserAgent.ParseAdd($"Zalteno/{AppVersion.Version}");
			Http.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/html;q=0.9, */*;q=0.8");
		}
		catch { /* header parsing should not throw, but never let it crash startup */ }
	}

	#region DTOs

	private sealed class ReleaseDto
	{
		[JsonPropertyName("tag_name")]
		public string? TagName { get; set; }

		[JsonPropertyName("name")]
		public string? Name { get; set; }

		[JsonPropertyName("html_url")]
		public string? HtmlUrl { get; set; }

		[JsonPropertyName("body")]
		public string? Body { get; set; }

		[JsonPropertyName("published_at")]
		public DateTime? PublishedAt { get; set; }

		[JsonPropertyName("assets")]
		public System.Collections.Generic.List<ReleaseAssetDto>? Assets { get; set; }
	}

	private sealed class ReleaseAssetDto
	{
		[JsonPropertyName("name")]
		public string? Name { get; set; }

		[JsonPropertyName("size")]
		public long Size { get; set; }

		[JsonPropertyName("browser_download_url")]
		public string? BrowserDownloadUrl { get; set; }
	}

	#endregion

	/// <summary>True when the last check (or a previous session) found a newer release, with its version string.</summary>
	public static bool HasUpdate(out string latestVersion)
	{
		var last = LastResult;
		if (last is { Success: true, IsUpdateAvailable: true } && !string.IsNullOrEmpty(last.LatestVersion))
		{
			latestVersion = last.LatestVersion!;
			return true;
		}

		// Otherwise trust a remembered version from a previous session, but
		// only if it is newer than the running build.
		var stored = GameSettings.LatestKnownVersion;
		if (!string.IsNullOrWhiteSpace(stored) && IsNewerThanRunning(stored))
		{
			latestVersion = stored;
			return true;
		}

		latestVersion = string.Empty;
		return false;
	}

	/// <summary>
	/// Run the check. Without consent and without a manual request it only
	/// returns a result that asks for consent.
	/// </summary>
	/// <param name="manualConsent">When true, treat the call as an explicit user request (e.g. <c>update check</c>) even if automatic checks are off.</param>
	public static async Task<UpdateCheckResult> CheckForUpdatesAsync(bool manualConsent = false)
	{
		// A manual request skips the consent test but does not store consent, so automatic checks
		// stay off.
		if (!manualConsent && !IsConsentGiven)
			return UpdateCheckResult.RequireConsent();

		await CheckLock.WaitAsync().ConfigureAwait(false);
		IsChecking = true;
		try
		{
			var result = await QueryReleaseEndpointAsync().ConfigureAwait(false);

			// Set before the settings are written and before the deferred notifications, so a
			// handler that reads LastResult sees this check.
			LastResult = result;

			// Remember the most recent version we heard about, even if it is
			// the same as what we're already running.
			if (result.Success && !string.IsNullOrWhiteSpace(result.LatestVersion))
			{
				// Written only when a release tag came back, so a failed check neither moves the
				// six-hour timer nor clears the known version. The round-trip "o" format is what
				// the periodic loop reads back with RoundtripKind.
				GameSettings.LastUpdateCheckUtc = DateTime.UtcNow.ToString("o");
				GameSettings.LatestKnownVersion = result.LatestVersion;
				GameSettings.Save();
			}

			NotifyCheckCompleted(result);
			// Automatic checks report only an available update. Manual checks also report "up to
			// date" and failures.
			BroadcastResult(result, manualConsent);
			return result;
		}
		catch (Exception ex)
		{
			// A general fallback: QueryReleaseEndpointAsync already turns its own exceptions into
			// failures, so this handles errors raised while saving settings or scheduling the
			// notifications.
			var failure = UpdateCheckResult.Fail(ex.Message);
			LastResult = failure;
			NotifyCheckCompleted(failure);
			BroadcastResult(failure, manualConsent);
			return failure;
		}
		finally
		{
			IsChecking = false;
			CheckLock.Release();
		}
	}

	private static async Task<UpdateCheckResult> QueryReleaseEndpointAsync()
	{
		try
		{
			using var response = await Http.GetAsync(ReleaseApiUrl).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
				return UpdateCheckResult.Fail(
					$"Unexpected response from {ReleaseApiUrl} (HTTP {(int)response.StatusCode}).");

			var payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			var dto = JsonSerializer.Deserialize<ReleaseDto>(payload, JsonOptions);
			// An empty or missing tag counts as "no release" rather than as a version, because an
			// empty version would compare as older than anything.
			if (dto is null || string.IsNullOrWhiteSpace(dto.TagName))
				return UpdateCheckResult.Fail("No release is published right now.");

			var latest = dto.TagName.Trim();
			var (assetUrl, assetName, assetSize) = MatchAsset(dto.Assets);

			return new UpdateCheckResult(
				Success: true,
				ConsentRequired: false,
				IsUpdateAvailable: IsNewerThanRunning(latest),
				CurrentVersion: AppVersion.Version,
				LatestVersion: latest,
				HtmlUrl: string.IsNullOrWhiteSpace(dto.HtmlUrl) ? ReleasePageUrl : dto.HtmlUrl!,
				MatchedAssetUrl: assetUrl,
				MatchedAssetName: assetName,
				MatchedAssetSize: assetSize,
				ReleaseNotes: dto.Body,
				PublishedAt: dto.PublishedAt,
				ErrorMessage: null);
		}
		catch (Exception ex)
		{
			return UpdateCheckResult.Fail("Could not connect to " + ReleaseApiUrl + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Picks the download link for this install. Returns all nulls for an empty list, and otherwise
	/// always returns something, falling back to the first asset.
	/// </summary>
	private static (string? Url, string? Name, long? Size) MatchAsset(
		System.Collections.Generic.List<ReleaseAssetDto>? assets)
	{
		if (assets is null || assets.Count == 0)
			return (null, null, null);

		var isServer = LaunchOptions.Mode == AppMode.Server;
		var osName = OS.GetName().ToLowerInvariant();
		var want = isServer ? "server" : "client";
		// Any OS name containing neither "win" nor "linux" is treated as macOS. Matching is done
		// on substrings, so an asset name that merely contains "windows" will match.
		var os = osName.Contains("win")
			? "windows"
			: osName.Contains("linux")
				? "linux"
				: "macos";

		// First pass: name contains both the mode and the current OS.
		foreach (var asset in assets)
		{
			var name = asset.Name?.ToLowerInvariant() ?? string.Empty;
			if (name.Contains(want) && name.Contains(os))
				return (asset.BrowserDownloadUrl, asset.Name, asset.Size);
		}

		// Second pass: any installer / zip for this OS.
		foreach (var asset in assets)
		{
			var name = asset.Name?.ToLowerInvariant() ?? string.Empty;
			if (name.Contains(os))
				return (asset.BrowserDownloadUrl, asset.Name, asset.Size);
		}

		return (assets[0].BrowserDownloadUrl, assets[0].Name, assets[0].Size);
	}

	private static bool IsNewerThanRunning(string release)
	{
		// Dev builds never claim an update is available.
		return !AppVersion.IsDev && CompareVersions(AppVersion.Version, release) < 0;
	}

	/// <summary>
	/// Compare two dotted version strings, ignoring a leading <c>v</c>.
	/// Numeric components compare as numbers, other present components as
	/// case-insensitive text; a missing component only loses to a positive number.
	/// </summary>
	public static int CompareVersions(string? versionA, string? versionB)
	{
		if (string.IsNullOrWhiteSpace(versionA) && string.IsNullOrWhiteSpace(versionB))
			return 0;
		if (string.IsNullOrWhiteSpace(versionA))
			return -1;
		if (string.IsNullOrWhiteSpace(versionB))
			return 1;

		// Only leading v/V characters are removed. "v1.2.0" and "1.2" compare equal, because a
		// missing part counts as 0 and 0 does not beat a missing part.
		var aParts = versionA!.Trim().TrimStart('v', 'V').Split('.');
		var bParts = versionB!.Trim().TrimStart('v', 'V').Split('.');
		var count = Math.Max(aParts.Length, bParts.Length);

		for (var index = 0; index < count; index++)
		{
			var hasA = index < aParts.Length;
			var hasB = index < bParts.Length;
			var a = 0L;
			var b = 0L;
			// TryParse leaves a at 0 when it fails. Below, that makes a non-numeric trailing part
			// such as "1.2.beta" against "1.2" count as equal.
			var aNumeric = hasA && long.TryParse(aParts[index], out a);
			var bNumeric = hasB && long.TryParse(bParts[index], out b);

			if (aNumeric && bNumeric)
			{
				if (a != b)
					return a.CompareTo(b);
				continue;
			}

			// Both present but not both numeric: compare as text.
			if (hasA && hasB)
			{
				// Applies when either part is non-numeric, so "10" against "rc1" compares as text
				// and gives an order by character code, not by number.
				var cmp = string.Compare(aParts[index], bParts[index], StringComparison.OrdinalIgnoreCase);
				if (cmp != 0)
					return cmp;
				continue;
			}

			if (hasA)
			{
				if (a > 0)
					return 1;
				continue;
			}

			// hasA is false here, so only B has a part at this index; a leftover positive number
			// makes B the newer one. Example: "1.2" < "1.2.1", but "1.2" == "1.2.0".
			if (hasB && b > 0)
				return -1;
		}

		return 0;
	}

	/// <summary>Print the result to the Godot console, the server console and the HUD chat log.</summary>
	private static void BroadcastResult(UpdateCheckResult result, bool manual)
	{
		// Deferred to the main thread because console and HUD nodes must not be touched from the
		// background task that may finish the check.
		Callable.From(() =>
		{
			if (result.IsUpdateAvailable)
			{
				var header = $"[Update] *** NEW VERSION AVAILABLE: {result.LatestVersion} (current: {AppVersion.Version}) ***\n" +
				             $"[Update] Release page: {result.HtmlUrl}";
				if (!string.IsNullOrEmpty(result.MatchedAssetUrl))
					header += "\n[Update] Download: " + result.MatchedAssetUrl;

				GD.Print(header);
				Server.ServerConsole.Instance?.Write(header);
				Client.SessionHud.Instance?.AppendChatMarkup(
					$"[color=gold][lb]Update][/color] New version [b]{result.LatestVersion}[/b] is available! (Current: {AppVersion.Version})\n[url={result.HtmlUrl}]{result.HtmlUrl}[/url]",
					$"[Update] New version {result.LatestVersion} is available! (Current: {AppVersion.Version}) {result.HtmlUrl}");
			}
			else if (manual)
			{
				if (result.Success)
				{
					var upToDate = $"[Update] You are running the latest version ({AppVersion.Version}).";
					GD.Print(upToDate);
					Server.ServerConsole.Instance?.Write(upToDate);
					Client.SessionHud.Instance?.AppendChatLog(upToDate);
				}
				else
				{
					var failure = $"[Update] Check failed: {result.ErrorMessage}";
					GD.PrintErr(failure);
					Server.ServerConsole.Instance?.Write(failure);
					Client.SessionHud.Instance?.AppendChatMarkup(
						"[color=red]" + Client.MessageLogView.Escape(failure) + "[/color]",
						failure);
				}
			}
		}).CallDeferred();
	}

	private static void NotifyCheckCompleted(UpdateCheckResult result)
	{
		// Deferred so subscribers run on the main thread even when the check
		// completed from a background task (e.g. the periodic checker).
		Callable.From(() => CheckCompleted?.Invoke(result)).CallDeferred();
	}

	/// <summary>
	/// Record the consent choice and persist it. The prompt is marked as
	/// answered either way.
	/// </summary>
	public static void SetConsent(bool agreed)
	{
		GameSettings.CheckForUpdates = agreed;
		GameSettings.UpdateConsentAsked = true;
		GameSettings.Save();

		// Kick off a background check right away once the user agrees.
		if (agreed && LastResult is null)
			_ = CheckForUpdatesAsync(manualConsent: false);
	}

	public static string GetStatusSummary()
	{
		var known = HasUpdate(out var latest);
		var check = IsConsentGiven ? "Enabled" : "Disabled (type 'update enable' to turn on)";
		var last = string.IsNullOrEmpty(GameSettings.LastUpdateCheckUtc) ? "Never" : GameSettings.LastUpdateCheckUtc;
		var summary =
			$"Current version:   {AppVersion.Version}\n" +
			$"Update checking:   {check}\n" +
			$"Last checked:      {last}\n" +
			$"Latest known:      {(string.IsNullOrEmpty(latest) ? "(unknown)" : latest)}";

		if (known)
			summary += "\n[!] A newer version (" + latest + ") is available at " + ReleasePageUrl;

		return summary;
	}

	/// <summary>Background task that re-checks at most once every six hours while enabled.</summary>
	public static void StartPeriodicChecker()
	{
		// Calling this twice is a no-op. Stop clears the token source so that a later Start can
		// begin a new loop.
		if (_periodicCts != null)
			return;

		_periodicCts = new CancellationTokenSource();
		_ = PeriodicLoopAsync(_periodicCts.Token);
	}

	public static void StopPeriodicChecker()
	{
		_periodicCts?.Cancel();
		_periodicCts?.Dispose();
		_periodicCts = null;
	}

	private static async Task PeriodicLoopAsync(CancellationToken cancel)
	{
		try
		{
			// Stagger the first check past startup.
			await Task.Delay(TimeSpan.FromSeconds(3), cancel).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		while (!cancel.IsCancellationRequested)
		{
			if (IsConsentGiven)
			{
				var lastCheck = false;
				var storedTime = GameSettings.LastUpdateCheckUtc;
				// A timestamp that is missing or cannot be parsed counts as "never checked" and
				// causes an immediate check.
				if (string.IsNullOrEmpty(storedTime) ||
				    !DateTime.TryParse(storedTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastTime))
				{
					lastCheck = true;
				}
				else
				{
					// Uses the saved time, so checks are spaced across restarts: if the last check
					// was 5 hours before launch, the first pass skips, and the loop then waits a
					// further 6 hours.
					var elapsed = DateTime.UtcNow - lastTime;
					if (elapsed >= TimeSpan.FromHours(6))
						lastCheck = true;
				}

				if (lastCheck)
					await CheckForUpdatesAsync(manualConsent: false).ConfigureAwait(false);
			}

			try
			{
				// The loop wakes every six hours whether or not it checked, so consent granted in
				// between is noticed only on the next wake-up, unless SetConsent has already
				// started a check.
				await Task.Delay(TimeSpan.FromHours(6), cancel).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}
}
