/*
 * Each frame this shows parachute state for one player body: a deploy prompt while the body can
 * open a chute, and a flight strip with altitude, ground speed, sink rate and wind while it is
 * parachuting. _Ready builds both panels once and either hands them to a HudLayout bottom-centre
 * zone or anchors them by hand. _Process then picks which panel is visible and, during flight,
 * calls UpdateFlightStrip. Last-shown texts and colours are cached so a label's Text and theme
 * override are only written when the shown value changes.
 */
using System;
using System.Runtime.CompilerServices;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud;

public sealed partial class ParachuteHud : Control
	{
		public required PlayerController Body { get; init; }
		public HudLayout Layout { get; init; }
		private PanelContainer _promptPanel = null!;
		private Label _promptLabel = null!;
		private PanelContainer _flightPanel = null!;
		private Label _aglLabel = null!;
		private Label _spdLabel = null!;
		private Label _vsiLabel = null!;
		private Label _windLabel = null!;
		private Label _hintLabel = null!;
		/// <summary>
		/// These caches start null, so the first visible frame always writes each label.
		/// </summary>
		private string _lastPrompt;
		private string _lastAgl;
		private string _lastSpd;
		private string _lastVsi;
		private string _lastWind;
		private static readonly Color Good = new Color(0.420f, 0.940f, 0.620f, 1.0f);
		/// <summary>
		/// Starts as the default Color, so the first colour check writes an override unless the
		/// chosen colour equals that default.
		/// </summary>
		private Color _lastVsiColor;
		private Color _lastAglColor;

		public override void _Ready()
		{
			this.Fill();
			MouseFilter = MouseFilterEnum.Ignore;
			_promptPanel = new PanelContainer
			{
				Name = "ParachutePrompt",
				MouseFilter = MouseFilterEnum.Ignore,
				Visible = false
			};
			_promptPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel(6));
			_promptLabel = HoloStyle.ValueLabel(string.Empty, 13);
			_promptLabel.HorizontalAlignment = HorizontalAlignment.Center;
			_promptLabel.AddThemeColorOverride("font_color", HoloStyle.Cyan);
			_promptPanel.AddChild(_promptLabel);
			AddChild(_promptPanel);
			_flightPanel = new PanelContainer
			{
				Name = "ParachuteFlight",
				MouseFilter = MouseFilterEnum.Ignore,
				Visible = false
			};
			_flightPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel(8));
			VBoxContainer vbox = new VBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore
			};
			vbox.AddThemeConstantOverride("separation", 4);
			_flightPanel.AddChild(vbox);
			HBoxContainer row = new HBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore
			};
			row.AddThemeConstantOverride("separation", 18);
			row.Alignment = BoxContainer.AlignmentMode.Center;
			vbox.AddChild(row);
			_aglLabel = HoloStyle.ValueLabel("ALT 0 M", 13);
			_spdLabel = HoloStyle.ValueLabel("SPD 0 KM/H", 13);
			_vsiLabel = HoloStyle.ValueLabel("SINK 0.0 M/S", 13);
			_windLabel = HoloStyle.CaptionLabel("WIND CALM", 11);
			_windLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
			row.AddChild(_aglLabel);
			row.AddChild(_spdLabel);
			row.AddChild(_vsiLabel);
			row.AddChild(_windLabel);
			string jump_key = ActionKeys.Of("jump").ToUpperInvariant();
			string crouch_key = ActionKeys.Of("crouch").ToUpperInvariant();
			// Built once here, so the cutaway key shown is the binding at the time the HUD became
			// ready.
			_hintLabel = HoloStyle.CaptionLabel("[A/D] Steer Toggles  ·  [W] Front-Riser Dive  ·  [S] Brake / Flare  ·  [MOUSE] Look  ·  [" + crouch_key + "] Cutaway", 11);
			_hintLabel.HorizontalAlignment = HorizontalAlignment.Center;
			_hintLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
			vbox.AddChild(_hintLabel);
			AddChild(_flightPanel);
			// With a layout, both panels are stacked in the same zone and the manual anchoring
			// below is skipped.
			if (Layout != null)
			{
				Layout.Add(HudLayout.Zone.BottomCentre, _promptPanel, 12, HudLayout.Sizing.Content);
				Layout.Add(HudLayout.Zone.BottomCentre, _flightPanel, 12, HudLayout.Sizing.Content);
				return;
			}
			// Bottom-centre anchors with negative offsets place the prompt 120 to 150 px above the
			// bottom edge. Growing both ways keeps it centred as the text widens.
			_promptPanel.AnchorLeft = (_promptPanel.AnchorRight = 0.5f);
			_promptPanel.AnchorTop = (_promptPanel.AnchorBottom = 1.0f);
			_promptPanel.GrowHorizontal = GrowDirection.Both;
			_promptPanel.OffsetTop = -150.0f;
			_promptPanel.OffsetBottom = -120.0f;
			_flightPanel.AnchorLeft = (_flightPanel.AnchorRight = 0.5f);
			_flightPanel.AnchorTop = (_flightPanel.AnchorBottom = 1.0f);
			_flightPanel.GrowHorizontal = GrowDirection.Both;
			_flightPanel.OffsetTop = -154.0f;
			_flightPanel.OffsetBottom = -104.0f;
		}

		public override void _Process(double delta)
		{
			// Both panels are hidden when the body is gone, dead or seated, or when the HUD
			// density setting is "off".
			if (!GodotObject.IsInstanceValid(Body) || Body.IsDead || Body.IsSeated || GameSettings.HudDensity == "off")
			{
				_promptPanel.Visible = false;
				_flightPanel.Visible = false;
				return;
			}
			// Flight takes precedence over the prompt, so at most one panel is visible at a time.
			if (Body.IsParachuting)
			{
				_promptPanel.Visible = false;
				_flightPanel.Visible = true;
				UpdateFlightStrip();
				return;
			}
			_flightPanel.Visible = false;
			if (Body.CanDeployParachuteNow)
			{
				_promptPanel.Visible = true;
				// The key is read every frame, so a rebind shows up in the prompt at once.
				string jump_key = ActionKeys.Of("jump").ToUpperInvariant();
				string chute_source = (Body.HasEjectChute ? "EJECTION CHUTE" : "PARACHUTE");
				// The altitude is rounded to whole metres, so 312.4 shows as "312 M AGL".
				string prompt = $"[{jump_key}] DEPLOY {chute_source}  ·  {Body.ParachuteAgl:0} M AGL";
				if (this._lastPrompt != prompt)
				{
					this._lastPrompt = prompt;
					_promptLabel.Text = prompt;
				}
				return;
			}
			_promptPanel.Visible = false;
		}

		private void UpdateFlightStrip()
		{
			float agl = Body.ParachuteAgl;
			string agl_text = $"ALT {agl:0} M AGL";
			// Under 20 m shows green, 20 to 50 m amber, and higher in ink; 35 m is amber.
			Color agl_color = ((agl < 20f) ? Good : ((agl < 50f) ? HoloStyle.Amber : HoloStyle.Ink));
			if (this._lastAgl != agl_text)
			{
				this._lastAgl = agl_text;
				this._aglLabel.Text = agl_text;
			}
			if (this._lastAglColor != agl_color)
			{
				this._lastAglColor = agl_color;
				this._aglLabel.AddThemeColorOverride("font_color", agl_color);
			}
			// Only the X and Z velocity counts, converted from m/s to km/h, so 5 m/s shows as 18
			// KM/H.
			float speed = (float)(new Vector2(Body.Velocity.X, Body.Velocity.Z).Length() * 3.5999999046325684);
			string speed_text = $"SPD {speed:0} KM/H";
			if (this._lastSpd != speed_text)
			{
				this._lastSpd = speed_text;
				this._spdLabel.Text = speed_text;
			}
			// Positive while descending; a climb gives a negative sink.
			float sink = (float)(-Body.Velocity.Y);
			// Flare energy 0.4 with a 2.1 m/s sink gives "FLARE ▼ 2.1 M/S" in green. Without a
			// flare, a sink over 6.5 m/s is amber.
			bool flare = Body.ParachuteFlareEnergy > 0.25f && sink < 2.60f;
			string sink_text = (flare ? $"FLARE  ▼ {sink:0.0} M/S" : $"▼ {sink:0.0} M/S");
			Color sink_color = (flare ? Good : ((sink > 6.5f) ? HoloStyle.Amber : HoloStyle.Cyan));
			if (this._lastVsi != sink_text)
			{
				this._lastVsi = sink_text;
				this._vsiLabel.Text = sink_text;
			}
			if (this._lastVsiColor != sink_color)
			{
				this._lastVsiColor = sink_color;
				this._vsiLabel.AddThemeColorOverride("font_color", sink_color);
			}
			string wind_text = "WIND CALM";
			WeatherManager weather = WeatherManager.Instance;
			// The text stays "WIND CALM" when there is no weather manager or the wind is at most
			// 1.
			if (weather != null && weather.WindEffectiveSpeed > 1f)
			{
				float wind_yaw = Mathf.DegToRad(weather.WindAngleDegrees);
				// The wind angle becomes a unit vector in the XZ plane and is dotted with the
				// body's facing. A dot of -0.8 reads HEADWIND, 0.6 reads TAILWIND, and anything
				// within ±0.45 reads CROSSWIND.
				Vector3 wind_flow = new Vector3(MathF.Cos(wind_yaw), 0f, MathF.Sin(wind_yaw));
				Vector3 facing = Zalteno.Core.Actor.Equipment.ParachutePhysics.ForwardOf(Body.ModelYaw);
				float alignment = (float)facing.Dot(wind_flow);
				string axis_label = ((alignment < -0.45f) ? "HEADWIND" : ((alignment > 0.45f) ? "TAILWIND" : "CROSSWIND"));
				wind_text = $"{axis_label} {weather.WindEffectiveSpeed * 3.6f:0} KM/H";
			}
			if (this._lastWind != wind_text)
			{
				this._lastWind = wind_text;
				this._windLabel.Text = wind_text;
			}
		}
	}
