using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// The compact look of the player's meters.
///
/// Seven small icons stand side by side as one unit in the bottom-left corner,
/// each with its number under it.
///
/// They fold. A meter that is settled and comfortably full is just its icon on
/// a slot; when it moves - or runs low, or a fight is on - a row with its name,
/// a bar and its number appears above the slots, and folds away again a few
/// seconds after it stops. So the strip is quiet while nothing is the matter
/// and reports itself only when something is.
///
/// It is not clickable: every pixel it covers ignores the mouse.
/// </summary>
public sealed partial class VitalsCompactView : PanelContainer
{
    /// <summary>The order of the meters, and what `_marks` is indexed by.</summary>
    private enum Vital
    {
        Health,
        Stamina,
        Sanity,
        Comfort,
        Food,
        Water,
        Air,
    }

    /// <summary>
    /// Width of the strip's content, edge to edge.
    /// </summary>
    public const float Width = 280f;

    /// <summary>
    /// Height of one meter's row when it is showing - icon and label and sum on
    /// one line. A meter that is not showing contributes nothing.
    /// </summary>
    private const float RowHeight = 30f;

    /// <summary>
    /// Side of a meter's icon in its slot.
    /// </summary>
    private const float MarkSize = 30f;

    /// <summary>
    /// The mark beside a meter's name in an unfolded row, kept small against
    /// `MarkSize` - still the icon rather than a pip, so the two reporting the
    /// same kind of thing are recognisably the same thing.
    /// </summary>
    private const float RowMark = 20f;

    /// <summary>
    /// A meter reads as low once it is below this fraction full.
    /// </summary>
    private const float WarnBelow = 0.4f;

    /// <summary>
    /// A meter reads as nearly empty once it is below this fraction full.
    /// </summary>
    private const float CriticalBelow = 0.2f;

    /// <summary>
    /// Fractions of a meter that make it have moved at least this much.
    /// </summary>
    private const float MoveThreshold = 0.03f;

    /// <summary>How long a moved meter stays showing what it is.</summary>
    private const float UnfoldSeconds = 4f;

    /// <summary>How many meters there are, and what `_fraction` and friends are sized to.</summary>
    private const int Count = 7;

    /// <summary>Each meter's short name, in <see cref="Vital"/> order.</summary>
    private static readonly string[] Labels = { "HP", "STM", "SAN", "COMF", "FUD", "H2O", "AIR" };

    /// <summary>Each meter's calm colour, in <see cref="Vital"/> order.</summary>
    private static readonly Color[] Colours =
    {
        new Color(0.88f, 0.24f, 0.24f, 1f),
        new Color(0.92f, 0.7f, 0.2f, 1f),
        new Color(0.6f, 0.4f, 0.98f, 1f),
        new Color(0.24f, 0.82f, 0.68f, 1f),
        new Color(0.78f, 0.52f, 0.24f, 1f),
        new Color(0.28f, 0.62f, 0.9f, 1f),
        new Color(0.2f, 0.72f, 0.9f, 1f),
    };

    /// <summary>
    /// How full each meter is, 0..1, refreshed every frame.
    /// </summary>
    private readonly float[] _fraction = new float[Count];

    /// <summary>
    /// What each was when it last moved, or when this strip was built - the
    /// point against which "has moved" is measured.
    /// </summary>
    private readonly float[] _reference = new float[Count];

    /// <summary>
    /// Seconds left to go on <c>_open</c> after a meter last moved. Counted
    /// down from <see cref="UnfoldSeconds"/>.
    /// </summary>
    private readonly float[] _unfoldFor = new float[Count];

    /// <summary>
    /// Whether a meter shows its row this frame - the answer this whole class
    /// exists to work out, so it is a field rather than a recomputation inside
    /// the draw.
    /// </summary>
    private readonly bool[] _open = new bool[Count];

    /// <summary>
    /// The column of rows, drawn above the slots.
    /// </summary>
    private readonly Canvas _canvas;

    /// <summary>
    /// One icon per meter, in <see cref="Vital"/> order. They are built once and
    /// dialled with `Fraction` rather than rebuilt.
    /// </summary>
    private readonly VitalMeterIcon[] _marks = new VitalMeterIcon[Count];

    /// <summary>
    /// Each meter's number, under its icon.
    /// </summary>
    private readonly Label[] _cellValues = new Label[Count];

    /// <summary>
    /// Each meter's slot, kept so <c>AIR</c> can come and go as a whole.
    /// </summary>
    private readonly Control[] _cells = new Control[Count];

    private bool _seeded;
    private bool _airShown;
    private float _pulse;
    private int _rows = -1;

    /// <summary>The vitals the strip reads.</summary>
    public PlayerVitals? Vitals { get; set; }

    /// <summary>
    /// A fight in progress, which unfolds health and stamina whatever their
    /// state - see `Read`.
    /// </summary>
    public bool Combat { get; set; }

    /// <summary>How many meters are unfolded right now (0..7).</summary>
    public int OpenRows => _rows < 0 ? 0 : _rows;

    /// <summary>
    /// Builds the seven meters.
    /// </summary>
    public VitalsCompactView()
    {
        Name = "VitalsCompact";
        // Ignore is set on the panel and on every container and label below it, so no part of the
        // strip takes mouse input.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HoloStyle.OcularPanel(HoloBox.Chamfer.TopRight, 8, 14f));

        // bottom-left corner of the screen
        UiKit.AnchorBottomLeft(this, new Vector2(16f, -90f), new Vector2(296f, 72f));

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 4);
        AddChild(column);

        // The variable half of the strip: a column of rows, and each row exists
        // only while its meter is under-filled or has just moved (`Read`).
        // Folded away there is nothing here at all.
        _canvas = new Canvas { View = this };
        column.AddChild(_canvas);

        // Each slot is a mark over a number over its name; a slot is an HBox
        // cell and stays put whatever its icon does, which is how seven icons
        // stand side by side as one unit.
        var cells = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
            CustomMinimumSize = new Vector2(Width, 58f),
        };
        cells.AddThemeConstantOverride("separation", 10);
        column.AddChild(cells);

        for (var i = 0; i < Count; i++)
        {
            var cell = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
            cell.AddThemeConstantOverride("separation", 1);

            // The cast relies on VitalType sharing Vital's order for the first seven values.
            _marks[i] = new VitalMeterIcon((VitalType)i, MarkSize);
            cell.AddChild(_marks[i]);

            _cellValues[i] = new Label
            {
                Text = "100",
                MouseFilter = MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            if (HoloStyle.FontNumeric != null) _cellValues[i].AddThemeFontOverride("font", HoloStyle.FontNumeric);
            _cellValues[i].AddThemeFontSizeOverride("font_size", UiKit.Px(11));
            _cellValues[i].AddThemeColorOverride("font_color", HoloStyle.Ink);
            cell.AddChild(_cellValues[i]);

            // the meter's name underneath
            var caption = HoloStyle.CaptionLabel(Labels[i], 9);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.AddThemeColorOverride("font_color", HoloStyle.Caption);
            cell.AddChild(caption);

            // AIR only while you are in (or near-emptied from) the water
            cell.Visible = i != (int)Vital.Air;
            _cells[i] = cell;

            cells.AddChild(cell);
        }
    }

    /// <summary>
    /// Keeps the figures and the folding up to date. The icons draw themselves:
    /// `VitalMeterIcon` redraws when it is dialled.
    /// </summary>
    public override void _Process(double delta)
    {
        var seconds = (float)delta;
        _pulse += seconds;

        Read(seconds);

        // the one place the strip grows and shrinks
        var rows = 0;
        for (var i = 0; i < Count; i++)
            if (_open[i]) rows++;

        // Size and visibility are touched only when the count of open rows changes, so layout is
        // not re-queued every frame. _rows starts at -1 so the first frame always sets them, even
        // when zero rows are open.
        if (rows != _rows)
        {
            _rows = rows;
            // Example: three open rows make the canvas 90 high; zero rows hide it so the column
            // gives it no space.
            _canvas.CustomMinimumSize = new Vector2(Width, rows * RowHeight);
            _canvas.Visible = rows > 0;
        }

        for (var i = 0; i < Count; i++)
        {
            _marks[i].Fraction = _fraction[i];
            _marks[i].Colour = StateColour(i, Colours[i]);

            // Example: a fraction of 0.375 reads "38".
            _cellValues[i].Text = $"{Mathf.RoundToInt(_fraction[i] * 100f)}";
            // The number under the icon takes the state colour only when low; above 40% it stays
            // in the plain ink.
            _cellValues[i].AddThemeColorOverride("font_color", _fraction[i] < WarnBelow ? StateColour(i, HoloStyle.Ink) : HoloStyle.Ink);

            var shown = i != (int)Vital.Air || _airShown;
            if (_cells[i].Visible != shown) _cells[i].Visible = shown;
        }

        // Redrawn every frame rather than on change, because the critical pulse and the bars move
        // even when the row count does not.
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Works out, from the vitals, how full each meter is and which are showing
    /// their rows.
    /// </summary>
    private void Read(float dt)
    {
        var v = Vitals;
        if (v == null || !GodotObject.IsInstanceValid(v))
        {
            for (var i = 0; i < Count; i++)
                _open[i] = false;
            return;
        }

        _fraction[(int)Vital.Health] = Fraction(v.CurrentHealth, v.MaxHealth);
        _fraction[(int)Vital.Stamina] = Fraction(v.CurrentStamina, v.MaxStamina);
        _fraction[(int)Vital.Sanity] = Fraction(v.CurrentSanity, v.MaxSanity);
        _fraction[(int)Vital.Comfort] = Fraction(v.CurrentComfort, v.MaxComfort);
        _fraction[(int)Vital.Food] = Fraction(v.CurrentHunger, v.MaxHunger);
        _fraction[(int)Vital.Water] = Fraction(v.CurrentThirst, v.MaxThirst);
        _fraction[(int)Vital.Air] = Fraction(v.CurrentAir, v.MaxAir);

        // AIR is about being in the water, so it shows at all only while the
        // player is submerged or still refilling
        _airShown = v.IsSubmerged || v.CurrentAir < v.MaxAir - 0.5f;

        if (!_seeded)
        {
            _seeded = true;
            // The first successful read seeds the references from the current values, so a strip
            // built over already-moved meters does not unfold everything on its first frame.
            // Seeding waits for real vitals; while none are set, nothing is copied.
            System.Array.Copy(_fraction, _reference, Count);
        }

        for (var i = 0; i < Count; i++)
        {
            // Movement is measured against the value at the last move, not the previous frame, so
            // a slow drain of 0.01 a frame still unfolds the row once it has added up to 0.03.
            // Each crossing resets the reference and restarts the four-second count.
            if (Mathf.Abs(_fraction[i] - _reference[i]) >= MoveThreshold)
            {
                _reference[i] = _fraction[i];
                _unfoldFor[i] = UnfoldSeconds;
            }

            // Runs after the reset, so a meter that just moved shows 4 - dt seconds left, still
            // above zero, and its row is open this frame.
            _unfoldFor[i] = Mathf.Max(0f, _unfoldFor[i] - dt);

            // AIR ignores the low and moved rules: its row follows exactly whether the slot is
            // shown. Combat opens only Health and Stamina, the first two in Vital order, so
            // reordering the enum changes which meters a fight unfolds.
            _open[i] =
                i == (int)Vital.Air
                    ? _airShown
                    : _fraction[i] < WarnBelow
                        || _unfoldFor[i] > 0f
                        || (Combat && i <= (int)Vital.Stamina);
        }
    }

    /// <summary>
    /// How full a meter is, 0..1. A meter with no max to divide by reads 1,
    /// which is "full" rather than a divide by zero.
    /// </summary>
    private static float Fraction(float current, float max) => max <= 0f ? 1f : Mathf.Clamp(current / max, 0f, 1f);

    /// <summary>
    /// A meter's colour, picking up its state. Amber below 40%, pulsing red
    /// below 20%.
    /// </summary>
    private Color StateColour(int i, Color calm)
    {
        var fraction = _fraction[i];
        if (fraction < CriticalBelow)
        {
            // Alpha swings between 0.2 and 1.0 (0.6 plus or minus 0.4), at 7 radians a second,
            // roughly 1.1 pulses a second. Critical is checked before warning, since every
            // critical value is also below 40%.
            var pulse = 0.6f + WarnBelow * Mathf.Sin(_pulse * 7f);
            return new Color(0.95f, 0.3f, 0.28f, pulse);
        }

        return fraction < WarnBelow ? HoloStyle.Amber : calm;
    }

    /// <summary>
    /// Draws the rows that are showing, one under another - each the icon,
    /// its name, a bar and its number.
    /// </summary>
    private void DrawInto(Control canvas)
    {
        var captionFont = UiKit.FontUiBold;
        var numberFont = HoloStyle.FontNumeric ?? captionFont;
        // With no usable font the rows are skipped entirely for this frame, leaving the reserved
        // space blank.
        if (captionFont == null || numberFont == null) return;

        var captionSize = UiKit.Px(12);
        var numberSize = UiKit.Px(14);

        // A row is one meter: the icon, its name, a bar, and its number at the
        // right edge.
        var baseline = 0f;
        for (var i = 0; i < Count; i++)
        {
            // Closed meters take no space, so open rows pack from the top in Vital order and the
            // count matches the height set in _Process.
            if (!_open[i]) continue;

            var center = baseline + RowHeight * 0.5f;

            // The glyph draws at the origin, so the transform places it: 10 is half of RowMark,
            // centring the 20-pixel mark in the 30-pixel row. It is reset straight after so the
            // text and bar are placed in the canvas's own coordinates.
            canvas.DrawSetTransform(new Vector2(2f, center - 10f));
            VitalIcon.DrawGlyph(canvas, (VitalType)i, new Vector2(RowMark, RowMark), StateColour(i, Colours[i]));
            canvas.DrawSetTransform(Vector2.Zero);

            canvas.DrawString(
                captionFont,
                new Vector2(28f, center + 4f),
                Labels[i],
                HorizontalAlignment.Left,
                44f,
                captionSize,
                HoloStyle.Caption);

            const float barLeft = 74f;
            const float barRight = Width - 46f;
            // With Width 280 the bar spans 74 to 234, 160 wide, leaving room for the right-aligned
            // number that ends at 280.
            const float barWidth = barRight - barLeft;

            var track = new Rect2(barLeft, center - 4f, barWidth, 8f);
            canvas.DrawRect(track, new Color(1f, 1f, 1f, 0.12f));
            // The fill is the track width scaled by the clamped fraction, so it never overruns the
            // track: 0.5 fills 80 of 160.
            canvas.DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * _fraction[i], track.Size.Y)), StateColour(i, Colours[i]));

            var numberColour = _fraction[i] < WarnBelow ? StateColour(i, HoloStyle.Ink) : HoloStyle.Ink;
            canvas.DrawString(
                numberFont,
                new Vector2(238f, center + 5f),
                $"{Mathf.RoundToInt(_fraction[i] * 100f)}",
                HorizontalAlignment.Right,
                42f,
                numberSize,
                numberColour);

            baseline += RowHeight;
        }
    }

    /// <summary>
    /// The surface the rows are drawn on; it hands its drawing to the strip.
    /// </summary>
    private sealed partial class Canvas : Control
    {
        /// <summary>
        /// Set at construction so _Draw can hand straight back to the strip, which owns all the
        /// state the rows are drawn from.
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
