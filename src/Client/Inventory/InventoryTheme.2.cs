using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The colours and StyleBoxes the inventory screen is drawn with – kept in one place so
/// the chrome is recognisably one dark, panelled UI rather than a set of grey strips.
/// </summary>
public static class InventoryTheme
{
    public static readonly Color Panel = new(0.09f, 0.10f, 0.12f, 0.94f);
    public static readonly Color PanelEdge = new(0.24f, 0.27f, 0.32f, 1.0f);
    public static readonly Color Slot = new(0.15f, 0.17f, 0.20f, 0.96f);
    public static readonly Color SlotHover = new(0.23f, 0.26f, 0.31f, 0.98f);
    public static readonly Color SlotEmpty = new(0.12f, 0.13f, 0.16f, 0.90f);
    public static readonly Color SlotEdge = new(0.28f, 0.31f, 0.36f, 1.0f);
    public static readonly Color Selected = new(0.98f, 0.78f, 0.36f, 1.0f);
    public static readonly Color Ink = new(0.91f, 0.92f, 0.94f, 1.0f);
    public static readonly Color Dim = new(0.60f, 0.64f, 0.70f, 1.0f);
    public static readonly Color Faint = new(0.42f, 0.46f, 0.52f, 1.0f);
    public static readonly Color Good = new(0.48f, 0.80f, 0.50f, 1.0f);
    public static readonly Color Warn = new(0.94f, 0.72f, 0.34f, 1.0f);
    public static readonly Color Bad = new(0.93f, 0.45f, 0.40f, 1.0f);

    /// <summary>
    /// Slot edge length in pixels for inventory grid slots; hotbar slots below are drawn smaller.
    /// </summary>
    public const int SlotSize = 58;
    public const int HotbarSlotSize = 50;

    /// <summary>
    /// Builds a fresh StyleBoxFlat each call, so callers may change its margins without affecting
    /// other controls. The same radius is applied to all four corners.
    /// </summary>
    public static StyleBoxFlat Box(Color fill, Color border, int width = 1, int radius = 4)
    {
        var box = new StyleBoxFlat { BgColor = fill, BorderColor = border,
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius };
        box.SetBorderWidthAll(width);
        return box;
    }

    // --- The shared themes, scaled per the UI scale setting --

    /// <summary>The inventory screen's theme, in the chosen UI scale.</summary>
    public static Theme ThemeInventory => LoadThemeForScale("Theme-inventory");

    /// <summary>The tooltip's theme, in the chosen UI scale.</summary>
    public static Theme ThemeTooltip => LoadThemeForScale("Theme-tooltip");

    /// <summary>The compact vitals strip's theme, in the chosen UI scale.</summary>
    public static Theme ThemeVitals => LoadThemeForScale("Theme-vitals");

    /// <summary>
    /// Load a shared theme for the chosen UI scale – the Small/Large sibling if one was
    /// generated, else the Normal theme that every screen already works at.
    /// </summary>
    public static Theme LoadThemeForScale(string baseName)
    {
        // A missing setting counts as "normal". The comparison ignores case, so "Large" and
        // "large" pick the same sibling.
        string scale = GameSettings.UiScale?.ToLowerInvariant() ?? "normal";
        // Only these two scales have sibling files; any other value, including unknown ones, goes
        // straight to the base theme.
        if (scale is "small" or "large")
        {
            string variant = $"res://Assets/UI/{baseName}-{scale}.tres";
            // Checking Exists first skips loading a sibling that was never generated. A sibling
            // that fails to load also falls through to the base theme.
            if (ResourceLoader.Exists(variant) && GD.Load<Theme>(variant) is { } t) return t;
        }
        // Falls back to UiKit.ThemeNormal when even the base theme fails to load, so callers
        // always get a Theme back.
        return GD.Load<Theme>($"res://Assets/UI/{baseName}.tres") ?? UiKit.ThemeNormal;
    }

    /// <summary>
    /// A framed panel. <paramref name="glass"/> draws the room through a frosted pane
    /// instead of an opaque slab.
    /// </summary>
    public static PanelContainer Frame(int padding = 12, bool glass = false)
    {
        var panel = new PanelContainer();
        // Both branches give a StyleBox whose margins are set next, so the padding applies to
        // glass and opaque frames alike.
        var box = glass ? UiKit.FrostedPanel() : Box(Panel, PanelEdge, 1, 6);
        box.ContentMarginLeft = box.ContentMarginRight = padding;
        box.ContentMarginTop = box.ContentMarginBottom = padding;
        panel.AddThemeStyleboxOverride("panel", box);
        // A glass frame is passed through UiKit.Glass, so the control returned may differ from the
        // PanelContainer made above.
        return glass ? UiKit.Glass(panel) : panel;
    }

    /// <summary>A label with a theme colour applied.</summary>
    /// <remarks>
    /// Passing a Godot theme <paramref name="variation"/> lets that theme style the label;
    /// a given <paramref name="colour"/> is applied on top of it.
    /// </remarks>
    public static Label Text(string text, Color? colour = null, string? variation = null)
    {
        var label = new Label { Text = text };
        if (!string.IsNullOrEmpty(variation)) label.ThemeTypeVariation = variation;
        // Applied as an override, so it wins over any font_color the variation sets.
        if (colour is { } explicitColour) label.AddThemeColorOverride("font_color", explicitColour);
        return label;
    }

    /// <summary>
    /// The explicit size overrides the theme's font_size; no theme variation is set on this label.
    /// </summary>
    public static Label Text(string text, Color? colour, int size)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", size);
        if (colour is { } c) label.AddThemeColorOverride("font_color", c);
        return label;
    }

    /// <summary>A flat action button in the theme's own shape.</summary>
    public static Button Action(string text, System.Action pressed, int height = 32)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(0, height), Alignment = HorizontalAlignment.Left };
        button.AddThemeStyleboxOverride("normal", Box(Slot, SlotEdge));
        button.AddThemeStyleboxOverride("hover", Box(SlotHover, PanelEdge));
        button.AddThemeStyleboxOverride("pressed", Box(SlotHover, Selected));
        // Each call adds another handler, so the same delegate must not be wired twice.
        button.Pressed += pressed;
        return button;
    }

    /// <summary>One of the inventory screen's tabs, picked out while its page is shown.</summary>
    public static Button TabButton(string text, bool active, System.Action pressed)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(140, 32), Alignment = HorizontalAlignment.Center };
        // An active tab gets a lighter fill, a 2px gold edge and Ink text; an inactive one gets
        // the empty-slot fill, a 1px edge and Dim text.
        var fill = active ? SlotHover : SlotEmpty;
        var edge = active ? Selected : SlotEdge;
        button.AddThemeStyleboxOverride("normal", Box(fill, edge, active ? 2 : 1));
        button.AddThemeStyleboxOverride("hover", Box(SlotHover, PanelEdge, 2));
        button.AddThemeStyleboxOverride("pressed", Box(SlotHover, Selected, 2));
        button.AddThemeColorOverride("font_color", active ? Ink : Dim);
        button.Pressed += pressed;
        return button;
    }

    /// <summary>A vitals gauge's colour – green, then amber, then red.</summary>
    public static Color Gauge(float fraction)
        => fraction > 0.6f ? Good : fraction > 0.3f ? Warn : Bad;
}
