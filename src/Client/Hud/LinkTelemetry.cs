/*
 * Builds a row of HUD readouts for altitude, temperature, humidity and barometric pressure, and
 * refreshes them on a throttled timer from the Body player's position and the weather sample at
 * the player. _Ready creates one label per reading through AddCell, and _Process does nothing
 * until those labels exist. The pressure cell stays hidden unless the body carries a barometer
 * watch module, and then it shows either a pressure value or a storm warning.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.World.Weather;
using Zalteno.Core.Items;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Hud;

/// <summary>Altimeter plus weather — which your watch can feel, if you're wearing one.</summary>
public sealed partial class LinkTelemetry : HBoxContainer
{
    public PlayerController? Body { get; set; }
    /// <summary>
    /// Compact is read only in _Ready, so it must be set at construction. It selects single labels
    /// with the caption as a tooltip instead of caption-over-value columns.
    /// </summary>
    public bool Compact { get; init; }

    Label? _altitude;
    Label? _temperature;
    Label? _humidity;
    Label? _baro;
    /// <summary>
    /// Counts down to the next refresh, and because it starts at zero the first frame updates at
    /// once.
    /// </summary>
    double _timer;
    const double RefreshSeconds = 0.2d;

    public LinkTelemetry()
    {
        Name = nameof(LinkTelemetry);
        MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", Compact ? 8 : 0);
        if (Compact) Alignment = AlignmentMode.End;
        _altitude = AddCell("ALT");
        _temperature = AddCell("TEMP");
        _humidity = AddCell("HUM");
        _baro = AddCell("BARO");
        _baro.Visible = false;
    }

    Label AddCell(string caption)
    {
        if (Compact)
        {
            var compactValue = HoloStyle.ValueLabel("--", 12);
            compactValue.TooltipText = caption;
            AddChild(compactValue);
            return compactValue;
        }

        var column = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // The negative separation pulls each value label up against its caption.
        column.AddThemeConstantOverride("separation", -4);
        AddChild(column);
        var cap = HoloStyle.CaptionLabel(caption, 11);
        cap.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(cap);
        var value = HoloStyle.ValueLabel("--", 14);
        value.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(value);
        return value;
    }

    public override void _Process(double delta)
    {
        if (_altitude == null) return;
        _timer -= delta;
        if (_timer > 0d) return;
        // The timer is reset rather than added to, so a long frame skips refreshes instead of
        // catching up.
        _timer = RefreshSeconds;

        PlayerController? body = Body;
        if (body == null || !GodotObject.IsInstanceValid(body))
        {
            // The barometer label keeps its last text and visibility on this path.
            _altitude.Text = _temperature!.Text = _humidity!.Text = "--";
            return;
        }
        // Altitude is the raw world Y, so a Y of 152.6 shows as "153m".
        float altitude = (float)(body.GlobalPosition.Y - 0d);
        _altitude.Text = $"{Mathf.RoundToInt(altitude)}m";

        var weather = WeatherManager.Instance;
        if (weather == null)
        {
            _temperature!.Text = _humidity!.Text = "--";
            return;
        }
        WeatherSample sample = weather.AtPlayer;
        int drawn = GameSettings.Degrees(sample.TemperatureC);
        _temperature!.Text = $"{drawn}°";
        // The colour uses raw Celsius while the text goes through GameSettings.Degrees, so the
        // thresholds do not depend on the display unit.
        _temperature.AddThemeColorOverride("font_color", TemperatureInk(sample.TemperatureC));

        float humidity01 = Mathf.Clamp(sample.Humidity, 0f, 1f);
        _humidity!.Text = $"{Mathf.RoundToInt(humidity01 * 100f)}%";
        // Humidity is clamped to 0..1 first, and readings of 92% or more turn amber.
        _humidity.AddThemeColorOverride("font_color", humidity01 >= 0.92f ? HoloStyle.Amber : HoloStyle.Ink);

        // Baro readout: only when the wearer has the sensorium to read one.
        bool hasBaro = WatchSensors.HasModule(body, WatchModuleKind.Barometer, out _, out _);
        _baro!.Visible = hasBaro;
        if (hasBaro)
        {
            // With no positive sampled pressure, a linear estimate is used instead, so at 500 m
            // the reading is the standard pressure minus 60 hPa.
            float hpa = sample.PressureHpa > 0f ? sample.PressureHpa : WeatherField.StandardPressureHpa - altitude * 0.12f;
            // Any one of precipitation above 5 mm/h, a three-hour fall steeper than 3 hPa, or a
            // wind vector longer than 16 replaces the number.
            bool storming = sample.PrecipitationMmH > 5f || sample.TendencyHpa3H < -3f || sample.Wind.Length() > 16f;
            _baro.Text = storming ? "STORM!" : $"{Mathf.RoundToInt(hpa)}hPa";
            _baro.AddThemeColorOverride("font_color", storming ? HoloStyle.Amber : HoloStyle.Cyan);
        }
    }

    /// <summary>
    /// Readings at or below 1 °C are drawn cold, those at or above 32 °C amber, and the rest in
    /// normal ink.
    /// </summary>
    internal static Color TemperatureInk(float celsius)
    {
        if (celsius <= 1f) return HoloStyle.Cold;
        if (celsius >= 32f) return HoloStyle.Amber;
        return HoloStyle.Ink;
    }
}
