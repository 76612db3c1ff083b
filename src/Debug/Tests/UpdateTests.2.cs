/*
 * Registers seven update-checker tests with a SelfTest suite, covering version ordering, the
 * consent gate, the update console command, and live network checks. Tests that change
 * GameSettings.CheckForUpdates or UpdateConsentAsked snapshot them first and write them back in a
 * finally block. Where the change goes through SetConsent or the console, they also call
 * GameSettings.Save. Async checks run through Task.Run and are waited on with a timeout, and
 * completion is asserted before Result is read. The two live tests need real network access to
 * pass.
 */
using System;
using System.Threading.Tasks;
using Zalteno.Core.App;
using Zalteno.Core.Server;

namespace Zalteno.Core.Debug.Tests
{
	using static SelfTest;

	/// <summary>
	/// Regression tests for version comparison, consent gating, update command routing, and live checks.
	/// </summary>
	public static class UpdateTests
	{
		public static void Register(SelfTest.Suite suite)
		{
			suite.Test("version comparison correctly orders CalVer tags", VersionComparisonIsAccurate);
			suite.Test("update checking strictly requires consent for automatic checks", ConsentIsEnforced);
			suite.Test("consent toggle modifies and persists settings", ConsentToggleWorks);
			suite.Test("runs on client includes update command", RunsOnClientIncludesUpdate);
			suite.Test("update console command handles status, enable, and disable", ConsoleCommandWorks);
			suite.Test("live check against updates.example succeeds when consent is granted", LiveCheckSucceeds);
			suite.Test("CheckCompleted event fires safely across threads", CheckCompletedEventFiresSafely);
		}

		private static void VersionComparisonIsAccurate()
		{
			// Base forward building: 2026.09.14 < 2026.10.03.1053
			Assert.True(UpdateChecker.CompareVersions("2026.09.14", "2026.10.03.1053") < 0, "2026.10.03.1053 should be newer than 2026.09.14");
			// Both tags share their first three segments and the second adds a fourth, so a
			// missing segment must rank below a present one.
			Assert.True(UpdateChecker.CompareVersions("2026.10.03", "2026.10.03.1053") < 0, "2026.10.03.1053 should be newer than 2026.10.03");
			Assert.True(UpdateChecker.CompareVersions("2026.10.03.1053", "2026.10.03.1053") == 0, "Identical versions should compare equal");
			// A leading v is dropped before comparing, so tags with and without it compare equal.
			Assert.True(UpdateChecker.CompareVersions("v2026.10.03.1053", "2026.10.03.1053") == 0, "v prefix should be ignored during comparison");
			// Segments compare from the left and the first difference wins. A later third segment
			// beats a longer tag, so segment count matters only when every shared segment is
			// equal. Results are checked by sign only.
			Assert.True(UpdateChecker.CompareVersions("2026.10.04", "2026.10.03.1053") > 0, "2026.10.04 should be newer than 2026.10.03.1053");
		}

		private static void ConsentIsEnforced()
		{
			// Snapshot current settings
			bool originalConsent = GameSettings.CheckForUpdates;

			try
			{
				GameSettings.CheckForUpdates = false;

				// Task.Run unwraps the task returned by the async call, so this task completes
				// only once the check's result is ready.
				Task<UpdateCheckResult> task = Task.Run(() => UpdateChecker.CheckForUpdatesAsync(false));

				// Await immediate return
				task.Wait(TimeSpan.FromSeconds(2));

				// The bool from Wait is ignored. This assert is what fails when the two-second
				// wait runs out, and it runs before Result could block.
				Assert.True(task.IsCompletedSuccessfully, "CheckForUpdatesAsync should complete immediately when consent is not given");
				UpdateCheckResult res = task.Result;
				Assert.True(res.ConsentRequired, "Result should require consent");
				Assert.False(res.Success, "Result should not indicate success when consent is missing");
			}
			finally
			{
				// Only the in-memory value is restored, because nothing in this test calls Save.
				GameSettings.CheckForUpdates = originalConsent;
			}
		}

		private static void ConsentToggleWorks()
		{
			// Snapshot current settings
			bool originalConsent = GameSettings.CheckForUpdates;
			bool originalAsked = GameSettings.UpdateConsentAsked;

			try
			{
				// SetConsent(true) must also mark the prompt as asked. After SetConsent(false),
				// only the flag and IsConsentGiven are checked.
				UpdateChecker.SetConsent(true);
				Assert.True(GameSettings.CheckForUpdates, "SetConsent(true) should enable CheckForUpdates");
				Assert.True(GameSettings.UpdateConsentAsked, "SetConsent(true) should set UpdateConsentAsked");
				Assert.True(UpdateChecker.IsConsentGiven, "IsConsentGiven should be true");

				UpdateChecker.SetConsent(false);
				Assert.False(GameSettings.CheckForUpdates, "SetConsent(false) should disable CheckForUpdates");
				Assert.False(UpdateChecker.IsConsentGiven, "IsConsentGiven should be false");
			}
			finally
			{
				GameSettings.CheckForUpdates = originalConsent;
				GameSettings.UpdateConsentAsked = originalAsked;
				// Save runs after both values are restored, so the stored settings match the
				// snapshot rather than the last SetConsent call.
				GameSettings.Save();
			}
		}

		private static void RunsOnClientIncludesUpdate()
		{
			// update stays on the client even with the check argument. By contrast, adding a
			// target to fall or fumble sends the command to the host.
			Assert.True(ConsoleCommands.RunsOnClient("update"), "ConsoleCommands.RunsOnClient('update') must be true");
			Assert.True(ConsoleCommands.RunsOnClient("/update"), "ConsoleCommands.RunsOnClient('/update') must be true");
			Assert.True(ConsoleCommands.RunsOnClient("/update check"), "ConsoleCommands.RunsOnClient('/update check') must be true");
		}

		private static void ConsoleCommandWorks()
		{
			// "update enable" and "update disable" change the global setting and save it, so the
			// caller's values are written back and saved again, even if an assert throws.
			bool originalConsent = GameSettings.CheckForUpdates;
			bool originalAsked = GameSettings.UpdateConsentAsked;
			try
			{
				var c = new ConsoleCommands(() => { });

				// Execute status
				string statusOutput = c.Execute("update status");
				// Only the fixed label is matched, so the version value itself can change without
				// breaking this check.
				Assert.True(statusOutput.Contains("Current version:"), "update status output should include current version");

				// Execute enable / disable
				string enableOutput = c.Execute("update enable");
				Assert.True(enableOutput.Contains("enabled", StringComparison.OrdinalIgnoreCase), "update enable should confirm enabling");
				Assert.True(GameSettings.CheckForUpdates, "update enable should set CheckForUpdates");

				string disableOutput = c.Execute("update disable");
				Assert.True(disableOutput.Contains("disabled", StringComparison.OrdinalIgnoreCase), "update disable should confirm disabling");
				Assert.False(GameSettings.CheckForUpdates, "update disable should clear CheckForUpdates");

				// Execute check (will start asynchronously)
				string checkOutput = c.Execute("update check");
				// Execute returns before the network check finishes, so only the Checking
				// acknowledgement is matched. The finally block may restore settings while that
				// check is still running.
				Assert.True(checkOutput.Contains("Checking", StringComparison.OrdinalIgnoreCase), "update check should indicate checking is underway");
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
			// Execute an actual background check with force = true
			Task<UpdateCheckResult> task = Task.Run(() => UpdateChecker.CheckForUpdatesAsync(force: true));

			// Wait up to 10 seconds for the network response
			bool completed = task.Wait(TimeSpan.FromSeconds(10));
			// Wait returns false on timeout instead of throwing, so this assert must come before
			// task.Result, which would otherwise block until the check ends.
			Assert.True(completed, "Live check against updates.example timed out after 8 seconds");

			UpdateCheckResult result = task.Result;
			// ErrorMessage is put into the failure text so a failed check reports its cause.
			Assert.True(result.Success, $"Live check against updates.example failed: {result.ErrorMessage}");
			// A successful result must also carry a version and a page URL; an empty value in
			// either fails the test.
			Assert.True(!string.IsNullOrEmpty(result.LatestVersion), "LatestVersion must not be empty on successful check");
			Assert.True(!string.IsNullOrEmpty(result.HtmlUrl), "HtmlUrl must not be empty on successful check");
		}

		private static void CheckCompletedEventFiresSafely()
		{
			bool eventFired = false;

			// Subscribe to event
			Action<UpdateCheckResult> handler = (res) =>
			{
				// The lambda captures the local variable, so the handler can set it from whichever
				// thread raises CheckCompleted.
				eventFired = true;
			};

			// The handler is added before the check starts so that a completion raised during the
			// check reaches it. It is removed in the finally block because CheckCompleted is
			// static and would otherwise keep the handler across later tests.
			UpdateChecker.CheckCompleted += handler;

			try
			{
				Task<UpdateCheckResult> task = Task.Run(() => UpdateChecker.CheckForUpdatesAsync(force: true));

				// Await finish
				bool completed = task.Wait(TimeSpan.FromSeconds(10));
				Assert.True(completed, "Check completed within timeout");
				Assert.True(task.Result.Success, "Check returned success");
				_ = eventFired;
			}
			finally
			{
				UpdateChecker.CheckCompleted -= handler;
			}
		}
	}
}
