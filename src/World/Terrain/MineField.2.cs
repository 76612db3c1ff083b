using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Digging into the terrain.  Like every change a miner makes, this is
/// host-authoritative.  A client's swing is only a request.  The host
/// checks the stroke and applies it, and every other peer then applies the
/// same stroke to its own grid.  The host rolls the stone yield and spawns
/// the drop.
/// </summary>
public sealed partial class MineField : Node
{
    public const string NodeName = "Mining";

    public const float DigRange = 4.5f;
    public const float BrushRadius = 1.1f;
    public const float DepthPerSwing = 0.22f;
    public const float DepthLimit = 8f;

    public static MineField Current { get; private set; }

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;
    public int StrokeCount { get; private set; }

    private readonly RandomNumberGenerator _rng = new();

    public override void _Ready()
    {
        Current = this;
        _rng.Randomize();
    }

    public override void _ExitTree()
    {
        if (Current == this)
            Current = null;
    }

    /// <summary>
    /// Whether the ground at a point can be dug.  Only ground that the
    /// current world's height field marks as editable can be dug.
    /// </summary>
    public static bool CanMine(float x, float z)
    {
        var runtime = WorldRuntime.Current;
        return runtime != null && runtime.Field.IsEditable(x, z);
    }

    /// <summary>
    /// The stone yielded by one stroke in a biome.  Each biome has its own
    /// chance of yielding one or two stones.
    /// </summary>
    public static int YieldAt(BiomeTable.Biome biome, RandomNumberGenerator rng)
    {
        float chance = biome switch
        {
            BiomeTable.Biome.Rock or BiomeTable.Biome.Volcanic => 1f,
            BiomeTable.Biome.Beach or BiomeTable.Biome.Snow or
                BiomeTable.Biome.Glacier => 0f,
            BiomeTable.Biome.Savanna or BiomeTable.Biome.Desert => 0.15f,
            BiomeTable.Biome.Taiga or BiomeTable.Biome.Forest => 0.35f,
            BiomeTable.Biome.Meadow or BiomeTable.Biome.Plains or
                BiomeTable.Biome.Grassland => 0.25f,
            _ => 0.2f,
        };
        return rng.Randf() < chance ? rng.RandiRange(1, 2) : 0;
    }

    /// <summary>
    /// A local swing into the ground.  The host applies it directly, and a
    /// client sends it to the host as a request.
    /// </summary>
    public void RequestDig(Vector3 point, Vector3 from)
    {
        if (IsAuthority)
            ServerDig(point, from);
        else
            RpcId(1, MethodName.SubmitDig, point, from);
    }

    /// <summary>Host-side.  Returns false if the stroke is refused.</summary>
    public bool ServerDig(Vector3 point, Vector3 from)
    {
        if (!IsAuthority || WorldRuntime.Current is not { } runtime) return false;

        float dx = point.X - from.X, dz = point.Z - from.Z;
        if (dx * dx + dz * dz > DigRange * DigRange) return false;
        if (!CanMine(point.X, point.Z)) return false;

        var biome = runtime.Field.SurfaceBiome(point.X, point.Z);
        int yield = YieldAt(biome, _rng);

        Rpc(MethodName.GroundDug, point.X, point.Z);
        ApplyStroke(point.X, point.Z);

        if (yield > 0)
        {
            Vector3 at = new(point.X, runtime.HeightAt(point.X, point.Z) + 0.35f, point.Z);
            Session.Drops.ServerSpawn(new ItemStack("stone", yield, 1f, -1), at,
                new Vector3(_rng.RandfRange(-0.6f, 0.6f), 1.2f, _rng.RandfRange(-0.6f, 0.6f)),
                Vector3.Zero);
        }

        GD.Print($"[mining] stroke at ({point.X:0.0}, {point.Z:0.0}) in {biome} — {yield} stone");
        return true;
    }

    private void ApplyStroke(float x, float z)
    {
        WorldRuntime.Current?.ApplyEdit(x, z, BrushRadius, -DepthPerSwing, DepthLimit);
        StrokeCount++;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDig(Vector3 point, Vector3 from)
    {
        long peer = Multiplayer.GetRemoteSenderId();
        if (IsAuthority && Session.Bodies.TryGetValue(peer, out Node3D body) && IsInstanceValid(body))
            ServerDig(point, body.GlobalPosition); // reach from the body, not the claim
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void GroundDug(float x, float z)
    {
        if (FromHost()) ApplyStroke(x, z);
    }

    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
}
