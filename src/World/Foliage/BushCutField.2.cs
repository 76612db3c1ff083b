using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.App;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Foliage;

/// <summary>Shrub cutting, shared by everyone in the world. A cut shrub is gone on every screen at
/// once and returns by itself later. Nothing about WHICH shrubs are cut is saved per
/// player — the world holds it and the joiners are told, so two friends can never be looking at
/// different forests.</summary>
public sealed partial class BushCutField : Node
{
    public const string NodeName = "BushCuts";

    /// <summary>How far you can take a shrub from, metres.</summary>
    private const float Reach = 3.6f;

    private readonly Dictionary<long, (float Damage, ulong At)> _wear = new();
    private readonly Dictionary<long, double> _cut = new();
    private BerryStore? _store;
    private bool _loaded;
    private double _regrowTimer;

    public static BushCutField? Current { get; private set; }

    /// <summary>How close you have to be to pick something, metres. You're on the ground.</summary>
    public const float ForageReach = 2.4f;

    private const double RegrowInterval = 8.0;

    /// <summary>Seconds after which the work done on a bush has healed.</summary>
    private const double Recover = 40.0;

    private double _forageAt;
    private Vector3 _forageFrom = new(float.MaxValue, 0, 0);
    private (long Id, Vector3 At, bool Mushroom)? _forage;

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

    public override void _Ready() => Current = this;
    public override void _ExitTree()
    {
        Save();
        // The field is torn down with the world, and the grass shader still holds whatever we
        // published. Left alone, a cut shrub stays an empty spot in the scenery over the
        // menu. Empty is what "nothing cut" means.
        BushCuts.Publish(new Dictionary<long, double>());
        if (Current == this) Current = null;
    }

    /// <summary>The host, on load, once the world is ready.</summary>
    public void Load()
    {
        // Clients never load a store, so on them _store stays null and Save does nothing.
        if (_loaded || !IsAuthority) return;
        _loaded = true;
        BushCuts.Now = Now();

        _store = BerryStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed), "bushcuts.json");
        // Loaded times are taken as they stand; an entry already past RegrowSeconds is removed on
        // the next regrow pass.
        foreach (var (id, at) in _store.Picked) _cut[id] = at;   // times already in BushCuts' own clock
        Republish();
        if (_cut.Count > 0) GD.Print($"[bushes] this world remembers {_cut.Count} cut bush(es)");
    }
    public void Save() { if (_store != null) { _store.Capture(_cut); _store.Save(); } }

    public void SendExistingTo(long peerId)
    {
        double now = Now();
        // Only cuts still short of regrow are sent; older ones would regrow on the joiner at once
        // anyway.
        foreach (var (id, at) in _cut)
            if (now - at < BushCuts.RegrowSeconds)
                RpcId(peerId, MethodName.BushCut, id, at);
    }

    public override void _Process(double delta)
    {
        BushCuts.Now = Now();
        _regrowTimer -= delta;
        if (_regrowTimer > 0 || _cut.Count == 0) return;
        _regrowTimer = RegrowInterval;

        // Collect FIRST: the set cannot be changed while it is being walked, and the shader gets
        // one republish for the whole batch.
        List<long>? due = null;
        foreach (var (id, at) in _cut)
            if (BushCuts.Now - at >= BushCuts.RegrowSeconds) (due ??= new()).Add(id);
        if (due == null) return;
        foreach (long id in due) _cut.Remove(id);
        Republish();
        foreach (long id in due) Refresh(id);    // a few strip meshes, shared once — NOT every blade again
        // Only the host keeps the store; clients drop regrown entries from memory alone, each on
        // its own clock.
        if (IsAuthority) _store?.Capture(_cut);   // nobody else needs to know a shrub came back
    }

    /// <summary>Hand the current set to the grass (§3.1). It is a COPY: BushCuts keeps what it has, and
    /// the shader's uniform is not a Dictionary it can mutate behind our back.</summary>
    private void Republish()
    {
        BushCuts.Publish(new Dictionary<long, double>(_cut));

        // Regrow changed what things are made of, so anyone standing on a flower is looking at ground
        // where that flower no longer is — the prompt would offer something that won't happen.
        // Forcing the rescan PULLS the next one forward, and a frame of silence beats a frame of forage
        // you can see but cannot take.
        _forageFrom = new Vector3(float.MaxValue, 0, 0);
        // Zeroing the time also clears the 0.25 s limit, so the very next NearestForage call
        // rescans.
        _forageAt = 0;
    }

    private static void Refresh(long id)
    {
        Vector2 c = BushCuts.CentreOf(id);
        // A 6 m square around the id's centre, the same area TryFindBush searches.
        WorldRuntime.Current?.InvalidateFoliage(new Rect2(c.X - 3, c.Y - 3, 6, 6));
    }

    public void RequestCut(long id, float damage, Vector3 from)
    {
        if (IsAuthority) ServerCut(id, damage, from);
        else RpcId(1, MethodName.SubmitCut, id, damage, from);
    }

    public void RequestPick(long id, Vector3 from)
    {
        if (IsAuthority) ServerCut(id, 0, from, pick: true, peer: NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitPick, id, from);
    }

    /// <summary>A flower or a mushroom that somebody could pick right now, if they were here to do it.</summary>
    public (long Id, Vector3 At, bool Mushroom)? NearestForage(Vector3 from)
    {
        // Wall-clock ticks, not game time, so the 4 Hz limit holds even when the in-game clock is
        // paused or sped up.
        double now = Time.GetTicksMsec() / 1000.0;
        // At most 4 Hz, and only once you have moved 10 cm: this is read every frame, and a scan
        // ranges every prop cell around the player. A republish forces the next scan.
        if (now - _forageAt < 0.25 || (from - _forageFrom).LengthSquared() < 0.01f) return _forage;
        _forageAt = now; _forageFrom = from;
        _forage = null;
        var world = WorldRuntime.Current;
        if (world == null) return null;

        // Cells are 2.5 m. With x = 10 and ForageReach 2.4 the cells run from floor(7.6/2.5) = 3
        // to floor(12.4/2.5) = 4, so the rect covers 7.5 to 12.5 and holds the whole reach.
        int cx0 = Mathf.FloorToInt((from.X - ForageReach) / 2.5f);
        int cz0 = Mathf.FloorToInt((from.Z - ForageReach) / 2.5f);
        int cx1 = Mathf.FloorToInt((from.X + ForageReach) / 2.5f);
        int cz1 = Mathf.FloorToInt((from.Z + ForageReach) / 2.5f);
        var rect = new Rect2(cx0 * 2.5f, cz0 * 2.5f,
            (cx1 - cx0 + 1) * 2.5f, (cz1 - cz0 + 1) * 2.5f);

        // The very function the renderer draws, seen again rather than read back off a MultiMesh:
        // the shrubs ARE these transforms, and a second source of "where is it" is exactly the
        // disagreement §3.8 forbids between two scripts about pixels.
        var tile = PropScatter.Build(world.Surface, rect, 1f, FellField.Current?.Ledger ?? TreeLedger.Empty);
        float best = ForageReach * ForageReach;
        foreach (var g in tile.Groups)
        {
            if (!PropMaterial.IsForage(g.MeshIndex)) continue;
            for (int i = 0; i < g.Count; i++)
            {
                // Each placement takes 20 floats; 3, 7 and 11 hold its position, the translation
                // column of a row-major 3x4 transform.
                int o = i * 20;
                var at = new Vector3(g.Buffer[o + 3], g.Buffer[o + 7], g.Buffer[o + 11]);
                float d = new Vector2(at.X - from.X, at.Z - from.Z).LengthSquared();
                // Plain "d >= best" with best starting at ForageReach squared keeps the nearest in
                // reach; ties keep the first found.
                if (d >= best || Mathf.Abs(at.Y - from.Y) >= 1.6f) continue;   // level with the player: no plucking flowers through a tree
                best = d;
                _forage = (BushCuts.IdAt(at.X, at.Z), at, PropMaterial.IsMushroom(g.MeshIndex));
            }
        }
        return _forage;
    }

    /// <summary>Server only - the cut is decided once, for everyone.</summary>
    public bool ServerCut(long id, float damage, Vector3 from, bool pick = false, long peer = 0)
    {
        if (!IsAuthority || BushCuts.IsCut(id)) return false;
        var world = WorldRuntime.Current;
        if (world == null) return false;
        if (!TryFindBush(world, id, out var position, out float scale, out var kind, out int mesh)) return false;
        // Kind and request must match both ways: a pick only takes forage, and a cut never takes
        // forage.
        if ((kind == Kind.Forage) != pick) return false;   // an axe through a flower, or hands at a stump

        var there = new Vector2(position.X - from.X, position.Z - from.Z);
        // Horizontal distance only, with a metre of slack on top of Reach, because the host
        // measures from its own view of the body and that can trail the player's screen.
        if (there.Length() > Reach + 1f) return false;

        // Chopping takes several hits and the bush remembers the work between them, for a while.
        // Trees have HP and there is no reason a shrub should be the exception.
        ulong now = Time.GetTicksMsec();
        // Missing entry yields (0, 0) for the wear tuple, so the age test below reads as long past
        // Recover and the stored damage is dropped; a first hit always starts from zero.
        var prev = _wear.GetValueOrDefault(id);
        // Work older than this has healed: an axe now and again later is an afternoon's job, not
        // one strike.
        float dmg = (now - prev.At) / 1000.0 > Recover ? 0 : prev.Damage;
        // Each hit adds 0 to 60, whatever the client claims, so a shrub can never be taken in
        // fewer hits than its health over 60.
        dmg += Mathf.Clamp(damage, 0, 60);
        // A pick needs no work at all, since any damage of zero or more meets a threshold of 0, so
        // forage always goes on the first valid request.
        if (dmg < (pick ? 0
            : kind == Kind.Stump ? BushCuts.StumpHealthOf(scale)
            : kind == Kind.Log ? BushCuts.RottenLogHealthOf(scale)
            : BushCuts.HealthOf(scale)))
        { _wear[id] = (dmg, now); return false; }

        _wear.Remove(id);
        double at = Now();
        // The cut is recorded and republished before any item is handed out, so a second request
        // in the same moment finds IsCut true and is refused.
        _cut[id] = at;
        Republish();
        if (kind == Kind.Forage)
        {
            bool mushroom = PropMaterial.IsMushroom(mesh);
            int count = BushCuts.ForageYieldOf(id, scale, mushroom);
            // GiveOrDrop falls back to the ground when the peer has no valid body, no inventory or
            // no room; peer 0 from a bare ServerCut call always drops.
            GiveOrDrop(Session, peer, new ItemStack(mushroom ? "mushroom" : FlowerItemOf(mesh), count), position);
            GD.Print($"[bushes] {(mushroom ? "mushroom" : "flower")} {id} picked for {count} by peer {peer}");
        }
        else if (kind is Kind.Stump or Kind.Log)
        {
            // Stumps and fallen logs standing in the woods give wood.
            int count = kind switch
            {
                Kind.Log => 1,
                _ => BushCuts.LogsOf(scale),
            };
            Session.Drops.ServerSpawn(new ItemStack("wood_log", count),
                position + Vector3.Up * 0.4f, Vector3.Up * 0.5f, Vector3.Zero);
            GD.Print($"[bushes] {kind} {id} chopped for {count} log(s)");
        }
        else
        {
            int count = BushCuts.YieldOf(id, scale);
            Session.Drops.ServerSpawn(new ItemStack("stick", count),
                position + Vector3.Up * 0.6f, Vector3.Up * 0.5f, Vector3.Zero);
            GD.Print($"[bushes] {id} cut for {count} stick(s)");
        }
        // CallLocal is false on BushCut, so the host applies its own state above and only peers
        // get this call.
        Rpc(MethodName.BushCut, id, at);
        Refresh(id);
        _store?.Capture(_cut);
        return true;
    }

    /// <summary>Which flower a foliage mesh is, for its name and its colour.</summary>
    public static string FlowerItemOf(int meshIndex) => meshIndex switch
    {
        4 or 12 => "wildflower_yellow",
        6 => "wildflower_pink",
        7 => "wildflower_purple",
        _ => "wildflower"
    };

    /// <summary>In the PICKER'S hands if they are there and have room, otherwise on the ground at
    /// their feet.</summary>
    public static void GiveOrDrop(GameSession session, long peer, ItemStack stack, Vector3 at)
    {
        if (session.Bodies.TryGetValue(peer, out var body) && GodotObject.IsInstanceValid(body)
            && body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } inventory && inventory.ServerGive(stack))
            return;
        session.Drops.ServerSpawn(stack, at, Vector3.Up * 0.5f, Vector3.Zero);
    }

    /// <summary>Server only, cold path. Which scatter placement this shrub is, by finding it.</summary>
    private static bool TryFindBush(WorldRuntime world, long id, out Vector3 position, out float scale, out Kind kind, out int mesh)
    {
        Vector2 centre = BushCuts.CentreOf(id);
        var rect = new Rect2(centre.X - 3, centre.Y - 3, 6, 6);
        var tile = PropScatter.Build(world.Surface, rect, 1f, FellField.Current?.Ledger ?? TreeLedger.Empty);
        foreach (var group in tile.Groups)
        {
            mesh = group.MeshIndex;
            kind = PropMaterial.IsForage(group.MeshIndex) ? Kind.Forage
                : PropMaterial.IsLog(group.MeshIndex) ? Kind.Log
                : PropMaterial.IsDeadwood(group.MeshIndex) ? Kind.Stump
                : Kind.Bush;
            // Non-forage meshes that are neither logs, deadwood nor bushes are skipped, so other
            // scenery never matches an id.
            if (kind != Kind.Bush || PropMaterial.IsBush(group.MeshIndex))
                for (int i = 0; i < group.Count; i++)
                {
                    int offset = i * 20;
                    float x = group.Buffer[offset + 3], z = group.Buffer[offset + 11];
                    if (BushCuts.IdAt(x, z) != id) continue;
                    // Lifted half a metre so the drop does not spawn inside the ground.
                    position = new Vector3(x, group.Buffer[offset + 7] + 0.5f, z);
                    scale = group.Buffer[offset + 16];
                    return true;
                }
        }
        // Scale defaults to 1 only so the out parameters are set; callers never use them on false.
        position = default; scale = 1; kind = Kind.Bush; mesh = -1;
        return false;
    }

    /// <summary>Where the host sees this peer's body stand; reach is measured from there.</summary>
    private bool TryBodyPosition(long peer, out Vector3 at)
    {
        if (Session.Bodies.TryGetValue(peer, out var body) && GodotObject.IsInstanceValid(body) && body is Node3D node)
        { at = node.GlobalPosition; return true; }
        at = default;
        return false;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCut(long id, float damage, Vector3 from)
    {
        if (!IsAuthority) return;
        long sender = Multiplayer.GetRemoteSenderId();
        // Reach is checked from where the host sees the sender's body, never from the client's own
        // "from"; a sender with no body on the host gets nothing.
        if (TryBodyPosition(sender, out var at)) ServerCut(id, damage, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPick(long id, Vector3 from)
    {
        if (!IsAuthority) return;
        long sender = Multiplayer.GetRemoteSenderId();
        // The sender's own peer id goes along so the forage lands in that player's inventory.
        if (TryBodyPosition(sender, out var at)) ServerCut(id, 0, at, pick: true, peer: sender);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BushCut(long id, double at)
    { _cut[id] = at; Republish(); Refresh(id); }

    private enum Kind
    {
        Bush,
        Stump,
        Log,
        Forage,
    }
}
