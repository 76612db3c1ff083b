using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Whether a staircase is a staircase to a ground animal. One is made stand on the square; one is made fall from the landing.
/// </summary>
public sealed partial class MobStairCheck : Node
{
    public required PlayerController Player { get; init; }
    public string Species { get; init; } = "zombie";
    public string ItemId { get; init; } = "wood_stairs";

    //  True when the mob starts on the top; false when on the ground.
    public bool Down { get; init; }

    private const float WatchSeconds = 12f;
    private const float SettleSeconds = 3f;

    //  Where the mob is made to start, and where the staircase's feet are for the report. The mob goes for the player, who is
    //  four metres behind, so the flight's landing has to be in front of those four.
    private Vector3 _foot;
    private float _top;

    private Animal _body;
    private float _watched = -1f;
    private float _highest = float.MinValue;
    private float _lowest = float.MaxValue;
    private float _traceIn;
    private int _hops;
    private bool _rising;
    private int _drops;
    private bool _dropping;
    private bool _chased;
    private float _modelGap;

    //  Made where the player is before the world has run the plays that move him, so that his radius of generation was not
    //  the square's and the terrain that nobody generated has flown out from under the flight. By a second his radius is his
    //  and the terrain is real, but then the body the mob will fall off is moving too.
    private AnimalRecord _mob;
    private Vector3 _start;
    private float _yaw;

    public override void _Ready()
    {
        WorldRuntime runtime = WorldRuntime.Current;

        if (runtime  is null || !ItemDatabase.Has(ItemId))
        {
            GD.PrintErr("MOBSTAIRS no world, or no item '" + ItemId + "'");
            QueueFree();
            return;
        }

        //  The square and the flight, against the same terrain the building system builds on; the staircase is made here
        //  rather than by placing it, because a placement plays its place sound and is sent to the server, and what a mob
        //  does on it does not depend on either.
        Settlement square  = null;
        float                nearest = float.MaxValue;
        foreach (Settlement settlement in runtime.Field.Civil.Settlements)
        {
            // Squared distance from the world origin, not from the player. The square root is left
            // out because only the order matters.
            float distance = settlement.X * settlement.X + settlement.Z * settlement.Z;
            // On a tie, the square met first is kept.
            if (distance >= nearest) continue;
            nearest = distance;
            square  = settlement;
        }

        if (square is null)
        {
            GD.PrintErr("MOBSTAIRS no town square");
            QueueFree();
            return;
        }

        ItemDefinition item  = ItemDatabase.Get(ItemId);
        Vector3        shape = item.WorldSize;
        float          floor = runtime.HeightAt(square.X, square.Z);
        Transform3D    at    = new Transform3D(Basis.Identity, new Vector3(square.X, floor, square.Z));

        // Layer 1 with mask 0: the flight is only collided against and detects nothing itself.
        StaticBody3D flight = new StaticBody3D { Name = "MobStairFlight", CollisionLayer = 1, CollisionMask = 0 };
        GetTree().CurrentScene.AddChild(flight);
        BuildShapes.Colliders(flight, BuildKinds.Of(item), shape, at);

        //  A walkable top, as the real builder puts under a landing, and steps it is too: the two sit level, because a step one
        //  hop up is no way to get to the player, and the engine will not carry a floor across a drop of this size.
        const float step   = 0.2f;
        // The landing box is 0.2 thick, with its centre 0.1 below the flight's height, so its top
        // is level with the flight's top. It runs 8 m along +Z from the flight's far edge, with
        // its centre at half the depth plus 4.
        Vector3     landing = at.Origin + new Vector3(0f, shape.Y - 0.1f, shape.Z * 0.5f + 4f);
        flight.AddChild(new CollisionShape3D
            { Shape = new BoxShape3D { Size = new Vector3(3f, step, 8f) }, Position = landing });

        PackedScene model = GD.Load<PackedScene>(item.ModelPath);
        if (model?.Instantiate() is Node3D skin)
        {
            flight.AddChild(skin);
            skin.GlobalTransform = at;
        }

        _top  = (float)(floor + shape.Y);
        // The foot is 2.5 m out from the flight's near (-Z) edge, at ground height.
        _foot = new Vector3(square.X, floor, square.Z - shape.Z * 0.5f - 2.5f);

        //  Down: made on the top landing, two metres back towards the flight, facing it; up: at the foot, facing the flight.
        _start = Down ? landing + new Vector3(0f, step * 0.5f, -2f) : _foot;
        _yaw   = (float)(Down ? 0f : Mathf.Pi);

        //  The player where the mob has to go for him: on the square in front of the foot when it comes down, on the landing
        //  when it goes up.
        Player.GlobalPosition = Down ? _foot + new Vector3(0f, 0.4f, -5f) : landing + new Vector3(0f, 0.4f, 3f);

        GD.Print($"MOBSTAIRS {ItemId} on the square of {square}: {floor:0.00} to {_top:0.00}, {Species} {(Down ? "down" : "up")} from "
               + $"{_start.Snapped(Vector3.One * 0.1f)}");

        //  The terrain, the water tables and what lives are all made on the server's clock, so a mob cannot be made until a
        //  second of it has gone by.
        GetTree().CreateTimer(SettleSeconds).Timeout += Place;
    }

    private void Place()
    {
        AnimalField field = AnimalField.Current;
        if (field is null || !field.IsAuthority)
        {
            GD.PrintErr("MOBSTAIRS not the host");
            QueueFree();
            return;
        }

        // A false return or a null record both end the check.
        if (!field.ServerSpawn(Species, _start, _yaw, out _mob) || _mob is null)
        {
            GD.PrintErr("MOBSTAIRS could not place a " + Species);
            QueueFree();
            return;
        }

        //  The watch does not start until the body has been spawned, which it does not always break at once.
        _watched = 0f;
    }

    public override void _PhysicsProcess(double delta)
    {
        // A negative _watched means the mob is not placed yet or the report has already printed.
        // The end sets it back, so the report prints only once.
        if (_watched < 0f || _mob is null) return;

        if (_body is null)
        {
            // The whole tree is searched each tick until the body appears, and nothing is measured
            // before then.
            _body = Find(GetTree().Root);
            if (_body is null) return;

            //  Coming down, the body is put back where it was asked for once it is found, and the watch starts on the
            //  next tick.
            if (Down)
            {
                _body.GlobalPosition = _start;
                _mob.Position        = _start;
                return;
            }
        }

        double seconds   = delta;
        _watched += (float)seconds;

        float height = (float)_body.GlobalPosition.Y;
        _highest = Mathf.Max(_highest, height);
        _lowest  = Mathf.Min(_lowest,  height);

        //  The model against the body: if the body tips onto a wall its rig hangs at the angle the walk gave it, and the
        //  model goes where the body points, which the mended man's step ran into.
        Node3D model = _body.GetNodeOrNull<Node3D>("Model");
        // The largest vertical gap over the whole run is what the verdict tests, against 0.5 m.
        if (model is not null) _modelGap = (float)Mathf.Max(_modelGap, Mathf.Abs(model.GlobalPosition.Y - height));

        //  Whether it is going for the player or standing at what it whiffed at. The hot chase carries on moving as soon as
        //  it is struck, so the speed says very little; the state is what is being looked at.
        _chased |= _mob.State is AnimalState.Stalk or AnimalState.Attack;

        //  A step counted as it begins, and a drop as the body is off the floor and going down, which on a staircase is
        //  always wanted and never a settle at the end of it.
        bool falling = !_body.IsOnFloor() && _body.Velocity.Y < -2.5f;
        // A drop is counted on the edge into falling, so one long fall is one drop. Hops below are
        // counted the same way.
        if (falling  && !_dropping) _drops++;
        _dropping = falling;

        bool hopping = _body.Velocity.Y > 1.5f;
        if (hopping && !_rising) _hops++;
        _rising = hopping;

        //  Two lines a second of what it is doing, so the report says more than the two numbers at its end.
        _traceIn -= (float)seconds;
        // _traceIn starts at zero, so the first watched tick prints at once.
        if (_traceIn <= 0f)
        {
            _traceIn = 0.5f;
            GD.Print($"MOBSTAIRS   t={_watched:0.0} y={height - _foot.Y:0.00} "
                   + $"z={_body.GlobalPosition.Z - _foot.Z:0.00} state={_mob.State} speed={_mob.Speed:0.0} "
                   + $"stuck={_mob.StuckDuration:0.00} floor={_body.IsOnFloor()} wall={_body.IsOnWall()} "
                   + $"vy={_body.Velocity.Y:0.00}{Contacts()}");
        }

        //  Enough either way: it has got where it was going, or the clock has run out.
        bool finished = Down
            ? _lowest <= _foot.Y + 0.05f && _body.GlobalPosition.Z < _foot.Z + 2f
            : _highest >= _top - 0.05f;

        if (_watched < WatchSeconds && !finished) return;

        float apex   = (float)(Down ? _lowest - _foot.Y : _highest - _foot.Y);
        // The verdict uses a looser 0.15 m. Coming down, it also needs the body to have been at
        // the top, so a mob that never stood on the landing does not count as arriving.
        bool  arrived = Down ? _lowest <= _foot.Y + 0.15f && _highest >= _top - 0.15f
                                  : _highest >= _top - 0.15f;

        // "ok" needs every condition to hold. Any other result is a failure only if the mob
        // chased, because one that never went for the player says nothing about the stairs.
        string verdict = arrived && _hops == 0 && _drops == 0 && _modelGap <= 0.5f ? "ok"
                       : _chased                                                    ? "FAIL"
                                                                                    : "no chase (it never went for the player; run it again)";

        GD.Print($"MOBSTAIRS {Species} {(Down ? "down" : "up")} reached {apex:0.00} m (flight 0.00 to {_top - _foot.Y:0.00}) "
               + $"in {_watched:0.0} s, {_hops} hop(s), {_drops} drop(s), model up to {_modelGap:0.00} m off the body: {verdict}");

        _watched = -1f;
        QueueFree();
    }

    /// <summary>What the body last bumped, and at what height, so a hop off a piece can be told from a stair.</summary>
    private string Contacts()
    {
        System.Text.StringBuilder line = new System.Text.StringBuilder();
        // _body is tested on each pass, so a null body gives an empty string.
        for (int index = 0; _body is not null && index < _body.GetSlideCollisionCount(); index++)
        {
            KinematicCollision3D hit = _body.GetSlideCollision(index);
            Vector3 where = hit.GetPosition() - _foot;
            line.Append($" [n=({hit.GetNormal().X:0.00},{hit.GetNormal().Y:0.00},{hit.GetNormal().Z:0.00}) "
                      + $"at y {where.Y:0.00} z {where.Z:0.00} {(hit.GetCollider() as Node)?.Name}]");
        }
        return line.ToString();
    }

    /// <summary>The body the record was made into: the one in the scene whose record it is.</summary>
    private Animal Find(Node node)
    {
        // The body is matched by reference to the record ServerSpawn returned, not by species or
        // position.
        if (node is Animal body && ReferenceEquals(body.Record, _mob)) return body;

        foreach (Node child in node.GetChildren())
        {
            Animal found = Find(child);
            if (found is not null) return found;
        }
        return null;
    }

}
