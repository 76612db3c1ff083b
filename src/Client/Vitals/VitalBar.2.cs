/*
 * Shows one vital as a vertical gauge: a number on top, a track that fills from the bottom, an
 * icon panel, and an abbreviation label. Callers push readings through UpdateValues, which only
 * clamps them and records a target. Each frame, _Process moves the shown fill toward that target
 * and moves a faint "ghost" fill toward the shown fill. It also updates the number and any
 * low-value pulsing, then asks both the icon and the track to redraw. The nested TrackControl
 * reads VitalBar's private fields inside _Draw, so all fill state lives on the parent.
 */
using System;
using Godot;
using Zalteno.Core.Client.Inventory;

namespace Zalteno.Core.Client.Vitals;

public sealed partial class VitalBar : Control
{
	private readonly Label _valueLabel;
	private readonly Label _abbrevLabel;
	private readonly VitalIcon _icon;
	private readonly PanelContainer _iconContainer;
	private readonly TrackControl _track;
	
	/// <summary>
	/// The latest clamped reading; the label shows this value, while the drawn fill moves toward
	/// it.
	/// </summary>
	private float _targetValue = 100f;
	private float _maxValue = 100f;
	/// <summary>
	/// The animated fill level that is actually drawn; only _Process changes it.
	/// </summary>
	private float _currentValue = 100f;
	
	/// <summary>
	/// A trailing level drawn behind the fill, so a recent loss stays visible for a moment before
	/// it shrinks away.
	/// </summary>
	private float _ghostValue = 100f;
	private float _ghostHoldTimer = 0f;
	/// <summary>
	/// Running time in seconds, used as the phase of the low-value pulse sine waves.
	/// </summary>
	private double _timeElapsed = 0.0;
	
	public VitalType Type { get; }
	public Color BarColor { get; }
	public Color BarEdgeColor { get; }
	
	private sealed partial class TrackControl : Control
	{
		private readonly VitalBar _parent;
		
		public TrackControl(VitalBar parent)
		{
			_parent = parent;
		}
		
		public override void _Draw()
		{
			Vector2 size = Size;
			if (size.X <= 0 || size.Y <= 0)
			{
				return;
			}
			
			// Draw track background
			var trackRect = new Rect2(Vector2.Zero, size);
			DrawRect(trackRect, new Color(0.09f, 0.11f, 0.13f, 0.96f), true);
			DrawRect(trackRect, new Color(0.20f, 0.23f, 0.28f, 0.80f), false, 1f);
			
			// Both ratios below divide by max, so drawing stops here when max is not positive.
			float max = _parent._maxValue;
			if (max <= 0)
			{
				return;
			}
			
			// Ghost value ratio (drawn first, in the background)
			float ghostRatio = Mathf.Clamp(_parent._ghostValue / max, 0f, 1f);
			if (ghostRatio > 0.001f)
			{
				// The fill is inset one pixel on every side to stay inside the border. For
				// example, a track 72 high at ratio 0.5 gives a height of 35 and a top edge at
				// 72-1-35 = 36.
				float ghostHeight = (size.Y - 2f) * ghostRatio;
				var ghostRect = new Rect2(
					1f,
					size.Y - 1f - ghostHeight,
					size.X - 2f,
					ghostHeight
				);
				Color ghostColor = new Color(
					_parent.BarColor.R,
					_parent.BarColor.G,
					_parent.BarColor.B,
					0.38f
				);
				DrawRect(ghostRect, ghostColor, true);
			}
			
			// Current value ratio
			float currentRatio = Mathf.Clamp(_parent._currentValue / max, 0f, 1f);
			if (currentRatio > 0.001f)
			{
				float height = (size.Y - 2f) * currentRatio;
				var fillRect = new Rect2(
					1f,
					size.Y - 1f - height,
					size.X - 2f,
					height
				);
				DrawRect(fillRect, _parent.BarColor, true);
				
				// Level edge highlight line on top of the filled part
				float edgeY = size.Y - 1f - height;
				DrawLine(
					new Vector2(1f, edgeY),
					new Vector2(size.X - 1f, edgeY),
					_parent.BarEdgeColor,
					1.5f
				);
			}
		}
	}
	
	public VitalBar(VitalType type, string abbrev, Color barColor, Color barEdgeColor)
	{
		Type = type;
		BarColor = barColor;
		BarEdgeColor = barEdgeColor;
		
		MouseFilter = MouseFilterEnum.Ignore;
		CustomMinimumSize = new Vector2(32, 144);
		SizeFlagsVertical = SizeFlags.ExpandFill;
		
		var vbox = new VBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			MouseFilter = MouseFilterEnum.Ignore
		};
		vbox.AddThemeConstantOverride("separation", 4);
		vbox.Fill();
		AddChild(vbox);
		
		_valueLabel = new Label
		{
			Text = "100",
			MouseFilter = MouseFilterEnum.Ignore,
			HorizontalAlignment = HorizontalAlignment.Center,
			ThemeTypeVariation = "VitalValue"
		};
		if (UiKit.FontUiBold != null)
		{
			_valueLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
		}
		_valueLabel.AddThemeFontSizeOverride("font_size", 16);
		_valueLabel.AddThemeColorOverride("font_color", UiKit.Ink);
		vbox.AddChild(_valueLabel);
		
		var trackCenter = new CenterContainer { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
		vbox.AddChild(trackCenter);
		
		_track = new TrackControl(this)
		{
			CustomMinimumSize = new Vector2(10, 72),
			MouseFilter = MouseFilterEnum.Ignore
		};
		trackCenter.AddChild(_track);
		
		var iconCenter = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		vbox.AddChild(iconCenter);
		
		_iconContainer = new PanelContainer
		{
			CustomMinimumSize = new Vector2(26, 26),
			MouseFilter = MouseFilterEnum.Ignore
		};
		var iconStyle = InventoryTheme.Box(
			new Color(0.12f, 0.14f, 0.18f, 0.95f),
			new Color(0.24f, 0.28f, 0.35f, 0.85f),
			1,
			4
		);
		_iconContainer.AddThemeStyleboxOverride("panel", iconStyle);
		
		_icon = new VitalIcon
		{
			Type = type,
			GlyphColor = barColor
		};
		var iconInner = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		iconInner.Fill();
		iconInner.AddChild(_icon);
		_iconContainer.AddChild(iconInner);
		iconCenter.AddChild(_iconContainer);
		
		_abbrevLabel = new Label
		{
			Text = abbrev,
			MouseFilter = MouseFilterEnum.Ignore,
			HorizontalAlignment = HorizontalAlignment.Center,
			ThemeTypeVariation = "VitalAbbrev"
		};
		if (UiKit.FontUiBold != null)
		{
			_abbrevLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
		}
		_abbrevLabel.AddThemeFontSizeOverride("font_size", 14);
		_abbrevLabel.AddThemeColorOverride("font_color", new Color(0.68f, 0.72f, 0.78f, 1.0f));
		vbox.AddChild(_abbrevLabel);
	}
	
	public void UpdateValues(float current, float max)
	{
		// Raising max to at least 1 keeps every later division defined; a max of 0 becomes 1.
		_maxValue = Mathf.Max(1f, max);
		float clampedCurrent = Mathf.Clamp(current, 0f, _maxValue);
		
		// When a reading drops, the ghost is held at its old level for 0.35 seconds. When a
		// reading rises above the ghost, the ghost jumps up at once, so it never trails below a
		// gain.
		if (clampedCurrent < _targetValue)
		{
			_ghostHoldTimer = 0.35f; // Hold for 350ms
		}
		else if (clampedCurrent > _ghostValue)
		{
			_ghostValue = clampedCurrent; // Instant adjustment upward
		}
		
		_targetValue = clampedCurrent;
	}
	
	public override void _Process(double delta)
	{
		float dt = (float)delta;
		_timeElapsed += delta;
		
		// Smooth interpolation of the fill bar
		float fillSpeed = Math.Max(0.5f, Math.Abs(_currentValue - _targetValue) * 14f);
		_currentValue = Mathf.MoveToward(_currentValue, _targetValue, fillSpeed * dt);
		
		// Ghost value decay
		if (_ghostHoldTimer > 0)
		{
			_ghostHoldTimer -= dt;
		}
		else
		{
			// Once the hold ends, the ghost closes on the shown fill at 4.5 times the gap, with a
			// floor of 0.2 per second.
			float decaySpeed = Math.Max(0.2f, Math.Abs(_ghostValue - _currentValue) * 4.5f);
			_ghostValue = Mathf.MoveToward(_ghostValue, _currentValue, decaySpeed * dt);
		}
		
		// Display value on label
		int displayValue = Mathf.RoundToInt(_targetValue);
		_valueLabel.Text = $"{displayValue}";
		
		// Low state tinting and pulsing
		float ratio = _maxValue > 0 ? _currentValue / _maxValue : 1f;
		if (Type == VitalType.Blood && ratio <= 0.25f)
		{
			// Maps the sine wave into 0..1; at 7 radians per second, one pulse lasts about 0.9
			// seconds, and at 15 it lasts about 0.42 seconds.
			float pulse = (Mathf.Sin((float)_timeElapsed * 7.0f) + 1f) * 0.5f;
			_icon.PulseAmount = pulse;
			_valueLabel.AddThemeColorOverride("font_color", BarColor.Lerp(Colors.White, pulse * 0.7f));
		}
		else if (Type == VitalType.Sanity && ratio <= 0.30f)
		{
			float pulse = (Mathf.Sin((float)_timeElapsed * 15.0f) + 1f) * 0.5f;
			_icon.PulseAmount = pulse * 0.4f;
			_valueLabel.AddThemeColorOverride("font_color", BarColor.Lerp(UiKit.Ink, pulse));
		}
		else
		{
			_icon.PulseAmount = 0f;
			// Resetting the color every frame clears any tint left from an earlier low state.
			_valueLabel.AddThemeColorOverride("font_color", UiKit.Ink);
		}
		
		_icon.QueueRedraw();
		// The track reads its values only when it draws, so it must be redrawn every frame for the
		// animation to show.
		_track.QueueRedraw();
	}
}
