using Godot;
using System;

namespace Zalteno.Core.Client
{
    /// <summary>
    /// Shared UI vocabulary for the client's canvas-layer screens: palette,
    /// fonts, theme loading and the common control recipes. Pure code, no
    /// scene-instancing.
    ///
    /// Screen recipe: `UiKit.Backdrop()` as the screen root, then `Panel()`
    /// to get a centred `VBoxContainer` in a 460-wide frame; fill it with
    /// `Title()`, `Text()`, `Field()`, `Row()`, `Action()` pieces.
    /// </summary>
    public static partial class UiKit
    {
        // Palette.
        public static readonly Color Ink = new Color(0.9f, 0.91f, 0.93f);
        /// <summary>
        /// Muted secondary text; also the default colour for Text() and Tagline(), and scaled to
        /// 0.75 for field placeholders.
        /// </summary>
        public static readonly Color Dim = new Color(0.62f, 0.65f, 0.7f);
        public static readonly Color Bad = new Color(0.93f, 0.45f, 0.4f);
        public static readonly Color Gold = new Color(0.98f, 0.78f, 0.36f);
        /// <summary>
        /// Brighter amber used for hover text on Action, Check and Options, so hover reads as a
        /// step up from Gold.
        /// </summary>
        public static readonly Color GoldHover = new Color(1.0f, 0.88f, 0.48f);
        public static readonly Color DarkSlate = new Color(0.08f, 0.09f, 0.12f);
        public static readonly Color BorderSubtle = new Color(0.24f, 0.28f, 0.35f, 0.7f);

        // --- Custom fonts ---

        public static readonly Font FontConsole = GD.Load<Font>("res://Assets/Fonts/Inconsolata/Inconsolata-VariableFont_wdth,wght.ttf");
        /// <summary>
        /// GD.Load returns null when a font file is missing, so every factory checks these before
        /// overriding and keeps the theme font otherwise.
        /// </summary>
        public static readonly Font FontUiRegular = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Regular.ttf");
        public static readonly Font FontUiMedium = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Medium.ttf");
        public static readonly Font FontUiSemiBold = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-SemiBold.ttf");
        public static readonly Font FontUiBold = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-Bold.ttf");
        public static readonly Font FontOxanium = GD.Load<Font>("res://Assets/Fonts/Oxanium/Oxanium-VariableFont_wght.ttf");
        /// <summary>
        /// Same file as FontUiSemiBold; it is the last fallback in the FontRegular..FontBold
        /// properties below.
        /// </summary>
        public static readonly Font FontHud = GD.Load<Font>("res://Assets/Fonts/Rajdhani/Rajdhani-SemiBold.ttf");
        public static readonly Font FontLore = GD.Load<Font>("res://Assets/Fonts/Bitter/Bitter-VariableFont_wght.ttf");
        public static readonly Font FontLoreItalic = GD.Load<Font>("res://Assets/Fonts/Bitter/Bitter-Italic-VariableFont_wght.ttf");

        // --- UI Theme resources ---

        public static readonly Theme ThemeSmall = GD.Load<Theme>("res://Assets/UI/Theme-small.tres");
        /// <summary>
        /// Loaded once at type initialisation; ForScale hands out these shared instances rather
        /// than copies.
        /// </summary>
        public static readonly Theme ThemeNormal = GD.Load<Theme>("res://Assets/UI/Theme-normal.tres");
        public static readonly Theme ThemeLarge = GD.Load<Theme>("res://Assets/UI/Theme-large.tres");

        // --- Shaders ---

        public static readonly Shader BackdropShader = GD.Load<Shader>("res://Assets/Shaders/UiBackdropBlur.gdshader");

        /// <summary>
        /// Return the matching UI theme for a user-facing scale.
        /// </summary>
        public static Theme ForScale(string scale) => scale?.ToLowerInvariant() switch
        {
            "small" => ThemeSmall,
            "large" => ThemeLarge,
            _ => ThemeNormal,
        };

        // --- Font family convenience properties ---

        public static Font FontRegular => FontUiMedium ?? FontHud;
        /// <summary>
        /// FontRegular and FontMedium both resolve to the Medium weight; FontHud is only used when
        /// the Rajdhani file failed to load.
        /// </summary>
        public static Font FontMedium => FontUiMedium ?? FontHud;
        public static Font FontSemiBold => FontUiSemiBold ?? FontHud;
        /// <summary>
        /// If both fonts are null this returns null, which is why callers such as Title() still
        /// null-check.
        /// </summary>
        public static Font FontBold => FontUiBold ?? FontHud;
    }
}
