using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client;

/// <summary>
/// The HUD's one message log: chat lines and gameplay notices ("actions") in a single history of the
/// last <see cref="HistoryCap"/> lines. In play, the newest <see cref="PlayLines"/> lines that the
/// current tab allows stand at the bottom; each glows for <see cref="GlowSeconds"/>, then a notice
/// holds until it fades out by <see cref="ActionLifeSeconds"/> and a chat line holds
/// <see cref="ChatHoldSeconds"/> and fades over <see cref="ChatFadeSeconds"/>. Lines that leave play
/// stay in the history, which the open window (opened with the chat bar) lists in full.
/// Lines a tab hides count as unread until a tab shows their kind again.
/// </summary>
public sealed partial class MessageLogView : Control
{
    /// <summary>What a line is: a chat line (said, or a command's reply) or a gameplay notice.</summary>
    public enum Kind { Chat, Action }

    /// <summary>The log's tabs, in the order Ctrl+Tab steps through them.</summary>
    public enum Filter { All, Chat, Actions }

    /// <summary>Lines the history holds; older lines drop off the front.</summary>
    public const int HistoryCap = 100;
    /// <summary>Lines shown in play while the window is closed.</summary>
    public const int PlayLines = 8;
    public const double GlowSeconds = 5.0;
    public const double GlowFadeSeconds = 5.0;
    /// <summary>A notice's life in play, ending with a fade over <see cref="ActionFadeSeconds"/>.</summary>
    public const double ActionLifeSeconds = 30.0;
    public const double ActionFadeSeconds = 3.0;
    public const double ChatHoldSeconds = 10.0;
    public const double ChatFadeSeconds = 10.0;
    private const int FontSize = 16;
    private static readonly Vector2 ClosedSize = new(440f, 240f);
    private static readonly Vector2 OpenSize = new(440f, 420f);

    private readonly List<Line> _lines = new(HistoryCap);
    private readonly int[] _unread = new int[2];
    private readonly RichTextLabel[] _rows = new RichTextLabel[PlayLines];
    private readonly VBoxContainer _play;
    private readonly PanelContainer _window;
    private readonly Label _tabs;
    private readonly RichTextLabel _history;
    private Filter _filter = Filter.All;
    private bool _open;
    private bool _historyDirty;

    public MessageLogView()
    {
        MouseFilter = MouseFilterEnum.Ignore;

        _play = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.End };
        _play.AddThemeConstantOverride("separation", 0);
        UiKit.Fill(_play);
        for (int row = 0; row < PlayLines; row++)
        {
            var line = NewText();
            line.FitContent = true;
            line.Visible = false;
            _rows[row] = line;
            _play.AddChild(line);
        }
        AddChild(_play);

        _window = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _window.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(UiKit.DarkSlate, 0.82f),
            BorderColor = UiKit.BorderSubtle,
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6,
        });
        UiKit.Fill(_window);
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _tabs = new Label { MouseFilter = MouseFilterEnum.Ignore };
        _tabs.AddThemeColorOverride("font_color", UiKit.Dim);
        _tabs.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
        column.AddChild(_tabs);
        _history = NewText();
        _history.ScrollActive = true;
        _history.ScrollFollowing = true;
        _history.SizeFlagsVertical = SizeFlags.ExpandFill;
        column.AddChild(_history);
        _window.AddChild(column);
        AddChild(_window);

        Size = ClosedSize;
    }

    /// <summary>Lines held in the history.</summary>
    public int Count => _lines.Count;

    /// <summary>The tab in force; showing a kind again clears its unread count.</summary>
    public Filter CurrentFilter
    {
        get => _filter;
        set
        {
            _filter = value;
            if (Shows(Kind.Chat)) _unread[(int)Kind.Chat] = 0;
            if (Shows(Kind.Action)) _unread[(int)Kind.Action] = 0;
            _historyDirty = true;
            Refresh();
        }
    }

    /// <summary>The window that lists the whole history; while it is open the in-play lines hide.</summary>
    public bool IsOpen
    {
        get => _open;
        set
        {
            if (_open == value) return;
            _open = value;
            _historyDirty = true;
            Refresh();
        }
    }

    /// <summary>The size the HUD layout should give the log: taller while the window is open.</summary>
    public Vector2 Wanted => _open ? OpenSize : ClosedSize;

    /// <summary>Lines in play under the current tab, at most <see cref="PlayLines"/>; none while the window is open.</summary>
    public int ShowingCount
    {
        get
        {
            if (_open) return 0;
            int n = 0;
            for (int i = _lines.Count - 1; i >= 0 && n < PlayLines; i--)
                if (InPlay(_lines[i]) && Shows(_lines[i].Kind)) n++;
            return n;
        }
    }

    /// <summary>The text the open window lists: every held line the current tab allows, oldest first.</summary>
    public string HistoryText
    {
        get
        {
            var text = new StringBuilder();
            foreach (var line in _lines)
            {
                if (!Shows(line.Kind)) continue;
                if (text.Length > 0) text.Append('\n');
                text.Append(line.Plain);
            }
            return text.ToString();
        }
    }

    /// <summary>Lines of one kind held in the history.</summary>
    public int CountOf(Kind kind)
    {
        int n = 0;
        foreach (var line in _lines)
            if (line.Kind == kind) n++;
        return n;
    }

    /// <summary>Held lines of one kind (every kind when null), oldest first, one per line.</summary>
    public string TextOf(Kind? kind)
    {
        var text = new StringBuilder();
        foreach (var line in _lines)
        {
            if (kind is { } k && line.Kind != k) continue;
            if (text.Length > 0) text.Append('\n');
            text.Append(line.Plain);
        }
        return text.ToString();
    }

    /// <summary>Lines of one kind that arrived while the tab hid them.</summary>
    public int UnreadOf(Kind kind) => _unread[(int)kind];

    /// <summary>Steps to the next tab (the previous one when <paramref name="backward"/>), wrapping round.</summary>
    public void CycleFilter(bool backward)
    {
        int count = Enum.GetValues<Filter>().Length;
        CurrentFilter = (Filter)(((int)_filter + (backward ? count - 1 : 1)) % count);
    }

    /// <summary>Adds a line in a colour; the text may carry BBCode of its own.</summary>
    public void Append(Kind kind, string text, Color colour)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        Add(new Line { Kind = kind, Markup = text, Plain = text, Colour = colour });
    }

    /// <summary>Adds a line whose shown form (<paramref name="markup"/>) differs from its text (<paramref name="plain"/>).</summary>
    public void AppendMarkup(Kind kind, string markup, string plain, Color colour)
    {
        if (string.IsNullOrWhiteSpace(markup)) return;
        Add(new Line { Kind = kind, Markup = markup, Plain = plain ?? markup, Colour = colour });
    }

    /// <summary>Adds a chat line said by <paramref name="from"/>, tagged with its channel when one is given.</summary>
    public void AppendSaid(string from, string text, string channel = null, Color? colour = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var tint = colour ?? UiKit.Ink;
        string tag = string.IsNullOrEmpty(channel) ? string.Empty : $"[{channel}] ";
        string markup = $"{Escape(tag)}[b][color=#{tint.ToHtml(false)}]{Escape(from)}[/color][/b]: {Escape(text)}";
        Add(new Line { Kind = Kind.Chat, Markup = markup, Plain = $"{tag}{from}: {text}", Colour = UiKit.Ink });
    }

    /// <summary>Empties the history and the play area.</summary>
    public void Clear()
    {
        _lines.Clear();
        _unread[0] = _unread[1] = 0;
        _historyDirty = true;
        Refresh();
    }

    /// <summary>Makes text safe to place inside BBCode.</summary>
    public static string Escape(string text) => (text ?? string.Empty).Replace("[", "[lb]");

    /// <summary>Glow of a line: 1 for <see cref="GlowSeconds"/>, then down to 0 over <see cref="GlowFadeSeconds"/>.</summary>
    public static float GlowAt(double age)
    {
        if (age <= GlowSeconds) return 1f;
        double t = (age - GlowSeconds) / GlowFadeSeconds;
        return t >= 1 ? 0f : (float)(1 - t);
    }

    /// <summary>Opacity of a line of a kind at an age; 0 once it has left play.</summary>
    public static float AlphaAt(Kind kind, double age)
    {
        double fadeStart = kind == Kind.Chat ? ChatHoldSeconds : ActionLifeSeconds - ActionFadeSeconds;
        double fade = kind == Kind.Chat ? ChatFadeSeconds : ActionFadeSeconds;
        if (age <= fadeStart) return 1f;
        double t = (age - fadeStart) / fade;
        return t >= 1 ? 0f : (float)(1 - t);
    }

    public override void _Process(double delta) => Advance(delta);

    /// <summary>Ages every line; the single driver of glow, fade and leaving play.</summary>
    internal void Advance(double delta)
    {
        foreach (var line in _lines)
            line.Age += delta;
        Refresh();
    }

    private void Add(Line line)
    {
        if (_lines.Count == HistoryCap) _lines.RemoveAt(0);
        _lines.Add(line);
        if (!Shows(line.Kind)) _unread[(int)line.Kind]++;
        _historyDirty = true;
        Refresh();
    }

    private bool Shows(Kind kind) => _filter switch
    {
        Filter.Chat => kind == Kind.Chat,
        Filter.Actions => kind == Kind.Action,
        _ => true,
    };

    private static bool InPlay(Line line) =>
        line.Age < (line.Kind == Kind.Chat ? ChatHoldSeconds + ChatFadeSeconds : ActionLifeSeconds);

    private void Refresh()
    {
        _play.Visible = !_open;
        _window.Visible = _open;
        Size = Wanted;
        if (_open)
        {
            _tabs.Text = $"{Caption(Filter.All)}   {Caption(Filter.Chat)}   {Caption(Filter.Actions)}   (Ctrl+Tab)";
            if (_historyDirty)
            {
                _history.Clear();
                foreach (var line in _lines)
                    if (Shows(line.Kind))
                        _history.AppendText($"[color=#{line.Colour.ToHtml(false)}]{line.Markup}[/color]\n");
                _historyDirty = false;
            }
            return;
        }

        // The newest allowed lines in play fill the bottom rows, oldest of them on top.
        var shown = new List<Line>(PlayLines);
        for (int i = _lines.Count - 1; i >= 0 && shown.Count < PlayLines; i--)
            if (InPlay(_lines[i]) && Shows(_lines[i].Kind)) shown.Insert(0, _lines[i]);
        int gap = PlayLines - shown.Count;
        for (int row = 0; row < PlayLines; row++)
        {
            var label = _rows[row];
            if (row < gap)
            {
                label.Visible = false;
                continue;
            }
            var line = shown[row - gap];
            if (label.GetMeta("line", -1).AsInt32() != line.Id)
            {
                label.Clear();
                label.AppendText($"[color=#{line.Colour.ToHtml(false)}]{line.Markup}[/color]");
                label.SetMeta("line", line.Id);
            }
            label.Visible = true;
            float glow = GlowAt(line.Age);
            label.AddThemeColorOverride("font_shadow_color", new Color(line.Colour, glow * 0.55f));
            label.Modulate = new Color(1f, 1f, 1f, AlphaAt(line.Kind, line.Age));
        }
    }

    private string Caption(Filter tab)
    {
        string name = tab == Filter.Actions ? "ACTIONS" : tab.ToString().ToUpperInvariant();
        int unread = tab switch
        {
            Filter.Chat => _unread[(int)Kind.Chat],
            Filter.Actions => _unread[(int)Kind.Action],
            _ => 0,
        };
        string label = unread > 0 ? $"{name} ({unread})" : name;
        return tab == _filter ? $"[{label}]" : label;
    }

    private static RichTextLabel NewText()
    {
        var text = new RichTextLabel
        {
            BbcodeEnabled = true,
            MouseFilter = MouseFilterEnum.Ignore,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        if (UiKit.FontUiSemiBold != null) text.AddThemeFontOverride("normal_font", UiKit.FontUiSemiBold);
        text.AddThemeFontSizeOverride("normal_font_size", UiKit.Px(FontSize));
        text.AddThemeConstantOverride("outline_size", 3);
        text.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        text.AddThemeConstantOverride("shadow_outline_size", 8);
        text.AddThemeColorOverride("font_shadow_color", Colors.Transparent);
        return text;
    }

    private sealed class Line
    {
        private static int _next;
        public readonly int Id = ++_next;
        public required Kind Kind;
        public required string Markup;
        public required string Plain;
        public required Color Colour;
        public double Age;
    }
}
