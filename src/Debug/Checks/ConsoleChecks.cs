/*
 * Runs a headless self-test pass when the game is launched with the --consolecheck flag, then
 * reports how many checks passed and failed. It builds real UI and gameplay objects outside the
 * scene tree and drives them directly: the server console, the session HUD chat, the message log,
 * the tab completer, the console command parser, the player's attack controller, the knockback
 * maths and animal records. Every assertion goes through one local Check closure that counts
 * results. HoldAttackChecks and KnockbackChecks receive that same closure as a delegate, so their
 * results land in the same totals. Checks run strictly in order, and some depend on earlier ones:
 * the time, day and year commands share one ConsoleCommands instance whose date and time carry
 * over from check to check. The exit code is 0 only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client;
using Zalteno.Core.Combat;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Server;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Holds no state of its own. The pass and fail counters are locals of TryRun, so every run starts
/// from zero.
/// </summary>
public static class ConsoleChecks
{
    /// <summary>Run the headless checks when started with --consolecheck. Returns false
    /// on a normal game launch.</summary>
    public static bool TryRun(out int exitCode)
    {
        // An out parameter must be assigned on every return path, including the early return for a
        // normal launch.
        exitCode = 0;
        // Merges the engine's own arguments with the user arguments passed after a `--` separator,
        // so the flag is found in either position. Contains is an exact element match, so a
        // variant such as "--consolecheck=1" would not trigger the checks.
        string[] cmdline = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray();
        if (!cmdline.Contains("--consolecheck")) return false;

        // These counters are captured and mutated by the Check local function below, and the final
        // summary and exit code are computed from them.
        int passed = 0;
        int failed = 0;
        // A failing check only logs to stderr and increments the failure count. Nothing throws, so
        // every later check still runs and the summary reflects the whole suite.
        void Check(string what, bool ok)
        {
            if (ok) { passed++; GD.Print("CHECK ok    " + what); }
            else { failed++; GD.PrintErr("CHECK FAIL  " + what); }
        }

        GD.Print("[consolecheck] Running console history & font checks...");

        // 1) Verify fonts and themes are loaded
        Check("FontConsole (Inconsolata) loaded", UiKit.FontConsole != null);
        Check("FontUiRegular (Rajdhani) loaded", UiKit.FontUiRegular != null);
        Check("FontHud (Oxanium) loaded", UiKit.FontHud != null);
        Check("FontLore (Bitter) loaded", UiKit.FontLore != null);
        Check("FontLoreItalic (Bitter Italic) loaded", UiKit.FontLoreItalic != null);
        Check("ThemeSmall loaded", UiKit.ThemeSmall != null);
        // The null-conditional makes a missing theme compare null == 17, which is false. The check
        // is counted as a failure instead of throwing a NullReferenceException.
        Check("ThemeSmall default_font_size is 17", UiKit.ThemeSmall?.DefaultFontSize == 17);
        Check("ThemeNormal loaded", UiKit.ThemeNormal != null);
        Check("ThemeNormal default_font_size is 20", UiKit.ThemeNormal?.DefaultFontSize == 20);
        Check("ThemeLarge loaded", UiKit.ThemeLarge != null);
        Check("ThemeLarge default_font_size is 23", UiKit.ThemeLarge?.DefaultFontSize == 23);

        // 2) Dedicated Server Console check
        var serverTest = new ServerConsole { OnShutdownRequested = () => { } };
        // BuildWindowConsole must run before InputField and LogField are read, because those
        // controls are created by it. The console itself never joins a scene tree here.
        serverTest.BuildWindowConsole();
        var serverInput = serverTest.InputField;
        Check("ServerConsole line edit exists", serverInput != null);
        // The `== true` comparison turns a null field into a failed check rather than an
        // exception. The same pattern is used for every nullable control below.
        Check("ServerConsole input font override set", serverInput?.HasThemeFontOverride("font") == true);
        Check("ServerConsole input font size is 16", serverInput?.GetThemeFontSize("font_size") == 16);
        Check("ServerConsole log font override set", serverTest.LogField?.HasThemeFontOverride("normal_font") == true);

        // If the input field is missing, this whole block is skipped. Its checks then count
        // neither as passes nor as failures, so the pass total simply drops.
        if (serverInput != null)
        {
            // Submitting 60 commands against a 50-entry cap should drop the oldest 10. That leaves
            // History[0] as "cmd_11" and History[49] as "cmd_60", which are the indices checked
            // next.
            for (int i = 1; i <= 60; i++)
                serverTest.OnSubmitted($"cmd_{i}");

            Check("ServerConsole history capped at 50 commands", serverTest.History.Count == 50);
            Check("ServerConsole history starts from command 11", serverTest.History[0] == "cmd_11");
            Check("ServerConsole history ends at command 60", serverTest.History[49] == "cmd_60");

            // Test arrow history navigation
            serverInput.Text = "my draft";

            // Recall Up (Previous)
            serverTest.RecallHistory(-1);
            Check("ServerConsole Up recalls latest command", serverInput.Text == "cmd_60");

            serverTest.RecallHistory(-1);
            Check("ServerConsole Up recalls previous command", serverInput.Text == "cmd_59");

            // Recall Down (Next)
            serverTest.RecallHistory(1);
            Check("ServerConsole Down recalls next command", serverInput.Text == "cmd_60");

            serverTest.RecallHistory(1);
            Check("ServerConsole Down past latest restores stashed input", serverInput.Text == "my draft");

            // Sixty Up presses is more than the 50 stored entries. Ending on "cmd_11" shows
            // navigation clamps at the oldest entry instead of wrapping around to the newest.
            for (int i = 0; i < 60; i++)
                serverTest.RecallHistory(-1);
            Check("ServerConsole Up clamps to oldest command", serverInput.Text == "cmd_11");

            // Likewise, sixty Down presses must stop at the stashed draft rather than cycling back
            // into history.
            for (int i = 0; i < 60; i++)
                serverTest.RecallHistory(1);
            Check("ServerConsole Down clamps to stashed input", serverInput.Text == "my draft");

            // Verify "clear" and "cls"
            serverTest.Write("A line before clear");
            // GetParsedText returns the log with BBCode tags stripped, so its length measures
            // visible text only. A null LogField yields null > 0, which is false.
            Check("ServerConsole log has text before clear", serverTest.LogField?.GetParsedText().Length > 0);
            // Run executes a command line directly. Both "clear" and its alias "cls" are expected
            // to empty the visible log.
            serverTest.Run("clear");
            Check("ServerConsole log is empty after clear command", serverTest.LogField?.GetParsedText().Length == 0);

            serverTest.Write("A line before cls");
            serverTest.Run("cls");
            Check("ServerConsole log is empty after cls alias", serverTest.LogField?.GetParsedText().Length == 0);
        }

        serverTest.QueueFree();

        // 3) Session HUD Chat check
        var hud = new SessionHud
        {
            Session = null,
            OnLeave = () => { },
            OnSettings = () => { }
        };
        // The HUD is built with no Session, so everything below expects chat, history and the log
        // to work without a live session.
        hud.BuildChat();

        var hudInput = hud.ChatInput;
        Check("SessionHud chat input exists", hudInput != null);

        if (hudInput != null)
        {
            // Same arithmetic as the server console: 60 slash commands against a cap of 50 leaves
            // "/time 11" through "/time 60".
            for (int i = 1; i <= 60; i++)
                hud.SubmitChat($"/time {i}");

            Check("SessionHud command history capped at 50", hud.CommandHistory.Count == 50);
            Check("SessionHud command history starts at command 11", hud.CommandHistory[0] == "/time 11");
            Check("SessionHud command history ends at command 60", hud.CommandHistory[49] == "/time 60");

            // The chat is opened with empty text first, and then the unsent draft is typed in.
            // That draft should come back after stepping Down past the newest entry.
            hud.OpenChat("");
            hudInput.Text = "/unsubmitted";

            // Recall Up
            hud.RecallChatHistory(-1);
            Check("SessionHud Up recalls latest command", hudInput.Text == "/time 60");

            hud.RecallChatHistory(-1);
            Check("SessionHud Up recalls previous command", hudInput.Text == "/time 59");

            // Recall Down
            hud.RecallChatHistory(1);
            Check("SessionHud Down recalls next command", hudInput.Text == "/time 60");

            hud.RecallChatHistory(1);
            Check("SessionHud Down past latest restores stashed input", hudInput.Text == "/unsubmitted");

            for (int i = 0; i < 60; i++)
                hud.RecallChatHistory(-1);
            Check("SessionHud Up clamps to oldest command", hudInput.Text == "/time 11");

            for (int i = 0; i < 60; i++)
                hud.RecallChatHistory(1);
            Check("SessionHud Down clamps to stashed input", hudInput.Text == "/unsubmitted");

            // Verify /clear and /cls clear the message log
            hud.AppendChatLog("A line before /clear");
            // Log is the HUD's MessageLogView, and Count is the number of entries it holds,
            // visible or not.
            Check("SessionHud log has entry before /clear", hud.Log.Count > 0);
            // Unlike the server console's bare words, the chat forms are slash commands. Both
            // "/clear" and "/cls" are expected to empty the message log.
            hud.SubmitChat("/clear");
            Check("SessionHud log is empty after /clear", hud.Log.Count == 0);

            hud.AppendChatLog("A line before /cls");
            hud.SubmitChat("/cls");
            Check("SessionHud log is empty after /cls", hud.Log.Count == 0);

            hud.CloseChat();
        }

        hud.QueueFree();

        // 4) Chat and Announcement display check
        serverTest = new ServerConsole { OnShutdownRequested = () => { } };
        serverTest.BuildWindowConsole();

        // Simulate that someone says something in chat
        serverTest.Write("<Survivor123> Hello server!");
        Check("ServerConsole receives player chat", serverTest.LogField?.GetParsedText().Contains("<Survivor123> Hello server!") == true);

        // Simulate that someone joins the game
        serverTest.Write("* Survivor123 joined the game.");
        Check("ServerConsole receives player join notice", serverTest.LogField?.GetParsedText().Contains("* Survivor123 joined the game.") == true);

        // Check timestamp formatting with sv-SE (HH:mm:ss)
        var svCulture = CultureInfo.GetCultureInfo("sv-SE");
        // A fixed clock value makes the formatted output deterministic. The Swedish culture uses a
        // 24-hour HH:mm:ss pattern, so the expected stamp is "10:32:27".
        DateTime svTime = new DateTime(2026, 9, 7, 10, 32, 27);

        Check("ServerConsole.FormatTimestamp with sv-SE produces HH:mm:ss", ServerConsole.FormatTimestamp(svTime, svCulture) == "10:32:27");
        Check("ServerConsole.FormatLine produces '[HH:mm:ss] message' for sv-SE", ServerConsole.FormatLine("Server starting", svTime, svCulture) == "[10:32:27] Server starting");
        // A line that already starts with a bracketed timestamp is expected to pass through
        // unchanged instead of gaining a second stamp.
        Check("ServerConsole.FormatLine does not double-stamp already timestamped lines", ServerConsole.FormatLine("[10:32:27] Server starting", svTime, svCulture) == "[10:32:27] Server starting");

        var rtl = serverTest.LogField;
        string parsed = rtl?.GetParsedText();

        // Without RegexOptions.Multiline, ^ anchors to the start of the whole parsed text. The
        // chat line must therefore be the first one in the log, and its timestamp must be exactly
        // two digits per field.
        Check("ServerConsole output lines begin with [HH:mm:ss] timestamp", System.Text.RegularExpressions.Regex.IsMatch(parsed ?? "", @"^\[\d{2}:\d{2}:\d{2}\] <Survivor123> Hello server!"));

        // The console's colouring: a dead server reads as red in the log, while
        // ordinary chat is left uncoloured so a word in it can't paint the line.
        string fatalLine = ServerConsole.ToMarkup("[10:32:27] FATAL: Could not listen on port 27015");
        Check("ServerConsole colours errors red", fatalLine.Contains("[color=#ff6b6b]FATAL"));
        Check("ServerConsole dims the timestamp", fatalLine.StartsWith("[color=#6b7280][lb]10:32:27][/color]"));
        Check("ServerConsole colours the [Tag] prefix", ServerConsole.ToMarkup("[10:32:27] [Update] Up to date (1.0).").Contains("[color=#6cb6d9][lb]Update][/color]"));
        // This chat line contains the word "error" and a literal "[b]". It must not pick up the
        // error colour, which shows that colouring is not driven by words inside chat text.
        Check("ServerConsole does not colour chat text by its words",
            !ServerConsole.ToMarkup("[10:32:27] <Bob> this error is fake [b]").Contains("#ff6b6b"));

        serverTest.QueueFree();

        // 5) `time` console command parsing
        var timeCmds = new ConsoleCommands(() => { }, null);
        Check("time 20 -> 20:00", timeCmds.Execute("time 20") == "Time changed to 20:00.");
        Check("time 1 -> 01:00", timeCmds.Execute("time 1") == "Time changed to 01:00.");
        Check("time 1:50 -> 01:50", timeCmds.Execute("time 1:50") == "Time changed to 01:50.");
        // Bare digits appear to be split as hours and minutes: "2315" gives 23:15, "150" gives
        // 01:50, and "1" or "20" alone are whole hours.
        Check("time 2315 -> 23:15", timeCmds.Execute("time 2315") == "Time changed to 23:15.");
        Check("time 150 -> 01:50", timeCmds.Execute("time 150") == "Time changed to 01:50.");
        Check("time 0 -> 00:00", timeCmds.Execute("time 0") == "Time changed to 00:00.");
        // An hour of 24, in either "24" or "2400" form, is expected to wrap to 00:00 rather than
        // be rejected.
        Check("time 24 -> 00:00", timeCmds.Execute("time 24") == "Time changed to 00:00.");
        Check("time 2400 -> 00:00", timeCmds.Execute("time 2400") == "Time changed to 00:00.");
        Check("time 1.50 -> 01:50", timeCmds.Execute("time 1.50") == "Time changed to 01:50.");
        Check("time 1 50 -> 01:50", timeCmds.Execute("time 1 50") == "Time changed to 01:50.");
        Check("time 1h -> 01:00", timeCmds.Execute("time 1h") == "Time changed to 01:00.");
        Check("time 1h50 -> 01:50", timeCmds.Execute("time 1h50") == "Time changed to 01:50.");
        Check("time 1h50m -> 01:50", timeCmds.Execute("time 1h50m") == "Time changed to 01:50.");
        // Twelve-hour suffixes: "1pm" adds 12 to give 13:00, "12am" maps to 00:00 and "12pm" stays
        // 12:00.
        Check("time 1pm -> 13:00", timeCmds.Execute("time 1pm") == "Time changed to 13:00.");
        Check("time 1:50pm -> 13:50", timeCmds.Execute("time 1:50pm") == "Time changed to 13:50.");
        Check("time 12am -> 00:00", timeCmds.Execute("time 12am") == "Time changed to 00:00.");
        Check("time 12pm -> 12:00", timeCmds.Execute("time 12pm") == "Time changed to 12:00.");
        // Named times map to fixed hours: day and noon to 12:00, night to 20:00, midnight to
        // 00:00, dawn to 04:00 and dusk to 18:00.
        Check("time day -> 12:00", timeCmds.Execute("time day") == "Time changed to 12:00.");
        Check("time night -> 20:00", timeCmds.Execute("time night") == "Time changed to 20:00.");
        Check("time noon -> 12:00", timeCmds.Execute("time noon") == "Time changed to 12:00.");
        Check("time midnight -> 00:00", timeCmds.Execute("time midnight") == "Time changed to 00:00.");
        Check("time dawn -> 04:00", timeCmds.Execute("time dawn") == "Time changed to 04:00.");
        Check("time dusk -> 18:00", timeCmds.Execute("time dusk") == "Time changed to 18:00.");
        Check("time set 20 -> 20:00", timeCmds.Execute("time set 20") == "Time changed to 20:00.");

        // Relative shifts report the date as well, so Day 10 is set first to make the message
        // predictable. The && chain stops at the first false result, so a failed step skips the
        // commands after it and changes the state later checks see.
        Check("time +2 shifts forward", timeCmds.Execute("day 10").StartsWith("Date changed to Year 1, Day 10 ")
            && timeCmds.Execute("time 12:00") == "Time changed to 12:00."
            && timeCmds.Execute("time +2") == "Time changed to 14:00 on Year 1 Day 10.");
        // Depends on the Day 10 set above. 00:30 minus one hour crosses midnight backwards, so the
        // result is 23:30 on Day 9.
        Check("time -1 rolls back into the previous day", timeCmds.Execute("time 00:30") == "Time changed to 00:30."
            && timeCmds.Execute("time -1") == "Time changed to 23:30 on Year 1 Day 9.");
        // This check is still on Day 9 from the rollback above. 10:15 plus 30 minutes gives 10:45.
        Check("time +30m shifts forward", timeCmds.Execute("time 10:15") == "Time changed to 10:15."
            && timeCmds.Execute("time +30m") == "Time changed to 10:45 on Year 1 Day 9.");

        Check("TryParseTime decimal 1.5 -> 01:30", TimeManager.TryParseTime("1.5", out int h15, out int m15) && h15 == 1 && m15 == 30);
        // Hour 25 and minute 60 are both out of range. Along with non-numeric and empty input,
        // they must return false.
        Check("TryParseTime invalid '25' rejected", !TimeManager.TryParseTime("25", out int _, out int _));
        Check("TryParseTime invalid '1:60' rejected", !TimeManager.TryParseTime("1:60", out int _, out int _));
        Check("TryParseTime invalid 'abc' rejected", !TimeManager.TryParseTime("abc", out int _, out int _));
        Check("TryParseTime invalid empty rejected", !TimeManager.TryParseTime("", out int _, out int _));

        // `day` and `year` console commands — absolute day/year setting and
        // relative stepping.
        // Start from a known point so the relative steps are deterministic.
        var tm = TimeManager.Instance;
        Check("day 1 -> Day 1", timeCmds.Execute("day 1").StartsWith("Date changed to Year 1, Day 1 "));
        Check("day 50 -> Day 50", timeCmds.Execute("day 50").StartsWith("Date changed to Year 1, Day 50 "));
        // Relative days step from the current value: 50 + 5 = 55, then 55 − 4 = 51.
        Check("day +5 -> Day 55", timeCmds.Execute("day +5").StartsWith("Date changed to Year 1, Day 55 "));
        Check("day -4 -> Day 51", timeCmds.Execute("day -4").StartsWith("Date changed to Year 1, Day 51 "));
        // Day 0 and a very large day number are both expected to be rejected with a parse error
        // rather than clamped.
        Check("day 0 rejected", timeCmds.Execute("day 0").StartsWith("Could not parse day"));
        Check("day 9999 rejected", timeCmds.Execute("day 9999").StartsWith("Could not parse day"));

        Check("year 1 -> Year 1", timeCmds.Execute("year 1").StartsWith("Date changed to Year 1, "));
        // Relative years work the same way: 1 + 2 = 3, then 3 − 1 = 2. Year 0 is rejected.
        Check("year +2 -> Year 3", timeCmds.Execute("year +2").StartsWith("Date changed to Year 3, "));
        Check("year -1 -> Year 2", timeCmds.Execute("year -1").StartsWith("Date changed to Year 2, "));
        Check("year 0 rejected", timeCmds.Execute("year 0").StartsWith("Could not parse year"));

        // Day-over-year boundary: relative stepping that crosses the year end
        // rolls into the next year.
        Check("day +1 past year-end rolls into the next year", tm != null
            && timeCmds.Execute("year 1").StartsWith("Date changed to Year 1")
            && timeCmds.Execute($"day {tm.DaysPerYear}").Contains($"Day {tm.DaysPerYear} ")
            && timeCmds.Execute("day +1").StartsWith("Date changed to Year 2, Day 1 "));

        // A unique match completes in full and adds a trailing space. An ambiguous prefix either
        // stays as typed ("t") or grows only to the longest shared prefix ("/h" becomes "/he").
        Check("Complete 'tim' -> 'time '", timeCmds.Complete("tim") == "time ");
        Check("Complete '/tim' -> '/time '", timeCmds.Complete("/tim") == "/time ");
        Check("Complete ambiguous 't' stays 't'", timeCmds.Complete("t") == "t");
        Check("Complete '/hel' -> '/help '", timeCmds.Complete("/hel") == "/help ");
        Check("Complete ambiguous '/h' -> '/he'", timeCmds.Complete("/h") == "/he");
        // Completion also applies to a command's arguments, with or without the leading slash.
        Check("Complete 'time daw' -> 'time dawn '", timeCmds.Complete("time daw") == "time dawn ");
        Check("Complete '/time daw' -> '/time dawn '", timeCmds.Complete("/time daw") == "/time dawn ");

        Check("GetCompletions 'time ' has day/night", timeCmds.GetCompletions("time ").Contains("time day") && timeCmds.GetCompletions("time ").Contains("time night"));
        Check("GetCompletions '/time ' has /time day", timeCmds.GetCompletions("/time ").Contains("/time day"));
        // SequenceEqual checks order as well as membership, so the candidates must come back as
        // dawn, day, dusk.
        Check("GetCompletions '/time d' matches dawn, day, dusk",
            timeCmds.GetCompletions("/time d").SequenceEqual(new[] { "/time dawn", "/time day", "/time dusk" }));
        Check("GetCompletions 'time set ' has time set noon", timeCmds.GetCompletions("time set ").Contains("time set noon"));
        Check("GetCompletions 'help t' has help time", timeCmds.GetCompletions("help t").Contains("help time"));
        Check("GetCompletions '/help t' has /help time", timeCmds.GetCompletions("/help t").Contains("/help time"));
        Check("GetCompletions 'items ' has items", timeCmds.GetCompletions("items ").Count > 0);
        // These expectations have no trailing space after "spawn", unlike the single-candidate
        // completions above.
        Check("Complete 'sp' -> 'spawn'", timeCmds.Complete("sp") == "spawn");
        Check("Complete '/sp' -> '/spawn'", timeCmds.Complete("/sp") == "/spawn");
        Check("GetCompletions 'spawn ' has axe", timeCmds.GetCompletions("spawn ").Contains("spawn axe"));
        Check("GetCompletions '/spawn ax' has /spawn axe", timeCmds.GetCompletions("/spawn ax").Contains("/spawn axe"));
        Check("Complete 'spawn ax' -> 'spawn axe '", timeCmds.Complete("spawn ax") == "spawn axe ");
        Check("Complete 'give ax' -> 'give axe '", timeCmds.Complete("give ax") == "give axe ");
        Check("Execute 'spawn' usage", timeCmds.Execute("spawn").StartsWith("Usage: spawn <item|species|vehicle>"));
        Check("GetCompletions 'spawn ' has animal/vehicle",
            timeCmds.GetCompletions("spawn ").Contains("spawn animal") && timeCmds.GetCompletions("spawn ").Contains("spawn vehicle"));
        Check("GetCompletions 'spawn v' has vehicle", timeCmds.GetCompletions("spawn v").Contains("spawn vehicle"));
        Check("Execute 'give' usage", timeCmds.Execute("give") == "Usage: give [player] <item> [count]");

        // TabCompleter is shared by the console window and the in-game chat bar.
        var chatCompleter = new TabCompleter(timeCmds) { RequireSlash = true };

        var chatInput = new LineEdit { Text = "dro" };
        // The arguments are the edited field, a callback that receives the suggestion strip, and
        // whether Shift is held. The no-op callback discards the suggestions.
        chatCompleter.HandleTab(chatInput, s => { }, false);
        Check("Chat Tab leaves plain text 'dro' alone", chatInput.Text == "dro");

        chatInput.Text = string.Empty;
        chatCompleter.HandleTab(chatInput, s => { }, false);
        Check("Chat Tab on empty input does nothing", chatInput.Text == string.Empty);

        chatInput.Text = "/sp";
        chatCompleter.HandleTab(chatInput, s => { }, false);
        Check("Chat Tab completes '/sp' to a /spawn command", chatInput.Text.StartsWith("/spawn"));

        var consoleInput = new LineEdit { Text = "sp" };
        new TabCompleter(timeCmds).HandleTab(consoleInput, s => { }, false);
        // Without RequireSlash, a bare command word is completed, as in the console window.
        Check("Console Tab still completes 'sp' without a slash", consoleInput.Text.StartsWith("spawn"));

        // Repeated Tab cycles the words the completer suggests.
        var cycleInput = new LineEdit { Text = "/time d" };
        // A single completer instance is reused for every press below, because it keeps the
        // cycling position between Tab presses.
        var cycler = new TabCompleter(timeCmds);

        string suggested = string.Empty;
        // The first press on an ambiguous argument reports every candidate and also fills in the
        // first one, "dawn".
        cycler.HandleTab(cycleInput, s => suggested = s, false);
        Check("TabCompleter suggested contains dawn, day, dusk", suggested.Contains("dawn") && suggested.Contains("day") && suggested.Contains("dusk"));
        Check("TabCompleter first Tab cycles to dawn", cycleInput.Text == "/time dawn ");

        cycler.HandleTab(cycleInput, s => suggested = s, false);
        Check("TabCompleter second Tab cycles to day", cycleInput.Text == "/time day ");

        cycler.HandleTab(cycleInput, s => suggested = s, false);
        Check("TabCompleter third Tab cycles to dusk", cycleInput.Text == "/time dusk ");

        cycler.HandleTab(cycleInput, s => suggested = s, false);
        // Cycling forward wraps: after the third candidate, "dusk", the fourth press returns to
        // "dawn".
        Check("TabCompleter fourth Tab cycles back to dawn", cycleInput.Text == "/time dawn ");

        // Passing true steps backwards, and it also wraps: from "dawn" it moves to "dusk".
        cycler.HandleTab(cycleInput, s => suggested = s, true);
        Check("TabCompleter Shift+Tab from dawn wraps back to dusk", cycleInput.Text == "/time dusk ");

        cycler.HandleTab(cycleInput, s => suggested = s, true);
        Check("TabCompleter Shift+Tab steps back to day", cycleInput.Text == "/time day ");
        // The suggestion strip marks the currently selected candidate in square brackets.
        Check("TabCompleter strip brackets the active candidate", suggested.Contains("[day]"));

        cycleInput.QueueFree();

        // 7) Registering and unregistering console commands.
        var cc = new ConsoleCommands(() => { }, null);

        int changedEvents = 0;
        // Counts CommandsChanged notifications. Exactly one is expected for a single Register.
        cc.CommandsChanged += () => changedEvents++;

        // Registers a command whose handler always returns "pong", with "pong" also listed as an
        // alias.
        cc.Register(new ConsoleCommand("ping", "", "Answer with pong.", a => "pong",
            null, "Console", new[] { "pong" }, false));
        Check("Register raised CommandsChanged", changedEvents == 1);
        Check("Registered command runs", cc.Execute("ping") == "pong");
        Check("Registered command runs via alias", cc.Execute("pong") == "pong");
        Check("Registered command shows in help", cc.Execute("help").Contains("ping"));
        Check("Registered command help lists its alias", cc.Execute("help ping").Contains("aliases: pong"));

        // `help` lists one command per line with no column padding, so the
        // lines stay short enough for the chat.
        string[] helpLines = timeCmds.Execute("help").Split('\n');
        int widestLine = helpLines.Max(l => ConsoleCommands.StripMarkup(l).Length);
        Check($"help list lines stay short (longest {widestLine})", widestLine <= 110);
        Check("help list has no column padding", helpLines.All(l => !l.Contains("    ")));
        Check("help list colours command names", timeCmds.Execute("help").Contains("[color=#7dd3fc]"));
        Check("help list colours descriptions", timeCmds.Execute("help").Contains("[color=#94a3b8]"));

        // `help <command>` is the one place a usage line may run long, so it
        // keeps the full text and its own highlight.
        string helpCommand = timeCmds.Execute("help vehicle");
        Check("help <command> still shows the full usage", helpCommand.Contains("wrecks [radius]"));
        Check("help <command> colours command", helpCommand.Contains("[color=#7dd3fc]vehicle[/color]"));
        Check("help <command> colours parameters", helpCommand.Contains("[color=#e6c07b]"));
        Check("help <command> colours description", helpCommand.Contains("[color=#94a3b8]"));
        // BriefSummary cuts at the first ";" and drops the trailing full stop. "Get or set the
        // year." becomes "Get or set the year".
        Check("BriefSummary cuts at the first clause", ConsoleCommands.BriefSummary("List the dungeons; 'chamber <node>' goes there.") == "List the dungeons");
        Check("BriefSummary keeps a short sentence whole", ConsoleCommands.BriefSummary("Get or set the year.") == "Get or set the year");
        Check("Registered command completes", cc.Complete("pi") == "ping ");
        // Unregister must return true, and afterwards both the name and its alias must be unknown.
        // The && chain stops at the first false result.
        Check("Unregister removes it", cc.Unregister("ping")
            && cc.Execute("ping").StartsWith("Unknown command")
            && cc.Execute("pong").StartsWith("Unknown command"));
        // Completion also matches by substring: "eath" occurs only in "weather", so it completes
        // to that command.
        Check("Complete 'eath' -> 'weather ' by substring", timeCmds.Complete("eath") == "weather ");

        // 8) Message log
        var persHud = new SessionHud
        {
            Session = null,
            OnLeave = () => { },
            OnSettings = () => { }
        };
        persHud.BuildChat();
        var persLog = persHud.Log;
        // With the All filter, every kind of entry counts towards ShowingCount.
        persLog.CurrentFilter = MessageLogView.Filter.All;

        Check("SessionHud message log starts empty and closed", persLog.Count == 0 && !persLog.IsOpen && persLog.ShowingCount == 0);

        // The log window opens with the chat bar.
        persHud.OpenChat("/");
        Check("SessionHud OpenChat opens the message log", persLog.IsOpen);
        Check("SessionHud OpenChat('/') sets text to '/'", persHud.ChatInput.Text == "/");

        // The caret is placed at the end of the three-character text before the synthetic key
        // press is sent.
        persHud.ChatInput.Text = "/ti";
        persHud.ChatInput.CaretColumn = 3;
        var tabEvent = new InputEventKey { Pressed = true, Keycode = Key.Tab };
        // _Input is called directly with a hand-built event, because the HUD is not in a scene
        // tree to receive real input.
        persHud._Input(tabEvent);
        Check("SessionHud Tab completes '/ti' to '/time '", persHud.ChatInput.Text == "/time ");

        // Ctrl+Tab steps the log's tab instead of moving completion.
        var ctrlTab = new InputEventKey { Pressed = true, Keycode = Key.Tab, CtrlPressed = true };
        // Ctrl+Tab must advance the log filter from All to Chat and leave the completed text
        // exactly as it was.
        persHud._Input(ctrlTab);
        Check("SessionHud Ctrl+Tab steps the log's tab, not the completer",
            persLog.CurrentFilter == MessageLogView.Filter.Chat && persHud.ChatInput.Text == "/time ");
        // The filter is reset to All so the later ShowingCount checks see every kind of line.
        persLog.CurrentFilter = MessageLogView.Filter.All;

        persHud.CloseChat();
        Check("SessionHud CloseChat closes the message log", !persLog.IsOpen);

        // Run a command: its reply is a chat reply, not a gameplay notice.
        persHud.SubmitChat("/help");
        // The reply to a slash command is expected under the Chat kind, with nothing logged as an
        // Action.
        Check("SessionHud command result logs under Chat", persLog.TextOf(MessageLogView.Kind.Chat).Contains("help"));
        Check("SessionHud command result does not log under Actions", persLog.CountOf(MessageLogView.Kind.Action) == 0);
        Check("SessionHud command result shows in play", persLog.ShowingCount >= 1);

        var cappedLog = new MessageLogView { CurrentFilter = MessageLogView.Filter.All };
        for (int i = 0; i < 120; i++)
            cappedLog.Append(MessageLogView.Kind.Action, $"line {i}", Colors.White);
        Check("MessageLog keeps the last 100 lines",
            cappedLog.Count == 100 && cappedLog.TextOf(null).StartsWith("line 20"));
        Check("MessageLog shows at most 8 lines in play", cappedLog.ShowingCount == 8);

        // Fade-out: a new line glows for 5s, notices hold until they fade out
        // by 30s, chat lines hold 10s and are gone by 20s.
        Check("MessageLog new line glows for 5s", MessageLogView.GlowAt(4.9) == 1f && MessageLogView.GlowAt(7.5) > 0.4f && MessageLogView.GlowAt(7.5) < 0.6f && MessageLogView.GlowAt(10) == 0f);
        // A notice stays fully opaque at 20 s and is almost transparent just before 30 s, so its
        // fade happens in the final stretch.
        Check("MessageLog notice stays solid until its final fade", MessageLogView.AlphaAt(MessageLogView.Kind.Action, 20) == 1f && MessageLogView.AlphaAt(MessageLogView.Kind.Action, 29.9) < 0.1f);
        // A chat line fades linearly between 10 s and 20 s: alpha 1 at 10 s, 0.5 at 15 s and 0 at
        // 20 s.
        Check("MessageLog chat holds 10s then fades over 10s", MessageLogView.AlphaAt(MessageLogView.Kind.Chat, 10) == 1f && Mathf.IsEqualApprox(MessageLogView.AlphaAt(MessageLogView.Kind.Chat, 15), 0.5f) && MessageLogView.AlphaAt(MessageLogView.Kind.Chat, 20) == 0f);

        // Each line keeps its own deadline, so once the notices have left
        // play the later chat line carries on alone.
        cappedLog.Advance(29);
        Check("MessageLog notices still show before 30s", cappedLog.ShowingCount == 8);
        cappedLog.AppendSaid("Ada", "hello");
        // The chat line added at 29 s is now 1 s old, while the notices reach 30 s and leave play.
        // That leaves one line showing, with all 100 still in history.
        cappedLog.Advance(1);
        Check("MessageLog notices leave play at 30s but stay in history",
            cappedLog.ShowingCount == 1 && cappedLog.Count == 100);
        cappedLog.Advance(20);
        Check("MessageLog chat line leaves play after 20s", cappedLog.ShowingCount == 0);

        // Chat hidden on the Actions tab still counts as unread.
        cappedLog.CurrentFilter = MessageLogView.Filter.Actions;
        cappedLog.AppendSaid("Bo", "hi there");
        Check("MessageLog chat hidden by the Actions tab counts as unread",
            cappedLog.UnreadOf(MessageLogView.Kind.Chat) == 1 && cappedLog.ShowingCount == 0);
        // Cycling forward from Actions wraps to All, so Actions is the last filter in the cycle.
        // Making chat visible again is expected to clear its unread count.
        cappedLog.CycleFilter(false);
        Check("MessageLog tab cycle wraps Actions to All", cappedLog.CurrentFilter == MessageLogView.Filter.All);
        Check("MessageLog showing chat again clears its unread", cappedLog.UnreadOf(MessageLogView.Kind.Chat) == 0);
        Check("MessageLog chat line shows once its tab allows it", cappedLog.ShowingCount == 1);

        // The open window shows everything that is still held, not just play.
        cappedLog.IsOpen = true;
        // Opening the window is expected to make the requested height exceed 240.
        Check("MessageLog open window hides the in-play lines", cappedLog.IsOpen && cappedLog.Wanted.Y > 240);
        cappedLog.Free();

        var openLog = new MessageLogView { CurrentFilter = MessageLogView.Filter.All };
        openLog.Append(MessageLogView.Kind.Action, "Directives Updated: I. The Waking Breath [COMPLETE]", UiKit.Gold);
        openLog.Append(MessageLogView.Kind.Action, "Received Kloc 7.", Colors.White);
        openLog.AppendSaid("Server", "Anyone near the old quarry?");
        openLog.IsOpen = true;
        Check("MessageLog open window lists every line",
            openLog.HistoryText.Contains("Received Kloc 7.") && openLog.HistoryText.Contains("old quarry"));
        openLog.AppendSaid("Ada", "on my way");
        Check("MessageLog open window takes new lines as they come",
            openLog.HistoryText.Contains("on my way"));
        // Clear must empty the stored lines, the in-play lines and the history text together.
        openLog.Clear();
        Check("MessageLog is empty after Clear",
            openLog.Count == 0 && openLog.ShowingCount == 0 && openLog.HistoryText.Length == 0);
        openLog.Free();

        persHud.QueueFree();

        // 9) Dropped items carry no floating name tag.
        var stack = new ItemStack("axe");
        // FindChild with owned: false also searches nodes that have no owner, which is common for
        // children added in code.
        var tagTest = DroppedItem.Create(999, stack);
        Check("DroppedItem has no floating Tag (Label3D)", tagTest.FindChild("Tag", recursive: true, owned: false) == null);
        tagTest.QueueFree();

        // 10) Input action & Player reference scene checks
        Check("InputMap contains 'attack' action", InputMap.HasAction("attack"));

        // The player scene's controller and animator, and its held-weapon socket.
        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        Check("Player.tscn loads", playerScene != null);

        if (playerScene != null)
        {
            var playerInst = playerScene.Instantiate();
            // The scene's root node must itself be the controller. If it is any other type, the
            // cast gives null and the attack checks are skipped.
            var pc = playerInst as PlayerController;
            Check("PlayerController exists", pc != null);

            var animator = playerInst.GetNodeOrNull<PlayerAnimator>("Animator");
            Check("PlayerAnimator exists", animator != null);

            if (pc != null && animator != null)
            {
                // The instance never enters a scene tree, so _Ready is invoked by hand, on the
                // controller first and then the animator.
                pc._Ready();
                animator._Ready();

                // Reuses the axe stack from the dropped-item check as the held weapon.
                pc.UpdateHeldWeapon(stack);
                var heldSocket = pc.FindChild("HeldWeapon", recursive: true, owned: false) as Node3D;
                Check("Held weapon attached to character hand", heldSocket != null);

                // The attack state.
                Check("Player is not attacking initially", !pc.IsAttacking);
                Check("Initial combo step is 0", pc.AttackComboStep == 0);

                // A fresh first attack is step 0 with AttackIndex 1. The timings below bracket the
                // slash: 0.2 + 0.2 = 0.4 s is still swinging, and 0.5 s is finished.
                pc.TryAttack();
                Check("IsAttacking is true after TryAttack", pc.IsAttacking);
                Check("AttackComboStep is 0 (Slash)", pc.AttackComboStep == 0);
                Check("AttackIndex is 1", pc.AttackIndex == 1);

                pc.UpdateAttack(0.2f);
                Check("IsAttacking remains true during attack", pc.IsAttacking);

                // A press during the swing is ignored rather than buffered, so neither the index
                // nor the combo step moves.
                pc.TryAttack();
                Check("Attacking in-flight does not queue: AttackIndex remains 1", pc.AttackIndex == 1);
                Check("Attacking in-flight does not switch step: AttackComboStep remains 0", pc.AttackComboStep == 0);

                pc.UpdateAttack(0.2f);
                Check("Full attack still executing: IsAttacking remains true", pc.IsAttacking);
                Check("AttackIndex remains 1 before completion", pc.AttackIndex == 1);

                pc.UpdateAttack(0.1f);
                Check("First attack finished: IsAttacking is false", !pc.IsAttacking);

                // Only a press after the swing has fully ended advances the combo, to step 1 and
                // index 2.
                pc.TryAttack();
                Check("Combo triggered after full completion: AttackComboStep is 1 (Chop)", pc.AttackComboStep == 1);
                Check("AttackIndex is 2", pc.AttackIndex == 2);
                Check("IsAttacking is true for second attack", pc.IsAttacking);

                pc.UpdateAttack(1.0f);
                Check("Attack finished: IsAttacking is false", !pc.IsAttacking);

                pc.TryAttack();
                Check("Attack started for knockback check", pc.IsAttacking);
                pc.UpdateAttack(0.15f);
                pc.ApplyKnockback(new Vector3(3, 0, 0));
                Check("Knockback cancels current attack: IsAttacking is false", !pc.IsAttacking);
                Check("Knockback resets combo: AttackComboStep is 0", pc.AttackComboStep == 0);
            }

            // Freed immediately. HoldAttackChecks instantiates its own fresh copies for each
            // scenario.
            playerInst.Free();

            // Passes the same Check delegate, so these results add to the shared pass and fail
            // totals.
            HoldAttackChecks(playerScene, Check);
        }

        // Check 11) Knockback strength from weapon and mass
        KnockbackChecks(Check);

        // Check 12) Natural wildlife database, body & combat lifecycle
        Check("Animal database loaded", AnimalDatabase.Count > 0);
        var deer = AnimalDatabase.Get("deer");
        Check("Deer species loaded", deer != AnimalSpecies.Unknown);
        if (deer != AnimalSpecies.Unknown)
        {
            // The record starts at the species' full health, which the next check expects to be
            // 40.
            var record = new AnimalRecord
            {
                Id = new AnimalId(42),
                Species = deer,
                Home = Vector3.Zero,
                Herd = 0,
                Position = new Vector3(0, 0, -1.5f),
                Yaw = 0f,
                Health = deer.MaxHealth,
            };

            var body = Animal.Create(record, true);
            // Tests a single bit of the body's collision layer mask with a bitwise AND.
            Check("Animal body created with MobLayer", (body.CollisionLayer & 8u) != 0);
            Check("Deer initial health is MaxHealth (40)", Mathf.IsEqualApprox(record.Health, 40f));

            // Two hits of 24: 40 − 24 = 16 survives, then 16 − 24 = −8 kills. ApplyDamage returns
            // true only on the killing blow.
            bool killed = record.ApplyDamage(24f);
            Check("Axe hit deals 24 damage, animal survives with 16 HP", !killed && Mathf.IsEqualApprox(record.Health, 16f));

            bool killed2 = record.ApplyDamage(24f);
            Check("Second axe hit kills animal", killed2 && record.IsDead && record.Health <= 0);
            body.Free();
        }

        GD.Print($"[consolecheck] Finished: {passed} passed, {failed} failed.");
        // Any failure anywhere makes the exit code 1.
        exitCode = failed == 0 ? 0 : 1;
        // Returning true tells the caller that checks ran, and exitCode holds their outcome.
        return true;
    }

    /// <summary>Hold-to-swing, from the controller and through its stamina: a quick
    /// click still swings the normal tool, holding sprouts a charge that is spent
    /// from the same bar, and release throws the heavy blow it was holding. Driven
    /// by StepAttackInput so the sequence is exact rather than sampled off a
    /// real-time Input.IsActionPressed.</summary>
    private static void HoldAttackChecks(PackedScene packedPlayer, Action<string, bool> Check)
    {
        (PlayerController Player, PlayerVitals Vitals, Node Actor) Fresh()
        {
            // Each scenario gets a new instance, so charge, stamina and combo state cannot leak
            // between them. Vitals is added as a child before the manual _Ready, so it is already
            // present when the controller readies.
            var inst = packedPlayer.Instantiate();
            var player = (PlayerController)inst;
            var vitals = new PlayerVitals { Name = "Vitals" };
            player.AddChild(vitals);
            player._Ready();
            // The root node is returned as well so the caller can free the whole instance when the
            // scenario ends.
            return (player, vitals, inst);
        }

        // One frame at 60 fps.
        const float frame = 1f / 60f;

        // 1) A tap: pressed then released within one frame, no long tail. The
        // press starts nothing — the swing is decided on the way up.
        var (tap, _, tapActor) = Fresh();
        // Pressing alone starts neither a swing nor a charge. What happens is decided by how long
        // the button is held before release.
        tap.StepAttackInput(pressedThisFrame: true, held: true, frame);
        Check("Hold: a press alone does not swing yet", !tap.IsAttacking && !tap.IsCharging);
        tap.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check("Hold: a quick tap swings the normal slash", tap.IsAttacking && tap.AttackComboStep == 0);

        // 2) Mashing while a swing is in flight does not queue another one, so
        // you can't buffer a combo, and the chop only lands once the whole
        // slash has finished.
        tap.StepAttackInput(pressedThisFrame: true, held: true, frame);
        tap.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check("Hold: attack press during swing does not queue: AttackIndex is 1", tap.AttackIndex == 1);

        tap.UpdateAttack(0.5f);
        Check("Hold: first attack finishes completely", !tap.IsAttacking);

        // Once the slash has fully finished, a new tap fires the combo chop: step 1, index 2.
        tap.StepAttackInput(pressedThisFrame: true, held: true, frame);
        tap.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check("Hold: attack after completion fires combo chop", tap.IsAttacking && tap.AttackComboStep == 1 && tap.AttackIndex == 2);

        tap.ApplyKnockback(new Vector3(3, 0, 0));
        Check("Hold: knockback cancels in-flight swing", !tap.IsAttacking);
        tapActor.Free();

        // 3) Holding: charge builds, drains stamina, and the release throws the
        // heavy blow at the charge it was holding.
        var (player, vitals, actor) = Fresh();

        // One press plus 18 held frames is about 0.32 s. That is past the hold threshold, so a
        // charge begins instead of a swing.
        player.StepAttackInput(pressedThisFrame: true, held: true, frame);
        for (int i = 0; i < 18; i++)
            player.StepAttackInput(pressedThisFrame: false, held: true, frame);
        Check("Hold: holding past the threshold starts a charge", player.IsCharging && !player.IsAttacking);

        float stamina0 = vitals.CurrentStamina;
        // Another 30 frames is 0.5 s. The stamina spent is compared with ChargeStaminaDrain × 0.5,
        // allowing 0.5 either way; a drain of 10 per second would expect about 5.
        for (int i = 0; i < 30; i++)
            player.StepAttackInput(pressedThisFrame: false, held: true, frame);
        float spent = stamina0 - vitals.CurrentStamina;
        Check($"Hold: charging drains stamina ({spent:0.0} over 0.5 s, expected ~{player.ChargeStaminaDrain * 0.5f:0.0})",
            Mathf.Abs(spent - player.ChargeStaminaDrain * 0.5f) < 0.5f);
        // After about 0.8 s held, the charge level should be partly built, between 0.4 and 1.0.
        Check($"Hold: charge builds while held ({player.ChargeLevel:0.00})", player.ChargeLevel > 0.4f && player.ChargeLevel < 1.0f);

        float chargeAtRelease = player.ChargeLevel;
        float staminaAtRelease = vitals.CurrentStamina;
        // Releasing throws the heavy blow, combo step 2. It keeps the exact charge level it had
        // and costs exactly HeavyStaminaCost at that moment.
        player.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check("Hold: release throws the heavy blow", player.IsAttacking && player.AttackComboStep == 2);
        Check("Hold: the heavy blow keeps its charge", Mathf.IsEqualApprox(player.ChargeLevel, chargeAtRelease));
        Check("Hold: the heavy blow costs its stamina", Mathf.IsEqualApprox(staminaAtRelease - vitals.CurrentStamina, player.HeavyStaminaCost));
        Check($"Hold: a charged blow hits harder than a chop (power {player.SwingPower:0.00})", player.SwingPower > 1.3f);

        // Two seconds is enough for the heavy blow to end, and the charge level is expected to
        // reset to zero.
        player.UpdateAttack(2.0f);
        Check("Hold: the heavy blow finishes", !player.IsAttacking && player.ChargeLevel == 0f);
        actor.Free();

        // 4) Running out mid-hold cancels the charge.
        var (tired, tiredVitals, tiredActor) = Fresh();
        string cancelReason = null;
        // The event passes a reason string, and the checks expect "out of stamina".
        tired.ChargeCancelled += r => cancelReason = r;

        // SetValues takes health, stamina and sanity. Only stamina is changed, to 20. The loop
        // stops as soon as a cancel is reported, or after 3 s at most.
        tiredVitals.SetValues(tiredVitals.CurrentHealth, 20f, tiredVitals.CurrentSanity);
        tired.StepAttackInput(pressedThisFrame: true, held: true, frame);
        for (int i = 0; i < 180 && cancelReason == null; i++)
            tired.StepAttackInput(pressedThisFrame: false, held: true, frame);

        Check("Hold: stamina running out cancels the charge (" + (cancelReason ?? "never") + ")",
            cancelReason == "out of stamina" && !tired.IsCharging && !tired.IsAttacking);

        // And letting go afterwards must not turn into a surprise swing.
        tired.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check("Hold: letting go after a cancel does not swing", !tired.IsAttacking);
        tiredActor.Free();

        // 5) You can only throw what you can pay for: release with less
        // stamina than the blow costs and the heavy is off.
        var (broke, brokeVitals, brokeActor) = Fresh();
        string brokeReason = null;
        broke.ChargeCancelled += r => brokeReason = r;
        // With 12 stamina, a charge can still start after about 0.4 s held. The release must then
        // fail because the bar holds less than the heavy blow costs.
        brokeVitals.SetValues(brokeVitals.CurrentHealth, 12f, brokeVitals.CurrentSanity);

        broke.StepAttackInput(pressedThisFrame: true, held: true, frame);
        for (int i = 0; i < 24; i++)
            broke.StepAttackInput(pressedThisFrame: false, held: true, frame);
        Check("Hold: a charge starts on a nearly-empty bar", broke.IsCharging);

        broke.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check($"Hold: releasing with less stamina than the blow costs cancels it ({brokeVitals.CurrentStamina:0.0} left)",
            !broke.IsAttacking && brokeReason == "out of stamina");
        brokeActor.Free();

        // 6) No stamina, no swing — the plain click included.
        var (empty, emptyVitals, emptyActor) = Fresh();
        // With zero stamina, even a plain tap must not start a swing.
        emptyVitals.SetValues(emptyVitals.CurrentHealth, 0f, emptyVitals.CurrentSanity);

        empty.StepAttackInput(pressedThisFrame: true, held: true, frame);
        empty.StepAttackInput(pressedThisFrame: false, held: false, frame);
        Check("Hold: no stamina, no swing", !empty.IsAttacking);
        emptyActor.Free();

        // 7) A landing hit of real force breaks a charge; a zombie-strength bite
        // does not.
        var (landed, _, landedActor) = Fresh();
        landed.StepAttackInput(pressedThisFrame: true, held: true, frame);
        for (int i = 0; i < 18; i++)
            landed.StepAttackInput(pressedThisFrame: false, held: true, frame);
        // A 3 m/s shove leaves a charge intact. The harder (6, 0.5, 0) shove must break it and
        // leave a stagger longer than 0.2 s.
        landed.ApplyKnockback(new Vector3(3, 0, 0));
        Check("Knockback: a zombie-strength bite (3 m/s) does not break a charge", landed.IsCharging);

        landed.ApplyKnockback(new Vector3(6, 0.5f, 0));
        Check("Knockback: a hard hit breaks a charge", !landed.IsCharging && !landed.IsAttacking);
        Check($"Knockback: a hard hit staggers ({landed.StaggerTimer:0.00} s)", landed.StaggerTimer > 0.2f);
        landedActor.Free();
    }

    /// <summary>Shove strength: the blade versus the crowbar, a full heavy blow,
    /// and what an animal's own mass does with it.</summary>
    private static void KnockbackChecks(Action<string, bool> Check)
    {
        // Every value below comes from these table entries, so the expected ratios depend on their
        // Knockback and Mass values.
        var knife = ItemDatabase.Get("knife");
        var crowbar = ItemDatabase.Get("crowbar");
        var zombie = AnimalDatabase.Get("zombie");
        var fox = AnimalDatabase.Get("fox");
        var bull = AnimalDatabase.Get("bull");

        // Speed takes the weapon's knockback, a strength multiplier and the target's mass. The
        // crowbar at 1.0 must beat the knife at 0.8 by more than 2.5 times, and 2.4 must beat 1.0
        // by more than double.
        float knife01 = Knockback.Speed(knife.Knockback, 0.8f, zombie.Mass);
        float crow1 = Knockback.Speed(crowbar.Knockback, 1.0f, zombie.Mass);
        float crow2 = Knockback.Speed(crowbar.Knockback, 2.4f, zombie.Mass);

        Check($"Knockback: crowbar shoves a zombie harder than a knife ({crow1:0.0} vs {knife01:0.0} m/s)", crow1 > knife01 * 2.5f);
        Check($"Knockback: a full heavy blow shoves hardest ({crow2:0.0} m/s)", crow2 > crow1 * 2.0f);
        // Raising the multiplier to 1.5 must give more than 1.4 times the 1.0 result.
        Check($"Knockback: strength scales it ({Knockback.Speed(crowbar.Knockback, 1.5f, zombie.Mass):0.0} at 1.5x)",
            Knockback.Speed(crowbar.Knockback, 1.5f, zombie.Mass) > crow1 * 1.4f);

        // Mass resists a shove: an order of magnitude between a fox and a bull.
        float foxPush = Knockback.Speed(crowbar.Knockback, 1.0f, fox.Mass);
        // Heavier targets are expected to be pushed more slowly. The fox must beat the zombie, and
        // the zombie must beat the bull by more than double.
        float bullPush = Knockback.Speed(crowbar.Knockback, 1.0f, bull.Mass);
        Check($"Knockback: mass resists it — fox {foxPush:0.0}, zombie {crow1:0.0}, bull {bullPush:0.0} m/s",
            foxPush > crow1 && crow1 > bullPush * 2f);
        // Even a large multiplier on a very light target must not exceed the 12 m/s value passed
        // in.
        Check("Knockback: never faster than the cap", Knockback.Speed(12f, 2.4f, 1f) <= 12f);

        // And the direction is away from the striker, with a lift.
        var impulse = Knockback.Impulse(Vector3.Zero, new Vector3(0, 0, -2), 8f, Vector3.Forward);
        Check("Knockback: pushes away from the striker, with lift for a hard blow", impulse.Z < -7f && impulse.Y > 0f);

        // An animal takes the shove into its stagger.
        var record = new AnimalRecord
        {
            Id = new AnimalId(77), Species = zombie, Home = Vector3.Zero, Herd = 0, Health = zombie.MaxHealth,
        };
        // Shoves with the full heavy-blow speed plus 1 m/s of lift, and expects the animal to
        // register a stagger.
        record.Shove(new Vector3(crow2, 1f, 0));
        Check($"Knockback: a shoved animal is staggered ({record.StaggerTimer:0.00} s)", record.IsStaggered);
    }
}
