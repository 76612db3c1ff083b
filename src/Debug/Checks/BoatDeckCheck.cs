using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Debug check for standing on a boat's open deck. It places a boat on open sea near the
/// player and puts the player on the aft deck. The player then boards, moves across to
/// another seat and gets out. Last, the player walks aft and forward along the deck.
/// Every tick the player is off the seat, it records whether the player has dropped below
/// the deck surface over the aft deck and whether the player is swimming.
/// </summary>
public sealed partial class BoatDeckCheck : Node3D
{
    const float DeckTop = 1.55f;

    /// <summary>The vehicle spec placed on the sea.</summary>
    public string SpecId { get; init; } = "gadda16";

    public required PlayerController Player { get; init; }

    /// <summary>Logs the player's state for every physics tick spent off the seat and
    /// not under the deck.</summary>
    public bool Trace { get; init; }

    /// <summary>Places the boat on open sea and stands the player on its deck.</summary>
    public override void _Ready()
    {
        // The boat needs open water, searched for outward from the player.
        var sea = FindSea(Player.GlobalPosition);
        if (sea is not { } s)
        {
            GD.PrintErr("BOATDECK no open sea within 3 km");
            QueueFree();
            return;
        }

        _boat = GameSession.Current?.Vehicles.ServerPlace(SpecId, s, yaw: 0f);
        if (_boat is null) { GD.PrintErr("BOATDECK could not place the boat"); QueueFree(); return; }
        Player.GlobalPosition = _boat.GlobalTransform * DeckSpot;
        Player.Velocity = Vector3.Zero;
        Player.ResetPhysicsInterpolation();
        GD.Print($"BOATDECK {SpecId} placed at {s.Snapped(Vector3.One * 0.1f)}");
    }

    /// <summary>A world point on rings around <paramref name="from"/> where the ground lies
    /// below -2.5 at the point and 10 m around it, and where <see cref="WaterSystem.HasWaterAt"/>
    /// reports water.</summary>
    static Vector3? FindSea(Vector3 from)
    {
        if (WorldRuntime.Current is not { } world || WaterSystem.Instance is not { } water) return null;
        // Rings run from 40 m to 2980 m, 30 m apart, with 24 bearings 15° apart on each, at y 0.
        for (float r = 40f; r <= 3000f; r += 30f)
        for (int i = 0; i < 24; i++)
        {
            float a = (float)(i * System.Math.PI * 2 / 24);
            var p = new Vector3(from.X + Mathf.Cos(a) * r, 0, from.Z + Mathf.Sin(a) * r);
            bool dry = true;
            // The centre and four points 10 m away must all lie below -2.5. One higher sample
            // rejects the candidate.
            foreach (var o in new[] { Vector3.Zero, new Vector3(10, 0, 0), new Vector3(-10, 0, 0), new Vector3(0, 0, 10), new Vector3(0, 0, -10) })
                if (world.HeightAt(p.X + o.X, p.Z + o.Z) > -2.5f) { dry = false; break; }
            if (dry && water.HasWaterAt(p)) return p;
        }
        return null;
    }

    // 0.05 m above the deck surface on the aft deck, in the boat's own frame.
    static readonly Vector3 DeckSpot = new(0f, DeckTop + 0.05f, 6f);

    Vehicle _boat;
    float _clock;
    int _phase;

    /// <summary>Phase 2's internal sequence: 0 move across to the second seat (or the
    /// only one), 1 get out, 2 wait for the next phase.</summary>
    int _step;

    // Ticks spent below the deck surface over the aft deck, ticks spent swimming,
    // and the lowest local height seen below the deck.
    int _below, _swimming;
    /// <summary>
    /// Stays float.MaxValue, and is printed as such, when no tick was under the deck.
    /// </summary>
    float _lowest = float.MaxValue;

    void Stand()
    {
        Player.GlobalPosition = _boat.GlobalTransform * DeckSpot;
        Player.Velocity = Vector3.Zero;
        Player.ResetPhysicsInterpolation();
    }

    public override void _PhysicsProcess(double delta)
    {
        // Nothing to check without a valid boat and a vehicle field to drive it through.
        if (_boat is not { } || !GodotObject.IsInstanceValid(_boat) || GameSession.Current?.Vehicles is not { } net) return;
        float dt = (float)delta;
        _clock += dt;

        switch (_phase)
        {
            case 0:
                // Stand takes the spot from the boat's transform at this moment, not from its
                // transform at placement.
                if (_clock > 4f) { Next("stand on the aft deck"); Stand(); }
                break;

            case 1:
                if (_clock > 6f) { Next("board, move across, get out"); net.RequestSeat(_boat, 0); }
                break;

            case 2:
                // Move across to another seat, then get out, then stand on the deck again.
                if (_step == 0 && _clock > 1.5f)
                {
                    // Advancing _step before the request makes each step fire once. All phase 2
                    // times count from the start of the phase: 1.5 s, 3 s, then 9 s.
                    _step++;
                    // With two or more seats this picks seat 1. With exactly one seat it asks for
                    // seat 0 again.
                    net.RequestSeat(_boat, Mathf.Min(1, _boat.Seats.Count - 1));
                    GD.Print($"BOATDECK   across to {Player.CurrentSeat?.Label}; {Exceptions()}");
                }
                else if (_step == 1 && _clock > 3f)
                {
                    _step++;
                    net.RequestLeave(_boat);
                    GD.Print($"BOATDECK   out at {Local().Snapped(Vector3.One * 0.01f)}; seated {Player.IsSeated}; {Exceptions()}");
                }
                else if (_clock > 9f) { Next("walk aft and forward along the deck"); Stand(); Player.InputEnabled = true; }
                break;

            case 3:
                Walk();
                if (_clock > 8f)
                {
                    // Release the held actions, or the holds would leak into whatever
                    // runs next in the same session.
                    Input.ActionRelease("move_back");
                    Input.ActionRelease("move_forward");
                    GD.Print($"BOATDECK {SpecId}: {_below} tick(s) under the deck (lowest local y {_lowest:0.00}), {_swimming} tick(s) swimming");
                    // Stops further ticks but leaves the node in the tree.
                    SetPhysicsProcess(false);
                    return;
                }
                break;
        }

        // Nothing is counted in phase 0, before the player is stood on the deck, or while seated,
        // since a seated player sits wherever the seat puts them.
        if (_phase == 0 || Player.IsSeated) return;
        var p = Local();
        // A box over the aft deck in the boat's frame: |x| < 1.5 and 4.4 < z < 7.35. DeckSpot at z
        // 6 lies inside it.
        bool over = Mathf.Abs(p.X) < 1.5f && p.Z > 4.4f && p.Z < 7.35f;

        // Over the aft deck and more than 0.2 m below its surface counts as under the deck.
        if (Player.Medium == PlayerController.MovementMedium.Water) _swimming++;
        // The threshold is 1.55 - 0.2 = 1.35 local y. The player is stood at 1.60, so a drop of
        // more than 0.25 m counts.
        if (over && p.Y < DeckTop - 0.2f)
        {
            _below++;
            _lowest = Mathf.Min(_lowest, p.Y);
            GD.Print($"BOATDECK   UNDER  phase {_phase} t {_clock:0.00} local {p.Snapped(Vector3.One * 0.01f)} medium {Player.Medium} sub {Player.SubmersionDepth:0.00} {Exceptions()}");
        }
        else if (Trace)
        {
            GD.Print($"BOATDECK   t {_clock:0.00} local {p.Snapped(Vector3.One * 0.01f)} v {Player.Velocity.Snapped(Vector3.One * 0.1f)} floor {Player.IsOnFloor()} onVeh {Player.IsStandingOnVehicle} medium {Player.Medium} sub {Player.SubmersionDepth:0.00} exc {Player.GetCollisionExceptions().Count}");
        }
    }

    /// <summary>Holds one move action and releases the other, switching between walking
    /// back and walking forward every 1.5 s.</summary>
    void Walk()
    {
        // True for the first 1.5 s of each 3 s cycle. At clock 4.0, 4.0 % 3 = 1.0, so the player
        // walks back.
        bool a = _clock % 3f < 1.5f;
        // Releasing before pressing keeps both actions from being held in the same tick.
        Input.ActionRelease(a ? "move_forward" : "move_back");
        Input.ActionPress(a ? "move_back" : "move_forward");
    }

    /// <summary>The player's collision exceptions, and whether the boat excepts the player.</summary>
    string Exceptions()
    {
        var ps = new List<string>();
        foreach (var b in Player.GetCollisionExceptions()) ps.Add(b.Name);
        bool exceptsPlayer = false;
        foreach (var b in _boat.GetCollisionExceptions()) exceptsPlayer |= b == Player;
        return $"player excepts [{string.Join(", ", ps)}], boat excepts player {exceptsPlayer}";
    }

    /// <summary>The player's body origin in the boat's own frame.</summary>
    Vector3 Local() => _boat.GlobalTransform.AffineInverse() * Player.GlobalPosition;

    void Next(string what)
    {
        _phase++;
        _clock = 0f;
        GD.Print($"BOATDECK phase {_phase}: {what}");
    }
}
