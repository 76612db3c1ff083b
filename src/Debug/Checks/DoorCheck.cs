using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Walks the player at the nearest house's door, first shut and then open. It reports how far
/// past the front wall he got each time. Anything under eight tenths of a metre on the open walk
/// counts as blocked.
/// </summary>
public sealed partial class DoorCheck : Node
{
    const float Seconds = 5f;
    const float ShutSeconds = 3f;

    public required PlayerController Player { get; init; }
    SettlementBuilding _house;
    float _elapsed;
    /// <summary>
    /// Starts at the lowest float so the first sample always replaces it.
    /// </summary>
    float _deepest = float.MinValue;
    Vector3 _start;
    long _doorId;
    bool _shutWalk = true; // walk at the shut door first, and only then through the open one
    bool _openShot;

    /// <summary>After the walk, stay inside and sweep the camera instead of looking in through a window.</summary>
    public bool Stay { get; init; }
    /// <summary>A specific house type to use instead of the default one-storey set.</summary>
    public string HouseType { get; init; }

    public override void _Ready()
    {
        var field = WorldRuntime.Current;
        if (field is null) { QueueFree(); return; }

        var from = Player.GlobalPosition;
        float best = float.MaxValue;
        foreach (var building in field.Field.Civil.Buildings)
        {
            // Any one-storey walled house will do; take the nearest.
            bool walled = HouseType is { Length: > 0 }
                ? building.Type == HouseType
                : building.Type is "cottage" or "cabin" or "longhouse" or "shed" or "shop"
                    or "stonehouse" or "storehouse";
            float dx = building.X - from.X, dz = building.Z - from.Z;
            // Squared ground distance is enough for finding the nearest house; height is ignored.
            float distance = dx * dx + dz * dz;
            if (walled && distance < best) { best = distance; _house = building; }
        }
        if (_house is null)
        {
            GD.PrintErr("DOORCHECK no " + (HouseType ?? "one-storey") + " house in this world");
            QueueFree();
            return;
        }

        // The doorway row is the one whose door opens (it is toggleable).
        Vector3 door = new(_house.X, 0, _house.Z);
        for (int i = 0; i < _house.Pieces.Length; i++)
        {
            var piece = _house.Pieces[i];
            if (SettlementDoor.IsDoorway(piece.Piece))
            {
                door = new(piece.X, 0, piece.Z);
                // If no piece is a doorway, the door point stays at the house centre and _doorId
                // keeps its default.
                _doorId = SettlementDoor.Pack(_house.Id, i);
                break;
            }
        }

        // The first walk is at the shut door: if it is standing open, shut it.
        var build = BuildField.Current;
        if (build is not null && build.IsSettlementDoorOpen(_doorId))
            build.ServerToggleSettlementDoor(_doorId, 0);

        // Stand him six metres out along the house's facing, turned toward the door.
        var outward = new Vector3(_house.ForwardX, 0, _house.ForwardZ);
        var start = door + outward * 6;
        // Set 0.3 m above the ground height at that spot.
        start.Y = field.HeightAt(start.X, start.Z) + 0.3f;
        _start = start;
        Player.GlobalPosition = start;
        Player.Velocity = Vector3.Zero;

        var camera = GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
        camera?.SetAngles(Mathf.Atan2(_house.ForwardX, _house.ForwardZ), Mathf.DegToRad(-10));
        Input.ActionPress("move_forward");
        GD.Print($"DOORCHECK {_house.Type} #{_house.Id} at ({_house.X:0}, {_house.Z:0}), floor {_house.FloorY:0.00}, " +
                 $"starting {start.Snapped(Vector3.One * 0.1f)}");
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_house is null) return;
        _elapsed += (float)delta;

        // Depth into the house: the house's way of measuring inside-ness, so it holds rotated.
        var now = Player.GlobalPosition;
        float inward = (float)((now.X - _house.X) * _house.ForwardX + (now.Z - _house.Z) * _house.ForwardZ);
        // Depth past the front wall, positive once he is inside. With Depth 8 and the player 3 m
        // ahead of the centre along the facing, this gives 4 - 3 = 1 m in. At the start, about 6 m
        // out, it is near -6.
        _deepest = Mathf.Max(_deepest, _house.Depth * 0.5f - inward);

        if (_shutWalk)
        {
            // Walking at the shut door must turn him around.
            if (_elapsed < ShutSeconds) return;
            // The shut walk passes if he got less than 0.3 m in.
            GD.Print($"DOORCHECK shut door {(_deepest < 0.3f ? "held" : "LET THROUGH")}: got {_deepest:0.00} m in");
            Shot("doorcheck_shut");
            var build = BuildField.Current;
            // Counts as opened only if the toggle call succeeds and the door then reads open.
            bool opened = build is not null && build.ServerToggleSettlementDoor(_doorId, 0)
                && build.IsSettlementDoorOpen(_doorId);
            GD.Print($"DOORCHECK door {_doorId} {(opened ? "opened" : "did NOT open")}");
            _shutWalk = false;
            // The open walk restarts from the same spot. The forward input is still held from
            // _Ready.
            _elapsed = 0;
            _deepest = float.MinValue;
            Player.GlobalPosition = _start;
            Player.Velocity = Vector3.Zero;
            return;
        }

        if (!_openShot && _elapsed > 0.6f) { _openShot = true; Shot("doorcheck_open"); }

        // Every quarter second, report where the player and the camera are.
        if (Mathf.FloorToInt(_elapsed * 4) != Mathf.FloorToInt((_elapsed - (float)delta) * 4))
        {
            var camera = GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
            var eye = camera?.Camera;
            if (eye is not null)
            {
                GD.Print($"DOORCHECK walk {_elapsed:0.00}s: player {(_deepest > 0 ? "in" : "out")} {_deepest:0.00} m, camera {(Inside(eye.GlobalPosition) ? "inside" : "OUTSIDE")}");
                if (_deepest > 0)
                    Shot($"doorcheck_walk{Mathf.RoundToInt(_elapsed * 100):000}");
            }
        }
        if (_elapsed < Seconds) return;

        Input.ActionRelease("move_forward");
        bool entered = _deepest > 0.8f;
        GD.Print($"DOORCHECK {(entered ? "entered" : "BLOCKED")}: got {_deepest:0.00} m in past the front wall " +
                 $"(house is {_house.Depth:0.0} m deep), standing at y {now.Y:0.00}");
        // Stops this path so the verdict prints once. With Stay set, the sweep continues in
        // _Process.
        SetPhysicsProcess(false);
        if (Stay) { ReportArm(); return; }
        LookAtWindow();
    }

    void Shot(string name)
    {
        // A headless run has no rendered image to save.
        if (LaunchOptions.Headless) return;
        var path = ProjectSettings.GlobalizePath("user://" + name + ".png");
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("DOORCHECK shot " + path);
    }

    // When staying, a sweep of yaws and pitches: for each, how far the camera arm reaches,
    // whether the lens is inside the house, and whether a wall stands between arm and lens.
    int _sweep = -1;
    int _sweepFrames;

    // The pitches swept, in degrees.
    static readonly float[] SweepPitches = { -60, -10, 35 };

    void ReportArm()
    {
        _sweep = 0;
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        // 12 yaws 30 degrees apart times 3 pitches gives 36 steps. A value of 36 means the spin is
        // running, -1 means idle, and anything above 36 means done.
        int total = 12 * SweepPitches.Length;
        if (_sweep == total) { Spin((float)delta); return; }
        if (_sweep < 0 || _sweep > total) return;

        var camera = GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
        var arm = camera?.GetNodeOrNull<SpringArm3D>("Pitch/SpringArm3D");
        // Without the camera or its arm, the sweep is dropped.
        if (camera is null || arm is null) { _sweep = -1; return; }
        int yaw = (_sweep % 12) * 30;
        float pitch = SweepPitches[_sweep / 12];
        // Angles are set on the first frame of a step only. The next eleven frames give the spring
        // arm time to settle before it is measured.
        if (_sweepFrames == 0)
            camera.SetAngles(Mathf.DegToRad(yaw), Mathf.DegToRad(pitch));
        if (++_sweepFrames < 12) return;
        var from = arm.GlobalPosition;
        var lens = arm.GetChild<Node3D>(0).GlobalPosition;
        var between = Rays.Cast(camera.GetWorld3D().DirectSpaceState, from, lens,
                                arm.CollisionMask);
        bool inside = Inside(lens);
        GD.Print($"DOORCHECK yaw {yaw,3} pitch {pitch,3:0}: arm {camera.ArmReach:0.00} of {arm.SpringLength:0.00} m, " +
                 $"camera {(inside ? "inside" : "OUTSIDE")} at {lens.Snapped(Vector3.One * 0.01f)}, " +
                 (between.Collided ? $"WALL between at {between.Position.Snapped(Vector3.One * 0.01f)}" : "clear"));
        // Yaw 30 and pitch -10 give "doorcheck_yaw030_p-10". Pitch 35 gives "+35".
        var path = ProjectSettings.GlobalizePath($"user://doorcheck_yaw{yaw:000}_p{pitch:+00;-00}.png");
        if (!LaunchOptions.Headless) GetViewport().GetTexture().GetImage().SavePng(path);
        _sweep++;
        _sweepFrames = 0;
    }

    // Last, the camera spins round the player at 540 degrees a second. Each frame in which a
    // wall stands between his eyes and the lens, or the lens is outside the house, is counted.
    float _spun;
    int _spinFrames;
    int _spinThrough;

    void Spin(float dt)
    {
        var root = GetTree().Root;
        var camera = root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
        var eye = camera?.Camera;
        if (camera is null || eye is null) { _sweep = -1; return; }
        _spun += 540 * dt;
        _spinFrames++;
        camera.SetAngles(Mathf.DegToRad(_spun), Mathf.DegToRad(-10));
        // The ray and the inside test run deferred, at the end of the frame, not at the moment the
        // angles are set.
        Callable.From(() =>
        {
            // Eye height is taken as 1.6 m above the player's origin.
            var from = Player.GlobalPosition + Vector3.Up * 1.6f;
            bool through = Rays.Cast(camera.GetWorld3D().DirectSpaceState, from,
                                     eye.GlobalPosition, camera.CollisionMask,
                                     Player.GetRid()).Collided || !Inside(eye.GlobalPosition);
            if (through) _spinThrough++;
        }).CallDeferred();
        // 1440 degrees is four full turns, about 2.7 s at 540 degrees a second.
        if (_spun >= 1440)
        {
            GD.Print($"DOORCHECK spin: camera behind a wall or outside in {_spinThrough} of {_spinFrames} frames");
            _sweep++;
        }
    }

    bool Inside(Vector3 at)
    {
        var building = _house;
        float fx = (float)(at.X - building.X), fz = (float)(at.Z - building.Z);
        float ax = fx * building.ForwardX + fz * building.ForwardZ;
        float ax2 = fx * building.ForwardZ - fz * building.ForwardX;
        // Tests in house-local axes and ignores height. With Depth 8 and Width 6, a point 3 m
        // ahead and 2 m aside is inside, but 3.5 m aside is not.
        return Mathf.Abs(ax) < building.Depth * 0.5f && Mathf.Abs(ax2) < building.Width * 0.5f;
    }

    // Face the first window from outside, so the image shows inside the house.
    void LookAtWindow()
    {
        foreach (var piece in _house.Pieces)
        {
            if (!piece.Piece.EndsWith("window")) continue;
            var outward = new Vector3(piece.ForwardX, 0, piece.ForwardZ);
            // Pick the outward side (the piece's facing may be into or out of the house).
            var centre = new Vector3(piece.X, piece.Y + 1.3f, piece.Z);
            var head = new Vector3(piece.X - _house.X, 0, piece.Z - _house.Z);
            // If the facing points back toward the house centre, flip it so the camera ends up
            // outside.
            if (outward.Dot(head) < 0) outward = -outward;

            var camera = new Camera3D { Name = "WindowView", Fov = 60 };
            GetTree().CurrentScene.AddChild(camera);
            // The camera sits 2 m out and 0.15 m above the window centre and looks back in.
            camera.GlobalPosition = centre + outward * 2f + Vector3.Up * 0.15f;
            camera.LookAt(centre, Vector3.Up);
            camera.Current = true;
            GD.Print($"DOORCHECK looking at {piece.Piece} from 2 m");
            return;
        }
    }
}
