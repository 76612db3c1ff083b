using System;
using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Places the vehicle ahead of the player and, for every gait and lateral offset, walks the player
/// into its hull, counting the trials that end with the body inside.  Trace prints the body every
/// physics frame while input is held, plus a hull profile up front.
/// </summary>
public sealed partial class VehicleWalkCheck : Node3D
{
    /// <summary>Vehicle spec to place and walk into.</summary>
    public string SpecId { get; init; } = "oxe14";
    public required PlayerController Player { get; init; }
    /// <summary>Yaw added to the placed vehicle relative to the approach direction, degrees.</summary>
    public float Angle { get; init; }
    public bool Trace { get; init; }
    /// <summary>Give the local peer control of the vehicle and start its engine.</summary>
    public bool Dynamic { get; init; }
    /// <summary>Run only the trip gait.</summary>
    public bool OnlyTrip { get; init; }
    /// <summary>Shrink the player's capsule to 0.28 m radius and 1.68 m height.</summary>
    public bool Female { get; init; }
    private Vehicle _vehicle = null!;
    private readonly System.Collections.Generic.List<(float Lateral, Gait Stance)> _trials = new();
    private int _trial = -1;
    private float _clock;
    private Vector3 _forward;
    private bool _holding;
    private bool _tripped;
    private float _jumpClock;
    private int _entered;
    private float _deepest;
    private float _highestInside;

    // Lateral offsets, in vehicle-local z, at which each trial starts.
    static readonly float[] Places = { -3f, -2f, -1f, -0.5f, 0.5f, 1.5f, 2.3f, 3f, 4f };

    // Stance per trial.
    private enum Gait { Walk, Sprint, Jump, Crouch, Trip }

    // Every gait runs, in this order.
    static readonly Gait[] Gaits = { Gait.Walk, Gait.Sprint, Gait.Jump, Gait.Crouch, Gait.Trip };

    private void Begin(int index)
    {
        var lateral = _trials[index].Lateral;
        // Feet on the ground beside the hull, three metres back along the approach.
        var start = _vehicle.GlobalTransform * new Vector3(1.25f, 0f, lateral) - _forward * 3f;
        // Ground height replaces the hull-derived height, and with no world the transformed height
        // stays. Local x 1.25 sits 0.15 m outside the 1.1 half-width that Inside tests.
        start.Y = WorldRuntime.Current?.HeightAt(start.X, start.Z) ?? start.Y;
        // The 0.05 m lift keeps the body from starting below the ground.
        Player.GlobalPosition = start + Vector3.Up * 0.05f;
        Player.Velocity = Vector3.Zero;
        // Without this the teleport would be smoothed from where the previous trial ended.
        Player.ResetPhysicsInterpolation();
        _clock = 0f;
        _holding = false;
        _tripped = false;
        _jumpClock = 0f;
        // MaxValue means no sample yet; the outside branch relies on it to record the clearance
        // only once.
        _deepest = float.MaxValue;
        _highestInside = float.MinValue;
    }

    private static void Release()
    {
        Input.ActionRelease("move_forward");
        Input.ActionRelease("sprint");
        Input.ActionRelease("crouch");
        Input.ActionRelease("jump");
    }

    // The hull's box in vehicle-local space.
    private static bool Inside(Vector3 local) =>
        Mathf.Abs(local.X) < 1.1f && local.Z > -3.3f && local.Z < 4.3f && local.Y < 2.5f;

    public override void _PhysicsProcess(double delta)
    {
        // A freed vehicle halts the check without a summary.
        if (_vehicle is null || !GodotObject.IsInstanceValid(_vehicle)) return;
        var dt = (float)delta;
        // _trial is -1 on the first frame, so that pass only starts trial 0. Each trial closes
        // after 4.9 s, and starting the next one takes a frame of its own.
        if (_trial < 0 || _clock >= 4.9f)
        {
            if (_trial >= 0)
            {
                Release();
                var (lateral, gait) = _trials[_trial];
                // Only an inside sample can drop _deepest below 1.1, because outside samples store
                // at least 1.1. A trial counts if any sampled frame was inside the box.
                if (_deepest < 1.1f)
                {
                    _entered++;
                    GD.Print($"VEHICLEWALK   INSIDE  {gait,-6} angle {Angle,4:0} z {lateral,5:0.0}  deepest |x| {_deepest:0.00}  body y up to {_highestInside:0.00}");
                }
            }
            _trial++;
            if (_trial >= _trials.Count)
            {
                GD.Print($"VEHICLEWALK {SpecId} angle {Angle:0}: {_entered} of {_trials.Count} trials ended with the body inside the vehicle");
                // This stops further frames, but the node stays in the tree.
                SetPhysicsProcess(false);
                return;
            }
            Begin(_trial);
            return;
        }
        _clock += dt;
        var plan = _trials[_trial].Stance;
        if (!_holding && _clock >= Settle)
        {
            _holding = true;
            Input.ActionPress("move_forward");
            // Trip runs at sprint speed.
            if (plan is Gait.Sprint or Gait.Trip) Input.ActionPress("sprint");
            if (plan == Gait.Crouch) Input.ActionPress("crouch");
        }
        // The trip fires 0.35 s after forward is first pressed.
        if (plan == Gait.Trip && !_tripped && _holding && _clock >= 0.75f)
        {
            _tripped = true;
            Player.Trip(true);
        }
        // Press jump every 0.6 s and let go of it after 0.1 s.
        if (_holding && plan == Gait.Jump)
        {
            // This clock starts when input is first held, so the first press comes 0.6 s later.
            // The release is re-sent every frame from 0.1 s until the next press.
            _jumpClock += dt;
            if (_jumpClock >= 0.6f)
            {
                _jumpClock = 0f;
                Input.ActionPress("jump");
            }
            else if (_jumpClock >= 0.1f)
                Input.ActionRelease("jump");
        }
        // This is the player origin in hull space. From 4.1 s to the close at 4.9 s it is sampled
        // every frame, with all inputs still pressed until Release.
        var local = _vehicle.GlobalTransform.AffineInverse() * Player.GlobalPosition;
        if (Trace && _holding)
            GD.Print($"VEHICLEWALK   t {_clock:0.00} local {local.Snapped(Vector3.One*0.01f)} v {Player.Velocity.Snapped(Vector3.One*0.1f)} floor {Player.IsOnFloor()} onVeh {Player.IsStandingOnVehicle}");
        // Sample the body from just before the hold ends until the trial closes.
        if (_clock >= Hold - 0.4f)
        {
            if (Inside(local))
            {
                _deepest = Mathf.Min(_deepest, Mathf.Abs(local.X));
                _highestInside = Mathf.Max(_highestInside, local.Y);
            }
            else if (_deepest == float.MaxValue)
                _deepest = Mathf.Max(Mathf.Abs(local.X), 1.1f);  // passed clean: the outside clearance through the trial
        }
    }

    const float Settle = 0.4f;
    const float Hold = 4.5f;

    public override void _Ready()
    {
        // Approach along the camera's forward (or the player's), flattened onto the ground.
        var lens = GetViewport().GetCamera3D();
        var forward = (lens is not null ? lens.GlobalBasis : Player.GlobalBasis).Z;
        // Basis Z points back from the view, hence the negation. Dropping Y before normalising
        // keeps the approach level.
        _forward = new Vector3(-forward.X, 0, -forward.Z).Normalized();
        // The vehicle goes 6 m ahead, and each trial starts 3 m back from the hull beside it.
        var place = Player.GlobalPosition + _forward * 6f;
        place.Y = WorldRuntime.Current?.HeightAt(place.X, place.Z) ?? Player.GlobalPosition.Y;
        var posed = GameSession.Current?.Vehicles.ServerPlace(SpecId, place, (float)(Mathf.Atan2(_forward.Z, -_forward.X) + Mathf.DegToRad(Angle)), false);
        _vehicle = posed!;
        // The node frees itself, and _PhysicsProcess returns while _vehicle is null.
        if (_vehicle is null) { GD.PrintErr("VEHICLEWALK could not place the vehicle"); QueueFree(); return; }
        if (Female)
        {
            // This edits the capsule shapes in place, and nothing here restores their size.
            foreach (var child in Player.GetChildren())
                if (child is CollisionShape3D pill && pill.Shape is CapsuleShape3D capsule)
                {
                    capsule.Radius = 0.28f;
                    capsule.Height = 1.68f;
                    GD.Print($"VEHICLEWALK capsule now {capsule.Radius} x {capsule.Height}");
                }
        }
        if (Dynamic)
        {
            _vehicle.SetController(NetworkService.Instance.LocalPeerId);
            _vehicle.ToggleEngine();
        }
        // Gait is the outer loop and offset the inner: 45 trials, or 9 with OnlyTrip.
        foreach (var stance in Gaits) foreach (var lateral in Places)
            if (!OnlyTrip || stance == Gait.Trip)
                _trials.Add((lateral, stance));
        if (Trace) Profile();
        GD.Print($"VEHICLEWALK {SpecId} angle {Angle:0}: {_trials.Count} trials");
    }

    // Prints, per height and z, the local x where a ray in from the right first meets the hull.
    private void Profile()
    {
        var space = GetWorld3D().DirectSpaceState;
        float[] heights = { 0.2f, 0.5f, 0.8f, 1.1f, 1.35f, 1.6f, 2.0f, 2.6f, 3.3f };
        GD.Print("VEHICLEWALK profile: x where a ray in from the right first meets the hull (- = none)");
        GD.Print("VEHICLEWALK     y:    " + string.Join(" ", Array.ConvertAll(heights, h => $"{h,5:0.00}")));
        // Steps in z by Settle's 0.4 m.
        for (var z = -3.4f; z <= 4.6f; z += Settle)
        {
            var row = string.Empty;
            foreach (var height in heights)
            {
                // Rays span local x +4 to -4, beyond the 1.1 m half-width. The hit is logged back
                // in hull space.
                var from = _vehicle.GlobalTransform * new Vector3(+4f, height, z);
                var to = _vehicle.GlobalTransform * new Vector3(-4f, height, z);
                var hit = Rays.Cast(space, from, to, uint.MaxValue);
                row += hit.Collided ? $"{(_vehicle.GlobalTransform.AffineInverse() * hit.Position).X,5:0.00} " : "    - ";
            }
            GD.Print($"VEHICLEWALK   z {z,5:0.0}: {row}");
        }
    }
}
