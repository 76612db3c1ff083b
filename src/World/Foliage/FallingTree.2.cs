using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Life;
using Zalteno.Core.World;
using Zalteno.Core.Actor;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One felled tree: a RigidBody3D that tumbles under gravity and settles.
/// Only the authority deals its impact damage.
/// </summary>
[GlobalClass]
public sealed partial class FallingTree : RigidBody3D
{
    const float WoodDensity = 620f;
    const float PivotHeightFraction    = 0.40f;
    // The initial angular nudge that starts the fall.
    // Deliberately modest: the lean alone starts them.
    const float KickRadsPerSecond      = 0.35f;
    const float RestSpeed              = 0.25f;
    const float RestSeconds            = 1.0f;
    const float CalmAfterSeconds       = 5.0f;   // begin extra damping by here
    const float HardStopSeconds        = 10f;    // settle by here whatever happens
    const float StoppingDamp           = 6f;
    const float MinImpactSpeed         = 1.5f;   // closing speed needed for a hit
    const float DamagePerJoule         = 0.03f;
    const float MaxDamagePerHit        = 400f;
    const float RestrikeSeconds        = 0.5f;   // same body same target: one hit, not one per frame
    float _stillFor;
    float _age;
    float _tracedAt;

    /// <summary>
    /// Where the body came to rest. Recorded at the moment it settles.
    /// The harvest uses this rest pose.
    /// </summary>
    public Vector3 RestPosition { get; private set; }
    public Quaternion RestRotation { get; private set; } = Quaternion.Identity;

    public void Remember(Vector3 position, Quaternion rotation)
    {
        RestPosition = position;
        RestRotation = rotation;
    }

    public TreeId Id        { get; private init; }
    public TreePlacement Placement { get; private init; }
    public float FellYaw    { get; private init; }
    public bool  Settled    { get; private set; }
    public float SettledAt  { get; private set; }
    /// <summary>
    /// The stem's axis length (m), shared with the drawing through <see cref="TreeStemMesh.StemLength" />.
    /// </summary>
    public float StemLength     => TreeStemMesh.StemLength(Placement);
    /// <summary>
    /// The stem's diameters: both come from the one shared profile, so the stem the harvest
    /// cuts is the one the player saw fall.
    /// </summary>
    public float BaseDiameter   => TreeStemMesh.StemBaseDiameter(Placement);
    public float TopDiameter    => TreeStemMesh.StemTopDiameter(Placement);
    public ulong FelledAtMs { get; } = Time.GetTicksMsec();

    /// <summary>
    /// The fell's upper bound: every fell has settled by <see cref="HardStopSeconds" />.
    /// </summary>
    public static float StopsWithinSeconds => HardStopSeconds;

    public float Health { get; set; }
    public float MaxHealth { get; private init; }
    public static bool Trace { get; set; }

    /// <summary>
    /// Keyed by the struck node's instance id, valued by this trunk's _age at the hit. It throttles
    /// repeat hits on the same target for RestrikeSeconds.
    /// </summary>
    readonly Dictionary<ulong, float> _struck = new();

    public static FallingTree Create(TreePlacement tree, float fellYaw)
    {
        float radius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;
        // Solid cylinder of wood, clamped to 120–2800 kg. Example: radius 0.3, height 15 gives
        // π·0.09·15·620 ≈ 2629 kg.
        float mass   = Mathf.Clamp(MathF.PI * radius * radius * tree.Height * WoodDensity, 120f, 2800f);
        // The same axis, diameters and tip as the drawn stem.
        float stemLength = TreeStemMesh.StemLength(tree);
        float baseRadius = TreeStemMesh.StemBaseDiameter(tree) * 0.5f;
        float topRadius  = TreeStemMesh.StemTopDiameter(tree) * 0.5f;
        float capRadius  = (baseRadius + topRadius) * 0.5f;

        var trunk = new FallingTree
        {
            Name = $"Falling_{tree.Id.Cx}_{tree.Id.Cz}",
            Id = tree.Id,
            Placement = tree,
            FellYaw = fellYaw,
            Mass = mass,
            Health = TreeProfiles.TrunkHealthOf(tree.Height),
            MaxHealth = TreeProfiles.TrunkHealthOf(tree.Height),
            Position = tree.Position + Vector3.Up * 0.05f,
            Rotation = new Vector3(0f, tree.Yaw, 0f),    // lean comes entirely from the kick, so it is reproducible
            CenterOfMassMode = RigidBody3D.CenterOfMassModeEnum.Custom,
            CenterOfMass = new Vector3(0f, stemLength * PivotHeightFraction, 0f),
            // Axis-lock while it is still leaning.
            AxisLockAngularY = true,
            AngularDamp = 0.8f,
            LinearDamp = 0.1f,
            CollisionLayer = 1u << 7,
            CollisionMask = (1u << 0) | (1u << 1) | (1u << 3) | (1u << 6) | (1u << 7),
            ContinuousCd = true,
            ContactMonitor = true,
            MaxContactsReported = 8,
            PhysicsMaterialOverride = new PhysicsMaterial { Friction = 0.6f, Bounce = 0.05f, Rough = false },
        };

        var collision = new CollisionShape3D
        {
            Name = "Collision",
            Position = new Vector3(0f, stemLength * 0.5f, 0f),
            Shape = new CapsuleShape3D { Radius = capRadius, Height = stemLength },
        };
        // The capsule is raised by half its height, so it spans from the stump at the origin up to
        // the tip.
        trunk.AddChild(collision, false);

        Draw(trunk, tree, baseRadius, topRadius, stemLength);
        return trunk;
    }

    /// <summary>
    /// A fell restored already lying down: drawn at its rest pose and frozen from the first
    /// frame instead of tumbling again.
    /// </summary>
    public static FallingTree Restore(TreePlacement tree, Vector3 position, Quaternion rotation, float health)
    {
        float radius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;
        float mass   = Mathf.Clamp(MathF.PI * radius * radius * tree.Height * WoodDensity, 120f, 4000f);
        // The same axis, diameters and tip as the drawn stem (and as Create).
        float stemLength = TreeStemMesh.StemLength(tree);
        float baseRadius = TreeStemMesh.StemBaseDiameter(tree) * 0.5f;
        float topRadius  = TreeStemMesh.StemTopDiameter(tree) * 0.5f;
        float capRadius  = (baseRadius + topRadius) * 0.5f;

        var trunk = new FallingTree
        {
            Name = $"Falling_{tree.Id.Cx}_{tree.Id.Cz}",
            Id = tree.Id, Placement = tree,
            Mass = mass, Health = health, MaxHealth = TreeProfiles.TrunkHealthOf(tree.Height),
            Transform = new Transform3D(new Basis(rotation), position),
            CenterOfMassMode = RigidBody3D.CenterOfMassModeEnum.Custom,
            CenterOfMass = new Vector3(0f, stemLength * PivotHeightFraction, 0f),
            CollisionLayer = 1u << 7,
            CollisionMask = (1u << 0) | (1u << 1) | (1u << 3) | (1u << 6) | (1u << 7),
            ContinuousCd = false, ContactMonitor = false,
            PhysicsMaterialOverride = new PhysicsMaterial { Friction = 1.0f, Bounce = 0f, Rough = true },
            // Frozen where it lay, so the restore cannot nudge it and the harvest agrees with what
            // was seen.
            Settled = true, SettledAt = 0f,
            FreezeMode = RigidBody3D.FreezeModeEnum.Static,
            Freeze = true,
        };

        var collision = new CollisionShape3D
        {
            Name = "Collision",
            Position = new Vector3(0f, stemLength * 0.5f, 0f),
            Shape = new CapsuleShape3D { Radius = capRadius, Height = stemLength },
        };
        trunk.AddChild(collision, false);

        Draw(trunk, tree, baseRadius, topRadius, stemLength);
        // Restored trunks never run the settle step, so the rest pose must be recorded here.
        trunk.Remember(position, rotation);            // the rest pose for the harvest — see the note on it
        // Already settled and frozen; physics processing would return at once anyway.
        trunk.SetPhysicsProcess(false);                // nothing left to do
        return trunk;
    }

    /// <summary>Tips the pole along the horizontal direction chosen at the saw.</summary>
    public void Kick(float fellYaw)
    {
        Vector3 dir = new Vector3(-Mathf.Sin(fellYaw), 0f, -Mathf.Cos(fellYaw));
        Vector3 axis = Vector3.Up.Cross(dir);
        if (axis.LengthSquared() < 1e-4f) return; // nothing to topple

        float length = StemLength;
        float pivotHeight = length * PivotHeightFraction;
        float omega = KickRadsPerSecond;

        // Example: mass 1000, length 12 puts the pivot at 4.8 m, so the shove is 1000·0.35·4.8 =
        // 1680 N·s.
        float linearImpulse = Mass * omega * pivotHeight;                         // horizontal shove at the pivot's height
        // Inertia of a uniform rod about its centre. With omega 0.35 and mass 1000, length 12:
        // 12000·0.35 = 4200 N·m·s.
        float inertiaAboutAxis = Mass * length * length / 12f;                    // rod about its centre
        float angularImpulse = inertiaAboutAxis * omega;                          // exactly enough to start the lean
        ApplyCentralImpulse(dir * linearImpulse);
        ApplyTorqueImpulse(axis.Normalized() * angularImpulse);
    }

    /// <summary>
    /// All force and damage decisions happen in the solver, one contact at a time.
    /// </summary>
    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        // Stops damage and contact processing once the trunk has come to rest.
        if (Settled)
        {
            return;
        }

        // Every peer runs the trace, but only the authority goes past it to deal damage. With no
        // FellField, nobody deals damage.
        bool authority = FellField.Current?.IsAuthority ?? false;
        for (int i = 0; i < state.GetContactCount(); i++)
        {
            Vector3 point  = state.GetContactLocalPosition(i);
            Vector3 normal = state.GetContactLocalNormal(i);   // outward from the other body

            if (Trace)
            {
                // The pre-solve snapshot includes the discrete step's weight: it already has momentum
                // m*g*dt along the normal while a fresh ground contact is being stepped.
                string name = (state.GetContactColliderObject(i) as Node)?.Name ?? "?";
                // Matches the contact-damage calculation below, for logging only.
                Vector3 com = state.Transform.Origin + state.CenterOfMass;
                Vector3 traceLever = point - com;
                Vector3 pointVel = state.LinearVelocity + state.AngularVelocity.Cross(traceLever);
                float gravityImpulse = Mass * state.TotalGravity.Length() * (float)state.Step;
                float traceNormalImpulse = Mathf.Max(0f, state.GetContactImpulse(i).Dot(normal) - gravityImpulse * MinImpactSpeed);
                float traceSolverMass = EffectiveMass(Mass, StemLength, traceLever.Cross(normal).Length());
                float traceResolverSpeed = traceNormalImpulse / traceSolverMass;
                GD.Print($"FALL contact {name} lever={traceLever.Length():0.00} " +
                         $"closing={(-pointVel.Dot(normal)):0.00} solver={traceResolverSpeed:0.00} " +
                         $"impulse={state.GetContactImpulse(i).Length():0.0}");
            }

            if (!authority)
            {
                continue;
            }

            if (state.GetContactColliderObject(i) is not Node collider)
            {
                continue;
            }

            // Only these kinds take damage. The owner check lets a child collider of an Animal
            // count as the animal.
            bool structured = collider is Animal or PlayerController or BuildPiece or DroppedItem ||
                              collider.GetOwnerOrNull<Animal>() != null;
            if (!structured)
            {
                continue; // ground, another fell trunk
            }

            ulong id = collider.GetInstanceId();
            // Same target within RestrikeSeconds of the last hit: skip it, so a trunk resting on a
            // body does not deal damage every physics step.
            if (_struck.TryGetValue(id, out float at) && _age - at < RestrikeSeconds)
            {
                continue;
            }

            Vector3 origin = state.Transform.Origin + state.CenterOfMass;
            Vector3 lever = point - origin;
            Vector3 closing = state.LinearVelocity + state.AngularVelocity.Cross(lever);
            float leverArm = lever.Cross(normal).Length();
            // Resolve the impulse already applied to the trunk and divide by the solver mass along
            // the normal; remove the discrete gravity impulse only.
            float solverMassAlongNormal = EffectiveMass(Mass, Placement.Height, leverArm);
            // Abs, so the impulse's sign along the normal does not matter.
            float normalImpulse = MathF.Abs(state.GetContactImpulse(i).Dot(normal));
            float gravity = Mass * state.TotalGravity.Length() * (float)state.Step;
            float resolverSpeed = Mathf.Max(0f, normalImpulse - gravity * MinImpactSpeed) / solverMassAlongNormal;
            // The larger of the geometric closing speed and the speed the solver's impulse
            // implies. A contact the solver already stopped still counts as a hit.
            float closingSpeed = Mathf.Max(-closing.Dot(normal), resolverSpeed);
            if (closingSpeed < MinImpactSpeed)
            {
                continue;
            }

            float energy = ImpactDamage(Mass, Placement.Height, leverArm, closingSpeed);
            if (energy <= 0f)
            {
                continue;
            }

            // Record before reporting, so a second contact with the same collider in this step is
            // throttled too.
            _struck[id] = _age;
            FellField.Current.TrunkStruck(this, collider, energy, closing);
        }
    }

    /// <summary>Damage from the swing's energy at the moment of contact. No time window anywhere.</summary>
    public static float ImpactDamage(float mass, float length, float leverArm, float closingSpeed)
    {
        if (closingSpeed < MinImpactSpeed || mass <= 0f || length <= 0f)
        {
            return 0f;
        }

        float effectiveMass = EffectiveMass(mass, length, leverArm);
        // Kinetic energy at the contact, scaled into damage. Example: effective mass 250 at 4 m/s
        // gives 0.5·250·16 = 2000 J, times 0.03 = 60 damage, well under the 400 cap.
        float energy = 0.5f * effectiveMass * closingSpeed * closingSpeed * DamagePerJoule;
        // A single hit is capped.
        return Mathf.Min(energy, MaxDamagePerHit);
    }

    public static float EffectiveMass(float mass, float length, float leverArm)
    {
        float inertia = mass * length * length / 12f;
        // Mass seen at the contact point of a uniform rod, counting both its linear and rotational
        // give. Example: mass 1000, length 12 gives inertia 12000; a lever arm of 6 gives 1/(0.001
        // + 36/12000) = 250. A hit through the centre (lever 0) sees the full mass.
        return 1f / (1f / mass + leverArm * leverArm / inertia);
    }

    public static float ImpactThreshold => MinImpactSpeed;
    public static float PivotFraction => PivotHeightFraction;

    /// <summary>World point at fraction t (0 = stump, 1 = tip) along the stem.</summary>
    public Vector3 PointAlong(float t) => ToGlobal(new Vector3(0f, StemLength * t, 0f));

    public override void _PhysicsProcess(double delta)
    {
        if (Settled)
        {
            return;
        }

        _age += (float)delta;

        // Axis-locked trunks pin upright. Once they are well over, free the tip so gravity finishes
        // the fall.
        Transform3D t = GlobalTransform;
        Vector3 up = t.Basis.Y;
        // The clamp keeps Acos in its domain when float error pushes the dot just past ±1.
        float angleFromVertical = Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(up.Dot(Vector3.Up), -1f, 1f)));
        // Runs once, because clearing the lock stops the test matching again. The crash sound's
        // level follows stem length: 20 m gives (20−12)·0.3 = 2.4, limited to −6..3.
        if (AxisLockAngularY && angleFromVertical >= 75f)
        {
            AxisLockAngularY = false;
            Sfx.Play(SfxCue.TreeCrash, PointAlong(0.6f),
                Mathf.Clamp((StemLength - 12f) * 0.3f, -6f, 3f));
        }

        // Trace before the hard stop below.
        if (Trace && _age - _tracedAt >= 0.25f)
        {
            _tracedAt = _age;
            // Ground height falls back to 0 when no world runtime is present.
            float ground = WorldRuntime.Current?.HeightAt(GlobalPosition.X, GlobalPosition.Z) ?? 0f;
            GD.Print($"FALL t={_age:0.00} lean={angleFromVertical:0.0} y={GlobalPosition.Y:0.00} " +
                     $"ground={ground:0.00} v={LinearVelocity.Length():0.00} w={AngularVelocity.Length():0.00}");
        }

        if (_age >= CalmAfterSeconds)
        {
            // Damping ramps linearly from 5 s to 10 s. At 7.5 s, extra is 0.5, so both damps are
            // 3; the floors keep the base damping before the ramp starts.
            float extra = Mathf.Clamp((_age - CalmAfterSeconds) / (HardStopSeconds - CalmAfterSeconds), 0f, 1f);
            LinearDamp = Mathf.Max(0.1f, StoppingDamp * extra);
            AngularDamp = Mathf.Max(0.6f, StoppingDamp * extra);
        }

        bool longEnough = angleFromVertical >= 60f;
        // Requires at least 60° of lean, so a trunk that pauses near upright at the start is never
        // taken as settled.
        bool stopped = longEnough && (Sleeping || (LinearVelocity.Length() <= RestSpeed && AngularVelocity.Length() <= RestSpeed));
        _stillFor = stopped ? _stillFor + (float)delta : 0f;

        // Settles after RestSeconds of continuous stillness, or unconditionally at
        // HardStopSeconds.
        if (_stillFor < RestSeconds && _age < HardStopSeconds)
        {
            return;
        }

        // SettledAt is in seconds of this trunk's own age, not wall time.
        Settled = true;
        SettledAt = _age;

        // Measure where it came to rest before it freezes.
        Vector3 restPosition = GlobalPosition;
        Transform3D restTransform = GlobalTransform;
        // Normalized so the stored rest rotation is a unit quaternion even if the basis carries
        // scale or drift.
        Quaternion restRotation = restTransform.Basis.GetRotationQuaternion().Normalized();
        Remember(restPosition, restRotation);

        // Static freeze keeps the rest pose fixed, so the harvest and the drawing agree.
        FreezeMode = RigidBody3D.FreezeModeEnum.Static;
        Freeze = true;
        SetPhysicsProcess(false);
    }

    static void Draw(FallingTree trunk, TreePlacement tree, float baseRadius, float topRadius, float stemLength)
    {
        Mesh stem = TreeStemMesh.GetOrCreateStemMesh(tree.MeshIndex, baseRadius, topRadius, stemLength);
        trunk.AddChild(Instance(stem, TreeMaterial.BarkMaterial(tree.MeshIndex), tree, stemLength, "Stem", GeometryInstance3D.ShadowCastingSetting.On), false);
    }

    static MultiMeshInstance3D Instance(Mesh mesh, Material material, TreePlacement tree, float stemLength, string name, GeometryInstance3D.ShadowCastingSetting shadow)
    {
        var multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = mesh,
            InstanceCount = 1,
        };
        multi.SetInstanceTransform(0, Transform3D.Identity);
        // Alpha forced to 1. The tint and data go per instance, as on standing trees.
        multi.SetInstanceColor(0, new Godot.Color(tree.Tint.r, tree.Tint.g, tree.Tint.b, 1f));
        multi.SetInstanceCustomData(0, new Godot.Color(tree.Ao, tree.WindPhase, 0f, 0f));

        var mat = material;
        if (mat is ShaderMaterial existing)
        {
            // An own copy of the shared bark material with the wind sway switched off.
            if (existing.Duplicate(false) is ShaderMaterial mine)
            {
                mine.SetShaderParameter("sway_amount", 0f);
                mat = mine;
            }
        }

        return new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multi,
            MaterialOverride = mat,
            CastShadow = shadow,
            CustomAabb = new Aabb(new Vector3(-stemLength, -0.5f, -stemLength),
                new Vector3(stemLength * 2f, stemLength + 1f, stemLength * 2f)),
        };
    }
}
