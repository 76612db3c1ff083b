using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Fx;
using BiomeKind = Zalteno.Core.World.Gen.BiomeTable.Biome;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Mine the living ground: swings of a mining implement displace the terrain,
/// the overlay is re-meshed under everyone, and struck rock yields Stone to the
/// striker. A peer's scene mirrors the host's edits: _Process drains held-back
/// tiles into a live WorldRuntime once it exists.
/// </summary>
public sealed partial class MineField : Node
{
    public const string NodeName = "Mining";

    /// <summary>Reach in metres.</summary>
    public const float DigRange = 4.5f;

    /// <summary>World-space brush radius of a plain swing.</summary>
    public const float BrushRadius = 1.1f;

    /// <summary>Displacement deepened per accepted swing.</summary>
    public const float DepthPerSwing = 0.22f;

    /// <summary>Depth limit handed to the terrain edits, metres.</summary>
    public const float DepthLimit = 8.0f;

    /// <summary>A flatten stroke reaches this much wider than a dig.</summary>
    public const float FlattenWidening = 1.4f;

    /// <summary>Rate factor for flatten strokes.</summary>
    public const float FlattenSpeed = 1.5f;

    /// <summary>Charged-swing multipliers at full charge: a little harder, a little wider.</summary>
    public const float ChargedRadiusMultiplier = 1.8f;
    public const float ChargedDepthMultiplier = 2.5f;

    public const float SplatDepth = 6f;
    private static (ImageTexture spoil, ImageTexture blank)? _splatTextures;

    /// <summary>How deep a single crater can bite (metres).</summary>
    public const float MaxCraterDepth = 0.9f;

    /// <summary>Process frame of the last stroke effect played; one burst per frame.</summary>
    private static ulong _lastStrokeFrame;

    /// <summary>Next implement mode in the cycle: Dig → Raise → Flatten → Restore.</summary>
    public static MiningMode NextMode(MiningMode mode) => mode switch
    {
        MiningMode.Dig => MiningMode.Raise,
        MiningMode.Raise => MiningMode.Flatten,
        MiningMode.Flatten => MiningMode.Restore,
        _ => MiningMode.Dig,
    };

    /// <summary>Implement geometry for a swing's charge (0..1): the stroke's
    /// world radius widens linearly; charge 0 returns the base radius.</summary>
    public static float DigRadius(float charge = 0f) =>
        BrushRadius * Mathf.Lerp(1f, ChargedRadiusMultiplier, Mathf.Clamp(charge, 0f, 1f));

    /// <summary>Depth of a swing; skill at most doubles or halves it.</summary>
    public static float DigDepth(float charge = 0f, float skill = 1f) =>
        DepthPerSwing * Mathf.Lerp(1f, ChargedDepthMultiplier, Mathf.Clamp(charge, 0f, 1f))
        * Mathf.Clamp(skill, 0.5f, 2f);

    public static MineField? Current { get; private set; }

    /// <summary>The peer's shared session — supplies Drops to spill struck rock
    /// into the world.</summary>
    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    public int StrokeCount { get; private set; }

    private readonly RandomNumberGenerator _rng = new();

    private readonly List<(int tileX, int tileZ, int revision, float[] heights)> _pendingTiles = new();

    public override void _Ready()
    {
        Current = this;
        _rng.Randomize();
    }

    public override void _Process(double delta)
    {
        if (_pendingTiles.Count == 0 || WorldRuntime.Current is not { } world) return;

        foreach ((int tileX, int tileZ, int revision, float[] heights) in _pendingTiles)
            world.RestoreTile(tileX, tileZ, revision, heights);

        GD.Print($"[mining] applied {_pendingTiles.Count} held-back terrain tile(s)");
        _pendingTiles.Clear();
    }

    public override void _ExitTree()
    {
        if (Current == this) Current = null;
    }

    // ---- pure helpers ----

    public static bool CanMine(float x, float z)
        => WorldRuntime.Current is { } world && world.Field.IsEditable(x, z);

    /// <summary>Stone a single swing yields in a biome: never on beach, snow or
    /// glacier, always on rock, a biome-dependent chance elsewhere. A hit gives
    /// 1–2 stone; a charged swing may add one more, a near-full charge 1–2 more.</summary>
    public static int YieldAt(BiomeKind biome, RandomNumberGenerator rng, float charge = 0f)
    {
        float chance = biome switch
        {
            BiomeKind.Rock or BiomeKind.Volcanic => 1.0f,
            BiomeKind.Savanna or BiomeKind.Desert => 0.15f,
            BiomeKind.Taiga or BiomeKind.Forest => 0.35f,
            BiomeKind.Meadow or BiomeKind.Plains or BiomeKind.Grassland => 0.25f,
            BiomeKind.Beach or BiomeKind.Snow or BiomeKind.Glacier => 0f,
            _ => 0.20f,
        };
        if (rng.Randf() >= chance) return 0;
        int count = rng.RandiRange(1, 2) + (charge >= 0.8f ? rng.RandiRange(1, 2) : (rng.Randf() < charge ? 1 : 0));
        return count;
    }

    /// <summary>Clears the static texture cache.</summary>
    public static void Clear() => _splatTextures = null;

    /// <summary>The two splats for the crater shader, identical on every peer:
    /// spoil carries the crater mask in alpha over white, blank carries the same
    /// mask as opaque grey. The mask combines a rim line, the bowl's rim shadow,
    /// angular grooves near the edge, notches on the rim and a cross at the hub.</summary>
    public static (ImageTexture spoil, ImageTexture blank) GetSplatTextures()
    {
        if (_splatTextures is { } cached) return cached;

        byte[] spoil = new byte[256 * 256 * 4];
        byte[] blank = new byte[256 * 256 * 4];
        for (int zi = 0; zi < 256; zi++)
        {
            for (int xi = 0; xi < 256; xi++)
            {
                float u = (xi + 0.5f) / 256f * 2f - 1f;
                float v = (zi + 0.5f) / 256f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float angle = Mathf.Atan2(v, u);

                float rimLine = 1f - Mathf.SmoothStep(0.012f, 0.035f, Mathf.Abs(r - 0.95f));

                float blade = 0.88f
                    + 0.05f * Mathf.Cos(angle * 7f)
                    + 0.03f * Mathf.Sin(angle * 13f + 1.2f)
                    + 0.02f * Mathf.Cos(angle * 19f - 0.7f);

                float bowl = Mathf.Clamp(1f - r * r, 0f, 1f);
                float bowlDepth = bowl * bowl;

                float boundary = 1f - Mathf.SmoothStep(blade - 0.08f, blade, r);
                float rimShadow = bowlDepth * boundary * 0.45f;

                // Angular grooves in a band just inside the rim.
                float wave = Mathf.Sin(angle * 29f + 0.5f) * Mathf.Cos(angle * 41f - 1.1f);
                float grooves = Mathf.SmoothStep(0.6f, 0.85f, wave)
                    * (1f - Mathf.SmoothStep(0.85f, 0.98f, r))
                    * Mathf.SmoothStep(0.8f, 0.86f, r);

                float spoke = Mathf.Abs(Mathf.Sin(angle * 2f));
                float rimNotch = (1f - Mathf.SmoothStep(0.012f, 0.03f, spoke))
                    * (1f - Mathf.SmoothStep(0.03f, 0.055f, Mathf.Abs(r - 0.95f)));

                // A dot and a small cross at the hub.
                float hub = 1f - Mathf.SmoothStep(0.03f, 0.06f, r);
                float axis = Mathf.Min(Mathf.Abs(u), Mathf.Abs(v));
                float cross = (1f - Mathf.SmoothStep(0.01f, 0.02f, axis))
                    * (1f - Mathf.SmoothStep(0.1f, 0.14f, r));
                float centre = Mathf.Max(hub, cross * 0.8f);

                float mark = Mathf.Clamp(rimLine * 0.75f + rimShadow + grooves * 0.4f
                    + rimNotch * 0.85f + centre * 0.9f, 0f, 1f)
                    * (1f - Mathf.SmoothStep(0.98f, 1f, r));

                int i = (zi * 256 + xi) * 4;
                byte value = (byte)(Mathf.Clamp(mark, 0f, 1f) * 255f);
                spoil[i] = 255;
                spoil[i + 1] = 255;
                spoil[i + 2] = 255;
                spoil[i + 3] = value;
                blank[i] = value;
                blank[i + 1] = value;
                blank[i + 2] = value;
                blank[i + 3] = 255;
            }
        }

        var spoilImage = Image.CreateFromData(256, 256, false, Image.Format.Rgba8, spoil);
        spoilImage.GenerateMipmaps(false);
        var blankImage = Image.CreateFromData(256, 256, false, Image.Format.Rgba8, blank);
        blankImage.GenerateMipmaps(false);
        _splatTextures = (ImageTexture.CreateFromImage(spoilImage), ImageTexture.CreateFromImage(blankImage));
        return _splatTextures.Value;
    }

    // ---- swing plumbing ----

    /// <summary>Client side: ask the host to dig at a point. The host calls
    /// ServerDig directly.</summary>
    public void RequestDig(Vector3 point, Vector3 from, float charge = 0f, MiningMode mode = MiningMode.Dig)
    {
        if (IsAuthority)
        {
            ServerDig(point, from, charge, mode, 1L);
            return;
        }
        RpcId(1L, MethodName.SubmitDig, point, from, charge, (int)mode);
    }

    /// <summary>Host side: validate reach and editability, work this one spot,
    /// tell everyone and pay out any stone. Returns false for a declined swing.</summary>
    public bool ServerDig(Vector3 point, Vector3 from, float charge = 0f, MiningMode mode = MiningMode.Dig, long peer = 0L)
    {
        if (!IsAuthority || WorldRuntime.Current is not { } world) return false;

        Vector2 delta = new(point.X - from.X, point.Z - from.Z);
        if (delta.LengthSquared() > DigRange * DigRange) return false;               // no reach, no digging

        if (!CanMine((float)point.X, (float)point.Z)) return false;

        charge = Mathf.Clamp(charge, 0f, 1f);
        float radius = DigRadius(charge);
        float depth = DigDepth(charge, Session.Skills.HostFactor(peer, "mining", "mineDamage"));
        BiomeKind biome = world.Field.SurfaceBiome((float)point.X, (float)point.Z);
        int earned = mode == MiningMode.Dig ? YieldAt(biome, _rng, charge) : 0;
        float target = (float)from.Y;
        if (mode == MiningMode.Flatten)
            radius *= FlattenWidening;

        Rpc(MethodName.GroundDug, point.X, point.Z, radius, depth, (int)mode, target);
        ApplyStroke((float)point.X, (float)point.Z, radius, depth, mode, target);

        if (peer > 0)
        {
            Session.Skills.Grant(peer, "mining", "strike", 1f);    // an accepted swing counts
            if (earned > 0)
            {
                Session.Skills.Grant(peer, "mining", "ore", 1f);   // ...and so does breaking ore
                Session.OfficialStats?.OreMined(peer);
            }
        }
        if (earned > 0)
        {
            Vector3 popPoint = new(point.X, world.HeightAt((float)point.X, (float)point.Z) + 0.35f, point.Z);
            var scatter = new Vector3(
                _rng.RandfRange(-0.6f, 0.6f),
                1.2f,
                _rng.RandfRange(-0.6f, 0.6f)
            );
            Session.Drops.ServerSpawn(new ItemStack("stone", earned), popPoint, scatter, Vector3.Zero);
        }

        GD.Print($"[mining] stroke ({mode}) at ({point.X:0.0}, {point.Z:0.0}) in {biome} (charge={charge:0.00}, r={radius:0.0}, d={depth:0.00}) — {earned} stone");
        return true;
    }

    /// <summary>Host side, late joiner: send every edited tile of the overlay.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority || WorldRuntime.Current is not { } world || world.Overlay.IsEmpty) return;

        int rings = 0;
        foreach ((int tileX, int tileZ, int revision, float[] heights, float[] rim) in world.Overlay.Snapshot())
        {
            var bytes = new byte[heights.Length * 4];
            Buffer.BlockCopy(heights, 0, bytes, 0, bytes.Length);
            RpcId(peerId, MethodName.TerrainTile, tileX, tileZ, revision, bytes);
            rings++;
        }
        GD.Print($"[mining] sent {rings} edited terrain tile(s) to peer {peerId}");
    }

    /// <summary>Admin world-edit: carve at a point, replicated like a player swing.</summary>
    public int AdminDig(float x, float z, int strokes, MiningMode mode = MiningMode.Dig)
    {
        if (!IsAuthority || !CanMine(x, z)) return 0;
        for (int stroke = 0; stroke < strokes; stroke++)
        {
            float target = WorldRuntime.Current?.HeightAt(x, z) ?? 0f;
            Rpc(MethodName.GroundDug, x, z, BrushRadius, DepthPerSwing, (int)mode, target);
            ApplyStroke(x, z, BrushRadius, DepthPerSwing, mode, target);
        }
        return strokes;
    }

    /// <summary>Host side: carve a crater of the given radius (m) and depth (m)
    /// at a point, replayed to every peer exactly like a mining swing. The depth
    /// is clamped to MaxCraterDepth.</summary>
    public bool ServerCrater(float x, float z, float radius, float depth)
    {
        if (!IsAuthority || radius <= 0.1f || depth <= 0.01f || !float.IsFinite(x) || !float.IsFinite(z)
            || !CanMine(x, z))
            return false;
        depth = Mathf.Min(depth, MaxCraterDepth);
        Rpc(MethodName.GroundDug, x, z, radius, depth, (int)MiningMode.Dig, 0f);
        ApplyStroke(x, z, radius, depth, MiningMode.Dig, 0f);
        GD.Print($"[mining] blast crater at ({x:0.0}, {z:0.0}) r={radius:0.0} d={depth:0.00}");
        return true;
    }

    private void ApplyStroke(float x, float z, float radius, float depth,
                             MiningMode mode = MiningMode.Dig, float target = 0f)
    {
        if (WorldRuntime.Current is not { } world) return;
        switch (mode)
        {
        case MiningMode.Raise:
            world.ApplyEdit(x, z, radius, depth, DepthLimit);
            break;
        case MiningMode.Restore:
            world.RestoreEdit(x, z, radius, depth * ChargedDepthMultiplier);
            break;
        case MiningMode.Flatten:
            world.FlattenEdit(x, z, radius, target, depth * FlattenSpeed, DepthLimit);
            break;
        default: // MiningMode.Dig
            world.ApplyEdit(x, z, radius, -depth, DepthLimit);
            break;
        }
        StrokeCount++;
        ShowStroke(world, x, z, radius, mode);
    }

    private static void ShowStroke(WorldRuntime world, float x, float z, float radius, MiningMode mode)
    {
        ulong frame = Engine.GetProcessFrames();
        if (LaunchOptions.Headless || frame == _lastStrokeFrame) return; // one burst per frame
        _lastStrokeFrame = frame;
        Vector3 bitePoint = new(x, world.HeightAt(x, z) + 0.1f, z);

        DebrisFX.Material material = DebrisFX.ForGround(world.BiomeAt(x, z));
        Color dust = material == DebrisFX.Material.Stone
            ? new Color(0.6f, 0.59f, 0.56f, 1f)
            : new Color(0.42f, 0.33f, 0.24f, 1f);
        Vector3 size = new(radius * 0.6f, 0.1f, radius * 0.6f);

        switch (mode)
        {
        case MiningMode.Raise:
            ImpactFX.Chunks(material, bitePoint, size, Vector3.Up, count: 5, speed: 4.5f);
            DebrisFX.Spawn(material, bitePoint, Vector3.Up, 1.6f, 1f, size, 1.5f);
            ImpactFX.Dust(bitePoint + Vector3.Up * 0.3f, Vector3.Up, dust, radius * 1.4f, count: 6, speed: 2f);
            return;
        case MiningMode.Flatten:
        case MiningMode.Restore: // chunks settle from above, dust spreads wide
            ImpactFX.Chunks(material, bitePoint + Vector3.Up * 0.8f, size, Vector3.Down, count: 3,
                speed: 1.5f);
            ImpactFX.Dust(bitePoint + Vector3.Up * -0.2f, Vector3.Up, dust, radius * 1.6f, count: 8, speed: 2.6f);
            return;
        default: // MiningMode.Dig
            ImpactFX.Chunks(material, bitePoint, size, Vector3.Up, count: 6, speed: 5.5f);
            DebrisFX.Spawn(material, bitePoint, Vector3.Up, 2f, 1f, size, 1.5f);
            ImpactFX.Dust(bitePoint + Vector3.Up * -0.3f, Vector3.Up, dust, radius * 1.3f, count: 7, speed: 2.2f);
            ImpactFX.Dust(bitePoint + Vector3.Up * -0.5f, Vector3.Up, dust, radius * 0.9f, count: 4, speed: 1.6f);
            return;
        }
    }

    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>A peer swung at a world point — only the host may act.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDig(Vector3 point, Vector3 from, float charge, int mode)
    {
        long peer = Multiplayer.GetRemoteSenderId();
        if (IsAuthority && Session.Bodies.TryGetValue(peer, out Node3D body) && IsInstanceValid(body))
            ServerDig(point, body.GlobalPosition, charge, (MiningMode)mode, peer); // reach from the body, not the claim
    }

    /// <summary>Every peer (and the host) replays one accepted swing.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void GroundDug(float x, float z, float radius, float depth, int mode, float target)
    {
        if (!FromHost()) return; // never trust a peer's "the ground changed"
        ApplyStroke(x, z, radius, depth, (MiningMode)mode, target);
        GD.Print($"[mining] host stroke ({(MiningMode)mode}) at ({x:0.0}, {z:0.0}) r={radius:0.0} d={depth:0.00}"
               + $"; ground checksum {(WorldRuntime.Current?.Overlay.Checksum() ?? 0):X16}");
    }

    /// <summary>One edited tile of the host's overlay, sent to a late joiner.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TerrainTile(int tileX, int tileZ, int revision, byte[] bytes)
    {
        if (!FromHost() || IsAuthority || bytes.Length != 16384) return;
        var heights = new float[4096];
        Buffer.BlockCopy(bytes, 0, heights, 0, bytes.Length);
        if (WorldRuntime.Current is { } world)
        {
            world.RestoreTile(tileX, tileZ, revision, heights);
            GD.Print($"[mining] terrain tile ({tileX}, {tileZ}) from host; "
                   + $"ground checksum {world.Overlay.Checksum():X16}");
            return;
        }

        // Arrived before this peer's world scene was up: keep it, and let _Process apply it in order.
        _pendingTiles.Add((tileX, tileZ, revision, heights));
    }
}
