/*
 * Builds Godot controls in code with one shared dark-and-amber look. Static colour, font, theme
 * and shader fields load once, when the class is first used, and the factory methods below read
 * them. Anchor helpers set a control's four anchors and offsets so it fills its parent or pins to
 * an edge or corner of it. They return the same control so a call can wrap a constructor inline.
 * Each builder makes fresh StyleBoxFlat instances per call, so restyling one control does not
 * change another. Every font size passes through Px, which multiplies by TextScale and rounds.
 */
using Godot;

namespace Zalteno.Core.Client.Widgets;

/// <summary>
/// Small helpers for building the client UI in code — keeps the screens readable.
/// One restrained theme for menu, login, character select and HUD.
/// </summary>
public static class UiKit
{
    /// <summary>
    /// Opaque text colours shared by the builders. Gold itself is read by the Action and Options
    /// hover borders, the Action pressed border and the Field focus border. The title glow, accent
    /// line and amber fill repeat Gold's RGB as literals, so editing Gold alone does not move
    /// those.
    /// </summary>
    public static readonly Color Ink = new(0.90f, 0.91f, 0.93f);
    public static readonly Color Dim = new(0.62f, 0.65f, 0.70f);
    public static readonly Color Bad = new(0.93f, 0.45f, 0.40f);
    public static readonly Color Gold = new(0.98f, 0.78f, 0.36f);
    public static readonly Color GoldHover = new(1.00f, 0.88f, 0.48f);

    // Black-and-gold command-center palette (design/UI_UX.md).
    public static readonly Color DarkSlate = new(0.08f, 0.09f, 0.12f);
    /// <summary>
    /// The only translucent palette entry here; its 0.7 alpha lets whatever is behind show through
    /// a border drawn with it.
    /// </summary>
    public static readonly Color BorderSubtle = new(0.24f, 0.28f, 0.35f, 0.7f);

    /// <summary>
    /// UI font (Rajdhani) at several weights. <see cref="FontUiRegular"/> / <see cref="FontUiMedium"/>
    /// / <see cref="FontUiSemiBold"/> / <see cref="FontUiBold"/> expose each weight explicitly for screens
    /// wiring per-control font overrides; <see cref="FontRegular"/>, <see cref="FontMedium"/>,
    /// <see cref="FontSemiBold"/> and <see cref="FontBold"/> fall back to <see cref="FontHud"/>.
    /// </summary>
    public static readonly Font FontConsole = GD.Load<Font>("res://Assets/Fonts/Inconsolata/Inconsolata-VariableFont_wdth,wght.ttf");
    /// <summary>
    /// These are loaded in the static initializer, the first time any UiKit member is touched. A
    /// font that fails to load leaves its field null, which is why the builders test for null
    /// before adding a font override and otherwise keep the theme's default font.
    /// </summary>
    public static readonly Font FontUiRegular = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Regular.ttf");
    public static readonly Font FontUiMedium = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Medium.ttf");
    public static readonly Font FontUiSemiBold = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-SemiBold.ttf");
    public static readonly Font FontUiBold = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Bold.ttf");

    /// <summary>Display heading font (Oxanium variable wght).</summary>
    public static readonly Font FontOxanium = GD.Load<Font>("res://Assets/Fonts/Oxanium/Oxanium-VariableFont_wght.ttf");

    /// <summary>Tech HUD font — legibility-first UI, not decorative.</summary>
    public static readonly Font FontHud = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-SemiBold.ttf");
    public static readonly Font FontLore = GD.Load<Font>("res://Assets/Fonts/Bitter/Bitter-VariableFont_wght.ttf");
    public static readonly Font FontLoreItalic = GD.Load<Font>("res://Assets/Fonts/Bitter/Bitter-Italic-VariableFont_wght.ttf");

    /// <summary>
    /// Each property is computed on every read and returns FontHud only when its own weight field
    /// is null. FontRegular reads the medium-weight field, not FontUiRegular.
    /// </summary>
    public static Font FontRegular => FontUiMedium ?? FontHud;
    public static Font FontMedium => FontUiMedium ?? FontHud;
    public static Font FontSemiBold => FontUiSemiBold ?? FontHud;
    public static Font FontBold => FontUiBold ?? FontHud;

    /// <summary>Slightly larger UI so menus and HUD remain readable (~+15% versus the prior base).</summary>
    public const float TextScale = 1.15f;

    /// <summary>Baseline pixel size scaled for readability (use with control-specific font size overrides).</summary>
    public static int Px(int size) => Mathf.RoundToInt(size * TextScale);

    /// <summary>Runtime UI text scale themes — Small / Normal / Large (#243, valve.a4i.11.8).</summary>
    public static readonly Theme ThemeSmall = GD.Load<Theme>("res://Assets/UI/Theme-small.tres");
    /// <summary>
    /// The three themes are loaded eagerly alongside the fonts; ForScale only chooses among these
    /// already-loaded instances and never loads a new one.
    /// </summary>
    public static readonly Theme ThemeNormal = GD.Load<Theme>("res://Assets/UI/Theme-normal.tres");
    public static readonly Theme ThemeLarge = GD.Load<Theme>("res://Assets/UI/Theme-large.tres");

    /// <summary>
    /// Matching ignores case, so "Large" and "LARGE" both pick ThemeLarge. A null scale
    /// short-circuits to null and falls to the default arm, as does any unknown string, so the
    /// result is ThemeNormal rather than an error.
    /// </summary>
    public static Theme ForScale(string? scale) => scale?.ToLowerInvariant() switch
    {
        "small" => ThemeSmall,
        "large" => ThemeLarge,
        _ => ThemeNormal,
    };

    /// <summary>Shared UI backdrop blur — sample <c>screen_texture</c> with mipmap LOD (see Assets/Shaders/Ui/UiBackdropBlur.gdshader).</summary>
    public static readonly Shader BackdropShader = GD.Load<Shader>("res://Assets/Shaders/Ui/UiBackdropBlur.gdshader");

    /// <summary>Stretch a control to fill its parent.</summary>
    public static T Fill<T>(T control) where T : Control
    {
        // Anchors 0..1 on both axes with zero offsets make the control's rectangle equal its
        // parent's, and it keeps tracking the parent when the parent resizes.
        control.AnchorLeft = 0; control.AnchorTop = 0; control.AnchorRight = 1; control.AnchorBottom = 1;
        control.OffsetLeft = 0; control.OffsetTop = 0; control.OffsetRight = 0; control.OffsetBottom = 0;
        return control;
    }

    /// <summary>Anchor a control by its bottom-left corner; <paramref name="offset"/> moves it inward.</summary>
    public static T AnchorBottomLeft<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // All four anchors meet at the parent's bottom-left point, so offsets are measured from
        // there and Y grows downward. To sit above the bottom edge, offset.Y must be negative.
        // Example: offset (16, -96) and size (200, 80) give top -96 and bottom -16, a 16-pixel
        // margin.
        control.AnchorLeft = 0; control.AnchorRight = 0; control.AnchorTop = 1; control.AnchorBottom = 1;
        control.OffsetLeft = offset.X; control.OffsetRight = offset.X + size.X;
        control.OffsetTop = offset.Y; control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary>Flush to top-left; <paramref name="offset"/> matches notch safe-area insets.</summary>
    public static T AnchorTopLeft<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // With all anchors at the parent's origin, offsets are plain pixel positions. The right
        // and bottom offsets are the left and top plus the size, so the control keeps exactly that
        // size.
        control.AnchorLeft = 0; control.AnchorRight = 0; control.AnchorTop = 0; control.AnchorBottom = 0;
        control.OffsetLeft = offset.X; control.OffsetRight = offset.X + size.X;
        control.OffsetTop = offset.Y; control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary>Left-edge rail: full height (minus vertical margins), fixed width from <paramref name="left"/>.</summary>
    public static T AnchorLeftRail<T>(T control, float left, float width,
        float topMargin = 0, float bottomMargin = 0) where T : Control
    {
        // Top and bottom anchors span the full height, so only the width is fixed. The bottom
        // offset is negated so a positive bottomMargin pulls the edge up. Example: topMargin 40
        // and bottomMargin 20 give a rail from 40 pixels below the top to 20 pixels above the
        // bottom.
        control.AnchorLeft = 0; control.AnchorRight = 0; control.AnchorTop = 0; control.AnchorBottom = 1;
        control.OffsetLeft = left; control.OffsetRight = left + width;
        control.OffsetTop = topMargin; control.OffsetBottom = -bottomMargin;
        return control;
    }

    /// <summary>Anchor a control by its top-right corner; <paramref name="offset"/> moves it inward.</summary>
    public static T AnchorTopRight<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // Offsets are measured from the parent's top-right corner, so the left edge is size.X to
        // the left of offset.X. A negative offset.X pulls the control inward. Example: offset
        // (-16, 16) and size (240, 60) give left -256, right -16, top 16 and bottom 76.
        control.AnchorLeft = 1; control.AnchorRight = 1; control.AnchorTop = 0; control.AnchorBottom = 0;
        control.OffsetLeft = -size.X + offset.X; control.OffsetRight = offset.X;
        control.OffsetTop = offset.Y; control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary>Anchor a control to the right edge, vertically centred.</summary>
    public static T AnchorCenterRight<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // The vertical anchors sit at mid-height, so the box spans half its height above and below
        // the centre line, shifted by offset.Y. Example: size.Y 300 and offset.Y 0 give top -150
        // and bottom 150.
        control.AnchorLeft = 1; control.AnchorRight = 1; control.AnchorTop = 0.5f; control.AnchorBottom = 0.5f;
        control.OffsetLeft = -size.X + offset.X; control.OffsetRight = offset.X;
        control.OffsetTop = -size.Y / 2f + offset.Y; control.OffsetBottom = size.Y / 2f + offset.Y;
        return control;
    }

    /// <summary>Anchor a control to the left edge, vertically centred.</summary>
    public static T AnchorCenterLeft<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // Mirrors AnchorCenterRight on the left edge. The width grows rightward from offset.X, and
        // the height is centred on the parent's mid-line as in the right-hand version.
        control.AnchorLeft = 0; control.AnchorRight = 0; control.AnchorTop = 0.5f; control.AnchorBottom = 0.5f;
        control.OffsetLeft = offset.X; control.OffsetRight = offset.X + size.X;
        control.OffsetTop = -size.Y / 2f + offset.Y; control.OffsetBottom = size.Y / 2f + offset.Y;
        return control;
    }

    /// <summary>Anchor a control by its bottom-right corner; <paramref name="offset"/> moves it inward.</summary>
    public static T AnchorBottomRight<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // Both anchors are at the bottom-right corner, so both offset components are normally
        // negative to stay inside. Example: offset (-16, -64) and size (180, 48) give left -196,
        // right -16, top -64 and bottom -16.
        control.AnchorLeft = 1; control.AnchorRight = 1; control.AnchorTop = 1; control.AnchorBottom = 1;
        control.OffsetLeft = -size.X + offset.X; control.OffsetRight = offset.X;
        control.OffsetTop = offset.Y; control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary>Anchor a control to the top edge, horizontally centred.</summary>
    public static T AnchorTopCenter<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        // Horizontal anchors at 0.5 centre the box. Example: size.X 400 and offset.X 0 give left
        // -200 and right 200 around the parent's mid-point, while the top follows offset.Y.
        control.AnchorLeft = 0.5f; control.AnchorRight = 0.5f; control.AnchorTop = 0; control.AnchorBottom = 0;
        control.OffsetLeft = -size.X / 2f + offset.X; control.OffsetRight = size.X / 2f + offset.X;
        control.OffsetTop = offset.Y; control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary>
    /// Translucent full-screen blur with dark tint. Uses shared backdrop shader;
    /// <paramref name="blurLod"/> is mip level 0–5 (higher = blur).
    /// </summary>
    public static ColorRect Backdrop(float alpha = 0.82f, float blurLod = 0f)
    {
        // A blurLod of zero or below skips the shader entirely and returns a plain tinted
        // rectangle, which is cheaper and draws the same tint colour at the same alpha.
        if (blurLod <= 0f)
        {
            var dim = Fill(new ColorRect { Color = new Color(0.06f, 0.07f, 0.09f, alpha) });
            // Stop makes the backdrop consume mouse events, so clicks do not reach controls
            // underneath the overlay.
            dim.MouseFilter = Control.MouseFilterEnum.Stop;
            return dim;
        }

        // A new material is created per call, so two backdrops can use different blur levels. The
        // parameter names are matched by string against the shader's uniforms; a mismatch means
        // the value is not applied to that uniform.
        var material = new ShaderMaterial { Shader = BackdropShader };
        material.SetShaderParameter("blur_lod", blurLod);
        material.SetShaderParameter("tint_color", new Color(0.06f, 0.07f, 0.09f, alpha));
        // The rect is white and the darkening is passed in as the tint_color parameter; the
        // blurred variant sets no tint on the ColorRect itself.
        var rect = new ColorRect { Color = Colors.White };
        rect.Material = material;
        var filled = Fill(rect);
        filled.MouseFilter = Control.MouseFilterEnum.Stop;
        return filled;
    }

    /// <summary>
    /// A plain centered panel inside <paramref name="parent"/>; returns the VBoxContainer
    /// the caller adds rows to.
    /// </summary>
    public static VBoxContainer Panel(Control parent, int width = 460)
    {
        // The CenterContainer fills the parent and centres its single child, so the returned box
        // stays centred as the window resizes.
        var center = Fill(new CenterContainer());
        parent.AddChild(center);
        // Only the width has a minimum; a height of 0 lets the box grow with whatever rows the
        // caller adds later.
        var box = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(width, 0),
        };
        // Sets 10 pixels between consecutive rows added to the returned box.
        box.AddThemeConstantOverride("separation", 10);
        center.AddChild(box);
        return box;
    }

    /// <summary>
    /// The title is centred and uses FontBold, which already falls back to FontHud, so the null
    /// check only matters if both fonts failed to load.
    /// </summary>
    public static Label Title(string text)
    {
        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (FontBold is not null)
        {
            label.AddThemeFontOverride("font", FontBold);
        }
        // Px(32) gives 32 × 1.15 = 36.8, which rounds to 37 pixels.
        label.AddThemeFontSizeOverride("font_size", Px(32));
        label.AddThemeColorOverride("font_color", Ink);
        return label;
    }

    /// <summary>
    /// The size is optional: without it no font-size override is added and the label keeps the
    /// theme's size. With it, the value is scaled, so Text(x, null, 14) becomes 16 pixels.
    /// </summary>
    public static Label Text(string text, Color? colour = null, int? size = null)
    {
        // WordSmart wrapping means a label in a narrow container breaks between words instead of
        // widening its parent.
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        if (size.HasValue)
        {
            label.AddThemeFontSizeOverride("font_size", Px(size.Value));
        }
        // A null colour falls back to Dim, so plain body text is dimmer than Ink by default.
        label.AddThemeColorOverride("font_color", colour ?? Dim);
        return label;
    }

    /// <summary>
    /// Builds a bordered dark button with three states: normal uses a muted blue border, hover uses
    /// Gold at 0.65 alpha, and pressed uses full Gold. The label colour moves from Ink to GoldHover
    /// to Gold to match.
    /// </summary>
    public static Button Action(string text, System.Action onPressed)
    {
        var button = new Button { Text = text };
        // The 42-pixel minimum height keeps buttons the same height in a column, whatever their
        // text. A width of 0 lets the container decide the width.
        button.CustomMinimumSize = new Vector2(0, 42);
        button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.55f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.32f, 0.40f, 0.52f, 0.35f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 16f, ContentMarginRight = 16f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        var hover = new StyleBoxFlat
        {
            BgColor = new Color(0.13f, 0.18f, 0.26f, 0.7f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(Gold.R, Gold.G, Gold.B, 0.65f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 16f, ContentMarginRight = 16f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        var pressed = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.12f, 0.8f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = Gold,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 16f, ContentMarginRight = 16f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        // The style and colour overrides are keyed by Godot theme item names; a misspelt name adds
        // an override that the button never reads.
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeColorOverride("font_hover_color", GoldHover);
        button.AddThemeColorOverride("font_pressed_color", Gold);
        if (FontUiBold is not null)
        {
            button.AddThemeFontOverride("font", FontUiBold);
        }
        // Px(16) gives 16 × 1.15 = 18.4, which rounds to 18 pixels.
        button.AddThemeFontSizeOverride("font_size", Px(16));
        // The delegate is subscribed directly; whatever it captures stays reachable for as long as
        // the button exists.
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>Glass-styled text field matching the HUD panel aesthetic.</summary>
    public static LineEdit Field(string placeholder, string value = "", int maxLength = 0)
    {
        // The value is put into Text, so the placeholder only shows when value is empty.
        var edit = new LineEdit
        {
            PlaceholderText = placeholder,
            Text = value,
            CustomMinimumSize = new Vector2(0, 40),
        };
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.12f, 0.55f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.30f, 0.38f, 0.50f, 0.35f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        var focus = new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.12f, 0.18f, 0.70f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = Gold,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        edit.AddThemeStyleboxOverride("normal", normal);
        edit.AddThemeStyleboxOverride("focus", focus);
        edit.AddThemeColorOverride("font_color", Ink);
        // Godot's Color-times-float multiplies all four channels, alpha included. Dim (0.62, 0.65,
        // 0.70, 1) becomes about (0.465, 0.4875, 0.525, 0.75), so the placeholder is both darker
        // and translucent.
        edit.AddThemeColorOverride("font_placeholder_color", Dim * 0.75f);
        if (FontUiSemiBold is not null)
        {
            edit.AddThemeFontOverride("font", FontUiSemiBold);
        }
        edit.AddThemeFontSizeOverride("font_size", Px(17));
        // A maxLength of 0 or below leaves MaxLength untouched, which in Godot means no limit.
        // Example: 16 caps input at 16 characters.
        if (maxLength > 0)
        {
            edit.MaxLength = maxLength;
        }
        return edit;
    }

    /// <summary>A caption + control row for settings-style forms.</summary>
    public static HBoxContainer Row(string caption, Control control, int captionWidth = 170)
    {
        // The caption gets a fixed minimum width, so captions line up in a column when several
        // rows are stacked.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        // Reuses Text for wrapping and colour, then replaces the font and size; the size override
        // here is Px(16), 18 pixels.
        var label = Text(caption, Ink);
        label.CustomMinimumSize = new Vector2(captionWidth, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        if (FontUiSemiBold is not null)
        {
            label.AddThemeFontOverride("font", FontUiSemiBold);
        }
        label.AddThemeFontSizeOverride("font_size", Px(16));
        // This mutates the caller's control so it takes all remaining row width after the caption.
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        row.AddChild(control);
        return row;
    }

    /// <summary>
    /// Glass-surface variant of <see cref="Row"/>: the caption + control row sits on
    /// a translucent <see cref="StyleBoxFlat"/> background with a thin corner radius,
    /// matching the HUD aesthetic. Returns a <see cref="PanelContainer"/>.
    /// </summary>
    public static PanelContainer GlassRow(string caption, Control control, int captionWidth = 180)
    {
        // GlassPill supplies the translucent rounded background; alpha 0.35 here is slightly
        // stronger than the pill's default of 0.32.
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", GlassPill(alpha: 0.35f));
        // Pass on both the panel and the row means they receive mouse events but let them
        // propagate onward instead of stopping them, unlike the Stop used by Backdrop.
        panel.MouseFilter = Control.MouseFilterEnum.Pass;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        row.MouseFilter = Control.MouseFilterEnum.Pass;
        var label = Text(caption, Ink);
        label.CustomMinimumSize = new Vector2(captionWidth, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        if (FontUiSemiBold is not null)
        {
            label.AddThemeFontOverride("font", FontUiSemiBold);
        }
        label.AddThemeFontSizeOverride("font_size", Px(16));
        // As in Row, the passed control's horizontal flags are overwritten so it fills the row
        // beside the caption.
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        row.AddChild(control);
        panel.AddChild(row);
        return panel;
    }

    /// <summary>Adds vertical breathing room inside a form.</summary>
    public static Control Gap(int height = 12) => new() { CustomMinimumSize = new Vector2(0, height) };

    /// <summary>
    /// Min, max, step and value are passed straight through with no clamping here; Godot's Range
    /// applies its own limits when Value is set.
    /// </summary>
    public static HSlider Slider(float min, float max, float step, float value)
        => new() { MinValue = min, MaxValue = max, Step = step, Value = value, CustomMinimumSize = new Vector2(0, 24) };

    /// <summary>
    /// Only the font and label colours are themed; the box glyph keeps the theme's default icons.
    /// </summary>
    public static CheckBox Check(string text, bool pressed)
    {
        var box = new CheckBox { Text = text, ButtonPressed = pressed };
        box.AddThemeColorOverride("font_color", Ink);
        box.AddThemeColorOverride("font_hover_color", GoldHover);
        box.AddThemeColorOverride("font_pressed_color", Gold);
        if (FontUiSemiBold is not null)
        {
            box.AddThemeFontOverride("font", FontUiSemiBold);
        }
        box.AddThemeFontSizeOverride("font_size", Px(16));
        return box;
    }

    /// <summary>
    /// The pressed state reuses the normal style box, so the button does not change look while its
    /// popup is open.
    /// </summary>
    public static OptionButton Options(string[] items, int selected)
    {
        var option = new OptionButton();
        option.CustomMinimumSize = new Vector2(0, 38);
        option.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.10f, 0.15f, 0.55f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.30f, 0.38f, 0.50f, 0.35f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 6f, ContentMarginBottom = 6f,
        };
        var hover = new StyleBoxFlat
        {
            BgColor = new Color(0.11f, 0.15f, 0.22f, 0.7f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(Gold.R, Gold.G, Gold.B, 0.5f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 6f, ContentMarginBottom = 6f,
        };
        option.AddThemeStyleboxOverride("normal", normal);
        option.AddThemeStyleboxOverride("hover", hover);
        option.AddThemeStyleboxOverride("pressed", normal);
        option.AddThemeColorOverride("font_color", Ink);
        option.AddThemeColorOverride("font_hover_color", GoldHover);
        if (FontUiSemiBold is not null)
        {
            option.AddThemeFontOverride("font", FontUiSemiBold);
        }
        option.AddThemeFontSizeOverride("font_size", Px(16));
        // Items are added in array order, so each item's index in the control equals its index in
        // the array.
        foreach (var item in items)
        {
            option.AddItem(item);
        }

        // The selection is only set when there are items. Clamp keeps it in range: with 3 items,
        // selected 5 becomes 2 and -1 becomes 0.
        if (items.Length > 0)
        {
            option.Selected = Mathf.Clamp(selected, 0, items.Length - 1);
        }

        return option;
    }

    /// <summary>
    /// Loads a texture allowing runtime PNG from <c>user://</c> overrides (issue #17).
    /// </summary>
    public static Texture2D? LoadTexture(string resPath)
    {
        // The first attempt goes through Godot's resource system, which covers imported project
        // assets. A path that exists but loads as null still falls through to the raw file check.
        if (ResourceLoader.Exists(resPath))
        {
            var resource = GD.Load<Texture2D>(resPath);
            if (resource is not null)
            {
                return resource;
            }
        }

        var abs = ProjectSettings.GlobalizePath(resPath);
        if (System.IO.File.Exists(abs))
        {
            // A file read this way is decoded at runtime and wrapped in a new ImageTexture, so
            // each call returns a separate texture instance.
            var image = Image.LoadFromFile(abs);
            if (image is not null)
            {
                return ImageTexture.CreateFromImage(image);
            }
        }

        // Null means neither the resource loader nor the file system produced a texture; callers
        // must handle the missing image.
        return null;
    }

    // ------------------------------------------------------------------
    // Glass design language — blur, frosted panels, accent typography.
    // Namespace: G-05 (glass blur), G-06 (frosted HUD), G-07 (amber accents),
    // G-08 (accent typography). See design/GLASS_UI_PLAN.md.
    // ------------------------------------------------------------------

    /// <summary>Add a glass blur sampler as the first child so it renders behind other panel content.</summary>
    public static T Glass<T>(T panel, float blurLod = 3.5f) where T : Control
    {
        // AddChild appends to the end and Godot draws later children on top. The blur therefore
        // sits behind the panel's other content only when Glass is called before those children
        // are added.
        panel.AddChild(new GlassBlur { BlurLod = blurLod });
        return panel;
    }

    /// <summary>Screen heading in Oxanium with optional amber glow. Falls back to UI bold.</summary>
    public static Label ScreenTitle(string text, int size = 38, Color? colour = null,
        Color? glow = null, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        // The font choice is ordered: the heading font first, then UI bold, and otherwise the
        // theme default. Px(38), the default size, gives 43.7, which rounds to 44 pixels.
        var label = new Label { Text = text, HorizontalAlignment = align };
        if (FontOxanium is not null) label.AddThemeFontOverride("font", FontOxanium);
        else if (FontUiBold is not null) label.AddThemeFontOverride("font", FontUiBold);
        label.AddThemeFontSizeOverride("font_size", Px(size));
        label.AddThemeColorOverride("font_color", colour ?? new Color(0.96f, 0.95f, 0.92f));
        // The font shadow is used as the glow. With a zero X offset and a 2-pixel Y offset it sits
        // just below the glyphs. The default glow is Gold's RGB at 0.35 alpha.
        label.AddThemeColorOverride("font_shadow_color", glow ?? new Color(0.98f, 0.78f, 0.36f, 0.35f));
        label.AddThemeConstantOverride("shadow_offset_x", 0);
        label.AddThemeConstantOverride("shadow_offset_y", 2);
        return label;
    }

    /// <summary>Secondary line under a screen heading — UI medium, dim by default.</summary>
    public static Label Tagline(string text, Color? colour = null, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        // Px(14) gives 16.1, which rounds to 16 pixels. The colour defaults to Dim, so taglines
        // read beneath a ScreenTitle.
        var label = new Label { Text = text, HorizontalAlignment = align };
        if (FontUiMedium is not null) label.AddThemeFontOverride("font", FontUiMedium);
        label.AddThemeFontSizeOverride("font_size", Px(14));
        label.AddThemeColorOverride("font_color", colour ?? Dim);
        return label;
    }

    /// <summary>Thin amber accent line — used under titles and as divider strokes.</summary>
    public static ColorRect AccentLine(float width = 220f, Color? colour = null)
    {
        // The default colour is Gold's RGB at 0.75 alpha. The minimum size fixes the stroke at 2
        // pixels tall and the given width, 220 by default.
        var line = new ColorRect
        {
            Color = (colour ?? new Color(0.98f, 0.78f, 0.36f, 0.75f)),
            CustomMinimumSize = new Vector2(width, 2f),
        };
        // Ignore keeps the thin line from intercepting clicks meant for controls it overlaps.
        line.MouseFilter = Control.MouseFilterEnum.Ignore;
        return line;
    }

    /// <summary>Dark frosted panel style — translucent with soft border, pairs with <see cref="Glass"/>.</summary>
    public static StyleBoxFlat FrostedPanel(float alpha = 0.48f, int cornerRadius = 8) => new()
    {
        BgColor = new Color(0.04f, 0.06f, 0.09f, alpha),
        BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
        BorderColor = new Color(0.38f, 0.46f, 0.58f, 0.35f),
        CornerRadiusTopLeft = cornerRadius, CornerRadiusTopRight = cornerRadius,
        CornerRadiusBottomRight = cornerRadius, CornerRadiusBottomLeft = cornerRadius,
        ContentMarginLeft = 22f, ContentMarginRight = 22f, ContentMarginTop = 18f, ContentMarginBottom = 18f,
        ShadowColor = new Color(0, 0, 0, 0.28f),
        ShadowSize = 16,
        ShadowOffset = new Vector2(0f, 4f),
    };

    /// <summary>Flat-edged side/action rail — sharp except one right edge corner.</summary>
    public static StyleBoxFlat FrostedRail(float alpha = 0.45f, int rightBorderWidth = 1, int cornerRadius = 0) => new()
    {
        BgColor = new Color(0.04f, 0.06f, 0.09f, alpha),
        BorderWidthLeft = 0, BorderWidthTop = 0, BorderWidthRight = rightBorderWidth, BorderWidthBottom = 0,
        BorderColor = new Color(0.38f, 0.46f, 0.58f, 0.35f),
        CornerRadiusTopLeft = 0, CornerRadiusTopRight = cornerRadius,
        CornerRadiusBottomRight = cornerRadius, CornerRadiusBottomLeft = 0,
        ContentMarginLeft = 24f, ContentMarginRight = 24f, ContentMarginTop = 32f, ContentMarginBottom = 28f,
        ShadowColor = new Color(0, 0, 0, 0.35f),
        ShadowSize = 20,
        ShadowOffset = new Vector2(6f, 0f),
    };

    /// <summary>Small rounded translucent pill for stat cards and tags.</summary>
    public static StyleBoxFlat GlassPill(float alpha = 0.32f, int cornerRadius = 4) => new()
    {
        BgColor = new Color(0.06f, 0.08f, 0.13f, alpha),
        BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
        BorderColor = new Color(0.30f, 0.38f, 0.50f, 0.25f),
        CornerRadiusTopLeft = cornerRadius, CornerRadiusTopRight = cornerRadius,
        CornerRadiusBottomRight = cornerRadius, CornerRadiusBottomLeft = cornerRadius,
        ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
    };

    /// <summary>Primary amber action button — dark label on amber fill.</summary>
    public static Button AmberAction(string text, System.Action onPressed)
    {
        // The amber fill is Gold's RGB at 0.90 alpha with no border, and hover brightens it to
        // full opacity. The pressed state reuses the normal box, so pressing shows no separate
        // look.
        var button = new Button { Text = text };
        button.CustomMinimumSize = new Vector2(0, 44);
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.98f, 0.78f, 0.36f, 0.90f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        var hover = new StyleBoxFlat
        {
            BgColor = new Color(1.00f, 0.86f, 0.48f, 1f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", normal);
        // The label colours are near-black so they stay readable on the light amber fill; all
        // three states use dark text.
        button.AddThemeColorOverride("font_color", new Color(0.06f, 0.07f, 0.09f, 1f));
        button.AddThemeColorOverride("font_hover_color", new Color(0.04f, 0.05f, 0.06f, 1f));
        button.AddThemeColorOverride("font_pressed_color", new Color(0.04f, 0.05f, 0.06f, 1f));
        if (FontUiBold is not null) button.AddThemeFontOverride("font", FontUiBold);
        // Px(17) gives 19.55, which rounds to 20 pixels, matching DangerAction and the Field text
        // size.
        button.AddThemeFontSizeOverride("font_size", Px(17));
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>Destructive action button — light label on red fill.</summary>
    public static Button DangerAction(string text, System.Action onPressed)
    {
        // This has the same layout as AmberAction with a red fill. Unlike AmberAction it has its
        // own darker pressed box, and its label turns white on hover and press.
        var button = new Button { Text = text };
        button.CustomMinimumSize = new Vector2(0, 44);
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.82f, 0.22f, 0.20f, 0.90f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        var hover = new StyleBoxFlat
        {
            BgColor = new Color(0.92f, 0.28f, 0.26f, 1f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        // The pressed fill is darker than the normal fill and fully opaque, so a press reads as
        // pushing the button in.
        var pressed = new StyleBoxFlat
        {
            BgColor = new Color(0.68f, 0.16f, 0.14f, 1f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
        };
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_pressed_color", Colors.White);
        if (FontUiBold is not null) button.AddThemeFontOverride("font", FontUiBold);
        button.AddThemeFontSizeOverride("font_size", Px(17));
        button.Pressed += onPressed;
        return button;
    }
}
