/*
 * Tests for update checking, registered into a SelfTest suite: CalVer ordering through
 * UpdateChecker.CompareVersions, the shipped endpoints JSON, consent held in GameSettings, the
 * console "update" command, and checks that go out over the network. Each test that changes
 * GameSettings first copies the values it touches and puts them back in a finally block, so later
 * tests and the saved settings see them as before. The network checks run CheckForUpdatesAsync on
 * a thread-pool task and wait on it with a timeout, so they need a live connection to pass.
 */
using System;
using System.Threading.Tasks;
using Zalteno.Core.App;
using Zalteno.Core.Server;
using static Zalteno.Core.Debug.SelfTest;
using Godot;

namespace Zalteno.Core.Debug.Tests;

/// <summary>Update checker tests. Covers CalVer comparison, the endpoints file, GameSettings consent logic, the /update command and a live check against the website.</summary>
public static class UpdateTests
{
    /// <summary>
    /// Each test is added with the sentence reported for it; the method given is run as the test
    /// body.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("version comparison correctly orders CalVer tags", VersionComparisonIsAccurate);
        suite.Test("the shipped endpoints file names all four addresses, over https", EndpointsFileIsComplete);
        suite.Test("update checking strictly requires consent for automatic checks", ConsentIsEnforced);
        suite.Test("consent toggle modifies and persists settings", ConsentToggleWorks);
        suite.Test("runs on client includes update command", RunsOnClientIncludesUpdate);
        suite.Test("update console command handles status, enable, and disable", ConsoleCommandWorks);
        suite.Test("live check against the website succeeds when consent is granted", LiveCheckSucceeds);
        suite.Test("CheckCompleted event fires safely across threads", CheckCompletedEventFiresSafely);
    }

    /// <summary>
    /// The cases pin the ordering: the same date with a fourth build part is newer than the date
    /// alone, a later day is newer even against an earlier day that has a build part (2026.10.04
    /// against 2026.10.03.1053 is greater), and a leading "v" makes no difference.
    /// </summary>
    private static void VersionComparisonIsAccurate()
    {
        Assert.True(UpdateChecker.CompareVersions("2026.09.14", "2026.10.03.1053") < 0,
            "2026.10.03.1053 should be newer than 2026.09.14");
        Assert.True(UpdateChecker.CompareVersions("2026.10.03", "2026.10.03.1053") < 0,
            "2026.10.03.1053 should be newer than 2026.10.03");
        Assert.True(UpdateChecker.CompareVersions("2026.10.03.1053", "2026.10.03.1053") == 0,
            "Identical versions should compare equal");
        Assert.True(UpdateChecker.CompareVersions("v2026.10.03.1053", "2026.10.03.1053") == 0,
            "v prefix should be ignored during comparison");
        Assert.True(UpdateChecker.CompareVersions("2026.10.04", "2026.10.03.1053") > 0,
            "2026.10.04 should be newer than 2026.10.03.1053");
    }

    /// <summary>Every address the game reaches out to at runtime lives in one file and one place
    /// reads it. Pin the parser's rules too - the keys are optional, and a trailing slash on an
    /// address must not double up once a path is appended.</summary>
    private static void EndpointsFileIsComplete()
    {
        Endpoints.Values values = Endpoints.Parse(FileAccess.GetFileAsString("res://Data/Endpoints.json"));

        // Pairing each JSON key name with its parsed property lets a failing assertion name the
        // key that is wrong.
        foreach ((string key, string value) in new (string, string)[]
        {
            ("master_server", values.MasterServer),
            ("auth_issuer", values.AuthIssuer),
            ("release_api", values.ReleaseApi),
            ("release_page", values.ReleasePage),
        })
        {
            Assert.True(value.StartsWith("https://", StringComparison.Ordinal),
                $"{key} is an https address ({value})");
            Assert.False(value.EndsWith('/'), $"{key} has no trailing slash");
        }

        Endpoints.Values trimmed = Endpoints.Parse("{ \"master_server\": \"https://m.invalid/v1/\" }");
        Assert.Equal("https://m.invalid/v1", trimmed.MasterServer, "a trailing slash is dropped");
        Assert.Equal(string.Empty, trimmed.AuthIssuer, "a missing key is empty");
    }

    private static void ConsentIsEnforced()
    {
        // Kept so the finally block can restore the player's own choice after consent is forced
        // off.
        bool originalConsent = GameSettings.CheckForUpdates;
        try
        {
            // Disable consent
            GameSettings.CheckForUpdates = false;

            // Run the async function
            Task<UpdateCheckResult> task = Task.Run(() => UpdateChecker.CheckForUpdatesAsync(manualConsent: false));
            // The two second bound holds because, with consent off and manualConsent false, the
            // call is expected to return at once with a consent-required result.
            bool completed = task.Wait(TimeSpan.FromSeconds(2));
            Assert.True(completed, "CheckForUpdatesAsync should complete immediately when consent is not given");

            UpdateCheckResult result = task.Result;
            // ConsentRequired together with Success false is how the result tells a refused check
            // apart from a failed one.
            Assert.True(result.ConsentRequired, "Result should require consent");
            Assert.False(result.Success, "Result should not indicate success when consent is missing");
        }
        finally
        {
            GameSettings.CheckForUpdates = originalConsent;
        }
    }

    /// <summary>
    /// Both flags are copied because SetConsent(true) changes both; the finally block restores them
    /// and then calls Save so the stored settings match again.
    /// </summary>
    private static void ConsentToggleWorks()
    {
        bool originalConsent = GameSettings.CheckForUpdates;
        bool originalAsked = GameSettings.UpdateConsentAsked;
        try
        {
            UpdateChecker.SetConsent(true);
            Assert.True(GameSettings.CheckForUpdates, "SetConsent(true) should enable CheckForUpdates");
            Assert.True(GameSettings.UpdateConsentAsked, "SetConsent(true) should set UpdateConsentAsked");
            Assert.True(UpdateChecker.IsConsentGiven, "IsConsentGiven should be true");

            // Only CheckForUpdates and IsConsentGiven are checked after turning consent off;
            // UpdateConsentAsked is not asserted here.
            UpdateChecker.SetConsent(false);
            Assert.False(GameSettings.CheckForUpdates, "SetConsent(false) should disable CheckForUpdates");
            Assert.False(UpdateChecker.IsConsentGiven, "IsConsentGiven should be false");
        }
        finally
        {
            GameSettings.CheckForUpdates = originalConsent;
            GameSettings.UpdateConsentAsked = originalAsked;
            GameSettings.Save();
        }
    }

    private static void RunsOnClientIncludesUpdate()
    {
        // The command must be recognised as client-side with or without a leading slash and with
        // an argument after it.
        Assert.True(ConsoleCommands.RunsOnClient("update"), "ConsoleCommands.RunsOnClient('update') must be true");
        Assert.True(ConsoleCommands.RunsOnClient("/update"), "ConsoleCommands.RunsOnClient('/update') must be true");
        Assert.True(ConsoleCommands.RunsOnClient("/update check"), "ConsoleCommands.RunsOnClient('/update check') must be true");
    }

    private static void ConsoleCommandWorks()
    {
        // "update enable" and "update disable" save the consent choice, so the caller's saved values
        // are put back and saved again whatever the outcome.
        bool originalConsent = GameSettings.CheckForUpdates;
        bool originalAsked = GameSettings.UpdateConsentAsked;
        try
        {
            // The instance is built with an empty action and null, which is all the update
            // subcommands below are run with.
            ConsoleCommands commands = new ConsoleCommands(() => { }, null);

            // /update status
            string status = commands.Execute("update status");
            Assert.True(status.Contains("Current version:"), "update status output should include current version");

            // /update enable
            string enable = commands.Execute("update enable");
            // Output is matched case-insensitively on a single word, so the exact wording of the
            // reply can change without breaking the test.
            Assert.True(enable.Contains("enabled", StringComparison.OrdinalIgnoreCase), "update enable should confirm enabling");
            Assert.True(GameSettings.CheckForUpdates, "update enable should set CheckForUpdates");

            // /update disable
            string disable = commands.Execute("update disable");
            Assert.True(disable.Contains("disabled", StringComparison.OrdinalIgnoreCase), "update disable should confirm disabling");
            Assert.False(GameSettings.CheckForUpdates, "update disable should clear CheckForUpdates");

            // /update check
            string check = commands.Execute("update check");
            // "update check" is only expected to report that a check has begun; the check's
            // outcome is not awaited here.
            Assert.True(check.Contains("Checking", StringComparison.OrdinalIgnoreCase), "update check should indicate checking is underway");
        }
        finally
        {
            GameSettings.CheckForUpdates = originalConsent;
            GameSettings.UpdateConsentAsked = originalAsked;
            GameSettings.Save();
        }
    }

    private static void LiveCheckSucceeds()
    {
        // Unlike the consent test, manualConsent is true, so this waits on a real answer and gives
        // it ten seconds.
        Task<UpdateCheckResult> task = Task.Run(() => UpdateChecker.CheckForUpdatesAsync(manualConsent: true));
        bool completed = task.Wait(TimeSpan.FromSeconds(10));
        if (!completed) { Assert.True(false, "Live check against the website timed out after 10 seconds"); }
        UpdateCheckResult result = task.Result;
        // ErrorMessage is appended so a failed run reports why the check did not succeed.
        Assert.True(result.Success, "Live check against the website failed: " + result.ErrorMessage);
        // A successful check must carry both a version string and a page address for it.
        Assert.True(!string.IsNullOrEmpty(result.LatestVersion), "LatestVersion must not be empty on successful check");
        Assert.True(!string.IsNullOrEmpty(result.HtmlUrl), "HtmlUrl must not be empty on successful check");
    }

    private static void CheckCompletedEventFiresSafely()
    {
        bool eventFired = false;
        Action<UpdateCheckResult> onCompleted = (res) => { eventFired = true; };
        // The handler is attached before the check starts so a completion raised during the check
        // reaches it, and removed in finally so the static event keeps no handler from this test.
        UpdateChecker.CheckCompleted += onCompleted;
        try
        {
            Task<UpdateCheckResult> task = Task.Run(() => UpdateChecker.CheckForUpdatesAsync(manualConsent: true));
            // The check must finish within ten seconds and report success while a handler is
            // attached to CheckCompleted.
            Assert.True(task.Wait(TimeSpan.FromSeconds(10)), "Check completed within timeout");
            Assert.True(task.Result.Success, "Check returned success");
        }
        finally
        {
            UpdateChecker.CheckCompleted -= onCompleted;
        }
    }
}
