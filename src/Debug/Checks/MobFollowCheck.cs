/*
 * Spawns a zombie near the closest one-storey house and checks whether it follows the player
 * indoors. The check holds the player outside the open door until the zombie is stalking or
 * attacking with the player in sight, or until 15 s pass. It then moves the player inside over 3.5
 * s and measures how far the zombie gets past the house front. _Ready picks the house, the door
 * and the positions, and schedules the spawn. _PhysicsProcess drives the hold, walk and watch
 * phases from the shared _elapsed clock and prints one verdict. With Shut the door is closed after
 * entry, and success means the zombie never got in.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Leads a zombie to the nearest one-storey house. The player walks in through the door, and the check
/// then watches for 15 s whether the zombie follows them inside. With Shut the player first closes the
/// door behind them, and the zombie is expected to stay out.
/// </summary>
public sealed partial class MobFollowCheck : Node
{
    private const float WalkSeconds = 3.5f;
    private const float WatchSeconds = 15.0f;

    /// <summary>The player who is walked into the house.</summary>
    public required PlayerController Player { get; init; }

    /// <summary>Shut the door on the player after walking in, and see whether the zombie opens it.</summary>
    public bool Shut { get; init; }

    private SettlementBuilding? _house;
    private long _doorId;
    private Vector3 _door;
    private Vector3 _forward;
    private Vector3 _start;
    private Vector3 _inside;
    /// <summary>
    /// Starting at -3 keeps the player held for at least three seconds; it is reset to 0 when the
    /// walk begins, so afterwards it times the walk and the watch.
    /// </summary>
    private float _elapsed = -3f;
    private AnimalRecord? _mob;
    private float _traceIn;
    /// <summary>
    /// Starting at the lowest float lets the first Max take the first sample.
    /// </summary>
    private float _deepest = float.MinValue;
    /// <summary>
    /// Stays negative until the zombie is first counted as inside.
    /// </summary>
    private float _inAt = -1f;
    private int _trailTicks;
    private int _ticks;
    private bool _closed;
    private bool _walking;
    private float _waited;

    public override void _Ready()
    {
        WorldRuntime? world = WorldRuntime.Current;

        if (world == null)
        {
            QueueFree();
            return;
        }

        Vector3 at = Player.GlobalPosition;
        float best = float.MaxValue;
        BuildField? field;

        foreach (SettlementBuilding b in world.Field.Civil.Buildings)
        {
            // Squared XZ distance is enough to find the nearest building without a square root.
            float d = (float)new Vector2(b.X - at.X, b.Z - at.Z).LengthSquared();

            if (b.Type is "cottage" or "cabin" or "stonehouse" or "shed" && d < best)
            {
                best = d;
                _house = b;
            }
        }

        if (_house == null)
        {
            GD.PrintErr("MOBFOLLOW no one-storey house");
            QueueFree();
            return;
        }

        // The first piece that is a doorway gives the door position and its packed id.
        for (int i = 0; i < _house.Pieces.Length; i++)
        {
            if (!SettlementDoor.IsDoorway(_house.Pieces[i].Piece))
            {
                continue;
            }

            _door = new Vector3(_house.Pieces[i].X, 0.0f, _house.Pieces[i].Z);
            _doorId = SettlementDoor.Pack(_house.Id, i);
            break;
        }

        field = BuildField.Current;

        // The door is opened at the start so the zombie has a way in; without a BuildField it is
        // left alone.
        if (field != null && !field.IsSettlementDoorOpen(_doorId))
        {
            field.ServerToggleSettlementDoor(_doorId, 0);
        }

        _forward = new Vector3(_house.ForwardX, 0.0f, _house.ForwardZ);
        // This is forward turned a quarter turn in the XZ plane: forward (0, 0, 1) gives right (1,
        // 0, 0).
        Vector3 right = new Vector3(_forward.Z, 0.0f, -_forward.X);
        _start = Ground(world, _door + (_forward * 5.0f));
        _inside = Ground(world, _door - (_forward * 2.5f) + (right * 1.0f));
        // The terrain height is replaced by the floor height, so the player stands on the floor.
        _inside.Y = _house.FloorY + 0.05f;
        Player.GlobalPosition = _start;
        Player.Velocity = Vector3.Zero;
        // The zombie starts 10 m out along forward and 11 m to the side, well away from the door.
        Vector3 mobAt = Ground(world, _door + (_forward * 10.0f) + (right * 11.0f));

        GD.Print($"MOBFOLLOW {_house.Type} #{_house.Id} door at ({_door.X:0.0}, {_door.Z:0.0}), zombie from {mobAt.Snapped(Vector3.One * 0.1f)}" + (Shut ? ", door to be shut behind the player" : string.Empty));

        // A second from now, past the authority's first tick: someone has to own the mob.
        GetTree().CreateTimer(1.0, true).Timeout += () =>
        {
            AnimalField? a = AnimalField.Current;

            if (a != null && a.IsAuthority)
            {
                Vector3 toward = Player.GlobalPosition - mobAt;
                // The yaw Atan2(-x, -z) turns the zombie's -Z front toward the player.
                a.ServerSpawn("zombie", mobAt, (float)Mathf.Atan2(-toward.X, -toward.Z), out _mob);
            }
        };
    }

    private static Vector3 Ground(WorldRuntime world, Vector3 at)
    {
        return new Vector3(at.X, world.HeightAt((float)at.X, (float)at.Z) + 0.1f, at.Z);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_house == null)
        {
            return;
        }

        float dt = (float)delta;
        _elapsed += dt;
        bool saw = _mob is { State: AnimalState.Stalk or AnimalState.Attack, SeesTarget: true };

        // Hold the player at the door until the zombie has seen him and is on its way, so the
        // number means "away from home", not "back before it even woke".
        if (_elapsed < 0.0f || _mob == null || (!_walking && !saw && _waited < WatchSeconds))
        {
            Player.GlobalPosition = _start;
            Player.Velocity = Vector3.Zero;
            // Waiting only counts after the initial hold, so after 15 s of it the walk starts even
            // if the zombie never noticed the player.
            _waited += _elapsed >= 0.0f ? dt : 0.0f;
            return;
        }

        if (!_walking)
        {
            _walking = true;
            // The walk and watch times are counted from this tick.
            _elapsed = 0.0f;
            GD.Print($"MOBFOLLOW zombie {(saw ? "is coming" : "never saw the player")} after {_waited:0.0} s; walking in");
        }

        // Seconds since the player reached the inside point; negative during the walk.
        float t = _elapsed - WalkSeconds;
        Vector3 p = _mob.Position;
        float depth = (float)((p.X - _house.X) * _house.ForwardX + (p.Z - _house.Z) * _house.ForwardZ);
        // Zero at the front wall and positive inside. For a house of Depth 6 with the zombie 1 m
        // out from the centre, this gives 3 - 1 = 2 m in.
        float into = (_house.Depth * 0.5f) - depth;
        _traceIn -= dt;

        if (_traceIn <= 0.0f)
        {
            // A trace line is printed every half second.
            _traceIn = 0.5f;
            GD.Print($"MOBFOLLOW   t={t:0.0} state={_mob.State} depth={into:0.00} to player {p.DistanceTo(Player.GlobalPosition):0.0} m " +
                $"sees={_mob.SeesTarget} trail={_mob.OnTrail} waypoint={(_mob.OnTrail ? _mob.TrailWaypoint.Snapped(Vector3.One * 0.1f) : Vector3.Zero)} " +
                $"stuck={_mob.StuckDuration:0.00} hp={_mob.Health:0}");
        }

        if (_elapsed < WalkSeconds)
        {
            float u = _elapsed / WalkSeconds;
            Vector3 sill = _door;
            sill.Y = _house.FloorY + 0.05f;
            // The first 60% of the walk goes from the start to the sill, and the rest goes from
            // the sill to the inside point. At u = 0.3 the player is halfway to the sill.
            Player.GlobalPosition = u < 0.6f ? _start.Lerp(sill, u / 0.6f) : sill.Lerp(_inside, (u - 0.6f) / 0.4f);
            Player.Velocity = Vector3.Zero;
            return;
        }

        Player.GlobalPosition = _inside;
        Player.Velocity = Vector3.Zero;

        // Once inside, the player shuts the door behind them.
        if (Shut && !_closed)
        {
            _closed = true;

            // Toggling is guarded so a door that is already closed is not opened again.
            if (BuildField.Current?.IsSettlementDoorOpen(_doorId) ?? false)
            {
                BuildField.Current.ServerToggleSettlementDoor(_doorId, 0);
            }

            GD.Print("MOBFOLLOW door shut behind the player");
        }

        _deepest = Mathf.Max(_deepest, into);

        // More than 0.8 m past the front wall counts as in, and the first time this happens is
        // kept.
        if (into > 0.8f && _inAt < 0.0f)
        {
            _inAt = t;
        }

        _ticks += 1;
        _trailTicks += _mob.OnTrail ? 1 : 0;

        // Without Shut the check ends as soon as the zombie gets in; with Shut it always watches
        // the full 15 s.
        if (t < WatchSeconds && (_inAt < 0.0f || Shut))
        {
            return;
        }

        bool got = _inAt >= 0.0f;
        bool ok = Shut ? !got : got;
        GD.Print($"MOBFOLLOW zombie {(got ? $"got in after {_inAt:0.0} s" : $"stayed out (deepest {_deepest:0.00} m)")}, " + $"on the trail {100.0f * _trailTicks / Mathf.Max(_ticks, 1):0}% of the time: {(ok ? "ok" : "FAIL")}");
        // Processing stops so the verdict is printed only once.
        SetPhysicsProcess(false);
    }
}
