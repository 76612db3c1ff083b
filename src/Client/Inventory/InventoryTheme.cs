using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Single source of truth for the inventory widget's art direction: metrics, palette,
/// scaled themes and the styled controls the bag, popups and tooltip are built from.
/// </summary>
public static class InventoryTheme
{
    // ── Metrics ──────────────────────────────────────────────────────────────

    /// <summary>Side length of one grid / trash cell, in px. A single source of truth
    /// so the bag grid and trash grid can't drift apart from each other.</summary>
    public const int SlotSize = 58;
    public const int HotbarSlotSize = 50;

    // ── Palette ──────────────────────────────────────────────────────────────

    public static readonly Color Panel = new(0.09f, 0.10f, 0.12f, 0.94f);
    public static readonly Color PanelEdge = new(0.24f, 0.27f, 0.32f, 1f);
    public static readonly Color Slot = new(0.15f, 0.17f, 0.20f, 0.96f);
    public static readonly Color SlotHover = new(0.23f, 0.26f, 0.31f, 0.98f);
    public static readonly Color SlotEmpty = new(0.12f, 0.13f, 0.16f, 0.90f);
    public static readonly Color SlotEdge = new(0.28f, 0.31f, 0.36f, 1f);
    public static readonly Color Selected = new(0.98f, 0.78f, 0.36f, 1f);
    public static readonly Color Ink = new(0.91f, 0.92f, 0.94f, 1f);
    public static readonly Color Dim = new(0.60f, 0.64f, 0.70f, 1f);
    public static readonly Color Faint = new(0.42f, 0.46f, 0.52f, 1f);
    public static readonly Color Good = new(0.48f, 0.80f, 0.50f, 1f);
    public static readonly Color Warn = new(0.94f, 0.72f, 0.34f, 1f);
    public static readonly Color Bad = new(0.93f, 0.45f, 0.40f, 1f);

    /// <summary>
    /// Each read re-resolves the path from the current UiScale, so a changed scale setting applies
    /// to the next panel built.
    /// </summary>
    public static Theme ThemeInventory => LoadThemeForScale("Theme-inventory");
    public static Theme ThemeTooltip => LoadThemeForScale("Theme-tooltip");
    public static Theme ThemeVitals => LoadThemeForScale("Theme-vitals");

    /// <summary>Resolves a theme matching the current `GameSettings.UiScale` selection,
    /// falling back to the normal-scale `.tres` if no scaled variant exists — so a
    /// broken or absent scaled asset degrades the affected panels to default-res metrics
    /// rather than leaving those panels with no theme at all.</summary>
    public static Theme LoadThemeForScale(string baseName)
    {
        // A null scale counts as "normal" and case is ignored; any value other than small or large
        // uses the unscaled file.
        var suffix = GameSettings.UiScale?.ToLowerInvariant() ?? "normal";
        if (suffix is "small" or "large")
        {
            var scaledPath = $"res://Assets/UI/{baseName}-{suffix}.tres";
            // Checking existence first lets a missing scaled variant fall through to the
            // normal-scale file.
            if (ResourceLoader.Exists(scaledPath))
                if (GD.Load<Theme>(scaledPath) is { } scaled)
                    return scaled;
        }
        return GD.Load<Theme>($"res://Assets/UI/{baseName}.tres")
               // Last resort — never leave a UI surface un-themed even if an exported
               // build somehow lost the generated `.tres` resources.
               ?? Widgets.UiKit.ThemeNormal;
    }

    /// <summary>Padded panel frame for HUD surfaces; <paramref name="glass"/> swaps in
    /// the frosted, translucent treatment.</summary>
    public static PanelContainer Frame(int padding = 12, bool glass = false)
    {
        var panel = new PanelContainer();
        var box = glass ? Widgets.UiKit.FrostedPanel(0.52f, 8) : Box(Panel, PanelEdge, 1, 6);
        // The same padding is applied to both the frosted and the plain box, replacing their
        // content margins.
        box.ContentMarginLeft = box.ContentMarginRight = padding;
        box.ContentMarginTop = box.ContentMarginBottom = padding;
        panel.AddThemeStyleboxOverride("panel", box);
        // In glass mode the control comes from Widgets.UiKit.Glass, so callers must add the
        // returned control rather than keep their own reference.
        return glass ? Widgets.UiKit.Glass(panel) : panel;
    }

    public static Label Text(string text, Color? colour = null, string? variation = null)
    {
        var label = new Label { Text = text };
        if (!string.IsNullOrEmpty(variation))
            label.ThemeTypeVariation = variation;
        if (colour is { } c)
            label.AddThemeColorOverride("font_color", c);
        return label;
    }

    /// <summary>
    /// This overload sets the font size directly instead of taking a theme type variation.
    /// </summary>
    public static Label Text(string text, Color? colour, int size)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", Widgets.UiKit.Px(size));
        if (colour is { } c) label.AddThemeColorOverride("font_color", c);
        return label;
    }

    /// <summary>
    /// A left-aligned labelled action button with slot-coloured fill and an amber
    /// pressed edge. <paramref name="height"/> is the button's minimum height.
    /// </summary>
    public static Button Action(string text, System.Action pressed, int height = 32)
    {
        // Zero width leaves the width to the text, so only the height is enforced.
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(0, height) };
        button.Alignment = HorizontalAlignment.Left;
        button.AddThemeStyleboxOverride("normal", Box(Slot, SlotEdge));
        button.AddThemeStyleboxOverride("hover", Box(SlotHover, PanelEdge));
        button.AddThemeStyleboxOverride("pressed", Box(SlotHover, Selected));
        Widgets.UiKit.FocusEdge(button);
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// Tab-style toggle button — <paramref name="active"/> gives it a brighter border and
    /// text so the open tab reads at a glance.
    /// </summary>
    public static Button TabButton(string text, bool active, System.Action pressed)
    {
        // The 140 px minimum keeps short tab labels the same width, while longer labels still
        // widen the tab.
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(140, 32) };
        button.Alignment = HorizontalAlignment.Center;
        // An inactive tab gets the empty-slot fill and a 1 px edge; hover and pressed always draw
        // a 2 px edge.
        button.AddThemeStyleboxOverride("normal",
            Box(active ? SlotHover : SlotEmpty, active ? Selected : SlotEdge, active ? 2 : 1));
        button.AddThemeStyleboxOverride("hover", Box(SlotHover, PanelEdge, 2));
        button.AddThemeStyleboxOverride("pressed", Box(SlotHover, Selected, 2));
        Widgets.UiKit.FocusEdge(button);
        button.AddThemeColorOverride("font_color", active ? Ink : Dim);
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// Thresholds are exclusive: 0.6 exactly is Warn and 0.3 exactly is Bad; negative or NaN
    /// fractions fall through to Bad.
    /// </summary>
    public static Color Gauge(float fraction) =>
        fraction > 0.6f ? Good : fraction > 0.3f ? Warn : Bad;

    public static StyleBoxFlat Box(Color fill, Color border, int width = 1, int radius = 4)
    {
        var box = new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = border,
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
        };
        // One width is used for every side, so width 0 draws no border at all.
        box.SetBorderWidthAll(width);
        return box;
    }
}
