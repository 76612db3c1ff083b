/*
 * Draws the corner minimap: each frame `_Process` centres the ground window on the player body and
 * picks the dungeon or surface zoom to set metres per pixel. It then places the self arrow and the
 * peer-arrow layer and refreshes the coordinate and wind read-outs, rewriting them only when their
 * rounded values change. `_Draw` paints the map markers through the base-class helpers and
 * rebuilds the biome · weather plate only when either part changes. The read-out labels are built
 * lazily by `InitControls`, are parented beside the panel in standalone mode, and are freed on
 * exit or predelete. Surface zoom is saved in `GameSettings`; dungeon zoom is kept only in memory.
 */
using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The corner minimap — an arrow marking the player at the centre of a
/// window on the ground, with a coordinate read-out, a wind indicator and
/// the place plate (biome, weather) drawn under it.
/// </summary>
public sealed partial class MinimapView : MapView
{
    /// <summary>
    /// Shared by both read-out labels and used as the wind arrow colour while the wind is 10 m/s or
    /// less.
    /// </summary>
    private static readonly Color ReadOutInk = new(0.92f, 0.93f, 0.95f, 0.85f);

    /// <summary>
    /// Serves as both the panel width and height, and as the fallback width when `Size.X` is still
    /// zero.
    /// </summary>
    public const int PanelSize = 190;
    public const int Margin = 14;
    /// <summary>
    /// The read-out bands stack under the panel: coordinates span 207 to 223 px from the top
    /// (14+190+3, plus 16), and wind spans 226 to 242 (14+190+6+16, plus 16).
    /// </summary>
    private const float BandHeight = 16f;
    private const float BandGap = 3f;
    private const float MarkerSize = 12f;

    /// <summary>
    /// Stays null until `InitControls` runs; the `Coords` accessor builds the labels on first read,
    /// even before `_Ready`.
    /// </summary>
    private Label _coords = null!;

    /// <summary>X, Z coordinate read-out (below the panel).</summary>
    public Label Coords
    {
        get { InitControls(); return _coords; }
    }

    private Label _windControl = null!;
    /// <summary>Wind indicator (arrow and m/s) read-out (below the coordinates).</summary>
    public Label WindControl
    {
        get { InitControls(); return _windControl; }
    }

    /// <summary>
    /// NaN means no wind angle has been shown yet, so `DrawWindIndicator` falls back to the live
    /// angle. The first comparison with any rounded angle is also unequal, which forces a first
    /// redraw.
    /// </summary>
    private float _windAngleShown = float.NaN;
    private ArrowMark _self = null!;
    private Control _peerLayer = null!;
    /// <summary>
    /// The `int.MinValue` sentinels, and an alignment of -1, differ from any real value, so the
    /// first visible frame always writes the labels.
    /// </summary>
    private int _lastCoordX = int.MinValue;
    private int _lastCoordZ = int.MinValue;
    private int _lastWindTenths = int.MinValue;
    private HorizontalAlignment _lastWindAlign = (HorizontalAlignment)(-1);
    /// <summary>
    /// The dungeon zoom is separate from `ViewMetres`, so leaving a dungeon restores the surface
    /// zoom.
    /// </summary>
    private float _dungeonViewMetres = DungeonDefaultMetres;
    /// <summary>Zoom by <paramref name="factor"/> — a larger factor shows more.
    /// In a dungeon it changes the chamber scale only; above ground it changes
    /// the view and remembers it.</summary>
    public void ZoomBy(float factor)
    {
        // Example: with a factor of 0.5 and 96 m, the dungeon window becomes 48 m, the lower
        // bound.
        if (InDungeon)
        {
            _dungeonViewMetres = Mathf.Clamp(
                _dungeonViewMetres * factor, DungeonMinMetres, DungeonMaxMetres);
            return;
        }
        // Example: 380 m zoomed by 2 becomes 760 m, within range, and is then written to settings
        // and saved immediately.
        ViewMetres = Mathf.Clamp(ViewMetres * factor, MinMetres, MaxMetres);
        GameSettings.MinimapMetres = ViewMetres;   // zoom is remembered across sessions
        GameSettings.Save();
    }

    internal const float DungeonDefaultMetres = 96f;
    private const float DungeonMinMetres = 48f;
    private const float DungeonMaxMetres = 220f;
    /// <summary>
    /// 190 × 4 × 4 gives a widest surface window of 3040 m.
    /// </summary>
    private const float MaxMetres = PanelSize * 4f * 4f;
    /// <summary>
    /// The finest surface zoom is `FinestScale` metres per pixel across the full panel width.
    /// </summary>
    private static readonly float MinMetres = PanelSize * FinestScale;

    /// <summary>Visible diameter on the ground (metres).</summary>
    [Export] public float ViewMetres { get; set; } = 380f;

    /// <summary>Anchors the panel to the top-right corner and adds the
    /// coordinate and wind read-outs under it.</summary>
    public bool Standalone { get; init; } = true;

    /// <summary>Draw the place plate (biome, weather) at the bottom of the panel.</summary>
    public bool ShowPlace { get; init; } = true;

    /// <summary>
    /// Cache for the plate text; the biome and weather it was last built from decide when it is
    /// rebuilt.
    /// </summary>
    private string _plate = string.Empty;
    private string? _plateBiome;
    private WeatherType? _plateWeather;

    /// <summary>Biome · weather line of the minimap.</summary>
    public string PlaceText => _plate;

    public MinimapView() { }

    /// <summary>
    /// Idempotent: once `_coords` exists, later calls return at once.
    /// </summary>
    private void InitControls()
    {
        if (_coords is not null)
            return;
        _coords = new Label
        {
            Name = "Coords",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            ThemeTypeVariation = "InventoryReadout",
        };
        if (UiKit.FontHud is not null)
            _coords.AddThemeFontOverride("font", UiKit.FontHud);
        _coords.AddThemeColorOverride("font_color", ReadOutInk);
        _coords.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.9f));
        _coords.AddThemeConstantOverride("shadow_offset_y", 1);

        _windControl = new Label
        {
            Name = "WindIndicator",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            ThemeTypeVariation = "InventoryReadout",
        };
        if (UiKit.FontHud is not null)
            _windControl.AddThemeFontOverride("font", UiKit.FontHud);
        _windControl.AddThemeColorOverride("font_color", ReadOutInk);
        _windControl.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.9f));
        _windControl.AddThemeConstantOverride("shadow_offset_y", 1);
        // Queuing a redraw on the wind label runs `DrawWindIndicator`, which paints the arrow onto
        // the label itself.
        _windControl.Draw += DrawWindIndicator;
    }

    public override void _Ready()
    {
        base._Ready();

        // A stored zoom of zero or less counts as unset and keeps the 380 m default; a stored
        // value is clamped to the current limits.
        if (GameSettings.MinimapMetres > 0f)
            ViewMetres = Mathf.Clamp(GameSettings.MinimapMetres, MinMetres, MaxMetres);

        MouseFilter = MouseFilterEnum.Ignore;
        // Clipping keeps markers that fall outside the window from drawing past the panel edge.
        ClipContents = true;

        if (Standalone)
        {
            InitControls();
            AnchorLeft = 1;
            AnchorRight = 1;
            AnchorTop = 0;
            AnchorBottom = 0;
            // With both horizontal anchors at the right edge, negative offsets place the panel
            // from 204 px to 14 px left of that edge.
            OffsetLeft = -PanelSize - Margin;
            OffsetRight = -Margin;
            OffsetTop = Margin;
            OffsetBottom = Margin + PanelSize;

            _coords.AnchorLeft = 1;
            _coords.AnchorRight = 1;
            _coords.AnchorTop = 0;
            _coords.AnchorBottom = 0;
            _coords.OffsetLeft = -PanelSize - Margin;
            _coords.OffsetRight = -Margin;
            _coords.OffsetTop = Margin + PanelSize + BandGap; // Margin + Panel + Gap
            _coords.OffsetBottom = Margin + PanelSize + BandGap + BandHeight;

            // Added to the parent rather than to this control, so the clipping does not cut off
            // labels that sit below the panel. This requires the minimap to already have a parent.
            GetParent().AddChild(_coords);

            _windControl.AnchorLeft = 1;
            _windControl.AnchorRight = 1;
            _windControl.AnchorTop = 0;
            _windControl.AnchorBottom = 0;
            _windControl.OffsetLeft = -PanelSize - Margin;
            _windControl.OffsetRight = -Margin;
            _windControl.OffsetTop = Margin + PanelSize + 2 * BandGap + BandHeight; // below the coordinates band
            _windControl.OffsetBottom = Margin + PanelSize + 2 * BandGap + 2 * BandHeight;

            GetParent().AddChild(_windControl);
        }
    }

    /// <summary>
    /// `FreeControls` runs from both exit and predelete. After the first call the fields are null,
    /// so the validity checks make the second call a no-op.
    /// </summary>
    public override void _ExitTree() => FreeControls();

    public override void _Notification(int what)
    {
        base._Notification(what);
        if ((long)what == NotificationPredelete)      // about to be freed
            FreeControls();
    }

    private void FreeControls()
    {
        // The read-outs live under our parent, so detach and free them here.
        if (GodotObject.IsInstanceValid(_coords))
        {
            // Detached before `Free` so the parent no longer lists a freed child.
            if (_coords.IsInsideTree()) _coords.GetParent()?.RemoveChild(_coords);
            _coords.Free();
            _coords = null!;
        }
        if (GodotObject.IsInstanceValid(_windControl))
        {
            if (_windControl.IsInsideTree()) _windControl.GetParent()?.RemoveChild(_windControl);
            _windControl.Free();
            _windControl = null!;
        }
    }

    public override void _Process(double delta)
    {
        // The exploration update and navigator tick run even on frames where the map is then
        // hidden.
        UpdateDungeonExploration();
        GpsNavigator.Tick(Body, delta, InDungeon);
        // Above ground the map needs tiles; in a dungeon it does not. A missing or freed body
        // hides the map in either case.
        if ((Tiles is null && !InDungeon) || Body is null || !GodotObject.IsInstanceValid(Body))
        {
            Visible = false;
            if (_coords is not null) _coords.Visible = false;
            if (_windControl is not null) _windControl.Visible = false;
            return;
        }
        Visible = true;
        if (_coords is not null) _coords.Visible = true;
        if (_windControl is not null) _windControl.Visible = true;

        Vector3 p = Body.GlobalPosition;
        Centre = new Vector2(p.X, p.Z);
        float metres = InDungeon ? _dungeonViewMetres : ViewMetres;
        // Example: a 380 m window over a 190 px panel gives 2 m per pixel.
        MetresPerPixel = (float)(metres / (Size.X > 0 ? Size.X : PanelSize));

        if (_self is null)
        {
            _self = new ArrowMark(MarkerSize) { Name = "SelfArrow" };
            AddChild(_self);
        }
        // Because `Centre` is the body position, the self arrow always sits at the window centre,
        // turned by the view yaw.
        _self.Place(WorldToScreen(Centre), Body.ViewYaw);
        if (_peerLayer is null)
        {
            _peerLayer = new Control { Name = "PeerArrows", MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_peerLayer);
            // Moving the peer layer to the self arrow's index puts it before the arrow, so the
            // player's own arrow draws on top.
            MoveChild(_peerLayer, _self.GetIndex());
        }
        PlacePeerMarks(_peerLayer, MarkerSize);
        if (_coords is not null)
        {
            // In a dungeon the coordinates are shown relative to the chamber origin.
            float lx = (float)(Dungeon is { } d ? p.X - d.chamber.X : p.X);
            float lz = (float)(Dungeon is { } d2 ? p.Z - d2.chamber.Z : p.Z);
            // Comparing whole-metre integers (for example 12.4 → 12 and 12.6 → 13) keeps sub-metre
            // movement from rewriting the text.
            int roundedX = (int)MathF.Round(lx, System.MidpointRounding.AwayFromZero);
            int roundedZ = (int)MathF.Round(lz, System.MidpointRounding.AwayFromZero);
            if (roundedX != _lastCoordX || roundedZ != _lastCoordZ)
            {
                _lastCoordX = roundedX;
                _lastCoordZ = roundedZ;
                string coordsText = $"{lx:0} , {lz:0}";
                if (_coords.Text != coordsText) _coords.Text = coordsText;
            }
        }

        if (_windControl is not null)
        {
            WeatherManager wm = WeatherManager.Instance;
            if (wm is not null)
            {
                // Tenths match the F1 text: 3.46 m/s gives 35, so the text changes only when the
                // shown digits change.
                int roundedTenths = Mathf.RoundToInt(wm.WindEffectiveSpeed * 10f);
                var align = _windControl.HorizontalAlignment;
                // The angle is rounded to whole degrees, so small drifts do not trigger a redraw.
                float roundedAngle = Mathf.Round(wm.WindAngleDegrees);
                bool textChanged = roundedTenths != _lastWindTenths || align != _lastWindAlign;
                if (textChanged || roundedAngle != _windAngleShown)
                {
                    if (textChanged)
                    {
                        _lastWindTenths = roundedTenths;
                        _lastWindAlign = align;
                        // Without right alignment, the leading spaces leave room for the arrow
                        // that `DrawWindIndicator` places left of the label centre.
                        _windControl.Text = align == HorizontalAlignment.Right
                            ? $"{wm.WindEffectiveSpeed:F1} m/s"
                            : $"       {wm.WindEffectiveSpeed:F1} m/s";
                    }
                    _windAngleShown = roundedAngle;
                    _windControl.QueueRedraw();
                }
            }
        }

        // Redrawn every frame because the centre moves with the body.
        QueueRedraw();
        SyncGroundLayer();
    }

    public override void _Draw()
    {
        // Later calls paint over earlier ones, so watch sensors end up topmost and settlements
        // lowest.
        DrawSettlements(MarkerSize, false);
        DrawAirfields(MarkerSize, false);
        DrawCamps(MarkerSize, false);
        DrawDungeonMarks(MarkerSize, false);
        DrawMonoliths(MarkerSize, false, true);
        DrawVehicles(MarkerSize, false);
        DrawHordes(MarkerSize, false);
        DrawPings(false);
        DrawWatchSensors(MarkerSize, false);

        bool inDungeon = InDungeon;
        // In a dungeon, the realm name takes the biome slot and the weather part is left out.
        string? biome = inDungeon ? RealmName : BiomeNameAt(Centre);
        WeatherType? weather = inDungeon
            ? null
            : WeatherManager.Instance?.AtPlayer.Classify();
        if (!string.Equals(biome, _plateBiome)
            || weather != _plateWeather)
        {
            _plateBiome = biome;
            _plateWeather = weather;
            string? w = weather is WeatherType wt ? WeatherName(wt) : null;
            // Both parts give "biome · weather", either one alone is shown as is, and neither
            // leaves the plate empty, in which case it is not drawn.
            _plate = biome is not null && w is not null
                ? $"{biome} · {w}"
                : (biome ?? w ?? string.Empty);
        }
        if (ShowPlace && _plate.Length > 0)
        {
            // The plate is centred horizontally at font size 13, placed 6 px above the panel
            // bottom.
            DrawPlate(new Vector2((Size.X - PlateWidth(_plate, 13)) * 0.5f, Size.Y - 6), _plate, 13);
        }
    }

    private void DrawWindIndicator()
    {
        if (_windControl is null) return;

        WeatherManager wm = WeatherManager.Instance;
        if (wm is null) return;

        float speed = wm.WindEffectiveSpeed;
        // Uses the angle that triggered the redraw, so the arrow matches the value compared in
        // `_Process`.
        float angle = Mathf.DegToRad(float.IsNaN(_windAngleShown) ? wm.WindAngleDegrees : _windAngleShown);
        // An angle of 0° points right and 90° points down, since screen y grows downward.
        Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

        Color col = ReadOutInk;
        // The checks cascade, so only the highest threshold passed sets the colour: 25 m/s ends up
        // orange.
        if (speed > 10f) col = Colors.Yellow;
        if (speed > 20f) col = Colors.Orange;
        if (speed > 30f) col = Colors.Red;

        float arrowLength = MarkerSize;
        float lineWidth = 2f;

        Vector2 center;
        // With right alignment, the arrow sits 14 px left of where the measured text starts. This
        // string must match the format written in `_Process`.
        if (_windControl.HorizontalAlignment == HorizontalAlignment.Right)
        {
            Font font = _windControl.GetThemeFont(Interned.Name("font"));
            int fontSize = _windControl.GetThemeFontSize(Interned.Name("font_size"));
            string text = $"{speed:F1} m/s";
            float textWidth = (float)font.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X;
            center = new Vector2(_windControl.Size.X - textWidth - 14f, _windControl.Size.Y * 0.5f);
        }
        else
        {
            // With centred text, the arrow sits 25 px left of the label centre, inside the space
            // made by the padding.
            center = new Vector2(_windControl.Size.X / 2f - 25f, _windControl.Size.Y / 2f);
        }
        // The 12 px shaft is centred on `center` and points along the wind direction.
        Vector2 start = center - direction * (arrowLength / 2f);
        Vector2 end = center + direction * (arrowLength / 2f);

        _windControl.DrawLine(start, end, col, lineWidth, true);

        // Arrowhead
        float headSize = 5f;
        // The two head edges run 5 px back from the tip at ±30° from the shaft.
        Vector2 head1 = end - direction.Rotated(Mathf.Pi / 6) * headSize;
        Vector2 head2 = end - direction.Rotated(-Mathf.Pi / 6) * headSize;
        _windControl.DrawColoredPolygon(new Vector2[] { end, head1, head2 }, col);
    }
}
