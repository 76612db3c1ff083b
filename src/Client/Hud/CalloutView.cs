/*
 * Shows one text banner, centred near the top of the screen, picked from several keyed callouts.
 * Callers raise or drop each key through Set. _Process then shows the winning held entry, or hides
 * the panel when no entry is held. A critical entry gets a red accent and a pulsing opacity.
 */
using Godot;
using System.Collections.Generic;

namespace Zalteno.Core.Client.Hud;

public sealed partial class CalloutView : PanelContainer
{
    /// <summary>
    /// Returns empty while hidden, so it reports what is on screen rather than stale label text.
    /// </summary>
    public string Showing => Visible ? _label.Text : string.Empty;

    private const float Top = 104;
    private readonly Label _label;
    private float _pulse;
    /// <summary>
    /// Null until the first draw, so the first shown entry always sets its colour.
    /// </summary>
    private CalloutLevel? _drawnLevel;
    private readonly Dictionary<string, Entry> _entries = [];
    private readonly HoloBox _box = HoloStyle.Panel();

    public CalloutView()
    {
        Name = "Callout";
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        AddThemeStyleboxOverride("panel", _box);
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        GrowHorizontal = GrowDirection.Both;
        GrowVertical = GrowDirection.End;
        OffsetTop = Top;
        OffsetBottom = Top;
        _label = HoloStyle.CaptionLabel(string.Empty, 15);
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_label);
    }

    public void Set(string key, bool active, string text, CalloutLevel level = CalloutLevel.Warning)
    {
        if (!active)
        {
            // Dropping only clears Held and keeps the entry, so raising the key again stamps a
            // fresh Since.
            if (_entries.TryGetValue(key, out Entry owned))
                owned.Held = false;

            return;
        }
        if (!_entries.TryGetValue(key, out Entry entry))
        {
            entry = new Entry { Text = text, Level = level };
            _entries[key] = entry;
        }
        // Since is set only when an entry goes from dropped to held, so repeated Set calls keep
        // its first time.
        if (!entry.Held)
            entry.Since = Time.GetTicksMsec();

        entry.Held = true;
        entry.Text = text;
        entry.Level = level;
    }

    public override void _Process(double delta)
    {
        _pulse += (float)delta;
        Entry active = null;
        // The higher enum level wins, and on a tie the entry raised most recently wins.
        foreach (Entry entry in _entries.Values)
            if (entry.Held && (active == null || entry.Level > active.Level ||
                               (entry.Level == active.Level && entry.Since > active.Since)))
                active = entry;

        Visible = active != null;
        if (active == null)
            return;

        if (_label.Text != active.Text)
            _label.Text = active.Text;

        bool critical = active.Level == CalloutLevel.Critical;
        if (_drawnLevel != active.Level)
        {
            _drawnLevel = active.Level;
            Color color = critical ? new Color(1.0f, 0.36f, 0.32f) : HoloStyle.Amber;
            _label.AddThemeColorOverride("font_color", color);
            _box.Accent = color;
        }
        // For a critical entry, alpha swings between 0.4 and 1.0, with one cycle taking about 1.05
        // s.
        Modulate = new Color(1, 1, 1, critical ? 0.7f + 0.3f * Mathf.Sin(_pulse * 6) : 1);
    }

    private sealed class Entry
    {
        public required string Text { get; set; }
        public required CalloutLevel Level { get; set; }
        public ulong Since { get; set; }
        public bool Held { get; set; }
    }
}
