using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.Client.Map;

/// <summary>The world map dialog: a full-screen <see cref="MapView"/> with pan/zoom, a readout
/// strip, a right-click coordinate menu (teleport for operators, GPS waypoints), home / place
/// jumps, and a legend.</summary>
public sealed partial class WorldMapScreen : MapView, IPadRaw
{
    /// <summary>Pad pan speed, in screen pixels per second of full stick.</summary>
    private const float PadPanPixelsPerSecond = 900f;

    /// <summary>Pad zoom speed, in zoom steps per second of held trigger.</summary>
    private const float PadZoomStepsPerSecond = 5;

    /// <summary>Zoom floor, in metres per pixel: the finest scale the renderer draws.</summary>
    private static readonly float MinScale = FinestScale;

    /// <summary>Zoom ceiling for the overworld.</summary>
    private const float MaxScale = 48f;

    /// <summary>Overworld zoom when no scale has been remembered yet.</summary>
    private const float DefaultScale = 6f;

    /// <summary>The dungeon preset's own defaults: open zoomed so you see a sliver of the room
    /// you're standing in, and let you zoom out a little further.</summary>
    internal const float DungeonDefaultScale = 0.25f;

    /// <summary>
    /// Dungeon zoom range, used in place of the overworld limits while the player is below.
    /// </summary>
    internal const float DungeonMinScale = 0.12f;
    internal const float DungeonMaxScale = 1.5f;

    /// <summary>Whether this opened in a dungeon — then the overworld's remembered scale is left
    /// alone on close.</summary>
    private bool _openedInDungeon;

    public required TerrainField Field { get; init; }
    public required Action OnClose { get; init; }

    /// <summary>Op-only teleport: fired with the clicked world point.</summary>
    public Action<Vector2>? OnTeleport { get; init; }

    private Label _readout = null!;
    private Vector2? _flyTo;

    private Vector2? _picked;
    private string _pickedName = string.Empty;
    /// <summary>
    /// Seconds the pick label has left. It counts down to zero in _Process.
    /// </summary>
    private float _pickedFor;
    private bool _dragging;
    private Vector2 _dragFrom, _dragCentre;
    private PopupMenu? _menu;
    private Vector2 _menuAt;

    /// <summary>
    /// MinValue sentinels guarantee the first _Draw rebuilds the readout.
    /// </summary>
    private int _lastReadoutX = int.MinValue;
    private int _lastReadoutZ = int.MinValue;
    private int _lastReadoutScaleTenths = int.MinValue;
    private int _lastReadoutSurveyedDays = int.MinValue;
    private bool _lastReadoutDungeon;
    private bool _lastReadoutTeleport;
    private bool _lastReadoutPad;
    private string _lastReadoutRealm = string.Empty;
    private string _lastCursorPlate = string.Empty;

    /// <summary>
    /// Scratch vertex buffers shared by the arrow and diamond legend rows.
    /// </summary>
    private readonly Vector2[] _legendPoly4 = new Vector2[4];
    private readonly Vector2[] _legendPoly5 = new Vector2[5];

    private static readonly Color Curtain = new Color(0.03f, 0.04f, 0.05f, 0.92f);
    private static readonly Color Ink = new Color(0.9f, 0.91f, 0.93f, 1f);
    private static readonly Color Faint = new Color(0.62f, 0.65f, 0.7f, 1f);
    private static readonly Color Rule = new Color(0.85f, 0.87f, 0.9f, 0.45f);
    private static readonly Color LegendBg = new Color(0.05f, 0.07f, 0.09f, 0.82f);
    private static readonly Color LegendBorder = new Color(0.85f, 0.87f, 0.9f, 0.22f);
    private const float MarkerSize = 13f;
    private const float PickShownSeconds = 3.5f;

    public override void _Ready()
    {
        base._Ready();
        UiKit.Fill(this);
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;            // keep the map's drawing inside this control

        // Captured once, so closing can tell whether the map was opened below, even after the
        // realm changes.
        _openedInDungeon = InDungeon;
        if (_openedInDungeon)
        {
            UpdateDungeonExploration();
            MetresPerPixel = DungeonDefaultScale;       // a sliver of the room you're standing in, not the floor
        }
        else
        {
            // A stored scale of zero or less means nothing has been remembered. A stored value is
            // clamped in case it lies outside the current overworld range.
            MetresPerPixel = GameSettings.WorldMapScale > 0
                ? Math.Clamp(GameSettings.WorldMapScale, MinScale, MaxScale)
                : DefaultScale;
        }
        Centre = Body != null && GodotObject.IsInstanceValid(Body)
            ? new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z)
            : Vector2.Zero;

        _readout = new Label
        {
            Name = "Readout", MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "InventoryReadout",
        };
        if (UiKit.FontHud != null) _readout.AddThemeFontOverride("font", UiKit.FontHud);
        _readout.AddThemeColorOverride("font_color", Faint);
        _readout.Position = new Vector2(18, 14);
        AddChild(_readout);
        GrabFocus();
    }

    public override void _ExitTree()
    {
        // Both checks are needed: a map opened in a dungeon, or one still showing a dungeon, has a
        // dungeon-range scale that must not be saved as the overworld zoom.
        if (_openedInDungeon || InDungeon) return;      // a dungeon must not stomp the overworld's scale
        if (GameSettings.WorldMapScale == MetresPerPixel) return;   // unchanged, no write
        GameSettings.WorldMapScale = MetresPerPixel;
        GameSettings.Save();
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        UpdateDungeonExploration();
        if (_flyTo is { } target)       // an eased jump toward a chosen point
        {
            // Frame-rate independent easing: each frame closes 1 − e^(−9·dt) of the remaining gap,
            // so about 95% of the distance is covered after a third of a second at any frame rate.
            // At 60 fps that is about 14% of the gap per frame.
            Centre = Centre.Lerp(target, 1 - Mathf.Exp(-9f * dt));
            // The eased approach never reaches the target exactly. Snapping once it is within half
            // a pixel ends the jump and clears _flyTo.
            if (Centre.DistanceTo(target) < MetresPerPixel * 0.5f) { Centre = target; _flyTo = null; }
        }
        _pickedFor = Mathf.Max(0, _pickedFor - dt);
        ReadPadMotion(dt);
        QueueRedraw();
        SyncGroundLayer();
    }

    /// <summary>Stick pans (not during a mouse drag), triggers zoom. A focused text box keeps
    /// the stick.</summary>
    private void ReadPadMotion(float dt)
    {
        if (GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit) return;

        var move = Input.GetVector("move_left", "move_right", "move_forward", "move_back");
        // Stick panning is skipped during a mouse drag, because the drag recomputes Centre from
        // its anchor and would overwrite it.
        if (move != Vector2.Zero && !_dragging)
        {
            _flyTo = null;                                  // manual move cancels the jump
            // Multiplying by MetresPerPixel keeps the on-screen pan speed fixed at every zoom. At
            // 6 m per pixel, full stick moves the view 5400 m per second.
            Centre += move * PadPanPixelsPerSecond * MetresPerPixel * dt;
        }

        var zoom = Input.GetActionStrength("menu_trigger_right") - Input.GetActionStrength("menu_trigger_left");
        if (Mathf.Abs(zoom) > 0.01f)
            ZoomAbout(Size * 0.5f, Mathf.Pow(ZoomStep, -zoom * PadZoomStepsPerSecond * dt));
    }

    /// <summary>What the cursor points at: the real mouse position for mouse users, the screen
    /// centre for pad users.</summary>
    private Vector2 PointerLocal() => InputDevices.UsingPad ? Size * 0.5f : GetLocalMousePosition();

    /// <summary>The pad's map buttons, read raw: A opens the coordinate menu at the view centre
    /// (with teleport for operators), X pings the crosshair, the D-pad steps up / down through
    /// known places and left to home, and L3 or D-pad right jumps back to you. In a dungeon A and
    /// X are left alone.</summary>
    private bool ReadPadButton(InputEvent @event)
    {
        // Only presses are handled. Releases and other events return false, so _GuiInput handles
        // them instead.
        if (@event is not InputEventJoypadButton { Pressed: true } pad) return false;
        switch (pad.ButtonIndex)
        {
            case JoyButton.A:
                // Returning false leaves the event unaccepted in a dungeon.
                if (InDungeon) return false;
                OpenMenu(Size * 0.5f, teleport: TeleportAllowed);  // "here" = the view centre
                break;
            case JoyButton.X:
                if (InDungeon) return false;
                PingField.Current?.Request(ScreenToWorld(Size * 0.5f));     // a ping at the crosshair
                break;
            case JoyButton.DpadDown: StepPlaces(+1); break;
            case JoyButton.DpadUp:   StepPlaces(-1); break;
            case JoyButton.DpadLeft:
                if (HomePoint() is { } h) Pick(h.at, h.name);
                break;
            case JoyButton.LeftStick:   // re-centre on your own body
            case JoyButton.DpadRight:
                if (Body != null && GodotObject.IsInstanceValid(Body))
                    Pick(new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z), "You");
                break;
            default: return false;
        }
        return true;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (ReadPadButton(@event)) { AcceptEvent(); return; }
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wheelUp:
                ZoomAbout(wheelUp.Position, 0.8f); AcceptEvent(); break;
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wheelDown:
                ZoomAbout(wheelDown.Position, ZoomStep); AcceptEvent(); break;

            // Only keys that JumpKey handles are accepted; every other key is left for other
            // handlers.
            case InputEventKey k when k.Pressed && JumpKey(k): AcceptEvent(); break;

            case InputEventMouseButton { ButtonIndex: MouseButton.Left } left:
                _flyTo = null;
                // A release carries Pressed false, which ends the drag through the same case.
                _dragging = left.Pressed;
                _dragFrom = left.Position;
                _dragCentre = Centre;
                AcceptEvent();              // consume the release too — a left-click must never "close"
                break;
            case InputEventMouseMotion move when _dragging:
                // Absolute offset from the press-time centre and pointer, so a long drag does not
                // drift. Dragging right moves the centre left.
                Centre = _dragCentre - (move.Position - _dragFrom) * MetresPerPixel;
                AcceptEvent(); break;

            case InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } right:
                if (InDungeon) break;           // no grid to hand out below
                // Teleport appears only when Shift is held and the player is allowed to teleport.
                // A plain right-click gives only the coordinate and GPS items.
                OpenMenu(right.Position, right.ShiftPressed && TeleportAllowed);
                AcceptEvent(); break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Middle, Pressed: true } middle:
                if (InDungeon) break;           // nothing to mark below
                PingField.Current?.Request(ScreenToWorld(middle.Position));
                AcceptEvent(); break;
        }
    }

    /// <summary>Teleporting (Shift+right-click) needs: the callback wired, the player not sitting
    /// in a dungeon, and operator rights (the shared debug-cheats gate or a local operator).</summary>
    private bool TeleportAllowed => OnTeleport != null && !InDungeon
                                                       && (PlayerInventory.DebugCheatsAllowed
                                                           || (Session?.IsLocalOperator ?? false));

    private bool GpsAllowed => !InDungeon && WatchSensors.HasModule(Body,
        WatchModuleKind.Gps, out _, out _);

    /// <summary>The map's little context menu: always "Copy NATO coord" with the 100 m grid
    /// reference, "Teleport here" when asked for (operators only), and "Set / Clear GPS
    /// Waypoint" whenever the wrist has a GPS module.</summary>
    private void OpenMenu(Vector2 at, bool teleport)
    {
        if (_menu == null)
        {
            _menu = new PopupMenu { Name = "ContextMenu" };
            // Built once and reused. The handler reads _menuAt when the item is pressed, so it
            // always acts on the point of the latest opening. Ids: 0 teleport, 1 set waypoint, 2
            // clear waypoint, 3 copy coord.
            _menu.IdPressed += id =>
            {
                if (id == 0) OnTeleport?.Invoke(_menuAt);
                else if (id == 1)
                {
                    var f = WorldRuntime.Current;
                    // Waypoint height comes from the terrain at the clicked point, or 0 when no
                    // world is running.
                    var h = f?.HeightAt((float)_menuAt.X, (float)_menuAt.Y) ?? 0f;
                    GpsTarget.Set(new Vector3(_menuAt.X, h, _menuAt.Y), "Waypoint");
                }
                else if (id == 2) GpsTarget.Clear();
                else if (id == 3) DisplayServer.ClipboardSet(
                                      MilitaryGrid.LabelFor((float)_menuAt.X, (float)_menuAt.Y, MilitaryGrid.Tier.Tactical100m));
            };
            AddChild(_menu);
        }
        _menuAt = ScreenToWorld(at);
        // Rebuilt on every opening so the teleport and GPS items match the rights and module held
        // right now.
        _menu.Clear();
        var coord = MilitaryGrid.LabelFor((float)_menuAt.X, (float)_menuAt.Y, MilitaryGrid.Tier.Tactical100m);
        _menu.AddItem("Copy NATO coord  (" + coord + ")", 3);
        if (teleport) _menu.AddItem($"Teleport here  ({_menuAt.X:0}, {_menuAt.Y:0})", 0);
        if (GpsAllowed)
        {
            _menu.AddItem("Set GPS Waypoint  (" + coord + ")", 1);
            if (GpsTarget.HasTarget) _menu.AddItem("Clear GPS Waypoint", 2);
        }
        // The local point is mapped through the canvas transform to place the popup. The zero size
        // only fixes its position.
        _menu.Popup(new Rect2I((Vector2I)(GetGlobalTransformWithCanvas() * at), Vector2I.Zero));
    }

    /// <summary>Zoom about the pointer when it's over the map, else about the centre.</summary>
    public void ZoomBy(float factor)
    {
        var pointer = PointerLocal();
        ZoomAbout(new Rect2(Vector2.Zero, Size).HasPoint(pointer) ? pointer : Size * 0.5f, factor);
    }

    private void ZoomAbout(Vector2 screen, float factor)
    {
        _flyTo = null;
        var under = ScreenToWorld(screen);
        float min = InDungeon ? DungeonMinScale : MinScale;
        float max = InDungeon ? DungeonMaxScale : MaxScale;
        // The limits follow where the player is now, not where the map was opened, so entering or
        // leaving a dungeon switches ranges.
        MetresPerPixel = Math.Clamp(MetresPerPixel * factor, min, max);
        // Re-centres so the world point under the zoom anchor stays under it. With the anchor 100
        // px right of centre at a new 2 m per pixel, the centre lands 200 m left of that point.
        Centre = under - (screen - Size * 0.5f) * MetresPerPixel;
    }

    protected override void DrawBackground(CanvasItem canvas) =>
        canvas.DrawRect(new Rect2(Vector2.Zero, Size), Curtain);

    public override void _Draw()
    {
        static string P(JoyButton b) => MenuPad.Name(b);                  // the pad's own name for the button
        DrawSettlements(MarkerSize, true);
        DrawAirfields(MarkerSize, true);
        DrawCamps(MarkerSize, true);
        DrawDungeonMarks(MarkerSize, true);
        DrawPeers(MarkerSize, true, true);
        DrawMonoliths(MarkerSize, true, true);
        DrawVehicles(MarkerSize, true);
        DrawHordes(MarkerSize, true);
        DrawPings(true);
        DrawWatchSensors(MarkerSize, true);
        if (Body != null && GodotObject.IsInstanceValid(Body))
        {
            var p = Body.GlobalPosition;    // the player, last of all so it's never buried on the spot
            DrawMarkerOrEdge(new Vector2(p.X, p.Z), Body.ViewYaw, MarkerSize, MarkerSize * 0.75f, null, out _);
        }
        DrawPicked();
        DrawScaleBar();
        if (!InDungeon) DrawLegend();                       // the legend lists overworld marks

        var pad = InputDevices.UsingPad;
        if (pad) DrawPadCrosshair();            // the pad's cursor is the view centre

        var under = ScreenToWorld(PointerLocal());
        // Metre-rounded cursor coordinates feed the rebuild gate, so the text changes only when
        // the shown whole-metre values would change.
        var gx = (int)MathF.Round((float)under.X, MidpointRounding.AwayFromZero);
        var gz = (int)MathF.Round((float)under.Y, MidpointRounding.AwayFromZero);
        // Gated at tenths to match the "0.0" readout. For example, 6.02 and 6.04 both give 60, so
        // a tiny zoom change does not rebuild the text.
        var scaleTenths = (int)MathF.Round(MetresPerPixel * 10);
        // Rebuilt only when something it shows has changed — every visible part is in the gate.
        var dungeon = InDungeon;
        var teleportOk = TeleportAllowed;
        int surveyedDays = -1;
        // −1 means "no survey note". A day count is shown only where the fog reports the survey as
        // stale.
        if (!dungeon && GetMapFog() is { } survey && survey.SurveyedAt(under) is { } surveyedAt
            && MapFog.Staleness(Catchup.Now - surveyedAt) > 0)
            surveyedDays = (int)MathF.Round((float)((Catchup.Now - surveyedAt) / 86400.0));
        if (gx != _lastReadoutX || gz != _lastReadoutZ || scaleTenths != _lastReadoutScaleTenths
            || dungeon != _lastReadoutDungeon || surveyedDays != _lastReadoutSurveyedDays
            || teleportOk != _lastReadoutTeleport || pad != _lastReadoutPad
            || RealmName != _lastReadoutRealm)
        {
            _lastReadoutX = gx; _lastReadoutZ = gz; _lastReadoutScaleTenths = scaleTenths;
            _lastReadoutDungeon = dungeon; _lastReadoutSurveyedDays = surveyedDays;
            _lastReadoutTeleport = teleportOk; _lastReadoutPad = pad; _lastReadoutRealm = RealmName;
            var since = surveyedDays >= 0 ? $" · surveyed {surveyedDays} d ago" : string.Empty;
            _lastCursorPlate = dungeon ? string.Empty : CursorPlateText(under);
            var pan = MenuPad.Name(JoyAxis.TriggerLeft) + " / " + MenuPad.Name(JoyAxis.TriggerRight);
            _readout.Text = dungeon
                ? $"{RealmName}   seed {Field.Seed}\n" +
                  $"{MetresPerPixel:0.0} m per pixel\n" +
                  (pad ? $"stick to pan · {pan} to zoom · L3 you · {P(JoyButton.B)} to close"
                       : "drag to pan · wheel or + / − to zoom · Home you · M or Esc to close")
                : $"{Field.Preset.Title}   seed {Field.Seed}\n" +
                  $"cursor {under.X:0} , {under.Y:0}{since}" +
                  (_lastCursorPlate.Length > 0 ? " · " + _lastCursorPlate + "\n" : "\n") +
                  $"{MetresPerPixel:0.0} m per pixel\n" +
                  (pad
                    ? $"stick to pan · {pan} to zoom · {P(JoyButton.B)} to close\n" +
                      $"D-pad left home · L3 you · D-pad up / down places · {P(JoyButton.X)} to ping · {P(JoyButton.A)} for coord" +
                      (GpsAllowed ? " and waypoint" : string.Empty)
                    : "drag to pan · wheel or + / − to zoom · M or Esc to close\n" +
                      "Ins home · Home you · PgUp / PgDn places · middle click to ping · right click to copy coord" +
                      (teleportOk ? " · Shift + right click to teleport" : string.Empty));
        }
        // The plate follows the pointer — the view centre on a pad.
        if (!dungeon && _lastCursorPlate.Length > 0 && !_dragging)
            DrawCursorTooltip(_lastCursorPlate);
    }

    /// <summary>Ins jumps home, Home jumps to you, PgUp / PgDn step through known places.
    /// Held-key repeats don't re-jump home or to you.</summary>
    private bool JumpKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            // Echo is skipped so a held key does not keep re-picking the same point. PgUp and PgDn
            // do repeat, which steps through places.
            case Key.Insert when !key.Echo:
                if (HomePoint() is { } home) Pick(home.at, home.name);
                return true;
            case Key.Home when !key.Echo:
                if (Body != null && GodotObject.IsInstanceValid(Body))
                    Pick(new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z), "You");
                return true;
            case Key.Pagedown: StepPlaces(+1); return true;
            case Key.Pageup:   StepPlaces(-1); return true;
            default: return false;
        }
    }

    /// <summary>Fly to a point and label it for a few seconds.</summary>
    private void Pick(Vector2 at, string name)
    {
        _flyTo = at;
        _picked = at;
        _pickedName = name;
        _pickedFor = PickShownSeconds;
    }

    /// <summary>Where "home" is: your own campfire respawn if set, else your team's camp, else
    /// your shore spawn.</summary>
    private (Vector2 at, string name)? HomePoint()
    {
        var inventory = Body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inventory?.RespawnPoint is { } fire)
            return (new Vector2(fire.X, fire.Z), "Campfire");
        var world = WorldRuntime.Current;
        if (world == null) return null;
        var peer = NetworkService.Instance.LocalPeerId;
        // A peer id of 0 is looked up as peer 1. Without a team field the team is 0.
        var team = TeamField.Current?.TeamOf(peer == 0 ? 1 : peer) ?? 0;
        if (CampSites.TryHome(world.Field, team, out var camp))
            return (new Vector2(camp.Fire.X, camp.Fire.Z), "Team camp");
        // The spawn slot is always 0–7. Abs keeps a negative peer id from producing a negative
        // slot.
        world.TryFindSpawn((int)(Math.Abs(peer == 0 ? 1 : peer) % 8), out var spawn);
        return (new Vector2(spawn.X, spawn.Z), "Shore spawn");
    }

    /// <summary>The places worth jumping to — revealed settlements, sighted monoliths and
    /// vehicles, and home — nearest first.</summary>
    private List<(Vector2 at, string name)> Places()
    {
        var places = new List<(Vector2 at, string name)>();
        // A dungeon gives an empty list, so stepping through places does nothing there.
        if (InDungeon) return places;
        var fog = Session?.LocalClient?.GetNodeOrNull<MapFog>(Interned.Path("MapFog"));
        var world = WorldRuntime.Current;
        if (world != null)
        {
            foreach (var settlement in world.Field.Civil.Settlements)
            {
                var at = new Vector2(settlement.X, settlement.Z);
                // Without a fog node, every settlement is listed.
                if (fog == null || fog.IsRevealed(at)) places.Add((at, settlement.Name));
            }
        }
        var monoliths = MonolithLog.Current;
        if (monoliths != null)
        {
            foreach (var monolith in monoliths.Sighted)
            {
                var (mx, mz) = monolith.Centre;
                places.Add((new Vector2(mx, mz), "Monolith"));
            }
        }
        var sightings = VehicleSightings.Current;
        if (sightings != null)
        {
            foreach (var sighting in sightings.All)
            {
                // Sightings whose spec id is not known are skipped, so Get is never called with
                // it.
                if (!VehicleSpec.Has(sighting.SpecId)) continue;
                var name = VehicleSpec.Get(sighting.SpecId).Name;
                places.Add((new Vector2(sighting.Position.X, sighting.Position.Z),
                    sighting.Whole ? name : name + " wreck"));
            }
        }
        if (HomePoint() is { } home) places.Add(home);
        var from = Body != null && GodotObject.IsInstanceValid(Body)
            ? new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z)
            : Centre;
        // The list is rebuilt and re-sorted on every step, so if the player moves, the same place
        // can land at a different index.
        places.Sort((a, b) => a.at.DistanceSquaredTo(from).CompareTo(b.at.DistanceSquaredTo(from)));
        return places;
    }

    /// <summary>Step to the next / previous place from the one last picked, wrapping round.</summary>
    private void StepPlaces(int step)
    {
        var places = Places();
        if (places.Count == 0) return;
        // The last pick counts as "current" if a place lies within 1 m of it; the comparison is on
        // squared distance. If nothing matches, stepping forward starts at the nearest place and
        // stepping back starts at the farthest.
        int index = _picked is { } last ? places.FindIndex(p => p.at.DistanceSquaredTo(last) < 1) : -1;
        // PosMod wraps both ways. With 5 places, index 4 stepping +1 goes to 0, and index 0
        // stepping −1 goes to 4.
        index = index < 0 ? (step > 0 ? 0 : places.Count - 1) : Mathf.PosMod(index + step, places.Count);
        var (at, name) = places[index];
        // The label shows a 1-based position, for example "(3/7)".
        Pick(at, $"{name}  ({index + 1}/{places.Count})");
    }

    /// <summary>A fading double ring and name-plate on the picked point.</summary>
    private void DrawPicked()
    {
        if (_picked is not { } at || _pickedFor <= 0) return;
        // The ring stays fully opaque until the last 0.6 s, then fades linearly. At 0.3 s left it
        // is at half alpha.
        var fade = Mathf.Clamp(_pickedFor / 0.6f, 0f, 1f);
        var c = WorldToScreen(at);
        var ring = new Color(1f, 0.86f, 0.45f, 0.9f * fade);
        DrawArc(c, 22, 0, Mathf.Tau, 40, ring, 2, true);
        DrawArc(c, 27, 0, Mathf.Tau, 40, ring with { A = 0.35f * fade }, 1, true);
        var w = PlateWidth(_pickedName, 17);
        DrawPlate(new Vector2(c.X - w * 0.5f, c.Y - 36), _pickedName, 17);
    }

    /// <summary>Biome name + NATO grid coord at the cursor — "Unexplored" where the fog isn't
    /// lifted yet. Empty when the mouse isn't over the map.</summary>
    private string CursorPlateText(Vector2 under)
    {
        var m = GetLocalMousePosition();
        if (!new Rect2(Vector2.Zero, Size).HasPoint(m)) return string.Empty;
        var fog = GetMapFog();
        // Fogged ground reads "Unexplored". A null biome leaves only the grid reference.
        string? biome = fog != null && !fog.IsRevealed(under) ? "Unexplored" : BiomeNameAt(under);
        var grid = MilitaryGrid.LabelFor((float)under.X, (float)under.Y,
            MilitaryGrid.Tier.Tactical100m);
        return biome == null ? grid : biome + " · " + grid;
    }

    /// <summary>A plain ring-and-ticks reticle at the view centre, for the pad.</summary>
    private void DrawPadCrosshair()
    {
        var c = Size * 0.5f;
        DrawArc(c, 9, 0, Mathf.Tau, 32, Ink with { A = 0.85f }, 1.5f, true);
        foreach (var d in new[] { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right })
            DrawLine(c + d * 13, c + d * 22, Ink with { A = 0.85f }, 1.5f, true);
    }

    /// <summary>Name-plate at the cursor — the biome and the NATO coord the right-click
    /// context menu hands out.</summary>
    private void DrawCursorTooltip(string plate)
    {
        var m = PointerLocal();
        if (!new Rect2(Vector2.Zero, Size).HasPoint(m)) return;
        var w = PlateWidth(plate, 16);
        // If the plate would pass within 8 px of the right edge, it is placed left of the pointer
        // instead.
        float x = (float)(m.X + 18 + w > Size.X - 8 ? m.X - 14 - w : m.X + 18);  // flip at the right edge
        // Near the bottom, the plate is placed above the pointer instead of below it.
        float y = (float)(m.Y + 34 > Size.Y - 8 ? m.Y - 12 : m.Y + 30);          // flip above the cursor near the bottom
        DrawPlate(new Vector2(x, y), plate, 16);
    }

    private void DrawScaleBar()
    {
        // Target bar length in metres, 18% of the width. The first nice length at or above it is
        // used, falling back to 10000 m when none is large enough. At 1000 px wide and 6 m per
        // pixel, 1080 m is wanted, 2500 m is drawn, and the bar is about 417 px long.
        float desired = (float)(Size.X * 0.18f * MetresPerPixel);        // ~a fifth of the width
        float[] nice = { 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000 };
        float length = 10;
        foreach (var n in nice) { length = n; if (n >= desired) break; }
        float barPixels = length / MetresPerPixel;
        float y = (float)(Size.Y - 34), x = 20;
        DrawLine(new Vector2(x, y), new Vector2(x + barPixels, y), Rule, 2);
        DrawLine(new Vector2(x, y - 5), new Vector2(x, y + 5), Rule, 2);                 // end caps (0 m)
        DrawLine(new Vector2(x + barPixels, y - 5), new Vector2(x + barPixels, y + 5), Rule, 2); // (length m)
        var text = DistanceText.Format(length);
        DrawString(UiKit.FontHud ?? ThemeDB.FallbackFont, new Vector2(x, y + 20), text,
            fontSize: UiKit.Px(16), modulate: Ink);
    }

    private void DrawLegend()
    {
        // Two columns of 20 px rows in the bottom-right corner: the places on the left, you,
        // the waypoint and the heartbeat dots on the right.
        var font = UiKit.FontHud ?? ThemeDB.FallbackFont;
        int textPx = UiKit.Px(13);
        int notePx = UiKit.Px(12);
        float w = 394, h = 220, pad = 16;
        // The legend needs a map at least 614 × 340 px.
        if (Size.X < w + 220 || Size.Y < h + 120) return;   // no room without covering the map in the corner
        float x = (float)Size.X - w - pad, y = (float)Size.Y - h - pad;
        var rect = new Rect2(x, y, w, h);
        DrawRect(rect, LegendBg);
        DrawRect(rect, LegendBorder, false, 1);
        DrawString(font, new Vector2(x + 12, y + 9 + 11f), "LEGEND", fontSize: textPx, modulate: Ink);
        float yy = y + 9 + 22f - 4f;
        DrawLine(new Vector2(x + 12, yy), new Vector2(x + w - 12, yy), LegendBorder, 1);

        // The right column starts 192 px after the left one: 178 px for the left column plus a 14
        // px gap.
        float ix = x + 12, iw = ix + 178 + 14;
        const float rowH = 20f, slot = 20f;
        float ly = y + 9 + 22;

        // Rows sit 20 px apart. Nine rows starting 31 px below the box top end at 211 px, inside
        // the 220 px box.
        DrawLegendIconRow(font, notePx, ix, ly + 0, rowH, slot, MapIcons.ForSettlement(SettlementKind.Capital), TownInk, 16, "Capital", "· major town");
        DrawLegendIconRow(font, notePx, ix, ly + 20, rowH, slot, MapIcons.ForSettlement(SettlementKind.City), TownInk, 15, "City", "· large town");
        DrawLegendIconRow(font, notePx, ix, ly + 40, rowH, slot, MapIcons.ForSettlement(SettlementKind.Village), TownInk, 14, "Village", "· small town");
        DrawLegendIconRow(font, notePx, ix, ly + 60, rowH, slot, MapIcons.ForSettlement(SettlementKind.Homestead), TownInk, 13f, "Homestead", "· farmstead");
        DrawLegendIconRow(font, notePx, ix, ly + 80, rowH, slot, MapIcons.Get("airfield"), AirfieldInk, 15, "Airfield", "· jet runway");
        DrawLegendIconRow(font, notePx, ix, ly + 100, rowH, slot, MapIcons.Get("camp"), CampInk, 15, "Camp", "· team base");
        DrawLegendIconRow(font, notePx, ix, ly + 120, rowH, slot, MapIcons.Get("monolith"), MonolithFill, 15, "Monolith", "· ancient spire");
        DrawLegendIconRow(font, notePx, ix, ly + 140, rowH, slot, MapIcons.Get("car"), VehicleFill, 15, "Vehicle", "· working");
        DrawLegendWreckRow(font, notePx, ix, ly + 160, rowH, slot, "Wreck", "· ruined");

        // Dot colours match the watch heartbeat.
        DrawLegendArrowRow(font, notePx, iw, ly + 0, rowH, slot, "You", "· heading");
        DrawLegendDiamondRow(font, notePx, iw, ly + 20, rowH, slot, new Color(0.2f, 0.9f, 1f, 1f), "Waypoint", "· GPS");
        DrawLegendIconRow(font, notePx, iw, ly + 40, rowH, slot, MapIcons.Get("horde"), HordeFill, 15, "Horde", "· roaming");
        DrawLegendDotRow(font, notePx, iw, ly + 60, rowH, slot, WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Enemy), "Enemy", "· rival player");
        DrawLegendDotRow(font, notePx, iw, ly + 80, rowH, slot, WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Zombie), "Zombie", "· undead");
        DrawLegendDotRow(font, notePx, iw, ly + 100, rowH, slot, WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Predator), "Predator", "· wolf, husky");
        DrawLegendDotRow(font, notePx, iw, ly + 120, rowH, slot, WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Animal), "Wildlife", "· cow, deer…");
        DrawLegendDotRow(font, notePx, iw, ly + 140, rowH, slot, WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Ally), "Ally", "· teammate");
    }

    private void DrawLegendIconRow(Font font, int textPx, float x, float y, float rowH, float iconSlot,
                                   Texture2D icon, Color tint, float iconSide, string name, string note)
    {
        var c = new Vector2(x + iconSlot * 0.5f, y + rowH * 0.5f);
        DrawIcon(icon, c, iconSide, tint, 0f);
        DrawLegendText(font, textPx, x + iconSlot + 6, y, rowH, name, note);
    }

    /// <summary>A vehicle with the smashed-marker overlay on it.</summary>
    private void DrawLegendWreckRow(Font font, int textPx, float x, float y, float rowH, float iconSlot,
                                    string name, string note)
    {
        var c = new Vector2(x + iconSlot * 0.5f, y + rowH * 0.5f);
        DrawIcon(MapIcons.Get("car"), c, 15, WreckFill, 0f);
        // The smashed overlay is offset by a quarter of the 15 px car icon, 3.75 px, toward the
        // bottom right.
        DrawIcon(MapIcons.Get("wreck"), c + Vector2.One * 15 * 0.25f, 8.25f, new Color(0.95f, 0.3f, 0.24f, 1f), 0f);
        DrawLegendText(font, textPx, x + iconSlot + 6, y, rowH, name, note);
    }

    private void DrawLegendArrowRow(Font font, int textPx, float x, float y, float rowH, float iconSlot,
                                    string name, string note)
    {
        var c = new Vector2(x + iconSlot * 0.5f, y + rowH * 0.5f);
        _legendPoly4[0] = c + new Vector2(0, -6.5f);
        _legendPoly4[1] = c + new Vector2(4.03f, 3.9f);
        _legendPoly4[2] = c + new Vector2(0, 1.43f);
        _legendPoly4[3] = c + new Vector2(-4.03f, 3.9f);
        DrawColoredPolygon(_legendPoly4, MarkerFill);
        // The outline repeats the first vertex to close the shape. Both buffers are reused instead
        // of being allocated every frame.
        _legendPoly5[0] = _legendPoly4[0];
        _legendPoly5[1] = _legendPoly4[1];
        _legendPoly5[2] = _legendPoly4[2];
        _legendPoly5[3] = _legendPoly4[3];
        _legendPoly5[4] = _legendPoly4[0];
        DrawPolyline(_legendPoly5, MarkerEdge, 1.2f, true);
        DrawLegendText(font, textPx, x + iconSlot + 6, y, rowH, name, note);
    }

    private void DrawLegendDiamondRow(Font font, int textPx, float x, float y, float rowH, float iconSlot,
                                      Color colour, string name, string note)
    {
        var c = new Vector2(x + iconSlot * 0.5f, y + rowH * 0.5f);
        _legendPoly4[0] = c + new Vector2(0f, -5.5f);
        _legendPoly4[1] = c + new Vector2(5.5f, 0f);
        _legendPoly4[2] = c + new Vector2(0f, 5.5f);
        _legendPoly4[3] = c + new Vector2(-5.5f, 0f);
        DrawColoredPolygon(_legendPoly4, colour);
        _legendPoly5[0] = _legendPoly4[0];
        _legendPoly5[1] = _legendPoly4[1];
        _legendPoly5[2] = _legendPoly4[2];
        _legendPoly5[3] = _legendPoly4[3];
        _legendPoly5[4] = _legendPoly4[0];
        DrawPolyline(_legendPoly5, Colors.Black, 1.2f, true);
        DrawLegendText(font, textPx, x + iconSlot + 6, y, rowH, name, note);
    }

    private void DrawLegendDotRow(Font font, int textPx, float x, float y, float rowH, float iconSlot,
                                  Color colour, string name, string note)
    {
        var c = new Vector2(x + iconSlot * 0.5f, y + rowH * 0.5f);
        DrawCircle(c, 4.5f, Colors.Black with { A = 0.7f });
        DrawCircle(c, 3.5f, colour);
        DrawLegendText(font, textPx, x + iconSlot + 6, y, rowH, name, note);
    }

    /// <summary>Legend text: the label in the dialog ink, the hint clause right after it in the
    /// fainter grey.</summary>
    private void DrawLegendText(Font font, int textPx, float x, float y, float rowH,
                                string name, string note)
    {
        // The text baseline sits 0.36 of the font size below the row centre, which roughly centres
        // the cap height in the row.
        float baseline = y + rowH * 0.5f + textPx * 0.36f;
        DrawString(font, new Vector2(x, baseline), name, fontSize: textPx, modulate: Ink);
        float width = (float)font.GetStringSize(name, fontSize: textPx).X;
        // The note starts 5 px after the measured width of the label.
        DrawString(font, new Vector2(x + width + 5, baseline), note, fontSize: textPx, modulate: Faint);
    }
}
