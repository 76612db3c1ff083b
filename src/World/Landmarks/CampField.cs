using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Net;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// Builds each team's founding camp: the tent, the storage chest beside it, the campfire ring and a ring of rune stones
/// in the team's colour.
///
/// The boundary is two walls on the same circle: one that stops vehicles, capped so it cannot be climbed over, and one
/// that stops players of any team the camp does not admit. Where a camera is near, a dome over the ring glows where
/// intruders, vehicles and animals press against it.
/// </summary>
public sealed partial class CampField : Node3D
{
    public const string NodeName = "Camps";

    private const string CampsiteModelPath = "res://Assets/Models/Campsite.glb";
    private const string CampfireModelPath = "res://Assets/Items/campfire/campfire.glb";

    /// <summary>The team storage chest that stands by the tent.</summary>
    internal const string TentChestItem = "storage_chest";

    /// <summary>Where the chest sits, relative to the camp's centre.</summary>
    internal static readonly Vector3 TentChestAt = new(0f, 0f, -2.05f);

    /// <summary>The rune stones standing around each camp's ring.</summary>
    private const int RuneStoneCount = 12;

    /// <summary>A rune stone's hit box.</summary>
    private static readonly Vector3 StoneSize = new(0.55f, 1.6f, 0.30f);

    /// <summary>The tent as a single solid box filling the area up to its posts.</summary>
    private static readonly Vector3 TentCollisionSize = new(2.30f, 1.72f, 2.60f);
    /// <summary>The box's centre, behind the entrance by half its depth.</summary>
    private static readonly Vector3 TentCollisionCenter = new(0f, 0.86f, -1.30f);

    /// <summary>The fire ring, a low mound on the ground.</summary>
    private static readonly Vector3 CampfireCollisionSize = new(1.10f, 0.40f, 1.10f);

    /// <summary>The boxes each wall ring is made of.</summary>
    private const int WallSegments = 40;

    /// <summary>The height of the wall that stops vehicles.</summary>
    private const float VehicleWallHeight = 40f;

    /// <summary>The height of the wall that stops players.</summary>
    private const float PlayerWallHeight = 12f;

    /// <summary>The distance beyond which the ward's glow is not drawn.</summary>
    private const float DomeSeenFrom = 160f;

    /// <summary>How far from the wall a player on foot lights it.</summary>
    private const float FootGlowReach = 4f;

    /// <summary>A vehicle is wider, so it lights more of the dome.</summary>
    private const float VehicleGlowReach = 7f;

    /// <summary>How far from the wall an animal lights it.</summary>
    private const float MobGlowReach = 5f;

    /// <summary>The ward's dome shader, one material per camp.</summary>
    private const string WardShaderPath = "res://Assets/Shaders/Landmarks/CampWard.gdshader";

    /// <summary>The shader for the tent's cloth, with a fine weave laid over it.</summary>
    private const string TentClothShaderPath = "res://Assets/Shaders/Landmarks/TentCloth.gdshader";
    internal const float TentWeaveTile = 0.8f;

    /// <summary>The surface laid on the tent's frame.</summary>
    internal const string FrameWood = "Wood";
    private const float FrameWoodTile = 0.6f;
    private const float FrameWoodStrength = 1.8f;

    /// <summary>The running light on each rune stone's status strip.</summary>
    private const string ChaseShaderPath = "res://Assets/Shaders/Landmarks/WardPostLed.gdshader";

    private static readonly StringName ParamHits = new("hits");
    private static readonly StringName ParamTimeS = new("time_s");
    private static readonly StringName ParamAgitation = new("agitation");

    /// <summary>The camp field in the tree, or null when there is none.</summary>
    public static CampField? Current { get; private set; }

    private float _clock;

    private readonly List<Node3D> _camps = [];
    private readonly List<Ward> _wards = [];
    /// <summary>
    /// Four slots, matching the four-entry hits array each glow material starts with. Press fills
    /// at most this many.
    /// </summary>
    private readonly Vector4[] _hitsArray = new Vector4[4];

    public int CampCount => _camps.Count;

    public override void _EnterTree() => Current = this;

    public override void _Ready() => Current = this;

    public override void _ExitTree()
    {
        // Current is cleared only if it still names this field, so a newer field that entered
        // since is kept.
        if (Current == this) Current = null;
    }

    /// <summary>Builds every camp sited on the terrain, replacing any built before. <paramref name="heightAt"/> gives
    /// the ground height at a point, so walls and stones follow the ground without needing the physics space.</summary>
    public void Build(TerrainField field, Func<float, float, float> heightAt)
    {
        // Current is set here as well as on entering the tree, so it names this field even if
        // Build runs first.
        Current = this;
        // Freeing is deferred, so the old camps stay in the tree until the frame ends. The lists
        // are emptied at once so the physics tick no longer reaches them.
        foreach (Node3D camp in _camps) camp.QueueFree();
        _camps.Clear();
        _wards.Clear();

        IReadOnlyList<CampSite> sites = CampSites.Of(field);
        // With no sites, the old camps are still freed. With no wards left, the physics tick
        // returns at once.
        if (sites.Count == 0)
        {
            GD.Print("[camps] built 0 camps (none sited on this terrain)");
            return;
        }

        // A headless build gets the walls but none of the visuals.
        bool headless = DisplayServer.GetName() == "headless";
        Shader? shader = headless || !ResourceLoader.Exists(WardShaderPath)
            ? null
            : ResourceLoader.Load<Shader>(WardShaderPath, null, ResourceLoader.CacheMode.Reuse);

        Shader? tentClothShader = headless || !ResourceLoader.Exists(TentClothShaderPath)
            ? null
            : ResourceLoader.Load<Shader>(TentClothShaderPath, null, ResourceLoader.CacheMode.Reuse);

        // A missing model leaves the camp without it; its collision is still built.
        PackedScene? campsiteModel = null, campfireModel = null, chestModel = null;
        if (!headless)
        {
            if (Zalteno.Core.Items.ItemDatabase.Has(TentChestItem))
            {
                string path = Zalteno.Core.Items.ItemDatabase.Get(TentChestItem).ModelPath;
                if (!string.IsNullOrEmpty(path) && ResourceLoader.Exists(path))
                    chestModel = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse);
            }
            if (ResourceLoader.Exists(CampsiteModelPath))
                campsiteModel = ResourceLoader.Load<PackedScene>(CampsiteModelPath, null, ResourceLoader.CacheMode.Reuse);
            else
                GD.PrintErr($"[camps] no campsite model at '{CampsiteModelPath}'; camps will stand without tent.");
            if (ResourceLoader.Exists(CampfireModelPath))
                campfireModel = ResourceLoader.Load<PackedScene>(CampfireModelPath, null, ResourceLoader.CacheMode.Reuse);
            else
                GD.PrintErr($"[camps] no campfire model at '{CampfireModelPath}'; camps will stand without campfire ring.");
        }

        foreach (CampSite camp in sites)
        {
            float groundY = heightAt(camp.Centre.X, camp.Centre.Z);
            // Everything below is placed in this root's frame, turned by the site's yaw. Heights
            // are sampled at the world point given by camp.ToWorld and then made relative to
            // groundY.
            var root = new Node3D { Name = $"Camp{camp.Team}", Position = new Vector3(camp.Centre.X, groundY, camp.Centre.Z), Rotation = new Vector3(0f, camp.Yaw, 0f) };
            AddChild(root);
            _camps.Add(root);

            // The solid parts of the camp: the tent, the fire ring and the rune stones.
            var camp_collider = new StaticBody3D { Name = "Collision", CollisionLayer = 64u, CollisionMask = 65u };
            root.AddChild(camp_collider);
            // The box is centred half its size up and back, so it runs from the entrance at z 0 to
            // z −2.60, and from the ground to 1.72.
            camp_collider.AddChild(new CollisionShape3D { Name = "TentCollision", Shape = new BoxShape3D { Size = TentCollisionSize }, Position = TentCollisionCenter });
            // This centre at 1.60, 0.85 is shared with the fire ring model and the flames below,
            // so all three must move together. Its height puts the box on the ground.
            camp_collider.AddChild(new CollisionShape3D { Name = "CampfireCollision", Shape = new BoxShape3D { Size = CampfireCollisionSize }, Position = new Vector3(1.60f, CampfireCollisionSize.Y * 0.5f, 0.85f) });

            // The two walls of the boundary, each on its own collision layer.
            BuildWall(root, camp, groundY, heightAt, "VehicleWard", CampSites.WardVehicleLayer, VehicleWallHeight, cap: true);
            // Only the player wall is kept, because its layer is switched every physics tick and
            // the vehicle wall's never changes. Its layer is CampSites.WardPlayerLayer here and as restored in
            // _PhysicsProcess.
            StaticBody3D playerWall = BuildWall(root, camp, groundY, heightAt, "PlayerWard", CampSites.WardPlayerLayer, PlayerWallHeight, cap: false);

            var ward = new Ward { Site = camp, PlayerWall = playerWall };

            // The ward's glow is a dome over the ring, sunk a unit into the ground.
            if (shader != null)
            {
                var hits = new ShaderMaterial { Shader = shader };
                hits.SetShaderParameter("ward_colour", TeamColors.Of(camp.Team));
                // Four zero vectors, so the dome starts with no spot lit and no agitation.
                hits.SetShaderParameter(ParamHits, new Vector4[4]);
                // Radius 16, the same as the walls. Height is the full sphere's, twice the radius.
                var domeMesh = new SphereMesh { Radius = 16f, Height = 32f, IsHemisphere = true, RadialSegments = 64, Rings = 24 };
                var shell = new MeshInstance3D { Name = "WardGlow", Mesh = domeMesh, MaterialOverride = hits,
                    Position = new Vector3(0f, -1f, 0f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    VisibilityRangeEnd = DomeSeenFrom };
                root.AddChild(shell);
                ward.Glow = hits; ward.Shell = shell;
            }

            _wards.Add(ward);

            if (!headless && campsiteModel != null)
            {
                var tent = campsiteModel.Instantiate<Node3D>();
                tent.Name = "CampsiteModel";
                StripCampsiteFirepit(tent, tentClothShader);
                root.AddChild(tent);
            }

            if (!headless && chestModel != null)
            {
                var chest = chestModel.Instantiate<Node3D>();
                chest.Name = "StoreChest";
                chest.Position = TentChestAt;
                BuildingMaterials.Apply(chest, true);
                ItemSkin.Apply(chest);
                EnableModelShadows(chest);
                root.AddChild(chest);
            }

            if (!headless)
            {
                if (campfireModel != null)
                {
                    var ring = campfireModel.Instantiate<Node3D>();
                    ring.Name = "CampfireModel";
                    ring.Position = new Vector3(1.60f, 0f, 0.85f);
                    BuildingMaterials.Apply(ring, true);
                    ItemSkin.Apply(ring);
                    EnableModelShadows(ring);
                    root.AddChild(ring);
                }
                // The flames, just above the ground.
                var fire = new World.Building.CampfireFire { Name = "Fire", EnableShadows = false, Position = new Vector3(1.60f, 0.02f, 0.85f) };
                root.AddChild(fire);
            }

            // The rune stones, evenly around the ring just inside the wall, set on the ground beneath each.
            for (int i = 0; i < RuneStoneCount; i++)
            {
                // Twelve stones sit 30° apart at radius 15.5. A stone's 0.30 depth reaches 15.65,
                // clear of the wall's inner face at 15.75.
                float angle = i * Mathf.Tau / 12f;
                float x = Mathf.Cos(angle) * 15.5f, z = Mathf.Sin(angle) * 15.5f;
                Vector3 at = camp.ToWorld(x, z);
                // The 1.6-tall box is centred 0.55 above the ground beneath it, so it runs from
                // 0.25 below ground to 1.35 above.
                float y = heightAt(at.X, at.Z) - groundY + 0.55f;
                Vector3 local = new(x, y, z);
                // A slight twist per stone, so no two face quite alike.
                float twist = ((HashStone(camp.Team, i) >> 16 & 0xFF) / 255f - 0.5f) * 0.04f;
                // The twist above takes bits 16 to 23 of the hash, giving at most ±0.02 radians,
                // and it is the same for a given team and index on every build. Facing Atan2(x, z)
                // turns the stone's +Z outward, where its panel and strip are.
                float lookAt = Mathf.Atan2(x, z);
                Vector3 rotation = new(0f, lookAt + twist, 0f);

                // All stones share one box shape, and the collider is built even when headless.
                camp_collider.AddChild(new CollisionShape3D { Name = $"RuneShape{i + 1}", Shape = StoneBoxShape, Position = local, Rotation = rotation });

                if (!headless)
                {
                    var post = new Node3D { Name = $"RuneStone{i + 1}", Position = local, Rotation = rotation };
                    root.AddChild(post);
                    BuildPylon(post, camp.Team, i);
                }
            }
        }

        GD.Print($"[camps] built {CampCount} camps");
    }

    /// <summary>A wall is segments, each a blocking box, and each slightly broader than the arc between its neighbours so there is no gap to drive through.
    /// Used for both the vehicle's wall and the player's wall.</summary>
    private static StaticBody3D BuildWall(Node3D campNode, CampSite camp, float groundY, Func<float, float, float> heightAt,
        string name, uint layer, float height, bool cap)
    {
        // A mask of 0 means the wall looks for nothing itself. Whatever it stops must have the
        // wall's layer in its own mask.
        var body = new StaticBody3D { Name = name, CollisionLayer = layer, CollisionMask = 0u };
        campNode.AddChild(body);

        // Each box spans the chord between neighbouring segment centres plus 0.4 of overlap: 2 ×
        // 16 × sin(π/40) ≈ 2.51, so about 2.91 wide. Less overlap can open gaps where the ring
        // bends or the ground steps between segments.
        float chord = 2f * 16f * Mathf.Sin(Mathf.Pi / WallSegments) + 0.4f;
        // The box runs from 3 below the ground at its centre to the wall height above it, so a dip
        // under either end still leaves no gap beneath. For the player wall that is 15 tall,
        // spanning −3 to +12 about that ground.
        var shape = new BoxShape3D { Size = new Vector3(chord, height + 3f, 0.5f) };
        // This starts at 0, so the lid is never lower than the camp centre's ground plus the wall
        // height. The lid is centred at tallest + height − 0.5, which puts its top level with the
        // highest segment's top. Its radius of 16.3 covers the wall's outer face at 16.25.
        float tallest = 0f;
        for (int i = 0; i < WallSegments; i++)
        {
            // Segment centres sit half a step off angle 0, 9° apart on the 16-unit circle.
            float angle = (i + 0.5f) * Mathf.Tau / WallSegments;
            float x = Mathf.Cos(angle) * 16f, z = Mathf.Sin(angle) * 16f;
            Vector3 at = camp.ToWorld(x, z);
            float ground = heightAt(at.X, at.Z) - groundY;
            tallest = Mathf.Max(tallest, ground);
            // Each box is centred at ground − 3 + (height + 3) / 2. Turning it by Atan2(x, z) lays
            // its 0.5 depth along the radius and its width along the ring.
            body.AddChild(new CollisionShape3D
            {
                Shape = shape,
                Position = new Vector3(x, ground - 3f + (height + 3f) * 0.5f, z),
                Rotation = new Vector3(0f, Mathf.Atan2(x, z), 0f),
            });
        }

        // A lid, so nothing gets over the top of the wall.
        if (cap) body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 16.3f, Height = 1f }, Position = new Vector3(0f, tallest + height - 0.5f, 0f) });

        return body;
    }

    /// <summary>Opens each camp's player wall to the local team if the camp admits it, and lights the wards being pressed on.</summary>
    public override void _PhysicsProcess(double delta)
    {
        if (_wards.Count == 0 || GameSession.Current is not { } session) return;
        _clock += (float)delta;

        TeamField? teams = TeamField.Current;
        int teamCount = teams?.Rules.Teams ?? 1;
        long self = NetworkService.Instance.LocalPeerId;
        // A peer id of 0 is looked up as peer 1. With no team field, the local team is 0 and the
        // team count is 1.
        int localTeam = teams?.TeamOf(self == 0 ? 1L : self) ?? 0;
        bool seen = false;
        // The camera is looked up from the viewport; this node has none of its own.
        Camera3D? camera = GetViewport()?.GetCamera3D();
        Vector3? eye = camera != null && GodotObject.IsInstanceValid(camera) ? camera.GlobalPosition : null;
        // This is 192 units, measured across the ground to the camp's centre. The 32 beyond the
        // drawing range keeps the glow current a little past where it is drawn.
        const float seenFrom = DomeSeenFrom + 32f;

        foreach (Ward ward in _wards)
        {
            // A player the camp admits walks through its wall; anyone else is held by it.
            uint wallLayer = CampSites.Admits(ward.Site.Team, localTeam, teamCount) ? 0u : CampSites.WardPlayerLayer;
            // Layer 0 puts the wall on no layer, so the local player passes. This runs every tick
            // whether or not a camera is near, and writes only when the layer changes.
            if (ward.PlayerWall.CollisionLayer != wallLayer) ward.PlayerWall.CollisionLayer = wallLayer;
            if (ward.Glow != null && ward.Shell != null && eye.HasValue)
            {
                float dx = eye.Value.X - ward.Site.Centre.X, dz = eye.Value.Z - ward.Site.Centre.Z;
                if (dx * dx + dz * dz <= seenFrom * seenFrom) seen = true;
            }
        }
        // With no camera, or with no ward that has a glow (as in a headless build), nothing below
        // runs.
        if (!seen) return; // the walls are kept current above; the glow only where a camera is near
        GatherMobs();

        // The glow: each intruder, vehicle and animal near the wall lights the spot on the rim nearest to it.
        Span<Vector4> hits = _hitsArray;
        foreach (Ward ward in _wards)
        {
            if (ward.Glow == null || ward.Shell == null) continue;
            if (eye.HasValue)
            {
                Vector3 g = eye.Value;
                float gdx = g.X - ward.Site.Centre.X, gdz = g.Z - ward.Site.Centre.Z;
                if (gdx * gdx + gdz * gdz > seenFrom * seenFrom) continue;
            }
            // One four-slot buffer serves every ward in turn, so it is cleared before each.
            hits.Clear();
            int hitCount = 0;
            foreach (var (peer, body) in session.Bodies)
            {
                if (!GodotObject.IsInstanceValid(body) || !body.IsInsideTree()) continue;
                if (body is PlayerController p && p.IsSeated) continue;      // a seated player is counted with the vehicle
                // Only players are filtered by team. Every vehicle and animal near the wall lights
                // it.
                if (CampSites.Admits(ward.Site.Team, teams?.TeamOf(peer) ?? 0, teamCount)) continue;
                hitCount = Press(ward.Site, body.GlobalPosition + Vector3.Up, FootGlowReach, hits, hitCount);
            }
            if (Vehicles.VehicleField.Current is { } vehicles)
                foreach (Vehicles.Vehicle vehicle in vehicles.Vehicles)
                    if (GodotObject.IsInstanceValid(vehicle) && vehicle.IsInsideTree())
                        hitCount = Press(ward.Site, vehicle.GlobalPosition + Vector3.Up, VehicleGlowReach, hits, hitCount);
            // An animal at the wall lights its own bit of it too, with a smaller reach.
            foreach (Vector3 mob in _mobs) hitCount = Press(ward.Site, mob + Vector3.Up * 0.8f, MobGlowReach, hits, hitCount);
            // The ward's agitation is the strongest spot it is being pressed at.
            float agitation = 0f;
            // Empty slots are zero, so a ward nobody presses gets an agitation of 0.
            for (int i = 0; i < hits.Length; i++) agitation = Mathf.Max(agitation, hits[i].W);
            ward.Glow.SetShaderParameter(ParamHits, _hitsArray);
            ward.Glow.SetShaderParameter(ParamTimeS, _clock);
            ward.Glow.SetShaderParameter(ParamAgitation, agitation);
        }
    }

    /// <summary>The living animals near any ward's wall, gathered once each glow tick for all wards.</summary>
    private readonly List<Vector3> _mobs = new();

    /// <summary>Collects the positions of living animals within reach of any ward's wall.</summary>
    private void GatherMobs()
    {
        _mobs.Clear();
        if (World.Life.AnimalField.Current is not { } animals) return;
        foreach (Node child in animals.GetChildren())
        {
            // Dead animals, and animals outside the tree, light nothing.
            if (child is not World.Life.Animal mob || !mob.IsInsideTree() || mob.Record.IsDead) continue;
            Vector3 at = mob.GlobalPosition;
            foreach (Ward ward in _wards)
            {
                float dx = at.X - ward.Site.Centre.X, dz = at.Z - ward.Site.Centre.Z;
                // This is 21, the wall's radius plus an animal's reach. An animal exactly that far
                // is left out, and one near several wards is added only once.
                float reach = 16f + MobGlowReach;
                if (dx * dx + dz * dz >= reach * reach) continue;
                _mobs.Add(at);
                break;
            }
        }
    }

    /// <summary>Adds a hit on the ward's rim nearest to <paramref name="at"/>, stronger the closer it is to the wall, and
    /// returns the new count. When every slot is taken, it replaces the weakest hit if it is stronger.</summary>
    private static int Press(CampSite camp, Vector3 at, float reach, Span<Vector4> hits, int count)
    {
        var offset = new Vector2(at.X - camp.Centre.X, at.Z - camp.Centre.Z);
        float dist = offset.Length();
        float offWall = dist - 16f;      // how far from the wall, inside or out
        // A presser more than reach from the wall, inside or out, adds nothing. One within 0.01 of
        // the centre is skipped too, since it has no direction for the division below.
        if (offWall > reach || offWall < -reach || dist < 0.01f) return count;
        // With the foot reach of 4: a presser 18 from the centre is 2 off the wall and gets
        // strength 0.5. Right on the wall it gets 1. At 3.5 off it would get 0.125, which is
        // raised to the floor of 0.15.
        float strength = Mathf.Clamp(1f - Mathf.Abs(offWall) / reach, 0.15f, 1f);
        // The rim point keeps the presser's height in Y and carries the strength in W.
        var rim = offset / dist * 16f;
        var hit = new Vector4(camp.Centre.X + rim.X, at.Y, camp.Centre.Z + rim.Y, strength);
        // Once all slots are full, the count stays at the buffer length. A press weaker than every
        // held one is dropped.
        if (count < hits.Length) { hits[count] = hit; return count + 1; }
        int weakest = 0;
        for (int i = 1; i < hits.Length; i++) if (hits[i].W < hits[weakest].W) weakest = i;
        if (hits[weakest].W < strength) hits[weakest] = hit;
        return count;
    }

    #region rune stone model

    // Meshes shared by every stone.
    private static readonly CylinderMesh MastMesh = new() { TopRadius = 0.16f, BottomRadius = 0.16f, Height = 1f, RadialSegments = 8, Rings = 1 };
    private static readonly CylinderMesh CollarMesh = new() { TopRadius = 0.175f, BottomRadius = 0.18f, Height = 0.07f, RadialSegments = 8, Rings = 1 };
    private static readonly CylinderMesh BoltMesh = new() { TopRadius = 0.016f, BottomRadius = 0.018f, Height = 0.04f, RadialSegments = 6, Rings = 1 };
    private static readonly CylinderMesh ConduitMesh = new() { TopRadius = 0.018f, BottomRadius = 0.018f, Height = 0.95f, RadialSegments = 6, Rings = 1 };
    private static readonly CylinderMesh CapMesh = new() { TopRadius = 0.15f, BottomRadius = 0.172f, Height = 0.04f, RadialSegments = 8, Rings = 1 };
    /// <summary>The box meshes of the parts, one per size.</summary>
    private static readonly Dictionary<Vector3, BoxMesh> BoxMeshes = new();
    /// <summary>The handful of materials the parts share, by key.</summary>
    private static readonly Dictionary<string, StandardMaterial3D> PostMaterials = new();
    private static readonly BoxShape3D StoneBoxShape = new() { Size = StoneSize };

    /// <summary>
    /// Meshes are cached by exact size, so parts of equal size share one.
    /// </summary>
    private static BoxMesh Box(float x, float y, float z)
    {
        var size = new Vector3(x, y, z);
        if (!BoxMeshes.TryGetValue(size, out BoxMesh? mesh)) BoxMeshes[size] = mesh = new BoxMesh { Size = size };
        return mesh;
    }

    /// <summary>
    /// Materials are cached by key alone. A later call with the same key and other values gets the
    /// first material unchanged.
    /// </summary>
    private static StandardMaterial3D PostMaterial(string key, Color albedo, float metallic, float roughness)
    {
        if (!PostMaterials.TryGetValue(key, out StandardMaterial3D? material))
            PostMaterials[key] = material = new StandardMaterial3D { AlbedoColor = albedo, Metallic = metallic, Roughness = roughness };
        return material;
    }

    /// <summary>Adds one part of the stone as a child mesh.</summary>
    private static MeshInstance3D AddPart(Node3D post, string name, Mesh mesh, Vector3 position, Vector3 rotation, Material material, bool shadow)
    {
        var part = new MeshInstance3D
        {
            Name = name, Mesh = mesh, MaterialOverride = material, Position = position, Rotation = rotation,
            CastShadow = shadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
        };
        post.AddChild(part);
        return part;
    }

    /// <summary>The status strip's material, one per team.</summary>
    private static readonly Dictionary<int, ShaderMaterial> ChaseMaterials = new();

    private static ShaderMaterial GetChaseMaterial(int team)
    {
        // One material per team, built on first use and kept for the program's life.
        if (!ChaseMaterials.TryGetValue(team, out ShaderMaterial? material))
        {
            material = new ShaderMaterial { Shader = ResourceLoader.Load<Shader>(ChaseShaderPath,  null, ResourceLoader.CacheMode.Reuse) };
            Color colour = TeamColors.Of(team);
            material.SetShaderParameter("team_color", new Vector3(colour.R, colour.G, colour.B));
            material.SetShaderParameter("posts", (float)RuneStoneCount);
            ChaseMaterials[team] = material;
        }
        return material;
    }

    /// <summary>Builds one rune stone: a concrete footing, a steel base plate and bolts, the mast with its collar and cap,
    /// an access panel, a conduit, and a status strip lit in the team's colour by its place in the ring.</summary>
    private static void BuildPylon(Node3D post, int team, int index)
    {
        var concrete = PostMaterial("concrete", new Color("#77756f"), 0f, 0.95f);
        var steel = PostMaterial("steel", new Color("#5b5e60"), 0.70f, 0.5f);
        var weathered = PostMaterial("composite", new Color("#41463d"), 0.05f, 0.78f);
        var panel = PostMaterial("housing", new Color("#33372f"), 0.05f, 0.7f);
        var black = PostMaterial("black", new Color("#151515"), 0.1f, 0.6f);

        // The concrete footing and the steel plate bolted onto it.
        AddPart(post, "Footing", Box(0.50f, 0.30f, 0.50f), new Vector3(0f, -0.60f, 0f), Vector3.Zero, concrete, true);
        // The footing spans −0.75 to −0.45 and the plate −0.45 to −0.425. The mast (−0.425 to
        // 0.575), the collar and the cap each start where the part below them ends.
        AddPart(post, "BasePlate", Box(0.40f, 0.025f, 0.40f), new Vector3(0f, -0.4375f, 0f), Vector3.Zero, steel, true);
        // One bolt per corner at ±0.155 on both axes, half sunk in the plate.
        for (int i = 0; i < 4; i++)
        {
            float sx = (i & 1) == 0 ? -0.155f : 0.155f, sz = (i & 2) == 0 ? -0.155f : 0.155f;
            AddPart(post, "Bolt" + (i + 1), BoltMesh, new Vector3(sx, -0.41f, sz), Vector3.Zero, steel, false);
        }

        // The mast, turned an eighth of a side so its flats sit square to the ring.
        AddPart(post, "Mast", MastMesh, new Vector3(0f, 0.5f - 0.425f, 0f), new Vector3(0f, Mathf.Tau / 16f, 0f), weathered, true);
        AddPart(post, "Collar", CollarMesh, new Vector3(0f, 0.5f - 0.89f, 0f), new Vector3(0f, Mathf.Tau / 16f, 0f), steel, true);
        // The mast and collar above are turned 22.5°, half the 45° between an octagon's corners,
        // so a flat of the 8-sided mast faces +Z. That flat lies about 0.16 × cos 22.5° ≈ 0.148
        // out, and the panel at 0.15 and the strip at 0.149 sit on it.
        AddPart(post, "AccessPanel", Box(0.12f, 0.24f, 0.008f), new Vector3(0f, 0.5f - 0.67f, 0.15f), Vector3.Zero, panel, false);
        // All stones of a team share one material. The per-instance slot gives each strip its
        // place among the 12 posts.
        AddPart(post, "StatusStrip", Box(0.022f, 0.5f, 0.006f), new Vector3(0f, 0.5f - 0.28f, 0.149f), Vector3.Zero, GetChaseMaterial(team), false)
            .SetInstanceShaderParameter("slot", (float)index);
        AddPart(post, "Conduit", ConduitMesh, new Vector3(-0.1f, 0.05f, -0.12f), Vector3.Zero, black, true);
        AddPart(post, "Cap", CapMesh, new Vector3(0f, 0.595f, 0f), new Vector3(0f, Mathf.Tau / 16f, 0f), steel, true);

        // The stone takes the wet look in the rain.
        if (!LaunchOptions.Headless)
            Zalteno.Core.World.Weather.WorldWetLook.RegisterTree(post, Zalteno.Core.Actor.Body.WetLook.SurfaceKind.Hard, true);
    }
    #endregion


    #region Campfire and Camp in Field

    /// <summary>Keeps only the first two surfaces of every mesh in the campsite model with more than two, dropping the
    /// firepit the model carries (the camp places its own fire ring). The first surface, the tent cloth, is subdivided
    /// and given the cloth shader with its weave; the second, the frame, gets the frame's surface.
    /// </summary>
    private static void StripCampsiteFirepit(Node root, Shader? tentClothShader)
    {
        if (root is MeshInstance3D instance && instance.Mesh is ArrayMesh held)
        {
            // Meshes with two surfaces or fewer are left untouched, and their children are still
            // visited.
            if (held.GetSurfaceCount() > 2)
            {
                var trimmed = new ArrayMesh();
                // Surfaces keep their index, so the materials of surfaces 0 and 1 land on the same
                // slots of the trimmed mesh.
                for (int surface = 0; surface < 2; surface++)
                {
                    Godot.Collections.Array data = held.SurfaceGetArrays(surface);
                    var kind = held.SurfaceGetPrimitiveType(surface);
                    Material? material = held.SurfaceGetMaterial(surface);
                    // Without the cloth shader, or for a surface that is not triangles, the cloth
                    // surface keeps its data and material as they are.
                    if (surface == 0 && kind == Mesh.PrimitiveType.Triangles && tentClothShader != null)
                    {
                        // The subdivided cloth keeps only positions and normals. Its UVs and any
                        // other arrays are gone.
                        data = SubdivideTriangles(data);
                        var surfaced = new ShaderMaterial { Shader = tentClothShader };
                        // Keep the cloth's own colour.
                        if (material is BaseMaterial3D canvas) surfaced.SetShaderParameter("albedo_color", canvas.AlbedoColor);
                        if (SurfaceTextures.Load("Canvas", "albedo") is { } detail)
                        {
                            surfaced.SetShaderParameter("detail_albedo", detail);
                            surfaced.SetShaderParameter("detail_tile", TentWeaveTile);
                            surfaced.SetShaderParameter("detail_strength", 1f);
                        }
                        material = surfaced;
                    }
                    else if (surface == 1)
                    {
                        if (material is BaseMaterial3D frame)
                            if (SurfaceTextures.Triplanar(frame, FrameWood, FrameWoodTile, FrameWoodStrength,
                                    twoSided: frame.CullMode == BaseMaterial3D.CullModeEnum.Disabled) is { } weathered)
                                material = weathered;
                    }
                    trimmed.AddSurfaceFromArrays(kind, data);
                    // A null material leaves the surface to the mesh default.
                    if (material != null) trimmed.SurfaceSetMaterial(surface, material);
                }
                instance.Mesh = trimmed;
            }
        }
        foreach (Node child in root.GetChildren()) StripCampsiteFirepit(child, tentClothShader);
    }

    /// <summary>Splits every triangle of a surface into four at its edges' midpoints, with normals blended at the new
    /// vertices. The result is unindexed and keeps only positions and normals.
    /// </summary>
    private static Godot.Collections.Array SubdivideTriangles(Godot.Collections.Array src)
    {
        Vector3[] positions = src[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        // With fewer than three vertices, the arrays are returned untouched, index and all.
        if (positions.Length < 3) return src;
        Vector3[] normals = src[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.PackedVector3Array ? src[(int)Mesh.ArrayType.Normal].AsVector3Array() : System.Array.Empty<Vector3>();
        int[] indices = src[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.PackedInt32Array ? src[(int)Mesh.ArrayType.Index].AsInt32Array() : System.Array.Empty<int>();
        // Normals are used only when there is one per vertex. Otherwise the result has none.
        bool hasNormals = normals.Length == positions.Length;
        // Leftover indices or vertices short of a full triangle are dropped.
        int triangles = (indices.Length != 0 ? indices.Length : positions.Length) / 3;
        // Twelve vertices per triangle, four triangles of three, unindexed. A surface of 100
        // triangles becomes 1200 vertices.
        var outPositions = new Vector3[triangles * 12];
        var outNormals = hasNormals ? new Vector3[triangles * 12] : null;
        int o = 0;
        for (int triangle = 0; triangle < triangles; triangle++)
        {
            int a = indices.Length != 0 ? indices[triangle * 3] : triangle * 3, b = indices.Length != 0 ? indices[triangle * 3 + 1] : triangle * 3 + 1, c = indices.Length != 0 ? indices[triangle * 3 + 2] : triangle * 3 + 2;
            Vector3 pa = positions[a], pb = positions[b], pc = positions[c];
            Vector3 ab = (pa + pb) * 0.5f, bc = (pb + pc) * 0.5f, ca = (pc + pa) * 0.5f;
            // Each of the four keeps the source winding, the middle one included, so culling sees
            // the same faces.
            outPositions[o] = pa; outPositions[o + 1] = ab; outPositions[o + 2] = ca;
            outPositions[o + 3] = ab; outPositions[o + 4] = pb; outPositions[o + 5] = bc;
            outPositions[o + 6] = ca; outPositions[o + 7] = bc; outPositions[o + 8] = pc;
            outPositions[o + 9] = ab; outPositions[o + 10] = bc; outPositions[o + 11] = ca;
            if (outNormals != null)
            {
                Vector3 na = normals[a], nb = normals[b], nc = normals[c];
                Vector3 nab = (na + nb).Normalized(), nbc = (nb + nc).Normalized(), nca = (nc + na).Normalized();
                outNormals[o] = na; outNormals[o + 1] = nab; outNormals[o + 2] = nca;
                outNormals[o + 3] = nab; outNormals[o + 4] = nb; outNormals[o + 5] = nbc;
                outNormals[o + 6] = nca; outNormals[o + 7] = nbc; outNormals[o + 8] = nc;
                outNormals[o + 9] = nab; outNormals[o + 10] = nbc; outNormals[o + 11] = nca;
            }
            o += 12;
        }
        var result = new Godot.Collections.Array();
        // The array is sized to the full array count, as ArrayMesh.AddSurfaceFromArrays expects.
        // Unset slots stay empty.
        result.Resize((int)Mesh.ArrayType.Max);
        result[(int)Mesh.ArrayType.Vertex] = outPositions;
        if (outNormals != null) result[(int)Mesh.ArrayType.Normal] = outNormals;
        return result;
    }

    /// <summary>Turns on shadow casting for every geometry in the model.</summary>
    private static void EnableModelShadows(Node root)
    {
        if (root is GeometryInstance3D instance) instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        foreach (Node child in root.GetChildren()) EnableModelShadows(child);
    }
    #endregion

    #region shared hash

    /// <summary>Mixes the team and the index into a hash, because they are small numbers a multiply alone would walk in
    /// step.</summary>
    private static uint HashStone(int team, int index)
    {
        uint h = 0x544F4E45;
        h ^= (uint)(team * unchecked((int)0x9E3779B1));
        h = h << 13 | h >> 19;
        h ^= (uint)(index * unchecked((int)0x85EBCA77));
        h *= 0xC2B2AE3D;
        h ^= h >> 16;
        return h;
    }
    #endregion

    private sealed class Ward
    {
        public required CampSite Site;
        public required StaticBody3D PlayerWall;
        public ShaderMaterial? Glow;
        public MeshInstance3D? Shell;
    }
}
