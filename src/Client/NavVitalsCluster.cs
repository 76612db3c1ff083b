/*
 * Builds a full-screen overlay that ignores the mouse and holds two panels: a top-left minimap
 * with its coordinate and wind labels in a row beneath it, and a bottom-left panel of vital bars.
 * The public properties hold no state of their own; they read and write the child views, so
 * callers set Body, Tiles and Session on the minimap and Vitals on the bars through this class.
 * Each frame, _Process reads the health fraction from those vitals and pulses the vitals panel
 * border toward red while health is at or below a quarter, then fades it back once health
 * recovers.
 */
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client;

/// <summary>Minimap + vital bars (coords + wind under the map).</summary>
public sealed partial class NavVitalsCluster : Control
{
    private readonly MinimapView _minimap;
    private readonly VitalBarsView _vitalBars;

    private readonly StyleBoxFlat _bgBox;
    private readonly PanelContainer _panel;
    /// <summary>
    /// Pulse phase in radians; it only advances while health is low and is never reset, so a later
    /// alert resumes from the last phase.
    /// </summary>
    private double _pulseTimer;
    /// <summary>
    /// Blend factor from 0 to 1 between the normal and the alert border colour.
    /// </summary>
    private float _alertIntensity;

    public MinimapView Minimap => _minimap;
    public VitalBarsView VitalBars => _vitalBars;

    /// <summary>
    /// Pass-through to the minimap; nothing is cached here, so the value always reflects the child
    /// view.
    /// </summary>
    public PlayerController? Body
    {
        get => _minimap.Body;
        set => _minimap.Body = value;
    }

    public PlayerVitals? Vitals
    {
        get => _vitalBars.Vitals;
        set => _vitalBars.Vitals = value;
    }

    public World.Map.MapTiles? Tiles
    {
        get => _minimap.Tiles;
        set => _minimap.Tiles = value;
    }

    public GameSession? Session
    {
        get => _minimap.Session;
        set => _minimap.Session = value;
    }

    public NavVitalsCluster()
    {
        Name = "NavVitalsCluster";
        // Ignore on this full-screen root and on every child keeps the overlay from receiving
        // mouse events.
        MouseFilter = MouseFilterEnum.Ignore;
        UiKit.Fill(this);

        var panel = new PanelContainer { Name = "NavPanel", MouseFilter = MouseFilterEnum.Ignore };
        UiKit.AnchorTopLeft(panel, new Vector2(16, 14), new Vector2(160, 160));
        panel.AddThemeStyleboxOverride("panel", PanelBox(new Color(0.24f, 0.27f, 0.32f, 0.7f)));
        AddChild(panel);

        var layout = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        layout.AddThemeConstantOverride("separation", 2);
        panel.AddChild(layout);

        var mapBox = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(144, 124),
        };
        mapBox.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        var mapStyle = InventoryTheme.Box(
            new Color(0.06f, 0.07f, 0.09f, 0.95f),
            new Color(0.18f, 0.21f, 0.26f, 0.7f),
            1,
            2);
        // A 1 px content margin keeps the map drawing just inside the 1 px border.
        mapStyle.ContentMarginLeft = 1;
        mapStyle.ContentMarginRight = 1;
        mapStyle.ContentMarginTop = 1;
        mapStyle.ContentMarginBottom = 1;
        mapBox.AddThemeStyleboxOverride("panel", mapStyle);

        // ClipContents keeps minimap drawing inside the framed box.
        var mapContainer = new Control
        {
            Name = "MapContainer",
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = true,
        };
        UiKit.Fill(mapContainer);

        _minimap = new MinimapView
        {
            Name = "MinimapViewport",
            Standalone = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        UiKit.Fill(_minimap);
        mapContainer.AddChild(_minimap);
        mapBox.AddChild(mapContainer);
        layout.AddChild(mapBox);

        var mapMeta = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(144, 18),
        };
        mapMeta.AddThemeConstantOverride("separation", 4);

        // The coordinate and wind labels come from the minimap but are added to this row, so they
        // sit beneath the map rather than over it.
        var coords = _minimap.Coords;
        coords.HorizontalAlignment = HorizontalAlignment.Left;
        coords.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        mapMeta.AddChild(coords);

        var wind = _minimap.WindControl;
        wind.HorizontalAlignment = HorizontalAlignment.Right;
        wind.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        mapMeta.AddChild(wind);

        layout.AddChild(mapMeta);

        // Kept as a field because _Process changes its BorderColor every frame; it is a separate
        // instance from the nav panel's box, so only the vitals panel pulses.
        _bgBox = PanelBox(new Color(0.24f, 0.27f, 0.32f, 0.7f));

        var bayPanel = new PanelContainer { Name = "VitalsPanel", MouseFilter = MouseFilterEnum.Ignore };
        _panel = bayPanel;
        // Width is the bar row width plus 16 to cover PanelBox's 8 px left and right content
        // margins.
        UiKit.AnchorBottomLeft(_panel, new Vector2(16, -176), new Vector2(VitalBarsView.RowWidth + 16, 160));
        _panel.AddThemeStyleboxOverride("panel", _bgBox);
        AddChild(_panel);

        _vitalBars = new VitalBarsView(false)
        {
            Name = "VitalBarsBay",
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(VitalBarsView.RowWidth, 144),
        };
        _panel.AddChild(_vitalBars);
    }

    private static StyleBoxFlat PanelBox(Color border)
    {
        var box = InventoryTheme.Box(new Color(0.08f, 0.09f, 0.11f, 0.88f), border, 1, 4);
        box.ContentMarginLeft = 8;
        box.ContentMarginRight = 8;
        box.ContentMarginTop = 8;
        box.ContentMarginBottom = 8;
        return box;
    }

    public override void _Process(double delta)
    {
        PlayerVitals? vitals = _vitalBars.Vitals;
        if (vitals != null)
        {
            // A MaxHealth of zero counts as full health, avoiding a division by zero; for example,
            // 20 of 100 gives 0.2, which is at or below 0.25 and starts the pulse.
            float pct = vitals.MaxHealth > 0f ? vitals.CurrentHealth / vitals.MaxHealth : 1.0f;
            if (pct <= 0.25f)
            {
                // Phase advances 6 radians per second, roughly one pulse per second, and sin is
                // remapped from the range -1..1 to 0..1.
                _pulseTimer += delta * 6.0;
                _alertIntensity = (Mathf.Sin((float)_pulseTimer) + 1.0f) * 0.5f;
            }
            else
            {
                // Fades at 3 per second, so full intensity returns to 0 in about a third of a
                // second.
                _alertIntensity = Mathf.MoveToward(_alertIntensity, 0f, (float)delta * 3.0f);
            }
        }
        else
        {
            _alertIntensity = 0f;
        }

        var normalColor = new Color(0.24f, 0.27f, 0.32f, 0.7f);
        var alertColor = new Color(0.92f, 0.25f, 0.25f, 0.9f);
        // An intensity of 0.5 gives the colour halfway between grey-blue and red.
        _bgBox.BorderColor = normalColor.Lerp(alertColor, _alertIntensity);
    }
}
