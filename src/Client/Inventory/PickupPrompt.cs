using System.Linq;
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The prompt shown while a grounded item or a station is within reach.
///
/// A grounded item always beats a station. A station is offered only when the
/// crosshair is on it, found with a ray rather than by searching nearby builds.
/// Mouse filtering stays off so the label can never steal a click from the
/// thing it is advertising.
/// </summary>
public sealed partial class PickupPrompt : Control
{
    private PanelContainer _frame;
    private Label _label;

    /// <summary>The body the prompt reads reach from and raycasts from.</summary>
    public required PlayerController Body { get; init; }

    /// <summary>The drop id on offer, or zero when nothing on the ground is in
    /// reach.</summary>
    public int Offered { get; private set; }

    /// <summary>The station id on offer, or null when the thing in reach is an
    /// item rather than a station.</summary>
    public string OfferedStationId { get; private set; }

    /// <summary>Where that station sits.</summary>
    public Vector3 OfferedStationPosition { get; private set; }

    /// <summary>Whether the station on offer is a respawn point.</summary>
    public bool OfferedStationIsRespawn { get; private set; }

    public override void _Ready()
    {
        UiKit.Fill(this);
        Theme       = InventoryTheme.ThemeInventory;
        // The root, frame and label all ignore the mouse. Any one catching it would block clicks
        // on the world behind.
        MouseFilter = MouseFilterEnum.Ignore;

        _frame = InventoryTheme.Frame(8, false);
        _frame.MouseFilter = MouseFilterEnum.Ignore;
        _frame.Visible     = false;
        AddChild(_frame);

        _label = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryReadout");
        if (UiKit.FontHud != null) _label.AddThemeFontOverride("font", UiKit.FontHud);
        _label.AddThemeFontSizeOverride("font_size", 17);
        _label.MouseFilter = MouseFilterEnum.Ignore;
        _frame.AddChild(_label);
    }

    public override void _Process(double delta)
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        // Every other offer is read first, so the HUD sees it whichever line is shown.
        var offer = ReadOffers(camera, out var dismantle);

        if (SuppressPickups(Body.IsSprinting, Body.Medium, Body.IsParachuting))
        {
            Offered = 0;
            OfferedStationId = null;
            _frame.Visible = false;
            return;
        }

        // Drops are searched within 3 m of the body, excluding the body's own collider.
        bool directHit = false;
        DroppedItem nearest = DropField.Current is { } drops
            ? drops.Targeted(camera, Body.GlobalPosition, out directHit, 3f, Body.GetRid())
            : null;
        BuildPiece station = FindTargetedStation(
            camera, Body.GlobalPosition, Body.GetRid(), 4f);
        bool aimedBuild = station != null || OfferedDoor > 0 || OfferedChest > 0 || OfferedTotem > 0
            || OfferedBuildPiece > 0;

        // A targeted drop wins unless a build piece is aimed at, which it beats only per
        // DropBeatsAimedBuild. The station lookup below runs only when no drop is offered.
        if (nearest != null && (!aimedBuild || DropBeatsAimedBuild(Body.HoldingHammer, directHit)))
        {
            int id = nearest.DropId;
            Offered = id;
            // The station fields are cleared so that a drop and a station are never both on offer.
            OfferedStationId = null;
            _frame.Visible = true;
            _label.Text = $"E  {nearest.Stack.Label}";
            _label.AddThemeColorOverride("font_color", nearest.Stack.Definition.RarityColour);
            // ResetSize runs before positioning, because PositionPrompt centres using the frame's
            // new size.
            _frame.ResetSize();
            PositionPrompt(camera, nearest.GlobalPosition, nearest.Stack.Definition.WorldSize.Y);
            return;
        }

        // Only the thing under the crosshair, and only within reach.
        ItemDefinition def = station != null && ItemDatabase.Has(station.ItemId)
            ? ItemDatabase.Get(station.ItemId) : null;

        // Only a piece whose item definition has a non-empty StationId counts as a station. Other
        // build pieces clear the prompt.
        // The interact key takes a station after every other offer; the station beats the dismantle line.
        if (def is { StationId.Length: > 0 } && offer is null)
        {
            Offered            = 0;
            OfferedStationId   = def.StationId;
            OfferedStationPosition = station.Position;
            // The position and respawn flag are written only here, so they are meaningful only
            // while OfferedStationId is non-null.
            OfferedStationIsRespawn = def.Tags.Contains("respawn");
            _frame.Visible = true;
            _label.Text = $"E  Use {def.DisplayName}";
            _label.AddThemeColorOverride("font_color", InventoryTheme.Warn);
            _frame.ResetSize();
            PositionPrompt(camera, station.GlobalPosition, def.WorldSize.Y);
            return;
        }

        Offered          = 0;
        OfferedStationId = null;
        // The dismantle line, the middle button's, beats what the interact key does.
        if ((dismantle ?? offer) is { Text: not null } shown)
        {
            _frame.Visible = true;
            _label.Text = shown.Text;
            _label.AddThemeColorOverride("font_color", InventoryTheme.Ink);
            _frame.ResetSize();
            PositionPrompt(camera, shown.At, 0.3f);
            return;
        }
        _frame.Visible = false;
    }

    /// <summary>The kinds of nearby thing that compete for the interact key when none is aimed at.</summary>
    public enum NearThing { None, Note, Spire, Vehicle }

    /// <summary>The nearest of a note, a spire and a vehicle in reach (null distances are out of
    /// reach). A tie keeps the order note, spire, vehicle.</summary>
    public static NearThing Nearest(float? note, float? spire, float? vehicle)
    {
        var best = NearThing.None;
        float bestDistance = float.MaxValue;
        if (note is { } n && n < bestDistance) { best = NearThing.Note; bestDistance = n; }
        if (spire is { } s && s < bestDistance) { best = NearThing.Spire; bestDistance = s; }
        if (vehicle is { } v && v < bestDistance) { best = NearThing.Vehicle; }
        return best;
    }

    /// <summary>Pickup prompts hide while sprinting on foot or in the air, while flying and while
    /// parachuting; walking, an ordinary jump and swimming leave them shown.</summary>
    public static bool SuppressPickups(bool sprinting, PlayerController.MovementMedium medium, bool parachuting) =>
        parachuting || medium == PlayerController.MovementMedium.Fly
        || (sprinting && medium is PlayerController.MovementMedium.Ground or PlayerController.MovementMedium.Air);

    /// <summary>Whether a drop takes the interact key over an aimed build piece: only bare-handed, and
    /// only when the crosshair is on the drop itself.</summary>
    public static bool DropBeatsAimedBuild(bool holdingHammer, bool directHit) => !holdingHammer && directHit;

    /// <summary>The floating inspect card shows in repair/inspect mode, when no blueprint is being placed.</summary>
    public static bool ShowBuildInspectCard(string blueprint) => string.IsNullOrEmpty(blueprint);

    /// <summary>Centres the prompt over the offered object, so it reads as
    /// belonging to that object rather than floating where it happens to fit.
    /// Falls back to a fixed spot below the screen centre when the object is
    /// behind the camera.</summary>
    private void PositionPrompt(Camera3D camera, Vector3 worldPos, float objectHeight)
    {
        Vector2 viewport = GetViewportRect().Size;
        if (camera != null && !camera.IsPositionBehind(worldPos))
        {
            // Sit just above the object's own head, not well above it.
            float lift        = Mathf.Clamp(objectHeight * 0.5f + 0.12f, 0.15f, 1.2f);
            Vector3 above     = worldPos + Vector3.Up * lift;
            Vector2 onScreen  = camera.UnprojectPosition(above);
            _frame.Position   = new Vector2(
                Mathf.Clamp(onScreen.X - _frame.Size.X * 0.5f, 10, viewport.X - _frame.Size.X - 10),
                Mathf.Clamp(onScreen.Y - _frame.Size.Y - 6,    10, viewport.Y - _frame.Size.Y - 10));
        }
        else
        {
            // The frame is centred horizontally and placed 90 px below the middle of the screen.
            _frame.Position = new Vector2((viewport.X - _frame.Size.X) * 0.5f, viewport.Y * 0.5f + 90);
        }
    }

    /// <summary>The build piece under the crosshair, matched to the given
    /// reach. Null when nothing is aimed at or the thing aimed at is out of
    /// reach.</summary>
    private static BuildPiece FindTargetedStation(Camera3D camera, Vector3 playerPos,
                                                  Rid excludeRid, float reach = 4f)
    {
        if (camera == null) return null;
        PhysicsDirectSpaceState3D space = camera.GetWorld3D()?.DirectSpaceState;
        if (space == null) return null;

        Vector3 origin   = camera.GlobalPosition;
        // A Godot camera looks down its local -Z axis.
        Vector3 forward  = -camera.GlobalTransform.Basis.Z.Normalized();
        var exclude      = new Godot.Collections.Array<Rid>();
        if (excludeRid.IsValid) exclude.Add(excludeRid);

        PhysicsRayQueryParameters3D query = PhysicsRayQueryParameters3D.Create(
            origin, origin + forward * (reach + 2.0f), 64u, exclude);

        Godot.Collections.Dictionary hit = space.IntersectRay(query);
        if (hit.Count <= 0) return null;
        if (!hit.TryGetValue("collider", out Variant col)) return null;

        // Reach is measured from the player's body, not the camera. The first thing the ray hits
        // must itself be the BuildPiece.
        if (col.AsGodotObject() is BuildPiece piece &&
            piece.GlobalPosition.DistanceSquaredTo(playerPos) <= reach * reach)
            return piece;

        return null;
    }
}
