using System;
using System.IO;
using Godot;

namespace Zalteno.Core.Client.Widgets;


/// <summary> Shared widget factory + a simple layout vocabulary so every menu composes itself the same way and a theme/scaling change happens in one place. </summary>
public static class UiKit
{
    // Atmosphere that reads against the menu wallpaper: off-white copy with a warm gold accent.
    public static readonly Color Ink = new(0.90f, 0.91f, 0.93f);
    public static readonly Color Dim = new(0.62f, 0.65f, 0.70f);
    public static readonly Color Bad = new(0.93f, 0.45f, 0.40f);
    public static readonly Color Gold = new(0.98f, 0.78f, 0.36f);
    public static readonly Color GoldHover = new(1.00f, 0.88f, 0.48f);
    public static readonly Color DarkSlate = new(0.08f, 0.09f, 0.12f);
    public static readonly Color BorderSubtle = new(0.24f, 0.28f, 0.35f, 0.7f);

    // Type. Flat interface copy uses Rajdhani (geometric, crisp at UI sizes); the console uses Inconsolata
    // so figures stay aligned.
    private static Font _fontConsole, _fontUiRegular, _fontUiMedium, _fontUiSemiBold, _fontUiBold, _fontOxanium, _fontHud, _fontLore, _fontLoreItalic;
    public static Font FontConsole => _fontConsole ??= GD.Load<Font>("res://Assets/Fonts/Inconsolata/Inconsolata-VariableFont_wdth,wght.ttf");
    public static Font FontUiRegular => _fontUiRegular ??= GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Regular.ttf");
    public static Font FontUiMedium => _fontUiMedium ??= GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Medium.ttf");
    public static Font FontUiSemiBold => _fontUiSemiBold ??= GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-SemiBold.ttf");
    public static Font FontUiBold => _fontUiBold ??= GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Bold.ttf");
    // Display face for wordmarks / screen titles; semi-condensed geometric.
    public static Font FontOxanium => _fontOxanium ??= GD.Load<Font>("res://Assets/Fonts/Oxanium/Oxanium-VariableFont_wght.ttf");
    public static Font FontHud => _fontHud ??= GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-SemiBold.ttf");
    // Lore voice: Bitter roman + italic, the variable masters (weight axis → one file each).
    public static Font FontLore => _fontLore ??= GD.Load<Font>("res://Assets/Fonts/Bitter/Bitter-VariableFont_wght.ttf");
    public static Font FontLoreItalic => _fontLoreItalic ??= GD.Load<Font>("res://Assets/Fonts/Bitter/Bitter-Italic-VariableFont_wght.ttf");

    // The whole-UI text scale (themed on the Control root → every child inherits) and the console's wider scale.
    private static Theme _themeSmall, _themeNormal, _themeLarge;
    public static Theme ThemeSmall => _themeSmall ??= GD.Load<Theme>("res://Assets/UI/Theme-small.tres");
    public static Theme ThemeNormal => _themeNormal ??= GD.Load<Theme>("res://Assets/UI/Theme-normal.tres");
    public static Theme ThemeLarge => _themeLarge ??= GD.Load<Theme>("res://Assets/UI/Theme-large.tres");
    private static Shader _backdropShader;
    public static Shader BackdropShader => _backdropShader ??= GD.Load<Shader>("res://Assets/Shaders/Ui/UiBackdropBlur.gdshader");

    /// <summary> The UI reads slightly larger than the other themes — a flat +15% on every themed font size. </summary>
    public const float TextScale = 1.15f;

    /// <summary> Drop the cached fonts / themes / shader so their next access re-runs <c>GD.Load</c>. A font that failed to import resolves to a null <c>Font</c> and is cached for the app lifetime — call this to pick up a fixed asset without restarting the process. </summary>
    public static void Clear()
    {
        // Setting the fields to null makes the next access of each ??= property call GD.Load
        // again.
        _fontConsole = _fontUiRegular = _fontUiMedium = _fontUiSemiBold = _fontUiBold = _fontOxanium = _fontHud = _fontLore = _fontLoreItalic = null;
        _themeSmall = _themeNormal = _themeLarge = null;
        _backdropShader = null;
    }

    /// <summary>
    /// Scales a design pixel size by TextScale and rounds to the nearest whole pixel: Px(16) =
    /// round(18.4) = 18, Px(17) = round(19.55) = 20, Px(32) = round(36.8) = 37.
    /// </summary>
    public static int Px(int size) => Mathf.RoundToInt(size * TextScale);

    /// <summary> The text-scale theme for a size option (anything unrecognised → Normal). </summary>
    public static Theme ForScale(string scale) => scale?.ToLowerInvariant() switch
    {
        "small" => ThemeSmall,
        "large" => ThemeLarge,
        _ => ThemeNormal,
    };

    /// <summary>
    /// Each alias falls back to FontHud when its UI face loaded as null. If both are null the alias
    /// is null, which is why callers check before overriding.
    /// </summary>
    public static Font FontRegular => FontUiMedium ?? FontHud;
    public static Font FontMedium => FontUiMedium ?? FontHud;
    public static Font FontSemiBold => FontUiSemiBold ?? FontHud;
    public static Font FontBold => FontUiBold ?? FontHud;

    /// <summary> Anchor a node to fill its parent's rect. Returns it for chaining. </summary>
    public static T Fill<T>(this T control) where T : Control
    {
        control.AnchorLeft = 0;
        control.AnchorTop = 0;
        control.AnchorRight = 1;
        control.AnchorBottom = 1;
        control.OffsetLeft = 0;
        control.OffsetTop = 0;
        control.OffsetRight = 0;
        control.OffsetBottom = 0;
        return control;
    }

    /// <summary> Anchor a node to the bottom-left of its parent at the given pixel offset/size — the CHARNOK meter block sits here next to the chat panel. </summary>
    public static T AnchorBottomLeft<T>(this T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 0;
        control.AnchorRight = 0;
        control.AnchorTop = 1;
        control.AnchorBottom = 1;
        control.OffsetLeft = offset.X;
        control.OffsetRight = offset.X + size.X;
        control.OffsetTop = offset.Y;
        control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary> Same idea, anchored top-left — the staking panel hangs off this, below the rank plate. </summary>
    public static T AnchorTopLeft<T>(this T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 0;
        control.AnchorRight = 0;
        control.AnchorTop = 0;
        control.AnchorBottom = 0;
        control.OffsetLeft = offset.X;
        control.OffsetRight = offset.X + size.X;
        control.OffsetTop = offset.Y;
        control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary> A vertical rail flush against the left edge, running the full height with a few pixels trimmed off the top and bottom — the CHARNOK meter sits here; the bottom strip it'd otherwise reach into is owned by the chat panel now, which starts at the right of it. </summary>
    public static T AnchorLeftRail<T>(T control, float left, float width, float topMargin = 0, float bottomMargin = 0) where T : Control
    {
        control.AnchorLeft = 0;
        control.AnchorRight = 0;
        control.AnchorTop = 0;
        control.AnchorBottom = 1;
        control.OffsetLeft = left;
        control.OffsetRight = left + width;
        control.OffsetTop = topMargin;
        // The bottom anchor is the parent's bottom edge, so the margin is negated to pull the rail
        // upward. A bottomMargin of 8 ends the rail 8 px above the bottom.
        control.OffsetBottom = -bottomMargin;
        return control;
    }

    /// <summary> Same idea, anchored top-right — the rank plate sits here. </summary>
    public static T AnchorTopRight<T>(this T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 1;
        control.AnchorRight = 1;
        control.AnchorTop = 0;
        control.AnchorBottom = 0;
        // The right edge sits offset.X from the parent's right edge and the left edge is size.X
        // further in. Offset (-20, 20) with size (200, 80) gives left -220, right -20, top 20,
        // bottom 100.
        control.OffsetLeft = -size.X + offset.X;
        control.OffsetRight = offset.X;
        control.OffsetTop = offset.Y;
        control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary> Right edge, vertically centred — the cosmetics filter tabs run as a column down this edge so they never sit on top of the character preview above the item grid. </summary>
    public static T AnchorCenterRight<T>(this T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 1;
        control.AnchorRight = 1;
        control.AnchorTop = 0.5f;
        control.AnchorBottom = 0.5f;
        control.OffsetLeft = -size.X + offset.X;
        control.OffsetRight = offset.X;
        // The control is centred on the parent's vertical midline: size.Y 300 gives top -150 and
        // bottom 150 before offset.Y is added.
        control.OffsetTop = -size.Y / 2 + offset.Y;
        control.OffsetBottom = size.Y / 2 + offset.Y;
        return control;
    }

    /// <summary> Left edge, vertically centred (the mirror of <see cref="AnchorCenterRight{T}"/>) — the session's builder tools (construct/delete) hang off this edge, over the empty dark band flanking the client's left-leaning 3D viewport, clear of every button and the character panel. </summary>
    public static T AnchorCenterLeft<T>(this T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 0;
        control.AnchorRight = 0;
        control.AnchorTop = 0.5f;
        control.AnchorBottom = 0.5f;
        control.OffsetLeft = offset.X;
        control.OffsetRight = offset.X + size.X;
        control.OffsetTop = -size.Y / 2 + offset.Y;
        control.OffsetBottom = size.Y / 2 + offset.Y;
        return control;
    }

    /// <summary> Bottom-right corner — the dawnsmoke charge pips hang off this (the toggle button itself lives in the MMO corner: <see cref="Zalteno.Core.Client.Screens.MmoUiOverlay.ToggleButton"/>). </summary>
    public static T AnchorBottomRight<T>(this T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 1;
        control.AnchorRight = 1;
        control.AnchorTop = 1;
        control.AnchorBottom = 1;
        // Both offsets are measured from the bottom-right corner, so a negative offset.Y is needed
        // to keep the control on screen. Offset (-16, -60) with size (120, 40) spans x -136..-16
        // and y -60..-20.
        control.OffsetLeft = -size.X + offset.X;
        control.OffsetRight = offset.X;
        control.OffsetTop = offset.Y;
        control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary> Anchor a node to the horizontal centre of its parent at the top, with a pixel offset/size (e.g. a status banner). </summary>
    public static T AnchorTopCenter<T>(T control, Vector2 offset, Vector2 size) where T : Control
    {
        control.AnchorLeft = 0.5f;
        control.AnchorRight = 0.5f;
        control.AnchorTop = 0;
        control.AnchorBottom = 0;
        // The control is centred on the parent's horizontal midline: size.X 400 gives left -200
        // and right 200, then shifted by offset.X.
        control.OffsetLeft = -size.X / 2f + offset.X;
        control.OffsetRight = size.X / 2f + offset.X;
        control.OffsetTop = offset.Y;
        control.OffsetBottom = offset.Y + size.Y;
        return control;
    }

    /// <summary> Backdrop dim that swallows mouse input. With a <paramref name="blurLod"/> this is the real gaussian blur over the scenery (see <c>UiBackdropBlur.gdshader</c>) — the parent screen puts it <i>behind</i> its content, so it only washes the world; a frosted widget uses its own <see cref="GlassBlur"/> child instead. 0 = the cheap flat dim. </summary>
    public static ColorRect Backdrop(float alpha = 0.82f, float blurLod = 0f)
    {
        // Zero and negative blur levels both take the flat-dim path, so only a positive blurLod
        // ever loads the shader.
        if (blurLod <= 0f)
        {
            var dim = Fill(new ColorRect { Color = new Color(0.06f, 0.07f, 0.09f, alpha) });
            // Stop keeps clicks and hovers from reaching anything drawn behind the backdrop, in
            // both the flat and the blurred path.
            dim.MouseFilter = Control.MouseFilterEnum.Stop;
            return dim;
        }

        // A fresh material per call means blur_lod and tint_color set here affect only this
        // backdrop, never another one.
        var mat = new ShaderMaterial { Shader = BackdropShader };
        mat.SetShaderParameter("blur_lod", blurLod);
        // In the blur path the dim colour and alpha reach the shader as tint_color, not through
        // the rect's Color.
        mat.SetShaderParameter("tint_color", new Color(0.06f, 0.07f, 0.09f, alpha));
        var rect = Fill(new ColorRect { Color = Colors.White });
        rect.Material = mat;
        rect.MouseFilter = Control.MouseFilterEnum.Stop;
        return rect;
    }

    /// <summary> The centred title/field column every screen body is built in. </summary>
    public static VBoxContainer Panel(Control parent, int width = 460)
    {
        var center = Fill(new CenterContainer());
        parent.AddChild(center);
        // The zero height lets the column grow with its content, while the width is a minimum that
        // the CenterContainer centres.
        var panel = new VBoxContainer { CustomMinimumSize = new Vector2(width, 0) };
        panel.AddThemeConstantOverride("separation", 10);
        center.AddChild(panel);
        // The returned column, not the centring container, is what callers add their widgets to.
        return panel;
    }

    public static Label Title(string text)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        // Without the override the label keeps the inherited theme font. The size and colour
        // overrides still apply.
        if (FontBold != null) l.AddThemeFontOverride("font", FontBold);
        l.AddThemeFontSizeOverride("font_size", Px(32));
        l.AddThemeColorOverride("font_color", Ink);
        return l;
    }

    public static Label Text(string text, Color? colour = null, int? size = null)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        // Without a size the label keeps the theme's font size, so it follows the active
        // text-scale theme. Only an explicit size is run through Px.
        if (size.HasValue) l.AddThemeFontSizeOverride("font_size", Px(size.Value));
        l.AddThemeColorOverride("font_color", colour ?? Dim);
        return l;
    }

    /// <summary> A gold keyboard-focus ring for a flat-styled control, set as its <c>focus</c> style; buttons also get a gold font tint while focused. </summary>
    public static void FocusEdge(this Control control, int radius = 4)
    {
        // DrawCenter false draws only the outline, so the control's own normal or hover box shows
        // through. The expand margins push the ring 1 px outside the control's rect.
        control.AddThemeStyleboxOverride("focus", new StyleBoxFlat
        {
            DrawCenter = false,
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            BorderColor = Gold,
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomRight = radius, CornerRadiusBottomLeft = radius,
            ExpandMarginLeft = 1f, ExpandMarginTop = 1f, ExpandMarginRight = 1f, ExpandMarginBottom = 1f,
        });
        if (control is Button btn)
            // A focused button also shows the gold tint on its text, so focus reads even where the ring is hard to see.
            btn.AddThemeColorOverride("font_focus_color", GoldHover);
    }

    /// <summary> Glass pill button: slate bg, gold on hover, ink text. Keeps the default highlight/mouse behaviour. </summary>
    public static Button Action(string text, Action onPressed)
    {
        var button = new Button { Text = text };
        button.CustomMinimumSize = new Vector2(0, 42);
        button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;

        // Each call builds its own style boxes, so tweaking one button's style later leaves every
        // other button unchanged.
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.55f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.32f, 0.40f, 0.52f, 0.35f),
        };
        normal.ContentMarginLeft = 16; normal.ContentMarginRight = 16; normal.ContentMarginTop = 8; normal.ContentMarginBottom = 8;

        // Duplicate runs after the content margins are set so that hover and pressed inherit the
        // same padding, corners and border widths. Moving the margin line below this would leave
        // those states unpadded and make the label jump on hover.
        var hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(0.13f, 0.18f, 0.26f, 0.7f);
        hover.BorderColor = new Color(0.98f, 0.78f, 0.36f, 0.65f);

        var pressed = (StyleBoxFlat)normal.Duplicate();
        pressed.BgColor = new Color(0.06f, 0.08f, 0.12f, 0.8f);
        pressed.BorderColor = Gold;

        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        FocusEdge(button);
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeColorOverride("font_hover_color", GoldHover);
        button.AddThemeColorOverride("font_pressed_color", Gold);
        if (FontUiBold != null) button.AddThemeFontOverride("font", FontUiBold);
        button.AddThemeFontSizeOverride("font_size", Px(16));
        // The handler is attached last, after all styling. Each call subscribes exactly once.
        button.Pressed += onPressed;
        return button;
    }

    /// <summary> Flat line-edit: a slate well with a gold ring on focus, ink text, dim placeholder. </summary>
    public static LineEdit Field(string placeholder, string value = "", int maxLength = 0)
    {
        var field = new LineEdit
        {
            PlaceholderText = placeholder,
            Text = value,
            CustomMinimumSize = new Vector2(0, 40),
        };

        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.12f, 0.55f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.30f, 0.38f, 0.50f, 0.35f),
        };
        normal.ContentMarginLeft = 14; normal.ContentMarginRight = 14; normal.ContentMarginTop = 8; normal.ContentMarginBottom = 8;
        var focus = (StyleBoxFlat)normal.Duplicate();
        focus.BgColor = new Color(0.09f, 0.12f, 0.18f, 0.7f);
        focus.BorderColor = Gold;

        field.AddThemeStyleboxOverride("normal", normal);
        field.AddThemeStyleboxOverride("focus", focus);
        field.AddThemeColorOverride("font_color", Ink);
        // Multiplying a Color scales all four channels, alpha included, so the placeholder is both
        // darker and 75% opaque: (0.465, 0.4875, 0.525, 0.75).
        field.AddThemeColorOverride("font_placeholder_color", Dim * 0.75f);
        if (FontUiSemiBold != null) field.AddThemeFontOverride("font", FontUiSemiBold);
        field.AddThemeFontSizeOverride("font_size", Px(17));
        // A maxLength of 0 or less leaves MaxLength untouched, which keeps the LineEdit's default
        // limit.
        if (maxLength > 0) field.MaxLength = maxLength;
        return field;
    }

    /// <summary> A labelled field row — caption tucked to the left. </summary>
    public static HBoxContainer Row(string caption, Control control, int captionWidth = 170)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        var cap = Text(caption, Ink);
        cap.CustomMinimumSize = new Vector2(captionWidth, 0);
        cap.VerticalAlignment = VerticalAlignment.Center;
        if (FontUiSemiBold != null) cap.AddThemeFontOverride("font", FontUiSemiBold);
        cap.AddThemeFontSizeOverride("font_size", Px(16));
        // The passed control is changed in place so that it takes the row width left over after
        // the caption.
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(cap);
        row.AddChild(control);
        return row;
    }

    /// <summary> A row of a full settings panel: caption on the left, control on the right, over a faint frosted pill (<see cref="GlassPill"/>) so the group reads as one slab of the glass instead of floating text. </summary>
    public static PanelContainer GlassRow(string caption, Control control, int captionWidth = 180)
    {
        var wrapper = new PanelContainer();
        wrapper.AddThemeStyleboxOverride("panel", GlassPill(0.35f));
        // Pass rather than Ignore, so the pill itself still receives hover events.
        wrapper.MouseFilter = Control.MouseFilterEnum.Pass;

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        // Pass on the inner row as well, so hover over the row's gaps is not swallowed before the
        // pill sees it.
        row.MouseFilter = Control.MouseFilterEnum.Pass;
        var cap = Text(caption, Ink);
        cap.CustomMinimumSize = new Vector2(captionWidth, 0);
        cap.VerticalAlignment = VerticalAlignment.Center;
        if (FontUiSemiBold != null) cap.AddThemeFontOverride("font", FontUiSemiBold);
        cap.AddThemeFontSizeOverride("font_size", Px(16));
        // The passed control is changed in place so that it takes the width left after the caption
        // and the 14 px separation.
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(cap);
        row.AddChild(control);
        wrapper.AddChild(row);
        return wrapper;
    }

    /// <summary> Vertical spacer with a fixed height. </summary>
    public static Control Gap(int height = 12) => new() { CustomMinimumSize = new Vector2(0, height) };

    /// <summary> A slider with the gold focus ring. </summary>
    public static HSlider Slider(float min, float max, float step, float value)
    {
        // Min, max and step are set in the same initializer as Value. A value outside min..max is
        // constrained by the slider's range.
        var slider = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = value };
        slider.CustomMinimumSize = new Vector2(0, 24);
        FocusEdge(slider);
        return slider;
    }

    /// <summary> A check-box styled to match (gold tint). </summary>
    public static CheckBox Check(string text, bool pressed)
    {
        // ButtonPressed only sets the starting state here and attaches no handler. Callers
        // subscribe to toggles themselves.
        var box = new CheckBox { Text = text, ButtonPressed = pressed };
        box.AddThemeColorOverride("font_color", Ink);
        box.AddThemeColorOverride("font_hover_color", GoldHover);
        box.AddThemeColorOverride("font_pressed_color", Gold);
        if (FontUiSemiBold != null) box.AddThemeFontOverride("font", FontUiSemiBold);
        box.AddThemeFontSizeOverride("font_size", Px(16));
        FocusEdge(box);
        return box;
    }

    /// <summary> A dropdown styled like Field(). </summary>
    public static OptionButton Options(string[] items, int selected = 0)
    {
        var options = new OptionButton();
        options.CustomMinimumSize = new Vector2(0, 38);
        options.MouseDefaultCursorShape = Control.CursorShape.PointingHand;

        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.10f, 0.15f, 0.55f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.30f, 0.38f, 0.50f, 0.35f),
        };
        normal.ContentMarginLeft = 14; normal.ContentMarginRight = 14; normal.ContentMarginTop = 6; normal.ContentMarginBottom = 6;
        var hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(0.11f, 0.15f, 0.22f, 0.7f);
        hover.BorderColor = new Color(0.98f, 0.78f, 0.36f, 0.5f);

        options.AddThemeStyleboxOverride("normal", normal);
        options.AddThemeStyleboxOverride("hover", hover);
        // Pressed reuses the normal box, so opening the popup does not change the dropdown's look.
        options.AddThemeStyleboxOverride("pressed", normal);
        FocusEdge(options);
        options.AddThemeColorOverride("font_color", Ink);
        options.AddThemeColorOverride("font_hover_color", GoldHover);
        if (FontUiSemiBold != null) options.AddThemeFontOverride("font", FontUiSemiBold);
        options.AddThemeFontSizeOverride("font_size", Px(16));
        // Items are added in array order, so their indices match the array and the selected
        // argument.
        foreach (var item in items) options.AddItem(item);
        // The selection is clamped into range, so with 5 items a request of 9 selects index 4 and
        // -1 selects index 0. With no items nothing is selected and the dropdown keeps its
        // default.
        if (items.Length > 0) options.Selected = Mathf.Clamp(selected, 0, items.Length - 1);
        return options;
    }

    /// <summary>
    /// Load a texture by its editor path (<c>res://…</c>) OR its on-disk <c>Assets/…</c> path.
    /// Source art dropped into the project's <c>Assets/</c> directory isn't always covered by the
    /// committed Godot import list, so a bare <c>ResourceLoader.Load</c> of it can return null even
    /// when the file exists. This tries the standard import path first, then a raw file read of
    /// <c>ProjectSettings.GlobalizePath(resPath)</c> with <c>Image.LoadFromFile</c>.
    /// </summary>
    public static Texture2D LoadTexture(string resPath)
    {
        // The Exists check ensures GD.Load is called only for paths the resource system knows
        // about. Otherwise the raw-file fallback below is tried.
        if (ResourceLoader.Exists(resPath) && GD.Load<Texture2D>(resPath) is { } imported)
            return imported;

        var diskPath = ProjectSettings.GlobalizePath(resPath);
        if (File.Exists(diskPath) && Image.LoadFromFile(diskPath) is { } image)
            return ImageTexture.CreateFromImage(image);

        // Null is returned when neither the imported resource nor the raw file loads, so callers
        // must handle a missing texture.
        return null;
    }

    /// <summary>
    /// Frosted glass: a real gaussian blur of whatever is drawn <i>behind</i> the panel — the
    /// scenery around a menu — something a flat translucent rect can't do. A child <see cref="GlassBlur"/>
    /// (a screen-texture <c>ColorRect</c> running <c>UiBackdropBlur.gdshader</c>) is added to the panel and
    /// paints into it; the panel's own <c>panel</c> stylebox (e.g. <see cref="FrostedPanel"/>) tints over the
    /// blur. Child order matters under a container: the glass goes in first, then the designed content.
    /// </summary>
    /// <param name="blurLod">Mip level the screen copy is sampled at — higher = more blur.</param>
    public static T Glass<T>(this T panel, float blurLod = 3.5f) where T : Control
    {
        // The blur child is added right away, so content added to the panel afterwards is drawn
        // over it. Content added before this call would sit underneath the blur.
        panel.AddChild(new GlassBlur { BlurLod = blurLod });
        return panel;
    }

    /// <summary> Big display wordmark — Oxanium, gold-tinged glow by default. </summary>
    public static Label ScreenTitle(string text, int size = 38, Color? colour = null, Color? glow = null, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, HorizontalAlignment = align };
        // Oxanium for the display wordmark, falling back to the bold UI face.
        if (FontOxanium != null) l.AddThemeFontOverride("font", FontOxanium);
        else if (FontUiBold != null) l.AddThemeFontOverride("font", FontUiBold);
        l.AddThemeFontSizeOverride("font_size", Px(size));
        l.AddThemeColorOverride("font_color", colour ?? new Color(0.96f, 0.95f, 0.92f));
        // Because the shadow is offset straight down by 2 px with no horizontal shift, it reads as
        // a soft gold under-glow rather than a drop shadow.
        l.AddThemeColorOverride("font_shadow_color", glow ?? new Color(0.98f, 0.78f, 0.36f, 0.35f));
        l.AddThemeConstantOverride("shadow_offset_x", 0);
        l.AddThemeConstantOverride("shadow_offset_y", 2);
        return l;
    }

    /// <summary> Small tagline label in the medium UI face. </summary>
    public static Label Tagline(string text, Color? colour = null, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, HorizontalAlignment = align };
        if (FontUiMedium != null) l.AddThemeFontOverride("font", FontUiMedium);
        l.AddThemeFontSizeOverride("font_size", Px(14));
        l.AddThemeColorOverride("font_color", colour ?? Dim);
        return l;
    }

    /// <summary> Thin accent line (gold by default) used as a divider / underline. </summary>
    public static ColorRect AccentLine(float width = 220f, Color? colour = null)
    {
        var line = new ColorRect { CustomMinimumSize = new Vector2(width, 2) };
        line.Color = colour ?? new Color(0.98f, 0.78f, 0.36f, 0.75f);
        // Ignore lets clicks fall through the line to whatever sits under it.
        line.MouseFilter = Control.MouseFilterEnum.Ignore;
        return line;
    }

    /// <summary>Dark translucent frosted panel: slate bg, subtle border, soft shadow, padded.</summary>
    public static StyleBoxFlat FrostedPanel(float alpha = 0.48f, int cornerRadius = 8)
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.06f, 0.09f, alpha),
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.38f, 0.46f, 0.58f, 0.35f),
            ShadowColor = new Color(0f, 0f, 0f, 0.28f),
            ShadowSize = 16,
            ShadowOffset = new Vector2(0, 4),
        };
        // The padding is larger than the pill's 14/8 so panel content sits clear of the 8 px
        // corners and border.
        box.ContentMarginLeft = 22; box.ContentMarginRight = 22; box.ContentMarginTop = 18; box.ContentMarginBottom = 18;
        return box;
    }

    /// <summary>Translucent side rail with a right border and soft shadow — for side menus.</summary>
    public static StyleBoxFlat FrostedRail(float alpha = 0.45f, int rightBorderWidth = 1, int cornerRadius = 0)
    {
        // The left corners are always square because the rail sits flush against the left edge.
        // Only the right corners take cornerRadius.
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.06f, 0.09f, alpha),
            CornerRadiusTopLeft = 0,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = 0,
            BorderWidthLeft = 0, BorderWidthTop = 0, BorderWidthRight = rightBorderWidth, BorderWidthBottom = 0,
            BorderColor = new Color(0.38f, 0.46f, 0.58f, 0.35f),
            ShadowColor = new Color(0f, 0f, 0f, 0.35f),
            ShadowSize = 20,
            ShadowOffset = new Vector2(6, 0),
        };
        box.ContentMarginLeft = 24; box.ContentMarginRight = 24; box.ContentMarginTop = 32; box.ContentMarginBottom = 28;
        return box;
    }

    /// <summary>Frosted glass pill for text-inputs, selects, and rows.</summary>
    public static StyleBoxFlat GlassPill(float alpha = 0.32f, int cornerRadius = 4)
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.13f, alpha),
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            BorderColor = new Color(0.30f, 0.38f, 0.50f, 0.25f),
        };
        // These content margins match the ones in Field, so a pill-wrapped row lines up with a
        // plain field.
        box.ContentMarginLeft = 14; box.ContentMarginRight = 14; box.ContentMarginTop = 8; box.ContentMarginBottom = 8;
        return box;
    }

    /// <summary>Solid amber/gold action button (primary CTA).</summary>
    public static Button AmberAction(string text, Action onPressed)
    {
        var button = new Button { Text = text };
        button.CustomMinimumSize = new Vector2(0, 44);

        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.98f, 0.78f, 0.36f, 0.9f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
        };
        normal.ContentMarginLeft = 18; normal.ContentMarginRight = 18; normal.ContentMarginTop = 8; normal.ContentMarginBottom = 8;

        // The hover copy is taken after the margins are set, so the padding stays the same between
        // states.
        var hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(1.00f, 0.86f, 0.48f, 1f);

        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        // Pressed reuses the normal fill, so only hover lightens this button.
        button.AddThemeStyleboxOverride("pressed", normal);
        FocusEdge(button);
        // Dark text is used because the fill is light gold, where the Ink colour would not read.
        button.AddThemeColorOverride("font_color", new Color(0.06f, 0.07f, 0.09f, 1f));
        button.AddThemeColorOverride("font_hover_color", new Color(0.04f, 0.05f, 0.06f, 1f));
        button.AddThemeColorOverride("font_pressed_color", new Color(0.04f, 0.05f, 0.06f, 1f));
        if (FontUiBold != null) button.AddThemeFontOverride("font", FontUiBold);
        button.AddThemeFontSizeOverride("font_size", Px(17));
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>Solid red action button for irreversible exits. Same shape/padding as AmberAction, just a different fill.</summary>
    public static Button DangerAction(string text, Action onPressed)
    {
        var button = new Button { Text = text };
        button.CustomMinimumSize = new Vector2(0, 44);

        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.82f, 0.22f, 0.20f, 0.9f),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
        };
        normal.ContentMarginLeft = 18; normal.ContentMarginRight = 18; normal.ContentMarginTop = 8; normal.ContentMarginBottom = 8;

        var hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(0.92f, 0.28f, 0.26f, 1f);

        // The pressed copy darkens the fill so a click on the irreversible action shows visible
        // feedback.
        var pressed = (StyleBoxFlat)normal.Duplicate();
        pressed.BgColor = new Color(0.68f, 0.16f, 0.14f, 1f);

        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        FocusEdge(button);
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_pressed_color", Colors.White);
        if (FontUiBold != null) button.AddThemeFontOverride("font", FontUiBold);
        button.AddThemeFontSizeOverride("font_size", Px(17));
        button.Pressed += onPressed;
        return button;
    }
}
