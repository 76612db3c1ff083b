/*
 * Runs a console for the dedicated server: lines come from an optional windowed LineEdit or from
 * stdin, and both end up in Run, which records history, echoes the line and writes the command's
 * result. The stdin thread only enqueues lines, and _Process drains the queue, so stdin commands
 * run on the main thread. Write timestamps each output line, prints it to stdout and, when the
 * window exists, appends it to the log. Up and Down walk the history while keeping the unsent
 * input, and Tab goes to a completer that is reset whenever the text changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Godot;
using Zalteno.Core.Client;

namespace Zalteno.Core.Server;

/// <summary>
///     Dedicated server administered from the console/terminal window.
///     Two input paths feed the same command table:
///     - Windowed runs: a Control panel with a LineEdit and a log.
///     - Always: a background thread reading stdin, drained on the main
///       thread in _Process.
/// </summary>
public sealed partial class ServerConsole : Node
{
    /// <summary>
    /// Once the history grows past this count, the oldest entries are dropped.
    /// </summary>
    private const int MaxHistory = 50;

    /// <summary>
    /// The stdin thread fills this queue and _Process empties it, so no lock is needed.
    /// </summary>
    private readonly ConcurrentQueue<string> _pending = new();
    private readonly List<string> _history = new();
    private ConsoleCommands? _commands;
    private TabCompleter? _completer;
    private Thread? _reader;
    /// <summary>
    /// Clearing this stops the loop only after the blocked ReadLine returns its next line.
    /// </summary>
    private volatile bool _reading;

    /// <summary>
    /// An index into _history, where a value equal to Count means the cursor is past the newest
    /// entry and the stashed input is shown.
    /// </summary>
    private int _historyCursor;
    /// <summary>
    /// Holds the text that was being typed before stepping into history, and is restored on
    /// stepping back past the newest entry.
    /// </summary>
    private string _stashedInput = string.Empty;

    private RichTextLabel? _log;
    private LineEdit? _input;

    public IReadOnlyList<string> History => _history;

    public required Action OnShutdownRequested { get; init; }

    public override void _Ready()
    {
        // Keeps commands processing while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;

        // Relies on OnShutdownRequested having been set at construction, since it is required and
        // init-only.
        _commands = new ConsoleCommands(OnShutdownRequested);
        _completer = new TabCompleter(_commands);

        if (!Zalteno.Core.App.LaunchOptions.Headless)
            BuildWindowConsole();

        // The stdin reader starts in both headless and windowed runs.
        StartStdinReader();

        Write($"Zalteno dedicated server. {Zalteno.Core.App.LaunchOptions.Describe()}");
        Write("Type 'help' for the command list.");
    }

    public override void _ExitTree()
    {
        _reading = false;
    }

    public override void _Process(double delta)
    {
        while (_pending.TryDequeue(out var line)) Run(line);
    }

    // Matches a leading "[H:MM:SS]" or "[H:MM:SS AM]" timestamp.
    private static readonly Regex TimestampPrefix =
        new(@"^\[\d{1,2}:\d{2}:\d{2}(?:\s+[AP]M)?\]",
                                                       RegexOptions.Compiled);

    /// <summary>
    ///     The timestamp for a console line: the long time pattern ("T") of
    ///     the given culture, the current culture by default.
    /// </summary>
    public static string FormatTimestamp(DateTime? time = null, CultureInfo? culture = null)
    {
        var stamp = time ?? DateTime.Now;
        return stamp.ToString("T", culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>
    ///     Prefix a console line with a timestamp, unless it already has one.
    /// </summary>
    public static string FormatLine(string line, DateTime? time = null,
                                    CultureInfo? culture = null)
    {
        // Empty input gets no timestamp.
        if (string.IsNullOrEmpty(line)) return string.Empty;
        // For example "[9:05:03 PM] joined" is returned unchanged, while "joined" becomes "[stamp]
        // joined".
        if (TimestampPrefix.IsMatch(line)) return line;
        return $"[{FormatTimestamp(time, culture)}] {line}";
    }

    public void Write(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // A single stamp is shared by every line of a multi-line text.
        var stamp = FormatTimestamp();
        // For example "a\r\nb\n" becomes ["a","b",""], and because the trailing "" is skipped, two
        // lines are printed.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var n = 0; n < lines.Length; n++)
        {
            // Skip only a trailing empty fragment; keep real blank lines.
            if (lines[n].Length == 0 && n == lines.Length - 1) continue;

            // A blank line in the middle shows only the stamp, and a line that already starts with
            // a timestamp is not stamped again.
            var display = lines[n].Length == 0
                              ? $"[{stamp}]"
                              : TimestampPrefix.IsMatch(lines[n])
                                  ? lines[n]
                                  : $"[{stamp}] {lines[n]}";

            GD.Print(display);
            // Escaping "[" as "[lb]" makes the BBCode label show brackets, including the
            // timestamp's own, as text.
            _log?.AppendText($"{display.Replace("[", "[lb]")}\n");
        }
    }

    internal void Run(string line)
    {
        // Whitespace-only lines are neither recorded nor run.
        if (line.Trim().Length == 0) return;

        // A late call must not NRE an unset init-only property.
        if (_commands == null)
            _commands = new ConsoleCommands(OnShutdownRequested ?? (() => { }));
        if (_completer == null) _completer = new TabCompleter(_commands);

        _history.Add(line);
        while (_history.Count > MaxHistory) _history.RemoveAt(0);
        // Each new entry resets browsing to the past-the-end position.
        _historyCursor = _history.Count;
        _stashedInput = string.Empty;

        // The command is echoed before its output.
        Write($"> {line}");
        Write(_commands.Execute(line));
    }

    private void StartStdinReader()
    {
        _reading = true;
        // A background thread does not keep the process alive while it is blocked reading.
        _reader = new Thread(ReadLoop)
                  {
                      IsBackground = true, Name = "ZaltenoServerConsole"
                  };
        _reader.Start();
    }

    private void ReadLoop()
    {
        while (_reading)
        {
            string? line;
            try
            {
                line = System.Console.ReadLine();
            }
            catch (Exception)
            {
                // A read error ends the loop.
                break;
            }

            // On a null line the loop ends, so no more stdin lines are queued.
            if (line == null) return; // stdin closed (no console attached)
            _pending.Enqueue(line);
        }
    }

    // ---- windowed console UI ----

    internal void BuildWindowConsole()
    {
        // Layer 10 draws above the default canvas layer.
        var layer = new CanvasLayer { Name = "Console", Layer = 10 };
        AddChild(layer);

        // Opaque backdrop: this is a terminal, not an overlay on the menu.
        var root = UiKit.Fill(new Control());
        layer.AddChild(root);
        var backdrop = UiKit.Fill(new ColorRect
                                  {
                                      Color = new Color(0.05f, 0.06f, 0.08f, 1f)
                                  });
        root.AddChild(backdrop);

        var margin = 12;
        var box = UiKit.Fill(new VBoxContainer());
        box.AddThemeConstantOverride("separation", 6);
        box.OffsetLeft = margin;
        box.OffsetTop = margin;
        box.OffsetRight = -margin;
        box.OffsetBottom = -margin;
        root.AddChild(box);

        Font? mono = GD.Load<Font>(
            "res://Assets/Fonts/Inconsolata/Inconsolata-VariableFont_wdth,wght.ttf");

        _log = new RichTextLabel
               {
                   BbcodeEnabled = true,
                   ScrollFollowing = true,
                   SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                   SelectionEnabled = true
               };

        // If loading gives no font, the default theme fonts stay in place.
        if (mono != null)
        {
            _log.AddThemeFontOverride("normal_font", mono);
            _log.AddThemeFontOverride("bold_font", mono);
            _log.AddThemeFontOverride("italics_font", mono);
            _log.AddThemeFontOverride("bold_italics_font", mono);
            _log.AddThemeFontOverride("mono_font", mono);
        }

        _log.AddThemeFontSizeOverride("normal_font_size", 16);
        box.AddChild(_log);

        // KeepEditingOnTextSubmit lets Enter submit without the field losing edit mode.
        _input = new LineEdit
                 {
                     PlaceholderText = "command",
                     CustomMinimumSize = new Vector2(0, 38),

                     KeepEditingOnTextSubmit = true
                 };

        if (mono != null) _input.AddThemeFontOverride("font", mono);

        // BuildWindowConsole is internal and may run before _Ready, so the completer used by the
        // handlers below is created here if needed.
        if (_commands == null)
            _commands = new ConsoleCommands(OnShutdownRequested ?? (() => { }));
        if (_completer == null) _completer = new TabCompleter(_commands);

        _input.AddThemeFontSizeOverride("font_size", 16);
        _input.TextSubmitted += OnSubmitted;
        // Any edit restarts the completion cycle.
        _input.TextChanged += _ => _completer?.Reset();
        box.AddChild(_input);

        // GrabFocus needs the node in the tree, which it is when this is called from _Ready.
        if (_input.IsInsideTree()) _input.GrabFocus();
    }

    internal LineEdit? InputField => _input;
    internal RichTextLabel? LogField => _log;

    internal void OnSubmitted(string text)
    {
        if (_input == null) return;
        // The field is cleared before Run so that command output and history do not see stale
        // text.
        _input.Text = string.Empty;
        _stashedInput = string.Empty;
        _completer?.Reset();
        Run(text);
        if (_input.IsInsideTree()) _input.GrabFocus();
    }

    public override void _Input(InputEvent @event)
    {
        // Keys are handled only while the input field has focus.
        if (_input == null || !_input.HasFocus()) return;
        if (@event is not InputEventKey key || !key.Pressed) return;

        // Falls back to the physical key when no logical keycode is reported.
        var code = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
        switch (code)
        {
            // Shift+Tab cycles backward, as does Backtab on platforms that report it.
            case Key.Tab:
                TabComplete(key.ShiftPressed);
                break;
            case Key.Backtab:
                TabComplete(true);
                break;
            case Key.Up:
                RecallHistory(-1);
                break;
            case Key.Down:
                RecallHistory(1);
                break;
            default:
                return;
        }

        // Only the four handled keys reach this line; consuming them stops Tab from moving focus
        // and stops the arrows from acting elsewhere.
        GetViewport().SetInputAsHandled();
    }

    private void TabComplete(bool reverse)
    {
        if (_input == null) return;
        if (_commands == null)
            _commands = new ConsoleCommands(OnShutdownRequested ?? (() => { }));
        if (_completer == null) _completer = new TabCompleter(_commands);
        _completer.HandleTab(_input, Write, reverse);
    }

    internal void RecallHistory(int step)
    {
        _completer?.Reset();
        if (_input == null || _history.Count == 0) return;

        // The typed text is stashed only when leaving the past-the-end position.
        if (_historyCursor == _history.Count)
            _stashedInput = _input.Text;

        // For example, with 3 entries and the cursor at 3, Up moves to 2 and shows _history[2],
        // while Down clamps to 3 and returns unchanged.
        var next = Mathf.Clamp(_historyCursor + step, 0, _history.Count);
        if (next == _historyCursor) return;
        _historyCursor = next;

        _input.Text = _historyCursor < _history.Count
                          ? _history[_historyCursor]
                          : _stashedInput;
        // Puts the caret at the end of the recalled text.
        _input.CaretColumn = _input.Text.Length;
    }
}
