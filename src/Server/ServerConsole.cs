using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Server;

/// <summary>
/// The dedicated server's console: a colored, scrolling log plus an interactive command line.
/// Reads commands from the window input field and — always — from standard input, so the server
/// still takes commands when it is launched by a launcher with its output piped (a pipe has no
/// window to type into, so the prompt would otherwise be unreachable).
/// </summary>
public sealed partial class ServerConsole : Node
{
    /// <summary>Maximum number of entries kept for up/down recall.</summary>
    private const int MaxHistory = 50;

    /// <summary>
    /// The stdin reader thread enqueues here and _Process drains it on the main thread, so Run and
    /// every widget update it causes happen on the main thread. This queue is the only state the
    /// two threads share besides _reading.
    /// </summary>
    private readonly ConcurrentQueue<string> _pending = new();
    private readonly List<string> _history = new();
    private ConsoleCommands _commands = null!;
    private TabCompleter _completer = null!;
    private System.Threading.Thread? _reader;
    private volatile bool _reading;
    private int _historyCursor;
    private string _stashedInput = string.Empty;
    private RichTextLabel _log = null!;
    private LineEdit _input = null!;

    /// <summary>The command lines the console has run, oldest first.</summary>
    public IReadOnlyList<string> History => _history;

    /// <summary>The live console, for log taps. Null outside the server process.</summary>
    public static ServerConsole? Instance { get; private set; }

    /// <summary>Requests a graceful shutdown. Injected by the hosting scene.</summary>
    public required Action OnShutdownRequested { get; init; }

    public override void _Ready()
    {
        Instance = this;
        // Always keeps _Process draining queued commands while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _commands = new ConsoleCommands(OnShutdownRequested) { OnClear = Clear };
        _completer = new TabCompleter(_commands);
        if (!App.LaunchOptions.Headless)
        {
            BuildWindowConsole();
        }

        StartStdinReader();
        Write($"Zalteno dedicated server. {App.LaunchOptions.Describe()}");
        Write("Type 'help' for the command list.");
    }

    public override void _ExitTree()
    {
        // The static is cleared only when it still points here, so an older console leaving the
        // tree cannot wipe a newer one's reference.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }

        // This stops the reader loop at its next check. The thread is a background thread, so it
        // never keeps the process alive on its own.
        _reading = false;
    }

    public override void _Process(double delta)
    {
        while (_pending.TryDequeue(out var line))
        {
            Run(line);
        }
    }

    /// <summary>Formats <paramref name="line"/> for the colored console: dim timestamp, colored tag, status coloring.</summary>
    /// <returns>BBCode-tagged text.</returns>
    internal static string ToMarkup(string line)
    {
        var stampMatch = TimestampPrefixRegex().Match(line);
        var stamp = stampMatch.Success ? Colored(StampColor, stampMatch.Value) : string.Empty;
        var rest = stampMatch.Success ? line[stampMatch.Length..].TrimStart(' ') : line;
        // The separating space is added only when both a stamp and some text remain.
        var gap = stamp.Length > 0 && rest.Length > 0 ? " " : string.Empty;

        if (rest.StartsWith("> ", StringComparison.Ordinal))
        {
            // An echoed command, not server output.
            return stamp + gap + Colored(EchoColor, rest);
        }

        if (rest.StartsWith("* ", StringComparison.Ordinal))
        {
            // A lifecycle notice ("* name joined"), shown in a flat tint.
            return stamp + gap + Colored(NoticeColor, rest);
        }

        if (rest.StartsWith('<'))
        {
            // Chat: color the speaker's name and leave the message text plain.
            var close = rest.IndexOf("> ", StringComparison.Ordinal);
            // A value above 1 requires at least one character between '<' and "> ". For "<Ann>
            // hi", close is 4, the name part is "<Ann>" and the message is " hi". "<> x" falls
            // through to the ordinary coloring below.
            if (close > 1)
            {
                return stamp + gap
                       + Colored(ChatNameColor, rest[..(close + 1)])
                       + Escape(rest[(close + 1)..]);
            }
        }

        // Lines Godot logged itself arrive already colored; echoing them back must not flatten
        // or double-wrap that, so pass those through verbatim.
        if (rest.Contains("[color=", StringComparison.OrdinalIgnoreCase))
        {
            return stamp + gap + rest;
        }

        var tag = string.Empty;
        var tagMatch = TagPrefixRegex().Match(rest);
        if (tagMatch.Success)
        {
            tag = Colored(TagColor, tagMatch.Value);
            rest = rest[tagMatch.Length..];
        }

        // The checks run in order error, then warning, then good, so a line such as "save failed,
        // 3 saved" is colored as an error.
        var body = ErrorRegex().IsMatch(rest) ? Colored(ErrorColor, rest)
            : WarnRegex().IsMatch(rest) ? Colored(WarnColor, rest)
            : GoodRegex().IsMatch(rest) ? Colored(GoodColor, rest)
            : Escape(rest);
        return stamp + gap + tag + body;
    }

    /// <summary>The current local time for the console's per-line stamp, e.g. "9:41:07 PM".</summary>
    public static string FormatTimestamp(DateTime? time = null, CultureInfo? culture = null)
    {
        var stamp = time ?? DateTime.Now;
        return stamp.ToString("T", culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>Prefixes <paramref name="line"/> with its timestamp, once: a line that already carries one is returned untouched.</summary>
    public static string FormatLine(string line, DateTime? time = null, CultureInfo? culture = null)
    {
        if (string.IsNullOrEmpty(line))
        {
            return string.Empty;
        }

        return TimestampPrefixRegex().IsMatch(line)
            ? line
            : $"[{FormatTimestamp(time, culture)}] {line}";
    }

    /// <summary>Appends <paramref name="text"/>, one entry per line.</summary>
    public void Write(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Stamp every output line with the local time, in plain text, so the standard terminal
        // and the console log sink carry it too; ToMarkup then dims it in the colored view.
        // A line that already starts with a bracketed timestamp keeps its own: nested log sinks
        // would otherwise each add a copy.
        var normalized = text.Replace("\r\n", "\n");
        // The stamp is taken once, so every line of one Write call carries the same time.
        var stamp = FormatTimestamp();
        var lines = normalized.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Splitting "a\n" gives ["a", ""]. Only that final empty piece is dropped; empty lines
            // in the middle still get a bare stamp.
            if (line.Length == 0 && i == lines.Length - 1)
            {
                // A trailing empty segment is just the terminator on the final newline.
                continue;
            }

            var stamped = line.Length == 0
                ? $"[{stamp}]"
                : TimestampPrefixRegex().IsMatch(line) ? line
                : $"[{stamp}] {line}";
            // The plain line goes to the OS terminal, stripped; the markup line into the widget.
            GD.Print(ConsoleCommands.StripMarkup(stamped));
            // The log widget exists only when the window console was built, so headless runs print
            // to the terminal alone.
            _log?.AppendText(ToMarkup(stamped) + "\n");
        }
    }

    /// <summary>Clears the on-screen log.</summary>
    public void Clear()
    {
        _log?.Clear();
        try
        {
            System.Console.Clear();
        }
        catch
        {
            // No terminal (detached or redirected) — the on-screen log is already cleared.
        }
    }

    /// <summary>Runs a command line, echoing it and its output into the log.</summary>
    internal void Run(string line)
    {
        // Whitespace-only lines are neither run nor recorded in history.
        if (line.Trim().Length == 0)
        {
            return;
        }

        // The console can be driven without booting its own _Ready (a launcher that instantiates
        // the scene piecemeal, or a test): fall back to a shutdown that does nothing, and build
        // the command table lazily, rather than failing with a NullReferenceException.
        _commands ??= new ConsoleCommands(OnShutdownRequested ?? (() => { })) { OnClear = Clear };
        // OnClear is set even when the table already exists, because the fallback builds in
        // BuildWindowConsole and TabComplete create it without a clear callback.
        _commands.OnClear ??= Clear;
        _completer ??= new TabCompleter(_commands);
        _history.Add(line);
        // Once the history holds more than MaxHistory entries, the oldest ones are dropped.
        while (_history.Count > MaxHistory)
        {
            _history.RemoveAt(0);
        }

        // After a run, the cursor returns to the draft position just past the newest entry.
        _historyCursor = _history.Count;
        _stashedInput = string.Empty;
        Write("> " + line);
        Write(_commands.Execute(line));
    }

    private void StartStdinReader()
    {
        _reading = true;
        _reader = new System.Threading.Thread(ReadLoop) { IsBackground = true, Name = "ZaltenoServerConsole" };
        _reader.Start();
    }

    private void ReadLoop()
    {
        while (_reading)
        {
            string? line;
            try
            {
                // A launcher with a console window sends keystrokes as stdin: polling
                // KeyAvailable keeps a blocking read from starving shutdown.
                if (!System.Console.IsInputRedirected)
                {
                    // Only an interactive terminal is polled; redirected input goes straight to a
                    // blocking ReadLine. Polling every 50 ms means a cleared _reading is noticed
                    // within about that long.
                    while (_reading && !System.Console.KeyAvailable)
                    {
                        System.Threading.Thread.Sleep(50);
                    }

                    if (!_reading)
                    {
                        return;
                    }
                }

                line = System.Console.ReadLine();
            }
            catch (Exception)
            {
                return; // No stdin (detached, or closed): the window console still works.
            }

            // Null means end of stream, so the reader exits and stdin accepts no more commands.
            if (line is null)
            {
                return;
            }

            _pending.Enqueue(line);
        }
    }

    internal void BuildWindowConsole()
    {
        // Layer 10 places the console above canvas layers with lower numbers.
        var layer = new CanvasLayer { Name = "Console", Layer = 10 };
        AddChild(layer);

        var root = UiKit.Fill(new Control());
        layer.AddChild(root);

        var backdrop = UiKit.Fill(new ColorRect { Color = new Color(0.05f, 0.06f, 0.08f, 1.0f) });
        root.AddChild(backdrop);

        var column = UiKit.Fill(new VBoxContainer());
        column.AddThemeConstantOverride("separation", 6);
        column.OffsetLeft = 12;
        column.OffsetTop = 12;
        column.OffsetRight = -12;
        column.OffsetBottom = -12;
        root.AddChild(column);

        var mono = GD.Load<Font>("res://Assets/Fonts/Inconsolata/Inconsolata-VariableFont_wdth,wght.ttf");
        _log = new RichTextLabel
        {
            BbcodeEnabled = true,
            ScrollFollowing = true,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SelectionEnabled = true,
        };
        if (mono is not null)
        {
            _log.AddThemeFontOverride("normal_font", mono);
            _log.AddThemeFontOverride("bold_font", mono);
            _log.AddThemeFontOverride("italics_font", mono);
            _log.AddThemeFontOverride("bold_italics_font", mono);
            _log.AddThemeFontOverride("mono_font", mono);
        }

        _log.AddThemeFontSizeOverride("normal_font_size", 16);
        column.AddChild(_log);

        _input = new LineEdit
        {
            PlaceholderText = "command",
            CustomMinimumSize = new Vector2(0, 38),
            KeepEditingOnTextSubmit = true,
        };
        if (mono is not null)
        {
            _input.AddThemeFontOverride("font", mono);
        }

        // Fallback only, like Clear above: when the console runs without its own _Ready (a test,
        // or a launcher that drives it piecemeal), these may still be null, and a LineEdit
        // without a completer would NullReferenceException on the first keystroke.
        _commands ??= new ConsoleCommands(OnShutdownRequested ?? (() => { }));
        _completer ??= new TabCompleter(_commands);
        _input.AddThemeFontSizeOverride("font_size", 16);
        _input.TextSubmitted += OnSubmitted;
        // Any edit closes the current tab cycle.
        _input.TextChanged += _ => _completer?.Reset();
        column.AddChild(_input);
        // Focus can only be grabbed once the field is inside the scene tree.
        if (_input.IsInsideTree())
        {
            _input.GrabFocus();
        }
    }

    /// <summary>The console's prompt line, exposed for tests.</summary>
    internal LineEdit InputField => _input;

    /// <summary>The console's scrolling log, exposed for tests.</summary>
    internal RichTextLabel LogField => _log;

    internal void OnSubmitted(string text)
    {
        if (_input is null)
        {
            return;
        }

        _input.Text = string.Empty;
        _stashedInput = string.Empty;
        _completer?.Reset();
        Run(text);
        if (_input.IsInsideTree())
        {
            _input.GrabFocus();
        }
    }

    public override void _Input(InputEvent @event)
    {
        // Tab completes while the line has focus; Up/Down recall history. Both are consumed so
        // Tab can never fall through to the HUD's own input handling.
        if (_input is null || !_input.HasFocus() || @event is not InputEventKey key || !key.Pressed)
        {
            return;
        }

        var handled = true;
        // The logical key is preferred, and the physical key is used only when the event has no
        // logical keycode.
        var physical = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
        switch (physical)
        {
            case Key.Tab:
                // Shift+Tab cycles backwards, the same as Backtab below.
                TabComplete(key.ShiftPressed);
                break;
            case Key.Backtab:
                TabComplete(reverse: true);
                break;
            case Key.Up:
                RecallHistory(-1);
                break;
            case Key.Down:
                RecallHistory(1);
                break;
            default:
                handled = false;
                break;
        }

        if (handled)
        {
            // Marking the event handled stops later input handlers from seeing it.
            GetViewport().SetInputAsHandled();
        }
    }

    private void TabComplete(bool reverse)
    {
        if (_input is null)
        {
            return;
        }

        // The console can be driven without its own _Ready (the harness test), so the table and
        // completer may still be null here: build them lazily, like the Clear callbacks do.
        _commands ??= new ConsoleCommands(OnShutdownRequested ?? (() => { }));
        _completer ??= new TabCompleter(_commands);
        _completer.HandleTab(_input, Write, reverse);
    }

    internal void RecallHistory(int step)
    {
        // Any recall ends the current tab cycle.
        _completer?.Reset();
        if (_input is null || _history.Count == 0)
        {
            return;
        }

        // The draft is stashed only when leaving the draft position, so moving between older
        // entries never overwrites what was typed.
        if (_historyCursor == _history.Count)
        {
            // Leaving the draft: remember what was typed.
            _stashedInput = _input.Text;
        }

        // Cursor positions run from 0 to Count, where Count stands for the unsent draft. With
        // three entries and the cursor at 3, Up moves to 2 and shows _history[2]. Down from 2
        // returns to 3 and restores the stashed draft. Up at 0 clamps to 0 and changes nothing.
        var next = Mathf.Clamp(_historyCursor + step, 0, _history.Count);
        if (next == _historyCursor)
        {
            return;
        }

        _historyCursor = next;
        _input.Text = _historyCursor < _history.Count ? _history[_historyCursor] : _stashedInput;
        _input.CaretColumn = _input.Text.Length;
    }

    /// <summary>
    /// This matches stamps like "[9:41:07 PM]" or "[21:41:07]". Only lines that start this way are
    /// treated as already stamped.
    /// </summary>
    private static readonly Regex TimestampPrefixPattern = new(@"^\[\d{1,2}:\d{2}:\d{2}(?:\s+[AP]M)?\]");
    private static Regex TimestampPrefixRegex() => TimestampPrefixPattern;

    /// <summary>
    /// A tag must begin with a letter, so a leading timestamp is never mistaken for a tag.
    /// </summary>
    private static readonly Regex TagPrefixPattern = new(@"^\[[A-Za-z][A-Za-z0-9 ._/-]*\]");
    private static Regex TagPrefixRegex() => TagPrefixPattern;

    private static readonly Regex ErrorPattern = new(@"\b(?:FATAL|errors?|failed|failure|cannot|could not|exception|crash(?:ed)?)\b", RegexOptions.IgnoreCase);
    private static Regex ErrorRegex() => ErrorPattern;

    private static readonly Regex WarnPattern = new(@"\b(?:warning|No password set|disabled|busy|kicked|banned|Stopping|Session ended|NEW VERSION AVAILABLE)\b", RegexOptions.IgnoreCase);
    private static Regex WarnRegex() => WarnPattern;

    private static readonly Regex GoodPattern = new(@"\b(?:is up|up to date|enabled|joined|Listed on|saved)\b", RegexOptions.IgnoreCase);
    private static Regex GoodRegex() => GoodPattern;

    // Colors for the colored console (#RRGGBB).
    private const string StampColor = "#6b7280";
    private const string TagColor = "#6cb6d9";
    private const string EchoColor = "#7dd3fc";
    private const string ChatNameColor = "#c4a8ff";
    private const string NoticeColor = "#e6c07b";
    private const string ErrorColor = "#ff6b6b";
    private const string WarnColor = "#f5c451";
    private const string GoodColor = "#6fdc8c";

    /// <summary>
    /// Every '[' in plain text becomes "[lb]", so logged text cannot open or close BBCode tags.
    /// </summary>
    private static string Escape(string text) => text.Replace("[", "[lb]");

    private static string Colored(string color, string text) =>
        text.Length == 0 ? string.Empty : $"[color={color}]{Escape(text)}[/color]";
}
