using System;
using Godot;

namespace Zalteno.Core.Client
{
    /// <summary>
    /// One trait's picker on the character page: a row of preset swatches with a live
    /// name, plus a full "Custom" colour wheel.
    /// </summary>
    public sealed partial class ColourSwatchPicker : VBoxContainer
    {
        /// <summary>
        /// side length of a swatch in pixels; it also sets the Custom button's height and the
        /// corner radius.
        /// </summary>
        private const int Swatch = 26;

        private readonly (string Name, Color Colour)[] _presets;
        private readonly string _caption;
        private readonly Button[] _swatches;
        private readonly ColorPickerButton _custom;
        private readonly Label _name;

        /// <summary>What the player has settled on, with the alpha forced opaque.</summary>
        public Color Colour { get; private set; }

        /// <summary>Raised whenever a colour is selected, whether that is a swatch
        /// or a point on the wheel.</summary>
        public event Action<Color> Changed;

        public ColourSwatchPicker((string Name, Color Colour)[] presets, string caption,
            Color initial)
        {
            _presets = presets;
            _caption = caption;

            AddThemeConstantOverride("separation", 6);

            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 6);
            row.AddThemeConstantOverride("v_separation", 6);
            AddChild(row);

            _swatches = new Button[presets.Length];
            for (int i = 0; i < presets.Length; i++)
            {
                var (name, colour) = presets[i];
                var swatch = new Button
                {
                    CustomMinimumSize = new Vector2(Swatch, Swatch),
                    SizeFlagsVertical = SizeFlags.ShrinkCenter,
                    TooltipText = name,
                    FocusMode = FocusModeEnum.Click,
                };
                // each closure keeps its own preset colour, since colour is declared inside the
                // loop.
                swatch.Pressed += () => Select(colour);
                _swatches[i] = swatch;
                row.AddChild(swatch);
            }

            _custom = new ColorPickerButton { Text = "Custom" };
            _custom.CustomMinimumSize = new Vector2(78, Swatch);
            _custom.EditAlpha = false;
            _custom.TooltipText = "Pick any colour";
            _custom.ColorChanged += Select;
            row.AddChild(_custom);

            //name of the matching preset, or a hex code for a custom pick -- it is
            //never the name of the preset that happens to be nearest
            _name = UiKit.Text(string.Empty, UiKit.Dim, 12);
            AddChild(_name);

            // this runs before any handler can subscribe, so Changed fires for nobody here;
            // callers should read Colour after construction.
            Select(initial);
        }

        public void Select(Color colour)
        {
            // alpha is forced to 1 so the wheel, the hex label and the preset comparison all see
            // the same opaque colour; a preset with alpha below 1 never matches and never shows as
            // chosen.
            Colour = new Color(colour.R, colour.G, colour.B, 1f);

            for (int i = 0; i < _swatches.Length; i++)
            {
                //the chosen swatch gets a thick gold outline; the rest lighten
                //when hovered
                bool chosen = _presets[i].Colour.IsEqualApprox(Colour);
                var box = Style(_presets[i].Colour, chosen);
                // one box serves every state except hover, so the chosen outline stays while the
                // swatch is pressed or focused and does not lighten on hover.
                foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
                {
                    _swatches[i].AddThemeStyleboxOverride(state,
                        state == "hover" && !chosen
                            ? Style(_presets[i].Colour.Lightened(0.15f), false)
                            : box);
                }
            }

            _custom.Color = Colour;
            _name.Text = _caption + ": " + NameOf(Colour);

            Changed?.Invoke(Colour);
        }

        private string NameOf(Color colour)
        {
            foreach (var (name, preset) in _presets)
                if (preset.IsEqualApprox(colour))
                    return name;
            // ToHtml(false) leaves out alpha, so pure red reads "#FF0000".
            return "#" + colour.ToHtml(false).ToUpperInvariant();
        }

        private static StyleBoxFlat Style(Color colour, bool chosen) => new StyleBoxFlat
        {
            BgColor = colour,
            CornerRadiusTopLeft = Swatch / 2, CornerRadiusTopRight = Swatch / 2,
            CornerRadiusBottomLeft = Swatch / 2, CornerRadiusBottomRight = Swatch / 2,
            BorderColor = chosen ? UiKit.Gold : new Color(1, 1, 1, 0.25f),
            BorderWidthLeft = chosen ? 3 : 1, BorderWidthTop = chosen ? 3 : 1,
            BorderWidthRight = chosen ? 3 : 1, BorderWidthBottom = chosen ? 3 : 1,
        };
    }
}
