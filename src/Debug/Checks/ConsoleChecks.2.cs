/*
 * Runs a headless self-test suite when the command line carries `--consolecheck`, driving real
 * console, HUD, message-log, command, player, knockback and animal objects and printing one
 * ok/FAIL line per expectation. A local `Check` closure counts passes and failures, so a failing
 * expectation is reported and the run carries on; only a thrown exception would stop it early.
 * Most sections build their own objects, but one `ConsoleCommands` instance is shared by the time,
 * day, year, completion and tab sections, so the clock and calendar state left by one `Execute` is
 * the input to the next check, and reordering those checks changes what they see. The
 * hold-to-attack and knockback checks live in two helpers that get the same `Check` delegate. The
 * run ends with a summary line, exit code 0 when nothing failed and 1 otherwise, and a true return
 * telling the caller to quit.
 */
using System.Linq;

using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Server;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Headless sanity checks for the server console (<c>--consolecheck</c>).
/// </summary>
public static class ConsoleChecks
{
	/// <summary>
	/// If the arguments ask for it, runs the checks and returns true (caller quits).
	/// </summary>
	public static bool TryRun(out int exitCode)
	{
		// Engine arguments and user arguments (those after Godot's `--` separator) are searched
		// together, so the flag is honoured on either side of the separator.
		var args = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).ToArray();

		// The out parameter has to be assigned on every path, including the early return, so a run
		// that never starts reports exit code 0.
		exitCode = 0;

		if (!args.Contains("--consolecheck"))
			return false;

		var passed = 0;
		var failed = 0;

		// Captures the two counters, so every section and both helpers add to one tally; it never
		// throws, which lets later checks run after a failure.
		void Check(string what, bool ok)
		{
			if (ok)
			{
				passed++;
				GD.Print("CHECK ok    " + what);
				return;
			}

			failed++;
			GD.PrintErr("CHECK FAIL  " + what);
		}

		// From here on, sections that find a prerequisite missing skip their dependent checks, so
		// a short run can show fewer total checks rather than more failures.
		Godot.GD.Print("[consolecheck] Running console history & font checks...");

		// Centralized fonts and themes
		Check("FontConsole (Inconsolata) loaded", UiKit.FontConsole != null);
		Check("FontUiRegular (Rajdhani) loaded", UiKit.FontUiRegular != null);
		Check("FontHud (Oxanium) loaded", UiKit.FontHud != null);
		Check("FontLore (Bitter) loaded", UiKit.FontLore != null);
		Check("FontLoreItalic (Bitter Italic) loaded", UiKit.FontLoreItalic != null);
		Check("ThemeSmall loaded", UiKit.ThemeSmall != null);
		// With a missing theme the null-conditional yields a null `int?`, and `null == 15` is
		// false, so the size check fails instead of throwing.
		Check("ThemeSmall default_font_size is 15", UiKit.ThemeSmall?.DefaultFontSize == 15);
		Check("ThemeNormal loaded", UiKit.ThemeNormal != null);
		Check("ThemeNormal default_font_size is 17", UiKit.ThemeNormal?.DefaultFontSize == 17);
		Check("ThemeLarge loaded", UiKit.ThemeLarge != null);
		Check("ThemeLarge default_font_size is 20", UiKit.ThemeLarge?.DefaultFontSize == 20);

		// Server Console checks
		var console = new ServerConsole { OnShutdownRequested = () => { } };
		// `InputField` and `LogField` are only read after this call builds the window console, so
		// the checks below depend on it running first.
		console.BuildWindowConsole();
		var input = console.InputField;

		Check("ServerConsole line edit exists", input != null);
		// `?? false` turns a missing field into a failed check rather than a null reference.
		Check("ServerConsole input font override set", input?.HasThemeFontOverride("font") ?? false);
		Check("ServerConsole input font size is 16", input?.GetThemeFontSize("font_size") == 16);
		Check("ServerConsole log font override set", console.LogField?.HasThemeFontOverride("normal_font") ?? false);

		// Without an input field every history and recall check is skipped, neither passed nor
		// failed.
		if (input is not null)
		{
			// Push 60 commands to test cap at 50
			for (var i = 1; i <= 60; i++)
			{
				// Sixty submissions against an expected cap of 50 should drop the ten oldest, so
				// index 0 is expected to hold `cmd_11` and index 49 `cmd_60`.
				console.OnSubmitted($"cmd_{i}");
			}

			Check("ServerConsole history capped at 50 commands", console.History.Count == 50);
			Check("ServerConsole history starts from command 11", console.History[0] == "cmd_11");
			Check("ServerConsole history ends at command 60", console.History[49] == "cmd_60");

			// Simulate user typed some input, pressed Up/Down.
			input.Text = "my draft";
			// The draft text is expected to be stashed on the first Up and returned after stepping
			// Down past the newest entry; the Up, Up, Down, Down sequence traces to `cmd_60`,
			// `cmd_59`, `cmd_60`, then the draft.
			console.RecallHistory(-1);

			Check("ServerConsole Up recalls latest command", input.Text == "cmd_60");
			console.RecallHistory(-1);

			Check("ServerConsole Up recalls previous command", input.Text == "cmd_59");
			console.RecallHistory(1);

			Check("ServerConsole Down recalls next command", input.Text == "cmd_60");
			console.RecallHistory(1);

			Check("ServerConsole Down past latest restores stashed input", input.Text == "my draft");

			// Verify bounds clamp
			for (var i = 0; i < 60; i++)
				console.RecallHistory(-1);

			Check("ServerConsole Up clamps to oldest command", input.Text == "cmd_11");

			for (var i = 0; i < 60; i++)
				console.RecallHistory(1);

			Check("ServerConsole Down clamps to stashed input", input.Text == "my draft");
		}

		console.QueueFree();

		// Session HUD history check
		var hud = new SessionHud { Session = null, OnLeave = () => { }, OnSettings = () => { } };
		hud.BuildChat();
		var hudInput = hud.ChatInput;

		Check("SessionHud chat input exists", hudInput != null);

		if (hudInput is not null)
		{
			for (var i = 1; i <= 60; i++)
			{
				// The HUD is expected to keep its own 50-entry history with the same drop-oldest
				// rule, so `/time 11` becomes the first entry.
				hud.SubmitChat($"/time {i}");
			}

			Check("SessionHud command history capped at 50", hud.CommandHistory.Count == 50);
			Check("SessionHud command history starts at command 11", hud.CommandHistory[0] == "/time 11");
			Check("SessionHud command history ends at command 60", hud.CommandHistory[49] == "/time 60");

			// Chat is opened with empty text before the draft is typed, so the draft is what the
			// first Up must stash and the last Down must restore.
			hud.OpenChat("");
			hudInput.Text = "/unsubmitted";

			hud.RecallChatHistory(-1);

			Check("SessionHud Up recalls latest command", hudInput.Text == "/time 60");
			hud.RecallChatHistory(-1);

			Check("SessionHud Up recalls previous command", hudInput.Text == "/time 59");
			hud.RecallChatHistory(1);

			Check("SessionHud Down recalls next command", hudInput.Text == "/time 60");
			hud.RecallChatHistory(1);

			Check("SessionHud Down past latest restores stashed input", hudInput.Text == "/unsubmitted");

			for (var i = 0; i < 60; i++)
			{
				hud.RecallChatHistory(-1);
			}

			Check("SessionHud Up clamps to oldest command", hudInput.Text == "/time 11");

			for (var i = 0; i < 60; i++)
			{
				hud.RecallChatHistory(1);
			}

			Check("SessionHud Down clamps to stashed input", hudInput.Text == "/unsubmitted");

			// Chat is closed before the HUD is queued for freeing, leaving it in its closed state.
			hud.CloseChat();
		}

		hud.QueueFree();

		// Logging and time formatting
		var testConsole = new ServerConsole { OnShutdownRequested = () => { } };
		testConsole.BuildWindowConsole();

		// Chat lines use `<from> text` and the `*` sender produces an action notice `* text`; both
		// go through `Write`, so whatever prefix `Write` adds is also applied to them.
		void Said(string from, string text) { testConsole.Write(from == "*" ? $"* {text}" : $"<{from}> {text}"); }
		Said("Survivor123", "Hello server!");
		Check("ServerConsole receives player chat", testConsole.LogField?.GetParsedText().Contains("<Survivor123> Hello server!") ?? false);

		Said("*", "Survivor123 joined the game.");
		Check("ServerConsole receives player join notice", testConsole.LogField?.GetParsedText().Contains("* Survivor123 joined the game.") ?? false);

		// A fixed culture and a fixed `DateTime` make the formatted strings deterministic; the
		// expectation is a 24-hour `HH:mm:ss` whatever the host's locale.
		var testCulture = System.Globalization.CultureInfo.GetCultureInfo("sv-SE");
		var fixedTimestamp = new System.DateTime(2026, 9, 7, 10, 32, 27);

		Check("ServerConsole.FormatTimestamp with sv-SE produces HH:mm:ss",
			ServerConsole.FormatTimestamp(fixedTimestamp, testCulture) == "10:32:27");
		Check("ServerConsole.FormatLine produces '[HH:mm:ss] message' for sv-SE",
			ServerConsole.FormatLine("Server starting", fixedTimestamp, testCulture) == "[10:32:27] Server starting");
		// A message that already begins with a bracketed time is expected back unchanged, so a
		// pre-stamped line is not stamped twice.
		Check("ServerConsole.FormatLine does not double-stamp already timestamped lines",
			ServerConsole.FormatLine("[10:32:27] Server starting", fixedTimestamp, testCulture) == "[10:32:27] Server starting");

		// `GetParsedText` returns the label's text with BBCode tags removed; the first line
		// written to this console was the chat line, so the `^`-anchored pattern checks that
		// `Write` put a two-digit `[hh:mm:ss]` stamp in front of it.
		var firstLine = testConsole.LogField?.GetParsedText();
		Check("ServerConsole output lines begin with [HH:mm:ss] timestamp",
			System.Text.RegularExpressions.Regex.IsMatch(firstLine ?? "", @"^\[\d{2}:\d{2}:\d{2}\] <Survivor123> Hello server!"));

		// The coloured log: severity drives the line's colour, chat plays no part.
		var tintedError = ServerConsole.ToMarkup("[10:32:27] FATAL: Could not listen on port 27015");
		Check("ServerConsole colours errors red", tintedError.Contains("[color=#ff6b6b]FATAL"));
		Check("ServerConsole dims the timestamp", tintedError.StartsWith("[color=#6b7280][lb]10:32:27][/color]"));
		Check("ServerConsole colours the [Tag] prefix",
			ServerConsole.ToMarkup("[10:32:27] [Update] Up to date (1.0).").Contains("[color=#6cb6d9][lb]Update][/color]"));
		// The chat line deliberately contains the word "error" and a stray `[b]`; the check
		// requires that the error colour is not chosen from words inside a chat message.
		Check("ServerConsole does not colour chat text by its words",
			!ServerConsole.ToMarkup("[10:32:27] <Bob> this error is fake [b]").Contains("#ff6b6b"));
		testConsole.QueueFree();

		// Time command tests
		var cmds = new ConsoleCommands(() => { });

		// Existing time checks
		Check("time 20 -> 20:00", cmds.Execute("time 20") == "Time changed to 20:00.");
		Check("time 1 -> 01:00", cmds.Execute("time 1") == "Time changed to 01:00.");
		Check("time 1:50 -> 01:50", cmds.Execute("time 1:50") == "Time changed to 01:50.");
		Check("time 2315 -> 23:15", cmds.Execute("time 2315") == "Time changed to 23:15.");
		Check("time 150 -> 01:50", cmds.Execute("time 150") == "Time changed to 01:50.");
		Check("time 0 -> 00:00", cmds.Execute("time 0") == "Time changed to 00:00.");
		Check("time 24 -> 00:00", cmds.Execute("time 24") == "Time changed to 00:00.");
		Check("time 2400 -> 00:00", cmds.Execute("time 2400") == "Time changed to 00:00.");
		Check("time 1.50 -> 01:50", cmds.Execute("time 1.50") == "Time changed to 01:50.");
		Check("time 1 50 -> 01:50", cmds.Execute("time 1 50") == "Time changed to 01:50.");
		Check("time 1h -> 01:00", cmds.Execute("time 1h") == "Time changed to 01:00.");
		Check("time 1h50 -> 01:50", cmds.Execute("time 1h50") == "Time changed to 01:50.");
		Check("time 1h50m -> 01:50", cmds.Execute("time 1h50m") == "Time changed to 01:50.");
		Check("time 1pm -> 13:00", cmds.Execute("time 1pm") == "Time changed to 13:00.");
		Check("time 1:50pm -> 13:50", cmds.Execute("time 1:50pm") == "Time changed to 13:50.");
		Check("time 12am -> 00:00", cmds.Execute("time 12am") == "Time changed to 00:00.");
		Check("time 12pm -> 12:00", cmds.Execute("time 12pm") == "Time changed to 12:00.");
		Check("time day -> 12:00", cmds.Execute("time day") == "Time changed to 12:00.");
		Check("time night -> 20:00", cmds.Execute("time night") == "Time changed to 20:00.");
		Check("time noon -> 12:00", cmds.Execute("time noon") == "Time changed to 12:00.");
		Check("time midnight -> 00:00", cmds.Execute("time midnight") == "Time changed to 00:00.");
		Check("time dawn -> 04:00", cmds.Execute("time dawn") == "Time changed to 04:00.");
		Check("time dusk -> 18:00", cmds.Execute("time dusk") == "Time changed to 18:00.");
		Check("time set 20 -> 20:00", cmds.Execute("time set 20") == "Time changed to 20:00.");

		// Signed relative steps — the whole-game clock, so they cross days and years.
		Check("time +2 shifts forward",
			cmds.Execute("day 10").StartsWith("Date changed to Year 1, Day 10 ")
			&& cmds.Execute("time 12:00") == "Time changed to 12:00."
			&& cmds.Execute("time +2") == "Time changed to 14:00 on Year 1 Day 10.");
		// The previous check left the game on Day 10; 00:30 minus one hour crosses midnight
		// backwards and is expected to land at 23:30 on Day 9, with the date named in the reply
		// only for relative steps.
		Check("time -1 rolls back into the previous day",
			cmds.Execute("time 00:30") == "Time changed to 00:30."
			&& cmds.Execute("time -1") == "Time changed to 23:30 on Year 1 Day 9.");
		// An `m` suffix makes the step minutes: 10:15 plus 30 minutes is expected to give 10:45,
		// still on Day 9.
		Check("time +30m shifts forward",
			cmds.Execute("time 10:15") == "Time changed to 10:15."
			&& cmds.Execute("time +30m") == "Time changed to 10:45 on Year 1 Day 9.");

		// Time parsing checks
		Check("TryParseTime decimal 1.5 -> 01:30",
			TimeManager.TryParseTime("1.5", out var th, out var tm, 0, 0) && th == 1 && tm == 30);
		Check("TryParseTime invalid '25' rejected", !TimeManager.TryParseTime("25", out _, out _, 0, 0));
		Check("TryParseTime invalid '1:60' rejected", !TimeManager.TryParseTime("1:60", out _, out _, 0, 0));
		Check("TryParseTime invalid 'abc' rejected", !TimeManager.TryParseTime("abc", out _, out _, 0, 0));
		Check("TryParseTime invalid empty rejected", !TimeManager.TryParseTime("", out _, out _, 0, 0));

		// The singleton may be null; the year-end check tests for that, so a missing instance
		// fails the check rather than throwing.
		var tm2 = TimeManager.Instance;
		// Traced: day 50, then +5 gives 55, then -4 gives 51; 0 is expected to be rejected, and
		// 9999 is expected to lie beyond the days in a year.
		Check("day 1 -> Day 1", cmds.Execute("day 1").StartsWith("Date changed to Year 1, Day 1 "));
		Check("day 50 -> Day 50", cmds.Execute("day 50").StartsWith("Date changed to Year 1, Day 50 "));
		Check("day +5 -> Day 55", cmds.Execute("day +5").StartsWith("Date changed to Year 1, Day 55 "));
		Check("day -4 -> Day 51", cmds.Execute("day -4").StartsWith("Date changed to Year 1, Day 51 "));
		Check("day 0 rejected", cmds.Execute("day 0").StartsWith("Could not parse day"));
		Check("day 9999 rejected", cmds.Execute("day 9999").StartsWith("Could not parse day"));

		// Traced: year 1, then +2 gives 3, then -1 gives 2; year 0 is expected to be rejected.
		Check("year 1 -> Year 1", cmds.Execute("year 1").StartsWith("Date changed to Year 1, "));
		Check("year +2 -> Year 3", cmds.Execute("year +2").StartsWith("Date changed to Year 3, "));
		Check("year -1 -> Year 2", cmds.Execute("year -1").StartsWith("Date changed to Year 2, "));
		Check("year 0 rejected", cmds.Execute("year 0").StartsWith("Could not parse year"));

		// Next day at year end: increments to Day 1 of Year 2
		Check("day +1 past year-end rolls into the next year",
			tm2 != null && cmds.Execute("year 1").StartsWith("Date changed to Year 1")
			&& cmds.Execute($"day {tm2.DaysPerYear}").Contains($"Day {tm2.DaysPerYear} ")
			&& cmds.Execute("day +1").StartsWith("Date changed to Year 2, Day 1 "));

		// Completing the sub-command.
		Check("Complete 't' -> 'time '", cmds.Complete("t") == "time ");
		Check("Complete '/t' -> '/time '", cmds.Complete("/t") == "/time ");
		Check("Complete '/hel' -> '/help '", cmds.Complete("/hel") == "/help ");
		Check("Complete ambiguous '/h' -> '/he'", cmds.Complete("/h") == "/he");
		Check("Complete 'time daw' -> 'time dawn '", cmds.Complete("time daw") == "time dawn ");
		Check("Complete '/time daw' -> '/time dawn '", cmds.Complete("/time daw") == "/time dawn ");

		// Suggestion list.
		Check("GetCompletions 'time ' has day/night",
			cmds.GetCompletions("time ").Contains("time day") && cmds.GetCompletions("time ").Contains("time night"));
		Check("GetCompletions '/time ' has /time day", cmds.GetCompletions("/time ").Contains("/time day"));
		// `SequenceEqual` also checks order, so the candidates are expected in the alphabetical
		// order dawn, day, dusk.
		Check("GetCompletions '/time d' matches dawn, day, dusk", cmds.GetCompletions("/time d").SequenceEqual(["/time dawn", "/time day", "/time dusk"]));
		Check("GetCompletions 'time set ' has time set noon", cmds.GetCompletions("time set ").Contains("time set noon"));
		Check("GetCompletions 'help t' has help time", cmds.GetCompletions("help t").Contains("help time"));
		Check("GetCompletions '/help t' has /help time", cmds.GetCompletions("/help t").Contains("/help time"));
		// Only requires that the list is not empty, not which items it holds.
		Check("GetCompletions 'items ' has items", cmds.GetCompletions("items ").Count > 0);

		// Check spawn/give command completions/parsing checks
		Check("Complete 'sp' -> 'spawn'", cmds.Complete("sp") == "spawn");
		Check("Complete '/sp' -> '/spawn'", cmds.Complete("/sp") == "/spawn");
		Check("GetCompletions 'spawn ' has axe", cmds.GetCompletions("spawn ").Contains("spawn axe"));
		Check("GetCompletions '/spawn ax' has /spawn axe", cmds.GetCompletions("/spawn ax").Contains("/spawn axe"));
		Check("Complete 'spawn ax' -> 'spawn axe '", cmds.Complete("spawn ax") == "spawn axe ");
		Check("Complete 'give ax' -> 'give axe '", cmds.Complete("give ax") == "give axe ");
		Check("Execute 'spawn' usage", cmds.Execute("spawn") == "Usage: spawn <item> [count] [player]");
		Check("Execute 'give' usage", cmds.Execute("give") == "Usage: give [player] <item> [count]");

		// Chat vs console tab completion behaviour.
		var chatTabCompleter = new TabCompleter(cmds) { RequireSlash = true };

		// Chat: plain text doesn't complete.
		var chatPlain = new LineEdit { Text = "dro" };
		// The callback receives the suggestion strip text and is discarded here; the last argument
		// selects the reverse (Shift+Tab) direction.
		chatTabCompleter.HandleTab(chatPlain, _ => { }, false);
		Check("Chat Tab leaves plain text 'dro' alone", chatPlain.Text == "dro");

		// Chat: empty input doesn't complete.
		chatPlain.Text = "";
		chatTabCompleter.HandleTab(chatPlain, _ => { }, false);
		Check("Chat Tab on empty input does nothing", chatPlain.Text == "");

		// Chat: slash command completes.
		chatPlain.Text = "/sp";
		chatTabCompleter.HandleTab(chatPlain, _ => { }, false);
		Check("Chat Tab completes '/sp' to a /spawn command", chatPlain.Text.StartsWith("/spawn"));

		// Console still completes the command name without a slash.
		var console2 = new LineEdit { Text = "sp" };
		new TabCompleter(cmds).HandleTab(console2, _ => { }, false);
		Check("Console Tab still completes 'sp' without a slash", console2.Text.StartsWith("spawn"));

		// The completer's action strip: focus + the running list.
		var stripHost = new LineEdit { Text = "/time d" };
		var stripCompleter = new TabCompleter(cmds);
		var suggested = "";
		stripCompleter.HandleTab(stripHost, s => suggested = s, false);
		Check("TabCompleter suggested contains dawn, day, dusk", suggested.Contains("dawn") && suggested.Contains("day") && suggested.Contains("dusk"));
		Check("TabCompleter first Tab cycles to dawn", stripHost.Text == "/time dawn ");

		// Tab Cycle
		stripCompleter.HandleTab(stripHost, s => suggested = s, false);
		Check("TabCompleter second Tab cycles to day", stripHost.Text == "/time day ");

		stripCompleter.HandleTab(stripHost, s => suggested = s, false);
		Check("TabCompleter third Tab cycles to dusk", stripHost.Text == "/time dusk ");

		stripCompleter.HandleTab(stripHost, s => suggested = s, false);
		Check("TabCompleter fourth Tab cycles back to dawn", stripHost.Text == "/time dawn ");

		// Shift+Tab Reverse Cycle
		stripCompleter.HandleTab(stripHost, s => suggested = s, true);
		Check("TabCompleter Shift+Tab from dawn wraps back to dusk", stripHost.Text == "/time dusk ");

		stripCompleter.HandleTab(stripHost, s => suggested = s, true);
		Check("TabCompleter Shift+Tab steps back to day", stripHost.Text == "/time day ");

		// `suggested` holds the strip text from the most recent press, which left day as the
		// active candidate, so day is expected in brackets.
		Check("TabCompleter strip brackets the active candidate", suggested.Contains("[day]"));
		stripHost.QueueFree();

		// Registering and unregistering commands.
		var dry = new ConsoleCommands(() => { });
		var changedEvents = 0;
		// Counts change notifications; a single `Register` is expected to raise exactly one.
		dry.CommandsChanged += () => changedEvents++;

		dry.Register(new ConsoleCommand(
			name: "ping",
			usage: "",
			description: "Answer with pong.",
			execute: _ => "pong",
			aliases: new[] { "pong" }));

		Check("Register raised CommandsChanged", changedEvents == 1);
		Check("Registered command runs", dry.Execute("ping") == "pong");
		Check("Registered command runs via alias", dry.Execute("pong") == "pong");
		Check("Registered command shows in help", dry.Execute("help").Contains("ping"));
		Check("Registered command help lists its alias", dry.Execute("help ping").Contains("aliases: pong"));
		Check("Registered command completes", dry.Complete("pi") == "ping ");
		// `Unregister` must return true, and both the name and its alias must then answer as
		// unknown commands.
		Check("Unregister removes it", dry.Unregister("ping") && dry.Execute("ping").StartsWith("Unknown command") && dry.Execute("pong").StartsWith("Unknown command"));
		// Runs against the shared instance: `eath` only appears in the middle of "weather", so
		// this expects matching anywhere in a name, not just at the start.
		Check("Complete 'eath' -> 'weather ' by substring", cmds.Complete("eath") == "weather ");

		// Message log and chat window checks
		var session = new SessionHud { Session = null, OnLeave = () => { }, OnSettings = () => { } };
		session.BuildChat();
		var log = session.Log;
		// The All filter lets every kind of line count toward `Count` and `ShowingCount` in the
		// checks that follow.
		log.CurrentFilter = MessageLogView.Filter.All;

		Check("SessionHud message log starts empty and closed",
			log.Count == 0 && !log.IsOpen && log.ShowingCount == 0);

		// T and / open the window with that text.
		session.OpenChat("/");
		Check("SessionHud OpenChat opens the message log", log.IsOpen);
		Check("SessionHud OpenChat('/') sets text to '/'", session.ChatInput.Text == "/");

		// Tab completes the command in the field.
		session.ChatInput.Text = "/ti";
		session.ChatInput.CaretColumn = 3;
		// The key event goes straight into `_Input`, with the caret set to column 3, the end of
		// `/ti`, where the completer is expected to act.
		var tab = new InputEventKey { Pressed = true, Keycode = Key.Tab };
		session._Input(tab);
		Check("SessionHud Tab completes '/ti' to '/time '", session.ChatInput.Text == "/time ");

		// Ctrl+Tab shifts the log's tab while the command bar is up.
		session._Input(new InputEventKey { Pressed = true, Keycode = Key.Tab, CtrlPressed = true });
		Check("SessionHud Ctrl+Tab steps the log's tab, not the completer",
			log.CurrentFilter == MessageLogView.Filter.Chat && session.ChatInput.Text == "/time ");
		log.CurrentFilter = MessageLogView.Filter.All;

		// Escape closes cleanly.
		session.CloseChat();
		Check("SessionHud CloseChat closes the message log", !log.IsOpen);

		// Slash commands are private to you: result in chat, not the pickup log.
		session.SubmitChat("/help");
		Check("SessionHud command result logs under Chat",
			log.TextOf(MessageLogView.Kind.Chat).Contains("help"));
		Check("SessionHud command result does not log under Actions",
			log.CountOf(MessageLogView.Kind.Action) == 0);
		Check("SessionHud command result shows in play", log.ShowingCount >= 1);

		// Bounded log.
		var logestView = new MessageLogView { CurrentFilter = MessageLogView.Filter.All };
		for (var i = 0; i < 120; i++)
		{
			logestView.Append(MessageLogView.Kind.Action, $"line {i}", Colors.White);
		}

		Check("MessageLog keeps the last 100 lines",
			logestView.Count == 100 && logestView.TextOf().StartsWith("line 20"));
		Check("MessageLog shows at most 8 lines in play", logestView.ShowingCount == 8);

		// Toast highlights
		Check("MessageLog new line glows for 5s",
			MessageLogView.GlowAt(4.9) == 1f
			&& MessageLogView.GlowAt(7.5) > 0.4f && MessageLogView.GlowAt(7.5) < 0.6f
			&& MessageLogView.GlowAt(10) == 0f);

		// Line fading
		Check("MessageLog notice stays solid until its final fade",
			MessageLogView.AlphaAt(MessageLogView.Kind.Action, 20) == 1f
			&& MessageLogView.AlphaAt(MessageLogView.Kind.Action, 29.9) < 0.1f);
		Check("MessageLog chat holds 10s then fades over 10s",
			MessageLogView.AlphaAt(MessageLogView.Kind.Chat, 10) == 1f
			&& Mathf.IsEqualApprox(MessageLogView.AlphaAt(MessageLogView.Kind.Chat, 15), 0.5f)
			&& MessageLogView.AlphaAt(MessageLogView.Kind.Chat, 20) == 0f);

		// In-play view filtering (notices evaporate, chat stays 20 seconds)
		logestView.Advance(29);
		Check("MessageLog notices still show before 30s", logestView.ShowingCount == 8);

		logestView.AppendSaid("Ada", "hello");
		logestView.Advance(1);
		Check("MessageLog notices leave play at 30s but stay in history",
			logestView.ShowingCount == 1 && logestView.Count == 100);

		// 20 more seconds put the chat line at 21 s, past its expected 20 s in play, so nothing
		// remains shown.
		logestView.Advance(20);
		Check("MessageLog chat line leaves play after 20s",
			logestView.ShowingCount == 0);

		// Unread handling by active tab
		logestView.CurrentFilter = MessageLogView.Filter.Actions;
		logestView.AppendSaid("Bo", "hi there");
		Check("MessageLog chat hidden by the Actions tab counts as unread",
			logestView.UnreadOf(MessageLogView.Kind.Chat) == 1 && logestView.ShowingCount == 0);

		// Cycling forward from Actions is expected to wrap to All, which shows the chat line and
		// clears its unread count.
		logestView.CycleFilter(back: false);
		Check("MessageLog tab cycle wraps Actions to All", logestView.CurrentFilter == MessageLogView.Filter.All);
		Check("MessageLog showing chat again clears its unread", logestView.UnreadOf(MessageLogView.Kind.Chat) == 0);
		Check("MessageLog chat line shows once its tab allows it", logestView.ShowingCount == 1);

		// Opening the window hides the in-play lines.
		logestView.IsOpen = true;
		// The check reads the view's `Wanted` size and expects a height above 240 once the window
		// is open.
		Check("MessageLog open window hides the in-play lines", logestView.IsOpen && logestView.Wanted.Y > 240f);
		logestView.Free();

		// Verify uncapped scrolling history inside the open window
		var scrollable = new MessageLogView { CurrentFilter = MessageLogView.Filter.All };
		scrollable.Append(MessageLogView.Kind.Action, "Directives Updated: I. The Waking Breath [COMPLETE]", UiKit.Gold);
		scrollable.Append(MessageLogView.Kind.Action, "Received Kloc 7.", Colors.White);
		scrollable.AppendSaid("Server", "Anyone near the old quarry?");
		scrollable.IsOpen = true;
		Check("MessageLog open window lists every line",
			scrollable.HistoryText.Contains("Received Kloc 7.") && scrollable.HistoryText.Contains("old quarry"));

		scrollable.AppendSaid("Ada", "on my way");
		Check("MessageLog open window takes new lines as they come", scrollable.HistoryText.Contains("on my way"));
		scrollable.Free();

		session.QueueFree();

		// Item world physics and attack checks
		var testAxe = new ItemStack("axe");
		var testDrop = DroppedItem.Create(999, testAxe);

		Check("DroppedItem has no floating Tag (Label3D)", testDrop.FindChild("Tag", true, false) == null);

		testDrop.QueueFree();

		// Looks up the project's input map, so this fails if no `attack` action is configured.
		Check("InputMap contains 'attack' action", InputMap.HasAction("attack"));

		var packedPlayer = GD.Load<PackedScene>("res://Scenes/Player/Player.tscn");

		Check("Player.tscn loads", packedPlayer != null);

		// Without the scene none of the player checks run, including the hold-attack helper.
		if (packedPlayer != null)
		{
			var playerNode = packedPlayer.Instantiate();
			// `as` gives null for a scene root of another type, so that case fails a check instead
			// of throwing.
			var controller = playerNode as PlayerController;
			Check("PlayerController exists", controller != null);
			var animator = playerNode.GetNodeOrNull<PlayerAnimator>("Animator");
			Check("PlayerAnimator exists", animator != null);

			if (controller != null && animator != null)
			{
				// The instance is never added to the scene tree, so the engine will not call
				// `_Ready`; both nodes are readied by hand before any method that relies on that
				// setup.
				controller._Ready();
				animator._Ready();

				controller.UpdateHeldWeapon(testAxe);

				var weaponRoot = controller.FindChild("HeldWeapon", true, false) as Node3D;
				Check("Held weapon attached to character hand", weaponRoot != null);

				Check("Player is not attacking initially", !controller.IsAttacking);
				Check("Initial combo step is 0", controller.AttackComboStep == 0);

				// Timing traced: the swing is still running after 0.2 s and 0.4 s and finished
				// after 0.5 s, so the first swing is expected to last more than 0.4 s and at most
				// 0.5 s; a press during the swing must not queue a second one.
				controller.TryAttack();
				Check("IsAttacking is true after TryAttack", controller.IsAttacking);
				Check("AttackComboStep is 0 (Slash)", controller.AttackComboStep == 0);
				Check("AttackIndex is 1", controller.AttackIndex == 1);

				controller.UpdateAttack(0.2f);
				Check("IsAttacking remains true during attack", controller.IsAttacking);

				controller.TryAttack();
				Check("Attacking in-flight does not queue: AttackIndex remains 1", controller.AttackIndex == 1);
				Check("Attacking in-flight does not switch step: AttackComboStep remains 0", controller.AttackComboStep == 0);

				controller.UpdateAttack(0.2f);
				Check("Full attack still executing: IsAttacking remains true", controller.IsAttacking);
				Check("AttackIndex remains 1 before completion", controller.AttackIndex == 1);

				controller.UpdateAttack(0.1f);
				Check("First attack finished: IsAttacking is false", !controller.IsAttacking);

				// Only a press after the first swing has fully ended advances the combo to step 1
				// and the attack index to 2.
				controller.TryAttack();
				Check("Combo triggered after full completion: AttackComboStep is 1 (Chop)", controller.AttackComboStep == 1);
				Check("AttackIndex is 2", controller.AttackIndex == 2);
				Check("IsAttacking is true for second attack", controller.IsAttacking);

				controller.UpdateAttack(1.0f);
				Check("Attack finished: IsAttacking is false", !controller.IsAttacking);

				controller.TryAttack();
				Check("Attack started for knockback check", controller.IsAttacking);
				// A 3 m/s push 0.15 s into a swing is expected to cancel it and reset the combo,
				// while the hold checks expect the same push to leave a charge intact.
				controller.UpdateAttack(0.15f);
				controller.ApplyKnockback(new Vector3(3, 0, 0));
				Check("Knockback cancels current attack: IsAttacking is false", !controller.IsAttacking);
				Check("Knockback resets combo: AttackComboStep is 0", controller.AttackComboStep == 0);
			}

			playerNode.Free();

			// Receives the already loaded scene and the same `Check` delegate, so its results
			// count in the same totals.
			HoldAttackChecks(packedPlayer, Check);
		}

		// Knockback
		KnockbackChecks(Check);

		// Animal checks
		Check("Animal database loaded", AnimalDatabase.Count > 0);

		// `AnimalSpecies.Unknown` is the value compared for a missing entry; the record and body
		// checks run only for a found species.
		var deerSpecies = AnimalDatabase.Get("deer");
		Check("Deer species loaded", deerSpecies != AnimalSpecies.Unknown);

		if (deerSpecies != AnimalSpecies.Unknown)
		{
			var record = new AnimalRecord
			{
				Id = new AnimalId(42),
				Species = deerSpecies,
				Home = Vector3.Zero,
				Herd = 0,
				Position = new Vector3(0, 0, -1.5f),
				Yaw = 0f,
				Health = deerSpecies.MaxHealth,
			};

			var animal = Animal.Create(record, world: true);

			// Tests one bit of the collision layer mask, the value 8, on the created body.
			Check("Animal body created with MobLayer", (animal.CollisionLayer & 8u) != 0);
			Check("Deer initial health is MaxHealth (40)", Mathf.IsEqualApprox(record.Health, 40.0f));

			// Traced from 40: the first hit of 24 leaves 16 and returns false, the second leaves
			// -8 and returns true with the record marked dead.
			var kill = record.ApplyDamage(24);
			Check("Axe hit deals 24 damage, animal survives with 16 HP", kill == false && Mathf.IsEqualApprox(record.Health, 16.0f));

			var kill2 = record.ApplyDamage(24);
			Check("Second axe hit kills animal", kill2 == true && record.IsDead && record.Health <= 0);

			animal.Free();
		}

		Godot.GD.Print($"[consolecheck] Finished: {passed} passed, {failed} failed.");
		// Any single failure gives exit code 1; returning true tells the caller the check run
		// replaced the normal start-up.
		exitCode = failed == 0 ? 0 : 1;
		return true;
	}

	/// <summary>
	/// Hold-to-charge attack timing, stamina gates, and the threshold
	/// between a slap that keeps your aim and a shove that breaks you.
	/// </summary>
	private static void HoldAttackChecks(PackedScene packedPlayer, System.Action<string, bool> Check)
	{
		// Parking the controller next to its stamina bar, so the swings have gas.
		(PlayerController controller, PlayerVitals vitals, Node holder) Fresh()
		{
			var playerNode = packedPlayer.Instantiate();
			var freshController = (PlayerController)playerNode;

			var freshVitals = new PlayerVitals { Name = "Vitals" };
			freshController.AddChild(freshVitals);

			freshController._Ready();
			return (freshController, freshVitals, playerNode);
		}

		// A quick tap still throws the ordinary slash, then Chop.
		{
			var (controller, _, playerNode) = Fresh();
			// `pressed` marks the frame the button goes down and `held` whether it is still down,
			// each step being one 1/60 s frame; a press alone is expected to do nothing until
			// release decides between tap and charge.
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);

			Check("Hold: a press alone does not swing yet", !controller.IsAttacking && !controller.IsCharging);

			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check("Hold: a quick tap swings the normal slash", controller.IsAttacking && controller.AttackComboStep == 0);

			// Mash through the rest - nothing may build up and fire afterwards.
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);
			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check("Hold: attack press during swing does not queue: AttackIndex is 1",
				controller.AttackIndex == 1);

			controller.UpdateAttack(0.5f);
			Check("Hold: first attack finishes completely", !controller.IsAttacking);

			// Each scenario is a separate block with its own player, so stamina, combo and charge
			// state never leak from one to the next.
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);
			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check("Hold: attack after completion fires combo chop",
				controller.IsAttacking && controller.AttackComboStep == 1 && controller.AttackIndex == 2);

			controller.ApplyKnockback(new Vector3(3, 0, 0));
			Check("Hold: knockback cancels in-flight swing", !controller.IsAttacking);
			playerNode.Free();
		}

		// Holding past the threshold charges; letting go throws the heavy blow.
		{
			var (controller, vitals, playerNode) = Fresh();
			// The press frame plus 18 held frames is about 0.3 s, which is expected to cross the
			// charge threshold without starting a swing.
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);

			// 0.3 s of holding, past the charge threshold.
			for (var i = 0; i < 18; i++)
			{
				controller.StepAttackInput(pressed: false, held: true, delta: 1.0f / 60.0f);
			}

			Check("Hold: holding past the threshold starts a charge", controller.IsCharging && !controller.IsAttacking);

			var staminaBefore = vitals.CurrentStamina;
			for (var i = 0; i < 30; i++)
			{
				controller.StepAttackInput(pressed: false, held: true, delta: 1.0f / 60.0f);   // 0.5 s more
			}

			// Thirty frames are 0.5 s, so the drain is expected to be half of
			// `ChargeStaminaDrain`, within 0.5; at 10 per second the check would accept 4.5 to
			// 5.5.
			var drained = staminaBefore - vitals.CurrentStamina;
			Check($"Hold: charging drains stamina ({drained:0.0} over 0.5 s, expected ~{controller.ChargeStaminaDrain * 0.5f:0.0})",
				Mathf.Abs(drained - controller.ChargeStaminaDrain * 0.5f) < 0.5f);
			Check($"Hold: charge builds while held ({controller.ChargeLevel:0.00})",
				controller.ChargeLevel > 0.4f && controller.ChargeLevel < 1.0f);

			var charge = controller.ChargeLevel;
			var vigorBefore = vitals.CurrentStamina;

			// Release: throw the heavy blow.
			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check("Hold: release throws the heavy blow", controller.IsAttacking && controller.AttackComboStep == 2);
			Check("Hold: the heavy blow keeps its charge", Mathf.IsEqualApprox(controller.ChargeLevel, charge));
			Check("Hold: the heavy blow costs its stamina",
				Mathf.IsEqualApprox(vigorBefore - vitals.CurrentStamina, controller.HeavyStaminaCost));
			Check($"Hold: a charged blow hits harder than a chop (power {controller.SwingPower:0.00})",
				controller.SwingPower > 1.3f);

			// Finish the swing and the charge is gone.
			controller.UpdateAttack(2.0f);
			Check("Hold: the heavy blow finishes", !controller.IsAttacking && controller.ChargeLevel == 0f);
			playerNode.Free();
		}

		// Empty bar mid-charge: the charge gives up rather than guessing at a swing.
		{
			var (controller, vitals, playerNode) = Fresh();
			// The handler records the reason, and the loop stops as soon as a reason arrives, so
			// the checks see the frame on which the charge was cancelled.
			var cancelReason = (string)null;
			controller.ChargeCancelled += (reason) => cancelReason = reason;

			// `SetValues` keeps current health and sanity and sets stamina to 20, too little for 3
			// s of charging.
			vitals.SetValues(vitals.CurrentHealth, 20f, vitals.CurrentSanity);
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);

			// 3 s of holding - far past what 20 stamina will pay for.
			for (var i = 0; i < 180 && cancelReason == null; i++)
			{
				controller.StepAttackInput(pressed: false, held: true, delta: 1.0f / 60.0f);
			}

			Check($"Hold: stamina running out cancels the charge ({cancelReason ?? "never"})",
				cancelReason == "out of stamina" && !controller.IsCharging && !controller.IsAttacking);

			// And letting go afterwards does not quietly swing on empty.
			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check("Hold: letting go after a cancel does not swing", !controller.IsAttacking);

			playerNode.Free();
		}

		// A charge always ends: short of stamina at release is a cancel, not a swing.
		{
			var (controller, vitals, playerNode) = Fresh();
			var cancelReason = (string)null;
			controller.ChargeCancelled += (reason) => cancelReason = reason;

			// With 12 stamina a 0.4 s charge is still expected to start, but release is expected
			// to cancel with the same reason because the heavy blow costs more than remains.
			vitals.SetValues(vitals.CurrentHealth, 12f, vitals.CurrentSanity);

			// 0.4 s of holding on a nearly-empty bar.
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);
			for (var i = 0; i < 24; i++)
			{
				controller.StepAttackInput(pressed: false, held: true, delta: 1.0f / 60.0f);
			}

			Check("Hold: a charge starts on a nearly-empty bar", controller.IsCharging);

			// Releasing with too little stamina left throws nothing.
			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check($"Hold: releasing with less stamina than the blow costs cancels it ({vitals.CurrentStamina:0.0} left)",
				!controller.IsAttacking && cancelReason == "out of stamina");

			playerNode.Free();
		}

		// No stamina: the wind-up never starts, and hold refuses to charge.
		{
			var (controller, vitals, playerNode) = Fresh();
			// With zero stamina even a quick tap must not swing.
			vitals.SetValues(vitals.CurrentHealth, 0f, vitals.CurrentSanity);

			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);
			controller.StepAttackInput(pressed: false, held: false, delta: 1.0f / 60.0f);
			Check("Hold: no stamina, no swing", !controller.IsAttacking);
			playerNode.Free();
		}

		// The knockback threshold: a bite staggers without breaking the stance.
		{
			// The same 0.3 s hold as before starts a charge for the knockback threshold checks.
			var (controller, _, playerNode) = Fresh();
			controller.StepAttackInput(pressed: true, held: true, delta: 1.0f / 60.0f);

			for (var i = 0; i < 18; i++)
			{
				controller.StepAttackInput(pressed: false, held: true, delta: 1.0f / 60.0f);
			}

			// A 3 m/s push is expected to leave the charge intact, while the harder push below,
			// with lift, must end it and leave a stagger longer than 0.2 s.
			controller.ApplyKnockback(new Vector3(3, 0, 0));
			Check("Knockback: a zombie-strength bite (3 m/s) does not break a charge", controller.IsCharging);

			controller.ApplyKnockback(new Vector3(6, 0.5f, 0));
			Check("Knockback: a hard hit breaks a charge", !controller.IsCharging && !controller.IsAttacking);
			Check($"Knockback: a hard hit staggers ({controller.StaggerTimer:0.00} s)", controller.StaggerTimer > 0.2f);

			playerNode.Free();
		}
	}

	/// <summary>
	/// Knockback per weapon and body: heavy tools land far harder, big bodies
	/// shrug, and the stagger rides with the force.
	/// </summary>
	private static void KnockbackChecks(System.Action<string, bool> Check)
	{
		// Weapons and species are read from the same databases the game uses, so these numbers
		// track any change to their knockback or mass values.
		var knife = ItemDatabase.Get("knife");
		var crowbar = ItemDatabase.Get("crowbar");
		var zombie = AnimalDatabase.Get("zombie");
		var fox = AnimalDatabase.Get("fox");
		var bull = AnimalDatabase.Get("bull");

		// Arguments are the weapon's knockback value, a strength multiplier (0.8 for the knife,
		// 1.0 for a plain crowbar hit, 2.4 for a full heavy blow) and the target's mass.
		var knifeOnZombie = Knockback.Speed(knife.Knockback, 0.8f, zombie.Mass);
		var crowbarOnZombie = Knockback.Speed(crowbar.Knockback, 1.0f, zombie.Mass);
		var crowbarFull = Knockback.Speed(crowbar.Knockback, 2.4f, zombie.Mass);

		Check($"Knockback: crowbar shoves a zombie harder than a knife ({crowbarOnZombie:0.0} vs {knifeOnZombie:0.0} m/s)",
			crowbarOnZombie > knifeOnZombie * 2.5f);
		Check($"Knockback: a full heavy blow shoves hardest ({crowbarFull:0.0} m/s)", crowbarFull > crowbarOnZombie * 2f);
		// At 1.5× strength the result must exceed 1.4× the 1.0 result, so speed is expected to
		// grow close to linearly with strength.
		Check($"Knockback: strength scales it ({Knockback.Speed(crowbar.Knockback, 1.5f, zombie.Mass):0.0} at 1.5x)",
			Knockback.Speed(crowbar.Knockback, 1.5f, zombie.Mass) > crowbarOnZombie * 1.4f);

		// Mass decides how hard the same crowbar lands: a fox flies, a bull barely moves.
		var onFox = Knockback.Speed(crowbar.Knockback, 1.0f, fox.Mass);
		var onBull = Knockback.Speed(crowbar.Knockback, 1.0f, bull.Mass);

		// Mass is expected to work against the shove: the fox moves faster than the zombie, and
		// the zombie more than twice as fast as the bull.
		Check($"Knockback: mass resists it — fox {onFox:0.0}, zombie {crowbarOnZombie:0.0}, bull {onBull:0.0} m/s",
			onFox > crowbarOnZombie && crowbarOnZombie > onBull * 2f);

		// Even with a knockback value of 12, strength 2.4 and a mass of 1, the speed must not
		// exceed 12.
		Check($"Knockback: never faster than the cap", Knockback.Speed(12f, 2.4f, 1f) <= 12f);

		// Aim: away from the striker, up in proportion to how hard it lands.
		var impulse = Knockback.Impulse(Vector3.Zero, new Vector3(0, 0, -2), 8f, Vector3.Forward);
		Check("Knockback: pushes away from the striker, with lift for a hard blow",
			impulse.Z < -7 && impulse.Y > 0);

		// The animal end carries the same stagger the player does.
		var record = new AnimalRecord
		{
			Id = new AnimalId(77),
			Species = zombie,
			Home = Vector3.Zero,
			Herd = 0,
			Health = zombie.MaxHealth,
		};
		// The full heavy-blow speed is applied along X with 1 m/s of lift, and the record is
		// expected to report a stagger afterwards.
		record.Shove(new Vector3(crowbarFull, 1f, 0));
		Check($"Knockback: a shoved animal is staggered ({record.StaggerTimer:0.00} s)", record.IsStaggered);
	}
}
