/*
 * Builds a fixed-size HUD panel in code and refreshes it from `_Process`. The clock is rewritten
 * only when the game minute changes. Place, wind, temperature, humidity, altitude, coordinates and
 * the first in-progress objective are re-read every 0.2 seconds. `Body` and `Minimap` are assigned
 * from outside and may be null; wind, temperature, humidity, altitude and coordinates then fall
 * back to dashes. Two nested controls draw the wind arrow and a pulsing lamp.
 */
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;
using Zalteno.Core.World.Progression;
using Zalteno.Core.Client.Map;

namespace Zalteno.Core.Client.Hud;

/// <summary>The bottom environment deck showing clock, place, wind, altitude, temperature, humidity, coordinates and the current directive.</summary>
public sealed partial class EnvHorizonBar : PanelContainer
{
	private const float BarWidth = 360f;
	private const float BarHeight = 78f;

	// Telemetry bindings
	public PlayerController? Body { get; set; }
	public GameSession? Session { get; set; }
	public MinimapView? Minimap { get; set; }

	// Cached Node references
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
	/// Starts at -1 so it differs from any non-negative minute and the clock is written on the
	/// first frame that has a `TimeManager`.
	/// </summary>
	private int _lastMinute = -1;
	/// <summary>
	/// Starting at zero makes the first `_Process` call refresh telemetry at once, since 0 minus
	/// delta is not above zero.
	/// </summary>
	private double _telemetryTimer = 0.0;
	/// <summary>
	/// -1 makes the first wind reading normally count as a change, so the icon is oriented and
	/// redrawn on the first refresh.
	/// </summary>
	private float _lastWindAngle = -1.0f;

	public EnvHorizonBar()
	{
		// Ignoring the mouse lets clicks pass through the panel to whatever lies beneath it.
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
		// The place label takes the leftover width and clips, so a long place name cannot push the
		// bar wider than its other contents need.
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

		// Refresh weather, position and directive readouts at a fixed interval
		_telemetryTimer -= delta;
		if (_telemetryTimer <= 0.0)
		{
			// The timer is reset rather than added to, so a long frame does not cause catch-up
			// refreshes; with 0.25 s frames it simply refreshes every frame.
			_telemetryTimer = 0.2;
			UpdateEnvironmentalTelemetry();
			UpdateDirective();
		}
	}

	private void UpdateDirective()
	{
		string currentText = CurrentDirective();
		if (_directiveText.Text != currentText)
		{
			_directiveText.Text = currentText;
		}
	}

	private static string CurrentDirective()
	{
		var journal = JournalStore.Current;
		// Catalog order decides which objective is shown: if the second and fourth are in
		// progress, the second appears. If none is in progress, whether or not the others were
		// started, the completion text is returned.
		foreach (var objective in ObjectivesCatalog.All)
		{
			if (journal.GetObjectiveState(objective.Id) == ObjectiveState.InProgress)
			{
				return $"{objective.Title}  ·  {journal.GetObjectiveProgress(objective.Id)} / {objective.TargetCount}";
			}
		}
		return "All directives complete";
	}

	private void UpdateClock()
	{
		var tm = TimeManager.Instance;
		// Without a `TimeManager` the clock keeps its last text, initially "--:--".
		if (tm == null) return;
		if (tm.Minute != _lastMinute)
		{
			_lastMinute = tm.Minute;
			// D2 pads both parts, so hour 7 and minute 5 read "07:05".
			_clock.Text = $"{tm.Hour:D2}:{tm.Minute:D2}";
		}
	}

	private void UpdateEnvironmentalTelemetry()
	{
		// Place name from the minimap, falling back to the current weather
		string? cell = Minimap?.PlaceText;
		if (string.IsNullOrEmpty(cell))
		{
			var wmFallback = WeatherManager.Instance;
			// The fallback shows the string form of the current weather value.
			if (wmFallback != null) cell = wmFallback.CurrentWeather.ToString();
		}
		// An empty result leaves the previous place text on screen.
		if (!string.IsNullOrEmpty(cell) && _place.Text != cell)
		{
			_place.Text = cell.ToUpperInvariant();
		}

		// Read wind, temperature, and humidity
		var wm = WeatherManager.Instance;
		if (wm != null)
		{
			float speedMs = wm.WindEffectiveSpeed;
			float angleDeg = wm.WindAngleDegrees;

			string wText = $"{speedMs:F1} m/s";
			if (_windText.Text != wText) _windText.Text = wText;

			// Thresholds are strict: 25.3 m/s is orange, exactly 30.0 is still orange, and exactly
			// 10.0 keeps the normal ink.
			Color windColor = speedMs > 30.0f ? Colors.Red :
							  speedMs > 20.0f ? Colors.Orange :
							  speedMs > 10.0f ? Colors.Yellow :
							  HoloStyle.Ink;
			_windText.AddThemeColorOverride("font_color", windColor);
			// The icon is redrawn only when the angle changes, since `_Draw` does not run again on
			// its own.
			if (angleDeg != _lastWindAngle)
			{
				_lastWindAngle = angleDeg;
				_windIcon.AngleDegrees = angleDeg;
				_windIcon.Color = windColor;
				_windIcon.QueueRedraw();
			}

			// Temperature in the unit chosen in the settings
			var s = wm.AtPlayer;
			int tempUnitVal = GameSettings.Degrees(s.TemperatureC);
			_tempText.Text = $"{tempUnitVal}°";
			_tempText.AddThemeColorOverride("font_color", LinkTelemetry.TemperatureInk(s.TemperatureC));

			// Clamping keeps the readout within 0–100%: 1.04 shows "100%", and 0.95 shows "95%" in
			// amber because it is at least 0.92.
			float hum = Mathf.Clamp(s.Humidity, 0.0f, 1.0f);
			_humText.Text = $"{Mathf.RoundToInt(hum * 100.0f)}%";
			_humText.AddThemeColorOverride("font_color", hum >= 0.92f ? HoloStyle.Amber : HoloStyle.Ink);
		}
		else
		{
			_windText.Text = "-- m/s";
			_tempText.Text = "--°";
			_humText.Text = "--%";
		}

		// Altitude and horizontal coordinates of the player
		if (Body != null && GodotObject.IsInstanceValid(Body))
		{
			// World Y is shown directly as metres, rounded: 12.6 reads "▲ 13m".
			float y = (float)(Body.GlobalPosition.Y - 0.0);
			_altText.Text = $"▲ {Mathf.RoundToInt(y)}m";
			// The "0" format rounds each axis to a whole number, e.g. X 10.6 and Z -3.2 read "[11
			// , -3]".
			_coordsText.Text = $"[{Body.GlobalPosition.X:0} , {Body.GlobalPosition.Z:0}]";
		}
		else
		{
			_altText.Text = "▲ --m";
			_coordsText.Text = "[ -- , -- ]";
		}
	}

	/// <summary>Screen-space direction of the wind for the given angle in degrees.</summary>
	public static Vector2 WindScreenDirection(float angleDegrees)
	{
		// 0° points right along +X; 90° points down, because screen Y grows downward.
		float rad = Mathf.DegToRad(angleDegrees);
		return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
	}

	/// <summary>Wind direction arrow oriented by the wind angle.</summary>
	private sealed partial class WindVectorIcon : Control
	{
		public float AngleDegrees { get; set; } = 0.0f;

		public Color Color { get; set; } = HoloStyle.Ink;

		public override void _Draw()
		{
			var center = Size * 0.5f;
			var dir = WindScreenDirection(AngleDegrees);

			// Arrow shaft
			var tail = center - dir * 5.0f;
			// The shaft is 10 px long and centred in the control.
			var head = center + dir * 5.0f;
			DrawLine(tail, head, Color, 1.5f, true);

			// Arrowhead
			var perp = new Vector2(-dir.Y, dir.X);
			var p1 = head - dir * 3.5f + perp * 2.5f;
			var p2 = head - dir * 3.5f - perp * 2.5f;
			DrawColoredPolygon(new Vector2[] { head, p1, p2 }, Color);
		}
	}

	/// <summary>Pulsing link-state indicator in the environment deck.</summary>
	private sealed partial class LinkLamp : Control
	{
		private double _time = 0.0;

		public override void _Process(double delta)
		{
			_time += delta;
			// Alpha swings between 0.3 and 1.0 with a period of about 2.86 s (2π / 2.2).
			float pulse = 0.65f + 0.35f * Mathf.Sin((float)_time * 2.2f);
			// The slot index changes every 1/30 s, so alpha drops to 0.15 on every other slot
			// while the glitch level exceeds 0.05.
			if (HudProjection.LiveGlitch > 0.05f && (int)(_time * 30.0) % 2 == 0) pulse = 0.15f; // flicker while the HUD glitches
			SelfModulate = new Color(1f, 1f, 1f, pulse);
		}

		public override void _Draw()
		{
			// Diamond shape
			var center = Size * 0.5f;
			var pts = new[] { center + new Vector2(0f, -3.5f), center + new Vector2(3.5f, 0f), center + new Vector2(0f, 3.5f), center + new Vector2(-3.5f, 0f) };
			// The diamond is drawn at full alpha once; the pulse comes only from `SelfModulate`,
			// so no redraw is needed per frame.
			DrawColoredPolygon(pts, HoloStyle.Cyan with { A = 1.0f });
		}
	}
}
