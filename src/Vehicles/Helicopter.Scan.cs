/*
 * Ground height, rotor strikes, hard contacts and rotor dunking for the helicopter. Simulate takes
 * its height above ground from ProbeGround and then runs CheckRotorStrike, which sweeps rays
 * around each rotor the record still has. _IntegrateForces compares the velocity kept from the
 * previous physics step with each new contact's normal to grade a crash, and InWaterStep stops the
 * engine when the main hub dips into water. Damage goes to Field as a new health value, and Crash
 * accepts at most one report per 600 ms from either contacts or ground impacts.
 */
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// Ground probing, rotor strikes, impacts and water.
public sealed partial class Helicopter
{
    /// <summary>
    /// Velocity kept from the previous physics step, so impacts are measured before the collision
    /// has slowed the body.
    /// </summary>
    Vector3 _lastVelocity;
    /// <summary>
    /// Contact count from the previous step; only a rise counts as a new contact.
    /// </summary>
    int _lastContacts;
    /// <summary>
    /// Time of the last water strike, for a 20-second cooldown.
    /// </summary>
    ulong _rotorStrikeMs;

    /// Height above the ground: a short ray down, or the terrain height where the world has one.
    float ProbeGround(Vector3 origin)
    {
        // The ray starts half a metre above the origin so ground a little above the origin is
        // still found; the half metre is taken off again below.
        Vector3 from = origin + Vector3.Up * 0.5f;
        // The ray reaches 12 m below the starting point, with this body excluded.
        var query = PhysicsRayQueryParameters3D.Create(from, from + Vector3.Down * 12, 65);
        query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        // With no hit the height is MaxValue, so terrain decides. A hit 3.5 m below the start
        // gives 3.0 m.
        float height = hit.Count > 0 ? (float)(from.DistanceTo(hit[Interned.Key("position")].AsVector3()) - 0.5f) : float.MaxValue;
        WorldRuntime world = WorldRuntime.Current;
        // With a world loaded the lower of the ray and the terrain height wins; with no world and
        // no hit the result is 12 m.
        if (world != null) height = (float)Mathf.Min(height, origin.Y - world.HeightAt((float)origin.X, (float)origin.Z));
        else if (hit.Count == 0) height = 12;
        // Never negative, even when the origin is below the terrain.
        return Mathf.Max(0, height);
    }

    /// Sweeps rays along the turning blades; a hit costs the rotor and some health.
    void CheckRotorStrike(float dt, Transform3D xf)
    {
        // Below a quarter of full rotor speed no check is made.
        if (Rpm < 0.25f) return;
        PhysicsDirectSpaceState3D space = GetWorld3D().DirectSpaceState;
        uint mask = HullMask;
        // The phase advances 7 rad/s, so the rays sweep new angles on each tick.
        _strikePhase += dt * 7;
        if (Record.Has("main_rotor"))
        {
            Vector3 hub = xf * _hubLocal;
            // Six rays 60° apart, each from 0.6 m out to the blade tip, so the hub itself is not
            // tested.
            for (int i = 0; i < 6; i++)
            {
                float ang = (float)(_strikePhase + i * Mathf.Tau / 6);
                Vector3 dir = xf.Basis * new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                if (Ray(space, hub + dir * 0.6f, hub + dir * RotorRadius, mask))
                {
                    // The first hit costs a quarter of health and ends the check, so a main rotor
                    // strike skips the tail rotor on that tick.
                    Field?.ReportDamage(this, Record.Health - 0.25f, Record.Spec.StageIndex("main_rotor"), "Rotor strike! The blades have gone.");
                    return;
                }
            }
        }
        if (Record.Has("tail_rotor"))
        {
            Vector3 tail = xf * _tailHubLocal;
            for (int i = 0; i < 4; i++)
            {
                // The tail sweep turns 1.7 times faster, with four rays 90° apart in the tail
                // rotor's local Y–Z plane, turned by _tailBody.
                float ang = (float)(_strikePhase * 1.7f + i * Mathf.Tau / 4);
                Vector3 dir = xf.Basis * (_tailBody * new Vector3(0, Mathf.Cos(ang), Mathf.Sin(ang)));
                if (Ray(space, tail, tail + dir * TailRotorRadius, mask))
                {
                    Field?.ReportDamage(this, Record.Health - 0.15f, Record.Spec.StageIndex("tail_rotor"), "Tail rotor strike!");
                    return;
                }
            }
        }
    }

    bool Ray(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask)
    {
        var query = PhysicsRayQueryParameters3D.Create(from, to, mask);
        query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = space.IntersectRay(query);
        if (hit.Count == 0) return false;
        GD.Print($"[vehicles] {Record.Id} rotor struck {hit[Interned.Key("collider")].As<Node>()?.GetPath()} at {hit[Interned.Key("position")].AsVector3().Snapped(Vector3.One * 0.01f)} (ray {from.Snapped(Vector3.One * 0.01f)} -> {to.Snapped(Vector3.One * 0.01f)})");
        return true;
    }

    /// On a new contact, the hardest closing speed against anything but a character decides
    /// the crash damage and the strike effect.
    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        ClampRunaway(state);
        int contacts = state.GetContactCount();
        // Saved first so the value reaches the next step even when this one returns early.
        Vector3 before = _lastVelocity;
        _lastVelocity = state.LinearVelocity;
        // Only a rise in contacts counts, so sitting on the skids does not re-trigger damage.
        bool fresh = contacts > _lastContacts;
        _lastContacts = contacts;
        // The velocity and contact count are updated even when not simulating, so the first
        // simulated step does not compare against stale values.
        if (!IsSimulating || !fresh) return;
        float worst = 0;
        int worstIndex = -1;
        for (int i = 0; i < contacts; i++)
        {
            // Characters are skipped, so bumping people never counts as a crash.
            if (state.GetContactColliderObject(i) is CharacterBody3D) continue;
            Vector3 relative = before - state.GetContactColliderVelocityAtPosition(i);
            // Closing speed is the remembered velocity relative to the other body's, taken against
            // the contact normal; only positive values can become the worst.
            float closing = (float)-relative.Dot(state.GetContactLocalNormal(i));
            if (closing > worst)
            {
                worst = closing;
                worstIndex = i;
            }
        }
        // Deferred out of the physics callback. Above 6 m/s the damage is (speed − 6) / 12: a 9
        // m/s impact costs 0.25.
        if (worst > 6) CallDeferred(MethodName.Crash, (worst - 6) / 12, worst);
        // The strike effect starts at 4.5 m/s, below the damage threshold; hardness is 1 at 6 m/s.
        if (worstIndex >= 0 && worst > 4.5f)
        {
            Vector3 point = state.GetContactLocalPosition(worstIndex);
            Vector3 normal = state.GetContactLocalNormal(worstIndex);
            float hardness = worst / 6;
            // Point, normal and speeds are copied into locals because the body state is only
            // usable inside this callback.
            Callable.From(() => ShowStrike(point, normal, worst, hardness)).CallDeferred();
        }
    }

    protected override void OnGroundImpact(float speed)
    {
        // The same 6 m/s threshold and scale as contact crashes.
        if (speed > 6) Crash((speed - 6) / 12, speed);
    }

    void Crash(float damage, float impact)
    {
        ulong now = Time.GetTicksMsec();
        // The 600 ms window merges a contact report and a ground impact for the same hit.
        if (now - _lastCrashMs < 600) return;
        _lastCrashMs = now;
        // The pilot's skill factor scales the damage.
        damage *= HelmSkillFactor("crashDamage");
        float health = Record.Health - damage;
        GD.Print($"[vehicles] {Record.Id} hit at {impact:0.0} m/s -> health {health:0.00}");
        Field?.ReportDamage(this, health, -1, health <= 0 ? "The airframe has broken up." : "Hard landing!");
    }

    /// A turning rotor that dips into the water stops the engine and costs health.
    protected override void InWaterStep(float dt, float surfaceAtCentre)
    {
        Vector3 hub = GlobalTransform * _hubLocal;
        // Needs a rotor turning at 0.3 or more, a water surface found at the hub, and that surface
        // no more than 0.35 m below the hub.
        if (Rpm < 0.3f || !SurfaceAt(hub, out float surface) || surface < hub.Y - 0.35f) return;
        ulong now = Time.GetTicksMsec();
        // At most one water strike per 20 seconds.
        if (now - _rotorStrikeMs < 20000) return;
        _rotorStrikeMs = now;
        Engine = EngineState.Off;
        float health = Record.Health - 0.4f;
        GD.Print($"[vehicles] {Record.Id} rotor struck the water -> health {health:0.00}");
        Field?.ReportDamage(this, health, -1, health <= 0 ? "The airframe has broken up." : "The rotor hit the water!");
    }
}
