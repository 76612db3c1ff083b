/*
 * Tracks cut bushes, stumps, logs and picked forage, with the authority deciding every cut. A
 * client's hit, pick or shot goes to the authority as an RPC. There the bush is looked up again,
 * range-checked and its wear counted up, and once cut it is stamped with the world clock in _cut,
 * announced to all peers and captured into the save store. Every peer keeps its own copy of _cut,
 * republishes it to BushCuts and sweeps out entries whose regrow time has passed. A hover-hint
 * pool of nearby uncut forage is cached and rebuilt whenever the published set changes.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Cut bushes, stumps, logs and picked forage (BushCuts).  The authority
/// decides every cut, keeps the long memory and tells everybody when one
/// goes; each peer lets them grow back on the world clock.
/// </summary>
public sealed partial class BushCutField : Node
{
    public const string NodeName = "BushCuts";

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>
    /// Set in _Ready and cleared on exit only if it still points here, so a newer instance that is
    /// already ready is not unset.
    /// </summary>
    public static BushCutField? Current { get; private set; }

    const float Reach = 3.6f;
    /// <summary>
    /// Real seconds between regrow sweeps in _Process, counted with frame delta rather than the
    /// world clock.
    /// </summary>
    const double RegrowInterval = 8;
    /// <summary>
    /// Blast wear a forage clump or fern must reach before a blast tears it up; hits by hand never
    /// use this, because forage is only picked.
    /// </summary>
    const float ForageBlastHealth = 4f;

    /// <summary>In-game seconds on the world clock; 0 before it exists.</summary>
    static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0;
    const double Recover = 40; // wear left alone this long (s) heals

    BerryStore? _store;
    /// <summary>
    /// Wear built up per bush id, with the engine tick in milliseconds of the last hit, so wear can
    /// lapse after Recover seconds.
    /// </summary>
    readonly Dictionary<long, (float Wear, ulong At)> _wear = new();
    /// <summary>
    /// Cut bush id mapped to the world-clock second it was cut; an entry lives until RegrowSeconds
    /// have passed since then.
    /// </summary>
    readonly Dictionary<long, double> _cut = new();

    public override void _Ready() => Current = this;
    public override void _ExitTree()
    {
        // Saving happens before the published set is emptied, so the store captures the cuts still
        // in force.
        Save();
        BushCuts.Publish(new Dictionary<long, double>());
        BerrySeason.Position = float.NaN;
        if (Current == this) Current = null;
    }

    /// <summary>Reads the world's cut bushes — the authority only, once.</summary>
    bool _loaded;
    public void Load()
    {
        if (_loaded || !IsAuthority) return;
        _loaded = true;
        // The clock is published before Republish, so BushCuts works with the current time when
        // the loaded cuts go out.
        BushCuts.Now = Now();
        _store = BerryStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed),
                              "bushcuts.json");
        foreach (var (id, at) in _store.Picked) _cut[id] = at;
        Republish();
        if (_cut.Count > 0)
            GD.Print($"[bushes] this world remembers {_cut.Count} cut bush(es)");
    }
    public void Save()
    {
        if (_store == null) return;
        _store.Capture(_cut);
        _store.Save();
    }
    double _regrowTimer;

    /// <summary>
    /// Sends only cuts still inside their regrow window, each with its original cut time, so the
    /// joining peer regrows them at the same moment as everyone else.
    /// </summary>
    public void SendExistingTo(long peerId)
    {
        var now = Now();
        foreach (var (id, at) in _cut)
            if (now - at < BushCuts.RegrowSeconds) RpcId(peerId, MethodName.BushCut, id, at);
    }

    public override void _Process(double delta)
    {
        // Runs on every peer, so clients regrow bushes on their own from the shared world clock
        // without a message from the authority.
        BushCuts.Now = Now();
        PublishBerrySeason();
        _regrowTimer -= delta;
        // The timer counts down even while nothing is cut, but the sweep only runs when there is
        // something to regrow.
        if (_regrowTimer > 0 || _cut.Count == 0) return;
        _regrowTimer = RegrowInterval;

        List<long>? grown = null;
        foreach (var (id, at) in _cut)
            if (BushCuts.Now - at >= BushCuts.RegrowSeconds) (grown ??= new()).Add(id);
        if (grown is null) return;
        foreach (var id in grown) _cut.Remove(id);
        Republish();
        foreach (var id in grown) Refresh(id);
        // Only the authority has a store; the capture keeps the save in step but does not write
        // it, since Save does that.
        if (IsAuthority) _store?.Capture(_cut);
    }

    /// <summary>Publishes the berry season's position; when its key turns
    /// over, the ground cover is repainted and the forage pool rebuilt.</summary>
    int _berryKey = int.MinValue;
    void PublishBerrySeason()
    {
        // The position is published every frame, but the expensive repaint below only runs when
        // the key changes.
        var position = BerrySeason.PositionOf(TimeManager.Instance);
        BerrySeason.Position = position;
        var key = BerrySeason.Key(position);
        if (key == _berryKey) return;
        _berryKey = key;
        // The rectangle spans twenty million units in each direction, so effectively every part of
        // the ground cover is marked for repainting.
        WorldRuntime.Current?.Cover?.Invalidate(
            new Rect2(-10_000_000, -10_000_000, 20_000_000, 20_000_000));
        // Pushing the last pool position far away and zeroing its time forces NearestForage to
        // rebuild on its next call.
        _forageFrom = new Vector3(float.MaxValue, 0, 0); _forageAt = 0; // its pool
    }

    void Republish()
    {
        // A copy is published, so later edits to _cut do not change the map readers already hold.
        BushCuts.Publish(new Dictionary<long, double>(_cut));
        _forageFrom = new Vector3(float.MaxValue, 0, 0); _forageAt = 0; // its pool
    }

    /// <summary>Rebuilds the foliage around a bush that was cut or grew
    /// back.</summary>
    static void Refresh(long id)
    {
        // The id alone gives the bush's centre, and a 6 by 6 area around it is rebuilt, both when
        // it is cut and when it grows back.
        var centre = BushCuts.CentreOf(id);
        WorldRuntime.Current?.InvalidateFoliage(
            new Rect2(centre.X - 3, centre.Y - 3, 6, 6));
    }

    // ------------------------------------------------------- clients ask

    /// <summary>The player hit a bush.  Only the authority cuts.</summary>
    public void RequestCut(long id, float damage, Vector3 from)
    {
        // Clients send their request to peer 1. On the authority the caller is the local peer, and
        // its own from position is used as given.
        if (IsAuthority)
            ServerCut(id, damage, from, false, NetworkService.Instance.LocalPeerId);
        else
            RpcId(1, MethodName.SubmitCut, id, damage, from);
    }

    /// <summary>The player picked a bush's fruit.</summary>
    public void RequestPick(long id, Vector3 from)
    {
        if (IsAuthority)
            ServerCut(id, 0, from, pick: true, peer: NetworkService.Instance.LocalPeerId);
        else
            RpcId(1, MethodName.SubmitPick, id, from);
    }

    /// <summary>A forage bush shot to pieces: its berries are gone — the
    /// bush reads as picked.  Only a close-enough shot counts; a miss from
    /// range touches nothing.</summary>
    public void RequestShatter(long id, Vector3 from)
    {
        if (IsAuthority)
            ServerShatter(id, from);
        else
            RpcId(1, MethodName.SubmitShatter, id, from);
    }

    /// <summary>How close a point must come to a clump to count against it.</summary>
    public const float ShatterRadius = 0.22f;

    /// <summary>How far round the foot the forage pool reaches.</summary>
    public const float ForageReach = 2.4f;

    /// <summary>
    /// Uses the felled-tree ledger when a FellField exists and the empty ledger otherwise, so
    /// scatter that depends on felled trees is built as the field sees it.
    /// </summary>
    public static long? ForageAt(WorldRuntime world, Vector3 point,
        float radius = ShatterRadius)
        => ForageAt(world.Surface, point, radius,
            FellField.Current?.Ledger ?? TreeLedger.Empty);

    /// <summary>The nearest uncut forage clump within radius of the point,
    /// at about its height.</summary>
    public static long? ForageAt(TerrainSurface surface, Vector3 point,
        float radius, TreeLedger ledger)
    {
        // The search area is widened to whole 2.5-unit cells so the scatter is built for full
        // cells. For example, X = 4 with radius 0.22 gives x0 = floor(3.78 / 2.5) = 1 and x1 =
        // floor(4.22 / 2.5) = 1, which is the strip from 2.5 to 5.
        int x0 = Mathf.FloorToInt((point.X - radius) / 2.5f),
            z0 = Mathf.FloorToInt((point.Z - radius) / 2.5f),
            x1 = Mathf.FloorToInt((point.X + radius) / 2.5f),
            z1 = Mathf.FloorToInt((point.Z + radius) / 2.5f);
        var bounds = new Rect2(x0 * 2.5f, z0 * 2.5f,
            (x1 - x0 + 1) * 2.5f, (z1 - z0 + 1) * 2.5f);
        var data = PropScatter.Build(surface, bounds, 1f, ledger);
        long? best = null;
        // Starting the best score at radius squared means only clumps strictly inside the radius
        // can win.
        float bestScore = radius * radius;
        foreach (var group in data.Groups)
            if (PropMaterial.IsForage(group.MeshIndex))
                for (int i = 0; i < group.Count; i++)
                {
                    // Each instance takes 20 floats. Floats 3, 7 and 11 are read as its position,
                    // alongside the basis entries next to them in the same three rows.
                    int b = i * 20;
                    var at = new Vector3(group.Buffer[b + 3], group.Buffer[b + 7], group.Buffer[b + 11]);
                    float d = new Vector2(at.X - point.X, at.Z - point.Z).LengthSquared();
                    long id = BushCuts.IdAt(at.X, at.Z);
                    // A clump must also be within half a unit of the point's height, so a shot
                    // passing above or below a clump does not count against it.
                    if (d > bestScore || Mathf.Abs(at.Y - point.Y) >= 0.5f || BushCuts.IsCut(id)) continue;
                    bestScore = d;
                    best = id;
                }
        return best;
    }

    double _forageAt;
    Vector3 _forageFrom = new(float.MaxValue, 0, 0);
    /// <summary>
    /// Nearby uncut forage for the hover hint, filled by RebuildForagePool; _forageShapes keys the
    /// same clumps by id for TryGetForage.
    /// </summary>
    readonly List<(long Id, Vector3 At, int MeshIndex, bool IsMushroom)> _foragePool = new();
    readonly Dictionary<long, (Transform3D At, int MeshIndex)> _forageShapes = new();
    readonly List<GroundCover.BerryClump> _berryScratch = new();

    /// <summary>The shape of a forage clump in the pool, if it is there.</summary>
    public bool TryGetForage(long id, out Transform3D at, out int meshIndex)
    {
        if (_forageShapes.TryGetValue(id, out var shape))
        {
            (at, meshIndex) = shape;
            return true;
        }
        at = Transform3D.Identity;
        meshIndex = -1;
        return false;
    }

    /// <summary>The forage clump the player means, for the hover hint: the
    /// one nearest the aim ray when there is one, else nearest the foot.
    /// The pool is rebuilt at most every quarter second, and only once the
    /// foot has moved.</summary>
    public (long Id, Vector3 At, int MeshIndex, bool IsMushroom)? NearestForage(Vector3 from,
        Vector3? aimOrigin = null, Vector3 aimDir = default)
    {
        // Real time from the engine clock, not the world clock, so the quarter-second throttle
        // holds even while the world clock is paused or unset.
        double now = Time.GetTicksMsec() / 1000.0;
        // Both conditions must hold: at least 0.25 s since the last rebuild and a move of at least
        // 0.1 units (0.1 squared is 0.01). Republish and a berry-season change satisfy both by
        // resetting the two fields.
        if (now - _forageAt >= 0.25 && (from - _forageFrom).LengthSquared() >= 0.01f)
        {
            _forageAt = now;
            _forageFrom = from;
            RebuildForagePool(from);
        }
        (long Id, Vector3 At, int MeshIndex, bool IsMushroom)? best = null;
        float bestScore = float.MaxValue;
        foreach (var forage in _foragePool)
        {
            // With an aim ray, clumps are scored by how far they sit off the ray, so what the
            // player looks at wins over what stands nearest the feet.
            float score = aimOrigin is { } origin
                ? AimMiss(origin, aimDir, forage.At)
                : new Vector2(forage.At.X - from.X, forage.At.Z - from.Z).LengthSquared();
            if (score < bestScore)
            {
                bestScore = score;
                best = forage;
            }
        }
        return best;
    }

    /// <summary>How far the point lies off the ray, squared; behind the
    /// origin it never counts.</summary>
    public static float AimMiss(Vector3 origin, Vector3 dir, Vector3 point)
    {
        // The result is a true squared distance only when dir has unit length. For example, origin
        // 0, dir (1,0,0) and point (3,1,0) give along = 3 and a remainder of (0,1,0), so the score
        // is 1.
        var to = point - origin;
        float along = to.Dot(dir);
        return along <= 0f ? float.MaxValue : (to - dir * along).LengthSquared();
    }

    /// <summary>
    /// Fills the pool from two sources, scattered forage props and ground-cover berry clumps, and
    /// leaves out any id already cut.
    /// </summary>
    void RebuildForagePool(Vector3 from)
    {
        _foragePool.Clear();
        _forageShapes.Clear();
        var world = WorldRuntime.Current;
        if (world == null) return;
        // The same cell-snapping as ForageAt, here around the foot with the ForageReach radius.
        int x0 = Mathf.FloorToInt((from.X - ForageReach) / 2.5f),
            z0 = Mathf.FloorToInt((from.Z - ForageReach) / 2.5f),
            x1 = Mathf.FloorToInt((from.X + ForageReach) / 2.5f),
            z1 = Mathf.FloorToInt((from.Z + ForageReach) / 2.5f);
        var bounds = new Rect2(x0 * 2.5f, z0 * 2.5f,
            (x1 - x0 + 1) * 2.5f, (z1 - z0 + 1) * 2.5f);
        var data = PropScatter.Build(world.Surface, bounds, 1f,
            FellField.Current?.Ledger ?? TreeLedger.Empty);
        float reach = ForageReach * ForageReach;
        foreach (var group in data.Groups)
            if (PropMaterial.IsForage(group.MeshIndex))
                for (int i = 0; i < group.Count; i++)
                {
                    int b = i * 20;
                    var at = new Vector3(group.Buffer[b + 3], group.Buffer[b + 7], group.Buffer[b + 11]);
                    // Keeps clumps inside ForageReach horizontally and within 1.6 units in height,
                    // so forage on ledges far above or below is not offered.
                    if (new Vector2(at.X - from.X, at.Z - from.Z).LengthSquared() >= reach
                        || Mathf.Abs(at.Y - from.Y) >= 1.6f) continue;
                    long id = BushCuts.IdAt(at.X, at.Z);
                    if (BushCuts.IsCut(id)) continue;
                    _foragePool.Add((id, at, group.MeshIndex, PropMaterial.IsMushroom(group.MeshIndex)));
                    // Rebuilds the instance's rotation and scale from the first three rows of its
                    // 20-float slot, so the hover hint can draw the clump in place.
                    var basis = new Basis(
                        new Vector3(group.Buffer[b], group.Buffer[b + 4], group.Buffer[b + 8]),
                        new Vector3(group.Buffer[b + 1], group.Buffer[b + 5], group.Buffer[b + 9]),
                        new Vector3(group.Buffer[b + 2], group.Buffer[b + 6], group.Buffer[b + 10]));
                    _forageShapes[id] = (new Transform3D(basis, at), group.MeshIndex);
                }

        // Ground-cover berries use the same reach and height limits; their ids are checked as cut
        // in the same way.
        GroundCover.BerriesNear(world.Surface, from, ForageReach, 1.6f, _berryScratch);
        foreach (var clump in _berryScratch)
        {
            if (BushCuts.IsCut(clump.Id)) continue;
            _foragePool.Add((clump.Id, clump.At.Origin, clump.MeshIndex, false));
            _forageShapes[clump.Id] = (clump.At, clump.MeshIndex);
        }
    }

    // ------------------------------------------------ the authority decides

    /// <summary>A hit or a pick on a bush.  Wear adds up until it beats the
    /// bush's health; then it is cut, its yield spawned and everybody told.</summary>
    public bool ServerCut(long id, float damage, Vector3 from, bool pick = false, long peer = 0)
    {
        // The bush is looked up again from the id on the authority, so what a client claims about
        // kind or position is not used.
        if (!IsAuthority || BushCuts.IsCut(id) || WorldRuntime.Current is not { } world) return false;
        if (!TryFindBush(world, id, out var at, out var scale, out var kind, out var mesh)) return false;
        // Forage can only be picked and everything else can only be hit; a mismatched request is
        // refused.
        if ((kind == Kind.Forage) != pick) return false;
        const float range = 4.6f;
        // The range check is horizontal only. 4.6 units squared is 21.16, so a request from 5
        // units away fails.
        if (new Vector2(at.X - from.X, at.Z - from.Z).LengthSquared() > range * range) return false;

        var now = Time.GetTicksMsec();
        var (wear, last) = _wear.GetValueOrDefault(id);
        // Wear lapses after Recover seconds without a hit. For example, with health 10, two
        // 6-point hits within 40 s reach 12 and cut the bush, but the same hits 41 s apart leave
        // wear at 6.
        if ((now - last) / 1000.0 > Recover) wear = 0;
        // Each hit adds between 0 and 60, so negative damage cannot heal a bush and one hit cannot
        // add more than 60.
        wear += Mathf.Clamp(damage, 0f, 60f);
        // Peer 0 means no peer was given, and is treated as the host's id 1 for skills.
        long who = peer != 0 ? peer : 1;
        var skill = kind is Kind.Stump or Kind.Log ? "woodcutting" : "foraging";
        // Picking always counts as skilled. Otherwise the peer must be wielding a chopping tool,
        // or a cutting tool when the target is a bush.
        bool skilled = pick
            || (Session.Skills?.Wields(who, "chopping") ?? false)
            || (kind == Kind.Bush && (Session.Skills?.Wields(who, "cutting") ?? false));
        // Every skilled hit grants a small chop or cut; the finishing cut below grants a separate
        // buck, clear or pick.
        if (!pick && skilled)
            Session.Skills?.Grant(who, skill, skill == "woodcutting" ? "chop" : "cut", 1f);

        // A pick skips the health check, so a single pick cuts forage at once.
        if (!pick)
        {
            float health = kind switch
            {
                Kind.Stump => BushCuts.StumpHealthOf(scale),
                Kind.Log => BushCuts.RottenLogHealthOf(scale),
                _ => BushCuts.HealthOf(scale),
            };
            if (wear < health)
            {
                _wear[id] = (wear, now);
                return false;
            }
        }

        if (skilled)
            Session.Skills?.Grant(who, skill, pick ? "pick" : skill == "woodcutting" ? "buck" : "clear", 1f);
        // The bush is marked cut before its yield spawns, so a second request arriving during the
        // spawn finds it cut.
        var cutAt = MarkCut(id);
        if (kind == Kind.Forage)
        {
            int yield = BushCuts.ForageYieldOf(id, scale, PropMaterial.IsMushroom(mesh));
            var item = ForageItemOf(mesh);
            GiveOrDrop(Session, peer, new ItemStack(item, yield, 1f, -1, FireMode.Single, null), at);
            GD.Print($"[bushes] {item} {id} picked for {yield} by peer {peer}");
        }
        else if (kind == Kind.Bush)
        {
            int sticks = BushCuts.YieldOf(id, scale);
            Session.Drops.ServerSpawn(new ItemStack("stick", sticks, 1f, -1, FireMode.Single, null),
                at + Vector3.Up * 0.6f, Vector3.Up * 0.5f, Vector3.Zero);
            GD.Print($"[bushes] {id} cut for {sticks} stick(s)");
        }
        else
        {
            // A log always gives one wood_log, while a stump's count depends on its scale.
            int logs = kind == Kind.Log ? 1 : BushCuts.LogsOf(scale);
            Session.Drops.ServerSpawn(new ItemStack("wood_log", logs, 1f, -1, FireMode.Single, null),
                at + Vector3.Up * 0.4f, Vector3.Up * 0.5f, Vector3.Zero);
            GD.Print($"[bushes] {kind} {id} chopped for {logs} log(s)");
        }
        Announce(id, cutAt);
        return true;
    }

    /// <summary>A blast tears up what it hurts enough within its radius,
    /// flinging the yield away from the centre.  Returns how many went.</summary>
    public int ServerBlast(Vector3 centre, float radius, Func<Vector3, float> damageAt)
    {
        // Finds every breakable prop near the centre and applies the blast's damage as wear, in
        // the same way as ServerCut, but without range or skill checks.
        if (!IsAuthority || radius <= 0f || WorldRuntime.Current is not { } world) return 0;
        int x0 = Mathf.FloorToInt((centre.X - radius) / 2.5f),
            z0 = Mathf.FloorToInt((centre.Z - radius) / 2.5f),
            x1 = Mathf.FloorToInt((centre.X + radius) / 2.5f),
            z1 = Mathf.FloorToInt((centre.Z + radius) / 2.5f);
        var bounds = new Rect2(x0 * 2.5f, z0 * 2.5f,
            (x1 - x0 + 1) * 2.5f, (z1 - z0 + 1) * 2.5f);
        var data = PropScatter.Build(world.Surface, bounds, 1f,
            FellField.Current?.Ledger ?? TreeLedger.Empty);
        var now = Time.GetTicksMsec();
        float reach = radius * radius;
        int torn = 0;
        foreach (var group in data.Groups)
        {
            // Ferns count as forage here, so a blast can tear them up, while ServerCut never
            // treats them as forage.
            var kind = PropMaterial.IsForage(group.MeshIndex) || PropMaterial.IsFern(group.MeshIndex) ? Kind.Forage
                : PropMaterial.IsLog(group.MeshIndex) ? Kind.Log
                : PropMaterial.IsDeadwood(group.MeshIndex) ? Kind.Stump
                : Kind.Bush;
            // Scatter groups that are no forage, fern, log, deadwood or bush mesh are skipped
            // entirely.
            if (kind == Kind.Bush && !PropMaterial.IsBush(group.MeshIndex)) continue;
            for (int i = 0; i < group.Count; i++)
            {
                int b = i * 20;
                // The point is raised half a unit before damageAt and the true 3D distance are
                // used, so the blast is measured against the body of the bush rather than its
                // root.
                var at = new Vector3(group.Buffer[b + 3], group.Buffer[b + 7] + 0.5f, group.Buffer[b + 11]);
                long id = BushCuts.IdAt(at.X, at.Z);
                if (at.DistanceSquaredTo(centre) > reach || BushCuts.IsCut(id)) continue;
                float damage = damageAt(at);
                // Damage of 0.5 or less, NaN or infinity is ignored, so a faint edge of the blast
                // leaves no wear behind.
                if (!float.IsFinite(damage) || damage <= 0.5f) continue;
                float scale = group.Buffer[b + 16];
                var (wear, last) = _wear.GetValueOrDefault(id);
                if ((now - last) / 1000.0 > Recover) wear = 0;
                wear += damage;
                float health = kind switch
                {
                    Kind.Stump => BushCuts.StumpHealthOf(scale),
                    Kind.Log => BushCuts.RottenLogHealthOf(scale),
                    Kind.Forage => ForageBlastHealth,
                    _ => BushCuts.HealthOf(scale),
                };
                if (wear < health)
                {
                    _wear[id] = (wear, now);
                    continue;
                }
                var cutAt = MarkCut(id);
                var away = at - centre;
                away.Y = 0;
                // A bush almost exactly under the centre gets no sideways push. For example, a
                // bush at (2, y, 0) with the centre at the origin flings its yield by (3, 2.5, 0);
                // logs get 0.6 of that.
                away = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Zero;
                var fling = away * 3 + Vector3.Up * 2.5f;
                // Forage that is blasted is only marked cut and yields nothing.
                if (kind == Kind.Bush)
                    Session.Drops.ServerSpawn(new ItemStack("stick", BushCuts.YieldOf(id, scale), 1f, -1, FireMode.Single, null),
                        at + Vector3.Up * 0.3f, fling, Vector3.Zero);
                else if (kind != Kind.Forage)
                {
                    int logs = kind == Kind.Log ? 1 : BushCuts.LogsOf(scale);
                    Session.Drops.ServerSpawn(new ItemStack("wood_log", logs, 1f, -1, FireMode.Single, null),
                        at + Vector3.Up * 0.3f, fling * 0.6f, Vector3.Zero);
                }
                Announce(id, cutAt);
                torn++;
            }
        }
        if (torn > 0)
            GD.Print($"[bushes] blast at {centre.Snapped(Vector3.One * 0.1f)} tore up {torn} bush(es)");
        return torn;
    }

    public bool ServerShatter(long id, Vector3 from)
    {
        // Shattering only marks forage cut, with no wear, yield or skill. The check uses the same
        // 4.6-unit horizontal range as ServerCut.
        if (!IsAuthority || BushCuts.IsCut(id) || WorldRuntime.Current is not { } world
            || !TryFindBush(world, id, out var at, out _, out var kind, out _) || kind != Kind.Forage)
            return false;
        const float range = 4.6f;
        if (new Vector2(at.X - from.X, at.Z - from.Z).LengthSquared() > range * range) return false;
        Announce(id, MarkCut(id));
        GD.Print($"[bushes] forage {id} shot to pieces");
        return true;
    }

    double MarkCut(long id)
    {
        // Clearing the wear means a bush that grows back starts fresh.
        _wear.Remove(id);
        var now = Now();
        // Cut times use the world clock, so regrowth follows in-game time on every peer.
        _cut[id] = now;
        Republish();
        // The stamp is returned so Announce sends peers exactly the time stored here.
        return now;
    }

    void Announce(long id, double at)
    {
        // The BushCut RPC does not call locally, so the authority's own _cut is updated by MarkCut
        // before this call, not by the RPC.
        Rpc(MethodName.BushCut, id, at);
        Refresh(id);
        // Capture only; the file is written when Save runs.
        _store?.Capture(_cut);
    }

    /// <summary>
    /// Any mesh index not listed becomes a plain wildflower.
    /// </summary>
    public static string ForageItemOf(int meshIndex) => meshIndex switch
    {
        32 => "bilberries",
        33 => "lingonberries",
        16 => "fly_agaric",
        15 => "mushroom",
        4 or 12 => "wildflower_yellow",
        6 => "wildflower_pink",
        7 => "wildflower_purple",
        _ => "wildflower",
    };

    public static string FlowerItemOf(int meshIndex) => ForageItemOf(meshIndex);

    /// <summary>Into the peer's inventory if it fits, else dropped at the
    /// bush.</summary>
    public static void GiveOrDrop(GameSession session, long peer, ItemStack stack, Vector3 at)
    {
        // The item goes to the peer's body only if it is valid, has an Inventory child and accepts
        // the whole stack. Otherwise it drops at the given point, as it does for a peer with no
        // body.
        if (session.Bodies.TryGetValue(peer, out var body) && IsInstanceValid(body)
            && body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } inventory
            && inventory.ServerGive(stack))
            return;
        session.Drops.ServerSpawn(stack, at, Vector3.Up * 0.5f, Vector3.Zero);
    }

    static bool TryFindBush(WorldRuntime world, long id, out Vector3 position,
        out float scale, out Kind kind, out int mesh)
    {
        var centre = BushCuts.CentreOf(id);
        // Ground-cover ids are found by asking the cover for berries within 1.6 units of the
        // centre, with no height limit, because the centre has no height.
        if (BushCuts.IsCoverId(id))
        {
            var clumps = new List<GroundCover.BerryClump>();
            GroundCover.BerriesNear(world.Surface, new Vector3(centre.X, 0, centre.Y), 1.6f, float.MaxValue, clumps);
            foreach (var clump in clumps)
                if (clump.Id == id)
                {
                    // The cover clump's position is lifted 0.2 units for the range check and any
                    // drop.
                    position = clump.At.Origin + Vector3.Up * 0.2f;
                    scale = clump.Scale;
                    kind = Kind.Forage;
                    mesh = clump.MeshIndex;
                    return true;
                }
        }
        else
        {
            // Prop ids are found by rebuilding the scatter in a 6 by 6 area around the centre and
            // matching each instance's id from its X and Z.
            var bounds = new Rect2(centre.X - 3, centre.Y - 3, 6, 6);
            foreach (var group in PropScatter.Build(world.Surface, bounds, 1f,
                         FellField.Current?.Ledger ?? TreeLedger.Empty).Groups)
            {
                mesh = group.MeshIndex;
                kind = PropMaterial.IsForage(group.MeshIndex) ? Kind.Forage
                    : PropMaterial.IsLog(group.MeshIndex) ? Kind.Log
                    : PropMaterial.IsDeadwood(group.MeshIndex) ? Kind.Stump
                    : Kind.Bush;
                // Unlike ServerBlast, ferns are not forage here, so a fern id is skipped here
                // unless its mesh is also a bush.
                if (kind == Kind.Bush && !PropMaterial.IsBush(group.MeshIndex)) continue;
                for (int i = 0; i < group.Count; i++)
                {
                    int b = i * 20;
                    float x = group.Buffer[b + 3], z = group.Buffer[b + 11];
                    if (BushCuts.IdAt(x, z) != id) continue;
                    position = new Vector3(x, group.Buffer[b + 7] + 0.5f, z);
                    scale = group.Buffer[b + 16];
                    return true;
                }
            }
        }
        // Fallback values for a failed lookup; callers check the return value before using them.
        position = default;
        scale = 1f;
        kind = Kind.Bush;
        mesh = -1;
        return false;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitCut(long id, float damage, Vector3 from)
    {
        // The client's own from is ignored; the body position the authority sees is used, so range
        // checks rest on the server's view.
        if (!IsAuthority) return;
        long peer = Multiplayer.GetRemoteSenderId();
        if (!TryBodyPosition(peer, out var at)) return;
        ServerCut(id, damage, at, false, peer);
    }

    /// <summary>Where the peer's body stands on the authority.</summary>
    bool TryBodyPosition(long peer, out Vector3 position)
    {
        if (Session.Bodies.TryGetValue(peer, out var body) && IsInstanceValid(body)
            && body is Node3D node)
        {
            position = node.GlobalPosition;
            return true;
        }
        position = default;
        return false;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitShatter(long id, Vector3 from)
    {
        // The client-sent from is passed through unchanged to the range check in ServerShatter.
        if (IsAuthority) ServerShatter(id, from);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitPick(long id, Vector3 from)
    {
        if (!IsAuthority) return;
        long peer = Multiplayer.GetRemoteSenderId();
        if (!TryBodyPosition(peer, out var at)) return;
        ServerCut(id, 0, at, true, peer);
    }

    /// <summary>
    /// Only the authority may send this, and it is not called locally. Clients store the
    /// authority's cut time as given, so regrowth lines up across peers.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void BushCut(long id, double at)
    {
        _cut[id] = at;
        Republish();
        Refresh(id);
    }

    /// <summary>
    /// The explicit values fix the numbering of each kind.
    /// </summary>
    enum Kind
    {
        Bush = 0,
        Stump = 1,
        Log = 2,
        Forage = 3,
    }
}
