/*
 * Shows a heads-up strip with the clock, place name, wind, altitude, temperature, humidity, ground
 * coordinates and the current objective. The constructor builds a fixed tree of labels plus two
 * self-drawn controls. `_Process` refreshes the clock every frame and everything else on a 0.2 s
 * throttle. Data is pulled from the `TimeManager`, `WeatherManager` and `JournalStore` singletons
 * and from the externally assigned `Body` and `Minimap`. When a source is missing, its readouts
 * fall back to placeholder text.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Net;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud;
public sealed partial class EnvHorizonBar : PanelContainer
{
    public PlayerController Body { get; set; }
    public GameSession Session { get; set; }
    public MinimapView Minimap { get; set; }

    /// <summary>
    /// Starts at zero, so the first frame runs the telemetry update at once.
    /// </summary>
    private double _telemetryTimer;

    private const float BarWidth = 360f;
    private const float BarHeight = 78f;

    private readonly Label _clock;
    private readonly Label _place;
    private readonly Label _windText;
    private readonly WindVectorIcon _windIcon;
    private readonly Label _altText;
    private readonly Label _tempText;
    private readonly Label _humText;
    private readonly Label _coordsText;
    private readonly Label _directiveText;

    /// <summary>
    /// Holds -1 until a real minute has been shown, so the first frame with a `TimeManager` writes
    /// the clock.
    /// </summary>
    private int _lastMinute = -1;
    /// <summary>
    /// Compared exactly against the weather angle, so any change, however small, pushes a new angle
    /// to the icon.
    /// </summary>
    private float _lastWindAngle = -1f;

    public EnvHorizonBar()
    {
        // Ignore lets clicks pass through the bar to whatever lies underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(BarWidth, BarHeight);
        AddThemeStyleboxOverride("panel", HoloStyle.Panel());

        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 2);
        AddChild(box);

        // Link lamp, clock, place and wind on top; altitude, temperature, humidity and coordinates
        // below; the directive last.
        var top = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        top.AddThemeConstantOverride("separation", 8);
        box.AddChild(top);
        top.AddChild(new LinkLamp { CustomMinimumSize = new Vector2(8f, 8f), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
        top.AddChild(_clock = HoloStyle.ValueLabel("--:--", 15));
        top.AddChild(_place = HoloStyle.CaptionLabel("", 12));
        // The place label takes the leftover width and clips long names instead of widening the
        // bar.
        _place.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _place.ClipText = true;
        top.AddChild(_windIcon = new WindVectorIcon { CustomMinimumSize = new Vector2(14f, 14f), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
        top.AddChild(_windText = HoloStyle.ValueLabel("-- m/s", 12));

        var readouts = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        readouts.AddThemeConstantOverride("separation", 10);
        box.AddChild(readouts);
        readouts.AddChild(_altText = HoloStyle.ValueLabel("▲ --m", 12));
        readouts.AddChild(_tempText = HoloStyle.ValueLabel("--°", 12));
        readouts.AddChild(_humText = HoloStyle.ValueLabel("--%", 12));
        readouts.AddChild(_coordsText = HoloStyle.ValueLabel("[ -- , -- ]", 12));

        box.AddChild(_directiveText = HoloStyle.CaptionLabel("", 11));
        _directiveText.ClipText = true;
    }

    public override void _Process(double delta)
    {
        UpdateClock();

        // 200ms throttle for environmental telemetry (wind, altitude, temp, humidity, coords)
        _telemetryTimer -= delta;
        if (_telemetryTimer <= 0.0)
        {
            // Resetting to a fixed 0.2 rather than adding to the timer means a long hitch, such as
            // a 0.5 s frame, triggers one update, not a burst of catch-up updates.
            _telemetryTimer = 0.2;
            UpdateEnvironmentalTelemetry();
            UpdateDirective();
        }
    }

    // Redraws only when the directive text actually changes.
    private void UpdateDirective()
    {
        string text = CurrentDirective();
        if (_directiveText.Text != text) _directiveText.Text = text;
    }

    /// <summary>
    /// Walks the catalog in order and reports the first objective marked InProgress, for example
    /// "Title  ·  2 / 5". If none is in progress, the completion text is returned.
    /// </summary>
    private static string CurrentDirective()
    {
        var journal = JournalStore.Current;
        foreach (var def in ObjectivesCatalog.All)
        {
            if (journal.GetObjectiveState(def.Id) != ObjectiveState.InProgress) continue;
            return $"{def.Title}  ·  {journal.GetObjectiveProgress(def.Id)} / {def.TargetCount}";
        }
        return "All directives complete";
    }

    private void UpdateClock()
    {
        var time = TimeManager.Instance;
        if (time is null) return;

        // Text is rebuilt only when the minute differs from the last one shown.
        if (time.Minute != _lastMinute)
        {
            _lastMinute = time.Minute;
            _clock.Text = $"{time.Hour:D2}:{time.Minute:D2}";
        }
    }

    private void UpdateEnvironmentalTelemetry()
    {
        // 1. Location / Place Name
        string place = Minimap?.PlaceText ?? string.Empty;
        // When the minimap gives no place name, the current weather's name is shown in its place.
        if (string.IsNullOrEmpty(place))
        {
            var wm = WeatherManager.Instance;
            if (wm is not null) place = wm.CurrentWeather.ToString();
        }

        // An empty result leaves the previous place text on screen.
        if (!string.IsNullOrEmpty(place) && _place.Text != place)
            _place.Text = place.ToUpperInvariant();

        // 2. Weather and Wind
        var weather = WeatherManager.Instance;
        if (weather is not null)
        {
            float spd = weather.WindEffectiveSpeed;
            float ang = weather.WindAngleDegrees;

            string windTxt = $"{spd:F1} m/s";
            if (_windText.Text != windTxt) _windText.Text = windTxt;

            // Thresholds are strict: 30.0 m/s is orange, 20.0 is yellow and 10.0 keeps the normal
            // ink.
            Color windColor = spd > 30f ? Colors.Red : spd > 20f ? Colors.Orange : spd > 10f ? Colors.Yellow : HoloStyle.Ink;
            _windText.AddThemeColorOverride("font_color", windColor);

            // The icon's angle and colour are updated together, and a redraw is queued only when
            // the angle moves.
            if (ang != _lastWindAngle)
            {
                _lastWindAngle = ang;
                _windIcon.AngleDegrees = ang;
                _windIcon.Color = windColor;
                _windIcon.QueueRedraw();
            }

            var sample = weather.AtPlayer;

            // For example, 21.6 °C is shown as "22°". The colour is taken from the unrounded
            // value.
            int tempRounded = Mathf.RoundToInt(sample.TemperatureC);
            _tempText.Text = $"{tempRounded}°";
            _tempText.AddThemeColorOverride("font_color", LinkTelemetry.TemperatureInk(sample.TemperatureC));

            // Humidity is treated as a 0–1 fraction, so 1.3 clamps to 100%. At 0.92 or above, such
            // as 0.93 shown as "93%", the text turns amber.
            float humFrac = Mathf.Clamp(sample.Humidity, 0f, 1f);
            int humPct = Mathf.RoundToInt(humFrac * 100f);
            _humText.Text = $"{humPct}%";
            _humText.AddThemeColorOverride("font_color", humFrac >= 0.92f ? HoloStyle.Amber : HoloStyle.Ink);
        }
        else
        {
            _windText.Text = "-- m/s";
            _tempText.Text = "--°";
            _humText.Text = "--%";
        }

        // 3. Altitude and World Coordinates
        var body = Body;
        // `IsInstanceValid` also covers a player node that has been freed but is still referenced.
        if (body is not null && GodotObject.IsInstanceValid(body))
        {
            // Y is the up axis, so it serves as altitude. The coordinates show the horizontal X
            // and Z rounded to whole units.
            float alt = body.GlobalPosition.Y;
            _altText.Text = $"▲ {Mathf.RoundToInt(alt)}m";
            _coordsText.Text = $"[{body.GlobalPosition.X:0} , {body.GlobalPosition.Z:0}]";
        }
        else
        {
            _altText.Text = "▲ --m";
            _coordsText.Text = "[ -- , -- ]";
        }
    }

    // ── Procedural wind arrow icon ──────────────────────────────────────────

    private sealed partial class WindVectorIcon : Control
    {
        public Color Color { get; set; } = HoloStyle.Ink;
        public float AngleDegrees { get; set; } = 0f;

        public override void _Draw()
        {
            Vector2 center = Size * 0.5f;
            // The wind angle runs from +X toward +Z, and screen Y grows downward (south).
            float rad = Mathf.DegToRad(AngleDegrees);
            // Cos/Sin maps 0° to (1,0), which is right (east), and 90° to (0,1), which is down (south).
            var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));

            Vector2 back = center - dir * 5.0f;
            Vector2 tip = center + dir * 5.0f;
            DrawLine(back, tip, Color, 1.5f, true);

            // Rotates the direction 90° to get the sideways offset for the arrowhead corners.
            var perp = new Vector2(-dir.Y, dir.X);
            Vector2 tipLeft = tip - dir * 3.5f + perp * 2.5f;
            Vector2 tipRight = tip - dir * 3.5f - perp * 2.5f;
            DrawColoredPolygon(new Vector2[] { tip, tipLeft, tipRight }, Color);
        }
    }

    // ── Pulsing status lamp ─────────────────────────────────────────────────

    private sealed partial class LinkLamp : Control
    {
        private double _time = 0.0;

        public override void _Process(double delta)
        {
            _time += delta;
            // Alpha swings between 0.3 and 1.0, with a period of about 2.86 s (2π / 2.2).
            float pulse = 0.65f + 0.35f * Mathf.Sin((float)_time * 2.2f);
            // Time is cut into 1/30 s slots, and every even slot drops to 0.15, giving a rapid
            // blink while the glitch exceeds 0.05.
            if (HudProjection.LiveGlitch > 0.05f && (int)(_time * 30.0) % 2 == 0)
            {
                pulse = 0.15f;
            }
            // `SelfModulate` tints only this node's own drawing.
            SelfModulate = new Color(1f, 1f, 1f, pulse);
        }

        public override void _Draw()
        {
            Vector2 center = Size * 0.5f;
            var diamond = new Vector2[]
            {
                center + new Vector2(0f, -3.5f),
                center + new Vector2(3.5f, 0f),
                center + new Vector2(0f, 3.5f),
                center + new Vector2(-3.5f, 0f)
            };
            var col = HoloStyle.Cyan;
            // The fill is forced opaque, so all fading comes from `SelfModulate`.
            col.A = 1.0f;
            DrawColoredPolygon(diamond, col);
        }
    }
}
