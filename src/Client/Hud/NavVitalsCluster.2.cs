/*
 * Builds two HUD panels inside a full-screen control that ignores the mouse. The top-left
 * navigation panel holds a minimap with a radar overlay drawn over it, both clipped to a 240×240
 * frame. The bottom-left vitals panel holds the vital bars. The Body, Tiles, Session and Vitals
 * properties pass straight through to the minimap and the bars, so callers set up those widgets
 * through this class. Each frame, _Process widens or narrows the bars to fit their current rows
 * and then calls UpdateAlert.
 */
using System;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World.Map;
using GodotEngine = global::Godot;

namespace Zalteno.Core.Client.Hud;

public sealed partial class NavVitalsCluster : GodotEngine.Control
{
    private const float NavInnerWidth = 240f;
    private const float MapHeight = 240f;
    private const float TopBand = 20f;
    private const float BottomBand = 36f;

    private readonly MinimapView _minimap;
    private readonly VitalBarsView _vitalBars;
    private readonly HoloBox _vitalsBox;
    private readonly GodotEngine.PanelContainer _navPanel;
    private readonly GodotEngine.PanelContainer _panel;
    private double _pulseTimer;
    private float _alertIntensity;

    public MinimapView Minimap => _minimap;

    public VitalBarsView VitalBars => _vitalBars;

    public GodotEngine.Control NavPanel => _navPanel;

    public GodotEngine.Control VitalsPanel => _panel;

    /// <summary>
    /// Nothing is stored here: reading or writing the property goes straight to the embedded
    /// minimap, as it does for Tiles and Session.
    /// </summary>
    public PlayerController Body
    {
        get => _minimap.Body;
        set => _minimap.Body = value;
    }

    public PlayerVitals Vitals
    {
        get => _vitalBars.Vitals;
        set => _vitalBars.Vitals = value;
    }

    public MapTiles Tiles
    {
        get => _minimap.Tiles;
        set => _minimap.Tiles = value;
    }

    public GameSession Session
    {
        get => _minimap.Session;
        set => _minimap.Session = value;
    }

    public NavVitalsCluster()
    {
        Name = "NavVitalsCluster";
        MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore;
        UiKit.Fill(this);

        var navPanel = new GodotEngine.PanelContainer
        {
            Name = "NavPanel",
            MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore,
        };
        // The panel sits 16 px right and 14 px down from the top-left corner, and its width is the
        // 240 px map plus 16.
        UiKit.AnchorTopLeft(navPanel, new GodotEngine.Vector2(16f, 14f), new GodotEngine.Vector2(NavInnerWidth + 16f, 0f));
        var navBox = HoloStyle.OcularPanel(HoloBox.Chamfer.None, 2, 12f);
        navPanel.AddThemeStyleboxOverride("panel", navBox);
        AddChild(navPanel);
        _navPanel = navPanel;

        var mapFrame = new GodotEngine.PanelContainer
        {
            MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new GodotEngine.Vector2(NavInnerWidth, MapHeight),
        };
        mapFrame.AddThemeStyleboxOverride("panel", HoloStyle.Inset(0));
        navPanel.AddChild(mapFrame);

        // ClipContents keeps the minimap and the radar rings from drawing outside the inset frame.
        var mapContainer = new GodotEngine.Control
        {
            Name = "MapContainer",
            MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore,
            ClipContents = true,
        };
        UiKit.Fill(mapContainer);
        mapFrame.AddChild(mapContainer);

        _minimap = new MinimapView
        {
            Name = "MinimapViewport",
            Standalone = false,
            ShowPlace = false,
            MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore,
        };
        UiKit.Fill(_minimap);
        mapContainer.AddChild(_minimap);

        // The radar is added after the minimap so it draws on top of it. Both fill the same
        // clipped container.
        var radar = new TacticalRadarOverlay { Name = "TacticalRadarOverlay" };
        UiKit.Fill(radar);
        mapContainer.AddChild(radar);

        _vitalsBox = HoloStyle.OcularPanel(HoloBox.Chamfer.TopRight, 8, 14f);
        _panel = new GodotEngine.PanelContainer
        {
            Name = "VitalsPanel",
            MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore,
        };
        // The panel is sized from VitalBarsView.RowWidth here, but _Process later resizes the bars
        // to their live row width.
        UiKit.AnchorBottomLeft(_panel, new GodotEngine.Vector2(16f, -196f), new GodotEngine.Vector2(VitalBarsView.RowWidth + 16f, 180f));
        _panel.AddThemeStyleboxOverride("panel", _vitalsBox);
        AddChild(_panel);

        _vitalBars = new VitalBarsView(false)
        {
            Name = "VitalBarsBay",
            MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new GodotEngine.Vector2(VitalBarsView.RowWidth, 168f),
        };
        _panel.AddChild(_vitalBars);
    }

    public override void _Process(double delta)
    {
        // The 0.5 px tolerance stops the minimum size from being reassigned every frame because of
        // float noise. For example, a gap of 0.3 leaves the size alone, while a gap of 1 resets
        // it. The height stays at the 168 set in the constructor.
        var required = _vitalBars.CurrentRowWidth;
        if (GodotEngine.Mathf.Abs(_vitalBars.CustomMinimumSize.X - required) > 0.5f)
        {
            _vitalBars.CustomMinimumSize = new GodotEngine.Vector2(required, 168f);
        }

        UpdateAlert(delta);
    }

    private static readonly GodotEngine.Color AlertAccent = new(0.95f, 0.28f, 0.26f);

    private sealed partial class TacticalRadarOverlay : GodotEngine.Control
    {
        public TacticalRadarOverlay() { MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore; }

        public override void _Draw()
        {
            // On a 240×240 control the centre is (120, 120) and the radius is 0.48 × 240 = 115.2.
            // The outer ring uses that radius and the inner ring uses half of it, both at 20%
            // cyan.
            var c = Size * 0.5f;
            var radius = GodotEngine.Mathf.Min(Size.X, Size.Y) * 0.48f;
            var ring = HoloStyle.Cyan;
            ring.A = 0.2f;
            var brackets = HoloStyle.Cyan;
            brackets.A = 0.5f;
            DrawArc(c, radius, 0f, MathF.PI * 2f, 48, ring, 1f, true);
            DrawArc(c, radius * 0.5f, 0f, MathF.PI * 2f, 36, ring, 1f, true);
            // Each of the four compass ticks crosses the outer ring, running from 2 px outside it
            // to 6 px inside, at 50% cyan.
            DrawLine(c + new GodotEngine.Vector2(0, -radius - 2), c + new GodotEngine.Vector2(0, -radius + 6), brackets, 1.5f, true);
            DrawLine(c + new GodotEngine.Vector2(0,  radius - 6), c + new GodotEngine.Vector2(0,  radius + 2), brackets, 1.5f, true);
            DrawLine(c + new GodotEngine.Vector2(-radius - 2, 0), c + new GodotEngine.Vector2(-radius + 6, 0), brackets, 1.5f, true);
            DrawLine(c + new GodotEngine.Vector2( radius - 6, 0), c + new GodotEngine.Vector2( radius + 2, 0), brackets, 1.5f, true);
            var font = UiKit.FontUiBold;
            // Both text labels are skipped when no bold UI font is available, but the rings and
            // ticks are still drawn.
            if (font is not null)
                DrawString(font, c + new GodotEngine.Vector2(-4, -radius + 18), "N", GodotEngine.HorizontalAlignment.Center, -1, UiKit.Px(11), HoloStyle.Cyan);
            if (font is not null)
                DrawString(font, new GodotEngine.Vector2(6, 14), "RADAR // 200M", GodotEngine.HorizontalAlignment.Left, -1, UiKit.Px(10), HoloStyle.Edge);
        }
    }
}
