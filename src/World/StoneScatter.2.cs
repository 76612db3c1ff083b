/*
 * Keeps rock clusters spawned on the terrain in a circle around a target node, placing them from a
 * seeded hash of 10-unit grid cells so each cell always gets the same stone, size tier and layout.
 * _Process runs UpdateScatter once the target has moved more than one cell from the last update;
 * UpdateScatter spawns wanted cells, re-seats stones whose height drifted, and frees stones
 * outside the circle. MarkDestroyed removes a stone and stamps the time, and the cell stays empty
 * until RegrowSeconds pass and a later update spawns it again. Bind must be called with a surface
 * before anything spawns.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World;

public sealed partial class StoneScatter : Node3D
{
    public const string NodeName = "StoneScatter";
    /// <summary>
    /// Bit 9 on its own; fallback bodies combine it with layer bit 1.
    /// </summary>
    public const uint StoneLayer = 1u << 9;
    public const double RegrowSeconds = 60.0;
    public const float CellSize = 10f;

    [Export] public float Radius { get; set; } = 60f;

    public Node3D Target { get; set; }
    private TerrainSurface _surface;

    /// <summary>
    /// Sentinel far from any real position, so the first frame with a valid target passes the
    /// distance check in _Process.
    /// </summary>
    private Vector2 _lastUpdateAt = new Vector2(float.MaxValue, float.MaxValue);
    /// <summary>
    /// Keyed by CellId; the value is the container node holding the cell's cluster.
    /// </summary>
    private readonly Dictionary<long, Node3D> _activeStones = [];
    /// <summary>
    /// Cell id to Time.GetTicksUsec() at destruction, so the stored values are microseconds.
    /// </summary>
    private readonly Dictionary<long, ulong> _destroyedTimes = [];
    /// <summary>
    /// Instance id of each spawned child body to its cell, which lets a raycast or collision hit be
    /// traced back to a cell through CellOf.
    /// </summary>
    private readonly Dictionary<ulong, long> _cellOfBody = [];
    private readonly HashSet<long> _wanted = [];
    private readonly List<long> _scratch = [];

    private readonly PackedScene[] _smallStones = new PackedScene[3];
    private readonly PackedScene[] _mediumStones = new PackedScene[3];
    private readonly PackedScene[] _largeStones = new PackedScene[3];

    public static StoneScatter Current { get; private set; }

    public void Bind(TerrainSurface surface) => _surface = surface;

    public override void _Ready()
    {
        // The static accessor points at the most recently readied instance.
        Current = this;

        for (int i = 0; i < 3; i++)
        {
            // Variant 0 loads the unsuffixed file and variants 1 and 2 load "_2" and "_3"; a
            // missing file leaves its slot null and SpawnStone then builds a fallback body.
            string suffix = i == 0 ? "" : $"_{i + 1}";
            string sPath = "res://models/rocks/small_stone" + suffix + ".tscn";
            string mPath = "res://models/rocks/medium_stone" + suffix + ".tscn";
            string lPath = "res://models/rocks/large_stone" + suffix + ".tscn";

            if (ResourceLoader.Exists(sPath)) _smallStones[i] = GD.Load<PackedScene>(sPath);
            if (ResourceLoader.Exists(mPath)) _mediumStones[i] = GD.Load<PackedScene>(mPath);
            if (ResourceLoader.Exists(lPath)) _largeStones[i] = GD.Load<PackedScene>(lPath);
        }
    }

    public override void _ExitTree()
    {
        // Only clear the accessor if another instance has not replaced it since.
        if (ReferenceEquals(Current, this))
            Current = null;
    }

    public override void _Process(double delta)
    {
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target))
            return;

        Vector3 target = Target.GlobalPosition;
        var focus = new Vector2(target.X, target.Z);
        if (focus.DistanceTo(_lastUpdateAt) <= CellSize)
            return;
        _lastUpdateAt = focus;
        UpdateScatter(focus);
    }

    /// <summary>
    /// Resetting to the sentinel forces a full rescan on the next frame, which is how re-seating
    /// after terrain edits gets triggered; the area argument is not read.
    /// </summary>
    public void Invalidate(Rect2 area)
    {
        _lastUpdateAt = new Vector2(float.MaxValue, float.MaxValue);
    }

    /// <summary>
    /// cx fills the upper 32 bits and cz, reinterpreted as unsigned, the lower 32, so negative cz
    /// does not sign-extend over cx; for example (-1, 2) gives upper bits all ones and lower bits
    /// 2.
    /// </summary>
    public static long CellId(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    public static bool TryPlace(TerrainSurface surface, int cx, int cz, out Vector3 position, out Tier tier)
    {
        position = Vector3.Zero;
        tier = Tier.Small;

        uint h1 = WorldSeed.Hash(surface.Field.Seed.Value, cx, cz, 110);
        uint h2 = WorldSeed.Hash(surface.Field.Seed.Value, cx, cz, 111);
        
        // Cells whose second hash maps above 0.3 get no stone at all.
        if (WorldSeed.ToUnit(h2) > 0.3f)
            return false;

        float px = (cx + WorldSeed.ToUnit(h2)) * CellSize;
        float pz = (cz + WorldSeed.ToUnit(h1)) * CellSize;
        
        float height = surface.Height(px, pz);
        if (height < 0f) return false; // Underwater

        float slope = surface.SlopeDegrees(px, pz);
        // Steeper ground favours large stones: at 20 degrees the clamp gives 0.5 and largeChance
        // is 0.225, so a roll below 0.225 is Large, below 0.525 Medium, otherwise Small; at 40
        // degrees or more largeChance caps at 0.4.
        float largeChance = Mathf.Lerp(0.05f, 0.4f, Mathf.Clamp(slope / 40f, 0f, 1f));

        float tierRoll = WorldSeed.ToUnit(h1);
        if (tierRoll < largeChance) tier = Tier.Large;
        else if (tierRoll < largeChance + 0.3f) tier = Tier.Medium;
        else tier = Tier.Small;

        // Sunk 0.1 below the surface so the stone does not float.
        position = new Vector3(px, height - 0.1f, pz);
        return true;
    }

    public static float HealthOf(Tier tier)
    {
        // Large falls through to the default arm.
        return tier switch
        {
            Tier.Small => 8f,
            Tier.Medium => 55f,
            _ => 150f,
        };
    }

    public static int YieldOf(Tier tier)
    {
        return tier switch
        {
            Tier.Small => 1,
            Tier.Medium => 4,
            _ => 10,
        };
    }

    public bool CellOf(GodotObject collider, out long cell)
    {
        cell = 0;
        return collider != null && _cellOfBody.TryGetValue(collider.GetInstanceId(), out cell);
    }

    public bool PositionOf(long cell, out Vector3 position)
    {
        position = Vector3.Zero;
        if (!_activeStones.TryGetValue(cell, out var stone) || !GodotObject.IsInstanceValid(stone))
            return false;
        position = stone.GlobalPosition;
        return true;
    }

    private void UpdateScatter(Vector2 focus)
    {
        _wanted.Clear();
        // With the default Radius of 60 this gives 6, so a 13 by 13 block of cells is scanned
        // around the focus cell.
        int scanRange = Mathf.CeilToInt(Radius / CellSize);
        int focusCX = Mathf.FloorToInt(focus.X / CellSize);
        int focusCZ = Mathf.FloorToInt(focus.Y / CellSize);
        float radiusSq = Radius * Radius;

        for (int oz = -scanRange; oz <= scanRange; oz++)
        {
            for (int ox = -scanRange; ox <= scanRange; ox++)
            {
                int cx = focusCX + ox;
                int cz = focusCZ + oz;

                if (!TryPlace(_surface, cx, cz, out var pos, out var tier))
                    continue;

                float dx = pos.X - focus.X;
                float dz = pos.Z - focus.Y;
                // The circle test uses the stone's placed position rather than the cell centre, so
                // a cell on the edge can be in or out depending on its offset.
                if (dx * dx + dz * dz > radiusSq)
                    continue;

                long id = CellId(cx, cz);
                _wanted.Add(id);

                if (_activeStones.TryGetValue(id, out Node3D stone) && GodotObject.IsInstanceValid(stone))
                {
                    // A stone that still exists is only moved when the terrain height under it
                    // changed by more than 0.05.
                    if (Mathf.Abs(stone.Position.Y - pos.Y) > 0.05f)
                        stone.Position = pos;
                    continue;
                }

                // The entry exists but its node was freed elsewhere, so it is treated as destroyed
                // and starts the regrow timer.
                if (_activeStones.ContainsKey(id))
                    MarkDestroyed(id);

                if (_destroyedTimes.TryGetValue(id, out ulong destroyedMs))
                {
                    if (Time.GetTicksUsec() - destroyedMs > (ulong)(RegrowSeconds * 1000000.0))
                    {
                        _destroyedTimes.Remove(id);
                        SpawnStone(id, pos, tier);
                    }
                    // Still regrowing: the id stays in _wanted so the cleanup below does not touch
                    // it.
                    continue;
                }

                SpawnStone(id, pos, tier);
            }
        }

        // Ids are gathered first because Forget removes from _activeStones, which cannot change
        // while its keys are being enumerated.
        _scratch.Clear();
        foreach (long id in _activeStones.Keys)
        {
            if (!_wanted.Contains(id))
                _scratch.Add(id);
        }
        foreach (long id in _scratch)
            Forget(id);
    }

    public void MarkDestroyed(long id)
    {
        // The timestamp is written before Forget so the next UpdateScatter waits out the regrow
        // delay instead of respawning at once.
        _destroyedTimes[id] = Time.GetTicksUsec();
        Forget(id);
    }

    private void Forget(long id)
    {
        if (!_activeStones.TryGetValue(id, out var stone))
            return;
        if (GodotObject.IsInstanceValid(stone))
        {
            // Only direct children were registered in SpawnStone, so only they and the container
            // are unregistered here.
            foreach (Node child in stone.GetChildren())
            {
                _cellOfBody.Remove(child.GetInstanceId());
            }
            _cellOfBody.Remove(stone.GetInstanceId());
            stone.QueueFree();
        }
        _activeStones.Remove(id);
    }

    private void SpawnStone(long id, Vector3 at, Tier tier)
    {
        // Seeded from the cell's coordinates unpacked from the id, so a respawned cell gets the
        // same count, variants and layout as before.
        var rng = new RandomNumberGenerator { Seed = (ulong)WorldSeed.Hash((int)(id >> 32), (int)id, 113) };

        int count = tier switch
        {
            Tier.Small => 1,
            Tier.Medium => rng.RandiRange(5, 7),
            Tier.Large => rng.RandiRange(12, 18),
            _ => 1
        };

        var container = new Node3D();
        container.Position = at;
        container.Rotation = new Vector3(0, WorldSeed.ToUnit(rng.Randi()) * Mathf.Tau, 0);
        AddChild(container);

        for (int i = 0; i < count; i++)
        {
            int variant = (int)(rng.Randi() % 3);
            PackedScene scene = tier switch
            {
                Tier.Small => _smallStones[variant],
                Tier.Medium => _mediumStones[variant],
                Tier.Large => _largeStones[variant],
                _ => _smallStones[variant]
            };

            Node3D child = scene?.Instantiate<Node3D>() ?? CreateFallbackBody(tier, variant);

            // A single Small stone stays at the container origin; clusters get random offsets,
            // rotations and scales from 0.6 to 1.4.
            if (count > 1)
            {
                float spread = tier == Tier.Large ? 1.5f : 0.8f;
                child.Position = new Vector3(
                    rng.RandfRange(-spread, spread),
                    rng.RandfRange(0f, spread * 0.5f),
                    rng.RandfRange(-spread, spread)
                );
                child.Rotation = new Vector3(
                    rng.RandfRange(0, Mathf.Tau),
                    rng.RandfRange(0, Mathf.Tau),
                    rng.RandfRange(0, Mathf.Tau)
                );
                
                float s = rng.RandfRange(0.6f, 1.4f);
                child.Scale = new Vector3(s, s, s);
            }

            container.AddChild(child);
            _cellOfBody[child.GetInstanceId()] = id;
        }

        _activeStones[id] = container;
    }

    private static Node3D CreateFallbackBody(Tier tier, int variant)
    {
        // Radius grows slightly with variant, e.g. Medium variant 2 gives 0.54.
        float radius = tier switch {
            Tier.Small => 0.26f + variant * 0.01f,
            Tier.Medium => 0.5f + variant * 0.02f,
            Tier.Large => 0.8f + variant * 0.02f,
            _ => 0.26f + variant * 0.01f
        };

        var body = new StaticBody3D
        {
            Name = $"{tier}Stone_{variant + 1}",
            CollisionLayer = StoneLayer | 1u,
            CollisionMask = 0
        };
        body.AddChild(new CollisionShape3D
        {
            Name = "CollisionShape3D",
            Shape = new SphereShape3D { Radius = radius }
        });

        if (ResourceLoader.Exists("res://Assets/Items/stone/stone.glb"))
        {
            var scene = GD.Load<PackedScene>("res://Assets/Items/stone/stone.glb");
            if (scene?.Instantiate() is Node3D model)
            {
                model.Name = "Model";
                // A Small variant 0 radius of 0.26 scales the model by 2.6, flattened to 0.85 of
                // that vertically.
                float s = radius * CellSize;
                model.Scale = new Vector3(s, s * 0.85f, s);
                body.AddChild(model);
                return body;
            }
        }

        // Without the model file, a sphere mesh of height 1.8 times the radius gives a slightly
        // squashed look.
        body.AddChild(new MeshInstance3D
        {
            Name = "MeshInstance3D",
            Mesh = new SphereMesh
            {
                Radius = radius,
                Height = radius * 1.8f
            }
        });
        return body;
    }

    public enum Tier
    {
        Small,
        Medium,
        Large
    }
}
