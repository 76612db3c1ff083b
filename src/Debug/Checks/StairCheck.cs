using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Walk up and down the stairs of a shell house inside a real scene, with the real
/// avatar, and make sure you reach every storey: both flights and the roof ledge.
/// Rerun it after changing the avatar, the way the stairs are climbed, or the piece's
/// collisions.
/// </summary>
public sealed partial class StairCheck : Node
{
    public required PlayerController Player { get; init; }
    public string HouseType { get; init; } = "tower";
    public bool Sprint { get; init; }

    private const float WalkSeconds = 4f;
    // The avatar needs a moment to settle onto the flight after it is set down.
    // Measure the leg once it has settled on the flight.
    private const float SettleSeconds = 0.5f;

    private SettlementBuilding? _house;
    private readonly List<PiecePlacement> _flights = new();
    private int _flight = -1;
    private bool _down;
    private float _elapsed;
    private int _passed;
    /// <summary>How fast the avatar paced along the flight, measured where it stood on it.</summary>
    private float _paceSum;
    private int _paceTicks;
    private float _peakView;
    private float? _lastViewY;
    private float _peakBody;
    private float? _lastBodyY;
    /// <summary>The body's own vertical speed, without the step visual.</summary>
    private float _peakRaw;
    private float? _lastRawY;
    private int _ticks;
    private int _airTicks;
    private float _highest;
    private float _lowest;
    private float _waited;

    // A run with a display can zoom a camera in on the avatar on its way down the
    // flight and save the picture. These are the times into the leg the shots are taken.
    private static readonly float[] SideShots = { 0.7f, 0.9f, 1.1f };
    private int _sideShot;
    private Camera3D? _side;
    private SubViewport? _sidePort;
    private bool _sideArmed;

    public override void _Ready()
    {
        var world = WorldRuntime.Current;
        if (world == null) { QueueFree(); return; }

        // A piece by itself, set down on the nearest town square, for bare stair families
        // like the wooden ramp that the settlement generator does not build with. Name it
        // as "piece:id".
        if (HouseType.StartsWith(PiecePrefix, StringComparison.Ordinal))
        {
            SetDownPiece(world, HouseType[PiecePrefix.Length..]);
            return;
        }

        var nearest = float.MaxValue;
        foreach (var building in world.Field.Civil.Buildings)
        {
            // Squared distance from the world origin is enough to compare. On ties, the first
            // building found stays.
            var distance = building.X * building.X + building.Z * building.Z;
            if (building.Type == HouseType && distance < nearest && building.Pieces.Length > 0)
            { nearest = distance; _house = building; }
        }
        if (_house == null)
        {
            GD.PrintErr($"STAIRS no {HouseType}");
            QueueFree();
            return;
        }

        // Only pieces whose id ends in "_stairs" count. Flights of equal height may come out of
        // the sort in either order, since List.Sort is not stable.
        foreach (var piece in _house.Pieces)
            if (piece.Piece.EndsWith("_stairs", StringComparison.Ordinal)) _flights.Add(piece);
        // Up then down, so the roof leg is last.
        _flights.Sort((a, b) => a.Y.CompareTo(b.Y));
        GD.Print($"STAIRS {_house.Type} #{_house.Id} {_house.Width}x{_house.Depth} at ({_house.X:0}, {_house.Z:0}): " +
                 $"{_flights.Count} flights, {SettlementFurnishing.StoreysOf(_house)} storeys, " +
                 $"{SettlementFurnishing.Furnish(_house).Count} pieces of furniture");
        Next();
    }

    private void Next()
    {
        // Each flight is walked twice. The first call moves from -1 to flight 0 going up, and
        // every later call alternates, so the order is 0 up, 0 down, 1 up, 1 down, and the total
        // is twice the flight count.
        if (_flight >= 0 && !_down) _down = true;
        else { _flight++; _down = false; }
        _elapsed = 0;
        _paceSum = 0; _paceTicks = 0;
        _peakView = 0; _lastViewY = null;
        _peakBody = 0; _lastBodyY = null;
        _peakRaw = 0; _lastRawY = null;
        _ticks = 0; _airTicks = 0;
        _highest = float.MinValue; _lowest = float.MaxValue;
        _sideShot = 0; _sideArmed = false;

        // Inputs held since the last leg are released before processing stops. With no flights at
        // all, this runs on the first call and reports 0/0.
        if (_flight >= _flights.Count)
        {
            Input.ActionRelease("move_forward");
            Input.ActionRelease("sprint");
            GD.Print($"STAIRS {_passed}/{_flights.Count * 2} legs walked");
            SetPhysicsProcess(false);
            SetProcess(false);
            return;
        }

        var flight = _flights[_flight];
        var up = new Godot.Vector3(flight.ForwardX, 0, flight.ForwardZ);
        // Set down short of the foot and walk off along the piece's own depth: the bottom
        // step is not flush with the ground, so starting a step in keeps the first couple
        // of ticks from running into a riser the capsule is shorter than.
        var depth = 2 * flight.ScaleZ;
        // Worked example for a depth of 2.5 (ScaleZ 1.25): the avatar starts 2.05 m from the
        // flight's centre along its forward axis, 0.1 m up. Going up, that is behind the foot;
        // going down, it is past the top.
        var start = _down
            ? new Godot.Vector3(flight.X, flight.Y + 2 * flight.ScaleY + 0.1f, flight.Z) + up * (depth * 0.5f + 0.8f)
            : new Godot.Vector3(flight.X, flight.Y + 0.1f, flight.Z) - up * (depth * 0.5f + 0.8f);
        var facing = _down ? -up : up;
        Player.GlobalPosition = start;
        Player.Velocity = Vector3.Zero;
        // With owned set to false, a camera added at runtime without an owner is found too. If
        // none is found, _pivot stays null and _Process records nothing, so all three peaks report
        // 0.
        if (GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera pivot)
        {
            _pivot = pivot;
            // Godot cameras look along -Z, so this yaw turns the view toward the walking
            // direction. The pitch tilts it 15 degrees down.
            pivot.SetAngles((float)Mathf.Atan2(-facing.X, -facing.Z), Mathf.DegToRad(-15f));
        }
        Input.ActionPress("move_forward");
        if (Sprint) Input.ActionPress("sprint");
    }

    public override void _Process(double delta)
    {
        SideOn();
        // A zero delta would divide by zero in Peak.
        if (_elapsed <= SettleSeconds || delta <= 0 || _pivot == null) return;
        // Accumulated into _peak*, which goes to the leg's report.
        Peak((float)_pivot.GlobalPosition.Y, ref _lastViewY, ref _peakView, (float)delta);
        // The interpolated transform follows the render frame between physics ticks, so per-frame
        // differences measure what is drawn rather than whole physics steps.
        var body = (float)Player.GetGlobalTransformInterpolated().Origin.Y;
        Peak(body + Player.StepVisualOffset, ref _lastBodyY, ref _peakBody, (float)delta);
        Peak(body, ref _lastRawY, ref _peakRaw, (float)delta);
    }

    /// <summary>
    /// A look from the side, from ahead and from in between, taken at set times on every
    /// leg down, so a seam cannot read as smooth just because the following camera holds
    /// back from it. The frames show the body raised by its own step visual; the rest of
    /// the run measures it.
    /// </summary>
    private void SideOn()
    {
        if (!_down || LaunchOptions.Headless || _sideShot >= SideShots.Length
            || _elapsed <= 0 || _flight < 0 || _flight >= _flights.Count) return;

        // Made once and reused for every later leg.
        if (_side == null)
        {
            var port = new SubViewport { Size = new Vector2I(900, 900), RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            _side = new Camera3D { Fov = 45, Current = true };
            port.AddChild(_side);
            AddChild(port);
            _sidePort = port;
        }
        // The camera is aimed on one frame and the picture taken on a later one, once _sideArmed
        // is set, so the saved frame has been rendered from the new viewpoint rather than the
        // previous shot's.
        if (_sideArmed && _elapsed >= SideShots[_sideShot])
        {
            // The colon of a "piece:" name would not be valid in a file name on every platform.
            var path = ProjectSettings.GlobalizePath($"user://stairs_side_{HouseType.Replace(':', '_')}_{_flight}_{_sideShot}.png");
            (_sidePort!.GetTexture().GetImage()).SavePng(path);
            GD.Print($"STAIRS side shot {path}");
            _sideShot++;
            _sideArmed = false;
            // Returning here leaves the camera where it was after the last shot of a leg.
            if (_sideShot >= SideShots.Length) return;
        }

        // The flight's own frame: across the slope and down it.
        var flight = _flights[_flight];
        var along = new Godot.Vector3(flight.ForwardZ, 0, -flight.ForwardX);
        var across = new Godot.Vector3(-flight.ForwardX, 0, -flight.ForwardZ);
        var body = Player.GetGlobalTransformInterpolated().Origin + Godot.Vector3.Up * Player.StepVisualOffset;
        // Shot 0 looks from the flight's side, shot 1 from straight down the slope ahead of the
        // descending avatar, and shot 2 from the diagonal between them.
        var outward = _sideShot switch
        {
            0 => along * 3.2f,
            1 => across * 3.6f,
            _ => (across + along).Normalized() * 3.4f,
        };
        // Eye and target share the 0.8 m lift, so the view is level.
        _side.LookAtFromPosition(body + outward + Godot.Vector3.Up * 0.8f, body + Godot.Vector3.Up * 0.8f, Godot.Vector3.Up);
        _sideArmed = true;
    }

    private static void Peak(float y, ref float? last, ref float peak, float dt)
    {
        // The first sample after a reset only records the height. Example: 0.05 m in 1/60 s gives
        // 3 m/s.
        if (last is float ago) peak = Mathf.Max(peak, Mathf.Abs(y - ago) / dt);
        last = y;
    }

    private const string PiecePrefix = "piece:";
    private Node3D? _pivot;

    /// <summary>
    /// A single piece set down on the town square nearest the origin, for bare stair
    /// pieces, with a landing past its top. The ramp is built by hand instead.
    /// </summary>
    private void SetDownPiece(WorldRuntime world, string id)
    {
        Settlement? square = null;
        var distance = float.MaxValue;
        foreach (var s in world.Field.Civil.Settlements)
        {
            var d = s.X * s.X + s.Z * s.Z;
            if (d < distance) { distance = d; square = s; }
        }
        // The ramp is checked before the item lookup, so it needs no entry in ItemDatabase. An
        // empty settlement list fails on the next line.
        if (square != null && id == "ramp") { SetDownRamp(world, square); return; }
        if (square == null || !ItemDatabase.Has(id)) { GD.PrintErr($"STAIRS no town square, or no item '{id}'"); QueueFree(); return; }

        var item = ItemDatabase.Get(id);
        var size = item.WorldSize;
        var ground = world.HeightAt(square.X, square.Z);
        // Footing on the ground at the middle of the square.
        var footing = new Transform3D(Basis.Identity, new Godot.Vector3(square.X, ground, square.Z));

        var slab = new StaticBody3D { Name = "StairCheckFlight", CollisionLayer = 1, CollisionMask = 0 };
        GetTree().CurrentScene.AddChild(slab);
        // The landing added next has its top at size.Y and its near edge at the piece's far end,
        // size.Z / 2, so it meets the top step flush on the +Z side.
        BuildShapes.Colliders(slab, BuildKinds.Of(item), size, footing);
        // A landing at the top, so walking off it is onto something rather than air.
        slab.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Godot.Vector3(3.0f, 0.2f, 3f) },
            Position = footing.Origin + new Godot.Vector3(0, size.Y - 0.1f, size.Z / 2 + 1.5f),
        });
        if (GD.Load<PackedScene>(item.ModelPath)?.Instantiate() is Node3D model)
        {
            slab.AddChild(model);
            model.GlobalTransform = footing;
        }

        // Sizes go in halved, since the start points and the pass check double ScaleY and ScaleZ
        // back to the full height and depth.
        _flights.Add(new PiecePlacement(id, square.X, ground, square.Z, 0, 1,
            (float)(size.X * 0.5f), (float)(size.Y * 0.5f), (float)(size.Z * 0.5f), 0));
        GD.Print($"STAIRS {id} on the square of {square}");
        Player.GlobalPosition = new Godot.Vector3(square.X, ground + 0.5f, square.Z - 4);
        // The first leg begins three seconds later from a timer, with the avatar parked 4 m off
        // the square's middle until then.
        GetTree().CreateTimer(3).Timeout += Next;
    }

    /// <summary>
    /// A wooden ramp set down at 30 degrees on the square, with a landing past its top,
    /// and walked up and back down.
    /// </summary>
    private void SetDownRamp(WorldRuntime world, Settlement square)
    {
        var angle = Mathf.DegToRad(30f);
        const float rise = 5f;
        const float thickness = 0.30f;

        var run = rise * Mathf.Tan(angle);
        var ground = world.HeightAt(square.X, square.Z);
        var footing = new Godot.Vector3(square.X, ground, square.Z);

        // The slab tilted about its width, its top face through the middle of the slope,
        // and the landing flush with its upper end.
        var rampAxis = new Godot.Vector3(0, Mathf.Cos(angle), -Mathf.Sin(angle));
        // Shifting the centre down along the slab's own up axis by half its thickness puts its top
        // face through the point run * 0.5 above the footing. At 30 degrees, run is 5 * tan 30 ≈
        // 2.89 m of height over 5 m of depth, and the slab is 5 / cos 30 ≈ 5.77 m long, so its
        // upper end meets the landing's top at run.
        var rampCentre = footing + new Godot.Vector3(0, run * 0.5f, 0) - rampAxis * (thickness * 0.5f);

        var ramp = new StaticBody3D { Name = "StairCheckRamp", CollisionLayer = 1, CollisionMask = 0 };
        GetTree().CurrentScene.AddChild(ramp);
        foreach (var (transform, size) in new[]
        {
            (new Transform3D(new Basis(Godot.Vector3.Right, -angle), rampCentre), new Godot.Vector3(2.5f, thickness, 5f / Mathf.Cos(angle))),
            (new Transform3D(Basis.Identity, footing + new Godot.Vector3(0, run - 0.1f, 4)), new Godot.Vector3(3.0f, 0.2f, 3f)),
        })
        {
            ramp.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = transform });
            ramp.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Transform = transform });
        }

        // The same record a stair builds with, so the report below lines up with every
        // other flight.
        _flights.Add(new PiecePlacement("ramp", square.X, ground, square.Z, 0, 1, 1.25f, run * 0.5f, 2.5f, 0));
        GD.Print($"STAIRS ramp (30 degrees, {run:0.00} m) on the square of {square}");
        Player.GlobalPosition = new Godot.Vector3(square.X, ground + 0.5f, square.Z - 4);
        GetTree().CreateTimer(3).Timeout += Next;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_flight < 0 || _flight >= _flights.Count) return;
        var flat = new Godot.Vector3(Player.Velocity.X, 0, Player.Velocity.Z);
        // The leg clock does not start until flat speed passes 0.1 m/s (0.01 squared), so
        // WalkSeconds counts from the first real movement, not from placement.
        if (_elapsed <= 0 && flat.LengthSquared() < 0.01f)
        {
            // Placed and not yet walking off: the run is waiting on a frame, which a heavy
            // build on the main thread can stretch out for a while. Say so every five
            // seconds.
            _waited += (float)delta;
            if (_waited > 5)
            {
                _waited = 0;
                GD.Print($"STAIRS   still waiting to move at {Player.GlobalPosition:0.00}, medium {Player.Medium}, floor {Player.IsOnFloor()}");
            }
            return;
        }

        var second = _elapsed;
        _elapsed += (float)delta;
        _ticks++;
        _highest = (float)Mathf.Max(_highest, Player.GlobalPosition.Y);
        _lowest = (float)Mathf.Min(_lowest, Player.GlobalPosition.Y);
        if (Player.Medium == PlayerController.MovementMedium.Air) _airTicks++;
        // Paced only while it is on the stairs, so the climb and the step it leaves by
        // read separately.
        if (Player.OnStairs) { _paceSum += (float)flat.Length(); _paceTicks++; }
        // True once per half second, when floor(elapsed * 2) changes. For example, going from 0.48
        // to 0.51 moves it from 0 to 1.
        if (Mathf.FloorToInt(_elapsed * 2) != Mathf.FloorToInt(second * 2))
        {
            var pushing = "";
            for (int i = 0; i < Player.GetSlideCollisionCount(); i++)
            {
                var c = Player.GetSlideCollision(i);
                // The normal and height of every contact this tick, so a resting hold can
                // be told apart from a barrier that pins the avatar.
                pushing += $" [n={c.GetNormal(0):0.00} at {c.GetPosition(0).Y:0.00}]";
            }
            GD.Print($"STAIRS   t={_elapsed:0.0} y={Player.GlobalPosition.Y:0.00} speed={flat.Length():0.0} " +
                     $"stairs={Player.OnStairs} floor={Player.IsOnFloor()}{pushing}");
        }
        if (_elapsed < WalkSeconds) return;

        var flight = _flights[_flight];
        var top = flight.Y + 2 * flight.ScaleY;
        // Going up has to reach the top of the flight, going down its foot.
        var reached = _down ? _lowest : _highest;
        // There is 0.25 m of slack at either end. Example: Y 3 and ScaleY 1.5 give a top of 6, so
        // going up passes above 5.75 and going down passes below 3.25.
        var passed = _down ? reached < flight.Y + 0.25f : reached > top - 0.25f;
        _passed += passed ? 1 : 0;
        var pace = _paceTicks > 0 ? $"{_paceSum / _paceTicks:0.0} m/s on the flight" : "never on stairs";
        GD.Print($"STAIRS flight {_flight} {(_down ? "down" : "up")} {flight.Y:0.00}-{top:0.00}: " +
                 $"reached {reached:0.00} {(passed ? "ok" : "FAILED")}, {pace}, " +
                 $"peak vertical speed: body {_peakRaw:0.0} m/s, drawn {_peakBody:0.0}, view {_peakView:0.0}, " +
                 $"in the air {_airTicks}/{_ticks} ticks");
        // After the sort, the last flight is the highest, so its up leg gives the roof shot.
        if (!passed || (_flight == _flights.Count - 1 && !_down))
        {
            if (!LaunchOptions.Headless)
            {
                var name = !passed ? $"user://stairs_stuck{_flight}{(_down ? "down" : "")}.png" : "user://stairs_roof.png";
                var path = ProjectSettings.GlobalizePath(name);
                (GetViewport().GetTexture().GetImage()).SavePng(path);
                GD.Print($"STAIRS shot {path}");
            }
        }
        Next();
    }
}
