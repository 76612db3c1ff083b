using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// A compact strip of the player's seven vitals: one mark and value per need, and a detail
/// row that unfolds above the strip while a need is low, has just moved, or — in combat — is
/// health or stamina. Air shows only while it is being lost.
/// </summary>
public sealed partial class VitalsCompactView : PanelContainer
{
    public const float Width = 280f;
    private const float RowHeight = 30f;
    private const float MarkSize = 30f;
    private const float RowMark = 20f;
    private const float WarnBelow = 0.4f;
    private const float CriticalBelow = 0.2f;
    private const float MoveThreshold = 0.03f;
    private const float UnfoldSeconds = 4f;

    /// <summary>
    /// The order here must match VitalType, Labels and Colours, because indices are cast to
    /// VitalType and looked up in both arrays. Count must equal the number of members, and the code
    /// also treats index 3 as Comfort and relies on Health and Stamina coming first.
    /// </summary>
    private enum Vital { Health, Stamina, Sanity, Comfort, Food, Water, Air }
    private const int Count = 7;

    private static readonly string[] Labels =
        { "HP", "STM", "SAN", "COMF", "FUD", "H2O", "AIR" };
    private static readonly Color[] Colours =
    {
        new(0.88f, 0.24f, 0.24f),
        new(0.92f, 0.70f, 0.20f),
        new(0.60f, 0.40f, 0.98f),
        new(0.24f, 0.82f, 0.68f),
        new(0.78f, 0.52f, 0.24f),
        new(0.28f, 0.62f, 0.90f),
        new(0.20f, 0.72f, 0.90f),
    };

    public PlayerVitals? Vitals { get; set; }

    /// <summary>While set, the health and stamina rows stay open.</summary>
    public bool Combat { get; set; }

    /// <summary>How many detail rows are open.</summary>
    public int OpenRows => _rows >= 0 ? _rows : 0;

    private readonly float[] _fraction = new float[Count];
    private readonly float[] _reference = new float[Count];
    private readonly float[] _unfoldFor = new float[Count];
    private readonly bool[] _open = new bool[Count];

    private readonly Canvas _canvas;              // the open rows and their glyphs are drawn here
    private readonly GlyphMark?[] _glyphs = new GlyphMark?[Count];
    private readonly VitalMeterIcon[] _marks = new VitalMeterIcon[Count];
    private readonly Label?[] _cellValues = new Label?[Count];
    private readonly Control?[] _cells = new Control?[Count];
    private readonly int[] _shownPercent = new int[Count];
    private readonly Color[] _shownInk = new Color[Count];
    private readonly bool[] _drawnOpen = new bool[Count];
    private readonly float[] _drawnFraction = new float[Count];
    private readonly Color[] _drawnBar = new Color[Count];
    private bool _seeded;
    private bool _airShown;
    private float _pulse;
    /// <summary>
    /// The count of open rows is never -1, so the first frame always sets the canvas size and
    /// visibility. OpenRows reports 0 until then.
    /// </summary>
    private int _rows = -1;
    private float _feltC = 22f;                   // read off PlayerVitals, in Celsius

    public VitalsCompactView()
    {
        // No percent rounds to -1, so every label is written on the first frame.
        System.Array.Fill(_shownPercent, -1);
        Name = "VitalsCompact";
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HoloStyle.OcularPanel(HoloBox.Chamfer.TopRight, 8, 14f));
        UiKit.AnchorBottomLeft(this, new Vector2(16f, -90f), new Vector2(296f, 72f));

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 4);
        AddChild(column);

        _canvas = new Canvas { View = this };
        column.AddChild(_canvas);
        for (int i = 0; i < Count; i++)
        {
            _glyphs[i] = new GlyphMark { Type = (VitalType)i, Size = new Vector2(RowMark, RowMark), Visible = false };
            _canvas.AddChild(_glyphs[i]);
        }

        var strip = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
            CustomMinimumSize = new Vector2(Width, 58f),
        };
        strip.AddThemeConstantOverride("separation", 10);
        column.AddChild(strip);

        for (int i = 0; i < Count; i++)
        {
            var cell = new VBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Alignment = BoxContainer.AlignmentMode.Center,
            };
            cell.AddThemeConstantOverride("separation", 1);

            _marks[i] = new VitalMeterIcon((VitalType)i, MarkSize);
            cell.AddChild(_marks[i]);

            var value = new Label
            {
                Text = "100",
                MouseFilter = MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            _cellValues[i] = value;
            if (HoloStyle.FontNumeric is not null)
                value.AddThemeFontOverride("font", HoloStyle.FontNumeric);
            value.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
            value.AddThemeColorOverride("font_color", HoloStyle.Ink);
            cell.AddChild(value);

            var caption = HoloStyle.CaptionLabel(Labels[i], 9);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.AddThemeColorOverride("font_color", HoloStyle.Caption);
            cell.AddChild(caption);

            // The air cell starts hidden, so it does not show before the first reading decides it.
            cell.Visible = i != (int)Vital.Air;
            _cells[i] = cell;
            strip.AddChild(cell);
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _pulse += dt;

        Read(dt);

        int rows = 0;
        for (int i = 0; i < Count; i++)
            if (_open[i]) rows++;
        if (rows != _rows)
        {
            _rows = rows;
            _canvas!.CustomMinimumSize = new Vector2(Width, rows * RowHeight);
            _canvas.Visible = rows > 0;
        }

        for (int i = 0; i < Count; i++)
        {
            _marks[i].Fraction = _fraction[i];
            _marks[i].Colour = StateColour(i, BarColour(i));

            // Round before comparing, not the fraction itself: the readings move a little
            // every frame, and the label need only be rewritten when the number it shows changes.
            // Comfort compares its whole degrees, with the unit folded in so that switching
            // between Celsius and Fahrenheit rewrites it too.
            int shown = i == 3 ? GameSettings.Degrees(_feltC) * 2 + (GameSettings.Fahrenheit ? 1 : 0)
                               : Mathf.RoundToInt(_fraction[i] * 100f);
            // For comfort, 21 degrees gives 42 in Celsius and 43 in Fahrenheit, so a change of
            // unit alone still counts as a change.
            if (shown != _shownPercent[i])
            {
                _shownPercent[i] = shown;
                _cellValues[i]!.Text = ValueText(i);
            }

            // Below the warning line the value takes the state's colour.
            Color ink = _fraction[i] < WarnBelow ? StateColour(i, HoloStyle.Ink) : HoloStyle.Ink;
            if (ink != _shownInk[i])
            {
                _shownInk[i] = ink;
                _cellValues[i]!.AddThemeColorOverride("font_color", ink);
            }

            // Air only while there is air lost.
            bool show = i != (int)Vital.Air || _airShown;
            if (_cells[i]!.Visible != show) _cells[i]!.Visible = show;
        }

        // Each open row's glyph at its left edge, in the state's colour.
        float top = 0f;
        for (int i = 0; i < Count; i++)
        {
            var g = _glyphs[i];
            if (g!.Visible != _open[i]) g.Visible = _open[i];
            if (!_open[i]) continue;

            // Each glyph is 20 px in a 30 px row, so an offset of 5 centres it vertically.
            var at = new Vector2(2f, top + 5f);
            if (g.Position != at) g.Position = at;
            Color c = StateColour(i, BarColour(i));
            if (g.SelfModulate != c) g.SelfModulate = c;
            top += RowHeight;
        }

        // Redraw only when something drawn has changed.
        if (CanvasChanged()) _canvas!.QueueRedraw();
    }

    /// Whether anything drawn differs from what was drawn last time: a row opening or
    /// closing, a fraction moving, or the bar's colour changing, the critical throb included.
    private bool CanvasChanged()
    {
        bool changed = false;
        for (int i = 0; i < Count; i++)
        {
            Color bar = StateColour(i, BarColour(i));
            // The approximate comparison keeps tiny float jitter from forcing a redraw.
            if (_open[i] == _drawnOpen[i] && Mathf.IsEqualApprox(_fraction[i], _drawnFraction[i])
                && bar == _drawnBar[i]) continue;

            _drawnOpen[i] = _open[i];
            _drawnFraction[i] = _fraction[i];
            _drawnBar[i] = bar;
            changed = true;
        }
        return changed;
    }

    private void Read(float dt)
    {
        // IsInstanceValid also catches vitals whose node has been freed. With no vitals every row
        // closes, but the marks keep their last fractions.
        var v = Vitals is not null && IsInstanceValid(Vitals) ? Vitals : null;
        if (v is null)
        {
            for (int i = 0; i < Count; i++) _open[i] = false;
            return;
        }

        _fraction[(int)Vital.Health] = Fraction(v.CurrentHealth, v.MaxHealth);
        _fraction[(int)Vital.Stamina] = Fraction(v.CurrentStamina, v.MaxStamina);
        _fraction[(int)Vital.Sanity] = Fraction(v.CurrentSanity, v.MaxSanity);
        _fraction[(int)Vital.Comfort] = Fraction(v.CurrentComfort, v.MaxComfort);
        _feltC = v.FeltTemperatureC;                              // read straight, in Celsius
        _fraction[(int)Vital.Food] = Fraction(v.CurrentHunger, v.MaxHunger);
        _fraction[(int)Vital.Water] = Fraction(v.CurrentThirst, v.MaxThirst);
        _fraction[(int)Vital.Air] = Fraction(v.CurrentAir, v.MaxAir);
        // The half-unit margin keeps air hidden when it sits just under full.
        _airShown = v.IsSubmerged || v.CurrentAir < v.MaxAir - 0.5f;

        // Seed rather than open the lot: the first reading is not a change.
        if (!_seeded)
        {
            _seeded = true;
            // Copying the first reading makes its difference zero, so nothing unfolds on the first
            // frame.
            System.Array.Copy(_fraction, _reference, Count);
        }

        for (int i = 0; i < Count; i++)
        {
            // The change is measured against the last reference, not the last frame, so a slow
            // drift adds up until it counts. For example, with a reference of 0.80, a reading of
            // 0.77 opens the row for four seconds and becomes the new reference.
            if (Mathf.Abs(_fraction[i] - _reference[i]) >= MoveThreshold)
            {
                _reference[i] = _fraction[i];
                _unfoldFor[i] = UnfoldSeconds;
            }
            // The countdown runs after it is set, so a row that has just moved starts with four
            // seconds less this frame.
            _unfoldFor[i] = Mathf.Max(0f, _unfoldFor[i] - dt);

            // In combat, health and stamina stay open: they are what a turn moves.
            bool held = Combat && i <= (int)Vital.Stamina;

            // Air ignores the warning line, the unfold timer and combat. It opens and closes only
            // with _airShown.
            _open[i] = i == (int)Vital.Air ? _airShown
                     : _fraction[i] < WarnBelow || _unfoldFor[i] > 0f || held;
        }
    }

    /// <summary>Comfort takes the colour of the felt temperature; every other need its own.</summary>
    private Color BarColour(int i) => i == (int)Vital.Comfort ? ComfortReadout.Colour(_feltC) : Colours[i];

    /// <summary>Comfort's own numeral, in degrees — its mark's fraction is nothing a player sees.</summary>
    private string ValueText(int i) => i == (int)Vital.Comfort
        ? ComfortReadout.Text(_feltC)
        : Mathf.RoundToInt(_fraction[i] * 100f).ToString();

    /// <summary>
    /// A need with no positive maximum reads as full. It shows 100 and never warns.
    /// </summary>
    private static float Fraction(float current, float max) => max > 0f ? Mathf.Clamp(current / max, 0f, 1f) : 1f;

    /// <summary>
    /// The state's own colour: the need's colour while it is fine, amber below
    /// <see cref="WarnBelow"/>, and a throbbing red below <see cref="CriticalBelow"/>.
    /// </summary>
    private Color StateColour(int i, Color calm)
    {
        float f = _fraction[i];

        if (f < CriticalBelow)
        {
            // At 7 radians per second, one throb lasts about 0.9 s. The colour changes every
            // frame, so while any need is critical the canvas redraws every frame.
            float urgency = 0.6f + 0.4f * Mathf.Sin(_pulse * 7f); // throbs between 0.2 and 1.0
            return new Color(0.95f, 0.30f, 0.28f, urgency);
        }

        return f < WarnBelow ? HoloStyle.Amber : calm;
    }

    /// <summary>Draws the open rows: caption, bar and value.</summary>
    private void DrawInto(Control canvas)
    {
        var title = UiKit.FontUiBold;
        var numbers = HoloStyle.FontNumeric ?? title;
        // The numbers fall back to the bold font, so only a missing bold font skips this drawing.
        // The glyphs are still placed and shown.
        if (title is null || numbers is null) return;

        int captionPx = UiKit.Px(12);
        int valuePx = UiKit.Px(14);

        // Only the open ones, top to bottom.
        float top = 0f;
        for (int i = 0; i < Count; i++)
        {
            if (!_open[i]) continue;

            float y = top + RowHeight * 0.5f;

            canvas.DrawString(title, new Vector2(28f, y + 4f),
                Labels[i], HorizontalAlignment.Left, 44f, captionPx, HoloStyle.Caption);

            const float barX = 74f;
            // The bar runs from 74 to 234, which is 160 px. The value is right-aligned in the 42
            // px after 238, ending at 280, the full width.
            const float barRight = Width - 46f;
            float barW = barRight - barX;
            var track = new Rect2(barX, y - 4f, barW, 8f);
            canvas.DrawRect(track, new Color(1f, 1f, 1f, 0.12f));
            // The fill is the track's width times the fraction. For example, 0.35 gives 56 px.
            canvas.DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * _fraction[i], track.Size.Y)),
                StateColour(i, BarColour(i)));

            // Percent, or in comfort's case its degrees, right-aligned beside the bar.
            Color value = _fraction[i] < WarnBelow ? StateColour(i, HoloStyle.Ink) : HoloStyle.Ink;
            canvas.DrawString(numbers, new Vector2(barRight + 4f, y + 5f),
                ValueText(i), HorizontalAlignment.Right, 42f, valuePx, value);

            top += RowHeight;
        }
    }

    private sealed partial class GlyphMark : Control
    {
        public VitalType Type { get; init; }

        public GlyphMark()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // The glyph is drawn white so that the SelfModulate set each frame gives it the
            // state's colour.
            VitalIcon.DrawGlyph(this, Type, Size, Colors.White);
        }
    }

    private sealed partial class Canvas : Control
    {
        /// <summary>
        /// Drawing goes through the view, so each redraw uses the view's current fractions and open
        /// rows.
        /// </summary>
        public required VitalsCompactView View { get; init; }

        public Canvas()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            View.DrawInto(this);
        }
    }
}
