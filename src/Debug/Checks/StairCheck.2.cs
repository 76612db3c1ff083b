/*
 * Drives the player by held input up and then down each stair flight of one building, or of a
 * single item or ramp set down on the town square nearest the world origin, and logs how each leg
 * went. _Ready picks the flights, directly or through SetDownPiece or SetDownRamp for a piece:
 * type, and then Next runs. Next steps through the legs, resets the per-leg counters, places the
 * player at the flight's start and presses move_forward. _PhysicsProcess times each leg from the
 * first horizontal motion, logs every half second, and after WalkSeconds judges whether the leg
 * reached its far end before calling Next again. _Process samples peak vertical speeds and,
 * through SideOn, saves three side-camera images on each down leg when not headless.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Debug.Checks;

using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;

public sealed partial class StairCheck : Node
{
    public required PlayerController Player { get; init; }

    /// <summary>
    /// Which house to walk, or <c>piece:</c> and an item id to set one piece down and walk that.
    /// </summary>
    public string HouseType { get; init; } = "tower";

    /// <summary>
    /// When set, sprint is held along with move_forward on every leg.
    /// </summary>
    public bool Sprint { get; init; }

    /// <summary>
    /// Flights to walk, lowest first for a building; SetDownPiece and SetDownRamp add exactly one.
    /// The code treats X and Z as the flight's centre, Y as its foot and the Scale values as half
    /// extents, so the rise is 2*ScaleY and the run 2*ScaleZ.
    /// </summary>
    private readonly List<PiecePlacement> _flights = [];
    /// <summary>
    /// Index into _flights; it stays -1 until the first Next call moves it to 0.
    /// </summary>
    private int _flight = -1;

    // Each flight twice: up it, then down it.
    private const float WalkSeconds = 4f;
    /// <summary>
    /// Seconds of motion at the start of each leg that _Process skips before sampling vertical
    /// speeds.
    /// </summary>
    private const float SettleSeconds = 0.5f;
    private SettlementBuilding _house;
    /// <summary>
    /// False on the up leg of the current flight, true on its down leg.
    /// </summary>
    private bool _down;
    /// <summary>
    /// Seconds of motion in the current leg; it stays 0 until the body first moves horizontally,
    /// which also keeps SideOn idle.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Legs that reached their far end, across all flights; the final report prints it out of twice
    /// the flight count.
    /// </summary>
    private int _passed;
    private float _paceSum;
    private int _paceTicks;
    private float _peakView;
    /// <summary>
    /// Previous sample for each peak; Next sets these to null, so the first sample of a leg only
    /// sets a baseline.
    /// </summary>
    private float? _lastViewY;
    private float _peakBody;
    private float? _lastBodyY;
    private float _peakRaw;
    private float? _lastRawY;
    private int _ticks, _airTicks;
    private float _highest, _lowest;
    /// <summary>
    /// Time spent waiting for motion; it is set back to 0 each time a waiting message is printed.
    /// </summary>
    private float _waited;
    /// <summary>
    /// _sideShot indexes SideShots, and _sideArmed is set once the side camera has been aimed for
    /// that shot.
    /// </summary>
    private int _sideShot;
    private Camera3D _side;
    private SubViewport _sidePort;
    private bool _sideArmed;
    private Node3D _pivot;
    /// <summary>
    /// Seconds into a down leg at which each side image is saved.
    /// </summary>
    private static readonly float[] SideShots = [0.7f, 0.9f, 1.1f];
    private const string PiecePrefix = "piece:";

    public override void _Ready()
    {
        // Without a running world there is nothing to walk, so the node removes itself.
        WorldRuntime world = WorldRuntime.Current;
        if (world == null)
        {
            QueueFree();
            return;
        }

        if (HouseType.StartsWith(PiecePrefix, StringComparison.Ordinal))
        {
            // The id after the prefix, e.g. piece:ramp gives ramp.
            SetDownPiece(world, HouseType[PiecePrefix.Length..]);
            return;
        }

        // The one of that type nearest the centre that has pieces.
        float nearest = float.MaxValue;
        foreach (SettlementBuilding building in world.Field.Civil.Buildings)
        {
            // Squared horizontal distance from the origin is compared, so no square root is
            // needed. A later building at an equal distance does not replace an earlier one, and
            // buildings without pieces are passed over.
            if (building.Type != HouseType || building.X * building.X + building.Z * building.Z >= nearest
                || building.Pieces.Length == 0)
                continue;

            nearest = building.X * building.X + building.Z * building.Z;
            _house = building;
        }

        if (_house == null)
        {
            GD.PrintErr($"STAIRS no {HouseType}");
            QueueFree();
            return;
        }

        // Any piece whose id ends in _stairs counts as a flight.
        foreach (PiecePlacement piece in _house.Pieces)
            if (piece.Piece.EndsWith("_stairs", StringComparison.Ordinal))
                _flights.Add(piece);
        // Lowest flight first.
        _flights.Sort((a, b) => a.Y.CompareTo(b.Y));
        GD.Print($"STAIRS {_house.Type} #{_house.Id} {_house.Width}x{_house.Depth} at (" +
                 $"{_house.X:0}, {_house.Z:0}): {_flights.Count} flights, " +
                 $"{SettlementFurnishing.StoreysOf(_house)} storeys, " +
                 $"{SettlementFurnishing.Furnish(_house).Count} pieces of furniture");
        // The first leg starts at once here, while the piece paths wait for a timer.
        Next();
    }

    /// <summary>
    /// Sets one item down on the town square nearest the centre, with a landing at its head.
    /// <c>piece:ramp</c> sets down a ramp instead.
    /// </summary>
    private void SetDownPiece(WorldRuntime world, string id)
    {
        // The settlement nearest the centre.
        Settlement square = null;
        float nearest = float.MaxValue;
        foreach (Settlement settlement in world.Field.Civil.Settlements)
        {
            float distance = settlement.X * settlement.X + settlement.Z * settlement.Z;
            if (distance < nearest)
            {
                nearest = distance;
                square = settlement;
            }
        }

        // ramp is handled before the item lookup, so it needs no entry in ItemDatabase.
        if (square != null && id == "ramp")
        {
            SetDownRamp(world, square);
            return;
        }

        if (square == null || !ItemDatabase.Has(id))
        {
            GD.PrintErr($"STAIRS no town square, or no item '{id}'");
            QueueFree();
            return;
        }

        ItemDefinition definition = ItemDatabase.Get(id);
        Vector3 size = definition.WorldSize;
        float ground = world.HeightAt(square.X, square.Z);
        // The item sits unrotated at the square's centre with its base on the terrain.
        Transform3D transform = new(Basis.Identity, new Vector3(square.X, ground, square.Z));

        StaticBody3D floor = new()
        {
            Name = "StairCheckFlight",
            CollisionLayer = 1u,
            CollisionMask = 0u,
        };
        GetTree().CurrentScene.AddChild(floor);
        BuildShapes.Colliders(floor, BuildKinds.Of(definition), size, transform);
        // A 3 by 3 m landing whose top face is at the item's height and whose near edge lies
        // size.Z/2 in +Z from the centre; e.g. size (2, 3, 4) puts its centre at (0, 2.9, 3.5).
        floor.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(3f, 0.2f, 3f) },
            Position = transform.Origin + new Vector3(0f, size.Y - 0.1f, size.Z * 0.5f + 1.5f),
        });
        if (GD.Load<PackedScene>(definition.ModelPath)?.Instantiate() is Node3D model)
        {
            floor.AddChild(model);
            model.GlobalTransform = transform;
        }

        // The scale values are half extents, so Next and the arrival test see the item's full
        // height and depth.
        _flights.Add(new PiecePlacement(id, square.X, ground, square.Z, 0f, 1f,
            size.X * 0.5f, size.Y * 0.5f, size.Z * 0.5f, 0u));
        GD.Print($"STAIRS {id} on the square of {square}");

        // Parks the player 4 m to -Z of the item; Next moves it to the flight when the 3 s timer
        // fires.
        Player.GlobalPosition = new Vector3(square.X, ground + 0.5f, square.Z - 4f);
        GetTree().CreateTimer(3f).Timeout += Next;
    }

    /// <summary>
    /// Sets a 30-degree ramp down on the town square, with a landing where its head ends.
    /// </summary>
    private void SetDownRamp(WorldRuntime world, Settlement square)
    {
        const float AngleDegrees = 30f;
        float radians = Mathf.DegToRad(AngleDegrees);
        const float Run = 5f;
        // With a 5 m run at 30 degrees the rise is 5 * tan 30° ≈ 2.89 m.
        float rise = Run * Mathf.Tan(radians);
        float ground = world.HeightAt(square.X, square.Z);
        Vector3 foot = new(square.X, ground, square.Z);

        // Tilted about the x axis and lowered by half its thickness, so its top face runs from the
        // ground up to the landing.
        Vector3 thickness = new(0f, Mathf.Cos(radians), -Mathf.Sin(radians));
        // Rotating by -30 degrees about +X tips +Z upward, so the head is on +Z. The centre sits
        // half the rise above the square's centre, so the ramp spans 2.5 m either side of it, from
        // the ground up to the rise.
        Transform3D slope = new(new Basis(Vector3.Right, -radians),
            foot + new Vector3(0f, rise * 0.5f, 0f) - thickness * 0.15f);
        // Landing centre at z = Run - 1 = 4 with a depth of 3 spans z 2.5 to 5.5, starting at the
        // ramp's head, and its top is at the rise.
        Transform3D landing = new(Basis.Identity, foot + new Vector3(0f, rise - 0.1f, Run - 1f));
        // Slope length is the hypotenuse, 5 / cos 30° ≈ 5.77 m.
        Vector3 slopeSize = new(2.5f, 0.3f, Run / Mathf.Cos(radians));
        Vector3 landingSize = new(3f, 0.2f, 3f);

        StaticBody3D floor = new() { Name = "StairCheckRamp", CollisionLayer = 1u, CollisionMask = 0u };
        GetTree().CurrentScene.AddChild(floor);
        foreach ((Transform3D transform, Vector3 size) in new[] { (slope, slopeSize), (landing, landingSize) })
        {
            floor.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = transform });
            floor.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Transform = transform });
        }

        // Half the rise and half the run as scales, so Next starts the up leg 3.3 m before the
        // centre (2.5 + 0.8) and the arrival test uses the full rise.
        _flights.Add(new PiecePlacement("ramp", square.X, ground, square.Z, 0f, 1f,
            1.25f, rise * 0.5f, Run * 0.5f, 0u));
        GD.Print($"STAIRS ramp (30 degrees, {rise:0.00} m) on the square of {square}");

        Player.GlobalPosition = new Vector3(square.X, ground + 0.5f, square.Z - 4f);
        GetTree().CreateTimer(3f).Timeout += Next;
    }

    private void Next()
    {
        // Each flight gives two legs: from -1 the first call gives flight 0 up, the next gives
        // flight 0 down, then flight 1 up, and so on.
        if (_flight >= 0 && !_down)
            _down = true;
        else
        {
            _flight++;
            _down = false;
        }

        // Every per-leg measurement starts fresh; _highest and _lowest start at opposite extremes
        // so the first physics tick sets both.
        _elapsed = 0f;
        _paceSum = 0f;
        _paceTicks = 0;
        _peakView = 0f;
        _lastViewY = null;
        _peakBody = 0f;
        _lastBodyY = null;
        _peakRaw = 0f;
        _lastRawY = null;
        _ticks = 0;
        _airTicks = 0;
        _highest = float.MinValue;
        _lowest = float.MaxValue;
        _sideShot = 0;
        _sideArmed = false;
        // Past the last flight the run ends: held inputs are released and both process callbacks
        // stop.
        if (_flight >= _flights.Count)
        {
            Input.ActionRelease("move_forward");
            Input.ActionRelease("sprint");
            GD.Print($"STAIRS {_passed}/{_flights.Count * 2} legs walked");
            SetPhysicsProcess(false);
            SetProcess(false);
            return;
        }

        PiecePlacement piece = _flights[_flight];
        Vector3 forward = new(piece.ForwardX, 0f, piece.ForwardZ);
        // The run is twice the half depth; e.g. ScaleZ 1.5 gives a 3 m run, so the start is 2.3 m
        // from the centre, 0.8 m past the foot or head.
        float flightRun = 2f * piece.ScaleZ;
        // Up a flight the body starts low, before its foot: down it, high, beyond its head.
        Vector3 start = _down
            ? new Vector3(piece.X, piece.Y + 2f * piece.ScaleY + 0.1f, piece.Z) + forward * (flightRun * 0.5f + 0.8f)
            : new Vector3(piece.X, piece.Y + 0.1f, piece.Z) - forward * (flightRun * 0.5f + 0.8f);
        // On the down leg the body walks against the flight's forward direction.
        Vector3 heading = _down ? -forward : forward;

        Player.GlobalPosition = start;
        // Clearing velocity keeps motion from the previous leg out of this one.
        Player.Velocity = Vector3.Zero;
        if (GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera rig)
        {
            _pivot = rig;
            // Yaw is atan2 of the negated heading and pitch is -15 degrees. If no PlayerCamera rig
            // was ever found, _pivot stays null and _Process samples nothing.
            rig.SetAngles(Mathf.Atan2(-heading.X, -heading.Z), Mathf.DegToRad(-15f));
        }

        // This held press is what moves the player; it stays down through every leg until the last
        // Next releases it.
        Input.ActionPress("move_forward");
        if (Sprint)
            Input.ActionPress("sprint");
    }

    public override void _Process(double delta)
    {
        SideOn();
        // SideOn runs every frame, but speed peaks are sampled only after SettleSeconds of motion
        // and with a positive frame time, which Peak divides by.
        if (_elapsed <= SettleSeconds || delta <= 0d || _pivot == null)
            return;

        // Peak vertical speeds of the camera rig, the drawn body and the raw body.
        Peak(_pivot.GlobalPosition.Y, ref _lastViewY, ref _peakView, (float)delta);
        // The interpolated transform gives the position as drawn this frame rather than the last
        // physics position.
        float body = Player.GetGlobalTransformInterpolated().Origin.Y;
        Peak(body + Player.StepVisualOffset, ref _lastBodyY, ref _peakBody, (float)delta);
        Peak(body, ref _lastRawY, ref _peakRaw, (float)delta);
    }

    // On the way down, three shots from a camera of its own at set times, each from another side
    // of the body.
    private void SideOn()
    {
        if (!_down || LaunchOptions.Headless || _sideShot >= SideShots.Length || _elapsed <= 0f
            || _flight < 0 || _flight >= _flights.Count)
            return;

        // The viewport and camera are made once and kept for all later down legs.
        if (_side == null)
        {
            _sidePort = new SubViewport
            {
                Size = new Vector2I(900, 900),
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            };
            _side = new Camera3D { Fov = 45f, Current = true };
            _sidePort.AddChild(_side);
            AddChild(_sidePort);
        }

        // A capture needs the camera to have been aimed for this shot on an earlier frame and the
        // leg to have reached that shot's time.
        if (_sideArmed && _elapsed >= SideShots[_sideShot])
        {
            string sidePath = ProjectSettings.GlobalizePath(
                "user://" + "stairs_side_" + HouseType.Replace(':', '_') + "_" + _flight + "_" + _sideShot + ".png");
            _sidePort.GetTexture().GetImage().SavePng(sidePath);
            GD.Print("STAIRS side shot " + sidePath);
            _sideShot++;
            _sideArmed = false;
            if (_sideShot >= SideShots.Length)
                return;
        }

        PiecePlacement piece = _flights[_flight];
        // along is forward turned 90 degrees in the horizontal plane, and across is the reverse of
        // forward.
        Vector3 along = new(piece.ForwardZ, 0f, -piece.ForwardX);
        Vector3 across = new(-piece.ForwardX, 0f, -piece.ForwardZ);
        Vector3 focus = Player.GetGlobalTransformInterpolated().Origin + Vector3.Up * Player.StepVisualOffset;
        // From the side first, then from behind the flight, then from between the two.
        Vector3 outward = _sideShot switch
        {
            0 => along * 3.2f,
            1 => across * 3.6f,
            _ => (across + along).Normalized() * 3.4f,
        };
        // The camera and its target are both 0.8 m above the drawn body.
        _side.LookAtFromPosition(focus + outward + Vector3.Up * 0.8f, focus + Vector3.Up * 0.8f, Vector3.Up);
        _sideArmed = true;
    }

    /// <summary>
    /// Tracks the largest |dy|/dt; e.g. 0.05 m over 0.01 s raises the peak to 5 m/s. The first call
    /// of a leg only stores y.
    /// </summary>
    private static void Peak(float y, ref float? last, ref float peak, float dt)
    {
        if (last is float previous)
            peak = Mathf.Max(peak, Mathf.Abs(y - previous) / dt);
        last = y;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_flight < 0 || _flight >= _flights.Count)
            return;

        Vector3 horizontal = new(Player.Velocity.X, 0f, Player.Velocity.Z);
        // Do not start the clock until the body has begun to move.
        if (_elapsed <= 0f && horizontal.LengthSquared() < 0.01f)
        {
            _waited += (float)delta;
            // Logs about every 5 s while the body has not moved, then counts again from 0.
            if (_waited > 5f)
            {
                _waited = 0f;
                GD.Print($"STAIRS   still waiting to move at {Player.GlobalPosition:0.00}, " +
                         $"medium {Player.Medium}, floor {Player.IsOnFloor()}");
            }

            return;
        }

        float before = _elapsed;
        // Once the clock has started it keeps running even if the body stops, since _elapsed is
        // then above 0.
        _elapsed += (float)delta;
        _ticks++;
        _highest = Mathf.Max(_highest, Player.GlobalPosition.Y);
        _lowest = Mathf.Min(_lowest, Player.GlobalPosition.Y);
        // Ticks where the movement medium is Air, reported against the total tick count.
        _airTicks += Player.Medium == PlayerController.MovementMedium.Air ? 1 : 0;
        // Pace averages horizontal speed only over ticks where the player reports being on stairs.
        if (Player.OnStairs)
        {
            _paceSum += horizontal.Length();
            _paceTicks++;
        }

        // True when the clock crosses a half-second mark; e.g. going from 0.48 s to 0.51 s gives 0
        // then 1, so a line is logged.
        if (Mathf.FloorToInt(_elapsed * 2f) != Mathf.FloorToInt(before * 2f))
        {
            string contacts = "";
            for (int i = 0; i < Player.GetSlideCollisionCount(); i++)
            {
                KinematicCollision3D contact = Player.GetSlideCollision(i);
                contacts += $" [n={contact.GetNormal(0):0.00} at {contact.GetPosition(0).Y:0.00}]";
            }

            GD.Print($"STAIRS   t={_elapsed:0.0} y={Player.GlobalPosition.Y:0.00} speed={horizontal.Length():0.0} " +
                     $"stairs={Player.OnStairs} floor={Player.IsOnFloor()}{contacts}");
        }

        // Each leg lasts WalkSeconds of motion, then it is judged.
        if (_elapsed < WalkSeconds)
            return;

        PiecePlacement piece = _flights[_flight];
        float top = piece.Y + 2f * piece.ScaleY;
        float reached = _down ? _lowest : _highest;
        // Up passes when the highest point came within 0.25 m of the top, and down when the lowest
        // came within 0.25 m of the foot. E.g. Y 0 and ScaleY 1.5 give a top of 3, so up needs
        // more than 2.75.
        bool arrived = _down ? reached < piece.Y + 0.25f : reached > top - 0.25f;
        _passed += arrived ? 1 : 0;
        string pace = _paceTicks > 0 ? $"{_paceSum / _paceTicks:0.0} m/s on the flight" : "never on stairs";
        GD.Print($"STAIRS flight {_flight} {(_down ? "down" : "up")} {piece.Y:0.00}-{top:0.00}: reached {reached:0.00} " +
                 $"{(arrived ? "ok" : "FAILED")}, {pace}, peak vertical speed: body {_peakRaw:0.0} m/s, " +
                 $"drawn {_peakBody:0.0}, view {_peakView:0.0}, in the air {_airTicks}/{_ticks} ticks");
        // An image is saved after a failed leg, or as stairs_roof.png after the last flight's up
        // leg arrives; headless runs skip it.
        if (!arrived || (_flight == _flights.Count - 1 && !_down))
        {
            if (!LaunchOptions.Headless)
            {
                string path = ProjectSettings.GlobalizePath(
                    "user://" + (arrived ? "stairs_roof.png" : "stairs_stuck" + _flight + (_down ? "down" : "") + ".png"));
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print("STAIRS shot " + path);
            }
        }

        // Starts the next leg, or ends the run after the last one.
        Next();
    }
}
