/*
 * Central palette and factory helpers for the HUD, covering fixed colors, a lazily built numeric
 * font, preset HoloBox styles with uniform content padding, and labels in the caption or value
 * look. ValueLabel depends on FontNumeric, which is built on first use from UiKit's base font and
 * cached until Clear resets it. The labels ignore the mouse, so mouse events go to the controls
 * beneath them.
 */
using Godot;

using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Hud;

/// <summary>
///     Shared palette, theme constructors, and primitive factories for the HUD.
/// </summary>
public static class HoloStyle
{
    public static readonly Color Cyan = new(0.42f, 0.86f, 0.92f);
    public static readonly Color Amber = new(0.98f, 0.77f, 0.36f);
    public static readonly Color Ink = new(0.9f, 0.97f, 0.98f);
    public static readonly Color Caption = new(0.5f, 0.9f, 0.95f, 0.78f);
    /// <summary>
    /// Translucent dark fill that HoloBox uses by default, while GlassDeep is a slightly darker and
    /// more opaque variant.
    /// </summary>
    public static readonly Color Glass = new(0.02f, 0.07f, 0.09f, 0.48f);
    public static readonly Color GlassDeep = new(0.02f, 0.06f, 0.08f, 0.55f);
    /// <summary>
    /// Same RGB as Cyan at 22% alpha, used for the thin panel outlines.
    /// </summary>
    public static readonly Color Edge = new(0.42f, 0.86f, 0.92f, 0.22f);
    public static readonly Color Cold = new(0.5f, 0.78f, 1f);
    public static readonly Color Hot = new(1f, 0.55f, 0.3f);

    static Font? _fontNumeric;

    /// <summary>
    /// Built on first read and cached; while UiKit.FontOxanium is null the result stays null, and
    /// the build is retried on every read.
    /// </summary>
    public static Font? FontNumeric => _fontNumeric ??= NumericFont();

    /// <summary>
    /// Drops the cached font so the next FontNumeric read rebuilds it from whatever
    /// UiKit.FontOxanium holds then.
    /// </summary>
    public static void Clear()
    {
        _fontNumeric = null;
    }

    static Font? NumericFont()
    {
        // Wraps the base font in a variation that sets the OpenType weight axis to 600, without
        // altering the base font itself.
        return UiKit.FontOxanium is null ? null : new FontVariation
        {
            BaseFont = UiKit.FontOxanium,
            VariationOpentype = new Godot.Collections.Dictionary {{TextServerManager.Singleton.GetPrimaryInterface().NameToTag("wght"), 600}}
        };
    }

    /// <summary>
    /// The accent is nullable because a static readonly Color cannot serve as a default parameter
    /// value, and null means Cyan.
    /// </summary>
    public static HoloBox Panel(int padding = 8, Color? accent = null)
    {
        return new HoloBox
        {
            Accent = accent ?? Cyan,
            ContentMarginLeft = padding,
            ContentMarginRight = padding,
            ContentMarginTop = padding,
            ContentMarginBottom = padding
        };
    }

    /// <summary>
    /// Cut-corner panel with brackets on, where glow trimming and bracket placement follow the
    /// chosen corner.
    /// </summary>
    public static HoloBox OcularPanel(HoloBox.Chamfer corner, int padding = 8, float cutSize = 12, Color? accent = null)
    {
        return new HoloBox
        {
            Accent = accent ?? Cyan,
            CutCorner = corner,
            CutSize = cutSize,
            OpticBrackets = true,
            ContentMarginLeft = padding,
            ContentMarginRight = padding,
            ContentMarginTop = padding,
            ContentMarginBottom = padding
        };
    }

    /// <summary>
    /// Keeps the default accent but uses the deeper fill, no glow and 1-px padding.
    /// </summary>
    public static HoloBox Inset(int padding = 1)
    {
        return new HoloBox
        {
            Fill = GlassDeep,
            TopGlow = 0f,
            ContentMarginLeft = padding,
            ContentMarginRight = padding,
            ContentMarginTop = padding,
            ContentMarginBottom = padding
        };
    }

    public static Label CaptionLabel(string text, int size = 12)
    {
        var label = new Label {Text = text, MouseFilter = Control.MouseFilterEnum.Ignore};
        if (UiKit.FontUiBold is not null) label.AddThemeFontOverride("font", UiKit.FontUiBold);
        // The size goes through UiKit.Px rather than being used as raw pixels.
        label.AddThemeFontSizeOverride("font_size", UiKit.Px(size));
        label.AddThemeColorOverride("font_color", Caption);
        return label;
    }

    public static Label ValueLabel(string text, int size = 15)
    {
        var label = new Label {Text = text, MouseFilter = Control.MouseFilterEnum.Ignore};
        // Falls back to the theme font when no numeric font could be built.
        if (FontNumeric is not null) label.AddThemeFontOverride("font", FontNumeric);
        label.AddThemeFontSizeOverride("font_size", UiKit.Px(size));
        label.AddThemeColorOverride("font_color", Ink);
        Halo(label);
        return label;
    }

    public static void Halo(Label label)
    {
        // A dark, half-transparent 2-px outline sets the light text apart from the translucent
        // glass behind it.
        label.AddThemeConstantOverride("outline_size", 2);
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0.03f, 0.05f, 0.5f));
    }
}
