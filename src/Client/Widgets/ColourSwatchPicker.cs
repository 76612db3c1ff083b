/*
 * Builds a vertical picker: a flow row with one round button per preset colour, and a caption
 * label under it naming the current choice. Pressing a swatch or calling Select directly sets
 * Colour with full alpha, restyles every swatch so the matching one gets a gold ring, and raises
 * Changed.
 */
using System;
using Godot;

namespace Zalteno.Core.Client.Widgets;

/// <summary>
/// A row of round colour buttons over a fixed palette. Picking one raises
/// <see cref="Changed"/>; the widget owns the preset list, choosers own what
/// to do with it.
/// </summary>
public sealed partial class ColourSwatchPicker : VBoxContainer
{
    const int Swatch = 26;

    /// <summary>
    /// Index i here matches index i in _swatches, which Select relies on to style each button from
    /// its preset.
    /// </summary>
    readonly (string Name, Color Colour)[] _presets;
    readonly string _caption;
    readonly Button[] _swatches;
    readonly Label _name;

    public event Action<Color>? Changed;
    public Color Colour { get; private set; }

    public ColourSwatchPicker((string Name, Color Colour)[] presets, string caption, Color initial)
    {
        _presets = presets;
        _caption = caption;
        _swatches = new Button[presets.Length];
        AddThemeConstantOverride("separation", 6);

        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 6);
        row.AddThemeConstantOverride("v_separation", 6);
        AddChild(row);
        for (int i = 0; i < _presets.Length; i++)
        {
            var (name, colour) = _presets[i];
            var swatch = new Button
            {
                CustomMinimumSize = new(Swatch, Swatch),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                TooltipText = name,
                FocusMode = FocusModeEnum.All,
            };
            // The lambda captures this iteration's colour, so each button selects its own preset.
            swatch.Pressed += () => Select(colour);
            _swatches[i] = swatch;
            row.AddChild(swatch);
        }
        _name = UiKit.Text("", UiKit.Dim, 12);
        AddChild(_name);
        // Runs inside the constructor, before anything can subscribe, so this first Changed
        // reaches no one.
        Select(initial);
    }

    /// <summary>Take the colour as chosen and highlight the matching preset; the caller decides whether to save it.</summary>
    public void Select(Color colour)
    {
        // Alpha is forced to 1, so a translucent input still matches an opaque preset and is
        // stored as opaque.
        Colour = new(colour.R, colour.G, colour.B, 1f);
        for (int i = 0; i < _swatches.Length; i++)
        {
            bool chosen = _presets[i].Colour.IsEqualApprox(Colour);
            var box = Style(_presets[i].Colour, chosen);
            // Hovering an unchosen swatch shows a fill 15% lighter; the chosen swatch keeps its
            // ringed box in every state.
            foreach (string mode in new[] { "normal", "hover", "pressed", "focus" })
                _swatches[i].AddThemeStyleboxOverride(
                    mode, mode == "hover" && !chosen ? Style(_presets[i].Colour.Lightened(0.15f), false) : box);
        }
        _name.Text = _caption + ": " + NameOf(Colour);
        Changed?.Invoke(Colour);
    }

    string NameOf(Color colour)
    {
        foreach (var (name, preset) in _presets)
            if (preset.IsEqualApprox(colour)) return name;
        // A colour that matches no preset is named by its hex code, with alpha left out.
        return "#" + colour.ToHtml(false).ToUpperInvariant();
    }

    static StyleBoxFlat Style(Color colour, bool chosen) => new()
    {
        BgColor = colour,
        CornerRadiusTopLeft = Swatch / 2, CornerRadiusTopRight = Swatch / 2,
        CornerRadiusBottomLeft = Swatch / 2, CornerRadiusBottomRight = Swatch / 2,
        BorderColor = chosen ? UiKit.Gold : new(1f, 1f, 1f, 0.25f),
        BorderWidthLeft = chosen ? 3 : 1, BorderWidthTop = chosen ? 3 : 1,
        BorderWidthRight = chosen ? 3 : 1, BorderWidthBottom = chosen ? 3 : 1,
    };
}
