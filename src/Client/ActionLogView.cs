using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client;

/// <summary>
/// Combat log: the newest <see cref="MaxLines"/> actions, stacked bottom to top with the newest at
/// the very bottom (the newline grows upward). Each line stays bright for
/// <see cref="GlowSeconds"/>, then its glow fades over <see cref="GlowFadeSeconds"/> while its
/// colour deepens. Over the last <see cref="FadeOutSeconds"/> of its life it fades to transparent,
/// and after <see cref="LifeSeconds"/> in total it is removed.
/// </summary>
public sealed partial class ActionLogView : VBoxContainer
{
    // Constants:
    public const int MaxLines = 10;
    /// <summary>How long a line stays at full glow.</summary>
    public const double GlowSeconds = 5.0;
    /// <summary>How long the glow takes to drain after that (colour deepens over the same time).</summary>
    public const double GlowFadeSeconds = 5.0;
    /// <summary>How long the fade-to-transparent takes at the end of a line's life.</summary>
    public const double FadeOutSeconds = 3.0;
    /// <summary>Total on-screen life of a line.</summary>
    public const double LifeSeconds = 30.0;
    private const int FontSize = 17;
    /// <summary>Glow outline width (bigger = more visible glow); the palette line colours are untouched.</summary>
    private const int GlowRadius = 8;

    // Fields:
    private readonly List<Entry> _entries = new(MaxLines);
    /// <summary>
    /// One label per row, built once; rows are recycled instead of creating nodes per action.
    /// </summary>
    private readonly Label[] _labels = new Label[MaxLines];

    // Init:
    public ActionLogView()
    {
        // Ignoring the mouse lets clicks pass through the log to whatever is beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Newest line at the bottom; older lines stack above it, dropping off the back.
        Alignment = AlignmentMode.End;
        AddThemeConstantOverride("separation", 0);
        for (var row = 0; row < MaxLines; row++)
        {
            var line = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                MouseFilter = MouseFilterEnum.Ignore,
                ClipText = true,
                Visible = false,
            };
            if (UiKit.FontUiSemiBold != null)
            {
                line.AddThemeFontOverride("font", UiKit.FontUiSemiBold);
            }
            line.AddThemeFontSizeOverride("font_size", FontSize);
            // No drop shadow: the outline carries the legibility, and the outline colour's alpha
            // is driven by Modulate along with the fade, so nothing lingers after a line disappears.
            line.AddThemeConstantOverride("outline_size", 3);
            line.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
            line.AddThemeConstantOverride("shadow_offset_x", 0);
            line.AddThemeConstantOverride("shadow_offset_y", 0);
            // Soft glow around each letter: a blurred halo in the line's own color, brightest
            // while the line is fresh and draining out afterwards. Driven by Refresh.
            line.AddThemeConstantOverride("shadow_outline_size", GlowRadius);
            // Starts transparent so a label shows no halo until Refresh gives it one.
            line.AddThemeColorOverride("font_shadow_color", Colors.Transparent);
            _labels[row] = line;
            AddChild(line, forceReadableName: false, @internal: InternalMode.Disabled);
        }
    }

    /// <summary>Lines currently shown.</summary>
    public int Count => _entries.Count;
    /// <summary>Visible lines joined oldest→newest, one per line — for tests and diagnostics.</summary>
    public string Text
    {
        get
        {
            var strings = new string[_entries.Count];
            for (var i = 0; i < strings.Length; i++)
            {
                strings[i] = _entries[i].Text;
            }
            return string.Join("\n", strings);
        }
    }

    // Behavior:
    /// <summary>Append a line in the given colour; when the log is full the oldest line is
    /// dropped.</summary>
    public void Append(string text, Color color)
    {
        // Blank or null text is ignored and never takes a row.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Caps the list at MaxLines, which Refresh relies on: a larger count would make gap
        // negative and skip entries.
        if (_entries.Count == MaxLines)
        {
            _entries.RemoveAt(0);
        }
        _entries.Add(new Entry { Text = text, Color = color });
        Refresh();
    }

    /// <summary>See <see cref="Advance"/>.</summary>
    public override void _Process(double delta) => Advance(delta);

    /// <summary>Age every line; drop expired ones. This is the single driver of the glow and
    /// the removal.</summary>
    internal void Advance(double delta)
    {
        // An empty log skips Refresh, so the hidden labels are left untouched.
        if (_entries.Count == 0)
        {
            return;
        }
        // Walks backwards so RemoveAt(i) never shifts an entry that has yet to be aged this frame.
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            _entries[i].Age += delta;
            if (_entries[i].Age >= LifeSeconds)
            {
                _entries.RemoveAt(i);
            }
        }
        // Refresh runs every frame even when nothing expired, because glow and alpha change
        // continuously with age.
        Refresh();
    }

    private void Refresh()
    {
        // Oldest entry sits on the top display row, the newest on the bottom; the rest is empty.
        var gap = MaxLines - _entries.Count;
        for (var row = 0; row < MaxLines; row++)
        {
            var line = _labels[row];
            if (row < gap)
            {
                line.Visible = false;
                continue;
            }
            // row - gap maps the bottom rows onto entries in order; with 3 entries, gap is 7, so
            // rows 7, 8 and 9 show entries 0, 1 and 2, and the newest lands on row 9.
            var entry = _entries[row - gap];
            var glow = GlowAt(entry.Age);
            var alpha = AlphaAt(entry.Age);
            // Text, glow and fade are independent properties, so all three refresh every frame.
            if (line.Text != entry.Text)
            {
                line.Text = entry.Text;
            }
            line.Visible = true;
            // Lifts the colour toward white by up to 60% while glowing; as glow drains to 0 the
            // text settles to its own colour, which is the deepening.
            line.AddThemeColorOverride("font_color", entry.Color.Lerp(Colors.White, glow * 0.6f));
            // Halo alpha follows glow, 0.55 at full glow; at age 7.5, glow is 0.5, so the alpha is
            // 0.275.
            line.AddThemeColorOverride("font_shadow_color", new Color(entry.Color, glow * 0.55f));
            // Only alpha is modulated, so the outline and halo fade together with the text.
            line.Modulate = new Color(1f, 1f, 1f, alpha);
        }
    }

    /// <summary>Glow intensity: 1 for the first <see cref="GlowSeconds"/>, then ramping to 0 over
    /// <see cref="GlowFadeSeconds"/>.</summary>
    internal static float GlowAt(double age)
    {
        if (age <= GlowSeconds)
        {
            return 1f;
        }
        // At age 7.5, t is 0.5 and the glow is 0.5; from age 10 on it stays 0.
        var t = (age - GlowSeconds) / GlowFadeSeconds;
        return t >= 1 ? 0f : (float)(1 - t);
    }

    /// <summary>Opacity: 1 while the line is fresh, ramping to 0 over
    /// <see cref="FadeOutSeconds"/> right before removal.</summary>
    internal static float AlphaAt(double age)
    {
        // Fading starts at 27 seconds; at age 28.5 alpha is 0.5. Glow has already drained by then,
        // so the two ramps never overlap.
        var fadeStart = LifeSeconds - FadeOutSeconds;
        if (age <= fadeStart)
        {
            return 1f;
        }
        var t = (age - fadeStart) / FadeOutSeconds;
        return t >= 1 ? 0f : (float)(1 - t);
    }

    private sealed class Entry
    {
        public required string Text;
        public required Color Color;
        public double Age;
    }
}
