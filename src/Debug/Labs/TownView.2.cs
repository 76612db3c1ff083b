using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// A look at one settlement. The player is stood outside it and the camera is set back far enough
/// that the whole of the place is in the frame.
///
/// <see cref="FramedHouse"/> names a building inside it: the camera then stands in front of that one
/// instead.
/// </summary>
public sealed partial class TownView : Node
{
    public required PlayerController Player { get; init; }

    public SettlementKind Kind { get; init; } = SettlementKind.Capital;
    public static int FramedHouse { get; private set; } = -1;

    /// <summary>Which building type inside it should be framed. Null looks at the whole place.</summary>
    public string? House { get; init; }

    private Camera3D? _eye;
    private Vector3 _from;
    private Vector3 _to;

    public override void _Ready()
    {
        var world = WorldRuntime.Current;
        if (world is null) { QueueFree(); return; }

        Settlement? town = null;
        var best = float.MaxValue;
        foreach (var candidate in world.Field.Civil.Settlements)
        {
            // Squared distance from the world origin; the square root is skipped since only the
            // order matters. A settlement at (30, 40) scores 2500.
            var distance = candidate.X * candidate.X + candidate.Z * candidate.Z;
            // A strict less-than keeps the first settlement seen when two tie.
            if (candidate.Kind != Kind || distance >= best) continue;
            best = distance;
            town = candidate;
        }
        if (town is null) { GD.PrintErr($"TOWNVIEW no {Kind}"); QueueFree(); return; }

        var ground = world.HeightAt(town.X, town.Z);
        Player.GlobalPosition = new Vector3(town.X + 6f, ground + 2f, town.Z + 6f);
        Player.Velocity = Vector3.Zero;

        if (House is not null)
        {
            FrameHouse(world, town);
            return;
        }

        var homestead = Kind == SettlementKind.Homestead;
        var standBack = homestead ? 22f : 110f;
        _from = new Vector3(town.X + standBack, ground + (homestead ? 12f : 60f), town.Z + standBack);
        _to = new Vector3(town.X, ground + (homestead ? 1f : 8f), town.Z);

        _eye = new Camera3D { Far = 32000f, Fov = 70f };
        AddChild(_eye);

        GD.Print($"TOWNVIEW {town} with {world.Field.Civil.BuildingsOf(town).Count} buildings");
    }

    /// <summary>Stands the player in front of the named building and points the camera at it.</summary>
    private void FrameHouse(WorldRuntime world, Settlement town)
    {
        SettlementBuilding? house = null;
        var best = float.MaxValue;
        foreach (var building in world.Field.Civil.BuildingsOf(town))
        {
            if (building.Type != House) continue;
            var distance = (building.X - town.X) * (building.X - town.X) + (building.Z - town.Z) * (building.Z - town.Z);
            if (distance >= best) continue;
            best = distance;
            house = building;
        }
        if (house is null) { GD.PrintErr($"TOWNVIEW no {House} in {town}"); QueueFree(); return; }

        // Off the front of it and a little to the side.
        var forward = new Vector3(house.ForwardX, 0f, house.ForwardZ);
        // Forward turned a quarter about the vertical: forward (1, 0, 0) gives side (0, 0, -1).
        // Its length is the same as forward's.
        var side = new Vector3(house.ForwardZ, 0f, -house.ForwardX);
        // The camera stands 1.9 times the building's reach out along forward and 0.7 times that to
        // the side. A reach of 10 puts it 19 out and 13.3 across.
        var standOff = house.Reach * 1.9f;
        var look = new Vector3(house.X, house.FloorY + 3f, house.Z);
        _from = look + forward * standOff + side * standOff * 0.7f + Vector3.Up * 1f;
        _to = look;

        // The player stands on the ground below the camera spot and not at the camera's own
        // height, which comes from the building floor.
        Player.GlobalPosition = new Vector3(_from.X, world.HeightAt(_from.X, _from.Z) + 1f, _from.Z);
        _eye = new Camera3D { Far = 32000f, Fov = 60f };
        AddChild(_eye);
        // Static, so it outlives this node and is shared by every TownView. It stays -1 until a
        // building has been framed.
        FramedHouse = house.Id;
        GD.Print($"TOWNVIEW {house.Type} #{house.Id} in {town}");
    }

    public override void _Process(double delta)
    {
        if (_eye is null) return;
        // This runs every frame, so the camera is put back in place and made current again even if
        // something else moves it or takes over.
        _eye.LookAtFromPosition(_from, _to, Vector3.Up);
        _eye.MakeCurrent();
    }
}
