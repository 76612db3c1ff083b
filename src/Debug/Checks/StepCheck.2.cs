using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Climbs a real construct of the item under test at full speed and reports
/// what `FootPlacement` had to do about it.
///
/// The construct is built through `BuildShapes` and its model scene, five metres
/// ahead of the player and set on the ground there.
/// </summary>
public sealed partial class StepCheck : Node3D
{
    /// <summary>
    /// Which item. A catalogue id, so the same script measures a stair and a
    /// ramp.
    /// </summary>
    public string ItemId { get; init; } = "wood_steps";

    /// <summary>
    /// Required: every frame reads this player's floor contact and position, and the camera
    /// fallback uses its facing.
    /// </summary>
    public required PlayerController Player { get; init; }

    /// <summary>
    /// Climbing lets go of the keys at this height.
    /// </summary>
    public float StandAt { get; init; }

    /// <summary>
    /// Length of the run. At six seconds the key is let go, the report is printed and physics
    /// processing stops.
    /// </summary>
    private const float Seconds = 6f;

    private PlayerAnimator _animator;
    private float _startY;
    private Transform3D _flight;
    private Vector3 _flightSize;
    /// <summary>
    /// Stays false until the player first touches floor, so states during the drop after spawning
    /// are not counted.
    /// </summary>
    private bool _landedOnce;
    private bool _standing;
    private float _highest;
    private float _elapsed;

    // Animation states the player reached while it was OVER the construct, by name,
    // with the number of frames spent in each. Empty is the only passing answer.
    private readonly Dictionary<string, int> _offState = new();

    // The first PlayerAnimator below the node, depth first.
    private static PlayerAnimator Find(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is PlayerAnimator hit) return hit;
            if (Find(child) is { } deeper) return deeper;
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
        ItemDefinition item = ItemDatabase.Get(ItemId);

        // Five metres ahead of the way the player is looking, on the ground there.
        Camera3D camera = GetViewport().GetCamera3D();
        Vector3 forward = camera != null ? -camera.GlobalBasis.Z : -Player.GlobalBasis.Z;
        // Flattened so a camera pitched up or down still places the construct level, straight
        // ahead.
        forward = new Vector3(forward.X, 0f, forward.Z).Normalized();
        BuildKind kind = BuildKinds.Of(item);
        // Steps are turned back towards the player; anything else faces away.
        Vector3 faceTowards = kind == BuildKind.Steps ? -forward : forward;
        // Half the item's depth is added so its near edge, not its centre, is five metres out. A
        // depth of 2 puts the centre 6 m ahead.
        Vector3 centre = Player.GlobalPosition + forward * (5f + item.WorldSize.Z * 0.5f);
        centre.Y = WorldRuntime.Current?.HeightAt(centre.X, centre.Z) ?? Player.GlobalPosition.Y;

        // Turns the facing a quarter turn about Up, giving a right-handed basis whose local Z is
        // the facing. Facing (0,0,1) gives right (1,0,0).
        Vector3 right = new Vector3(faceTowards.Z, 0f, -faceTowards.X);
        Transform3D flight = new(new Basis(right, Vector3.Up, faceTowards), centre);

        // On layer 1 so the player can stand on it. Mask 0 because the body itself detects
        // nothing.
        StaticBody3D body = new() { Name = "Flight", CollisionLayer = 1, CollisionMask = 0 };
        GetTree().CurrentScene.AddChild(body);
        BuildShapes.Colliders(body, kind, item.WorldSize, flight);

        if (GD.Load<PackedScene>(item.ModelPath)?.Instantiate() is Node3D visual)
        {
            body.AddChild(visual);
            // Given the same transform as the colliders, so what is seen matches what is walked
            // on.
            visual.GlobalTransform = flight;
        }

        _animator = Find(Player);
        _flight = flight;
        _flightSize = item.WorldSize;
        _startY = centre.Y;
        FootPlacement.Trace = true;
        _highest = float.MinValue;
        // Holds the action as if the key were down, until `ActionRelease`.
        Input.ActionPress("move_forward");
        GD.Print($"STEPCHECK {ItemId} ({kind}) at {centre.Snapped(Vector3.One * 0.1f)}, player y {_startY:0.00}");
    }

    public override void _PhysicsProcess(double delta)
    {
        _landedOnce |= Player.IsOnFloor();
        // The player in the flight's own frame. Over means inside the footprint's width and depth,
        // at any height.
        Vector3 local = _flight.AffineInverse() * Player.GlobalPosition;
        bool over = Mathf.Abs(local.X) < _flightSize.X * 0.5f && Mathf.Abs(local.Z) < _flightSize.Z * 0.5f;
        if (_animator != null && _landedOnce && over && _animator.CurrentState != "Ground")
        {
            // Logged only on a state's first frame; later frames only add to its count.
            if (!_offState.ContainsKey(_animator.CurrentState))
                GD.Print($"STEPCHECK   {_animator.CurrentState} begins at t {_elapsed:0.00}, {Player.GlobalPosition.Y - _startY:0.00} m up the flight, on floor {Player.IsOnFloor()}, landed {Player.LandedThisFrame}, medium {Player.Medium}");
            _offState[_animator.CurrentState] = _offState.GetValueOrDefault(_animator.CurrentState) + 1;
        }
        float previous = _elapsed;
        _elapsed += (float)delta;
        if (Player.IsOnFloor()) _highest = Mathf.Max(_highest, Player.GlobalPosition.Y);
        // Prints four times a second: the quarter-second index changes when t goes from 0.24 to
        // 0.26.
        if (Mathf.FloorToInt(previous * 4f) != Mathf.FloorToInt(_elapsed * 4f))
        {
            Vector3 at = Player.GlobalPosition;
            float floor = WorldRuntime.Current?.HeightAt(at.X, at.Z) ?? at.Y;
            GD.Print($"STEPCHECK   t {_elapsed:0.00}  pos {at.Snapped(Vector3.One * 0.01f)}  above ground {at.Y - floor:0.00}  medium {Player.Medium}");
        }

        // `StandAt` of zero or less never stops the climb. `_standing` makes this happen at most
        // once.
        if (StandAt > 0f && !_standing && Player.IsOnFloor() && Player.GlobalPosition.Y - _startY >= StandAt)
        {
            Input.ActionRelease("move_forward");
            _standing = true;
            // A camera off to the flight's side and a little above, looking at the player.
            Vector3 up = _flight.Basis.X.Normalized();
            Camera3D overhead = new() { Name = "StepCheckView", Fov = 55f };
            GetTree().CurrentScene.AddChild(overhead);
            overhead.GlobalPosition = Player.GlobalPosition + up * 3.2f + Vector3.Up * 1.1f;
            overhead.LookAt(Player.GlobalPosition + Vector3.Up * 0.7f, Vector3.Up);
            overhead.Current = true;
        }

        if (_elapsed < Seconds) return;
        // Released here as well for runs where `StandAt` was never reached.
        Input.ActionRelease("move_forward");
        GD.Print($"STEPCHECK {ItemId} animation off the ground state while on the flight: " + (_offState.Count == 0 ? "none" : string.Join(", ", System.Linq.Enumerable.Select(_offState, kv => $"{kv.Key} x{kv.Value}"))));
        // Height is measured from the ground under the construct's centre and set against the
        // item's height.
        GD.Print($"STEPCHECK {ItemId} stood {_highest - _startY:0.00} m above the flight's base (top tread at {ItemDatabase.Get(ItemId).WorldSize.Y:0.00})");
        SetPhysicsProcess(false);
    }
}
