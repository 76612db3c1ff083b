/*
 * Runs a self-test pass when the command line carries `--consolecheck`, covering UI fonts and
 * themes, the server console, the session HUD chat, console command parsing and completion, the
 * tab completer, the action log, chat fading, dropped items, the player attack state machine,
 * knockback and animal damage. TryRun returns false at once when the flag is absent; otherwise it
 * runs every check in sequence and returns true. Each assertion goes through the local Check
 * function, which keeps the pass and fail tally, and the two private helpers receive that same
 * function as a delegate so their results land in one count. Several checks share state and depend
 * on running in this order, notably the clock commands, which build on earlier absolute settings.
 */
using System.Globalization;
using Godot;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.Client;
using Zalteno.Core.Items;
using Zalteno.Core.Server;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug;

// `--consolecheck`: boot the game, run the console checks, quit with an exit code.
public static class ConsoleChecks
{
    /// <summary>
    /// Returns false with exitCode 0 when the flag is missing, so the normal boot continues; true
    /// means the checks ran and exitCode holds 0 for all passed or 1 for any failure.
    /// </summary>
    public static bool TryRun(out int exitCode)
    {
        // An out parameter must be assigned on every path, including the early return below.
        exitCode = 0;
        // Look in both the engine's and the user's command-line arguments.
        string[] cmdLine =
        [
            .. OS.GetCmdlineArgs(),
            .. OS.GetCmdlineUserArgs(),
        ];
        // LINQ Contains needs an exact element match, so a variant such as `--consolecheck=1` does
        // not trigger the run.
        if (!cmdLine.Contains("--consolecheck"))
        {
            return false;
        }

        // Both counters are captured by Check, which mutates them; the final report and the exit
        // code read them after every check has run.
        int passed = 0, failed = 0;
        GD.Print("[consolecheck] Running console history & font checks...");

        // A failing check never throws or stops the run: it increments failed and prints to
        // stderr, while a pass prints to stdout, so one run reports every broken item at once.
        void Check(string what, bool ok)
        {
            if (ok)
            {
                passed++;
                GD.Print($"CHECK ok    {what}");
            }
            else
            {
                failed++;
                GD.PrintErr($"CHECK FAIL  {what}");
            }
        }

        // These only assert that each UiKit font and theme member is non-null after boot.
        Check("FontConsole (Inconsolata) loaded", UiKit.FontConsole != null);
        Check("FontUiRegular (Rajdhani) loaded", UiKit.FontUiRegular != null);
        Check("FontHud (Oxanium) loaded", UiKit.FontHud != null);
        Check("FontLore (Bitter) loaded", UiKit.FontLore != null);
        Check("FontLoreItalic (Bitter Italic) loaded", UiKit.FontLoreItalic != null);
        Check("ThemeSmall loaded", UiKit.ThemeSmall != null);
        // `?.` turns the comparison into one on a nullable int, so a missing theme makes the size
        // check false instead of throwing.
        Check("ThemeSmall default_font_size is 15", UiKit.ThemeSmall?.DefaultFontSize == 15);
        Check("ThemeNormal loaded", UiKit.ThemeNormal != null);
        Check("ThemeNormal default_font_size is 17", UiKit.ThemeNormal?.DefaultFontSize == 17);
        Check("ThemeLarge loaded", UiKit.ThemeLarge != null);
        Check("ThemeLarge default_font_size is 20", UiKit.ThemeLarge?.DefaultFontSize == 20);

        // The pop-out console: its input and log need their font overrides.
        var serverConsole = new ServerConsole { OnShutdownRequested = () => { } };
        // InputField and LogField are read only after this call, which builds the window's
        // controls.
        serverConsole.BuildWindowConsole();
        LineEdit? serverInput = serverConsole.InputField;
        Check("ServerConsole line edit exists", serverInput != null);
        // `?? false` makes a missing line edit count as a failed check rather than a null result.
        Check("ServerConsole input font override set", serverInput?.HasThemeFontOverride("font") ?? false);
        Check("ServerConsole input font size is 16",
            serverInput?.GetThemeFontSize("font_size") == 16);
        Check("ServerConsole log font override set",
            serverConsole.LogField?.HasThemeFontOverride("normal_font") ?? false);

        // The history checks write to serverInput.Text, so they run only when the line edit
        // exists.
        if (serverInput != null)
        {
            // Sixty submissions against a 50-entry cap: the ten oldest are dropped, so index 0
            // must hold cmd_11 and index 49 must hold cmd_60.
            for (int i = 1; i <= 60; i++)
            {
                serverConsole.OnSubmitted($"cmd_{i}");
            }
            Check("ServerConsole history capped at 50 commands", serverConsole.History.Count == 50);
            Check("ServerConsole history starts from command 11", serverConsole.History[0] == "cmd_11");
            Check("ServerConsole history ends at command 60", serverConsole.History[49] == "cmd_60");

            // The draft is typed before the first recall so the later Down-past-newest check can
            // see it come back.
            serverInput.Text = "my draft";
            // -1 steps to older entries (Up) and +1 to newer ones (Down); traced: Up gives cmd_60,
            // Up gives cmd_59, Down gives cmd_60, Down again gives back "my draft".
            serverConsole.RecallHistory(-1);
            Check("ServerConsole Up recalls latest command", serverInput.Text == "cmd_60");
            serverConsole.RecallHistory(-1);
            Check("ServerConsole Up recalls previous command", serverInput.Text == "cmd_59");
            serverConsole.RecallHistory(1);
            Check("ServerConsole Down recalls next command", serverInput.Text == "cmd_60");
            serverConsole.RecallHistory(1);
            Check("ServerConsole Down past latest restores stashed input", serverInput.Text == "my draft");

            // Sixty Up presses exceed the 50 entries, so the index must clamp at the oldest,
            // cmd_11, instead of wrapping; sixty Down presses must then stop on the stashed draft.
            for (int i = 0; i < 60; i++) serverConsole.RecallHistory(-1);
            Check("ServerConsole Up clamps to oldest command", serverInput.Text == "cmd_11");
            for (int i = 0; i < 60; i++) serverConsole.RecallHistory(1);
            Check("ServerConsole Down clamps to stashed input", serverInput.Text == "my draft");
        }
        // QueueFree defers deletion until the end of the frame, so the node still exists while the
        // rest of this method runs.
        serverConsole.QueueFree();

        // HUD chat: the line edit keeps its own command history and stashes the draft.
        var hud = new SessionHud { Session = null, OnLeave = () => { }, OnSettings = () => { } };
        hud.BuildChat();
        LineEdit? hudInput = hud.ChatInput;
        Check("SessionHud chat input exists", hudInput != null);

        if (hudInput != null)
        {
            for (int i = 1; i <= 60; i++)
            {
                // Same 60-against-50 arithmetic as the server console: the kept history must run
                // from "/time 11" to "/time 60".
                hud.SubmitChat($"/time {i}");
            }
            Check("SessionHud command history capped at 50", hud.CommandHistory.Count == 50);
            Check("SessionHud command history starts at command 11", hud.CommandHistory[0] == "/time 11");
            Check("SessionHud command history ends at command 60", hud.CommandHistory[49] == "/time 60");

            // The chat is opened empty first and the draft written afterwards, so opening cannot
            // overwrite the text that recall should stash.
            hud.OpenChat("");
            hudInput.Text = "/unsubmitted";
            hud.RecallChatHistory(-1);
            Check("SessionHud Up recalls latest command", hudInput.Text == "/time 60");
            hud.RecallChatHistory(-1);
            Check("SessionHud Up recalls previous command", hudInput.Text == "/time 59");
            hud.RecallChatHistory(1);
            Check("SessionHud Down recalls next command", hudInput.Text == "/time 60");
            hud.RecallChatHistory(1);
            // The fourth recall goes past the newest entry and must hand back the unsubmitted
            // draft.
            Check("SessionHud Down past latest restores stashed input", hudInput.Text == "/unsubmitted");

            for (int i = 0; i < 60; i++) hud.RecallChatHistory(-1);
            Check("SessionHud Up clamps to oldest command", hudInput.Text == "/time 11");
            for (int i = 0; i < 60; i++) hud.RecallChatHistory(1);
            Check("SessionHud Down clamps to stashed input", hudInput.Text == "/unsubmitted");
            // The chat is closed before the HUD is freed.
            hud.CloseChat();
        }
        hud.QueueFree();

        // Player chat and notices reach the server console.
        var console2 = new ServerConsole { OnShutdownRequested = () => { } };
        console2.BuildWindowConsole();

        // Formats the way the checks expect player traffic to arrive: a "*" sender becomes a "*
        // text" notice, and any other sender becomes "<name> text".
        void Chat(string from, string text)
        {
            console2.Write(from == "*" ? "* " + text : "<" + from + "> " + text);
        }

        Chat("Survivor123", "Hello server!");
        Check("ServerConsole receives player chat",
            console2.LogField?.GetParsedText().Contains("<Survivor123> Hello server!") ?? false);
        Chat("*", "Survivor123 joined the game.");
        Check("ServerConsole receives player join notice",
            console2.LogField?.GetParsedText().Contains("* Survivor123 joined the game.") ?? false);

        // Every console line carries [HH:mm:ss].
        CultureInfo qemu = CultureInfo.GetCultureInfo("sv-SE"); // 24 h, unlike en-US, which is AM/PM
        // The fixed instant has a morning hour, so the 24-hour digits and the 12-hour digits agree
        // and only an AM/PM suffix could make the comparison fail.
        DateTime at = new(2026, 9, 7, 10, 32, 27);

        Check("ServerConsole.FormatTimestamp with sv-SE produces HH:mm:ss",
            ServerConsole.FormatTimestamp(at, qemu) == "10:32:27");
        Check("ServerConsole.FormatLine produces '[HH:mm:ss] message' for sv-SE",
            ServerConsole.FormatLine("Server starting", at, qemu) == "[10:32:27] Server starting");
        // A line that already starts with a stamp must come back unchanged instead of receiving a
        // second prefix.
        Check("ServerConsole.FormatLine does not double-stamp already timestamped lines",
            ServerConsole.FormatLine("[10:32:27] Server starting", at, qemu) == "[10:32:27] Server starting");

        // A missing log yields an empty string, which makes the regex check fail instead of
        // throwing.
        string stamped = console2.LogField?.GetParsedText() ?? "";
        // `^` anchors at the start of the whole log text, so the first line written to console2,
        // the chat line, must carry a two-digit [HH:mm:ss] stamp.
        Check("ServerConsole output lines begin with [HH:mm:ss] timestamp",
            System.Text.RegularExpressions.Regex.IsMatch(stamped, @"^\[\d{2}:\d{2}:\d{2}\] <Survivor123> Hello server!"));
        console2.QueueFree();

        // The time, day and year commands act on shared clock state, so the relative checks below
        // depend on the absolute values set just before them.
        var commands = new ConsoleCommands(() => { });
        // Accepted forms include a bare hour and H:MM, while three- or four-digit runs split into
        // hours and minutes: 2315 gives 23:15 and 150 gives 01:50.
        Check("time 20 -> 20:00", commands.Execute("time 20") == "Time changed to 20:00.");
        Check("time 1 -> 01:00", commands.Execute("time 1") == "Time changed to 01:00.");
        Check("time 1:50 -> 01:50", commands.Execute("time 1:50") == "Time changed to 01:50.");
        Check("time 2315 -> 23:15", commands.Execute("time 2315") == "Time changed to 23:15.");
        Check("time 150 -> 01:50", commands.Execute("time 150") == "Time changed to 01:50.");

        Check("time 0 -> 00:00", commands.Execute("time 0") == "Time changed to 00:00.");
        // Hour 24 and 2400 are accepted and wrap to 00:00 rather than being rejected.
        Check("time 24 -> 00:00", commands.Execute("time 24") == "Time changed to 00:00.");
        Check("time 2400 -> 00:00", commands.Execute("time 2400") == "Time changed to 00:00.");

        // A dot or a space may also separate hour and minutes.
        Check("time 1.50 -> 01:50", commands.Execute("time 1.50") == "Time changed to 01:50.");
        Check("time 1 50 -> 01:50", commands.Execute("time 1 50") == "Time changed to 01:50.");

        Check("time 1h -> 01:00", commands.Execute("time 1h") == "Time changed to 01:00.");
        Check("time 1h50 -> 01:50", commands.Execute("time 1h50") == "Time changed to 01:50.");
        Check("time 1h50m -> 01:50", commands.Execute("time 1h50m") == "Time changed to 01:50.");

        // The 12-hour suffixes follow the usual rules: 12am maps to hour 0 and 12pm stays at hour
        // 12.
        Check("time 1pm -> 13:00", commands.Execute("time 1pm") == "Time changed to 13:00.");
        Check("time 1:50pm -> 13:50", commands.Execute("time 1:50pm") == "Time changed to 13:50.");
        Check("time 12am -> 00:00", commands.Execute("time 12am") == "Time changed to 00:00.");
        Check("time 12pm -> 12:00", commands.Execute("time 12pm") == "Time changed to 12:00.");

        // The named times map to fixed hours: day and noon are 12:00, night 20:00, midnight 00:00,
        // dawn 04:00 and dusk 18:00.
        Check("time day -> 12:00", commands.Execute("time day") == "Time changed to 12:00.");
        Check("time night -> 20:00", commands.Execute("time night") == "Time changed to 20:00.");
        Check("time noon -> 12:00", commands.Execute("time noon") == "Time changed to 12:00.");
        Check("time midnight -> 00:00", commands.Execute("time midnight") == "Time changed to 00:00.");
        Check("time dawn -> 04:00", commands.Execute("time dawn") == "Time changed to 04:00.");
        Check("time dusk -> 18:00", commands.Execute("time dusk") == "Time changed to 18:00.");

        Check("time set 20 -> 20:00", commands.Execute("time set 20") == "Time changed to 20:00.");
        // `&&` short-circuits, so if setting day 10 fails the time commands never run; a relative
        // shift answers with the date as well, and 12:00 plus 2 gives 14:00 on the same day.
        Check(
            "time +2 shifts forward",
            commands.Execute("day 10").StartsWith("Date changed to Year 1, Day 10 ")
                && commands.Execute("time 12:00") == "Time changed to 12:00."
                && commands.Execute("time +2") == "Time changed to 14:00 on Year 1 Day 10.");
        // 00:30 minus one hour crosses midnight backwards, so the clock lands on 23:30 and the day
        // drops from 10 to 9.
        Check(
            "time -1 rolls back into the previous day",
            commands.Execute("time 00:30") == "Time changed to 00:30."
                && commands.Execute("time -1") == "Time changed to 23:30 on Year 1 Day 9.");
        // Still on Day 9 from the previous check; the m suffix shifts by minutes, so 10:15 plus 30
        // gives 10:45.
        Check(
            "time +30m shifts forward",
            commands.Execute("time 10:15") == "Time changed to 10:15."
                && commands.Execute("time +30m") == "Time changed to 10:45 on Year 1 Day 9.");
        // A single digit after the dot is read as a fraction of an hour, 0.5 × 60 = 30 minutes,
        // while the "time 1.50" command above expects 01:50 from two digits.
        Check("TryParseTime decimal 1.5 -> 01:30", TimeManager.TryParseTime("1.5", out int hr1, out int min1) && hr1 == 1 && min1 == 30);
        // An hour of 25 and a minute of 60 are out of range, and both non-numeric text and empty
        // text fail to parse.
        Check("TryParseTime invalid '25' rejected", !TimeManager.TryParseTime("25", out _, out _));
        Check("TryParseTime invalid '1:60' rejected", !TimeManager.TryParseTime("1:60", out _, out _));
        Check("TryParseTime invalid 'abc' rejected", !TimeManager.TryParseTime("abc", out _, out _));
        Check("TryParseTime invalid empty rejected", !TimeManager.TryParseTime("", out _, out _));

        // Instance can be null; only the year-rollover check reads it, and that check is guarded.
        TimeManager? timeManager = TimeManager.Instance;
        Check("day 1 -> Day 1", commands.Execute("day 1").StartsWith("Date changed to Year 1, Day 1 "));
        Check("day 50 -> Day 50", commands.Execute("day 50").StartsWith("Date changed to Year 1, Day 50 "));
        // The relative day changes build on one another: from 50, +5 gives 55, then -4 gives 51.
        Check("day +5 -> Day 55", commands.Execute("day +5").StartsWith("Date changed to Year 1, Day 55 "));
        Check("day -4 -> Day 51", commands.Execute("day -4").StartsWith("Date changed to Year 1, Day 51 "));
        // Day 0 and day 9999 are both rejected with the parse error rather than clamped.
        Check("day 0 rejected", commands.Execute("day 0").StartsWith("Could not parse day"));
        Check("day 9999 rejected", commands.Execute("day 9999").StartsWith("Could not parse day"));

        Check("year 1 -> Year 1", commands.Execute("year 1").StartsWith("Date changed to Year 1, "));
        // From Year 1, +2 gives Year 3 and -1 then gives Year 2; year 0 is rejected.
        Check("year +2 -> Year 3", commands.Execute("year +2").StartsWith("Date changed to Year 3, "));
        Check("year -1 -> Year 2", commands.Execute("year -1").StartsWith("Date changed to Year 2, "));
        Check("year 0 rejected", commands.Execute("year 0").StartsWith("Could not parse year"));
        // Resets to Year 1, jumps to the last day (DaysPerYear) and adds one day, which must roll
        // over to Year 2 Day 1; a null TimeManager fails the check before any command runs.
        Check("day +1 past year-end rolls into the next year", timeManager != null
            && commands.Execute("year 1").StartsWith("Date changed to Year 1")
            && commands.Execute($"day {timeManager.DaysPerYear}").Contains($"Day {timeManager.DaysPerYear} ")
            && commands.Execute("day +1").StartsWith("Date changed to Year 2, Day 1 "));

        // Auto-completion narrows as you type and covers sub-commands (e.g. `time day`),
        // not just the top-level names.
        Check("Complete 't' -> 'time '", commands.Complete("t") == "time ");
        // A leading slash is kept in the completed text.
        Check("Complete '/t' -> '/time '", commands.Complete("/t") == "/time ");
        Check("Complete '/hel' -> '/help '", commands.Complete("/hel") == "/help ");
        // With several matches only the shared prefix is filled in and no space is added; the
        // trailing space marks a unique completion.
        Check("Complete ambiguous '/h' -> '/he'", commands.Complete("/h") == "/he");
        // Completion also works on the sub-command word after the command name.
        Check("Complete 'time daw' -> 'time dawn '", commands.Complete("time daw") == "time dawn ");
        Check("Complete '/time daw' -> '/time dawn '", commands.Complete("/time daw") == "/time dawn ");
        Check(
            "GetCompletions 'time ' has day/night",
            commands.GetCompletions("time ").Contains("time day")
                && commands.GetCompletions("time ").Contains("time night"));
        Check("GetCompletions '/time ' has /time day", commands.GetCompletions("/time ").Contains("/time day"));
        // SequenceEqual demands this exact order and no other entries, so the candidates for "d"
        // must be just dawn, day and dusk, in alphabetical order.
        Check(
            "GetCompletions '/time d' matches dawn, day, dusk",
            commands.GetCompletions("/time d").SequenceEqual(new[] { "/time dawn", "/time day", "/time dusk" }));
        Check("GetCompletions 'time set ' has time set noon",
            commands.GetCompletions("time set ").Contains("time set noon"));
        // `help` completes command and group names.
        Check("GetCompletions 'help t' has help time",
            commands.GetCompletions("help t").Contains("help time"));
        Check("GetCompletions '/help t' has /help time",
            commands.GetCompletions("/help t").Contains("/help time"));
        // This only requires at least one candidate.
        Check("GetCompletions 'items ' has items",
            commands.GetCompletions("items ").Count > 0);

        // `spawn`/`give` complete their own names and item names.
        Check("Complete 'sp' -> 'spawn'", commands.Complete("sp") == "spawn");
        Check("Complete '/sp' -> '/spawn'", commands.Complete("/sp") == "/spawn");
        Check("GetCompletions 'spawn ' has axe", commands.GetCompletions("spawn ").Contains("spawn axe"));
        Check("GetCompletions '/spawn ax' has /spawn axe",
            commands.GetCompletions("/spawn ax").Contains("/spawn axe"));
        Check("Complete 'spawn ax' -> 'spawn axe '", commands.Complete("spawn ax") == "spawn axe ");
        Check("Complete 'give ax' -> 'give axe '", commands.Complete("give ax") == "give axe ");
        // Without arguments both commands return their usage line; note the argument order differs
        // between spawn and give.
        Check("Execute 'spawn' usage", commands.Execute("spawn") == "Usage: spawn <item> [count] [player]");
        Check("Execute 'give' usage", commands.Execute("give") == "Usage: give [player] <item> [count]");

        // Repeated Tab cycles through the candidates; Shift+Tab steps back.
        var input = new LineEdit { Text = "/time d" };
        var completer = new TabCompleter(commands);
        string suggested = "";

        // The third argument is the Shift state; the callback receives the candidate strip text,
        // and the first Tab both lists the candidates and fills in the first one.
        completer.HandleTab(input, s => suggested = s, false);
        Check("TabCompleter suggested contains dawn, day, dusk", suggested.Contains("dawn") && suggested.Contains("day") && suggested.Contains("dusk"));
        Check("TabCompleter first Tab cycles to dawn", input.Text == "/time dawn ");
        completer.HandleTab(input, s => suggested = s, false);
        Check("TabCompleter second Tab cycles to day", input.Text == "/time day ");
        completer.HandleTab(input, s => suggested = s, false);
        Check("TabCompleter third Tab cycles to dusk", input.Text == "/time dusk ");

        // Past the last candidate the cycle wraps back to the first.
        completer.HandleTab(input, s => suggested = s, false);
        Check("TabCompleter fourth Tab cycles back to dawn", input.Text == "/time dawn ");

        // Shift+Tab steps backwards and wraps from the first candidate to the last.
        completer.HandleTab(input, s => suggested = s, true);
        Check("TabCompleter Shift+Tab from dawn wraps back to dusk", input.Text == "/time dusk ");
        completer.HandleTab(input, s => suggested = s, true);
        Check("TabCompleter Shift+Tab steps back to day", input.Text == "/time day ");

        // suggested holds the text from the most recent HandleTab call, where the active
        // candidate, day, is shown in brackets.
        Check("TabCompleter strip brackets the active candidate", suggested.Contains("[day]"));
        input.QueueFree();

        // Commands registered at runtime must announce themselves, run, show in help and complete.
        var live = new ConsoleCommands(() => { });
        int changedEvents = 0;
        live.CommandsChanged += () => changedEvents++;
        // The command is registered with both a name and an alias, and the same handler answers
        // for both.
        live.Register(new ConsoleCommand(
            "ping", "", "Answer with pong.", _ => "pong", Aliases: ["pong"]));
        // Register must raise CommandsChanged exactly once.
        Check("Register raised CommandsChanged", changedEvents == 1);
        Check("Registered command runs", live.Execute("ping") == "pong");
        Check("Registered command runs via alias", live.Execute("pong") == "pong");
        Check("Registered command shows in help", live.Execute("help").Contains("ping"));
        Check("Registered command help lists its alias", live.Execute("help ping").Contains("aliases: pong"));
        Check("Registered command completes", live.Complete("pi") == "ping ");
        // `&&` order matters: Unregister must return true first, and then both the name and the
        // alias must report an unknown command.
        Check("Unregister removes it",
            live.Unregister("ping") && live.Execute("ping").StartsWith("Unknown command") && live.Execute("pong").StartsWith("Unknown command"));
        // Not prefix-only: part of a command's name is enough.
        Check("Complete 'eath' -> 'weather ' by substring", commands.Complete("eath") == "weather ");

        // A fresh HUD gives the fade checks a known starting state.
        var chatHud = new SessionHud { Session = null, OnLeave = () => { }, OnSettings = () => { } };
        chatHud.BuildChat();
        // ChatLog (bottom chat) starts sleeping: off and fully transparent.
        Check("SessionHud ChatLog starts hidden", chatHud.ChatLog is { Visible: false, Modulate.A: 0f });
        // A translucent HUD over the world needs a thin outline so its text stays
        // readable on any background.
        Check("SessionHud ChatLog has thin outline",
            chatHud.ChatLog?.GetThemeConstant("outline_size") == 2);
        // Only the outline color's alpha is checked, which must be above 0.5; the hue itself is
        // not tested.
        Check("SessionHud ChatLog has dark outline color",
            (chatHud.ChatLog?.GetThemeColor("font_outline_color").A ?? 0) > 0.5f);
        // OpenChat pre-fills the input with its argument, here the slash that starts a command.
        chatHud.OpenChat("/");
        // Opening the chat wakes the ChatLog so you see the box you're typing into.
        Check("SessionHud OpenChat wakes ChatLog", chatHud.ChatLog is { Visible: true, Modulate.A: 1f });
        Check("SessionHud OpenChat('/') sets text to '/'", chatHud.ChatInput!.Text == "/");

        // Set the caret where it is in a real focused edit.
        chatHud.ChatInput.Text = "/ti";
        chatHud.ChatInput.CaretColumn = 3;
        // A synthetic Tab press is sent to the HUD's _Input through a Node cast, as if it came
        // from the engine.
        var tab = new InputEventKey { Pressed = true, Keycode = Key.Tab };
        ((Node)chatHud)._Input(tab);
        Check("SessionHud Tab completes '/ti' to '/time '", chatHud.ChatInput.Text == "/time ");
        // The chat is closed before submitting, so the command result below is sent while the chat
        // is closed.
        chatHud.CloseChat();

        chatHud.SubmitChat("/help");
        // Command output belongs in the chat log; the action log must stay empty, with Count 0.
        Check("SessionHud command result logs to ChatLog", chatHud.ChatLog.GetParsedText().Contains("help"));
        Check("SessionHud command result does not log to ActionLog", chatHud.ActionLog.Count == 0);

        // ActionLog: keeps the last lines, glows when new, fades out after 30s.
        var session = new ActionLogView();
        for (int i = 0; i < 12; i++)
        {
            session.Append($"line {i}", Colors.White);
        }
        Check("ActionLog keeps only the last 10 lines",
            session.Count == 10 && session.Text.StartsWith("line 2"));
        // The bounds fit a glow that stays full for 5 s and fades out by 10 s: at 7.5 s, the
        // midpoint, it must be between 0.4 and 0.6.
        Check(
            "ActionLog new line glows for 5s",
            ActionLogView.GlowAt(4.9) == 1f
                && ActionLogView.GlowAt(7.5) is > 0.4f and < 0.6f
                && ActionLogView.GlowAt(10.0) == 0f);
        // Alpha is 1 at 20 s and must be below 0.1 just before 30 s, so the fade happens late in a
        // line's life.
        Check(
            "ActionLog line stays solid until its final fade",
            ActionLogView.AlphaAt(20.0) == 1f && ActionLogView.AlphaAt(29.9) < 0.1f);
        // After 29 s every line is 29 s old and all ten remain; "fresh" then starts at age 0, and
        // one more second takes the old lines to 30 s, which removes them while fresh, now 1 s
        // old, stays.
        session.Advance(29.0);
        Check("ActionLog lines survive before 30s", session.Count == 10);
        session.Append("fresh", Colors.White);
        session.Advance(1.0);
        Check("ActionLog removes lines at 30s", session.Count == 1 && session.Text == "fresh");
        // Free rather than QueueFree, since the node was never added to the tree.
        session.Free();

        // A sent command wakes the ChatLog.
        Check("SessionHud SubmitChat wakes ChatLog", chatHud.ChatLog is { Visible: true, Modulate.A: 1f });

        // ChatLog fades on its own after a quiet spell: 10s at full opacity, then a
        // 10s fade, and it is switched off once it's invisible.
        chatHud.UpdateChatFade(5.0);
        Check("SessionHud ChatLog holds opacity at 5s",
            chatHud.ChatLog is { Visible: true, Modulate.A: 1f });
        chatHud.UpdateChatFade(5.0); // t = 10s, boundary — no fade yet
        Check("SessionHud ChatLog holds opacity at 10s boundary",
            chatHud.ChatLog is { Visible: true, Modulate.A: 1f });
        chatHud.UpdateChatFade(5.0); // t = 15s — halfway through the 10s fade
        Check("SessionHud ChatLog fades halfway at 15s",
            chatHud.ChatLog is { Visible: true } && Mathf.IsEqualApprox(chatHud.ChatLog.Modulate.A, 0.5f));
        chatHud.UpdateChatFade(5.0); // t = 20s — fully invisible
        Check("SessionHud ChatLog fully fades and hides after 20s",
            chatHud.ChatLog is { Visible: false, Modulate.A: 0f });

        // An incoming message wakes it again with full opacity.
        chatHud.AppendChatLog("Incoming test message");
        Check("SessionHud AppendChatLog wakes ChatLog after fade",
            chatHud.ChatLog is { Visible: true, Modulate.A: 1f });

        // Composing is the exception: an open chat never fades.
        chatHud.OpenChat("");
        // A single 30 s step is longer than the whole hold-and-fade span, yet the open chat stays
        // fully visible.
        chatHud.UpdateChatFade(30.0);
        Check("SessionHud OpenChat keeps ChatLog visible past 20s",
            chatHud.ChatLog is { Visible: true, Modulate.A: 1f });
        chatHud.QueueFree();

        // Dropped items carry no floating Label3D tag.
        var axe = new ItemStack("axe", 1, 1f, -1);
        var svDrop = DroppedItem.Create(999, axe);
        // FindChild with recursive true searches the whole subtree, and owned false also matches
        // nodes that have no owner set, so a tag created in code would be found.
        Check("DroppedItem has no floating Tag (Label3D)",
            svDrop.FindChild("Tag", true, false) == null);
        svDrop.QueueFree();

        // The action must be defined in the project's input map.
        Check("InputMap contains 'attack' action", InputMap.HasAction("attack"));

        // Load returns null when the scene cannot be loaded; everything player-related below is
        // guarded by that.
        var packedPlayer = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn");
        Check("Player.tscn loads", packedPlayer != null);
        if (packedPlayer != null)
        {
            var player = packedPlayer.Instantiate();
            Check("PlayerController exists", player is PlayerController);
            // GetNodeOrNull returns null rather than erroring when no child sits at that path.
            var animator = player.GetNodeOrNull<PlayerAnimator>("Animator");
            Check("PlayerAnimator exists", animator != null);

            if (player is PlayerController pc && animator != null)
            {
                // The instance is never added to the scene tree, so the engine never calls _Ready;
                // both are called by hand before the controller is used.
                pc._Ready();
                animator._Ready();
                // Equipping the axe stack must attach a node named HeldWeapon somewhere under the
                // player.
                pc.UpdateHeldWeapon(axe);
                var heldWeapon = pc.FindChild("HeldWeapon", true, false) as Godot.Node3D;
                Check("Held weapon attached to character hand", heldWeapon != null);
                Check("Player is not attacking initially", !pc.IsAttacking);
                Check("Initial combo step is 0", pc.AttackComboStep == 0);

                // Core attack state machine checks
                pc.TryAttack();
                Check("IsAttacking is true after TryAttack", pc.IsAttacking);
                Check("AttackComboStep is 0 (Slash)", pc.AttackComboStep == 0);
                Check("AttackIndex is 1", pc.AttackIndex == 1);

                pc.UpdateAttack(0.2F);
                Check("IsAttacking remains true during attack", pc.IsAttacking);

                pc.TryAttack(); // Attack in flight; not queued.
                Check("Attacking in-flight does not queue: AttackIndex remains 1", pc.AttackIndex == 1);
                Check("Attacking in-flight does not switch step: AttackComboStep remains 0", pc.AttackComboStep == 0);

                pc.UpdateAttack(0.2F); // Total 0.4s, still swinging.
                Check("Full attack still executing: IsAttacking remains true", pc.IsAttacking);
                Check("AttackIndex remains 1 before completion", pc.AttackIndex == 1);

                pc.UpdateAttack(0.1F); // Total 0.5s ends the first swing.
                Check("First attack finished: IsAttacking is false", !pc.IsAttacking);

                // Only after the first swing finished does a press advance the combo, to step 1
                // with AttackIndex 2.
                pc.TryAttack();
                Check("Combo triggered after full completion: AttackComboStep is 1 (Chop)", pc.AttackComboStep == 1);
                Check("AttackIndex is 2", pc.AttackIndex == 2);
                Check("IsAttacking is true for second attack", pc.IsAttacking);

                pc.UpdateAttack(1.0F);
                Check("Attack finished: IsAttacking is false", !pc.IsAttacking);

                // A third swing is started only to be cut off: a 3 m/s shove 0.15 s in must end it
                // and reset the combo step to 0.
                pc.TryAttack();
                Check("Attack started for knockback check", pc.IsAttacking);
                pc.UpdateAttack(0.15F);
                // The same 3 m/s shove later fails to break a charge in HoldAttackChecks, while
                // here it does cancel a plain swing.
                pc.ApplyKnockback(new Godot.Vector3(3, 0, 0));
                Check("Knockback cancels current attack: IsAttacking is false", !pc.IsAttacking);
                Check("Knockback resets combo: AttackComboStep is 0", pc.AttackComboStep == 0);
            }

            // Freeing the root frees pc and animator with it, since both belong to this one
            // instance.
            player.Free();

            // The hold checks reuse the packed scene, so they run only when it loaded.
            HoldAttackChecks(packedPlayer, Check);
        }

        // Knockback checks need no player scene and run in every case.
        KnockbackChecks(Check);

        // Animals take damage and die.
        Check("Animal database loaded", AnimalDatabase.Count > 0);
        // Get returns AnimalSpecies.Unknown rather than null for a missing name, which is what the
        // guard below tests.
        AnimalSpecies deer = AnimalDatabase.Get("deer");
        Check("Deer species loaded", deer != AnimalSpecies.Unknown);
        if (deer != AnimalSpecies.Unknown)
        {
            // A record for the deer at full health, placed 1.5 m along -Z, which is Godot's
            // forward direction.
            var animalRec = new AnimalRecord
            {
                Id = new AnimalId(42),
                Species = deer,
                Home = Godot.Vector3.Zero,
                Herd = 0,
                Position = new Godot.Vector3(0, 0, -1.5F),
                Yaw = 0,
                Health = deer.MaxHealth,
            };
            var animal = Animal.Create(animalRec, true);
            // 8u is the single bit value 8, Godot's collision layer 4 in the editor's 1-based
            // numbering.
            Check("Animal body created with MobLayer", (animal.CollisionLayer & 8u) != 0u);
            Check("Deer initial health is MaxHealth (40)", Godot.Mathf.IsEqualApprox(animalRec.Health, 40F));

            // ApplyDamage returns true on a kill: 40 − 24 = 16 survives, and a second 24 leaves
            // −8, which is at or below zero and dead.
            bool killedByAxe = animalRec.ApplyDamage(24F);
            Check("Axe hit deals 24 damage, animal survives with 16 HP", !killedByAxe && Godot.Mathf.IsEqualApprox(animalRec.Health, 16F));

            bool killedByAxe2 = animalRec.ApplyDamage(24F);
            Check("Second axe hit kills animal", killedByAxe2 && animalRec.IsDead && animalRec.Health <= 0);
            animal.Free();
        }

        // The totals line is printed even when checks failed.
        Godot.GD.Print($"[consolecheck] Finished: {passed} passed, {failed} failed.");
        // Only a run with zero failures exits with 0; any failure gives 1.
        exitCode = failed == 0 ? 0 : 1;
        return true;
    }

    // Attack fires on release. Holding past a short threshold charges instead —
    // checked at 60 fps so the 0.3 s threshold and the drain rate are the real numbers.
    private static void HoldAttackChecks(PackedScene packedPlayer, System.Action<string, bool> Check)
    {
        (PlayerController pc, PlayerVitals vitals, Godot.Node node) Fresh()
        {
            // Each scenario builds its own instance, so charge, stamina and combo state never leak
            // between scenarios.
            var n = packedPlayer.Instantiate();
            var pc = (PlayerController)n;
            var vitals = new PlayerVitals { Name = "Vitals" };
            // The vitals node is added as a child before _Ready runs, so it is already in place
            // under the name Vitals when the controller initialises.
            pc.AddChild(vitals);
            pc._Ready();
            // The root node is returned as well so the caller can Free the whole instance.
            return (pc, vitals, n);
        }
        // One frame at 60 fps is about 0.0167 s.
        const float dt = 1F / 60F;

        // A quick tap: press and release inside the threshold — the plain slash.
        var (tap, _, tapNode) = Fresh();
        // The call pattern throughout: the frame the button goes down passes attackHeld true,
        // frames with the button still down pass only attackPressed true, and the release frame
        // passes both false.
        tap.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        Check("Hold: a press alone does not swing yet", !tap.IsAttacking && !tap.IsCharging);
        // Released after a single frame, about 0.017 s, which is well under the threshold, so the
        // release fires the plain slash.
        tap.StepAttackInput(attackHeld: false, attackPressed: false, dt);
        Check("Hold: a quick tap swings the normal slash", tap.IsAttacking && tap.AttackComboStep == 0);

        // A tap during a swing is not queued; one after it finishes chains the chop.
        tap.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        tap.StepAttackInput(attackHeld: false, attackPressed: false, dt);
        Check("Hold: attack press during swing does not queue: AttackIndex is 1", tap.AttackIndex == 1);
        // 0.5 s matches the swing length seen in the TryAttack checks, so the slash ends here.
        tap.UpdateAttack(0.5F);
        Check("Hold: first attack finishes completely", !tap.IsAttacking);
        tap.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        tap.StepAttackInput(attackHeld: false, attackPressed: false, dt);
        Check("Hold: attack after completion fires combo chop", tap.IsAttacking && tap.AttackComboStep == 1 && tap.AttackIndex == 2);
        // A 3 m/s shove cancels an ordinary swing, unlike a charge further down.
        tap.ApplyKnockback(new Godot.Vector3(3, 0, 0));
        Check("Hold: knockback cancels in-flight swing", !tap.IsAttacking);
        tapNode.Free();

        // Hold for 0.3 s, then charge: the heavy blow builds up and drains stamina.
        var (pc, vitals, node) = Fresh();
        // One press frame plus 18 held frames makes 19 frames, about 0.317 s, just past the 0.3 s
        // threshold; 18 frames alone would only reach it exactly.
        pc.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        for (int i = 0; i < 18; i++)
        {
            pc.StepAttackInput(attackHeld: false, attackPressed: true, dt);
        }
        Check("Hold: holding past the threshold starts a charge", pc.IsCharging && !pc.IsAttacking);

        // Half a second of charging drains half a second's worth of stamina.
        float stamina = vitals.CurrentStamina;
        for (int i = 0; i < 30; i++)
        {
            pc.StepAttackInput(attackHeld: false, attackPressed: true, dt);
        }
        float drained = stamina - vitals.CurrentStamina;
        Check($"Hold: charging drains stamina ({drained:0.0} over 0.5 s, expected ~{pc.ChargeStaminaDrain * 0.5F:0.0})",
            Godot.Mathf.Abs(drained - pc.ChargeStaminaDrain * 0.5F) < 0.5F);
        // After about 0.5 s of charge the level must be past 0.4 but not yet full.
        Check($"Hold: charge builds while held ({pc.ChargeLevel:0.00})",
            pc.ChargeLevel is > 0.4F and < 1F);

        // Release throws the heavy blow and pays its stamina.
        float charged = pc.ChargeLevel;
        float staminaAtRelease = vitals.CurrentStamina;
        pc.StepAttackInput(attackHeld: false, attackPressed: false, dt); // no press this frame — release fires it
        Check("Hold: release throws the heavy blow", pc.IsAttacking && pc.AttackComboStep == 2);
        Check("Hold: the heavy blow keeps its charge", Godot.Mathf.IsEqualApprox(pc.ChargeLevel, charged));
        // IsEqualApprox against HeavyStaminaCost means the release frame must take exactly the
        // blow's cost, with no extra charge drain on that frame.
        Check("Hold: the heavy blow costs its stamina",
            Godot.Mathf.IsEqualApprox(staminaAtRelease - vitals.CurrentStamina, pc.HeavyStaminaCost));
        Check($"Hold: a charged blow hits harder than a chop (power {pc.SwingPower:0.00})",
            pc.SwingPower > 1.3F);

        // Two seconds is long enough for the heavy blow to end, after which ChargeLevel must be
        // back at 0.
        pc.UpdateAttack(2F); // let it finish
        Check("Hold: the heavy blow finishes", !pc.IsAttacking && pc.ChargeLevel == 0F);
        node.Free();

        // Run dry mid-charge: the charge breaks and the attack announces it.
        var (dry, dryVitals, dryNode) = Fresh();
        // ChargeCancelled passes a reason string; capturing it lets the loop below stop as soon as
        // the cancel happens.
        string reason = null;
        dry.ChargeCancelled += r => reason = r;
        // SetValues keeps current health and sanity and lowers only stamina, to 20.
        dryVitals.SetValues(dryVitals.CurrentHealth, 20F, dryVitals.CurrentSanity);
        dry.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        // At most 180 frames, 3 s, but the loop exits the frame a reason arrives; if none ever
        // does, the check message shows "never".
        for (int i = 0; i < 180 && reason == null; i++) // 3 s
        {
            dry.StepAttackInput(attackHeld: false, attackPressed: true, dt);
        }
        Check("Hold: stamina running out cancels the charge (" + (reason ?? "never") + ")", reason == "out of stamina" && !dry.IsCharging && !dry.IsAttacking);

        // Still breathless: release does not swing.
        dry.StepAttackInput(attackHeld: false, attackPressed: false, dt);
        Check("Hold: letting go after a cancel does not swing", !dry.IsAttacking);
        dryNode.Free();

        // A charge may start on a nearly empty bar, but releasing without enough
        // stamina for the blow cancels it.
        var (frugal, frugalVitals, frugalNode) = Fresh();
        string frugalReason = null;
        frugal.ChargeCancelled += r => frugalReason = r;
        // With 12 stamina, 1 + 24 frames, about 0.42 s, is past the threshold, so a charge must
        // still start on the low bar.
        frugalVitals.SetValues(frugalVitals.CurrentHealth, 12F, frugalVitals.CurrentSanity);
        frugal.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        for (int i = 0; i < 24; i++) // a touch past the threshold
        {
            frugal.StepAttackInput(attackHeld: false, attackPressed: true, dt);
        }
        Check("Hold: a charge starts on a nearly-empty bar", frugal.IsCharging);
        // The release frame must cancel rather than swing, with the same "out of stamina" reason,
        // because the stamina left is below the blow's cost.
        frugal.StepAttackInput(attackHeld: false, attackPressed: false, dt);
        Check($"Hold: releasing with less stamina than the blow costs cancels it (" +
            $"{frugalVitals.CurrentStamina:0.0} left)", !frugal.IsAttacking && frugalReason == "out of stamina");
        frugalNode.Free();

        // No stamina: no swing.
        var (winded, windedVitals, windedNode) = Fresh();
        // With zero stamina even a one-frame tap must not swing.
        windedVitals.SetValues(windedVitals.CurrentHealth, 0F, windedVitals.CurrentSanity);
        winded.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        winded.StepAttackInput(attackHeld: false, attackPressed: false, dt);
        Check("Hold: no stamina, no swing", !winded.IsAttacking);
        windedNode.Free();

        // A zombie-strength bite (3 m/s) sits under the charge-breaking threshold;
        // a hard hit still breaks it.
        var (mauled, _, mauledNode) = Fresh();
        // The same 19-frame hold as above puts the controller into a charge before the shoves.
        mauled.StepAttackInput(attackHeld: true, attackPressed: true, dt);
        for (int i = 0; i < 18; i++)
        {
            mauled.StepAttackInput(attackHeld: false, attackPressed: true, dt);
        }
        // A 3 m/s shove leaves the charge running; the 6 m/s hit with a little lift ends both
        // charge and attack and must set StaggerTimer above 0.2 s.
        mauled.ApplyKnockback(new Godot.Vector3(3, 0, 0));
        Check("Knockback: a zombie-strength bite (3 m/s) does not break a charge", mauled.IsCharging);
        mauled.ApplyKnockback(new Godot.Vector3(6, 0.5F, 0));
        Check("Knockback: a hard hit breaks a charge", !mauled.IsCharging && !mauled.IsAttacking);
        Check($"Knockback: a hard hit staggers ({mauled.StaggerTimer:0.00} s)", mauled.StaggerTimer > 0.2F);
        mauledNode.Free();
    }

    // How hard a hit shoves, checked by value: the bludgeon moves a zombie most,
    // the blade least, and a wind-up's power scales it. Then the animal end: a
    // strong hit staggers the beast.
    private static void KnockbackChecks(System.Action<string, bool> Check)
    {
        // The items, species and masses come from the loaded databases, so these checks compare
        // the configured data rather than fixed numbers.
        ItemDefinition knife = ItemDatabase.Get("knife");
        ItemDefinition crowbar = ItemDatabase.Get("crowbar");
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        AnimalSpecies fox = AnimalDatabase.Get("fox");
        AnimalSpecies bullSp = AnimalDatabase.Get("bull");
        // Knockback.Speed takes the weapon's knockback value, a power factor and the target's
        // mass: the knife hits at power 0.8, the crowbar at 1, and a full heavy blow at 2.4.
        float bySword = Knockback.Speed(knife.Knockback, power: 0.8F, zombie.Mass);
        float byBar = Knockback.Speed(crowbar.Knockback, power: 1F, zombie.Mass);
        float byBarCharged = Knockback.Speed(crowbar.Knockback, power: 2.4F, zombie.Mass);
        Check($"Knockback: crowbar shoves a zombie harder than a knife ({byBar:0.0} vs {bySword:0.0} m/s)",
            byBar > bySword * 2.5F);
        Check($"Knockback: a full heavy blow shoves hardest ({byBarCharged:0.0} m/s)",
            byBarCharged > byBar * 2F);
        // The bound is 1.4× rather than 1.5×, so power 1.5 only has to scale the speed nearly in
        // proportion.
        Check($"Knockback: strength scales it ({Knockback.Speed(crowbar.Knockback, power: 1.5F, zombie.Mass):0.0} at 1.5x)",
            Knockback.Speed(crowbar.Knockback, power: 1.5F, zombie.Mass) > byBar * 1.4F);
        // Heavier targets move less: the fox must move faster than the zombie, and the zombie more
        // than twice as fast as the bull.
        float byFox = Knockback.Speed(crowbar.Knockback, power: 1F, fox.Mass);
        float byBull = Knockback.Speed(crowbar.Knockback, power: 1F, bullSp.Mass);
        Check($"Knockback: mass resists it — fox {byFox:0.0}, zombie {byBar:0.0}, bull {byBull:0.0} m/s",
            byFox > byBar && byBar > byBull * 2F);
        // Even power 2.4 against a mass of 1 must not push the result past the cap of 12.
        Check("Knockback: never faster than the cap", Knockback.Speed(12F, power: 2.4F, mass: 1F) <= 12F);

        // Direction: straight away from the striker, with lift for a hard blow.
        Godot.Vector3 impulse = Knockback.Impulse(
            Godot.Vector3.Zero, new Godot.Vector3(0, 0, -2), 8F, Godot.Vector3.Forward);
        // The target sits 2 m along -Z from a striker at the origin; with speed 8 the impulse must
        // point along -Z with more than 7 of the 8 there, plus some upward lift.
        Check("Knockback: pushes away from the striker, with lift for a hard blow", impulse.Z < -7F && impulse.Y > 0F);

        // The beast reacts: shoved hard enough, it is staggered.
        var animalRec = new AnimalRecord { Id = new AnimalId(77), Species = zombie, Home = Godot.Vector3.Zero, Herd = 0, Health = zombie.MaxHealth };
        // The record gets the charged crowbar speed sideways plus 1 upward; that shove must leave
        // it staggered, and the timer value is printed in the message.
        animalRec.Shove(new Godot.Vector3(byBarCharged, 1F, 0));
        Check($"Knockback: a shoved animal is staggered ({animalRec.StaggerTimer:0.00} s)", animalRec.IsStaggered);
    }
}
