/*
 * Runs a felled tree trunk as a rigid body, from the first tip-over to a frozen, snow-covered log.
 * Create builds a simulated capsule with buoyancy and a drawn stem, and Kick pushes it over.
 * Restore instead builds a trunk that is already settled, frozen and fully snowed. While
 * unsettled, _PhysicsProcess ages the body, plays landing effects, lifts it out of ground or water
 * and eases in damping; it settles after a second of lying still or ten seconds of falling.
 * Meanwhile _IntegrateForces turns strong contacts into damage reports to FellField, but only on
 * the authority. Puppet trunks skip simulation and ease toward poses given to Follow, and once a
 * trunk is settled, _Process builds snow over eight seconds.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// A felled tree falling — or lying — through the world.
/// </summary>
[GlobalClass]
public sealed partial class FallingTree : RigidBody3D
{
    public TreeId Id { get; private init; }
    public TreePlacement Placement { get; private init; }
    public float FellYaw { get; private init; }
    /// <summary>
    /// Set by SettleAt or Restore and cleared only by Awaken; most per-tick and per-contact work
    /// returns early while it is true.
    /// </summary>
    public bool Settled { get; private set; }
    /// <summary>
    /// The value of _age when the trunk settled, so it counts seconds since the fall or since the
    /// last Awaken; Restore sets it to 0.
    /// </summary>
    public float SettledAt { get; private set; }
    public Vector3 RestPosition { get; private set; }
    public Quaternion RestRotation { get; private set; } = Quaternion.Identity;
    /// <summary>
    /// Stores the resting pose; SettleAt passes a normalized rotation, while Restore passes the
    /// rotation it was given.
    /// </summary>
    public void Remember(Vector3 position, Quaternion rotation)
    {
        RestPosition = position;
        RestRotation = rotation;
    }
    /// <summary>
    /// The stem measurements are recomputed from Placement on every read instead of being cached.
    /// </summary>
    public float StemLength => TreeStemMesh.StemLength(Placement);
    public float BaseDiameter => TreeStemMesh.StemBaseDiameter(Placement);
    public float TopDiameter => TreeStemMesh.StemTopDiameter(Placement);
    /// <summary>
    /// A simulated, non-puppet trunk settles no later than this many seconds of its own _age.
    /// </summary>
    public static float StopsWithinSeconds => HardStopSeconds;

    public float Health { get; set; }
    public float MaxHealth { get; private init; }

    /// <summary>
    /// When true, every contact and, every quarter second of _age, the fall state are written with
    /// GD.Print.
    /// </summary>
    public static bool Trace { get; set; } = false;

    /// <summary>
    /// Used in mass = π·r²·height·density. For example, r = 0.3 and height 10 give π·0.09·10·620 ≈
    /// 1753 kg, which lies inside Create's 120–2800 clamp.
    /// </summary>
    private const float WoodDensity = 620f;
    /// <summary>
    /// The centre of mass sits at 0.4 of the stem length above the base; Kick uses the same height
    /// as its lever.
    /// </summary>
    private const float PivotHeightFraction = 0.4f;
    /// <summary>
    /// The angular speed Kick gives the trunk. The linear impulse is sized to match it, so the
    /// centre of mass moves as if the trunk pivoted on its base.
    /// </summary>
    private const float KickRadsPerSecond = 0.35f;
    /// <summary>
    /// A trunk counts as still when both its linear and its angular speed are at or below this
    /// value.
    /// </summary>
    private const float RestSpeed = 0.25f;
    private const float RestSeconds = 1f;
    private const float CalmAfterSeconds = 5f;
    private const float HardStopSeconds = 10f;
    private const float StoppingDamp = 6f;
    /// <summary>
    /// Contacts closing slower than 1.5 m/s do no damage.
    /// </summary>
    private const float MinImpactSpeed = 1.5f;
    private const float DamagePerJoule = 0.03f;
    private const float MaxDamagePerHit = 400f;
    private const float RestrikeSeconds = 0.5f;

    /// <summary>
    /// Seconds the trunk has been lying and still in a row. It is reset by movement, by ApplyShove
    /// and by Awaken.
    /// </summary>
    private float _stillFor;
    /// <summary>
    /// Seconds of unsettled simulation. It drives the restrike window, the hard stop and trace
    /// timing, and Awaken sets it back to 0.
    /// </summary>
    private float _age;
    private float _tracedAt;
    /// <summary>
    /// Snow goes from none to full in this many seconds of settled time.
    /// </summary>
    private const float SnowBuildSeconds = 8f;
    /// <summary>
    /// The stem's material override; SetSnowed writes resting_snow into it.
    /// </summary>
    private ShaderMaterial _skin;
    private float _snowed;
    /// <summary>
    /// The snow-sheet mesh. It stays null when the duplicated deadwood material is not a
    /// ShaderMaterial, and SetSnowed and FaceSkyward then skip it.
    /// </summary>
    private MeshInstance3D _sheet;

    public const float MinShoveKnockback = 2f;
    /// <summary>
    /// Caps the speed a shove can give, whatever the knockback.
    /// </summary>
    private const float MaxShoveSpeed = 3.5f;

    // A patch of the world's heightfield put under the trunk where nothing below its placement collides;
    // freed when the trunk settles or leaves the tree.
    private const float GroundPatchMargin = 4f;
    /// <summary>
    /// Owned by this trunk but parented to the world so that it stays in place while the trunk
    /// moves.
    /// </summary>
    private StaticBody3D _groundPatch;

    // How far the trunk may sink below the ground or water before it is lifted out.
    private const float GroundTolerance = 0.5f;

    // The puppet's destination, eased toward each physics tick.
    private Transform3D _target;
    /// <summary>
    /// False until the first Follow after MakePuppet or a puppet Awaken, so that the first target
    /// is snapped to rather than eased toward.
    /// </summary>
    private bool _hasTarget;

    /// <summary>The fraction of the stem at which the centre of mass sits.</summary>
    public static float PivotFraction => PivotHeightFraction;

    /// <summary>
    /// The stem runs along local +Y from the body origin, so t = 0 is the base and t = 1 the top;
    /// for example, t = 0.5 on a 12 m stem is local (0, 6, 0).
    /// </summary>
    public Vector3 PointAlong(float t) => ToGlobal(new Vector3(0f, StemLength * t, 0f));

    /// <summary>How much snow rests on the log, from 0 to 1.</summary>
    private void SetSnowed(float amount)
    {
        // Clamps the amount to 0–1 and pushes it to both the stem and the sheet shaders.
        float before = _snowed;
        _snowed = Mathf.Clamp(amount, 0f, 1f);
        _skin?.SetShaderParameter("resting_snow", _snowed);
        if (_sheet is not null)
        {
            // The sheet is oriented only when snow first appears, so it keeps the pose the trunk
            // had when snow began.
            if (before <= 0f && _snowed > 0f) FaceSkyward();
            _sheet.Visible = _snowed > 0f;
            if (_sheet.MaterialOverride is ShaderMaterial m) m.SetShaderParameter("resting_snow", _snowed);
        }
        // _Process runs only while the trunk is settled and not yet fully snowed, so snow growth
        // stops by itself at 1 and stops at once on Awaken.
        SetProcess(Settled && _snowed < 1f);
    }

    /// <summary>
    /// Turns the sheet about the stem axis so that its local Left faces the sky.
    /// </summary>
    private void FaceSkyward()
    {
        var t = Transform;
        Basis own = t.Basis.Orthonormalized();
        Vector3 fell = own.Y;
        // World up with its component along the stem removed, which leaves the up direction
        // perpendicular to the stem. It is near zero when the stem is near vertical, and the
        // method then returns without turning the sheet.
        Vector3 stood = Vector3.Up - fell * Vector3.Up.Dot(fell);

        if (_sheet is null || stood.LengthSquared() < 0.0001f) return;
        // In local space this vector is perpendicular to local Y, so a rotation about local Y can
        // carry Left onto it.
        Vector3 upStood = own.Inverse() * stood.Normalized();
        _sheet.Basis = new Basis(Vector3.Up, Vector3.Left.SignedAngleTo(upStood, Vector3.Up));
    }

    /// <summary>
    /// Runs only when SetSnowed has enabled processing.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Settled) SetSnowed(_snowed + (float)delta / SnowBuildSeconds);
    }

    // ---- the body ---------------------------------------------------------

    public static FallingTree Create(TreePlacement tree, float fellYaw)
    {
        // The trunk radius from the mesh table, scaled; it is used only for mass.
        float trunkRadius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;
        float mass = (float)Mathf.Clamp(Mathf.Pi * trunkRadius * trunkRadius * tree.Height * WoodDensity, 120f, 2800f);
        float length = TreeStemMesh.StemLength(tree);
        // With a 0.8 m base diameter and a 0.2 m top, the radii are 0.4 and 0.1 and groundR is
        // 0.25, the mean radius used for the capsule, buoyancy depth and TrunkRadius.
        float baseR = TreeStemMesh.StemBaseDiameter(tree) * 0.5f;
        float topR = TreeStemMesh.StemTopDiameter(tree) * 0.5f;
        float groundR = (baseR + topR) * 0.5f;

        // Starts 5 cm above the placement, with the placement's yaw. The Y angular lock holds
        // until CheckLanding releases it at 75° of lean. Contact monitoring and up to 8 reported
        // contacts let _IntegrateForces read the contacts, and the mask includes the trunk's own
        // layer 128.
        var trunk = new FallingTree
        {
            Name = $"Falling_{tree.Id.Cx}_{tree.Id.Cz}",
            Id = tree.Id,
            Placement = tree,
            FellYaw = fellYaw,
            Mass = mass,
            Health = TreeProfiles.TrunkHealthOf(tree),
            MaxHealth = TreeProfiles.TrunkHealthOf(tree),
            Position = tree.Position + Vector3.Up * 0.05f,
            Rotation = new Vector3(0f, tree.Yaw, 0f),
            CenterOfMassMode = CenterOfMassModeEnum.Custom,
            CenterOfMass = new Vector3(0f, length * PivotHeightFraction, 0f),
            AxisLockAngularY = true,
            AngularDamp = 0.8f,
            LinearDamp = 0.1f,
            CollisionLayer = 128u,
            CollisionMask = 1u | 2u | 8u | 64u | 128u,
            ContinuousCd = true,
            ContactMonitor = true,
            MaxContactsReported = 8,
            PhysicsMaterialOverride = new PhysicsMaterial
            {
                Friction = 0.6f,
                Bounce = 0.05f,
                Rough = false,
            },
        };

        // Centred at half the length, so the capsule spans base to top along local Y, matching
        // PointAlong.
        trunk.AddChild(new CollisionShape3D
        {
            Name = "Collision",
            Position = new Vector3(0f, length * 0.5f, 0f),
            Shape = new CapsuleShape3D { Radius = groundR, Height = length },
        });
        // Only trunks made by Create float; restored trunks get no buoyancy component.
        trunk.AddChild(new Zalteno.Core.World.Water.BuoyancyComponent
        {
            Name = "Buoyancy",
            FloatForce = 17f,
            SubmergedDepth = groundR * 2f,
            WaterDrag = 3.5f,
            SinkDrag = 6f,
            FlowInfluence = 0.5f,
            SplashMinSpeed = 1.8f,
            SplashRipples = true,
        });
        // Mirrors the capsule radius for roll torque, ground checks and dust size.
        trunk.TrunkRadius = groundR;

        Draw(trunk, tree, baseR, topR, length);
        return trunk;
    }

    /// <summary>
    /// Makes a fall that is already over out of its recorded pose and health: settled, frozen and snowed
    /// over at once.
    /// </summary>
    public static FallingTree Restore(TreePlacement tree, Vector3 position, Quaternion rotation, float health)
    {
        float trunkRadius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;
        // Same mass formula as Create, but clamped to 120–4000.
        float mass = (float)Mathf.Clamp(Mathf.Pi * trunkRadius * trunkRadius * tree.Height * WoodDensity, 120f, 4000f);
        float length = TreeStemMesh.StemLength(tree);
        float baseR = TreeStemMesh.StemBaseDiameter(tree) * 0.5f;
        float topR = TreeStemMesh.StemTopDiameter(tree) * 0.5f;
        float groundR = (baseR + topR) * 0.5f;

        // Frozen static and settled from the start, with contact reporting off and a rough,
        // non-bouncy material. FellYaw stays at its default.
        var trunk = new FallingTree
        {
            Name = $"Falling_{tree.Id.Cx}_{tree.Id.Cz}",
            Id = tree.Id,
            Placement = tree,
            Mass = mass,
            Health = health,
            MaxHealth = TreeProfiles.TrunkHealthOf(tree),
            Transform = new Transform3D(new Basis(rotation), position),
            CenterOfMassMode = CenterOfMassModeEnum.Custom,
            CenterOfMass = new Vector3(0f, length * PivotHeightFraction, 0f),
            CollisionLayer = 128u,
            CollisionMask = 1u | 2u | 8u | 64u | 128u,
            ContinuousCd = false,
            ContactMonitor = false,
            PhysicsMaterialOverride = new PhysicsMaterial { Friction = 1f, Bounce = 0f, Rough = true },
            Settled = true,
            SettledAt = 0f,
            FreezeMode = FreezeModeEnum.Static,
            Freeze = true,
        };

        trunk.AddChild(new CollisionShape3D
        {
            Name = "Collision",
            Position = new Vector3(0f, length * 0.5f, 0f),
            Shape = new CapsuleShape3D { Radius = groundR, Height = length },
        });
        trunk.TrunkRadius = groundR;

        Draw(trunk, tree, baseR, topR, length);
        // Records the pose so that RestPosition and RestRotation match the restored transform.
        trunk.Remember(position, rotation);

        // Frozen: the per-frame physics process has nothing to do on these.
        trunk.SetPhysicsProcess(false);
        // Full snow at once; because the trunk is settled and the amount is 1, this also leaves
        // _Process off.
        trunk.SetSnowed(1f);
        return trunk;
    }

    /// <summary>Starts the fall: pushes the trunk over towards <paramref name="fellYaw"/>.</summary>
    public void Kick(float fellYaw)
    {
        // Puppets take their motion only from Follow.
        if (Puppet)
        {
            return;
        }

        // Makes sure something collides below before the trunk starts to move.
        EnsureGround();
        // Yaw 0 gives (0, 0, -1) and yaw π/2 gives (-1, 0, 0): the -Z forward direction turned by
        // the yaw.
        var direction = new Vector3(-Mathf.Sin(fellYaw), 0f, -Mathf.Cos(fellYaw));
        // Rotating about Up × direction swings the top toward direction; for direction (0, 0, -1)
        // the axis is (-1, 0, 0), which carries +Y toward -Z.
        Vector3 axis = Vector3.Up.Cross(direction);
        if (axis.LengthSquared() < 0.0001f)
        {
            return;
        }

        float length = StemLength;
        float pivot = length * PivotHeightFraction;
        // Rod inertia about its centre, mL²/12; a 1753 kg, 12 m stem gives 21036 and a torque
        // impulse of 21036·0.35 ≈ 7363.
        float inertia = (float)(Mass * length * length / 12d);
        float rate = KickRadsPerSecond;
        // The centre of mass is given speed rate·pivot: 0.35·4.8 = 1.68 m/s for a 12 m stem,
        // consistent with tipping about the base.
        ApplyCentralImpulse(direction * (Mass * rate * pivot));
        ApplyTorqueImpulse(axis.Normalized() * (inertia * rate));
    }

    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        // Settled bodies are frozen, and puppets report no damage.
        if (Settled || Puppet)
        {
            return;
        }

        // Only the authority reports strikes. Non-authority peers still reach the trace output but
        // skip every contact after it.
        bool authority = FellField.Current?.IsAuthority ?? false;
        for (int i = 0; i < state.GetContactCount(); i++)
        {
            Vector3 point = state.GetContactLocalPosition(i);
            Vector3 normal = state.GetContactLocalNormal(i);

            // The trace repeats the damage path's speed estimate for logging only, with effective
            // mass from StemLength.
            if (Trace)
            {
                var traced = state.GetContactColliderObject(i) as Node;
                string colliderName = traced is not null ? (string)traced.Name : "?";
                Vector3 traceCentre = state.Transform.Origin + state.CenterOfMass;
                Vector3 traceLever = point - traceCentre;
                Vector3 traceVelocity = state.LinearVelocity + state.AngularVelocity.Cross(traceLever);
                float traceWeight = (float)(Mass * state.TotalGravity.Length() * (float)state.Step);
                double tracePush = Mathf.Max(0d, state.GetContactImpulse(i).Dot(normal) - traceWeight * 1.5f);
                float traceSolver = (float)(tracePush / EffectiveMass((float)Mass, StemLength,
                    (float)traceLever.Cross(normal).Length()));
                GD.Print($"FALL contact {colliderName} lever={traceLever.Length():0.00} " +
                    $"closing={-traceVelocity.Dot(normal):0.00} solver={traceSolver:0.00} " +
                    $"impulse={state.GetContactImpulse(i).Length():0.0}");
            }

            if (!authority)
            {
                continue;
            }

            var collider = state.GetContactColliderObject(i) as Node;
            if (collider is null)
            {
                continue;
            }

            // Only these body kinds, or nodes owned by an Animal, can be struck.
            bool strikable = collider is Zalteno.Core.World.Life.Animal
                || collider is Zalteno.Core.Actor.Player.PlayerController
                || collider is Zalteno.Core.World.Building.BuildPiece
                || collider is Zalteno.Core.World.Building.BuildChunkBody
                || collider is Zalteno.Core.World.Drops.DroppedItem;
            if (!strikable && collider.GetOwnerOrNull<Zalteno.Core.World.Life.Animal>() is null)
            {
                continue;
            }

            int piece = 0;
            // A contact on a build chunk is mapped to a piece index through the contacted shape; a
            // shape with no piece is skipped.
            if (collider is Zalteno.Core.World.Building.BuildChunkBody chunk
                && !chunk.PieceOfShape(state.GetContactColliderShape(i), out piece))
            {
                continue;
            }

            // Build pieces are keyed by their index with that high bit set, so piece 5 becomes
            // 0x2000000000000005; other bodies are keyed by instance id.
            ulong key = piece > 0 ? (uint)piece | 0x2000000000000000ul : collider.GetInstanceId();
            // The same body or piece is not struck again within 0.5 s of _age.
            if (_struck.TryGetValue(key, out float struckAt) && _age - struckAt < RestrikeSeconds)
            {
                continue;
            }

            Vector3 centre = state.Transform.Origin + state.CenterOfMass;
            Vector3 lever = point - centre;
            Vector3 pointVelocity = state.LinearVelocity + state.AngularVelocity.Cross(lever);
            float arm = (float)lever.Cross(normal).Length();
            float effective = EffectiveMass((float)Mass, Placement.Height, arm);
            float pushed = (float)Mathf.Abs(state.GetContactImpulse(i).Dot(normal));
            // One step's weight impulse: 1753 kg at 9.8 m/s² and a 60 Hz step gives about 286, and
            // 1.5 times that is about 429.
            float weight = (float)(Mass * state.TotalGravity.Length() * (float)state.Step);
            // Impulse beyond resting weight, divided by the effective mass, gives the speed the
            // solver had to remove at the contact.
            float solverSpeed = Mathf.Max(0f, pushed - weight * 1.5f) / effective;
            // The larger of the contact point's approach speed along the normal and the solver
            // estimate; a trunk pressing without moving can still register through its impulse.
            float closing = (float)Mathf.Max(-pointVelocity.Dot(normal), solverSpeed);
            if (closing < MinImpactSpeed)
            {
                continue;
            }

            // Uses Placement.Height as the rod length.
            float damage = ImpactDamage((float)Mass, Placement.Height, arm, closing);
            if (damage <= 0f)
            {
                continue;
            }

            // The restrike time is recorded only when damage is actually sent.
            _struck[key] = _age;
            if (piece > 0)
            {
                // FellField.Current cannot be null here, because authority was read from it.
                FellField.Current.TrunkStruckBuildPiece(this, piece, damage);
            }
            else
            {
                FellField.Current.TrunkStruck(this, collider, damage, pointVelocity);
            }
        }
    }

    public void SettleAt(Vector3 position, Quaternion rotation)
    {
        Settled = true;
        // Seconds of simulation the fall took, counted from creation or from the last Awaken.
        SettledAt = _age;
        GlobalTransform = new Transform3D(new Basis(rotation.Normalized()), position);
        LinearVelocity = Vector3.Zero;
        AngularVelocity = Vector3.Zero;
        Remember(position, rotation.Normalized());
        FreezeMode = FreezeModeEnum.Static;
        // Freezing as static stops the simulation; SetPhysicsProcess(false) also stops the
        // per-tick landing, lift and damping work.
        Freeze = true;
        SetPhysicsProcess(false);
        // A static trunk no longer needs the temporary heightfield under it.
        DropGroundPatch();
        // Snow starts from zero, and SetSnowed enables _Process so it builds over
        // SnowBuildSeconds.
        SetSnowed(0f);
    }

    /// <summary>
    /// Whether a settled pose floats above or is buried in the ground or water under it, sampled along
    /// the stem and at the pivot.
    /// </summary>
    public bool NeedsGroundSettlement(WorldRuntime world)
    {
        // Only settled poses are judged.
        if (!Settled)
        {
            return false;
        }

        var t = GlobalTransform;
        Vector3 dir = t.Basis.Y;
        // The absolute cosine between the stem and up: 1 when vertical, 0 when flat.
        float lean = (float)Mathf.Abs(dir.Dot(Vector3.Up));

        // The trunk's own radius, projected on the vertical.
        float radius = TrunkRadius * Mathf.Sqrt(Mathf.Max(0f, 1f - lean * lean));

        // Water level counts as ground.
        var waterSample = Zalteno.Core.World.Water.WaterSystem.Instance;
        // The lowest and highest clearance found over the five stem samples.
        float alongOff = float.MaxValue, alongOn = float.MinValue;
        // Samples the base, the quarter points and the top (t = 0, 0.25, 0.5, 0.75, 1).
        for (int i = 0; i <= 4; i++)
        {
            var along = PointAlong(i * 0.25f);
            float ground = world.HeightAt((float)along.X, (float)along.Z), deck = ground;
            if (waterSample is not null && waterSample.HasWaterAt(along))
            {
                waterSample.SampleWater(along, out var level, out _, out _);
                deck = Mathf.Max(deck, level);
            }
            // Clearance of the trunk's underside above the ground or water surface; positive means
            // floating and negative means buried.
            float offDepth = (float)(along.Y - radius - deck);
            if (offDepth < alongOff) alongOff = offDepth;
            if (offDepth > alongOn) alongOn = offDepth;
        }

        var aboveOn = PointAlong(FallingTree.PivotFraction);
        float aboveGround = world.HeightAt((float)aboveOn.X, (float)aboveOn.Z), aboveDeck = aboveGround;
        if (waterSample is not null && waterSample.HasWaterAt(aboveOn))
        {
            waterSample.SampleWater(aboveOn, out var level, out _, out _);
            aboveDeck = Mathf.Max(aboveDeck, level);
        }
        float aboveDepth = (float)(aboveOn.Y - radius - aboveDeck);
        // Resettle if even the lowest sample floats over 0.18 m, if the centre-of-mass point
        // floats over 0.25 m, or if even the highest sample is buried over 0.35 m. For example,
        // samples from -0.5 to -0.4 return true.
        return alongOff > 0.18f || aboveDepth > 0.25f || alongOn < -0.35f;
    }

    /// <summary>
    /// Leaving the tree frees the patch, which otherwise would remain under the world.
    /// </summary>
    public override void _ExitTree() => DropGroundPatch();

    /// <summary>
    /// Puts a patch of the world's own heightfield under the trunk when nothing below its placement
    /// collides. The patch is sized to the trunk's reach plus a margin.
    /// </summary>
    private void EnsureGround()
    {
        // Needs a world to sample heights and a live space to raycast.
        var world = WorldRuntime.Current;
        if (world is null || !IsInsideTree())
        {
            return;
        }

        // At most one patch exists per trunk.
        if (_groundPatch is not null && GodotObject.IsInstanceValid(_groundPatch))
        {
            return;
        }

        // Something already collides under the placement: no patch needed.
        var space = GetWorld3D().DirectSpaceState;
        // Casts from 4 m above to 4 m below the placement against layer 1, the same layer the
        // patch itself uses.
        var hang = PhysicsRayQueryParameters3D.Create(
            Placement.Position + Vector3.Up * 4f, Placement.Position + Vector3.Down * 4f, 1u);
        if (space.IntersectRay(hang).Count > 0)
        {
            return;
        }

        // The fall's reach along its stem plus a four-metre margin.
        int reach = Mathf.CeilToInt(StemLength + GroundPatchMargin);

        int width = reach * 2 + 1;

        // Rounded to whole metres so that the samples fall on integer coordinates; Y is 0 so the
        // sampled heights act as absolute heights.
        var origin = new Vector3(
            Mathf.Round(Placement.Position.X), 0f, Mathf.Round(Placement.Position.Z));
        var heights = new float[width * width];
        for (int row = 0; row < width; row++)
        {
            for (int col = 0; col < width; col++)
            {
                // Row-major data with rows along Z and columns along X, from origin − reach to
                // origin + reach; the shape is centred on the body's position.
                heights[row * width + col] = world.HeightAt(
                    (float)(origin.X + col - reach), (float)(origin.Z + row - reach));
            }
        }

        // Layer 1 with an empty mask: other bodies collide with it, while it detects nothing
        // itself.
        var patch = new StaticBody3D
        {
            Name = $"{Name}_Ground",
            CollisionLayer = 1u,
            CollisionMask = 0u,
        };
        patch.AddChild(new CollisionShape3D
        {
            Shape = new HeightMapShape3D
            {
                MapWidth = width,
                MapDepth = width,
                MapData = heights,
            },
        });

        // Parented to the world rather than the trunk, so it does not follow the body.
        world.AddChild(patch);
        patch.GlobalPosition = origin;
        _groundPatch = patch;
    }

    private void DropGroundPatch()
    {
        if (_groundPatch is not null && GodotObject.IsInstanceValid(_groundPatch))
        {
            _groundPatch.QueueFree();
        }
        // Cleared even if the patch was already freed elsewhere, so a later EnsureGround can build
        // a new one.
        _groundPatch = null;
    }

    // ---- presentation -----------------------------------------------------

    private void ShowLanding()
    {
        float length = StemLength;
        // Debris spread scales with length, clamped to 1–4 m; a 12 m stem gives 2.16.
        float lift = Mathf.Clamp(length * 0.18f, 1f, 4f);

        // Leaves or needles burst near the top, at 85% of the stem, where the crown hits.
        Vector3 crashPoint = PointAlong(0.85f);
        if (Placement.HasLeaves)
        {
            DebrisFX.Break(DebrisFX.Material.Leaves, crashPoint,
                new Vector3(lift, lift * 0.5f, lift), null, 1.5f);
        }
        else if (Placement.HasNeedles)
        {
            DebrisFX.Spawn(DebrisFX.Material.Needles, crashPoint, Vector3.Up, 2f, 1f,
                new Vector3(lift, lift * 0.5f, lift), 3f);
        }
        // Dust puffs along the stem from 0.2 in steps of 0.3, larger for thicker trunks.
        for (float t = 0.2f; t <= 0.8f; t += 0.3f)
        {
            ImpactFX.Dust(PointAlong(t), Vector3.Up, new Color(0.5f, 0.44f, 0.35f), 1.2f + TrunkRadius * 2f, 5, 2.4f, 2.5f, 0.1f, 0.45f);
        }
        // Shake strength is 2% of the length, clamped to 0.1–0.5, reaching 1.5 stem lengths.
        ImpactFX.Shake(PointAlong(0.5f), Mathf.Clamp(length * 0.02f, 0.1f, 0.5f), length * 1.5f);
    }

    private static void Draw(FallingTree trunk, TreePlacement tree, float baseRadius, float topRadius, float stemLength)
    {
        MultiMeshInstance3D stem = Instance(
            TreeStemMesh.GetOrCreateStemMesh(tree.MeshIndex, baseRadius, topRadius, stemLength),
            TreeMaterial.LogMaterial(tree.MeshIndex), tree, stemLength, "Stem",
            GeometryInstance3D.ShadowCastingSetting.On);
        trunk.AddChild(stem);

        // A duplicate, so the snow-sheet settings do not change the shared deadwood material; the
        // sheet fades out between 400 and 450.
        if (PropMaterial.DeadwoodMaterial.Duplicate() is ShaderMaterial snow)
        {
            snow.SetShaderParameter("snow_sheet", true);
            snow.SetShaderParameter("fade_start", 400f);
            snow.SetShaderParameter("fade_end", 450f);
            trunk._sheet = new MeshInstance3D
            {
                Name = "Snow",
                Mesh = Deadwood.TrunkSheet(baseRadius, topRadius, stemLength),
                MaterialOverride = snow,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            trunk.AddChild(trunk._sheet);
        }

        // Instance has usually given the stem a duplicated material, so snow written here affects
        // only this log.
        trunk._skin = stem.MaterialOverride as ShaderMaterial;
        // Hides the sheet and syncs both shaders to zero snow; Restore raises it to 1 afterwards.
        trunk.SetSnowed(0f);
    }

    private static MultiMeshInstance3D Instance(Mesh mesh, Material material, TreePlacement tree, float stemLength,
        string name, GeometryInstance3D.ShadowCastingSetting shadow)
    {
        // A single-instance MultiMesh is used so the stem carries the per-instance tint and custom
        // data (Ao, WindPhase, LeafThinning) that the tree material reads.
        var multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = mesh,
            InstanceCount = 1,
        };
        multi.SetInstanceTransform(0, Transform3D.Identity);
        multi.SetInstanceColor(0, new Color(tree.Tint.Item1, tree.Tint.Item2, tree.Tint.Item3, 1f));
        multi.SetInstanceCustomData(0, new Color(tree.Ao, tree.WindPhase, 0f, tree.LeafThinning));

        // A log does not sway in the wind.
        Material skin = material;
        // Duplicated so that zeroing sway affects only this log; a material that is not a
        // ShaderMaterial is used as it is.
        if (material.Duplicate() is ShaderMaterial still)
        {
            still.SetShaderParameter("sway_amount", 0f);
            skin = still;
        }

        // The custom bounds extend one stem length to each side horizontally and from -0.5 to
        // length + 0.5 vertically around the body origin.
        return new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multi,
            MaterialOverride = skin,
            CastShadow = shadow,
            CustomAabb = new Aabb(new Vector3(-stemLength, -0.5f, -stemLength),
                new Vector3(stemLength * 2f, stemLength + 1f, stemLength * 2f)),
        };
    }

    // ---- puppets ----------------------------------------------------------

    public bool Puppet { get; private set; }

    /// <summary>
    /// Makes this a puppet: the body stops simulating and is only moved towards what Follow hands it,
    /// and it reports no contacts. An already-settled body stays settled.
    /// </summary>
    public void MakePuppet()
    {
        // Puppets stop reporting contacts, so _IntegrateForces has nothing to read.
        Puppet = true;
        ContactMonitor = false;
        ContinuousCd = false;
        // A settled puppet stays frozen static; otherwise it becomes kinematic so that setting
        // GlobalTransform moves it.
        if (!Settled)
        {
            // Kinematic: the pose is eased toward the Follow target each physics tick.
            FreezeMode = FreezeModeEnum.Kinematic;
            Freeze = true;
        }
    }

    /// <summary>
    /// The authority's transform for this trunk: the first one is taken at once, later ones are eased
    /// toward.
    /// </summary>
    public void Follow(Vector3 position, Quaternion rotation)
    {
        // Targets are ignored unless the trunk is an unsettled puppet.
        if (!Puppet || Settled)
        {
            return;
        }
        _target = new Transform3D(new Basis(rotation.Normalized()), position);
        if (!_hasTarget)
        {
            // The first target is jumped to directly; _PhysicsProcess eases toward later ones.
            GlobalTransform = _target;
        }
        _hasTarget = true;
    }

    private void CheckLanding(float lean)
    {
        // Fires only once, on the first tick with at least 75° of lean while the Y lock is still
        // set; clearing the lock marks the landing as done. Restored trunks and simulated trunks
        // after Awaken have the lock off, so they never replay it.
        if (!(AxisLockAngularY && lean >= 75f))
        {
            return;
        }
        AxisLockAngularY = false;

        // A trunk landing in water splashes instead of crashing.
        Vector3 far = PointAlong(0.6f);
        var marsh = Zalteno.Core.World.Water.WaterSystem.Instance;
        if (marsh is not null && marsh.HasWaterAt(far))
        {
            marsh.SampleWater(far, out float level, out _, out _);
            // The far point at 60% of the stem within 0.5 m above the water level counts as
            // landing in water.
            if (far.Y <= level + 0.5f)
            {
                // A 12 m stem gives a splash speed of 5.3 and a radius of 1.2; the radius is
                // clamped to 0.5–1.6.
                float splashSpeed = 3.5f + StemLength * 0.15f;
                float splashRadius = Mathf.Clamp(StemLength * 0.1f, 0.5f, 1.6f);
                // Each of the three splash points carries a third of the mass.
                var impact = Zalteno.Core.World.Water.WaterDisplacement.ForImpact(splashSpeed, (float)Mass / 3f, splashRadius);
                marsh.RegisterSplash(PointAlong(0.35f), impact);
                marsh.RegisterSplash(far, impact);
                marsh.RegisterSplash(PointAlong(0.85f), impact);
                Zalteno.Core.World.Water.WaterSplashFX.SpawnPlunge(far, splashSpeed, (float)Mass, GetTree()?.Root, false);
                Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.TreeCrash, far, -4f);
                return;
            }
        }

        // Crash loudness offset: 0 for a 12 m stem, capped at +3 from 22 m and floored at -6 at -8
        // m, so a 2 m stem gives -3.
        float crash = Mathf.Clamp((StemLength - 12f) * 0.3f, -6f, 3f);
        Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.TreeCrash, far, crash);
        ShowLanding();
    }

    public override void _PhysicsProcess(double delta)
    {
        if (Settled)
        {
            return;
        }

        // _age runs only while the trunk is unsettled; puppets age too.
        _age += (float)delta;
        // Degrees between the stem and world up: 0 standing and 90 lying.
        float lean = (float)Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(
            GlobalTransform.Basis.Y.Dot(Vector3.Up), -1f, 1f)));
        if (Puppet)
        {
            if (_hasTarget)
            {
                var here = GlobalTransform;
                // Eases a share of 1 − e^(−14·dt) toward the target; at 60 Hz that is about 21% of
                // the remaining distance per tick. Puppets are never settled from here.
                GlobalTransform = here.InterpolateWith(_target, 1f - Mathf.Exp(-14f * (float)delta));
            }
            CheckLanding(lean);
            return;
        }

        CheckLanding(lean);
        if (Trace && _age - _tracedAt >= 0.25f)
        {
            _tracedAt = _age;
            float ground = WorldRuntime.Current?.HeightAt((float)GlobalPosition.X, (float)GlobalPosition.Z) ?? 0f;
            GD.Print($"FALL t={_age:0.00} lean={lean:0.0} y={GlobalPosition.Y:0.00} ground={ground:0.00} " +
                $"v={LinearVelocity.Length():0.00} w={AngularVelocity.Length():0.00}");
        }

        // Runs before the rest check, so a correction's velocity cut counts toward stillness.
        KeepAboveGround();

        // After a long fall the damping eases in over the last five seconds, so the settle is inevitable.
        if (_age >= HardStopSeconds / 2f)
        {
            float ease = Mathf.Clamp((_age - HardStopSeconds / 2f) / (HardStopSeconds / 2f), 0f, 1f);
            LinearDamp = Mathf.Max(0.1f, StoppingDamp * ease);
            AngularDamp = Mathf.Max(0.6f, StoppingDamp * ease);
        }

        // Rest counts only once the trunk leans at least 60° from vertical.
        bool upright = lean >= 60f;
        bool still = upright && (Sleeping || (LinearVelocity.Length() <= RestSpeed && AngularVelocity.Length() <= RestSpeed));
        _stillFor = still ? _stillFor + (float)delta : 0f;

        // Settles after 1 s of lying still, or at _age 10 whatever it is doing.
        if (_stillFor < RestSeconds && _age < HardStopSeconds)
        {
            return;
        }

        Vector3 origin = GlobalPosition;
        var t = GlobalTransform;
        SettleAt(origin, t.Basis.GetRotationQuaternion().Normalized());
        // Set only when settling here, not by SettleAt called from elsewhere; the flag is left for
        // outside code to read and clear.
        JustSettled = true;
    }

    // ---- shove ------------------------------------------------------------

    /// <summary>
    /// The impulse a shove along <paramref name="direction"/> with <paramref name="knockback"/> gives a
    /// trunk of <paramref name="mass"/>: lifted a little, heavier trunks move slower, capped at
    /// <c>MaxShoveSpeed</c>.
    /// </summary>
    public static Vector3 ShoveImpulse(Vector3 direction, float knockback, float mass)
    {
        // No knockback, no mass or no direction gives no impulse.
        if (knockback <= 0f || mass <= 0f || direction.LengthSquared() < 0.000001f) return Vector3.Zero;
        // The vertical part is raised to at least 0.15 before normalizing, so (1, 0, 0) becomes
        // about (0.989, 0.148, 0).
        Vector3 lifted = new Vector3(direction.X, Mathf.Max(0.15f, direction.Y * 0.35f + 0.15f), direction.Z).Normalized();
        // Speed drops with the square root of mass, with mass floored at 120 only inside the root.
        // Knockback 4 gives 2.2 m/s at 300 kg and 1.1 m/s at 1200 kg, capped at 3.5.
        float speed = Mathf.Clamp(knockback * 0.55f * Mathf.Sqrt(300f / Mathf.Max(mass, 120f)), 0f, MaxShoveSpeed);
        // Returns momentum: the direction times speed times the real mass.
        return lifted * (speed * mass);
    }

    /// <summary>The most momentum a shove can put in.</summary>
    public static float MaxShoveImpulse(float mass) => Mathf.Max(mass, 120f) * MaxShoveSpeed;

    /// <summary>The roll about the trunk's own axis that the sideways part of an impulse gives it.</summary>
    public static Vector3 RollTorqueVector(Vector3 trunkAxis, float radius, Vector3 impulse)
    {
        if (radius <= 0f || trunkAxis.LengthSquared() < 0.000001f) return Vector3.Zero;
        var axis = trunkAxis.Normalized();
        // Horizontal and perpendicular to the stem, the sideways direction in which a push can
        // roll the log.
        var horizontal = axis.Cross(Vector3.Up);

        // The axis is almost vertical: no roll.
        if (horizontal.LengthSquared() < 0.01f) return Vector3.Zero;

        // For a stem lying along X, horizontal is (0, 0, 1); an impulse (0, 0, 100) with radius
        // 0.25 gives 35 about +X.
        float along = (float)impulse.Dot(horizontal.Normalized());
        return axis * (along * radius * 1.4f);
    }

    /// <summary>
    /// Pushes a falling trunk at <paramref name="hitPoint"/>: the impulse moves it, turns it about its
    /// centre of mass and rolls it about its own axis.
    /// </summary>
    public void ApplyShove(Vector3 hitPoint, Vector3 impulse)
    {
        // Settled trunks must be awakened first, and puppets ignore shoves.
        if (Puppet || Settled || impulse.LengthSquared() < 0.0001f)
        {
            return;
        }

        EnsureGround();
        // Restarts the rest timer so that a shoved trunk does not settle on the same tick.
        _stillFor = 0f;
        Sleeping = false;

        // A slow downward drift is dropped so the shove is taken as asked.
        if (LinearVelocity.Y < -0.1f && LinearVelocity.LengthSquared() < 0.36f)
        {
            LinearVelocity = Vector3.Zero;
        }

        // The centre of mass in world space, the point the torque lever is measured from.
        Vector3 origin = GlobalTransform.Origin + GlobalTransform.Basis * CenterOfMass;
        Vector3 arm = hitPoint - origin;
        ApplyCentralImpulse(impulse);
        // The torque from the off-centre hit is scaled to 60%.
        ApplyTorqueImpulse(arm.Cross(impulse) * 0.6f);

        Vector3 roll = RollTorqueVector(GlobalTransform.Basis.Y, TrunkRadius, impulse);
        if (roll.LengthSquared() > 0.000001f)
        {
            ApplyTorqueImpulse(roll);
        }
    }

    /// <summary>A settled body woken up again: the settled pose is thrown away and the body is simulated
    /// again from its last resting place.</summary>
    public void Awaken()
    {
        // Only a settled trunk can be woken.
        if (!Settled)
        {
            return;
        }

        Settled = false;
        SettledAt = 0f;
        _stillFor = 0f;
        _age = 0f;
        // Removes the snow and, since the trunk is no longer settled, turns _Process off.
        SetSnowed(0f);
        if (Puppet)
        {
            FreezeMode = FreezeModeEnum.Kinematic;
            Freeze = true;
            // The next Follow snaps again instead of easing from the old pose.
            _hasTarget = false;
            SetPhysicsProcess(true);
        }
        else
        {
            LinearDamp = 0.1f;
            AngularDamp = 0.8f;
            AxisLockAngularY = false;
            // Unfreezing is what resumes simulation; FreezeMode takes effect only the next time
            // the body is frozen.
            Freeze = false;
            FreezeMode = FreezeModeEnum.Static;
            SetPhysicsProcess(true);
            // A small downward start so the body does not stay asleep where it was.
            LinearVelocity = Vector3.Down * 0.5f;
            AngularVelocity = Vector3.Zero;
            Sleeping = false;
        }
    }

    /// <summary>
    /// Set when _PhysicsProcess settles the trunk; this class never clears it.
    /// </summary>
    public bool JustSettled { get; set; }

    private void KeepAboveGround()
    {
        var world = WorldRuntime.Current;
        if (world is null)
        {
            return;
        }

        // Collision radius of the capsule along the world's up.
        var t = GlobalTransform;
        Vector3 dir = t.Basis.Y;
        float leanLocal = (float)Mathf.Abs(dir.Dot(Vector3.Up));
        // The capsule's radius projected on the vertical, as in NeedsGroundSettlement.
        float shadow = TrunkRadius * Mathf.Sqrt(Mathf.Max(0f, 1f - leanLocal * leanLocal));
        float lift = 0f;

        var waterLift = Zalteno.Core.World.Water.WaterSystem.Instance;
        // Checks the base, middle and top of the stem.
        for (int i = 0; i <= 2; i++)
        {
            Vector3 along = PointAlong(i * 0.5f);
            float needed = world.HeightAt((float)along.X, (float)along.Z);
            if (waterLift is not null && waterLift.HasWaterAt(along))
            {
                waterLift.SampleWater(along, out var level, out _, out _);
                needed = Mathf.Max(needed, level);
            }
            // The largest amount any sample's underside lies below the ground or water surface.
            lift = (float)Mathf.Max(lift, needed + shadow - along.Y);
        }

        // Sinking of up to 0.5 m is left to the physics.
        if (lift <= GroundTolerance)
        {
            return;
        }

        // A 0.8 m deficit lifts the whole body by 0.8 m; vertical speed is then zeroed, horizontal
        // speed cut to 30% and spin halved.
        GlobalPosition = GlobalPosition + Vector3.Up * lift;
        LinearVelocity = new Vector3(LinearVelocity.X * 0.3f, 0f, LinearVelocity.Z * 0.3f);
        AngularVelocity *= 0.5f;
    }

    /// <summary>
    /// Engine ticks in milliseconds, taken when the object is constructed.
    /// </summary>
    public ulong FelledAtMs { get; } = Time.GetTicksMsec();

    /// <summary>When each body was last struck by this trunk, so a body staying in contact is not struck
    /// again every frame.</summary>
    private readonly Dictionary<ulong, float> _struck = new();
    /// <summary>
    /// Overwritten with the capsule radius by both Create and Restore.
    /// </summary>
    public float TrunkRadius { get; private set; } = 0.3f;

    /// <summary>
    /// Damage from a hit: the kinetic energy of the effective mass met at the closing speed, capped.
    /// </summary>
    public static float ImpactDamage(float mass, float length, float leverArm, float closingSpeed)
    {
        // For mass 1753, length 10, arm 2 and closing speed 3: the effective mass is about 1185,
        // giving 0.5·1185·9 ≈ 5332 J, or about 160 damage, under the 400 cap.
        if (closingSpeed < MinImpactSpeed || mass <= 0f || length <= 0f) return 0f;
        float effective = EffectiveMass(mass, length, leverArm);
        return Mathf.Min(0.5f * effective * closingSpeed * closingSpeed * DamagePerJoule, MaxDamagePerHit);
    }

    /// <summary>
    /// The mass a rod of this length presents at a point <paramref name="leverArm"/> from its centre.
    /// </summary>
    public static float EffectiveMass(float mass, float length, float leverArm)
    {
        // At arm 0 the full mass is returned; at the stem end, arm L/2, it is 1/(1/m + 3/m) = m/4.
        float inertia = mass * length * length / 12f;
        return 1f / (1f / mass + leverArm * leverArm / inertia);
    }

    /// <summary>Below this closing speed a hit does no damage.</summary>
    public static float ImpactThreshold => MinImpactSpeed;
}
