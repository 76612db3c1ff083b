using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Towns;
using static Zalteno.Core.World.Roots.DungeonDoors;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Everything besides drops and stations that the interact keys can act on: what the crosshair
/// rests on within reach (doors, chests, totems, furniture, settlement doors, town and build pieces,
/// code pads and clues, vehicles), and what stands close to the body (spires, notes, camp tents,
/// lift buttons, mount points, forage and berry bushes). The session HUD reads these each frame and
/// sends the matching request when a key is pressed.
/// </summary>
public sealed partial class PickupPrompt
{
    /// <summary>What the reload key does at an adjacent vehicle.</summary>
    public enum VehicleSecondary { None, Refuel, Patch }

    /// <summary>What holding the mount key does at a vehicle's mount point: <see cref="Fit"/> bolts
    /// on a carried item the point takes; <see cref="Mount"/> takes the fitted one off and stows it.</summary>
    public enum MountAction { None, Mount, Fit }

    /// <summary>The offers in the order the session HUD's interact key tries them (a drop before all,
    /// a station after all), so the prompt names the one the key acts on. Dismantle is the middle
    /// button's line, kept apart.</summary>
    private enum Act { Door, Chest, CampStore, Totem, Lift, Compartment, Bed, Chair, Stove, Spire, CodePad, Clue, Gate, Note, SettlementDoor, Vehicle, Forage, Berries, Dismantle }

    private const float AimReach = 4f;
    private const float VehicleReach = 3.5f;
    private const float LiftReach = 1.6f;
    private const float MountReach = 2.5f;

    public int OfferedDoor { get; private set; }
    public BuildPiece OfferedDoorPiece { get; private set; }
    public int OfferedChest { get; private set; }
    /// <summary>The team of the camp whose tent store is in reach; zero for none.</summary>
    public int OfferedCampStore { get; private set; }
    public int OfferedTotem { get; private set; }
    /// <summary>The settlement building whose stove is aimed at; zero for none.</summary>
    public int OfferedStove { get; private set; }
    public Car OfferedLiftCar { get; private set; }
    public Car.LiftButton OfferedLiftButton { get; private set; }
    public long OfferedCompartment { get; private set; }
    public FurnitureCompartment OfferedCompartmentNode { get; private set; }
    public long OfferedBed { get; private set; }
    public long OfferedChair { get; private set; }
    /// <summary>A spire in reach that is not attuned yet.</summary>
    public RootNode? OfferedSpire { get; private set; }
    /// <summary>An attuned spire in reach, whose gate leads on.</summary>
    public RootNode? OfferedGate { get; private set; }
    /// <summary>The spire in reach, attuned or not.</summary>
    public RootNode? ShownSpire { get; private set; }
    public DungeonCodePadNode OfferedCodePad { get; private set; }
    public DungeonClueNode OfferedClue { get; private set; }
    public NotePlacement? OfferedNote { get; private set; }
    public long OfferedSettlementDoor { get; private set; }
    public SettlementDoor OfferedSettlementDoorNode { get; private set; }
    public Vehicle OfferedVehicle { get; private set; }
    /// <summary>The free seat of <see cref="OfferedVehicle"/> to take; -1 for none.</summary>
    public int OfferedSeat { get; private set; } = -1;
    public VehicleSecondary OfferedVehicleSecondary { get; private set; }
    public long? OfferedForage { get; private set; }
    public BerryPlacement? OfferedBush { get; private set; }
    /// <summary>The aimed build piece a hammer would take down; zero for none.</summary>
    public int OfferedDismantle { get; private set; }
    /// <summary>The aimed town piece a hammer would take down; -1 for none.</summary>
    public long OfferedTownDismantle { get; private set; } = -1;
    /// <summary>Set by the HUD while the dismantle key is held.</summary>
    public float DismantleProgress { get; set; }
    /// <summary>The mount point of <see cref="OfferedVehicle"/> in reach; -1 for none.</summary>
    public int OfferedMount { get; private set; } = -1;
    public MountAction OfferedMountAction { get; private set; }
    /// <summary>Set by the HUD while the mount key is held.</summary>
    public float MountProgress { get; set; }
    /// <summary>The aimed build piece, for the glow; zero for none.</summary>
    public int OfferedBuildPiece { get; private set; }
    /// <summary>The aimed town piece, for the glow; -1 for none.</summary>
    public long OfferedTownPiece { get; private set; } = -1;
    /// <summary>How well the aimed build or town piece is held up, 0–1.</summary>
    public float OfferedBuildSupport { get; private set; }
    /// <summary>The aimed thing to glow when it is neither a build nor a town piece.</summary>
    public Node3D OfferedGlowNode { get; private set; }

    /// <summary>Reads every offer afresh and returns the line to show for the one the interact key
    /// acts on, with the place to show it, or null when nothing is on offer; a null line where the key
    /// acts with nothing to say. The dismantle line comes apart, as <paramref name="dismantle"/>.</summary>
    private (string Text, Vector3 At)? ReadOffers(Camera3D camera, out (string Text, Vector3 At)? dismantle)
    {
        ClearOffers();
        Vector3 from = Body.GlobalPosition;
        (string Text, Vector3 At)? shown = null, hint = null;
        Act first = default;
        void Show(Act act, string text, Vector3 at)
        {
            if (act == Act.Dismantle) hint ??= (text, at);
            else if (shown is null || act < first) (first, shown) = (act, (text, at));
        }

        // What the crosshair rests on, within reach of the body.
        if (camera?.GetWorld3D()?.DirectSpaceState is { } space)
        {
            Vector3 eye = camera.GlobalPosition;
            Vector3 ahead = eye - camera.GlobalTransform.Basis.Z.Normalized() * (AimReach + 2f);
            var hit = Rays.Cast(space, eye, ahead, uint.MaxValue, Body.GetRid());
            if (hit.Collided && hit.Position.DistanceTo(from) <= AimReach)
                ReadAimed(hit, Show);
        }

        // What stands close to the body.
        foreach (var pad in DungeonCodePadNode.Active)
            if (!pad.IsUnlocked && pad.GlobalPosition.DistanceTo(from) <= DungeonCodePadNode.Reach)
            {
                OfferedCodePad = pad;
                OfferedGlowNode ??= pad;
                Show(Act.CodePad, "E  Enter the vault cipher", pad.GlobalPosition);
                break;
            }
        foreach (var clue in DungeonClueNode.Active)
            if (clue.GlobalPosition.DistanceTo(from) <= DungeonClueNode.Reach)
            {
                OfferedClue = clue;
                OfferedGlowNode ??= clue;
                Show(Act.Clue, $"E  Read the cipher clue  {clue.DisplayCode}", clue.GlobalPosition);
                break;
            }

        if (RootField.Current is { } roots && roots.TryFindNear(from, out RootNode spire))
        {
            ShownSpire = spire;
            if (roots.IsAttuned(spire.Id)) { OfferedGate = spire; Show(Act.Gate, "E  Open the spire's gate", spire.Position); }
            else { OfferedSpire = spire; Show(Act.Spire, "E  Attune to the spire", spire.Position); }
        }

        if (NoteField.Nearest(from) is { } note)
        {
            OfferedNote = note;
            Show(Act.Note, "E  Read the note", note.Position);
        }

        if (WorldRuntime.Current is { } world)
            foreach (CampSite camp in CampSites.Of(world.Field))
                if (camp.Team > 0 && from.DistanceTo(CampSites.Tent(camp)) <= BuildField.TentReach)
                {
                    OfferedCampStore = camp.Team;
                    Show(Act.CampStore, "E  Open the tent store", CampSites.Tent(camp));
                    break;
                }

        ReadVehicle(camera, from, Show);

        if (BushCutField.Current?.NearestForage(from, camera?.GlobalPosition,
                camera is null ? default : -camera.GlobalTransform.Basis.Z) is { } forage)
        {
            OfferedForage = forage.Id;
            Show(Act.Forage, forage.IsMushroom ? "E  Pick the mushrooms" : "E  Forage", forage.At);
        }
        if (BerryField.Current?.Reachable(from) is { } bush)
        {
            OfferedBush = bush;
            Show(Act.Berries, "E  Pick berries", bush.Position);
        }
        dismantle = hint;
        return shown;
    }

    /// <summary>Sorts the aimed collider into the offer it makes.</summary>
    private void ReadAimed(RayHit hit, System.Action<Act, string, Vector3> show)
    {
        Vector3 at = hit.Position;
        switch (hit.Collider)
        {
            case BuildPiece piece:
            {
                var item = ItemDatabase.Has(piece.ItemId) ? ItemDatabase.Get(piece.ItemId) : null;
                if (Body.HoldingHammer)
                {
                    OfferedBuildPiece = piece.PieceId;
                    OfferedDismantle = piece.PieceId;
                    OfferedBuildSupport = BuildField.Current?.SupportOf(piece.PieceId) ?? 1f;
                    show(Act.Dismantle, $"MIDDLE-CLICK  Dismantle {item?.DisplayName ?? piece.ItemId}", at);
                }
                else if (piece.IsDoor)
                {
                    OfferedDoor = piece.PieceId;
                    OfferedDoorPiece = piece;
                    show(Act.Door, piece.IsOpen ? "E  Close" : "E  Open", at);
                }
                else if (ClaimField.IsTotem(piece.ItemId))
                {
                    OfferedTotem = piece.PieceId;
                    show(Act.Totem, "E  Tend the totem", at);
                }
                else if (item is not null && item.Tags.Contains("storage"))
                {
                    OfferedChest = piece.PieceId;
                    show(Act.Chest, $"E  Open {item.DisplayName}", at);
                }
                break;
            }
            case FurnitureCompartment compartment:
                OfferedCompartment = compartment.CompartmentId;
                OfferedCompartmentNode = compartment;
                show(Act.Compartment, compartment.IsOpen ? $"E  Close the {compartment.Noun.ToLowerInvariant()}" : $"E  Open the {compartment.Noun.ToLowerInvariant()}", at);
                break;
            case FurnitureBed bed:
                OfferedBed = bed.BedId;
                OfferedGlowNode = bed;
                show(Act.Bed, "E  Sleep", at);
                break;
            case FurnitureChair chair:
                OfferedChair = chair.ChairId;
                OfferedGlowNode = chair;
                show(Act.Chair, "E  Sit", at);
                break;
            case SettlementDoor door:
                OfferedSettlementDoor = door.DoorId;
                OfferedSettlementDoorNode = door;
                show(Act.SettlementDoor, door.IsOpen ? "E  Close" : "E  Open", at);
                break;
            case DungeonCodePadNode pad when !pad.IsUnlocked:
                OfferedCodePad = pad;
                OfferedGlowNode = pad;
                show(Act.CodePad, "E  Enter the vault cipher", at);
                break;
            case DungeonClueNode clue:
                OfferedClue = clue;
                OfferedGlowNode = clue;
                show(Act.Clue, $"E  Read the cipher clue  {clue.DisplayCode}", at);
                break;
            case GodotObject other when TownDamageField.TryKeyOf(other, hit.Shape, out long key):
            {
                if (Body.HoldingHammer)
                {
                    OfferedTownPiece = key;
                    OfferedTownDismantle = key;
                    var current = TownDamageField.Current;
                    OfferedBuildSupport = current is null || !TownDamageField.TryPiece(key, out _, out _, out var held)
                        ? 1f : Mathf.Clamp(current.HealthOf(key) / TownDamageField.MaxHealthOf(held), 0f, 1f);
                    show(Act.Dismantle, "MIDDLE-CLICK  Dismantle", at);
                }
                else if (TownDamageField.TryPiece(key, out var building, out _, out var item)
                    && item.Id.Contains("stove"))
                {
                    OfferedStove = building.Id;
                    show(Act.Stove, "E  Tend the stove", at);
                }
                break;
            }
        }
    }

    /// <summary>The vehicle beside the body: a free seat, the reload key's refuel or patch, a lift
    /// button and a mount point.</summary>
    private void ReadVehicle(Camera3D camera, Vector3 from, System.Action<Act, string, Vector3> show)
    {
        if (VehicleField.Current?.Nearest(from, VehicleReach) is not { } vehicle)
            return;
        OfferedVehicle = vehicle;
        var record = vehicle.Record;

        if (vehicle.NearestFreeSeat(from, VehicleReach, camera?.GlobalPosition,
                camera is null ? null : -camera.GlobalTransform.Basis.Z) is { } seat)
        {
            OfferedSeat = seat.Index;
            show(Act.Vehicle, $"E  {seat.Label}", vehicle.GlobalPosition);
        }
        else if (!record.IsRepaired)
        {
            show(Act.Vehicle, $"E  Repair the {record.Spec.Name}", vehicle.GlobalPosition);
        }
        else
        {
            // The key takes the vehicle and does nothing, so nothing after it is named.
            show(Act.Vehicle, null, vehicle.GlobalPosition);
        }

        // The reload key serves the tank first, then the body, as the authority checks them.
        if (record.IsRepaired && record.Spec.FuelCapacity > 0f && record.Fuel < record.Spec.FuelCapacity - 0.5f)
            OfferedVehicleSecondary = VehicleSecondary.Refuel;
        else if (record.IsRepaired && record.Health < 0.999f)
            OfferedVehicleSecondary = VehicleSecondary.Patch;

        if (vehicle is Car car)
        {
            float best = LiftReach;
            foreach (var control in car.LiftControls)
            {
                float distance = (car.GlobalTransform * control.Position).DistanceTo(from);
                if (distance > best) continue;
                best = distance;
                OfferedLiftCar = car;
                OfferedLiftButton = control.Button;
            }
            if (OfferedLiftCar is not null)
                show(Act.Lift, $"E  {car.LiftLabel(OfferedLiftButton)}", car.GlobalPosition);
        }

        var mounts = record.Spec.Mounts;
        float nearest = MountReach;
        for (int i = 0; i < mounts.Count; i++)
        {
            if (vehicle.FindChild(mounts[i].Anchor, true, false) is not Node3D anchor)
                continue;
            float distance = anchor.GlobalPosition.DistanceTo(from);
            if (distance > nearest) continue;
            nearest = distance;
            OfferedMount = i;
        }
        if (OfferedMount >= 0)
        {
            string accepts = mounts[OfferedMount].Accepts;
            OfferedMountAction = record.MountedAt(OfferedMount).Length > 0 ? MountAction.Mount
                : Body.GetNodeOrNull<PlayerInventory>("Inventory") is { } bag
                    && bag.Main.Stacks.Any(s => !s.IsEmpty && s.Definition.Tags.Contains(accepts))
                    ? MountAction.Fit : MountAction.None;
        }
    }

    private void ClearOffers()
    {
        OfferedDoor = OfferedChest = OfferedCampStore = OfferedTotem = OfferedStove = 0;
        OfferedDoorPiece = null;
        OfferedLiftCar = null;
        OfferedLiftButton = default;
        OfferedCompartment = OfferedBed = OfferedChair = OfferedSettlementDoor = 0;
        OfferedCompartmentNode = null;
        OfferedSettlementDoorNode = null;
        OfferedSpire = OfferedGate = ShownSpire = null;
        OfferedCodePad = null;
        OfferedClue = null;
        OfferedNote = null;
        OfferedVehicle = null;
        OfferedSeat = -1;
        OfferedVehicleSecondary = VehicleSecondary.None;
        OfferedForage = null;
        OfferedBush = null;
        OfferedDismantle = 0;
        OfferedTownDismantle = -1;
        OfferedMount = -1;
        OfferedMountAction = MountAction.None;
        OfferedBuildPiece = 0;
        OfferedTownPiece = -1;
        OfferedBuildSupport = 0f;
        OfferedGlowNode = null;
    }
}
