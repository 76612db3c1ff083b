using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The Link panel's environment readout — ALT, TEMP and HUM presented as
/// the instruments Godot already models. Values refresh five times a second,
/// never every frame; a gauge readout does not need a liquid-crystal refresh
/// rate.
/// </summary>
public sealed partial class LinkTelemetry : HBoxContainer
{
	const double RefreshSeconds = 0.2;

	Label _altitude, _temperature, _humidity;
	double _timer;

	public PlayerController Body { get; set; }

	/// <summary>A single tight row of bare figures.</summary>
	public bool Compact { get; init; }

	public LinkTelemetry()
	{
		Name = "LinkTelemetry";
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Ready()
	{
		AddThemeConstantOverride("separation", Compact ? 8 : 0);
		if (Compact)
			Alignment = AlignmentMode.End;
		_altitude = AddCell("ALT");
		_temperature = AddCell("TEMP");
		_humidity = AddCell("HUM");
	}

	Label AddCell(string caption)
	{
		if (Compact)
		{
			// A bare figure carrying its caption as a tooltip.
			var bare = HoloStyle.ValueLabel("--", 12);
			bare.TooltipText = caption;
			AddChild(bare);
			return bare;
		}

		var cell = new VBoxContainer
		{
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		// Negative spacing pulls the figure up under its caption.
		cell.AddThemeConstantOverride("separation", -4);
		AddChild(cell);
		var caption_label = HoloStyle.CaptionLabel(caption, 11);
		caption_label.HorizontalAlignment = HorizontalAlignment.Center;
		cell.AddChild(caption_label);
		var value = HoloStyle.ValueLabel("--", 14);
		value.HorizontalAlignment = HorizontalAlignment.Center;
		cell.AddChild(value);
		return value;
	}

	public override void _Process(double delta)
	{
		// Labels exist only once _Ready has run; frames before that do nothing.
		if (_altitude is null)
			return;
		// _timer starts at 0, so the first frame after _Ready refreshes at once; afterwards one
		// refresh per 0.2 s, however many frames pass between.
		_timer -= delta;
		if (_timer > 0.0)
			return;
		_timer = RefreshSeconds;

		var body = Body;
		// A freed player node still reads as non-null, so validity is checked too; either way
		// every figure falls back to "--".
		if (body is null || !GodotObject.IsInstanceValid(body))
		{
			_altitude.Text = _temperature.Text = _humidity.Text = "--";
			return;
		}

		float alt = body.GlobalPosition.Y;
		_altitude.Text = $"{Mathf.RoundToInt(alt)}m";

		var weather = WeatherManager.Instance;
		if (weather is null)
		{
			_temperature.Text = _humidity.Text = "--";
			return;
		}
		var sample = weather.AtPlayer;
		int c = Mathf.RoundToInt(sample.TemperatureC);
		_temperature.Text = $"{c}°";
		_temperature.AddThemeColorOverride("font_color", TemperatureInk(sample.TemperatureC));

		// Humidity is a 0–1 fraction; clamping keeps the text within 0–100%, e.g. 0.874 shows as
		// 87%.
		float humidity = Mathf.Clamp(sample.Humidity, 0f, 1f);
		_humidity.Text = $"{Mathf.RoundToInt(humidity * 100f)}%";
		// At 0.92 or above the figure turns amber; the colour is reset every refresh, so it drops
		// back once humidity falls.
		_humidity.AddThemeColorOverride("font_color",
			humidity >= 0.92f ? HoloStyle.Amber : HoloStyle.Ink);
	}

	/// <summary>
	/// Thresholds are strict: exactly 4° or 30° stays ambient ink.
	/// </summary>
	static Color TemperatureInk(float celsius)
	{
		if (celsius < 4f) return HoloStyle.Cold;  // light blue: cold
		if (celsius > 30f) return HoloStyle.Red;  // red: hot
		return HoloStyle.Ink;                     // ambient
	}
}
