/*
 * Shows one vital as a vertical gauge: a number on top, a bar track in the middle, and an icon box
 * with an abbreviation below. Callers push readings through UpdateValues, which clamps them and
 * sets the target and the ghost state. Each frame, _Process eases the shown fill toward the
 * target, lets the ghost trail behind after a hold, advances a pulse, refreshes the label and
 * queues a redraw of the nested track. The track reads its parent's private fields directly while
 * drawing, so all animated state lives in VitalBar.
 */
using Godot;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

public sealed partial class VitalBar : Control
{
    public VitalType Type { get; }
    public Color BarColor { get; set; }
    public string ValueText { get; set; }
    public Color BarEdgeColor { get; }

    private readonly Label _valueLabel;
    private readonly Label _abbrevLabel;
    private readonly VitalIcon _icon;
    private readonly PanelContainer _iconContainer;
    private readonly HoloBox _iconBox;
    private readonly TrackControl _track;

    /// <summary>
    /// _targetValue is the latest clamped reading, while _currentValue is the animated fill that
    /// chases it each frame.
    /// </summary>
    private float _targetValue = 100f;
    private float _maxValue = 100f;
    private float _currentValue = 100f;
    
    // Ghost value represents the "max reached" marker that trails behind the current fill.
    private float _ghostValue = 100f;
    /// <summary>
    /// Seconds the ghost stays frozen after a drop before it starts trailing down.
    /// </summary>
    private float _ghostHoldTimer = 0f;
    
    private Color _shownColor = UiKit.Ink;
    private Color _shownAbbrevColor = HoloStyle.Caption;

    private static readonly StringName FontColor = "font_color";
    
    // Track elapsed time for pulsing effects
    private double _timeElapsed = 0;
    /// <summary>
    /// Ranges from 0 to 1 and is recomputed every frame from _timeElapsed.
    /// </summary>
    private float _pulseAmount = 0f;

    // Force an immediate redraw on the next frame.
    private float _drawnCurrent = float.NaN;
    private float _drawnGhost = float.NaN;
    private float _drawnMax = float.NaN;
    private float _drawnPulse = float.NaN;

    /// <summary>
    /// barColor is also copied into the icon box accent and glyph here, so assigning BarColor later
    /// recolours only the track fill and ghost, not the icon.
    /// </summary>
    public VitalBar(VitalType type, string abbrev, Color barColor, Color barEdgeColor)
    {
        Type = type; BarColor = barColor; BarEdgeColor = barEdgeColor;
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(38f, 168f);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        var root = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        root.AddThemeConstantOverride("separation", 4);
        UiKit.Fill(root);
        AddChild(root);

        _valueLabel = new Label { Text = "100", MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Center, ThemeTypeVariation = "VitalValue" };
        if (UiKit.FontUiBold != null) _valueLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        // When a numeric font exists, it replaces the bold font set just above, because the later
        // override of the same "font" key wins.
        if (HoloStyle.FontNumeric != null) _valueLabel.AddThemeFontOverride("font", HoloStyle.FontNumeric);
        _valueLabel.AddThemeFontSizeOverride("font_size", 16);
        _valueLabel.AddThemeColorOverride(FontColor, UiKit.Ink);
        HoloStyle.Halo(_valueLabel);
        root.AddChild(_valueLabel);

        var trackCenter = new CenterContainer { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        root.AddChild(trackCenter);

        // The track keeps a reference to this bar so that _Draw can read the animated values
        // without copying them.
        _track = new TrackControl(this) { CustomMinimumSize = new Vector2(12f, 86f), MouseFilter = MouseFilterEnum.Ignore };
        trackCenter.AddChild(_track);

        var iconCenter = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        root.AddChild(iconCenter);
        _iconContainer = new PanelContainer { CustomMinimumSize = new Vector2(30f, 30f), MouseFilter = MouseFilterEnum.Ignore };
        _iconBox = new HoloBox { Fill = HoloStyle.GlassDeep, Accent = barColor, TopGlow = 0f };
        _iconContainer.AddThemeStyleboxOverride("panel", _iconBox);
        _icon = new VitalIcon { Type = type, GlyphColor = barColor };
        var iconInner = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        UiKit.Fill(iconInner);
        iconInner.AddChild(_icon);
        _iconContainer.AddChild(iconInner);
        iconCenter.AddChild(_iconContainer);

        _abbrevLabel = new Label { Text = abbrev, MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Center, ThemeTypeVariation = "VitalAbbrev" };
        if (UiKit.FontUiBold != null) _abbrevLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _abbrevLabel.AddThemeFontSizeOverride("font_size", 14);
        _abbrevLabel.AddThemeColorOverride(FontColor, HoloStyle.Caption);
        root.AddChild(_abbrevLabel);
    }

    public void UpdateValues(float current, float max)
    {
        // Max is floored at 1, so a max of 0 becomes 1; this keeps the clamp range valid and the
        // divisions in _Draw nonzero.
        _maxValue = Mathf.Max(1f, max);
        float clampedCurrent = Mathf.Clamp(current, 0f, _maxValue);

        // Ghost Logic: If we lost stats, the ghost stays at the old value for a moment.
        // If we gained stats, the ghost immediately moves up to show the new "max reached".
        if (clampedCurrent < _targetValue)
        {
            // A drop only restarts the hold timer and leaves the ghost at its old height; a
            // reading equal to the target takes neither branch.
            _ghostHoldTimer = 0.35f; // Trigger hold
        }
        else if (clampedCurrent > _ghostValue)
        {
            // A rise above the ghost, say from 60 to 80, moves the ghost straight to 80.
            _ghostValue = clampedCurrent;
        }

        _targetValue = clampedCurrent;
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _timeElapsed += delta;
        // The fill eases toward the target at 14x the gap, and the ghost trails it after the hold.
        _currentValue = Mathf.MoveToward(_currentValue, _targetValue, Mathf.Max(0.5f, Mathf.Abs(_currentValue - _targetValue) * 14f) * dt);
        // The fill above moves by max(0.5, gap*14)*dt, so a gap of 20 at dt 0.016 moves it 4.48
        // this frame; the 0.5 floor lets it arrive instead of creeping forever. The ghost stays
        // put while the timer is positive, then trails the fill more slowly with a 0.2 floor.
        if (_ghostHoldTimer > 0f) _ghostHoldTimer -= dt;
        else _ghostValue = Mathf.MoveToward(_ghostValue, _currentValue, Mathf.Max(0.2f, Mathf.Abs(_ghostValue - _currentValue) * 4.5f) * dt);
        // Maps a 7 rad/s sine from the range -1..1 onto 0..1.
        _pulseAmount = (Mathf.Sin((float)_timeElapsed * 7f) + 1f) * 0.5f;
        // A non-null ValueText takes precedence; otherwise the label shows the rounded target, not
        // the animated fill.
        _valueLabel.Text = ValueText ?? $"{Mathf.RoundToInt(_targetValue)}";
        _track.QueueRedraw();
    }

    private sealed partial class TrackControl : Control
    {
        private readonly VitalBar _parent;
        public TrackControl(VitalBar parent) => _parent = parent;

        public override void _Draw()
        {
            var size = Size;
            // Skips drawing before layout gives the track a real size.
            if (size.X <= 0 || size.Y <= 0) return;
            var rect = new Rect2(Vector2.Zero, size);

            // 1. Background "Glass" track
            DrawRect(rect, HoloStyle.GlassDeep);

            // 2. Danger Pulse (Red Alert for Thirst/Hunger)
            if (_parent._pulseAmount > 0f && _parent._targetValue <= 0.001f)
            {
                // The red flash, with alpha up to 0.25, appears only for Thirst or Hunger and only
                // once the target has reached zero.
                if (_parent.Type == VitalType.Thirst || _parent.Type == VitalType.Hunger)
                {
                    // Intense red flash that matches HUD
                    var alertColor = new Color(1f, 0.28f, 0.28f, 0.25f * _parent._pulseAmount);
                    DrawRect(rect, alertColor);
                }
            }

            float maxValue = _parent._maxValue;
            if (maxValue <= 0) return;

            // 3. Ghost Bar (Trailing Max Indicator)
            float ghostFrac = Mathf.Clamp(_parent._ghostValue / maxValue, 0f, 1f);
            // The ghost is drawn before the fill, so the fill covers its lower part and only the
            // stretch above the fill stays visible.
            if (ghostFrac > 0.001f)
            {
                // Bars are inset 1 px on every side; for example, with height 86 and a fraction of
                // 0.5, the height is 42 and the top is at 86-1-42 = 43.
                float ghostH = (float)((size.Y - 2) * ghostFrac);
                var ghostY = size.Y - 1f - ghostH;
                var ghostRect = new Rect2(1, ghostY, size.X - 2, ghostH);
                // Pale, semi-transparent version of the vital color
                var ghostColor = new Color(_parent.BarColor.R, _parent.BarColor.G, _parent.BarColor.B, 0.38f);
                DrawRect(ghostRect, ghostColor);
            }

            float frac = Mathf.Clamp(_parent._currentValue / maxValue, 0f, 1f);
            if (frac > 0.001f)
            {
                float barH = (float)((size.Y - 2) * frac);
                var barY = size.Y - 1f - barH;

                var fillRect = new Rect2(1, barY, size.X - 2, barH);
                DrawRect(fillRect, _parent.BarColor);

                // Visual boost: top edge highlight
                float edgeY = (float)(size.Y - 1f - barH);
                // A translucent 3 px band sits just above the fill top, and a solid 1.5 px line is
                // drawn on the top itself.
                var edgeRect = new Rect2(1, edgeY - 3, size.X - 2, 3);
                var edgeTint = _parent.BarEdgeColor;
                edgeTint.A = 0.18f;
                DrawRect(edgeRect, edgeTint);
                DrawLine(new Vector2(1, edgeY), new Vector2(size.X - 1, edgeY), _parent.BarEdgeColor, 1.5f);
            }

            // Segment Markers (10%)
            var marker = new Color(0.01f, 0.04f, 0.06f, 0.55f);
            for (int i = 1; i < 10; i++)
            {
                // The nine lines sit at tenths of the inner height from the bottom; i=5 gives
                // 1+84*0.5 = 43 for an 86 px track, and that midline alone spans wider, with an
                // inset of 1 instead of 3.
                float y = (float)(1 + (size.Y - 2) * (1f - i / 10f));
                float inset = i == 5 ? 1f : 3f;
                DrawLine(new Vector2(inset, y), new Vector2(size.X - inset, y), marker, 1f);
            }
        }
    }
}
