using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// A carryable item in the world. While <see cref="Settled"/> is false it is a
/// RigidBody3D and falls with gravity; once it comes to rest
/// <see cref="SettleAt"/> freezes it at a pinned pose so it costs nothing.
///
/// An item with a scene or model path uses that as its visual; ammunition is
/// shown as a box of rounds, and the rest become a plain coloured shape sized
/// from the item definition.
/// </summary>
[GlobalClass]
public sealed partial class DroppedItem : RigidBody3D
{
    /// <summary>Layer 6.</summary>
    public const uint ItemLayer = 32;

    public int DropId { get; set; }
    public ItemStack Stack { get; private set; } = new("unknown", 1, 1, -1, FireMode.Single);

    public bool Settled { get; private set; }
    public Vector3 RestPosition { get; private set; }
    public Vector3 RestRotation { get; private set; }

    public ulong SpawnedAtMs { get; } = Time.GetTicksMsec();

    /// <summary>
    /// Minimum time after spawning before the body may count as resting, so a
    /// freshly created body is not taken as settled before it has moved.
    /// </summary>
    private const ulong MinAirtimeMs = 400;

    /// <summary>
    /// True once the body is touching something and is asleep or nearly still,
    /// or, for a buoyant item, floats near the water surface and is nearly still.
    /// </summary>
    public bool HasComeToRest
    {
        get
        {
            // The airtime check comes first so a body spawned touching the ground or already still
            // is not counted as resting on its first frames.
            if (Time.GetTicksMsec() - SpawnedAtMs < MinAirtimeMs) return false;

            // Touching something is enough for rest if the body is asleep or nearly still;
            // velocities are compared squared, so 0.01 is a linear speed of 0.1.
            if (GetContactCount() > 0) return Sleeping || (LinearVelocity.LengthSquared() < 0.01f && AngularVelocity.LengthSquared() < 0.05f);

            if (Stack.Definition.IsBuoyant
                && WaterSystem.Instance is { } water
                && water.HasWaterAt(GlobalPosition))
            {
                water.SampleWater(GlobalPosition, out var surface, out _, out _);
                // Within half a unit below the water surface counts as floating; the still limits
                // here are looser than on contact, 0.2 linear speed.
                if (GlobalPosition.Y >= surface - 0.5f
                    && LinearVelocity.LengthSquared() < 0.04f
                    && AngularVelocity.LengthSquared() < 0.08f)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Body size of an ammunition box.</summary>
    static readonly Vector3 RoundsBoxSize = new(0.16f, 0.065f, 0.10f);

    /// <summary>
    /// Creates one carryable item body. Ammunition is shown as a box holding a
    /// 4x6 rack of 24 rounds.
    /// </summary>
    public static DroppedItem Create(int dropId, ItemStack stack)
    {
        var item = stack.Definition;
        var size = BodySize(item);

        var body = new DroppedItem
        {
            Name = $"Drop{dropId}",
            DropId = dropId,
            Stack = stack,
            Mass = Mathf.Clamp(item.Weight * stack.Count, 0.2f, 60f),
            CollisionLayer = ItemLayer,
            CollisionMask = 1u | 64u | 2048u,
            ContinuousCd = true,
            // One contact is enough to tell whether the body is touching something.
            ContactMonitor = true,
            MaxContactsReported = 1,
            LinearDamp = 0.4f,
            AngularDamp = 1.6f,
            PhysicsMaterialOverride = new PhysicsMaterial { Friction = 1.0f, Bounce = 0.05f, Rough = true }
        };

        var shape = new CollisionShape3D
        {
            Name = "Collision",
            Shape = new BoxShape3D { Size = size.Clamp(Vector3.One * 0.05f, Vector3.One * 3f) }
        };
        body.AddChild(shape);

        Node3D visual;
        // The scene path wins over the model path, and either is used only if the resource exists;
        // otherwise the string stays empty and the fallback shape is built.
        var modelPath = item.ScenePath.Length > 0 && ResourceLoader.Exists(item.ScenePath)
            ? item.ScenePath
            : item.ModelPath.Length > 0 && ResourceLoader.Exists(item.ModelPath)
                ? item.ModelPath
                : string.Empty;

        // Ammunition always shows the rounds box, even when it has a scene or model path.
        if (IsBoxed(item))
        {
            visual = RoundsBox(item);
        }
        else if (modelPath.Length > 0)
        {
            // If the loaded resource is missing or does not instantiate as a Node3D, the plain
            // shape is used instead.
            visual = (ResourceLoader.Load(
                         modelPath,
                         cacheMode: ResourceLoader.CacheMode.Reuse) as PackedScene)
                         ?.Instantiate() as Node3D
                     ?? FallbackMesh(item);
            visual.Name = "Model";
            if (item.Id == "axe") visual.Position = new Vector3(0f, -0.135f, 0.04f);
            // Owned Area3D nodes are searched recursively so any nested ones in the model are
            // found too.
            foreach (var n in visual.FindChildren("*", "Area3D", true, false))
            {
                if (n is Area3D a)
                {
                    // Visual only — the drop keeps a single, body-level shape.
                    a.Monitoring = false;
                    a.Monitorable = false;
                }
            }
        }
        else
        {
            visual = FallbackMesh(item);
        }

        body.AddChild(visual);

        if (item.IsBuoyant)
        {
            var buoyancy = new BuoyancyComponent
            {
                Name = "Buoyancy",
                FloatForce = 18f,
                // Scales with the body's vertical extent.
                SubmergedDepth = Mathf.Max(0.15f, size.Y * 0.8f),
                WaterDrag = 3f,
                SinkDrag = 5f,
                FlowInfluence = 0.65f,
                SplashMinSpeed = 1f
            };
            body.AddChild(buoyancy);
        }

        return body;
    }

    /// <summary>What counts as boxed: ammunition.</summary>
    public static bool IsBoxed(ItemDefinition item)
        => item.Category == ItemCategory.Ammunition;

    /// <summary>Body size for an item.</summary>
    public static Vector3 BodySize(ItemDefinition item)
        => IsBoxed(item) ? RoundsBoxSize : item.WorldSize;

    /// <summary>
    /// A tan, open box with a 4x6 rack of 24 rounds standing in it.
    /// </summary>
    static Node3D RoundsBox(ItemDefinition item)
    {
        // Bottom of the body.
        var rackBottom = -RoundsBoxSize.Y * 0.5f;

        var group = new Node3D();
        var baseMesh = new MeshInstance3D
        {
            Name = "Box",
            Mesh = new BoxMesh { Size = new(RoundsBoxSize.X, RoundsBoxSize.Y - 0.02f, RoundsBoxSize.Z) },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.36f, 0.30f, 0.20f, 1f),
                Roughness = 0.9f
            }
        };
        // The box mesh sits on the bottom of the body.
        baseMesh.Position = new(0, -RoundsBoxSize.Y * 0.5f + (RoundsBoxSize.Y - 0.02f) * 0.5f, 0);
        group.AddChild(baseMesh);

        // The rounds: one MultiMesh, 24 instances.
        const float round = 0.022f, spaceX = 0.024f, spaceZ = 0.024f;
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = new CylinderMesh
            {
                TopRadius = 0.0088f, BottomRadius = round * 0.5f, Height = 0.050f,
                RadialSegments = 8, Rings = 1
            },
            InstanceCount = 24
        };
        // Columns are centred by subtracting 2.5 and rows by 1.5, so six columns span -0.06 to
        // 0.06 and four rows -0.036 to 0.036.
        for (var row = 0; row < 4; row++)
        for (var col = 0; col < 6; col++)
        {
            var pos = new Vector3(
                (col - 2.5f) * spaceX,
                rackBottom + 0.01f + 0.050f * 0.5f,
                (row - 1.5f) * spaceZ);
            // Instance index row * 6 + col runs 0 to 23, filling exactly the 24 instances.
            mm.SetInstanceTransform(row * 6 + col, new Transform3D(Basis.Identity, pos));
        }

        var rounds = new MultiMeshInstance3D
        {
            Name = "Rounds",
            Multimesh = mm,
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = item.Tint,
                Metallic = 0.7f, Roughness = 0.35f,
                EmissionEnabled = true, Emission = item.Tint, EmissionEnergyMultiplier = 0.20f
            }
        };
        group.AddChild(rounds);
        return group;
    }

    static MeshInstance3D FallbackMesh(ItemDefinition item)
        => new()
        {
            Name = "Mesh",
            Mesh = BuildMesh(item),
            MaterialOverride = BuildMaterial(item)
        };

    public override void _Ready()
    {
        // Nothing runs per frame; the drop relies on physics alone.
        SetProcess(false);
    }

    /// <summary>Sets the stack count, never below one.</summary>
    public void SetCount(int count) => Stack.Count = Mathf.Max(1, count);

    /// <summary>
    /// Pins the body in place. Frozen bodies do not simulate, so a settled drop
    /// costs nothing further.
    /// </summary>
    public void SettleAt(Vector3 position, Vector3 rotation)
    {
        // Settled is set before the freeze so that Awaken and the ground check see the drop as
        // pinned.
        Settled = true;
        Freeze = true;
        FreezeMode = FreezeModeEnum.Static;
        // Global transforms need the node in the tree; before entering it the local pose is set
        // instead.
        if (IsInsideTree())
        {
            GlobalPosition = position;
            GlobalRotation = rotation;
            // Clears interpolation so the pinned pose shows at once rather than blending from the
            // old one.
            ResetPhysicsInterpolation();
        }
        else
        {
            Position = position;
            Rotation = rotation;
        }
        // The given pose is stored even when the body was placed out of the tree.
        Remember(position, rotation);
    }

    /// <summary>
    /// Turns a settled drop back into a live body.
    /// </summary>
    public void Awaken()
    {
        // Only a settled drop is woken; a live body keeps its current motion.
        if (!Settled) return;

        Settled = false;
        Freeze = false;
        FreezeMode = FreezeModeEnum.Static;
        Sleeping = false;
        // A downward nudge so it re-rests instead of hovering where it froze.
        LinearVelocity = Vector3.Down * 0.5f;
        // A small random spin of up to 1.5 per axis keeps the body from sitting back in the exact
        // frozen pose.
        AngularVelocity = new Vector3(
            (float)GD.RandRange(-1.5, 1.5), (float)GD.RandRange(-1.5, 1.5), (float)GD.RandRange(-1.5, 1.5));
    }

    /// <summary>
    /// True for a settled drop that is resting where its ground is not: hanging
    /// above the terrain with nothing beneath it, or sunk below it.
    /// </summary>
    public bool NeedsGroundSettlement(TerrainSurface surface)
    {
        // Live bodies are never flagged; only pinned drops can be left hanging.
        if (!Settled) return false;

        var ground = surface.Height(GlobalPosition.X, GlobalPosition.Z);
        // Gap between the body's underside and the terrain: a body centred at Y 2.0 with height
        // 0.2 over ground at 1.8 has a gap of 0.1.
        var gap = GlobalPosition.Y - BodySize(Stack.Definition).Y * 0.5f - ground;

        // Above the terrain: something else right below the body still holds it up.
        if (gap > 0.15f)
        {
            var from = GlobalPosition;
            var to = from + Vector3.Down * (BodySize(Stack.Definition).Y * 0.5f + 0.15f);
            // The ray starts at the centre and reaches 0.15 below the underside, matching the
            // hover limit, and skips this body's own RID.
            if (Rays.Cast(GetWorld3D()?.DirectSpaceState, from, to, 64u | 2048u, GetRid(), false).Collided)
                return false;
        }

        if (Stack.Definition.IsBuoyant
            && WaterSystem.Instance is { } water
            && water.HasWaterAt(GlobalPosition))
        {
            water.SampleWater(GlobalPosition, out var surface2, out _, out _);
            // A buoyant item floating near the surface is not misplaced even though it hangs above
            // the terrain.
            if (GlobalPosition.Y >= surface2 - 0.5f) return false;
        }

        // The limits are uneven: hanging more than 0.15 above the ground or sunk more than 0.25
        // below it.
        return gap > 0.15f || gap < -0.25f;
    }

    /// <summary>Records where the body came to rest, for serialization.</summary>
    public void Remember(Vector3 position, Vector3 rotation)
    {
        RestPosition = position;
        RestRotation = rotation;
    }

    static Mesh BuildMesh(ItemDefinition item)
    {
        var size = item.WorldSize;
        return item.Shape switch
        {
            ItemShape.Sphere => new SphereMesh { Radius = size.X * 0.5f, Height = size.Y },
            ItemShape.Cylinder or ItemShape.Flask => new CylinderMesh
            {
                TopRadius = item.Shape == ItemShape.Flask ? size.X * 0.22f : size.X * 0.5f,
                BottomRadius = size.X * 0.5f,
                Height = size.Y
            },
            ItemShape.Blade => new BoxMesh { Size = new(size.X * 0.35f, size.Y, size.Z) },
            _ => new BoxMesh { Size = size }
        };
    }

    /// <summary>Plain material for an item that has no authored scene: its tint, flat-finished.</summary>
    static StandardMaterial3D BuildMaterial(ItemDefinition item) => new()
    {
        AlbedoColor = item.Tint,
        Roughness = item.Category is ItemCategory.Weapon or ItemCategory.Armour ? 0.35f : 0.8f,
        Metallic = item.Category is ItemCategory.Weapon or ItemCategory.Armour ? 0.6f : 0.0f,
        EmissionEnabled = true,
        Emission = item.Tint,
        EmissionEnergyMultiplier = 0.25f
    };
}
