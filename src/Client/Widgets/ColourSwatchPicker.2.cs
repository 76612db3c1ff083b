/*
 * Builds a flowing row of round preset buttons above a caption label. Pressing a button, or
 * calling Select directly, stores the colour and restyles every button so that matching presets
 * get the gold border. It then updates the label and raises Changed. Any colour can be selected,
 * not only a preset; one without a preset match shows as hex.
 */
using System;
using Godot;

namespace Zalteno.Core.Client.Widgets
{
	/// <summary>
	/// A compact row of round colour swatches with the live colour's name beneath it. The swatches offer the presets only.
	/// </summary>
	public sealed partial class ColourSwatchPicker : VBoxContainer
	{
		/// <summary>
		/// Edge length of each button in pixels. Style halves it for the corner radii (26 gives
		/// 13), so each button renders as a circle.
		/// </summary>
		private const int Swatch = 26;

		private readonly (string Name, Color Colour)[] _presets;
		private readonly string _caption;
		private readonly Button[] _swatches;
		private readonly Label _name;

		/// <summary>The current colour.</summary>
		public Color Colour { get; private set; }

		/// <summary>Raised whenever a colour is selected.</summary>
		public event Action<Color>? Changed;

		public ColourSwatchPicker((string Name, Color Colour)[] presets, string caption, Color initial)
		{
			_presets = presets;
			_caption = caption;
			// Kept index-aligned with _presets, which Select relies on.
			_swatches = new Button[presets.Length];

			AddThemeConstantOverride("separation", 6);

			var grid = new HFlowContainer();
			grid.AddThemeConstantOverride("h_separation", 6);
			grid.AddThemeConstantOverride("v_separation", 6);
			AddChild(grid);

			for (int i = 0; i < _presets.Length; i++)
			{
				var (presetName, colour) = _presets[i];
				var swatch = new Button
				{
					CustomMinimumSize = new Vector2(Swatch, Swatch),
					SizeFlagsVertical = SizeFlags.ShrinkCenter,
					TooltipText = presetName,
					FocusMode = FocusModeEnum.All,
				};
				// colour is a fresh local on each iteration, so each button's closure selects its
				// own preset.
				swatch.Pressed += () => Select(colour);

				_swatches[i] = swatch;
				grid.AddChild(swatch);
			}

			_name = UiKit.Text(string.Empty, UiKit.Dim, 12);
			AddChild(_name);

			// This runs before any handler can subscribe, so this first Changed has no listeners.
			Select(initial);
		}

		/// <summary>Selects <paramref name="colour"/>, highlights the matching swatch and announces it.</summary>
		public void Select(Color colour)
		{
			// Alpha is forced to 1 before matching and display.
			Colour = new Color(colour.R, colour.G, colour.B, 1f);

			for (int i = 0; i < _swatches.Length; i++)
			{
				var chosen = _presets[i].Colour.IsEqualApprox(Colour);
				var bubble = Style(_presets[i].Colour, chosen);

				foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
				{
					// A non-chosen button gets a fill 15% lighter on hover, while a chosen one
					// keeps the gold-bordered box in every state. New boxes are allocated on every
					// call.
					_swatches[i].AddThemeStyleboxOverride(state, state == "hover" && !chosen ? Style(_presets[i].Colour.Lightened(0.15f), false) : bubble);
				}
			}

			_name.Text = _caption + ": " + NameOf(Colour);
			// Raised even when the colour is unchanged.
			Changed?.Invoke(Colour);
		}

		private string NameOf(Color colour)
		{
			foreach (var (presetName, presetColour) in _presets)
			{
				if (presetColour.IsEqualApprox(colour))
				{
					return presetName;
				}
			}

			// ToHtml(false) leaves out alpha, giving six hex digits.
			return "#" + colour.ToHtml(false).ToUpperInvariant();
		}

		private static StyleBoxFlat Style(Color colour, bool chosen)
		{
			var half = Swatch / 2;
			return new StyleBoxFlat
			{
				BgColor = colour,
				CornerRadiusTopLeft = half,
				CornerRadiusTopRight = half,
				CornerRadiusBottomLeft = half,
				CornerRadiusBottomRight = half,
				BorderColor = chosen ? UiKit.Gold : new Color(1f, 1f, 1f, 0.25f),
				BorderWidthLeft = chosen ? 3 : 1,
				BorderWidthTop = chosen ? 3 : 1,
				BorderWidthRight = chosen ? 3 : 1,
				BorderWidthBottom = chosen ? 3 : 1,
			};
		}
	}
}
