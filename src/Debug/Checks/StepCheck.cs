#if DEBUG
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Places a flight of stairs ahead of the player and holds forward against it
/// for a few seconds. Reports how high he stood above the flight's base, and
/// whether the animation ever left its ground state while he was on the flight.
/// </summary>
public sealed partial class StepCheck : Node3D
{
    const float Seconds = 6f;

    public string ItemId { get; init; } = "wood_steps";
    public required PlayerController Player { get; init; }
    /// <summary>Let go once the player is standing this many metres above the
    /// flight's base, and watch him from the side.</summary>
    public float StandAt { get; init; } = 0;
    PlayerAnimator _animator;
    float _startY;
    Transform3D _flight;
    Vector3 _flightSize;
    bool _landedOnce, _standing;
    float _highest, _elapsed;
    readonly Dictionary<string, int> _offState = new();

    static PlayerAnimator Find(Node node)
    {
        foreach (Node child in node.GetChildren(false))
        {
            if (child is PlayerAnimator anim)
                return anim;
            if (Find(child) is { } deeper)
                return deeper;
        }
        return null;
    }

    public override void _Ready()
    {
        if (!ItemDatabase.Has(ItemId))
        {
            GD.PrintErr($"STEPCHECK no item '{ItemId}'");
            QueueFree();
            return;
        }
        ItemDefinition def = ItemDatabase.Get(ItemId);
        Camera3D cam = GetViewport().GetCamera3D();
        Vector3 forward = -(cam != null ? cam.GlobalBasis : Player.GlobalBasis).Z;
        Vector3 dir = new Vector3(forward.X, 0, forward.Z).Normalized();
        BuildKind kind = BuildKinds.Of(def);
        // Stairs face up-slope, so stand them at the foot pointing down it.
        Vector3 face = kind == BuildKind.Steps ? -dir : dir;
        Vector3 o = Player.GlobalPosition + dir * (5f + (float)def.WorldSize.Z * 0.5f);
        o.Y = WorldRuntime.Current?.HeightAt((float)o.X, (float)o.Z) ?? Player.GlobalPosition.Y;
        Basis b = new(new Vector3(face.Z, 0, -face.X), Vector3.Up, face);
        Transform3D at = new(b, o);

        StaticBody3D body = new() { Name = "Flight", CollisionLayer = 1, CollisionMask = 0 };
        GetTree().CurrentScene.AddChild(body);
        BuildShapes.Colliders(body, kind, def.WorldSize, at);

        Node3D model = GD.Load<PackedScene>(def.ModelPath)?.Instantiate() as Node3D;
        if (model != null)
        {
            body.AddChild(model);
            model.GlobalTransform = at;
        }

        _animator = Find(Player);
        _flight = at;
        _flightSize = def.WorldSize;
        _startY = (float)o.Y;
        FootPlacement.Trace = true;
        _highest = float.MinValue;
        Input.ActionPress("move_forward");
        GD.Print($"STEPCHECK {ItemId} ({kind}) at {o.Snapped(Vector3.One * 0.1f)}, player y {_startY:0.00}");
    }

    public override void _PhysicsProcess(double delta)
    {
        _landedOnce |= Player.IsOnFloor();
        Vector3 local = _flight.AffineInverse() * Player.GlobalPosition;
        bool onFlight = Mathf.Abs(local.X) < _flightSize.X * 0.5f
            && Mathf.Abs(local.Z) < _flightSize.Z * 0.5f;
        if (_animator != null && _landedOnce && onFlight && _animator.CurrentState != "Ground")
        {
            if (!_offState.ContainsKey(_animator.CurrentState))
                GD.Print($"STEPCHECK   {_animator.CurrentState} begins at t {_elapsed:0.00}, " +
                    $"{Player.GlobalPosition.Y - _startY:0.00} m up the flight, " +
                    $"on floor {Player.IsOnFloor()}, landed {Player.LandedThisFrame}, medium {Player.Medium}");
            _offState[_animator.CurrentState] = _offState.GetValueOrDefault(_animator.CurrentState) + 1;
        }
        float was = _elapsed;
        _elapsed += (float)delta;
        if (Player.IsOnFloor())
            _highest = (float)Mathf.Max(_highest, Player.GlobalPosition.Y);
        if (Mathf.FloorToInt(was * 4) != Mathf.FloorToInt(_elapsed * 4))
        {
            Vector3 p = Player.GlobalPosition;
            float ground = WorldRuntime.Current?.HeightAt((float)p.X, (float)p.Z) ?? (float)p.Y;
            GD.Print($"STEPCHECK   t {_elapsed:0.00}  pos {p.Snapped(Vector3.One * 0.01f)}  " +
                $"above ground {p.Y - ground:0.00}  medium {Player.Medium}");
        }
        if (StandAt > 0 && !_standing && Player.IsOnFloor() && Player.GlobalPosition.Y - _startY >= StandAt)
        {
            Input.ActionRelease("move_forward");
            _standing = true;
            Vector3 right = _flight.Basis.X.Normalized();
            Camera3D look = new()
            {
                Name = "StepCheckView",
                Fov = 55,
            };
            GetTree().CurrentScene.AddChild(look);
            look.GlobalPosition = Player.GlobalPosition + right * 3.2f + Vector3.Up * 1.1f;
            look.LookAt(Player.GlobalPosition + Vector3.Up * 0.7f, Vector3.Up);
            look.Current = true;
        }
        if (_elapsed < Seconds)
            return;
        Input.ActionRelease("move_forward");
        GD.Print($"STEPCHECK {ItemId} animation off the ground state while on the flight: " +
            (_offState.Count == 0
                ? "none"
                : string.Join(", ", _offState.Select(kv => $"{kv.Key} x{kv.Value}"))));
        GD.Print($"STEPCHECK {ItemId} stood {_highest - _startY:0.00} m above the flight's base " +
            $"(top tread at {ItemDatabase.Get(ItemId).WorldSize.Y:0.00})");
        SetPhysicsProcess(false);
    }
}
#endif
