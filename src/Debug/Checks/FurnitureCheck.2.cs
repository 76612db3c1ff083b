/*
 * Picks the settlement building nearest the player, optionally only of type HouseType, moves the
 * player inside it, and sets up a wide-angle camera in a rear corner aimed across the room. On
 * ready it logs the building and each piece of furniture placed in it. In _Process it takes a
 * screenshot after 3 seconds, toggles every other compartment of that furniture through the
 * furniture field, and takes a second screenshot after 5.5 seconds. _stage makes each step run
 * once. The node frees itself when there is no world runtime or no matching building.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Checks;

public sealed partial class FurnitureCheck : Node
{
    public required PlayerController Player { get; init; }
    public string? HouseType { get; init; }   // restricts the search to one building type

    private SettlementBuilding? _house;
    private Camera3D? _eye;
    private float _elapsed;
    private int _stage;

    public override void _Ready()
    {
        WorldRuntime? runtime = WorldRuntime.Current;
        if (runtime is null) { QueueFree(); return; }

        Vector3 p = Player.GlobalPosition;
        float best = float.MaxValue;
        foreach (SettlementBuilding b in runtime.Field.Civil.Buildings)
        {
            // Squared horizontal distance is enough because it is only compared; for example, a
            // building at (3, 4) from a player at the origin scores 25.
            float d = (b.X - p.X) * (b.X - p.X) + (b.Z - p.Z) * (b.Z - p.Z);
            if (HouseType is null || b.Type == HouseType)
                if (d < best) { best = d; _house = b; }
        }
        // _house stays null when no building exists or none has the requested type.
        if (_house is null) { GD.PrintErr("FURNCHECK no house"); QueueFree(); return; }

        Vector3 fwd = new(_house.ForwardX, 0f, _house.ForwardZ);
        // side is fwd turned a quarter turn in the horizontal plane, so fwd (1, 0, 0) gives side
        // (0, 0, -1).
        Vector3 side = new(_house.ForwardZ, 0f, -_house.ForwardX);
        Vector3 centre = new(_house.X, _house.FloorY, _house.Z);

        // Player just inside the rear wall, so the whole interior fits a wide camera.
        Player.GlobalPosition = centre + fwd * (_house.Depth * 0.5f - 0.9f) + Vector3.Up * 0.1f;
        Player.Velocity = Vector3.Zero;

        Vector3 eyePos = centre + fwd * (_house.Depth * 0.5f - 0.45f)     // against the back wall
                                + side * (_house.Width * 0.5f - 0.45f)    // by a side wall
                                + Vector3.Up * 1.85f;
        _eye = new Camera3D { Fov = 95f, Near = 0.05f };
        AddChild(_eye);
        // The target sits 30% of the depth and 25% of the width the other way from the centre, 0.4
        // above the floor, so the view runs diagonally across the room toward the opposite corner.
        _eye.LookAtFromPosition(eyePos, centre - fwd * (_house.Depth * 0.3f) - side * (_house.Width * 0.25f) + Vector3.Up * 0.4f);
        _eye.MakeCurrent();

        GD.Print($"FURNCHECK {_house.Type} #{_house.Id} {_house.Width}x{_house.Depth} at ({_house.X:0}, {_house.Z:0}), " +
                 $"{SettlementFurnishing.Furnish(_house).Count} pieces");
        foreach (FurniturePlacement f in SettlementFurnishing.Furnish(_house))
            GD.Print($"FURNCHECK   {f.Index}: {f.Kind} in {f.Room}");
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        // This is reasserted every frame so this camera stays the active one for both screenshots.
        _eye?.MakeCurrent();
        if (_stage == 0 && _elapsed > 3f)
        {
            _stage = 1;
            Shot("furncheck_shut");

            // Open every other compartment of the house's furniture.
            FurnitureField? field = FurnitureField.Current;
            if (field is not null && _house is not null)
            {
                int n = 0;
                foreach (FurniturePlacement f in SettlementFurnishing.Furnish(_house))
                    for (int c = 0; c < SettlementFurnishing.CompartmentsOf(f.Kind).Length; c++)
                        if (n++ % 2 == 0)
                            field.ServerToggle(SettlementFurnishing.Pack(_house.Id, f.Index, c));
                GD.Print($"FURNCHECK {field.Compartments.Count} compartments standing, {field.StandingCount} houses furnished");
            }
        }
        else if (_stage == 1 && _elapsed > 5.5f) { _stage = 2; Shot("furncheck_open"); }
    }

    private void Shot(string name)
    {
        if (LaunchOptions.Headless) return;
        string path = ProjectSettings.GlobalizePath("user://" + name + ".png");
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("FURNCHECK shot " + path);
    }
}
