/*
 * Builds the translucent layer of the UI: full-screen backdrops that block input to what lies
 * behind a screen, StyleBoxFlat recipes for panels, rails and form wells, a title and tagline
 * pair, an accent rule, and the amber and red action buttons. Backdrop passes its blur level to a
 * shader material, and Glass passes its level to a GlassBlur child. The StyleBox factories return
 * fresh boxes on every call, so callers may change one without touching other controls. Colours
 * repeat palette values as literals, so editing Gold in the palette leaves the literal amber here
 * unchanged.
 */
using Godot;
using System;

namespace Zalteno.Core.Client
{
    // Frosted-glass composition layer:
    //   - Backdrop       full-screen tint, optionally running the blur shader
    //   - Glass(panel)   attach a GlassBlur under a panel
    //   - FrostedPanel/FrostedRail/GlassPill   tinted glass StyleBoxFlats
    //   - AmberAction/DangerAction      the accent button + the destructive one
    //   - ScreenTitle / Tagline          Oxanium title hierarchy
    //   - AccentLine                     2px amber accent bar
    public static partial class UiKit
    {
        /// <summary>
        /// The full-screen backdrop: a ColorRect that stops mouse input.
        /// With blurLod &lt;= 0 it is a plain translucent tint; otherwise it
        /// runs the shared backdrop blur shader at that sample LOD, tinted
        /// with the same colour at `alpha`.
        /// </summary>
        public static ColorRect Backdrop(float alpha = 0.82f, float blurLod = 0f)
        {
            // Zero or any negative blurLod takes the plain path: a flat tint with no material.
            if (blurLod <= 0f)
            {
                var tint = Fill(new ColorRect {Color = new Color(0.06f, 0.07f, 0.09f, alpha)});
                // Stop makes the backdrop consume mouse events, so the controls beneath it cannot
                // be clicked through it.
                tint.MouseFilter = Control.MouseFilterEnum.Stop;
                return tint;
            }
            // A new ShaderMaterial per call keeps blur_lod and tint_color separate for each
            // backdrop; a single shared material would make every backdrop follow the last values
            // set.
            var material = new ShaderMaterial {Shader = BackdropShader};
            material.SetShaderParameter("blur_lod", blurLod);
            material.SetShaderParameter("tint_color", new Color(0.06f, 0.07f, 0.09f, alpha));
            // The rect colour is white and the tint goes in as a shader parameter, using the same
            // dark colour and alpha as the plain path.
            var blurred = Fill(new ColorRect {Color = Colors.White, Material = material});
            blurred.MouseFilter = Control.MouseFilterEnum.Stop;
            return blurred;
        }

        /// <summary>
        /// Attach a GlassBlur child under `panel` so the backdrop shows
        /// through it blurred; returns the panel.
        /// </summary>
        public static T Glass<T>(T panel, float blurLod = 3.5f) where T : Control
        {
            // Each call adds one more GlassBlur child, so calling Glass twice on a panel stacks
            // two. blurLod defaults to 3.5 here, versus 0 for Backdrop.
            panel.AddChild(new GlassBlur {BlurLod = blurLod});
            return panel;
        }

        /// <summary>
        /// Screen title: Oxanium heading (the caller passes the caps),
        /// with a warm shadow glow below the glyphs.
        /// </summary>
        public static Label ScreenTitle(string text, int size = 38, System.Nullable<Color> colour = null, System.Nullable<Color> glow = null, HorizontalAlignment align = HorizontalAlignment.Left)
        {
            // align defaults to Left, unlike Title, which always centres.
            var label = new Label {Text = text, HorizontalAlignment = align};
            // The font falls back from the display font to the bold UI font, and then to the theme
            // default if both failed to load.
            if (FontOxanium != null)
            {
                label.AddThemeFontOverride("font", FontOxanium);
            }
            else if (FontUiBold != null)
            {
                label.AddThemeFontOverride("font", FontUiBold);
            }
            label.AddThemeFontSizeOverride("font_size", size);
            label.AddThemeColorOverride("font_color", colour ?? new Color(0.96f, 0.95f, 0.92f));
            // The default glow is the Gold palette colour at 0.35 alpha; with a shadow offset of
            // (0, 2) it sits two pixels under the glyphs.
            label.AddThemeColorOverride("font_shadow_color", glow ?? new Color(0.98f, 0.78f, 0.36f, 0.35f));
            label.AddThemeConstantOverride("shadow_offset_x", 0);
            label.AddThemeConstantOverride("shadow_offset_y", 2);
            return label;
        }

        /// <summary>Small tagline under a ScreenTitle.</summary>
        public static Label Tagline(string text, System.Nullable<Color> colour = null, HorizontalAlignment align = HorizontalAlignment.Left)
        {
            var label = new Label {Text = text, HorizontalAlignment = align};
            if (FontUiMedium != null)
            {
                label.AddThemeFontOverride("font", FontUiMedium);
            }
            // A fixed 14px size keeps taglines below the default 38px title size.
            label.AddThemeFontSizeOverride("font_size", 14);
            label.AddThemeColorOverride("font_color", colour ?? Dim);
            return label;
        }

        /// <summary>2px amber rule that ignores the mouse.</summary>
        public static ColorRect AccentLine(float width = 220f, System.Nullable<Color> colour = null) => new ColorRect
        {
            CustomMinimumSize = new Vector2(width, 2f),
            Color = colour ?? new Color(0.98f, 0.78f, 0.36f, 0.75f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

        /// <summary>
        /// Glass card recipe: a dark-tinted translucent panel with a light
        /// rim; the shadow floats the card off the backdrop.
        /// </summary>
        public static StyleBoxFlat FrostedPanel(float alpha = 0.48f, int cornerRadius = 8) => new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.06f, 0.09f, alpha),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = new Color(0.38f, 0.46f, 0.58f, 0.35f),
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            ShadowColor = new Color(0f, 0f, 0f, 0.28f),
            ShadowSize = 16,
            ShadowOffset = new Vector2(0f, 4f),
            ContentMarginLeft = 22f,
            ContentMarginRight = 22f,
            ContentMarginTop = 18f,
            ContentMarginBottom = 18f,
        };

        /// <summary>Floating glass sidebar: right-side corners + one border line.</summary>
        public static StyleBoxFlat FrostedRail(float alpha = 0.45f, int rightBorderWidth = 1, int cornerRadius = 0) => new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.06f, 0.09f, alpha),
            BorderWidthLeft = 0,
            BorderWidthTop = 0,
            BorderWidthRight = rightBorderWidth,
            BorderWidthBottom = 0,
            BorderColor = new Color(0.38f, 0.46f, 0.58f, 0.35f),
            CornerRadiusTopLeft = 0,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = 0,
            ShadowColor = new Color(0f, 0f, 0f, 0.35f),
            ShadowSize = 20,
            ShadowOffset = new Vector2(6f, 0f),
            ContentMarginLeft = 24f,
            ContentMarginRight = 24f,
            ContentMarginTop = 32f,
            ContentMarginBottom = 28f,
        };

        /// <summary>Inner glass well for form rows; the backdrop still shows
        /// through between wells.</summary>
        public static StyleBoxFlat GlassPill(float alpha = 0.32f, int cornerRadius = 4) => new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.13f, alpha),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = new Color(0.3f, 0.38f, 0.5f, 0.25f),
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            ContentMarginLeft = 14f,
            ContentMarginRight = 14f,
            ContentMarginTop = 8f,
            ContentMarginBottom = 8f,
        };

        /// <summary>
        /// Primary amber button (44px tall): one accent per screen. Hover
        /// brightens; pressed reuses the normal style.
        /// </summary>
        public static Button AmberAction(string text, Action onPressed)
        {
            var button = new Button {Text = text, CustomMinimumSize = new Vector2(0f, 44f)};
            // No border widths are set, so the amber buttons are flat fills; the 18/8px margins
            // are wider than Action's 16/8.
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(0.98f, 0.78f, 0.36f, 0.9f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };
            var hover = new StyleBoxFlat
            {
                BgColor = new Color(1f, 0.86f, 0.48f, 1f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };
            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            // Pressed reuses the normal box, so while the button is held it drops back from the
            // bright hover fill to the resting amber.
            button.AddThemeStyleboxOverride("pressed", normal);
            // The text is near-black to read against the amber fill, and goes slightly darker on
            // hover and press.
            button.AddThemeColorOverride("font_color", new Color(0.06f, 0.07f, 0.09f));
            button.AddThemeColorOverride("font_hover_color", new Color(0.04f, 0.05f, 0.06f));
            button.AddThemeColorOverride("font_pressed_color", new Color(0.04f, 0.05f, 0.06f));
            if (FontUiBold != null)
            {
                button.AddThemeFontOverride("font", FontUiBold);
            }
            // 17px is one step above Action's 16px buttons.
            button.AddThemeFontSizeOverride("font_size", 17);
            button.Pressed += onPressed;
            return button;
        }

        /// <summary>Danger variant: brick red for Exit and other destructive
        /// actions.</summary>
        public static Button DangerAction(string text, Action onPressed)
        {
            // Same geometry as AmberAction: 44px tall, 4px corners, 18/8px margins and no border.
            var button = new Button {Text = text, CustomMinimumSize = new Vector2(0f, 44f)};
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(0.82f, 0.22f, 0.2f, 0.9f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };
            var hover = new StyleBoxFlat
            {
                BgColor = new Color(0.92f, 0.28f, 0.26f, 1f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };
            // Unlike AmberAction, the danger button has its own darker pressed fill, so a held
            // press looks deeper than both the resting and hover states.
            var pressed = new StyleBoxFlat
            {
                BgColor = new Color(0.68f, 0.16f, 0.14f, 1f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 18f, ContentMarginRight = 18f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };
            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", pressed);
            // The resting text is Ink and turns pure white on hover and press, for contrast
            // against the brighter and darker reds.
            button.AddThemeColorOverride("font_color", Ink);
            button.AddThemeColorOverride("font_hover_color", Colors.White);
            button.AddThemeColorOverride("font_pressed_color", Colors.White);
            if (FontUiBold != null)
            {
                button.AddThemeFontOverride("font", FontUiBold);
            }
            button.AddThemeFontSizeOverride("font_size", 17);
            button.Pressed += onPressed;
            return button;
        }
    }
}
