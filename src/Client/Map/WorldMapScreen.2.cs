using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The open world map. A panel over the scene: the ground, every other player, a scale bar, and
/// the player's own marker. Drag or scroll to look around; the zoom it was left at is remembered
/// the next time it opens.
/// </summary>
public sealed partial class WorldMapScreen : MapView
{
    private const float MaxScale = 48f;
    private const float DefaultScale = 6f;
    private const float MarkerSize = 13f;

    private static readonly float MinScale = FinestScale;
    private static readonly Color Curtain = new Color(0.03f, 0.04f, 0.05f, 0.92f);
    private static readonly Color Ink = new Color(0.9f, 0.91f, 0.93f, 1f);
    private static readonly Color Faint = new Color(0.62f, 0.65f, 0.7f, 1f);
    private static readonly Color Rule = new Color(0.85f, 0.87f, 0.9f, 0.45f);

    private Label _readout;
    private bool _dragging;
    private Vector2 _dragFrom;
    private Vector2 _dragCentre;

    /// <summary>The terrain the map shows.</summary>
    public required TerrainField Field { get; init; }

    /// <summary>Called to close the map.</summary>
    public required Action OnClose { get; init; }

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        // A saved scale of zero or less counts as never saved. Any other value is clamped, so one
        // saved outside the range still opens in bounds.
        MetresPerPixel = GameSettings.WorldMapScale > 0
            ? Math.Clamp(GameSettings.WorldMapScale, MinScale, MaxScale) : DefaultScale;
        Centre = GodotObject.IsInstanceValid(Body) ? new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z) : Vector2.Zero;

        _readout = new Label { Name = "Readout", MouseFilter = MouseFilterEnum.Ignore, ThemeTypeVariation = "InventoryReadout" };
        if (UiKit.FontHud != null)
        {
            _readout.AddThemeFontOverride("font", UiKit.FontHud);
        }
        _readout.AddThemeColorOverride("font_color", Faint);
        _readout.Position = new Vector2(18, 14);
        AddChild(_readout);
        GrabFocus();
    }

    public override void _ExitTree()
    {
        // Remember the zoom the map was left at. This is the one place that sees every way the map
        // closes.
        if (GameSettings.WorldMapScale == MetresPerPixel)
        {
            return;
        }
        GameSettings.WorldMapScale = MetresPerPixel;
        GameSettings.Save();
    }

    /// <summary>
    /// Redraws every frame, so the player's marker and the cursor readout follow movement without
    /// any input event.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wheelUp:
                ZoomAbout(wheelUp.Position, 0.8f);
                AcceptEvent();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wheelDown:
                ZoomAbout(wheelDown.Position, ZoomStep);
                AcceptEvent();
                break;
            // Both press and release land here: a release clears the drag, and its position and
            // centre go unused.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } grab:
                _dragging = grab.Pressed;
                _dragFrom = grab.Position;
                _dragCentre = Centre;
                AcceptEvent();
                break;
            case InputEventMouseMotion { Position: var at } when _dragging:
                // Grabbing the map moves the map under the hand.
                Centre = _dragCentre - (at - _dragFrom) * MetresPerPixel;
                AcceptEvent();
                break;
        }
    }

    public void ZoomBy(float factor)
    {
        // Zoom about where the cursor is, so the place you are looking at stays under it.
        Vector2 local = GetLocalMousePosition();
        // When the cursor is off the map, as with a key press, the zoom holds the centre of the
        // screen instead.
        ZoomAbout(new Rect2(Vector2.Zero, Size).HasPoint(local) ? local : Size * 0.5f, factor);
    }

    private void ZoomAbout(Vector2 screen, float factor)
    {
        Vector2 held = ScreenToWorld(screen);
        // Clamping before recentring keeps the held point under the cursor even when the zoom hits
        // a limit: at 48 a further step out leaves the scale at 48, so the centre works out
        // unchanged.
        MetresPerPixel = Math.Clamp(MetresPerPixel * factor, MinScale, MaxScale);
        // Solves ScreenToWorld backwards for the centre at the new scale, so the world point that
        // was under the screen position stays there.
        Centre = held - (screen - Size * 0.5f) * MetresPerPixel;
    }

    public override void _Draw()
    {
        // One darkening behind the map.
        DrawRect(new Rect2(Vector2.Zero, Size), Curtain);
        DrawGround();
        DrawPeers(MarkerSize, true, true);

        // On top of all of it: the player, so the other players do not hide the arrow that says
        // where you are - and an arrow at the edge, when you are outside the part on screen.
        if (GodotObject.IsInstanceValid(Body))
        {
            Vector3 at = Body.GlobalPosition;
            DrawMarkerOrEdge(new Vector2(at.X, at.Z), Body.ModelYaw, MarkerSize, 7.8f, null, out _);
        }
        DrawScaleBar();

        Vector2 cursor = ScreenToWorld(GetLocalMousePosition());
        _readout.Text = $"{Field.Preset.Title}   seed {Field.Seed}\n"
            + $"cursor {cursor.X:0} , {cursor.Y:0}\n{MetresPerPixel:0.0} m per pixel\n"
            + "drag to pan · wheel or + / − to zoom · M or Esc to close";
    }

    private void DrawScaleBar()
    {
        // A round distance about a fifth of the width, drawn in metres.
        float target = Size.X * 0.18f * MetresPerPixel;
        float metres = 10;
        // The loop takes the first entry at least as long as the target. If none is, it ends on
        // the last entry, so past 10 km the bar may run wider than the screen.
        foreach (float nice in new float[] { 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000 })
        {
            metres = nice;
            if (nice >= target)
            {
                break;
            }
        }
        float pixels = metres / MetresPerPixel;
        float y = Size.Y - 34, x = 20;
        DrawLine(new Vector2(x, y), new Vector2(x + pixels, y), Rule, 2);
        DrawLine(new Vector2(x, y - 5), new Vector2(x, y + 5), Rule, 2);
        DrawLine(new Vector2(x + pixels, y - 5), new Vector2(x + pixels, y + 5), Rule, 2);
        string label = metres >= 1000 ? $"{metres / 1000:0.#} km" : $"{metres:0} m";
        DrawString(UiKit.FontHud ?? ThemeDB.FallbackFont, new Vector2(x, y + 20), label,
            HorizontalAlignment.Left, -1, 16, Ink);
    }
}
