/*
 * Hangs a 5 kg, one-unit bar from each joint under test and, after three seconds of physics,
 * prints how far each bar has tipped below horizontal against its limit, then quits. _Ready builds
 * each case through Add, spaced along x, and Add records it in _cases. _PhysicsProcess reads that
 * list once its own timer passes three seconds.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Debug;

/// <summary>
/// Checks whether joint angle limits hold. A heavy arm is hung from each joint
/// under test and left alone three seconds; its droop is then printed against
/// the limit it was given, and the game quits.
/// </summary>
public partial class JointProbe : Node3D
{
    public override void _Ready()
    {
        var x = 0f;
        Add("cone swing16 twist10", ref x, 16f, _ => new ConeTwistJoint3D(),
            (j, s) => { j.Set("swing_span", Mathf.DegToRad(16)); j.Set("twist_span", Mathf.DegToRad(10)); });
        Add("cone swing45 twist10", ref x, 45f, _ => new ConeTwistJoint3D(),
            (j, s) => { j.Set("swing_span", Mathf.DegToRad(45)); j.Set("twist_span", Mathf.DegToRad(10)); });
        Add("6dof ±16", ref x, 16f, _ => new Generic6DofJoint3D(),
            (j, s) => { foreach (var axis in new[] { "x", "y", "z" })
            {
                j.Set($"angular_limit_{axis}/enabled", true);
                j.Set($"angular_limit_{axis}/upper_angle", Mathf.DegToRad(16));
                j.Set($"angular_limit_{axis}/lower_angle", Mathf.DegToRad(-16));
            } });
    }

    private readonly List<(string name, RigidBody3D bar, Node3D anchor, float expected)> _cases = [];

    private void Add(string name, ref float x, float expected, Func<RigidBody3D, Joint3D> make, System.Action<Joint3D, float> limit)
    {
        // Layer and mask are zero, so nothing collides and only the joint holds the bar up.
        var anchor = new StaticBody3D { Position = new(x, 3, 0), CollisionLayer = 0, CollisionMask = 0 };
        AddChild(anchor);
        // The bar's centre sits half a unit out, so one end of the one-unit box meets the joint
        // point at x.
        var bar = new RigidBody3D { Position = new(x + .5f, 3, 0), Mass = 5f, CollisionLayer = 0, CollisionMask = 0 };
        bar.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new(1, .1f, .1f) } });
        AddChild(bar);
        var joint = make(bar);
        joint.Position = new(x, 3, 0);
        AddChild(joint);
        limit(joint, expected);
        // The joint is already a sibling of both bodies here, so the relative paths resolve.
        joint.NodeA = joint.GetPathTo(anchor);
        joint.NodeB = joint.GetPathTo(bar);
        _cases.Add((name, bar, anchor, expected));
        // Each case sits three units further along x.
        x += 3;
    }

    private float _time;
    public override void _PhysicsProcess(double delta)
    {
        _time += (float)delta;
        if (_time < 3) return;
        foreach (var (name, bar, _, expected) in _cases)
        {
            // Reads the bar's local X axis: a Y of -0.5 gives asin(0.5), a 30° droop. The clamp
            // keeps rounding from pushing Asin past ±1.
            var droop = Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(-bar.GlobalTransform.Basis.X.Normalized().Y, -1, 1)));
            // Allows 5° of slack, so a 16° limit still holds at 21°.
            GD.Print($"JOINT-PROBE {name}: droop {droop:0}° (limit {expected:0}°) {(droop <= expected + 5 ? "HOLDS" : "DOES NOT HOLD")}");
        }
        GetTree().Quit();
        // Stops the report from printing again on frames before the quit takes effect.
        SetPhysicsProcess(false);
    }
}
