/*
 * Holds the HUD's shared colours and builds styled HoloBox panels and Labels from them. HoloBox
 * takes its default fill, accent and outline colour from these fields. FontNumeric is built once
 * when the class initialises, so UiKit.FontOxanium must already be loaded by then, or value labels
 * keep their inherited font.
 */
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The shared visual language of the HUD: palette, panel styles and label factories.
/// </summary>
public static class HoloStyle
{
	public static readonly Color Cyan = new Color(0.42f, 0.86f, 0.92f);
	public static readonly Color Amber = new Color(0.98f, 0.77f, 0.36f);
	public static readonly Color Ink = new Color(0.90f, 0.97f, 0.98f);
	public static readonly Color Caption = new Color(0.50f, 0.90f, 0.95f, 0.78f);
	public static readonly Color Glass = new Color(0.02f, 0.07f, 0.09f, 0.48f);
	public static readonly Color GlassDeep = new Color(0.02f, 0.06f, 0.08f, 0.55f);
	/// <summary>
	/// Cyan at 0.22 alpha; HoloBox draws its thin outlines in it.
	/// </summary>
	public static readonly Color Edge = new Color(0.42f, 0.86f, 0.92f, 0.22f);

	public static readonly Color Cold = new Color(0.50f, 0.78f, 1.00f);
	public static readonly Color Hot = new Color(1.00f, 0.55f, 0.30f);

	/// <summary>Oxanium at weight 600 for HUD numerals. null if the base font is missing (silent fallback).</summary>
	public static readonly Font? FontNumeric = NumericFont();

	/// <summary>
	/// Wraps the base font in a FontVariation whose OpenType weight axis, tagged through the
	/// primary text server, is set to 600.
	/// </summary>
	private static Font? NumericFont()
	{
		if (UiKit.FontOxanium == null) return null;
		var fv = new FontVariation { BaseFont = UiKit.FontOxanium };
		fv.SetVariationOpentype(new Godot.Collections.Dictionary { [TextServerManager.GetPrimaryInterface().NameToTag("wght")] = 600 });
		return fv;
	}

	/// <summary>
	/// Plain unchamfered panel with equal content margins on every side; accent defaults to Cyan.
	/// </summary>
	public static HoloBox Panel(int padding = 8, Color? accent = null) => new()
	{
		Accent = accent ?? Cyan,
		ContentMarginLeft = padding, ContentMarginRight = padding,
		ContentMarginTop = padding, ContentMarginBottom = padding,
	};

	/// <summary>Chamfered panel with optic corner brackets.</summary>
	public static HoloBox OcularPanel(HoloBox.Chamfer corner, int padding = 8, float cutSize = 12f, Color? accent = null) => new()
	{
		Accent = accent ?? Cyan,
		CutCorner = corner,
		CutSize = cutSize,
		OpticBrackets = true,
		ContentMarginLeft = padding, ContentMarginRight = padding,
		ContentMarginTop = padding, ContentMarginBottom = padding,
	};

	/// <summary>Recessed sub-panel: deeper fill, no top glow.</summary>
	public static HoloBox Inset(int padding = 1) => new()
	{
		Fill = GlassDeep,
		TopGlow = 0f,
		ContentMarginLeft = padding, ContentMarginRight = padding,
		ContentMarginTop = padding, ContentMarginBottom = padding,
	};

	public static Label CaptionLabel(string text, int size = 12)
	{
		// Ignoring the mouse lets clicks fall through captions to the controls beneath.
		var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
		if (UiKit.FontUiBold != null) l.AddThemeFontOverride("font", UiKit.FontUiBold);
		l.AddThemeFontSizeOverride("font_size", UiKit.Px(size));
		l.AddThemeColorOverride("font_color", Caption);
		return l;
	}

	public static Label ValueLabel(string text, int size = 15)
	{
		var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
		// Without the numeric font the label keeps its inherited theme font.
		if (FontNumeric != null) l.AddThemeFontOverride("font", FontNumeric);
		l.AddThemeFontSizeOverride("font_size", UiKit.Px(size));
		l.AddThemeColorOverride("font_color", Ink);
		Halo(l);
		return l;
	}

	/// <summary>Dark outline so cyan/amber text stays legible on bright backgrounds.</summary>
	public static void Halo(Label label)
	{
		label.AddThemeConstantOverride("outline_size", 2);
		label.AddThemeColorOverride("font_outline_color", new Color(0, 0.03f, 0.05f, 0.5f));
	}
}
