using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// An item lying in the world: a colliding rigid body carrying an
/// <see cref="ItemStack"/> and the model it was dropped as.
///
/// A dropped item is simulated until it comes to rest and is then frozen there by
/// <see cref="SettleAt"/>, so a settled item costs no physics processing until
/// <see cref="Awaken"/> puts it back into simulation.
///
/// While it falls faster than <see cref="FastSpeed"/>, its visual is handed to the
/// shared <see cref="DrawnModel"/> rig.
/// </summary>
[GlobalClass]
public sealed partial class DroppedItem : RigidBody3D
{
    /// <summary>
    /// Collision layer a dropped item lies on — its own bit, which is what an
    /// actor's interaction and nearness queries test.
    /// </summary>
    public const uint ItemLayer = 1u << 5;

    public int DropId { get; set; }
    public ItemStack Stack { get; private set; } =
        new("unknown", 1, 1f, -1, FireMode.Single, null);

    /// <summary>
    /// True once the item has come to rest and frozen there. A settled item is
    /// skipped by the physics step, so it stays put.
    /// </summary>
    public bool Settled { get; private set; }

    /// <summary>
    /// The resting position and rotation the item was last settled at, recorded by
    /// <see cref="SettleAt"/> through <see cref="Remember"/>.
    /// </summary>
    public Vector3 RestPosition { get; private set; }
    public Vector3 RestRotation { get; private set; }

    /// <summary>
    /// Millisecond stamp of when this item was spawned — the floor of
    /// <see cref="HasComeToRest"/>, so a freshly launched item is never mistaken for
    /// one that already came to rest before it even lands.
    /// </summary>
    public ulong SpawnedAtMs { get; } = Time.GetTicksMsec();

    /// <summary>How long after spawn an item is never considered to be at rest.</summary>
    private const ulong MinAirtimeMs = 400;

    /// <summary>
    /// The 3-D buoyancy module for this item, present when the item is buoyant —
    /// otherwise null (an ordinary item does not enrol in the buoyancy pipeline).
    /// </summary>
    private BuoyancyComponent _buoyancy;

    /// <summary>
    /// Above this linear speed a falling item's visual is handed to the shared
    /// <see cref="DrawnModel"/> rig.
    /// </summary>
    public const float FastSpeed = 4.0f;

    private Node3D _visual;
    private bool _drawnByHand;
    private Vector3 _lastVelocity;
    private bool _hasLastVelocity;
    private int _lastContacts;
    private ulong _lastImpactMs;

    public override void _Ready()
    {
        // Only an item that is still falling pays for _PhysicsProcess; a settled
        // one never does.
        SetProcess(false);
        // An item settled through SettleAt before entering the tree keeps physics off when it
        // becomes ready.
        Simulate(!Settled);
    }

    private void Simulate(bool on)
    {
        SetPhysicsProcess(on);
        // Buoyancy follows the body's simulation, so a frozen item does no water work.
        _buoyancy?.SetPhysicsProcess(on);
    }

    /// <summary>True while the item is being integrated — falling or water-borne.</summary>
    public bool Simulating => IsPhysicsProcessing();

    /// <summary>The fastest downward speed seen since the last landing or settle.</summary>
    public float PeakFallSpeed { get; private set; }

    /// <summary>
    /// The caller adds the result to the tree. Simulation starts in _Ready unless the item was
    /// settled first.
    /// </summary>
    public static DroppedItem Create(int dropId, ItemStack stack)
    {
        ItemDefinition item = stack.Definition;
        Vector3 size = BodySize(item);

        var dropped = new DroppedItem
        {
            Name = $"Drop{dropId}",
            DropId = dropId,
            Stack = stack,
            Mass = Mathf.Clamp(item.Weight * stack.Count, 0.2f, 60f),
            CollisionLayer = ItemLayer,
            CollisionMask = 2113u,
            // Continuous collision detection sweeps the shape between frames, so a
            // fast drop does not tunnel through the floor.
            ContinuousCd = true,
            // Monitor contacts so we can measure a hard landing from this body's own
            // velocity.
            ContactMonitor = true,
            MaxContactsReported = 4,
            LinearDamp = 0.4f,
            AngularDamp = 1.6f,
            PhysicsMaterialOverride = new PhysicsMaterial
            {
                Friction = 1.0f,
                Bounce = 0.05f,
                // Rough combines friction at its maximum, so an item dropped onto an
                // inclined surface grips it and stays put instead of sliding.
                Rough = true
            }
        };
        // Own collider, sized to the item.
        dropped.AddChild(new CollisionShape3D
        {
            Name = "Collision",
            Shape = new BoxShape3D { Size = size.Clamp(Vector3.One * 0.05f, Vector3.One * 3.0f) }
        });

        Node3D visual = CreateVisual(item);
        dropped.AddChild(visual);
        dropped._visual = visual;

        LimitDrawRange(visual, item);

        // A dropped item on the ground reads wetter in the rain. Clothing shades as
        // cloth, everything else as a generic surface. A headless launch never
        // evaluates shaders, so it skips registration.
        if (!LaunchOptions.Headless)
            WorldWetLook.RegisterTree(visual,
                item.Category == ItemCategory.Clothing
                    ? WetLook.SurfaceKind.Cloth
                    : WetLook.SurfaceKind.Hard);

        if (item.IsBuoyant)
        {
            var buoyancy = new BuoyancyComponent
            {
                Name = "Buoyancy", FloatForce = 18.0f,
                SubmergedDepth = (float)Mathf.Max(0.15f, size.Y * 0.8f),
                WaterDrag = 3.0f, SinkDrag = 5.0f,
                FlowInfluence = 0.65f, SplashMinSpeed = 1.0f
            };
            dropped.AddChild(buoyancy);
            dropped._buoyancy = buoyancy;
        }
        else
            dropped.AddChild(new WaterContactFx
            {
                Name = "WaterContact", Body = dropped,
                HalfSize = size * 0.5f, Mass = (float)dropped.Mass
            });

        return dropped;
    }

    /// <summary>
    /// Builds an item's visual node. Bespoke models are declared on the definition's
    /// <see cref="ItemDefinition.ScenePath"/> or <see cref="ItemDefinition.ModelPath"/>;
    /// everything without one is a <see cref="ItemShape"/> geometric primitive in a
    /// flat tint.
    /// </summary>
    internal static Node3D CreateVisual(ItemDefinition item)
    {
        Node3D visual;
        // A scene path wins over a model path, and each is used only if the resource exists. With
        // neither, the empty path leads to the primitive.
        string scene = item.ScenePath.Length > 0
                       && ResourceLoader.Exists(item.ScenePath)
            ? item.ScenePath
            : item.ModelPath.Length > 0 && ResourceLoader.Exists(item.ModelPath)
                ? item.ModelPath
                : string.Empty;
        // Boxed items ignore any declared model.
        if (IsBoxed(item))
            // A box of rounds is a cardboard box topped by the rounds standing in
            // their brass.
            visual = RoundsBox(item);
        else if (scene.Length > 0)
        {
            // A missing or unloadable scene falls back to the primitive mesh.
            visual = (ResourceLoader.Load(
                         scene, null, ResourceLoader.CacheMode.Reuse) as PackedScene)
                ?.Instantiate() as Node3D ?? FallbackMesh(item);
            visual.Name = "Model";
            // Apply the item's own skin before anything reads the model.
            ItemSkin.Apply(visual);
            if (item.Category == ItemCategory.Clothing)
            {
                // The outfit's own cloth material carries the colour.
                StandardMaterial3D cloth = Outfit.Cloth(item.Tint, 0f,
                    ClothTextures.FabricFor(item.Wear));
                // Passing owned=false also finds nodes of an instanced scene that have no owner
                // set.
                foreach (Node node in visual.FindChildren("*", nameof(MeshInstance3D), true, false))
                    Outfit.Colour((MeshInstance3D)node, cloth);
            }

            // The axe model is not centred on its grip; nudge it back onto the
            // body's centre of mass so a loose axe does not spin about its head.
            if (item.Id == "axe")
                visual.Position = new Vector3(0f, -0.135f, 0.04f);
            // Bespoke models may carry their own Area3D. Keep them dormant on a
            // loose item.
            foreach (Node node in visual.FindChildren("*", nameof(Area3D), true, false))
                if (node is Area3D area)
                {
                    area.Monitoring = false;
                    area.Monitorable = false;
                }
        }
        else
            visual = FallbackMesh(item);
        return visual;
    }

    /// <summary>
    /// True for an item that is shipped as a box of smaller things — ammunition.
    /// Keyed to the category, not the id.
    /// </summary>
    public static bool IsBoxed(ItemDefinition item)
        => item.Category == ItemCategory.Ammunition;

    /// <summary>
    /// The size an item's body actually has: a boxed good is the box, everything
    /// else its own world size.
    /// </summary>
    public static Vector3 BodySize(ItemDefinition item)
        => IsBoxed(item) ? RoundsBoxSize : item.WorldSize;

    /// <summary>
    /// The model of a box of rounds: a cardboard tray and, standing on it, 24 rounds
    /// in the item's tint — one mesh, one material, one MultiMesh.
    /// </summary>
    private static Node3D RoundsBox(ItemDefinition item)
    {
        const float boxThickness = 0.045f;
        const float roundBase = 0.01f, roundLength = 0.05f, roundPitch = 0.024f;
        // The body is centred on the origin, so the box floor sits at half its height down:
        // -0.0325.
        float bodyCentreY = (float)(-RoundsBoxSize.Y * 0.5f);
        var visual = new Node3D();
        visual.AddChild(new MeshInstance3D
        {
            Name = "Box",
            Mesh = new BoxMesh
            {
                Size = new Vector3(RoundsBoxSize.X,
                    boxThickness, RoundsBoxSize.Z)
            },
            MaterialOverride = Cardboard,
            Position = new Vector3(0f, bodyCentreY + boxThickness * 0.5f, 0f)
        });

        const int rows = 4, perRow = 6;
        var multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = new CylinderMesh
            {
                TopRadius = 0.0088f,
                BottomRadius = 0.011f,
                Height = roundLength, RadialSegments = 8, Rings = 1
            },
            InstanceCount = rows * perRow
        };
        for (int row = 0; row < rows; row++)
            for (int i = 0; i < perRow; i++)
            {
                // The grid is centred on the body. X runs from -0.06 to 0.06 and Z from -0.036 to
                // 0.036, inside the 0.16 × 0.1 tray.
                var round = new Vector3(
                    (i - (perRow - 1) * 0.5f) * roundPitch,
                    bodyCentreY + roundBase + roundLength * 0.5f,
                    (row - (rows - 1) * 0.5f) * roundPitch);
                // row × 6 + i fills indices 0–23 exactly once.
                multimesh.SetInstanceTransform(row * perRow + i,
                    new Transform3D(Basis.Identity, round));
            }
        visual.AddChild(new MultiMeshInstance3D
        {
            Name = "Rounds",
            Multimesh = multimesh,
            MaterialOverride = Brass(item.Tint)
        });
        return visual;
    }

    /// <summary>
    /// The rounds' metal, one per tint so every dropped box of one tint shares a
    /// material.
    /// </summary>
    private static readonly Dictionary<Color, StandardMaterial3D> BrassByTint = new();

    private static StandardMaterial3D Brass(Color tint)
    {
        // Cached for the life of the process and keyed by exact colour, so tints differing in any
        // channel get separate materials.
        if (!BrassByTint.TryGetValue(tint, out StandardMaterial3D material))
            BrassByTint[tint] = material = new StandardMaterial3D
            {
                AlbedoColor = tint, Metallic = 0.7f, Roughness = 0.35f,
                EmissionEnabled = true, Emission = tint, EmissionEnergyMultiplier = 0.2f
            };
        return material;
    }

    public const float DrawRangePerMetre = 300f;
    public const float NearestDrawRange = 24.0f;           // the shortest draw range any item gets
    private const float DrawRangeMargin = 2f;

    /// <summary>
    /// The distance at which an item stops being drawn: its largest extent times
    /// <see cref="DrawRangePerMetre"/>, clamped between
    /// <see cref="NearestDrawRange"/> and 70 m.
    /// </summary>
    public static float DrawRange(ItemDefinition item)
    {
        Vector3 size = BodySize(item);
        // For example, a 0.1 m extent gives 30 m. A 0.05 m extent gives 15, raised to 24. At 0.25
        // m the result is 75, capped at 70.
        return Mathf.Clamp((float)Mathf.Max(size.X, Mathf.Max(size.Y, size.Z))
                           * DrawRangePerMetre, NearestDrawRange, 70f);
    }

    /// <summary>
    /// Applies <see cref="DrawRange"/> to <paramref name="visual"/> and every
    /// geometry under it.
    /// </summary>
    private static void LimitDrawRange(Node3D visual, ItemDefinition item)
    {
        void Limit(GeometryInstance3D geometry, float range)
        {
            geometry.VisibilityRangeEnd = range;
            // The margin keeps an item from flickering at the limit. With fading disabled, it pops
            // in and out.
            geometry.VisibilityRangeEndMargin = DrawRangeMargin;
            geometry.VisibilityRangeFadeMode =
                GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
        }

        float range = DrawRange(item);
        // The clamp caps at 70, so this catches every item whose largest extent is at least about
        // 0.233 m.
        if (range >= 70f) return; // an item this big is never culled
        // FindChildren searches only descendants, so a visual that is itself a mesh needs its own
        // call.
        if (visual is GeometryInstance3D geometry) Limit(geometry, range);
        foreach (Node node in visual.FindChildren("*", nameof(GeometryInstance3D), true, false))
            Limit((GeometryInstance3D)node, range);
    }

    private static MeshInstance3D FallbackMesh(ItemDefinition item) => new()
    {
        Name = "Mesh",
        Mesh = BuildMesh(item),
        MaterialOverride = PlainMaterial(item)
    };

    public override void _PhysicsProcess(double delta)
    {
        if (!Settled && LinearVelocity.Y < 0)
            PeakFallSpeed = Mathf.Max(PeakFallSpeed, (float)(-LinearVelocity.Y));

        // The handoff happens at most once, because nothing here clears _drawnByHand. Squared
        // speeds are compared, so 4 m/s against 16.
        if (!_drawnByHand && !Settled && _visual != null && IsInstanceValid(_visual)
            && LinearVelocity.LengthSquared() > FastSpeed * FastSpeed)
        {
            _drawnByHand = true;
            DrawnModel.Attach(this, _visual);
        }
    }

    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        int contacts = state.GetContactCount();
        Vector3 velocity = state.LinearVelocity;
        // A settled item keeps its baseline current but never measures an impact.
        if (Settled)
        {
            _lastContacts = contacts;
            _lastVelocity = velocity;
            _hasLastVelocity = true;
            return;
        }
        // The first step after spawn or Awaken only records a baseline. Without it, the zero
        // default velocity and contact count would be compared against a real contact.
        if (!_hasLastVelocity)
        {
            _lastVelocity = velocity;
            _hasLastVelocity = true;
            _lastContacts = contacts;
            return;
        }

        // Measure the impact from the velocity before this step's contacts took it.
        Vector3 previous = _lastVelocity;
        _lastVelocity = velocity;
        // Only a rise in contact count is a landing. An item resting on the same contacts reports
        // nothing step after step.
        bool newContact = contacts > _lastContacts;
        _lastContacts = contacts;
        if (previous.Y < 0)
            PeakFallSpeed = Mathf.Max(PeakFallSpeed, (float)(-previous.Y));
        if (!newContact || contacts <= 0) return;

        float impact = 0f;
        Vector3 hitPos = GlobalPosition;
        bool floorHit = false;
        for (int i = 0; i < contacts; i++)
        {
            Vector3 normal = state.GetContactLocalNormal(i);
            // A normal with Y above 0.5 is a surface tilted less than 60° from level, which counts
            // as floor.
            if (normal.Y > 0.5f) floorHit = true;
            Vector3 relative = previous - state.GetContactColliderVelocityAtPosition(i);
            // The previous velocity relative to the collider, projected on the contact normal and
            // negated. This is the closing speed into that surface, positive when approaching.
            float speed = (float)(-relative.Dot(normal));
            if (speed > impact)
            {
                impact = speed;
                hitPos = state.GetContactColliderPosition(i);
            }
        }
        // Landing on a floor counts the whole fall, not just the last step's speed.
        if (floorHit && PeakFallSpeed > impact) impact = PeakFallSpeed;
        // Cleared on any new contact, so a bounce starts a fresh fall.
        PeakFallSpeed = 0f;

        ulong now = Time.GetTicksMsec();
        // A landing must reach 7.5 m/s to be reported, and reports are at least 200 ms apart.
        // _lastImpactMs starts at zero, so the first hard landing passes once the clock has run
        // 200 ms.
        if (impact >= 7.5f && now - _lastImpactMs >= 200)
        {
            _lastImpactMs = now;
            // Deferred out of the force-integration callback. ReportHardLanding re-checks Settled
            // and tree membership because either can change before it runs.
            CallDeferred(MethodName.ReportHardLanding, impact, hitPos);
        }
    }

    private void ReportHardLanding(float impactSpeed, Vector3 hitPos)
    {
        if (!Settled && IsInsideTree())
            DropField.Current?.ServerHandleDropImpact(this, impactSpeed, hitPos);
    }

    public void SetCount(int count)
    {
        // The count never drops below one, so a stack here is never empty.
        Stack.Count = Mathf.Max(1, count);
    }

    public void ApplyImpactDamage(int count, float condition)
    {
        Stack.Count = Mathf.Max(1, count);
        // Condition is clamped to 0–1 and written only for stacks that track it. The count floor
        // matches SetCount.
        if (Stack.TracksCondition)
            Stack.Condition = Mathf.Clamp(condition, 0f, 1f);
    }

    /// <summary>Freezes the item at the given resting position and rotation.</summary>
    public void SettleAt(Vector3 position, Vector3 rotation)
    {
        Settled = true;
        Freeze = true;
        FreezeMode = FreezeModeEnum.Static;
        PeakFallSpeed = 0f;
        Simulate(false);
        // Outside the tree, the local transform is set and becomes the world one relative to the
        // parent once added. Resetting interpolation stops the jump to the rest pose being drawn
        // as motion.
        if (IsInsideTree())
        {
            GlobalPosition = position;
            GlobalRotation = rotation;
            ResetPhysicsInterpolation();
        }
        else
        {
            Position = position;
            Rotation = rotation;
        }
        Remember(position, rotation);
    }

    /// <summary>Returns a settled item to simulation with a small nudge and tumble.</summary>
    public void Awaken()
    {
        if (!Settled) return;
        Settled = false;
        Freeze = false;
        FreezeMode = FreezeModeEnum.Static;
        // Forces a fresh baseline on the next step, so velocities from before the freeze are never
        // compared.
        _hasLastVelocity = false;
        _lastContacts = 0;
        PeakFallSpeed = 0f;
        Simulate(true);
        Sleeping = false;
        // A small downward push and a random tumble of up to 1.5 rad/s per axis put it back into
        // contact so it can come to rest again.
        LinearVelocity = Vector3.Down * 0.5f;
        AngularVelocity = new Vector3(
            (float)GD.RandRange(-1.5, 1.5),
            (float)GD.RandRange(-1.5, 1.5),
            (float)GD.RandRange(-1.5, 1.5));
    }

    /// <summary>
    /// True for a settled item that floats above or sinks into the terrain, with
    /// nothing else below it and not floating on water.
    /// </summary>
    public bool NeedsGroundSettlement(TerrainSurface surface)
    {
        if (!Settled) return false;
        float ground = surface.Height((float)GlobalPosition.X, (float)GlobalPosition.Z);
        // The gap runs from the body's bottom to the terrain. For example, centre 1.0, height 0.2
        // and ground 0.7 give a gap of 0.2, which is above the 0.15 allowance.
        float gap = (float)(GlobalPosition.Y - BodySize(Stack.Definition).Y * 0.5f) - ground;
        if (gap > 0.15f)
        {
            // Something other than the terrain may hold it up.
            Vector3 from = GlobalPosition;
            // The ray runs from the centre to 0.15 m below the body's bottom, excluding this body.
            // Any hit means something other than terrain holds it up.
            Vector3 to = from + Vector3.Down * (BodySize(Stack.Definition).Y * 0.5f + 0.15f);
            const uint mask = 2112u;
            if (Rays.Cast(GetWorld3D()?.DirectSpaceState, from, to, mask, GetRid(), false).Collided)
                return false;
        }
        if (Stack.Definition.IsBuoyant)
        {
            WaterSystem water = WaterSystem.Instance;
            if (water != null && water.HasWaterAt(GlobalPosition))
            {
                water.SampleWater(GlobalPosition, out float level, out _, out _);
                // Anything at or above half a metre under the water level counts as floating and
                // is left alone.
                if (GlobalPosition.Y >= level - 0.5f) return false;
            }
        }
        // The tolerance is asymmetric: up to 0.15 m hovering or 0.25 m sunk in is accepted.
        return gap > 0.15f || gap < -0.25f;
    }

    public void Remember(Vector3 position, Vector3 rotation)
    {
        RestPosition = position;
        RestRotation = rotation;
    }

    /// <summary>
    /// True once the item lies still on something, or floats still on water.
    /// Never true within <see cref="MinAirtimeMs"/> of spawning.
    /// </summary>
    public bool HasComeToRest
    {
        get
        {
            // SpawnedAtMs is stamped at construction, so the 400 ms window starts before the item
            // enters the tree.
            if (Time.GetTicksMsec() - SpawnedAtMs < MinAirtimeMs) return false;
            // Below 0.1 m/s linear and about 0.22 rad/s angular counts as still, as does a
            // sleeping body.
            if (GetContactCount() > 0)
                return Sleeping
                       || (LinearVelocity.LengthSquared() < 0.01f
                           && AngularVelocity.LengthSquared() < 0.05f);
            if (Stack.Definition.IsBuoyant)
            {
                WaterSystem water = WaterSystem.Instance;
                if (water != null && water.HasWaterAt(GlobalPosition))
                {
                    water.SampleWater(GlobalPosition, out float level, out _, out _);
                    // Floating allows a little more drift: 0.2 m/s linear and about 0.28 rad/s
                    // angular.
                    if (GlobalPosition.Y >= level - 0.5f
                        && LinearVelocity.LengthSquared() < 0.04f
                        && AngularVelocity.LengthSquared() < 0.08f)
                        return true;
                }
            }
            return false;
        }
    }

    private static Mesh BuildMesh(ItemDefinition item)
    {
        // Uses the item's own size. Boxed items never reach the primitive path.
        Vector3 size = item.WorldSize;
        return item.Shape switch
        {
            ItemShape.Sphere => new SphereMesh { Radius = (float)(size.X * 0.5f), Height = (float)size.Y },
            ItemShape.Cylinder or ItemShape.Flask => new CylinderMesh
            {
                TopRadius = (float)(item.Shape == ItemShape.Flask
                    ? size.X * 0.22f : size.X * 0.5f),
                BottomRadius = (float)(size.X * 0.5f), Height = (float)size.Y
            },
            // A blade is a thin slab standing on its spine.
            ItemShape.Blade => new BoxMesh
            { Size = new Vector3(size.X * 0.35f, size.Y, size.Z) },
            _ => new BoxMesh { Size = size }
        };
    }

    private static readonly Dictionary<string, StandardMaterial3D> PlainByItem
        = new();

    private static StandardMaterial3D PlainMaterial(ItemDefinition item)
    {
        // Keyed by id alone, so the first definition seen for an id fixes its tint for every later
        // drop.
        if (!PlainByItem.TryGetValue(item.Id, out StandardMaterial3D material))
            PlainByItem[item.Id] = material = BuildMaterial(item);
        return material;
    }

    private static StandardMaterial3D BuildMaterial(ItemDefinition item) => new()
    {
        AlbedoColor = item.Tint,
        Roughness = item.Category is ItemCategory.Weapon or ItemCategory.Ammunition
            ? 0.35f : 0.8f,
        Metallic = item.Category is ItemCategory.Weapon or ItemCategory.Ammunition
            ? 0.6f : 0.0f,
        EmissionEnabled = true,
        Emission = item.Tint,
        EmissionEnergyMultiplier = 0.25f
    };

    /// <summary>
    /// The rounds' cardboard box: warm brown, high roughness, no metal, shared by
    /// every dropped box of rounds.
    /// </summary>
    private static readonly StandardMaterial3D Cardboard = new()
    {
        AlbedoColor = new Color(0.36f, 0.30f, 0.20f),
        Roughness = 0.9f
    };

    /// <summary>The size of a box of rounds.</summary>
    private static readonly Vector3 RoundsBoxSize
        = new(0.16f, 0.065f, 0.1f);
}
