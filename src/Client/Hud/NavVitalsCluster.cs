/*
 * Builds the left-side HUD: a top-left nav panel holding a clipped radar square, where the minimap
 * draws beneath a ring-and-tick overlay, and a bottom-left panel holding the vital bars. The Body,
 * Vitals, Tiles and Session properties pass straight through to the minimap and bars view, so the
 * owner can wire the player, map and session in after construction. Each frame, _Process keeps the
 * bars view's minimum width in step with its live row width, then calls UpdateAlert. Debug builds
 * also get a DevPerfOverlay placed just right of the radar.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World.Map;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Left-side cluster: the radar panel (the local net-view minimap under a tactical overlay) anchored
/// top-left, and the vital bars panel anchored bottom-left. Nothing in the cluster takes the mouse.
/// </summary>
public sealed partial class NavVitalsCluster : Control
{
    /// <summary>Inner width of the radar square.</summary>
    private const float NavInnerWidth = 240f;
    /// <summary>Height of the radar square.</summary>
    private const float MapHeight = 240f;

    private const float TopBand = 20f;
    private const float BottomBand = 36f;

    private readonly MinimapView _minimap;
    private readonly VitalBarsView _vitalBars;
    private readonly HoloBox _vitalsBox;
    private readonly PanelContainer _navPanel;
    private readonly PanelContainer _panel;
    private double _pulseTimer;
    private float _alertIntensity;
    private static readonly Color AlertAccent = new Color(0.95f, 0.28f, 0.26f, 1f);

    public MinimapView Minimap => _minimap;
    public VitalBarsView VitalBars => _vitalBars;
    public Control NavPanel => _navPanel;
    public Control VitalsPanel => _panel;

    /// <summary>The body the minimap follows — set once the local player exists.</summary>
    public PlayerController? Body { get => _minimap.Body; set => _minimap.Body = value; }
    /// <summary>The local player's visible vitals (pull-poller source).</summary>
    public PlayerVitals? Vitals { get => _vitalBars.Vitals; set => _vitalBars.Vitals = value; }
    /// <summary>
    /// Like Body, these store nothing on the cluster itself; reads and writes go straight to the
    /// minimap.
    /// </summary>
    public MapTiles? Tiles { get => _minimap.Tiles; set => _minimap.Tiles = value; }
    public GameSession? Session { get => _minimap.Session; set => _minimap.Session = value; }

    public NavVitalsCluster()
    {
        Name = "NavVitalsCluster";
        MouseFilter = MouseFilterEnum.Ignore;
        this.Fill();

        const float outerPad = 16f;

        var navPanel = new PanelContainer
        {
            Name = "NavPanel",
            MouseFilter = MouseFilterEnum.Ignore,
        }.AnchorTopLeft(new Vector2(outerPad, 14f), new Vector2(256f, 0f));
        HoloBox navBox = HoloStyle.OcularPanel(HoloBox.Chamfer.None, 2, 12f);
        navPanel.AddThemeStyleboxOverride("panel", navBox);
        AddChild(navPanel);
        _navPanel = navPanel;

        if (OS.IsDebugBuild())
        {
            AddChild(new DevPerfOverlay
            {
                Name = "DevPerfOverlay",
            }.AnchorTopLeft(new Vector2(280f, 14f), new Vector2(184, 136)));
        }

        // The minimum size fixes the radar at 240×240, and the nav panel grows around it.
        var radarClip = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(NavInnerWidth, MapHeight),
        };
        radarClip.AddThemeStyleboxOverride("panel", HoloStyle.Inset(0));
        _navPanel.AddChild(radarClip);

        // ClipContents keeps minimap drawing inside the square. The minimap and the overlay both
        // fill this control, and since the overlay is added second it draws on top.
        var mapContainer = new Control
        {
            Name = "MapContainer",
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = true,
        }.Fill();
        radarClip.AddChild(mapContainer);

        _minimap = new MinimapView
        {
            Name = "MinimapViewport",
            Standalone = false,
            ShowPlace = false,
            MouseFilter = MouseFilterEnum.Ignore,
        }.Fill();
        mapContainer.AddChild(_minimap);

        var overlay = new TacticalRadarOverlay
        {
            Name = "TacticalRadarOverlay",
        }.Fill();
        mapContainer.AddChild(overlay);

        _vitalsBox = HoloStyle.OcularPanel(HoloBox.Chamfer.TopRight, 8, 14f);
        _panel = new PanelContainer
        {
            Name = "VitalsPanel",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The -196 offset combined with the 180 height puts the panel's bottom 16 px above the
        // screen edge, matching outerPad on the left. Its width adds 16 to the bar row width.
        _panel.AnchorBottomLeft(
            new Vector2(outerPad, -196f),
            new Vector2(VitalBarsView.RowWidth + 16f, 180f));
        _panel.AddThemeStyleboxOverride("panel", _vitalsBox);
        AddChild(_panel);

        _vitalBars = new VitalBarsView(false)
        {
            Name = "VitalBarsBay",
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(VitalBarsView.RowWidth, 168f),
        };
        _panel.AddChild(_vitalBars);
    }

    public override void _Process(double delta)
    {
        // The half-pixel tolerance skips a size write, and the layout pass it triggers, when the
        // live width differs only by rounding. For example, 240 against 240.3 is left alone, while
        // 240 against 241 is reset. The height always stays 168.
        float liveRow = _vitalBars.CurrentRowWidth;
        if (Mathf.Abs(_vitalBars.CustomMinimumSize.X - liveRow) > 0.5f)
            _vitalBars.CustomMinimumSize = new Vector2(liveRow, 168f);
        UpdateAlert(delta);
    }

    private void UpdateAlert(double delta)
    {
    }

    /// <summary>Range rings, cardinal ticks and labels drawn over the minimap.</summary>
    private sealed partial class TacticalRadarOverlay : Control
    {
        public TacticalRadarOverlay()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // Using 0.48 of the shorter side gives a radius of 115.2 in the 240 square. That
            // leaves about 4.8 px, so the ticks that poke 2 px past the ring stay inside the clip.
            Vector2 center = Size * 0.5f;
            float radius = Mathf.Min(Size.X, Size.Y) * 0.48f;

            Color ring = HoloStyle.Cyan;
            ring.A = 0.2f;
            Color tick = HoloStyle.Cyan;
            tick.A = 0.5f;

            // Two rings are drawn, one at full radius and one at half radius. The inner, shorter
            // ring uses fewer segments.
            DrawArc(center, radius, 0f, Mathf.Tau, 48, ring, 1f, true);
            DrawArc(center, radius * 0.5f, 0f, Mathf.Tau, 36, ring, 1f, true);

            // Each cardinal tick runs from 2 px outside the outer ring to 6 px inside it, in the
            // order top, bottom, left, right.
            DrawLine(center + new Vector2(0f, -radius - 2f), center + new Vector2(0f, -radius + 6f), tick, 1.5f, true);
            DrawLine(center + new Vector2(0f, radius - 6f), center + new Vector2(0f, radius + 2f), tick, 1.5f, true);
            DrawLine(center + new Vector2(-radius - 2f, 0f), center + new Vector2(-radius + 6f, 0f), tick, 1.5f, true);
            DrawLine(center + new Vector2(radius - 6f, 0f), center + new Vector2(radius + 2f, 0f), tick, 1.5f, true);

            // If the bold font hasn't loaded, only the labels are skipped; the rings and ticks
            // still draw.
            Font? font = UiKit.FontUiBold;
            if (font != null)
            {
                DrawString(font, center + new Vector2(-4f, -radius + 18f), "N",
                    HorizontalAlignment.Center, -1f, UiKit.Px(11), HoloStyle.Cyan);
                // Unlike the "N" marker, this caption sits at a fixed spot in the top-left corner
                // rather than being placed relative to the center.
                DrawString(font, new Vector2(6f, 14f), "RADAR // 200M",
                    HorizontalAlignment.Left, -1f, UiKit.Px(10), HoloStyle.Edge);
            }
        }
    }
}
