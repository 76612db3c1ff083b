/*
 * Runs the host-side fire simulation for fires on build pieces, trees, fallen trunks, town pieces,
 * furniture, wild brush and grass cells, plus liquid fuel pools, and mirrors each one to clients
 * as a visual through RPCs. Player actions arrive as direct calls on the host or as Submit RPCs,
 * which are rate-limited per peer and range-checked against the sender's body before reaching the
 * Server methods. On the authority, _Process drives three clocks: a fast pool-to-pool fuse, a
 * half-second step that advances every fire and pool through FireSpreadModel, and a campfire heat
 * scan. Burning fires are queued and their spread is drained under a per-frame time budget. Heat
 * builds up in a shared preheat table keyed by target until that target's ignition threshold is
 * reached, while a fire-count cap, minimum spacing and the camp ward limit where new fires may
 * start. Clients keep only visual dictionaries and accept state RPCs from peer 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Fx;

using Environment = FireSpreadModel.Environment;

/// <summary>
/// Authority-simulated world fire: burning grass, brush, trees and structures, fuel
/// pools lit by match, bullet or nearby flame, and water/snow suppression.
/// </summary>
public sealed partial class FireField : Node
{
    public const string NodeName = "Fires";
    /// <summary>
    /// Every ignition and spread path checks _spots.Count against this cap and bails out once 48
    /// fires are live.
    /// </summary>
    public const int MaxFires = 48;
    /// <summary>
    /// When a new pool would go over this count, the lowest-id unlit pool is evicted first. If
    /// every pool is burning nothing is evicted, and the new pool is still added.
    /// </summary>
    public const int MaxSpills = 48;
    /// <summary>
    /// SpawnLocalVisual passes true to FireSpotVisual.Create only while fewer than this many fire
    /// visuals exist locally.
    /// </summary>
    private const int MaxLightedSpots = 12;
    /// <summary>
    /// Seconds between authority steps, in which every pool and fire advances by the elapsed time.
    /// </summary>
    private const float SimInterval = 0.5f;
    // Fuel-to-fuel contact is cheap but needs to feel like continuous flame contact.
    private const float FuseInterval = 0.14f;
    /// <summary>
    /// No fire from ServerIgniteSpot starts within this 3D distance of any live fire. Spread, grass
    /// and ember paths also check it before spending heat.
    /// </summary>
    public const float MinFireSpacing = 1.65f;
    /// <summary>
    /// A lit pool gets its own linked ActiveFire only when no fire is closer than this; otherwise
    /// the pool burns through its StandaloneBurn state alone.
    /// </summary>
    private const float MinFuelFireSpacing = 0.85f;
    public const float SpillMergeRadius = 0.65f;  // growing spill when poured this close
    /// <summary>
    /// Centre-to-centre distance within which a burning pool can light an unlit one in
    /// StepFuelFuse.
    /// </summary>
    public const float SpillFuseReach = 2.45f;
    /// <summary>
    /// Grass fire targets are square cells of this size. Example: x = 4.0 gives column floor(4 /
    /// 1.5) = 2, whose centre is (2 + 0.5) × 1.5 = 3.75.
    /// </summary>
    private const float GrassCellSize = 1.5f;
    /// <summary>Burned grass cells remembered so a cell does not catch again right away.</summary>
    private const int MaxBurnedGrassCells = 512;
    public const string FuelCanItemId = "fuel_can";
    public const string MatchItemId = "matches";
    /// <summary>
    /// Seconds between campfire heat scans. The elapsed time is passed as the heat scale, capped at
    /// 2 s.
    /// </summary>
    private const float CampfireSpreadInterval = 1.25f;
    /// <summary>
    /// Radius of each campfire's heat pulse, also used as the extra reach when a match looks for
    /// fuel pools.
    /// </summary>
    private const float CampfireHazardReach = 1.35f;
    /// <summary>
    /// Seconds a fire reuses its cached shelter flag before SampleEnvironment casts the upward ray
    /// again.
    /// </summary>
    private const float ShelterRefreshInterval = 1f;
    /// <summary>
    /// Collision mask for the upward shelter ray cast in SampleEnvironment.
    /// </summary>
    public const uint ShelterMask = 8257u;
    /// <summary>
    /// Collision mask for the ray that MeasureFirebreakCover casts between a source and a target.
    /// </summary>
    private const uint FirebreakMask = 8769u;
    /// <summary>
    /// DrainSpreadQueue stops once this many milliseconds have passed, but only after serving at
    /// least one source, so every frame with a queue makes progress.
    /// </summary>
    private const double SpreadBudgetMs = 1.5;
    /// <summary>
    /// Cap on a fire's SpreadOwed, so a fire that waits long in the queue spreads at most 1.5 s
    /// worth of heat at once.
    /// </summary>
    private const float MaxSpreadOwed = 1.5f;
    /// <summary>
    /// The wild fuel cache is cleared completely once it holds this many entries, and each entry is
    /// rebuilt after WildFuelKeepSeconds.
    /// </summary>
    private const int MaxWildFuelEntries = 384;
    private const double WildFuelKeepSeconds = 60d;
    /// <summary>
    /// Accumulators for the three clocks in _Process. Each one is reset to zero when it fires, so
    /// any remainder is dropped.
    /// </summary>
    private float _simTimer;
    private float _fuseTimer;
    private float _campfireTimer;

    /// <summary>Outer radius of the camp's fire-immune ward ring.</summary>
    public const float CampWardFireMargin = 1.5f;

    /// <summary>Heat of a single ember landing.</summary>
    private const float EmberHeat = 1.6f;
    /// <summary>Vertical tolerance for something resting on the ground surface.</summary>
    private const float OnGroundReach = 0.4f;

    /// <summary>Active runtime source for modules without a Node lifecycle.</summary>
    public static FireField Current { get; private set; }

    /// <summary>FireField spot count (for diagnostics). On clients, counts locally known visual fires.</summary>
    public int ActiveCount => IsAuthority ? _spots.Count : _visuals.Count;

    /// <summary>FireField fuel pool count (for diagnostics). On clients, counts locally known pool visuals.</summary>
    public int ActiveSpillCount => IsAuthority ? _spills.Count : _spillVisuals.Count;
    #region Composition
    /// <summary>
    /// Set at construction. IsAuthority and every body, player-root and world-root lookup go
    /// through it.
    /// </summary>
    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;
    #endregion

    /// <summary>
    /// Makes this node the static Current and listens for town pieces falling, so fires on them can
    /// be removed. _ExitTree undoes both.
    /// </summary>
    public override void _Ready()
    {
        Current = this;
        TownDamageField.PieceChanged += OnTownPieceChanged;
    }

    /// <summary>
    /// Only a piece that stopped standing matters; a piece coming back up leaves fires alone.
    /// </summary>
    private void OnTownPieceChanged(long key, bool standing)
    {
        if (!standing) ServerTargetGone(FireTargetKind.TownPiece, key);
    }

    /// <summary>
    /// Extinguish any fire targeting an object that just went away while burning.
    /// </summary>
    public void ServerTargetGone(FireTargetKind kind, long id)
    {
        // Clients keep no _spots, so they return here; the host ends fires whose target is gone.
        if (!IsAuthority || _spots.Count == 0) return;
        // Matches are gathered first because removing entries from _spots while enumerating its
        // Values would throw.
        List<ActiveFire> gone = null;
        foreach (ActiveFire f in _spots.Values)
        {
            if (f.TargetKind != kind || f.TargetId != id) continue;
            (gone ??= new List<ActiveFire>()).Add(f);
        }
        if (gone is null) return;
        foreach (ActiveFire f in gone)
        {
            // Removed without steam, since the target vanished rather than being doused.
            _spots.Remove(f.Id);
            BroadcastExtinguish(f, quenched: false, steamStrength: 0f);
        }
    }

    /// <summary>
    /// Frees every visual and clears all state, including preheat, queues and caches, so a
    /// re-entered node starts empty.
    /// </summary>
    public override void _ExitTree()
    {
        TownDamageField.PieceChanged -= OnTownPieceChanged;
        foreach (FireSpotVisual visual in _visuals.Values)
            if (IsInstanceValid(visual)) visual.QueueFree();
        foreach (FuelSpillVisual visual in _spillVisuals.Values)
            if (IsInstanceValid(visual)) visual.QueueFree();
        _spillVisuals.Clear();
        _spills.Clear();
        _visuals.Clear();
        _spots.Clear();
        _preheat.Clear();
        _spreadQueue.Clear();
        _spreadQueued.Clear();
        _wildFuel.Clear();
        _burnedGrassCells.Clear();
        _burnedGrassOrder.Clear();
        // Current is cleared only if it still points at this instance, so a FireField that has
        // since taken over is left alone.
        if (ReferenceEquals(Current, this)) Current = null;
    }

    public override void _Process(double delta)
    {
        // Clients run no simulation; they only react to the host's RPCs.
        if (!IsAuthority) return;
        if (Session.State != GameSession.SessionState.Running) return;
        float dt = (float)delta;
        _fuseTimer += dt;
        // The fuse runs at about 7 Hz so pool-to-pool contact feels continuous, while the heavier
        // fire step runs every 0.5 s.
        if (_fuseTimer >= FuseInterval)
        {
            _fuseTimer = 0f;
            StepFuelFuse();
        }
        _simTimer += dt;
        if (_simTimer >= SimInterval)
        {
            // Capped so one long frame cannot over-step embers, heat or decay.
            float acc = Mathf.Min(_simTimer, 1.5f);
            // Example: after a 2 s hitch, _simTimer is 2 and the step runs with 1.5.
            _simTimer = 0f;
            StepAuthority(acc);
        }
        // Runs every frame, not on a clock, so the time budget spreads queued work over many
        // frames.
        DrainSpreadQueue();
        _campfireTimer += dt;
        if (_campfireTimer >= CampfireSpreadInterval)
        {
            // Campfire heat is scaled by this capped time, so a long frame gives at most 2 s of
            // campfire heat.
            float acc = Mathf.Min(_campfireTimer, 2f);
            _campfireTimer = 0f;
            StepCampfireProximity(acc);
        }
    }

    /// <summary>
    /// Sends the full state to a peer that just joined: every live fire, then every pool with its
    /// current litres, radius and burning flag. Clients rebuild visuals from these through the
    /// normal FireSpawned and SpillSpawned handlers.
    /// </summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        foreach (ActiveFire f in _spots.Values)
            RpcId(peerId, MethodName.FireSpawned, f.Id, f.Position, (Byte)f.Material, f.Scale,
                f.State.Intensity, f.State.Dampness, f.State.SnowLoad);
        foreach (FuelSpill sp in _spills.Values)
            RpcId(peerId, MethodName.SpillSpawned, sp.Id, sp.Position, sp.Normal, sp.Litres, sp.Radius, sp.Burning);
    }

    #region Player API (host direct calls, clients → host RPCs)

    /// <summary>
    /// On the host, peer id 1 is passed, so range and inventory checks use the host's own body. A
    /// client sends the request and the host runs the same checks.
    /// </summary>
    public void RequestPourFuel(Vector3 pos, Vector3 normal)
    {
        if (!pos.IsFinite() || !normal.IsFinite()) return;
        if (IsAuthority)
            ServerPourFuel(1L, pos, normal);
        else
            RpcId(1L, MethodName.SubmitPourFuel, pos, normal);
    }

    public void RequestMatchStrike(Vector3 at)
    {
        if (!at.IsFinite()) return;
        if (IsAuthority)
            ServerMatchStrike(1L, at);
        else
            RpcId(1L, MethodName.SubmitMatchStrike, at);
    }

    /// <summary>
    /// Clients only report the impact point; SubmitBulletIgnite checks rate and range before
    /// ServerBulletIgnite runs.
    /// </summary>
    public void RequestBulletImpact(Vector3 at)
    {
        if (!at.IsFinite()) return;
        if (IsAuthority)
            ServerBulletIgnite(at);
        else
            RpcId(1L, MethodName.SubmitBulletIgnite, at);
    }

    #endregion

    #region Server mutations (fuel)

    /// <summary>
    /// Checks run in this order: per-peer 220 ms cooldown, 5.2 m range, inventory, consuming one
    /// pour, then open water. The can is used before the water check, so a pour on open water still
    /// spends it. The cooldown timestamp is stored only after the water check passes.
    /// </summary>
    public bool ServerPourFuel(long peerId, Vector3 pos, Vector3 normal)
    {
        if (!IsAuthority || !pos.IsFinite() || !normal.IsFinite()) return false;
        ulong now = Time.GetTicksMsec();
        if (_peerPourMs.TryGetValue(peerId, out ulong last) && now - last < 220UL)
            return false;
        if (!PeerWithinRange(peerId, pos, 5.2f) || !TryGetInventory(peerId, out PlayerInventory inv))
            return false;
        if (!TryConsumeFuelCanPour(inv, out _)) return false;
        // A can poured on open water does nothing: the ignition path refuses to light a pool there.
        Environment e = SampleEnvironment(GetSpace(), pos, out _);
        if (e.WaterDepthM > FireSpreadModel.SubmergeDepthM)
        {
            inv.Notify("The fuel washes away on open water.");
            return false;
        }
        _peerPourMs[peerId] = now;
        // A zero or tiny normal falls back to straight up, so the pool visual always has an
        // orientation.
        Vector3 n = normal.LengthSquared() > 0.01f ? normal.Normalized() : Vector3.Up;
        FuelSpill spill = ServerAddOrGrowSpill(pos, n, 1f);
        // A pool poured near a live fire lights at once when a fire lies within its radius plus
        // 1.05 m.
        if (!spill.Burning && HasNearbyFire(spill.Position, spill.Radius + 1.05f))
            ServerIgniteSpill(spill);
        return true;
    }

    /// <summary>Direct pool spawn (splash residue, host tools). No inventory consume.</summary>
    public bool ServerSpawnFuelSpill(Vector3 pos, Vector3 normal, float litres = 1f)
    {
        // Skips the cooldown, range and inventory checks of a player pour. Amounts of 0.01 litres
        // or less are ignored.
        if (!IsAuthority || !pos.IsFinite() || litres <= 0.01f) return false;
        Vector3 n = normal.LengthSquared() > 0.01f ? normal.Normalized() : Vector3.Up;
        FuelSpill spill = ServerAddOrGrowSpill(pos, n, litres);
        if (!spill.Burning && HasNearbyFire(spill.Position, spill.Radius + 1.05f))
            ServerIgniteSpill(spill);
        return true;
    }

    /// <summary>Pour merges into a nearby pool, otherwise spawns. Returns the spill.</summary>
    private FuelSpill ServerAddOrGrowSpill(Vector3 pos, Vector3 normal, float litres)
    {
        FuelSpill nearest = null;
        // The search radius shrinks to each closer match, so the loop ends holding the nearest
        // pool inside the merge radius.
        float nearestSq = SpillMergeRadius * SpillMergeRadius;
        foreach (FuelSpill sp in _spills.Values)
        {
            float dsq = (float)sp.Position.DistanceSquaredTo(pos);
            if (dsq > nearestSq) continue;
            nearestSq = dsq;
            nearest = sp;
        }
        // A pool already at MaxSpillLitres is not grown; the pour falls through and spawns a
        // separate pool beside it.
        if (nearest is not null && nearest.Litres < FireSpreadModel.MaxSpillLitres)
        {
            nearest.Litres = Mathf.Min(FireSpreadModel.MaxSpillLitres, nearest.Litres + litres);
            nearest.Radius = FireSpreadModel.FuelSpillRadius(nearest.Litres);
            if (nearest.Burning)
            {
                // A refuel while burning raises the capacity used to turn the fuel fraction back
                // into litres, so added fuel lengthens the burn instead of being lost.
                nearest.BurnCapacityLitres = MathF.Max(nearest.BurnCapacityLitres, nearest.Litres);
                if (nearest.FireId > 0 && _spots.TryGetValue(nearest.FireId, out ActiveFire ff))
                {
                    // A linked fire takes the new volume and gains 0.35 fuel and 0.25 intensity,
                    // both capped at 1, and the change is sent at once.
                    ff.FuelLitres = nearest.Litres;
                    ff.State = ff.State with
                    {
                        Fuel = Mathf.Min(1f, ff.State.Fuel + 0.35f),
                        Intensity = Mathf.Min(1f, ff.State.Intensity + 0.25f)
                    };
                    BroadcastUpdateIfChanged(ff, force: true);
                }
                else
                {
                    // A standalone burning pool gets the same boost on its own burn state.
                    nearest.StandaloneBurn = nearest.StandaloneBurn with
                    {
                        Fuel = Mathf.Min(1f, nearest.StandaloneBurn.Fuel + 0.35f),
                        Intensity = Mathf.Min(1f, nearest.StandaloneBurn.Intensity + 0.25f)
                    };
                }
            }
            BroadcastSpillUpdate(nearest, force: true);
            return nearest;
        }
        // Eviction happens before the id is taken, so the new pool never evicts itself.
        if (_spills.Count >= MaxSpills) EvictOldestUnlitSpill();
        int id = _nextSpillId++;
        // A new pool holds 0.1 to 4 litres, so a 10 litre spawn starts at 4. LastSent values start
        // equal to the spawn values so the first update is not resent.
        float l = Mathf.Clamp(litres, 0.1f, 4f);
        float radius = FireSpreadModel.FuelSpillRadius(l);
        var spill = new FuelSpill
        {
            Id = id, Position = pos, Normal = normal, Litres = l, Radius = radius,
            LastSentLitres = l, LastSentRadius = radius
        };
        _spills[id] = spill;
        SpawnLocalSpill(id, pos, normal, l, radius, false);
        Rpc(MethodName.SpillSpawned, id, pos, normal, l, radius, false);
        return spill;
    }

    /// <summary>
    /// Enforces a 450 ms per-peer cooldown, a 5.2 m range and one match taken from the inventory.
    /// The flash plays on the host and is sent to clients before any ignition is attempted.
    /// </summary>
    public bool ServerMatchStrike(long peerId, Vector3 at)
    {
        if (!IsAuthority || !at.IsFinite()) return false;
        ulong now = Time.GetTicksMsec();
        if (_peerMatchMs.TryGetValue(peerId, out ulong last) && now - last < 450UL) return false;
        if (!PeerWithinRange(peerId, at, 5.2f) || !TryGetInventory(peerId, out PlayerInventory inv))
            return false;
        if (!inv.ServerTake(new[] { (MatchItemId, 1) }))
        {
            inv.Notify("Out of matches.");
            return false;
        }
        _peerMatchMs[peerId] = now;
        FuelSpillVisual.SpawnMatchFlash(GetEffectParent(), at);
        Rpc(MethodName.MatchStruck, at);
        // Check fuel first: generic dry-brush ignite would otherwise steal every strike.
        if (ServerIgniteSpillsNear(at, CampfireHazardReach) == 0)
            ServerTryIgniteNear(at, heat: 2.2f, radius: 1.45f, allowGroundPatch: true, maxIgnitions: 1);
        return true;
    }

    /// <summary>Bullet impact: only touches existing fuel pools (a client's impact must lie within a round's reach of its body).</summary>
    public int ServerBulletIgnite(Vector3 impactPos)
    {
        if (!IsAuthority || !impactPos.IsFinite() || _spills.Count == 0) return 0;
        // Reaches 0.95 m beyond each unlit pool's radius; nothing else is heated by a bullet.
        return ServerIgniteSpillsNear(impactPos, 0.95f);
    }

    /// <summary>
    /// Lights every unlit pool whose horizontal distance is within its radius plus extraReach and
    /// whose height differs by at most 1.5 m. Example: a pool of radius 0.8 and extraReach 0.95
    /// lights from up to 1.75 m away.
    /// </summary>
    public int ServerIgniteSpillsNear(Vector3 at, float extraReach)
    {
        if (!IsAuthority || !at.IsFinite() || _spills.Count == 0) return 0;
        int lit = 0;
        foreach (FuelSpill sp in _spills.Values)
        {
            if (sp.Burning) continue;
            // Horizontal reach plus a loose height band.
            float reach = sp.Radius + extraReach;
            float dx = (float)(sp.Position.X - at.X);
            float dz = (float)(sp.Position.Z - at.Z);
            if (dx * dx + dz * dz > reach * reach) continue;
            if (MathF.Abs((float)(sp.Position.Y - at.Y)) > 1.5f) continue;
            // Lighting a pool starts a nested heat pulse that can light further pools inside this
            // same loop. Burning is set first, so no pool is lit twice. The returned count
            // includes only pools lit directly here.
            if (ServerIgniteSpill(sp)) lit++;
        }
        return lit;
    }

    /// <summary>
    /// Refuses inside the camp ward, in water deeper than SubmergeDepthM, or in rain of 0.95 or
    /// more unless sheltered. Otherwise the pool burns, with a linked ActiveFire when the fire cap
    /// and spacing allow.
    /// </summary>
    private bool ServerIgniteSpill(FuelSpill spill)
    {
        if (!IsAuthority || spill.Burning) return false;
        if (InCampWard(spill.Position)) return false;
        // Same open-water / rain gate as grass and prop ignition.
        Environment env = SampleEnvironment(GetSpace(), spill.Position, out bool shelteredSpill);
        if (env.WaterDepthM > FireSpreadModel.SubmergeDepthM) return false;
        if ((shelteredSpill ? 0f : env.RainIntensity) >= 0.95f) return false;
        // Fuel mass sets the flame size.
        float scale = Mathf.Clamp(0.88f + spill.Litres * 0.18f, 0.9f, 1.65f);
        spill.Burning = true;
        // Ignited mass; a refuel may grow it.
        spill.BurnCapacityLitres = MathF.Max(spill.Litres, 0.25f);
        // Unsheltered pools start with dampness of 0.15 × surface wetness, at most 0.25, and snow
        // load of 0.18 × snow cover, at most 0.3. Sheltered pools start dry.
        float d = shelteredSpill ? 0f : Mathf.Clamp(env.SurfaceWetness * 0.15f, 0f, 0.25f);
        float s = shelteredSpill ? 0f : Mathf.Clamp(env.SnowCover * 0.18f, 0f, 0.3f);
        spill.StandaloneBurn = new FireSpreadModel.BurnState(1f, 0.72f, d, s);
        // Attach a full fire rather than two coupled systems, so wind/water/spread use
        // the same state as every other fire.
        if (_spots.Count < MaxFires && !HasNearbyFire(spill.Position, MinFuelFireSpacing))
        {
            int fid = _nextId++;
            var fire = new ActiveFire
            {
                Id = fid,
                Position = spill.Position,
                Scale = scale,
                Material = MaterialKind.Brush,
                TargetKind = FireTargetKind.FuelSpill,
                TargetId = spill.Id,
                FuelLitres = spill.Litres,
                State = spill.StandaloneBurn,
                Sheltered = shelteredSpill,
                ShelterTimer = ShelterRefreshInterval,
                LastSentIntensity = 0.72f,
                LastSentDampness = d, LastSentSnow = s,
                LastSentPos = spill.Position
            };
            _spots[fid] = fire;
            // The link goes both ways: TargetId points at the pool and FireId points at the fire.
            // StepAuthority uses both to keep litres in sync.
            spill.FireId = fid;
            SpawnLocalVisual(fid, spill.Position, MaterialKind.Brush, scale, 0.72f, d, s);
            Rpc(MethodName.FireSpawned, fid, spill.Position, (Byte)MaterialKind.Brush, scale,
                0.72f, d, s);
        }
        // Forced so clients see the Burning flag flip even when litres and radius have not
        // changed.
        BroadcastSpillUpdate(spill, force: true);
        FuelSpillVisual.SpawnIgnitionFlash(GetEffectParent(), spill.Position, scale);
        Rpc(MethodName.FuelIgnitedFx, spill.Position, scale);
        // The lit pool heats nearby flammables.
        ServerTryIgniteNear(spill.Position, heat: 2.6f, radius: spill.Radius + 1.85f,
            allowGroundPatch: false, maxIgnitions: 2);
        // Players and animals standing in the pool catch fire.
        ServerIgniteLivingNear(spill.Position, spill.Radius + 0.85f, 6f);
        return true;
    }

    private void StepFuelFuse()
    {
        // Fusing needs one burning pool and one unlit pool, so fewer than two pools means nothing
        // to do.
        if (_spills.Count < 2) return;
        PhysicsDirectSpaceState3D space = GetSpace();
        List<FuelSpill> unlit = null;
        float reachSq = SpillFuseReach * SpillFuseReach;
        foreach (FuelSpill source in _spills.Values)
        {
            if (!source.Burning) continue;
            foreach (FuelSpill target in _spills.Values)
            {
                if (target.Burning || target.Id == source.Id) continue;
                if (source.Position.DistanceSquaredTo(target.Position) > reachSq) continue;
                // Cover is 1 when the path is clear, 0.55 across a flammable build piece and 0.05
                // across anything else, so only a non-flammable obstacle stops the fuse.
                float cover = MeasureFirebreakCover(
                    space,
                    source.Position + Vector3.Up * 0.25f,
                    target.Position + Vector3.Up * 0.25f);
                if (cover <= 0.25f) continue;
                (unlit ??= new List<FuelSpill>()).Add(target);
            }
        }
        // Ignition waits until after both loops. A pool reachable from two burning pools is listed
        // twice; the second ServerIgniteSpill call returns false because Burning is already set.
        if (unlit is not null)
            for (int i = 0; i < unlit.Count; i++)
                ServerIgniteSpill(unlit[i]);
    }

    /// <summary>
    /// Pool ids only increase, so the lowest unlit id is the oldest unlit pool. It is removed
    /// without a scorch mark.
    /// </summary>
    private void EvictOldestUnlitSpill()
    {
        int oldest = -1;
        foreach (FuelSpill sp in _spills.Values)
            if (!sp.Burning && (oldest < 0 || sp.Id < oldest)) oldest = sp.Id;
        if (oldest < 0) return;
        _spills.Remove(oldest);
        RemoveLocalSpill(oldest, fadeScorch: false);
        Rpc(MethodName.SpillRemoved, oldest, false);
    }

    /// <summary>
    /// Succeeds only for a peer whose body is valid, inside the tree and has an "Inventory" child.
    /// </summary>
    private bool TryGetInventory(long peerId, out PlayerInventory bag)
    {
        if (Session.Bodies.TryGetValue(peerId, out Node3D body) && IsInstanceValid(body) && body.IsInsideTree())
        {
            PlayerInventory inv = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (inv is not null)
            {
                bag = inv;
                return true;
            }
        }
        bag = null;
        return false;
    }

    /// <summary>Uses one pour from the selected fuel can, or the first usable one in the main slots.</summary>
    private static bool TryConsumeFuelCanPour(PlayerInventory bag, out float remainingFraction)
    {
        remainingFraction = 0f;
        int slot = -1;
        ItemStack stack = bag.SelectedStack;
        if (stack is not null && stack.ItemId == FuelCanItemId && !stack.IsEmpty && !stack.IsBroken)
        {
            slot = bag.Selected;
        }
        else
        {
            for (int i = 0; i < 9; i++)
            {
                stack = bag.Main[i];
                if (stack is not null && stack.ItemId == FuelCanItemId && !stack.IsEmpty && !stack.IsBroken)
                {
                    slot = i;
                    break;
                }
            }
        }
        ItemStack can = slot >= 0 ? bag.Main[slot] : null;
        if (can is null)
        {
            bag.Notify("Your jerry can is empty.");
            return false;
        }
        // remainingFraction reports the can's condition after this use.
        bool emptied = can.UseOnce();
        remainingFraction = can.Condition;
        if (emptied || can.Condition <= 0.001f)
        {
            bag.Main[slot] = null;
            bag.Notify("Jerry can emptied.");
        }
        // Both calls run on every successful pour so the owner's UI shows the reduced condition
        // even when the can remains.
        bag.Main.NotifyChanged();
        bag.PushSync();
        return true;
    }

    #endregion

    #region Ignition

    /// <summary>
    /// Example: a 10 m blast at strength 1 heats a 7.2 m radius with heat 7.5 and may light six
    /// targets. A 2 m blast is widened to the 2.5 m minimum. Living things in the same radius are
    /// set burning for 6 s.
    /// </summary>
    public int ServerIgniteFromBlast(Vector3 centre, float blastRadius, float strength = 1f)
    {
        if (!IsAuthority || !centre.IsFinite() || blastRadius <= 0.5f || strength <= 0.05f) return 0;
        float radius = Mathf.Clamp(blastRadius * 0.72f, 2.5f, 14f);
        float heat = 7.5f * Mathf.Clamp(strength, 0.25f, 2.5f);
        int lit = ServerTryIgniteNear(centre, heat, radius, allowGroundPatch: true, maxIgnitions: 6);
        ServerIgniteLivingNear(centre, radius, 6f);
        return lit;
    }

    /// <summary>Sets players and animals within the radius on fire.</summary>
    public void ServerIgniteLivingNear(Vector3 centre, float radius, float duration = 6f)
    {
        if (!IsAuthority || !centre.IsFinite() || radius <= 0.1f) return;
        float rSq = radius * radius;
        if (Session.PlayersRoot is not null)
        {
            foreach (Node child in Session.PlayersRoot.GetChildren())
            {
                if (child is not PlayerController player || player.IsDead || !player.IsInsideTree()) continue;
                if (player.GlobalPosition.DistanceSquaredTo(centre) > rSq) continue;
                PlayerVitals vitals = player.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                if (vitals is not null) vitals.ServerIgnite(duration);
            }
        }
        AnimalField animals = AnimalField.Current;
        if (animals is not null)
        {
            foreach (AnimalRecord animal in animals.Animals)
                if (!animal.IsDead && animal.Position.DistanceSquaredTo(centre) <= rSq)
                    animals.ServerIgnite(animal.Id, duration);
        }
    }

    /// <summary>
    /// A heat pulse at a point: accumulates preheat on nearby flammables and lights the
    /// ones that cross their threshold. Optionally lights the bare ground patch itself.
    /// </summary>
    public int ServerTryIgniteNear(Vector3 at, float heat, float radius, bool allowGroundPatch = false, int maxIgnitions = 3)
    {
        if (!IsAuthority || !at.IsFinite() || heat <= 0.05f || radius <= 0.1f || _spots.Count >= MaxFires) return 0;
        PhysicsDirectSpaceState3D space = GetSpace();
        int lit = 0;
        lit += ServerIgniteSpillsNear(at, radius);
        _scratchCandidates.Clear();
        GatherFlammableCandidates(at, radius, _scratchCandidates);
        for (int i = 0; i < _scratchCandidates.Count && lit < maxIgnitions && _spots.Count < MaxFires; i++)
        {
            (TargetKey key, Vector3 pos, MaterialKind material, float scale) = _scratchCandidates[i];
            if (IsTargetBurning(key)) continue;
            float dist = (float)pos.DistanceTo(at);
            if (dist > radius) continue;
            // Heat falls off with the square of the falloff: the full amount at the centre and 35%
            // at the edge. Example: radius 2 and distance 1 give falloff 0.5, so the pulse is heat
            // × (0.35 + 0.65 × 0.25) = heat × 0.5125.
            float falloff = 1f - dist / MathF.Max(radius, 0.1f);
            float pulse = heat * (0.35f + 0.65f * falloff * falloff);
            Environment env = SampleEnvironment(space, pos, out _);
            // A target on a shoreline counts as at least as wet as the shore, which raises its
            // threshold.
            Environment shoreEnv = WithShore(in env, pos);
            float threshold = FireSpreadModel.EffectiveIgnitionThreshold(material, shoreEnv);
            // An infinite threshold means the target cannot catch under present conditions, and no
            // heat is stored for it.
            if (float.IsPositiveInfinity(threshold)) continue;
            // Heat from earlier pulses is added here. StepAuthority cools stored preheat by 0.2
            // per second, so pulses must come often enough to build up.
            float total = _preheat.GetValueOrDefault(key) + pulse;
            if (total >= threshold)
            {
                // Preheat is cleared before ServerIgniteSpot runs, so a spot refused for spacing,
                // ward or water starts again from zero.
                _preheat.Remove(key);
                if (ServerIgniteSpot(pos, material, key.Kind, key.Id, scale, 0.42f)) lit++;
            }
            else
            {
                _preheat[key] = total;
            }
        }
        // The ground patch is tried only when nothing else lit. It uses the raw heat without
        // falloff against the brush threshold, and takes its id from BushCuts.IdAt at the snapped
        // ground point.
        if (allowGroundPatch && lit == 0 && _spots.Count < MaxFires)
        {
            Vector3 ground = SnapToGround(at);
            Environment env = SampleEnvironment(space, ground, out _);
            Environment groundEnv = WithShore(in env, ground);
            float threshold = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush, groundEnv);
            if (!float.IsPositiveInfinity(threshold) && heat >= threshold)
            {
                long id = BushCuts.IdAt((float)ground.X, (float)ground.Z);
                if (ServerIgniteSpot(ground, MaterialKind.Brush, FireTargetKind.GroundBrush, id, 0.85f, 0.45f))
                    lit++;
            }
        }
        return lit;
    }

    public bool ServerIgniteSpot(Vector3 position, MaterialKind material, FireTargetKind targetKind, long targetId,
        float scale = 1f, float initialIntensity = 0.38f)
    {
        // Refuses non-flammable material, a full fire cap, spacing under MinFireSpacing, the camp
        // ward and deep water. On success the fire is added, shown on the host and sent to
        // clients.
        if (!IsAuthority || !position.IsFinite() || !FireSpreadModel.IsFlammable(material) || _spots.Count >= MaxFires)
            return false;
        if (HasNearbyFire(position, MinFireSpacing)) return false;
        if (InCampWard(position)) return false;
        Environment env = SampleEnvironment(GetSpace(), position, out bool sheltered);
        if (env.WaterDepthM > FireSpreadModel.SubmergeDepthM) return false;
        float intensity = Mathf.Clamp(initialIntensity, 0.15f, 1f);
        // Unsheltered spots start with dampness of 0.25 × wetness, at most 0.4, and snow load of
        // 0.3 × cover, at most 0.45. Sheltered spots start dry.
        float d = sheltered ? 0f : Mathf.Clamp(env.SurfaceWetness * 0.25f, 0f, 0.4f);
        float s = sheltered ? 0f : Mathf.Clamp(env.SnowCover * 0.3f, 0f, 0.45f);
        float size = Mathf.Clamp(scale, 0.5f, 2.2f);
        int id = _nextId++;
        var fire = new ActiveFire
        {
            Id = id,
            Position = position,
            Scale = size,
            Material = material,
            TargetKind = targetKind,
            TargetId = targetId,
            State = new FireSpreadModel.BurnState(1f, intensity, d, s),
            Sheltered = sheltered,
            ShelterTimer = ShelterRefreshInterval,
            LastSentIntensity = intensity,
            LastSentDampness = d, LastSentSnow = s,
            LastSentPos = position
        };
        _spots[id] = fire;
        SpawnLocalVisual(id, position, material, size, intensity, d, s);
        Rpc(MethodName.FireSpawned, id, position, (Byte)material, size, intensity, d, s);
        return true;
    }

    /// <summary>
    /// Falls back to false when no world is running, so ignition is not blocked before the world
    /// exists.
    /// </summary>
    public static bool InCampWard(Vector3 position)
    {
        WorldRuntime world = WorldRuntime.Current;
        return world is not null && InCampWard(world.Field, position);
    }

    public static bool InCampWard(TerrainField field, Vector3 position)
        => CampSites.Covers(field, (float)position.X, (float)position.Z, CampWardFireMargin);

    /// <summary>
    /// Heat is capped at 5 and radius at 3 on both paths. On a client, SubmitHeatPulse clamps again
    /// and adds its own cooldown and range checks.
    /// </summary>
    public void RequestHeatPulse(Vector3 at, float heat, float radius)
    {
        if (!at.IsFinite() || heat <= 0f || radius <= 0f) return;
        if (IsAuthority)
        {
            ServerTryIgniteNear(at, Mathf.Min(heat, 5f), Mathf.Min(radius, 3f), allowGroundPatch: false, maxIgnitions: 1);
            return;
        }
        RpcId(1L, MethodName.SubmitHeatPulse, at, Mathf.Min(heat, 5f), Mathf.Min(radius, 3f));
    }

    #endregion

    #region Suppression

    /// <summary>
    /// Applies water/snow to every live fire, standalone burning pool and campfire
    /// within the radius.
    /// </summary>
    public int ServerSuppress(Vector3 at, float radius, float waterAmount, float snowAmount = 0f)
    {
        if (!IsAuthority || !at.IsFinite() || radius <= 0.1f) return 0;
        // The radius is clamped to 0.25–12 m; the guard above already rejected 0.1 m or less.
        float r = Mathf.Clamp(radius, 0.25f, 12f);
        float rSq = r * r;
        // Campfires in range are suppressed too.
        int suppressed = SuppressLocalCampfires(at, r, waterAmount, snowAmount);
        _scratchRemove.Clear();
        foreach (ActiveFire f in _spots.Values)
        {
            float dsq = (float)f.Position.DistanceSquaredTo(at);
            if (dsq > rSq) continue;
            float dist = MathF.Sqrt(dsq);
            float eff = 1f - dist / r;
            const float SurfaceFloor = 0.35f;
            // Water and snow scale from 100% at the centre down to 35% at the edge. Example:
            // halfway out, eff = 0.5, so amp = 0.35 + 0.65 × 0.5 = 0.675.
            float amp = SurfaceFloor + (1f - SurfaceFloor) * eff;
            (FireSpreadModel.BurnState st, float steam, bool quenched) = FireSpreadModel.ApplySplash(
                f.State, waterAmount * amp, snowAmount * amp);
            f.State = st;
            suppressed++;
            if (quenched || st.IsExtinguished)
            {
                _scratchRemove.Add(f.Id);
                // Quenched fires always show at least 0.55 steam, even when the splash itself gave
                // less.
                BroadcastExtinguish(f, quenched: true, steamStrength: MathF.Max(steam, 0.55f));
            }
            else
            {
                // Steam above 0.25 forces the state update and plays a puff on the host and on
                // clients.
                BroadcastUpdateIfChanged(f, force: steam > 0.25f);
                if (steam > 0.25f)
                {
                    FireSpotVisual.SpawnSteamPuff(GetEffectParent(), f.Position, steam);
                    Rpc(MethodName.FireSteamBurst, f.Position, steam);
                }
            }
        }
        // Removal waits until after enumeration, because changing _spots inside the foreach would
        // throw.
        foreach (int id in _scratchRemove) _spots.Remove(id);

        // Standalone burning pools react to water/snow the same way.
        if (_spills.Count > 0)
        {
            _scratchSpillRemove.Clear();
            foreach (FuelSpill sp in _spills.Values)
            {
                // A pool with a linked fire is not removed here even when that fire was quenched
                // above. StepAuthority later finds its fire missing and removes the pool with a
                // scorch mark.
                if (!sp.Burning || sp.FireId > 0) continue; // linked burns are in the _spots pass
                float dsq = (float)sp.Position.DistanceSquaredTo(at);
                if (dsq > rSq) continue;
                float eff = 1f - MathF.Sqrt(dsq) / r;
                const float SurfaceFloor = 0.35f;
                float amp = SurfaceFloor + (1f - SurfaceFloor) * eff;
                (FireSpreadModel.BurnState nst, _, bool quenched) = FireSpreadModel.ApplySplash(
                    sp.StandaloneBurn, waterAmount * amp, snowAmount * amp);
                sp.StandaloneBurn = nst;
                suppressed++;
                if (quenched || nst.IsExtinguished) _scratchSpillRemove.Add(sp.Id);
            }
            for (int i = 0; i < _scratchSpillRemove.Count; i++)
            {
                int sid = _scratchSpillRemove[i];
                _spills.Remove(sid);
                RemoveLocalSpill(sid, fadeScorch: true);
                Rpc(MethodName.SpillRemoved, sid, true);
            }
        }

        // The host already applied the splash to its own campfires above; this call makes clients
        // do the same to theirs.
        if (suppressed > 0)
            Rpc(MethodName.SuppressCampfiresRemote, at, r, waterAmount, snowAmount);
        return suppressed;
    }

    /// <summary>
    /// A client splashes its own campfire visuals at once and sends the amounts capped at radius 8
    /// and 1.5. SubmitSuppress clamps the same way on the host.
    /// </summary>
    public void RequestSuppress(Vector3 at, float radius, float waterAmount, float snowAmount = 0f)
    {
        if (!at.IsFinite() || radius <= 0.1f || (waterAmount <= 0.001f && snowAmount <= 0.001f)) return;
        if (IsAuthority)
        {
            ServerSuppress(at, radius, waterAmount, snowAmount);
            return;
        }
        SuppressLocalCampfires(at, radius, waterAmount, snowAmount);
        RpcId(1L, MethodName.SubmitSuppress,
            at, Mathf.Min(radius, 8f), Mathf.Min(waterAmount, 1.5f), Mathf.Min(snowAmount, 1.5f));
    }

    #endregion

    #region Authority simulation

    /// <summary>
    /// Each step runs in order: cool preheat, advance pools, then advance fires, applying damage
    /// and queueing spread. Fires may be added or removed by chain reactions during the pass.
    /// </summary>
    private void StepAuthority(float dt)
    {
        if (_preheat.Count > 0)
        {
            List<TargetKey> cool = null;
            foreach ((TargetKey key, float heat) in _preheat)
            {
                // Example: a target holding 0.5 preheat drops to 0.4 after a 0.5 s step. Entries
                // at 0.01 or below are dropped after the loop.
                float next = heat - 0.2f * dt;
                if (next <= 0.01f) (cool ??= new List<TargetKey>()).Add(key);
                else _preheat[key] = next;
            }
            if (cool is not null) for (int i = 0; i < cool.Count; i++) _preheat.Remove(cool[i]);
        }
        if (_spots.Count == 0 && _spills.Count == 0) return;
        PhysicsDirectSpaceState3D space = GetSpace();

        if (_spills.Count > 0)
        {
            _scratchSpillRemove.Clear();
            foreach (FuelSpill spill in _spills.Values)
            {
                if (spill.Burning)
                {
                    // A pool with a linked fire is stepped through that fire; stepping it
                    // here too would double-consume the fuel.
                    if (spill.FireId > 0)
                    {
                        if (!_spots.ContainsKey(spill.FireId)) _scratchSpillRemove.Add(spill.Id);
                        continue;
                    }
                    Environment fuelEnv = SampleEnvironment(space, spill.Position, out bool fuelSheltered);
                    FireSpreadModel.StepResult fst = FireSpreadModel.StepFuelFire(
                        spill.StandaloneBurn, MathF.Max(spill.BurnCapacityLitres, 0.25f), fuelEnv, dt);
                    spill.StandaloneBurn = fst.State;
                    // Litres are derived from capacity and the fuel fraction. Example: a capacity
                    // of 2 with fuel at 0.4 leaves 0.8 litres; 0.02 or less ends the pool.
                    spill.Litres = MathF.Max(spill.BurnCapacityLitres, 0.25f) * fst.State.Fuel;
                    if (fst.Extinguished || spill.Litres <= 0.02f)
                        _scratchSpillRemove.Add(spill.Id);
                    else
                        BroadcastSpillUpdate(spill);
                    continue;
                }
                Environment env = SampleEnvironment(space, spill.Position, out _);
                // An unlit pool shrinks through the model, and its radius is recomputed from the
                // remaining litres.
                float next = FireSpreadModel.StepUnlitFuelSpill(spill.Litres, env, dt);
                if (next <= 0.02f)
                {
                    _scratchSpillRemove.Add(spill.Id);
                    continue;
                }
                spill.Litres = next;
                spill.Radius = FireSpreadModel.FuelSpillRadius(next);
                BroadcastSpillUpdate(spill);
            }
            for (int i = 0; i < _scratchSpillRemove.Count; i++)
            {
                int id = _scratchSpillRemove[i];
                // Only a pool that was burning leaves a scorch; an evaporated pool just
                // disappears.
                bool scorch = _spills.TryGetValue(id, out FuelSpill sp) && sp.Burning;
                _spills.Remove(id);
                RemoveLocalSpill(id, scorch);
                Rpc(MethodName.SpillRemoved, id, scorch);
            }
        }
        if (_spots.Count == 0) return;
        _scratchRemove.Clear();
        // Iterate a snapshot: blast/chain reactions may mutate during this pass.
        var snapshot = new List<ActiveFire>(_spots.Values);
        for (int idx = 0; idx < snapshot.Count; idx++)
        {
            ActiveFire f = snapshot[idx];
            // Skips fires already removed earlier in this pass, for example by a blast chain set
            // off from ApplyBurnDamage.
            if (!_spots.ContainsKey(f.Id)) continue;

            if (!TrySyncTargetPosition(f))
            {
                _scratchRemove.Add(f.Id);
                BroadcastExtinguish(f, quenched: false, steamStrength: 0f);
                continue;
            }

            // Shelter changes seldom; it is re-cast once per refresh interval.
            f.ShelterTimer -= dt;
            bool refresh = f.ShelterTimer <= 0f;
            if (refresh) f.ShelterTimer = ShelterRefreshInterval;
            // Between refreshes the cached flag is passed in, so SampleEnvironment skips the 25 m
            // upward ray.
            Environment env = SampleEnvironment(space, f.Position, out bool shel,
                refresh ? null : f.Sheltered);
            f.Sheltered = shel;
            // Pool fires burn through the fuel model with their own volume; all other fires use
            // their material's profile.
            FireSpreadModel.StepResult r = f.TargetKind == FireTargetKind.FuelSpill
                ? FireSpreadModel.StepFuelFire(f.State, f.FuelLitres, env, dt)
                : FireSpreadModel.StepFire(f.State, f.Material, env, dt);
            f.State = r.State;
            if (f.TargetKind == FireTargetKind.FuelSpill && _spills.TryGetValue((int)f.TargetId, out FuelSpill linked))
            {
                // Keeps the linked pool's litres equal to the fire's volume times its remaining
                // fuel fraction, so the pool visual shrinks as the fire burns.
                linked.Litres = f.FuelLitres * f.State.Fuel;
                BroadcastSpillUpdate(linked);
            }

            if (r.DamageDealt > 0f)
            {
                ApplyBurnDamage(f, r.DamageDealt);
                if (!_spots.ContainsKey(f.Id)) continue; // blast chain removed it
            }

            if (r.Extinguished)
            {
                // Burnt grass cells are remembered so spread skips them; a pool whose fire ends is
                // removed together with it.
                if (f.TargetKind == FireTargetKind.GroundGrass)
                    RememberBurnedGrass(f.TargetId);
                else if (f.TargetKind == FireTargetKind.FuelSpill
                         && _spills.Remove((int)f.TargetId))
                {
                    // A pool whose fire burns out leaves a fading scorch mark.
                    RemoveLocalSpill((int)f.TargetId, fadeScorch: true);
                    Rpc(MethodName.SpillRemoved, (int)f.TargetId, true);
                }
                _scratchRemove.Add(f.Id);
                BroadcastExtinguish(f, r.QuenchedByWaterOrSnow, r.SteamBurst);
            }
            else
            {
                BroadcastUpdateIfChanged(f);
                // The environment is cached so DrainSpreadQueue can spread later without sampling
                // again.
                f.LastEnv = env;
                // Only a real blaze spreads; the queue bounds the work per frame.
                if (f.State.Intensity > 0.28f)
                {
                    // Accumulated in seconds of being ablaze, capped.
                    f.SpreadOwed = MathF.Min(f.SpreadOwed + dt, MaxSpreadOwed);
                    // _spreadQueued keeps each fire in the queue at most once, while SpreadOwed
                    // keeps adding up for it. Example: two 0.5 s steps before it is served give
                    // 1.0 owed.
                    if (_spreadQueued.Add(f.Id)) _spreadQueue.Enqueue(f.Id);
                }
            }
        }

        foreach (int id in _scratchRemove) _spots.Remove(id);
    }

    /// <summary>
    /// Lit campfires heat nearby flammables. Scans only while a campfire is active.
    /// </summary>
    private void StepCampfireProximity(float dt)
    {
        if (_spots.Count >= MaxFires || CampfireFire.Active.Count == 0) return;

        for (int i = 0; i < CampfireFire.Active.Count; i++)
        {
            CampfireFire flame = CampfireFire.Active[i];
            if (!IsInstanceValid(flame) || !flame.IsInsideTree() || flame.LiveWarmthScale < 0.45f) continue;
            ServerTryIgniteNear(flame.GlobalPosition, 0.72f * flame.LiveWarmthScale * dt,
                CampfireHazardReach, allowGroundPatch: false, maxIgnitions: 1);
        }
    }

    /// <summary>
    /// Spread budget: burning sources enqueued each world fire step; drained with a
    /// time budget.
    /// </summary>
    private void DrainSpreadQueue()
    {
        if (_spreadQueue.Count == 0) return;
        long started = Stopwatch.GetTimestamp();
        PhysicsDirectSpaceState3D space = null;
        bool timed = false;
        while (_spreadQueue.Count > 0)
        {
            if (timed && Stopwatch.GetElapsedTime(started).TotalMilliseconds >= SpreadBudgetMs)
                break;
            int id = _spreadQueue.Dequeue();
            _spreadQueued.Remove(id);
            if (!_spots.TryGetValue(id, out ActiveFire source)) continue;
            float owed = source.SpreadOwed;
            source.SpreadOwed = 0f;
            // A fire that fell to 0.28 intensity or below, or a full cap, loses its owed time
            // without spreading.
            if (_spots.Count >= MaxFires || source.State.Intensity <= 0.28f || owed <= 0f) continue;
            space ??= GetSpace();
            SpreadFrom(source, space, source.LastEnv, owed);
            timed = true;
        }
    }

    /// <summary>
    /// Transfers heat from one burning target to nearby flammables and grass cells.
    /// Bounded by <see cref="MaxFires"/>.
    /// </summary>
    private void SpreadFrom(ActiveFire source, PhysicsDirectSpaceState3D space,
        in Environment sourceEnv, float dt)
    {
        bool sourceFuel = source.TargetKind == FireTargetKind.FuelSpill;
        FireSpreadModel.Flammability spec = sourceFuel
            ? FireSpreadModel.FuelSpillProfile
            : FireSpreadModel.ProfileOf(source.Material);
        FireWind.Reading wind = FireWind.CurrentAt(source.Position, 1f);
        float reach = spec.SpreadReach * 1.9f;
        // Nearby liquid spills ignite while this source still has real heat.
        if (_spills.Count > 0)
            ServerIgniteSpillsNear(source.Position, Mathf.Min(spec.SpreadReach * 0.75f, 3.6f));
        _scratchCandidates.Clear();
        GatherFlammableCandidates(source.Position, reach, _scratchCandidates);
        for (int i = 0; i < _scratchCandidates.Count && _spots.Count < MaxFires; i++)
        {
            (TargetKey key, Vector3 pos, MaterialKind material, float scale) = _scratchCandidates[i];
            // The source never heats its own target.
            if (key == new TargetKey(source.TargetKind, source.TargetId)) continue;
            if (IsTargetBurning(key)) continue;
            if (HasNearbyFire(pos, MinFireSpacing)) continue;
            float cover = MeasureFirebreakCover(
                space,
                source.Position + Vector3.Up * 0.55f,
                pos + Vector3.Up * 0.55f);
            float transfer = sourceFuel
                ? FireSpreadModel.ComputeFuelHeatTransfer(source.Position,
                    source.State.Intensity, source.State.Dampness, source.State.SnowLoad,
                    pos, wind.Direction, wind.Speed, cover)
                : FireSpreadModel.ComputeHeatTransfer(source.Position, source.Material,
                    source.State.Intensity, source.State.Dampness, source.State.SnowLoad,
                    pos, wind.Direction, wind.Speed, cover);
            // Transfers of 0.02 or less are ignored, so faint or fully blocked sources store no
            // preheat.
            if (transfer <= 0.02f) continue;
            // Water between source and target blocks the transfer.
            if (FireSpreadModel.WaterAlong(source.Position, pos, _waterAt) >= 0.5f) continue;
            Environment e = SampleEnvironment(space, pos, out _);
            Environment shoreEnv = WithShore(in e, pos);
            float threshold = FireSpreadModel.EffectiveIgnitionThreshold(material, shoreEnv);
            if (float.IsPositiveInfinity(threshold)) continue;
            float heat = _preheat.GetValueOrDefault(key) + transfer * dt;
            if (heat >= threshold)
            {
                _preheat.Remove(key);
                // Fires started by spread begin at 0.25 intensity, lower than the 0.42 used by
                // heat pulses.
                ServerIgniteSpot(pos, material, key.Kind, key.Id, scale, 0.25f);
            }
            else
            {
                _preheat[key] = heat;
            }
        }

        // Grass cells around the source.
        if (_spots.Count < MaxFires && WorldRuntime.Current is { } world)
            SpreadToAdjacentGrass(source, sourceFuel, spec, wind, space, world, dt);

        // Runs after the grass pass, so an ember's nested heat pulse reuses the scratch list only
        // once that list is no longer needed.
        ThrowEmbers(source, wind, dt);
    }

    private void ThrowEmbers(ActiveFire source, in FireWind.Reading wind, float dt)
    {
        // An ember lands only when a random roll beats the model's chance. A calm wind with almost
        // no horizontal direction throws none.
        float chance = FireSpreadModel.EmberChance(source.State.Intensity, wind.Speed, dt);
        if (chance <= 0f || _spots.Count >= MaxFires || GD.Randf() >= chance) return;
        Vector3 downWind = new(wind.Direction.X, 0f, wind.Direction.Z);
        if (downWind.LengthSquared() < 0.01f) return;
        downWind = downWind.Normalized();
        Vector3 side = new(-downWind.Z, 0f, downWind.X);
        float wr = Mathf.Min(FireSpreadModel.WindDrive(wind.Speed), 1f);
        // Mild breeze throws short-range embers; strong wind adds the long leap.
        float dist = Mathf.Lerp(4f, 12f, GD.Randf()) * wr;
        float side01 = (float)GD.RandRange(-1.5, 1.5);
        Vector3 at = SnapToGround(source.Position + downWind * dist + side * side01);
        // The ember lands as a small heat pulse of 1.6 within 1 m, which may light the bare ground
        // if nothing else catches.
        ServerTryIgniteNear(at, EmberHeat * 1f, radius: 1f, allowGroundPatch: true, maxIgnitions: 1);
    }

    /// <summary>
    /// Shore wetness replaces the surface wetness only when it is wetter.
    /// </summary>
    private Environment WithShore(in Environment env, Vector3 at)
    {
        float shore = FireSpreadModel.ShoreWetness(at, _waterAt);
        return shore > env.SurfaceWetness ? env with { SurfaceWetness = shore } : env;
    }

    /// <summary>
    /// Surface water at a world XZ, for <see cref="FireSpreadModel.WaterAlong"/>: 1 where
    /// the column is underwater, otherwise the water bed value.
    /// </summary>
    private static float WaterAt(float x, float z)
    {
        WorldRuntime w = WorldRuntime.Current;
        if (w is null) return 0f;
        return w.Field.IsUnderwater(x, z) ? 1f : w.Field.WaterBed(x, z);
    }

    /// <summary>
    /// Probes nine points: six at 2 m (ahead, two forward diagonals, both sides and behind) and
    /// three ahead at a reach of 2.5–3.6 m. Each probe names its grass cell, which is heated if it
    /// has enough grass and no water or firebreak blocks it.
    /// </summary>
    private void SpreadToAdjacentGrass(ActiveFire source, bool sourceFuel,
        in FireSpreadModel.Flammability spec, in FireWind.Reading wind,
        PhysicsDirectSpaceState3D space, WorldRuntime world, float dt)
    {
        Vector3 along = wind.Direction.LengthSquared() > 0.01f
            ? wind.Direction.Normalized() : Vector3.Forward;
        Vector3 across = new(-along.Z, 0f, along.X);
        float gap = 2f;
        float reach = Mathf.Clamp(spec.SpreadReach * 0.56f, 2.5f, 3.6f);
        // A forward fan keeps spread source-relative.
        Vector3[] probes =
        {
            source.Position + along * gap,
            source.Position + (along + across * 0.75f).Normalized() * gap,
            source.Position + (along - across * 0.75f).Normalized() * gap,
            source.Position + across * gap,
            source.Position - across * gap,
            source.Position - along * gap,
            source.Position + along * reach,
            source.Position + (along + across * 0.55f).Normalized() * reach,
            source.Position + (along - across * 0.55f).Normalized() * reach
        };
        // One weights buffer on the stack is shared by every probe's biome sample, so the loop
        // does not allocate.
        Span<float> weights = stackalloc float[15];
        for (int p = 0; p < probes.Length && _spots.Count < MaxFires; p++)
        {
            float x = (float)probes[p].X;
            float z = (float)probes[p].Z;
            long cell = GrassCellId(x, z);
            if (_burnedGrassCells.Contains(cell)) continue;
            TargetKey key = new(FireTargetKind.GroundGrass, cell);
            if (IsTargetBurning(key)) continue;
            // Heat and ignition use the cell centre rather than the probe point, so every probe
            // landing in one cell targets the same spot.
            float cx = (MathF.Floor(x / GrassCellSize) + 0.5f) * GrassCellSize;
            float cz = (MathF.Floor(z / GrassCellSize) + 0.5f) * GrassCellSize;
            float y = world.Surface.Height(cx, cz);
            if (!float.IsFinite(y)) continue;
            Vector3 cellPos = new(cx, y, cz);
            if (HasNearbyFire(cellPos, MinFireSpacing)) continue;
            (float grass, float dryness) = SampleGrassAt(world.Surface, cx, cz, weights);
            // Cells with grass density below 4 carry no grass fuel.
            if (grass < 4f) continue;
            float cover = MeasureFirebreakCover(
                space,
                source.Position + Vector3.Up * 0.35f,
                cellPos + Vector3.Up * 0.35f);
            float transfer = sourceFuel
                ? FireSpreadModel.ComputeFuelHeatTransfer(source.Position,
                    source.State.Intensity, source.State.Dampness, source.State.SnowLoad,
                    cellPos, wind.Direction, wind.Speed, cover)
                : FireSpreadModel.ComputeHeatTransfer(source.Position, source.Material,
                    source.State.Intensity, source.State.Dampness, source.State.SnowLoad,
                    cellPos, wind.Direction, wind.Speed, cover);
            // Grass needs more than 0.04 transfer, a higher floor than the 0.02 used for placed
            // targets.
            if (transfer <= 0.04f) continue;
            // Water between the two blocks this cell's ignition heat.
            if (FireSpreadModel.WaterAlong(source.Position, cellPos, _waterAt) >= 0.5f) continue;
            // Shore wetness counts as ground wetness for the cell.
            Environment env = SampleEnvironment(space, cellPos, out _);
            Environment groundEnv = WithShore(in env, cellPos);
            // The threshold depends on grass density and dryness as well as on the shore-adjusted
            // environment.
            float threshold = FireSpreadModel.GrassIgnitionThreshold(grass, dryness, groundEnv);
            if (float.IsPositiveInfinity(threshold)) continue;
            float heat = _preheat.GetValueOrDefault(key) + transfer * dt;
            if (heat >= threshold)
            {
                _preheat.Remove(key);
                ServerIgniteSpot(cellPos, MaterialKind.Brush, FireTargetKind.GroundGrass, cell, 0.78f, 0.36f);
            }
            else
                _preheat[key] = heat;
        }
    }

    /// <summary>
    /// Returns zero grass in clearings, near monoliths, on camp footprints and on tarmac. Otherwise
    /// density comes from the biome blend, thinned by civil clearance, water bed, camp and airfield
    /// factors. Dryness is cured × 2.5 clamped to 0–1, so cured 0.2 gives 0.5.
    /// </summary>
    private static (float Grass, float Dryness) SampleGrassAt(TerrainSurface surface,
        float x, float z, Span<float> weights)
    {
        // Clearings, monoliths, camps and airstrips carry no grass fuel.
        if (Zalteno.Core.World.Foliage.FoliageClearings.Covers(x, z)
            || Zalteno.Core.World.Landmarks.MonolithSites.Covers(surface.Field, x, z, 0.4f)
            || Zalteno.Core.World.Landmarks.CampSites.CoversCampFootprint(surface.Field, x, z)
            || Zalteno.Core.World.Landmarks.AirfieldSites.OnTarmac(surface.Field, x, z))
            return (0f, 0f);

        TerrainSample s = surface.Sample(x, z);
        // The slope uses height differences across a 4 m span on each axis.
        float dx = surface.Height(x + 2f, z) - surface.Height(x - 2f, z);
        float dz = surface.Height(x, z + 2f) - surface.Height(x, z - 2f);
        float slope = TerrainField.SlopeFromDeltas(dx, dz, 4f);
        int seed = surface.Field.JitterSeed;
        BiomeTable.Jitter jitter = BiomeTable.Sample(seed, x, z);
        BiomeTable.Weights(s.Height, s.Temperature, s.Moisture, slope, jitter, weights);
        float g = GrassProfiles.Blend(weights, s.Height, slope).Density;
        g *= 1f - surface.Field.Civil.Clearance(x, z, 0f, false);
        g *= 1f - surface.Field.WaterBed(x, z);
        g *= CampSites.GrassFactor(surface.Field, x, z);
        g *= AirfieldSites.GrassFactor(surface.Field, x, z);
        if (g < 4f) return (0f, 0f);
        BiomeTable.Biome biome = GrassProfiles.PickBiome(weights, seed, x, z,
            WorldSeed.ToUnit(WorldSeed.Hash(seed, (int)MathF.Floor(x), (int)MathF.Floor(z))));
        float cured = GrassProfiles.Dryness(seed, x, z) * MathF.Max(GrassProfiles.DryAmount(biome), 0.15f);
        return (g, Mathf.Clamp(cured * 2.5f, 0f, 1f));
    }

    /// <summary>
    /// The column goes in the high 32 bits and the row in the low 32. The uint cast stops a
    /// negative row from sign-extending over the column. Example: cx = −1 and cz = 2 give
    /// 0xFFFFFFFF00000002.
    /// </summary>
    private static long GrassCellId(float x, float z)
    {
        int cx = Mathf.FloorToInt(x / GrassCellSize);
        int cz = Mathf.FloorToInt(z / GrassCellSize);
        return ((long)cx << 32) | (uint)cz;
    }

    /// <summary>
    /// Keeps at most 512 burnt cells, dropping the oldest first. Adding a cell that is already
    /// remembered changes nothing.
    /// </summary>
    private void RememberBurnedGrass(long cellId)
    {
        if (!_burnedGrassCells.Add(cellId)) return;
        _burnedGrassOrder.Enqueue(cellId);
        while (_burnedGrassOrder.Count > MaxBurnedGrassCells)
            _burnedGrassCells.Remove(_burnedGrassOrder.Dequeue());
    }

    /// <summary>
    /// Keeps burn damage aligned with where the flame visually sits on a lying trunk.
    /// Returns false when the target no longer exists and the fire should die.
    /// </summary>
    private bool TrySyncTargetPosition(ActiveFire fire)
    {
        switch (fire.TargetKind)
        {
            case FireTargetKind.BuildPiece:
                var build = BuildField.Current;
                if (build is not null)
                {
                    if (!build.TryGetRecord((int)fire.TargetId, out BuildRecord rec)) return false;
                    var def = ItemDatabase.Has(rec.ItemId) ? ItemDatabase.Get(rec.ItemId) : null;
                    var size = def is not null ? def.WorldSize : Vector3.One;
                    fire.Position = rec.Position + Vector3.Up * MathF.Min((float)size.Y * 0.35f, 0.9f);
                }
                break;
            case FireTargetKind.Tree:
                var fell = FellField.Current;
                var pid = TreeId.FromPacked(fire.TargetId);
                if (fell is not null && fell.IsFelled(pid))
                {
                    var trunk = fell.FallenTrunk(pid);
                    if (trunk is not null && IsInstanceValid(trunk))
                    {
                        fire.TargetKind = FireTargetKind.FallenTrunk;
                        fire.Position = trunk.PointAlong(0.45f);
                    }
                    else return false;
                }
                break;
            case FireTargetKind.FallenTrunk:
                var fellT = FellField.Current;
                if (fellT is not null)
                {
                    var trunk = fellT.FallenTrunk(TreeId.FromPacked(fire.TargetId));
                    if (trunk is null || !IsInstanceValid(trunk) || !trunk.IsInsideTree()) return false;
                    fire.Position = trunk.PointAlong(0.45f);
                }
                break;
            case FireTargetKind.TownPiece:
                TownDamageField town = TownDamageField.Current;
                if (town is not null && town.IsDown(fire.TargetId)) return false;
                break;
            case FireTargetKind.Furniture:
                FurnitureField furn = FurnitureField.Current;
                if (furn is not null && furn.IsBroken(fire.TargetId)) return false;
                break;
        }
        return true;
    }

    /// <summary>Converts accumulated burn damage into authoritative damage on the target.</summary>
    private void ApplyBurnDamage(ActiveFire fire, float damage)
    {
        fire.AccumulatedDamage += damage;
        if (fire.AccumulatedDamage < 2.5f) return;
        float chunk = fire.AccumulatedDamage;
        fire.AccumulatedDamage = 0f;
        switch (fire.TargetKind)
        {
            case FireTargetKind.BuildPiece:
                BuildField.Current?.ServerDamagePiece((int)fire.TargetId, chunk, 0L);
                break;
            case FireTargetKind.Tree:
                var fell = FellField.Current;
                if (fell is not null)
                {
                    var world = WorldRuntime.Current;
                    if (world is not null)
                    {
                        TreeId id = TreeId.FromPacked(fire.TargetId);
                        if (TreeIndex.At(world.Surface, id, 1f, out TreePlacement place, fell.Ledger))
                        {
                            // Same path a blast uses.
                            fell.ServerBlastTree(place, chunk, fire.Position - Vector3.Right);
                        }
                    }
                }
                break;
            case FireTargetKind.FallenTrunk:
                var fellTrunk = FellField.Current;
                if (fellTrunk is not null)
                {
                    FallingTree trunk = fellTrunk.FallenTrunk(TreeId.FromPacked(fire.TargetId));
                    if (trunk is not null) fellTrunk.ServerBlastTrunk(trunk, chunk);
                }
                break;
            case FireTargetKind.TownPiece:
                TownDamageField.Current?.ServerDamage(fire.TargetId, chunk, 0L);
                break;
            case FireTargetKind.Furniture:
                FurnitureField.Current?.ServerDamage(fire.TargetId, chunk, 0L);
                break;
            case FireTargetKind.GroundBrush:
            case FireTargetKind.GroundGrass:
            case FireTargetKind.FuelSpill:
                BushCutField cuts = BushCutField.Current;
                // Ground, grass and pool fires damage bush cuts around the fire with EmberHeat ×
                // Scale, and the callback returns the flushed chunk.
                cuts?.ServerBlast(fire.Position, EmberHeat * fire.Scale, _ => chunk);
                break;
        }
    }

    /// <summary>
    /// Collects candidates from five sources: build pieces, standing trees, fallen trunks, town
    /// pieces and furniture, plus wild fuel when the radius is 12 m or less. Each entry carries its
    /// target key, heat point, material and flame scale. Burning, spacing and thresholds are
    /// checked by the caller.
    /// </summary>
    private void GatherFlammableCandidates(Vector3 centre, float radius,
        List<(TargetKey, Vector3, MaterialKind, float)> into)
    {
        float rSq = radius * radius;
        BuildField build = BuildField.Current;
        if (build is not null)
        {
            foreach ((int id, BuildRecord rec) in build.RecordsById)
            {
                // A lit campfire is heat, not spreading fuel.
                if (rec.ItemId == "campfire") continue;
                if (!ItemDatabase.Has(rec.ItemId)) continue;
                var def = ItemDatabase.Get(rec.ItemId);
                MaterialKind mat = Breakage.OfPiece(def);
                if (!FireSpreadModel.IsFlammable(mat)) continue;
                Vector3 at = rec.Position + Vector3.Up * MathF.Min((float)def.WorldSize.Y * 0.35f, 0.9f);
                if (at.DistanceSquaredTo(centre) > rSq) continue;
                // Flame scale is 0.45 × the larger of width and height, clamped to 0.75–1.65.
                float scale = Mathf.Clamp((float)Mathf.Max(def.WorldSize.X, def.WorldSize.Y) * 0.45f,
                    0.75f, 1.65f);
                into.Add((new TargetKey(FireTargetKind.BuildPiece, id), at, mat, scale));
            }
        }
        var fell = FellField.Current;
        if (fell is not null)
        {
            _scratchTrees.Clear();
            fell.TreesWithin(centre, radius, _scratchTrees);
            for (int i = 0; i < _scratchTrees.Count; i++)
            {
                TreePlacement p = _scratchTrees[i];
                if (fell.IsFelled(p.Id)) continue;
                MaterialKind mat = TreeProfiles.MaterialOf(p.MeshIndex, p.Stage);
                if (!FireSpreadModel.IsFlammable(mat)) continue;
                // Trees take heat at 16% of their height, at most 1.4 m up, and get flame scale
                // 0.11 × height, clamped to 0.85–1.95.
                Vector3 at = p.Position + Vector3.Up * MathF.Min(p.Height * 0.16f, 1.4f);
                float scale = Mathf.Clamp(p.Height * 0.11f, 0.85f, 1.95f);
                into.Add((new TargetKey(FireTargetKind.Tree, (long)p.Id.Packed), at, mat, scale));
            }
            IReadOnlyList<FallingTree> trunks = fell.Fallen;
            for (int i = 0; i < trunks.Count; i++)
            {
                FallingTree trunk = trunks[i];
                if (!IsInstanceValid(trunk) || !trunk.IsInsideTree()) continue;
                Vector3 at = trunk.PointAlong(0.45f);
                if (at.DistanceSquaredTo(centre) > rSq) continue;
                MaterialKind mat = TreeProfiles.MaterialOf(trunk.Placement.MeshIndex, trunk.Placement.Stage);
                into.Add((new TargetKey(FireTargetKind.FallenTrunk, (long)trunk.Id.Packed), at, mat, 1.15f));
            }
        }
        TownDamageField town = TownDamageField.Current;
        if (town is not null)
        {
            _scratchTown.Clear();
            town.PiecesWithin(centre, radius, _scratchTown);
            for (int i = 0; i < _scratchTown.Count; i++)
            {
                (long key, Vector3 at, float a) = _scratchTown[i];
                if (town.IsDown(key)) continue;
                if (!TownDamageField.TryPiece(key, out SettlementBuilding _, out PiecePlacement _, out ItemDefinition def)) continue;
                MaterialKind mat = Breakage.OfPiece(def);
                if (!FireSpreadModel.IsFlammable(mat)) continue;
                float scale = Mathf.Clamp(a * 0.85f, 0.8f, 1.5f);
                into.Add((new TargetKey(FireTargetKind.TownPiece, key), at, mat, scale));
            }
        }
        FurnitureField furn = FurnitureField.Current;
        if (furn is not null)
        {
            _scratchFurniture.Clear();
            furn.PiecesWithin(centre, radius, _scratchFurniture);
            for (int i = 0; i < _scratchFurniture.Count; i++)
            {
                (long key, Vector3 at, float a) = _scratchFurniture[i];
                // Furniture always counts as MaterialKind.Furniture and is not checked with
                // IsFlammable here; ServerIgniteSpot rejects it later if that material cannot
                // burn.
                float scale = Mathf.Clamp(a * 1.1f, 0.65f, 1.2f);
                into.Add((new TargetKey(FireTargetKind.Furniture, key), at, MaterialKind.Furniture, scale));
            }
        }
        // Wild brush, ferns, reeds and flowers: flammable, but not placed game objects,
        // so the maps above never see them.
        WorldRuntime world = WorldRuntime.Current;
        if (world is not null && radius <= 12f)
        {
            WildFuel wild = WildFuelAround(world, centre, radius);
            for (int i = 0; i < wild.Items.Count; i++)
            {
                (TargetKey key, Vector3 at, MaterialKind mat, float scale, bool byCell) = wild.Items[i];
                // Brush keyed by cell is skipped once that cell is cut; berry bushes keep their
                // own ids and are never skipped here.
                if (byCell && BushCuts.IsCut(key.Id)) continue;
                into.Add((key, at, mat, scale));
            }
        }
    }

    /// <summary>
    /// Wild fuel around a point: scattered brush, ferns, reeds, flowers and deadwood,
    /// berry bushes, and ground cover. Cached per (point, radius) for a short time.
    /// </summary>
    private sealed class WildFuel
    {
        /// <summary>
        /// Seconds of engine time when this entry was built, compared with WildFuelKeepSeconds.
        /// </summary>
        public double BuiltAt;
        public readonly List<(TargetKey key, Vector3 at, MaterialKind mat, float scale, bool byCell)> Items = new();
    }

    /// <summary>
    /// The cache key is the exact centre and radius, so only repeated queries from the same point
    /// reuse it, such as a fire that has not moved. The entry is stored before filling, which is
    /// done within this call.
    /// </summary>
    private WildFuel WildFuelAround(WorldRuntime world, Vector3 centre, float radius)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        if (_wildFuel.TryGetValue((centre, radius), out WildFuel cached)
            && now - cached.BuiltAt < WildFuelKeepSeconds)
            return cached;
        if (_wildFuel.Count >= MaxWildFuelEntries) _wildFuel.Clear();

        var fuel = new WildFuel { BuiltAt = now };
        _wildFuel[(centre, radius)] = fuel;
        float rSq = radius * radius;

        // The scatter window snaps outward to a 2.5 m grid. Example: centre X 7 with radius 3
        // gives columns 1 to 4, a window from 2.5 m that is 10 m wide.
        int loX = Mathf.FloorToInt((centre.X - radius) / 2.5);
        int loZ = Mathf.FloorToInt((centre.Z - radius) / 2.5);
        int hiX = Mathf.FloorToInt((centre.X + radius) / 2.5);
        int hiZ = Mathf.FloorToInt((centre.Z + radius) / 2.5);
        var window = new Rect2(loX * 2.5f, loZ * 2.5f,
            (hiX - loX + 1) * 2.5f, (hiZ - loZ + 1) * 2.5f);
        foreach (PropGroup g in PropScatter.Build(
                     world.Surface,
                     window,
                     1f,
                     FellField.Current?.Ledger ?? TreeLedger.Empty).Groups)
        {
            bool ground = PropMaterial.IsBush(g.MeshIndex) || PropMaterial.IsFern(g.MeshIndex)
                || PropMaterial.IsReed(g.MeshIndex) || PropMaterial.IsFlower(g.MeshIndex);
            bool deadwood = PropMaterial.IsDeadwood(g.MeshIndex) || PropMaterial.IsLog(g.MeshIndex);
            // Only bushes, ferns, reeds, flowers, deadwood and logs are kept. Deadwood and logs
            // burn as Timber, the rest as Brush.
            if (!ground && !deadwood) continue;
            var brush = deadwood ? MaterialKind.Timber : MaterialKind.Brush;

            for (int i = 0; i < g.Count; i++)
            {
                // Each instance takes 20 floats of the buffer. The three read below give its
                // position, raised 0.15 m, and one more gives the scale.
                int o = i * 20;
                Vector3 at = new(g.Buffer[o + 3], g.Buffer[o + 7] + 0.15f, g.Buffer[o + 11]);
                if (at.DistanceSquaredTo(centre) > rSq) continue;
                long id = BushCuts.IdAt((float)at.X, (float)at.Z);
                float scale = PropMaterial.IsFern(g.MeshIndex)
                    ? Mathf.Clamp(g.Buffer[o + 16] * 0.5f, 0.65f, 1.05f)
                    : Mathf.Clamp(g.Buffer[o + 16] * 0.65f, 0.7f, 1.35f);
                fuel.Items.Add((new TargetKey(FireTargetKind.GroundBrush, id), at, brush, scale, true));
            }
        }
        // Berry bushes burn too.
        _scratchBerries.Clear();
        BerryBushes.Near(world.Surface.Field, (float)centre.X, (float)centre.Z, radius, _scratchBerries);
        for (int i = 0; i < _scratchBerries.Count; i++)
        {
            Vector3 at = _scratchBerries[i].Position + Vector3.Up * 0.15f;
            if (at.DistanceSquaredTo(centre) > rSq) continue;
            fuel.Items.Add((new TargetKey(FireTargetKind.GroundBrush, (long)_scratchBerries[i].Id.Packed),
                at, MaterialKind.Brush, 0.9f, false));
        }
        // Ground cover within a smaller radius.
        if (radius <= 9.5f)
        {
            var burnRect = new Rect2(centre.X - radius, centre.Z - radius, radius * 2f, radius * 2f);
            foreach (PropGroup g in GroundCover.Build(world.Surface, burnRect, 1f).Groups)
            {
                if (g.MeshIndex < 31 || g.MeshIndex > 38) continue;
                for (int i = 0; i < g.Count; i++)
                {
                    int o = i * 20;
                    Vector3 at = new(g.Buffer[o + 3], g.Buffer[o + 7] + 0.1f, g.Buffer[o + 11]);
                    if (at.DistanceSquaredTo(centre) > rSq) continue;
                    long id = BushCuts.IdAt((float)at.X, (float)at.Z);
                    fuel.Items.Add((new TargetKey(FireTargetKind.GroundBrush, id),
                        at, MaterialKind.Brush, 0.72f, true));
                }
            }
        }
        return fuel;
    }

    #endregion

    #region Environment

    /// <summary>Samples weather + shelter at a world point for the spread model.</summary>
    public static Environment SampleEnvironment(PhysicsDirectSpaceState3D space, Vector3 worldPos,
        out bool sheltered, bool? cachedSheltered = null)
    {
        float rain = 0f, snow = 0f, snowCover = 0f, wet = 0f, wind = 0f;
        WeatherManager wm = WeatherManager.Instance;
        if (wm is not null)
        {
            WeatherSample ws = wm.SampleAt(worldPos);
            rain = WeatherManager.RainIntensity(ws);
            snow = WeatherManager.SnowIntensity(ws);
            snowCover = wm.SnowCover;
            wet = wm.SurfaceWetness;
            wind = ws.WindSpeed * (1f + wm.LiveGust * 0.4f);
        }
        if (cachedSheltered.HasValue) { sheltered = cachedSheltered.Value; }
        else if (space is not null)
        {
            Vector3 from = worldPos + Vector3.Up * 0.45f;
            sheltered = Rays.Cast(space, from, from + Vector3.Up * 25f,
                FireField.ShelterMask).Collided;
        }
        else { sheltered = false; }
        // Standing water depth just above the point.
        float depth = 0f;
        // Water depth is sampled 0.12 m above the point, so a target resting on a water surface
        // still registers depth.
        var w = WaterVolume.SampleAt(space, worldPos + Vector3.Up * 0.12f);
        if (w.HasWater) depth = MathF.Max(0f, w.DepthAt((float)worldPos.Y));
        return new Environment(rain, snow, snowCover, wet, wind, sheltered, depth);
    }

    /// <summary>
    /// Returns 1 for a clear path, for points less than 0.6 m apart, or when the hit is within 0.65
    /// m of the target. A flammable build piece in the way returns 0.55; any other obstacle returns
    /// 0.05.
    /// </summary>
    private static float MeasureFirebreakCover(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to)
    {
        if (space is null || from.DistanceSquaredTo(to) < 0.36f) return 1f;
        // A hit close to the target does not count as a firebreak.
        RayHit hit = Rays.Cast(space, from, to, FirebreakMask, default(Rid), false);
        if (!hit.Collided) return 1f;
        Vector3 at = hit.Position;
        if (at.DistanceTo(to) <= 0.65f) return 1f;
        BuildField build = BuildField.Current;
        if (build is not null && build.TryResolveCollider(hit.Collider, hit.Shape, out _, out BuildRecord rec)
            && ItemDatabase.Has(rec.ItemId))
        {
            var def = ItemDatabase.Get(rec.ItemId);
            MaterialKind mat = Breakage.OfPiece(def);
            return FireSpreadModel.IsFlammable(mat) ? 0.55f : 0.05f;
        }
        return 0.05f;
    }

    #endregion

    /// <summary>
    /// A linear scan over live fires, which stays small because of MaxFires.
    /// </summary>
    private bool IsTargetBurning(TargetKey key)
    {
        foreach (ActiveFire f in _spots.Values)
            if (f.TargetKind == key.Kind && f.TargetId == key.Id) return true;
        return false;
    }

    /// <summary>
    /// Uses full 3D distance, so fires at different heights, such as in a tree and on the ground,
    /// can sit closer horizontally.
    /// </summary>
    private bool HasNearbyFire(Vector3 pos, float minSpacing)
    {
        float spacingSq = minSpacing * minSpacing;
        foreach (ActiveFire f in _spots.Values)
            if (f.Position.DistanceSquaredTo(pos) < spacingSq) return true;
        return false;
    }

    /// <summary>
    /// Leaves the point unchanged when no world is running or the height is not finite.
    /// </summary>
    private static Vector3 SnapToGround(Vector3 pos)
    {
        WorldRuntime world = WorldRuntime.Current;
        if (world is not null)
        {
            float h = world.HeightAt((float)pos.X, (float)pos.Z);
            if (float.IsFinite(h)) return new Vector3(pos.X, h, pos.Z);
        }
        return pos;
    }

    /// <summary>A brush fire resting on the ground gets a coal bed.</summary>
    internal static bool HasCoalBed(Vector3 pos, MaterialKind material)
    {
        // Only brush fires can have a coal bed. With no world, or no finite ground height, the
        // fire is treated as resting on the ground.
        if (material != MaterialKind.Brush) return false;
        var world = WorldRuntime.Current;
        if (world is null) return true;
        float ground = world.HeightAt((float)pos.X, (float)pos.Z);
        return !float.IsFinite(ground) || Mathf.Abs((float)pos.Y - ground) <= OnGroundReach;
    }

    /// <summary>
    /// Returns null while the world root is missing or outside the tree; callers then skip rays and
    /// treat points as unsheltered.
    /// </summary>
    private PhysicsDirectSpaceState3D GetSpace()
    {
        Node3D root = Session.WorldRoot;
        if (root is null || !IsInstanceValid(root) || !root.IsInsideTree()) return null;
        return root.GetWorld3D()?.DirectSpaceState;
    }

    /// <summary>
    /// Falls back to this node, so effects can still be parented before the world root exists.
    /// </summary>
    private Node GetEffectParent()
    {
        Node3D root = Session.WorldRoot;
        if (root is null || !IsInstanceValid(root) || !root.IsInsideTree()) return this;
        return root;
    }

    /// <summary>
    /// Static, so clients can splash their own campfire visuals. Each one gets 40% of the water and
    /// snow at the edge and 100% at the centre.
    /// </summary>
    private static int SuppressLocalCampfires(Vector3 at, float radius, float waterAmount, float snowAmount)
    {
        float rSq = radius * radius;
        int n = 0;
        for (int i = CampfireFire.Active.Count - 1; i >= 0; i--)
        {
            CampfireFire cf = CampfireFire.Active[i];
            if (!IsInstanceValid(cf) || !cf.IsInsideTree()) continue;
            float dsq = (float)cf.GlobalPosition.DistanceSquaredTo(at);
            if (dsq > rSq) continue;
            float eff = 1f - MathF.Sqrt(dsq) / MathF.Max(radius, 0.1f);
            float amp = 0.4f + 0.6f * eff;
            cf.ApplySuppression(waterAmount * amp, snowAmount * amp);
            n++;
        }
        return n;
    }

    #region Replicated convergence helpers

    /// <summary>
    /// Safe to call again for the same id: an existing visual is updated instead of a second one
    /// being created.
    /// </summary>
    private void SpawnLocalVisual(int id, Vector3 pos, MaterialKind material, float scale,
        float intensity, float dampness, float snowLoad)
    {
        if (_visuals.TryGetValue(id, out FireSpotVisual existing) && IsInstanceValid(existing))
        {
            existing.ApplyState(pos, intensity, dampness, snowLoad);
            return;
        }
        bool lightCapped = _visuals.Count < MaxLightedSpots;
        FireSpotVisual v = FireSpotVisual.Create(id, pos, material, scale,
            intensity, dampness, snowLoad, lightCapped, HasCoalBed(pos, material));
        GetEffectParent().AddChild(v);
        _visuals[id] = v;
    }

    /// <summary>
    /// Steam appears at the visual's own position when it still exists, or else at the position
    /// given.
    /// </summary>
    private void RemoveLocalVisual(int id, Vector3 fallbackPos, bool quenched, float steamStrength)
    {
        Vector3 at = fallbackPos;
        if (_visuals.Remove(id, out FireSpotVisual v) && IsInstanceValid(v))
        {
            at = v.IsInsideTree() ? v.GlobalPosition : v.Position;
            v.FadeOutAndFree();
        }
        if (quenched && steamStrength > 0.05f)
            FireSpotVisual.SpawnSteamPuff(GetEffectParent(), at, steamStrength);
    }

    /// <summary>
    /// Sends only when intensity changes by more than 0.06, dampness or snow by more than 0.08, or
    /// position by more than 0.3 m, unless forced. The host's own visual is updated the same way.
    /// </summary>
    private void BroadcastUpdateIfChanged(ActiveFire f, bool force = false)
    {
        // Only replicate on meaningful change.
        const float UpdateEps = 0.06f;
        const float PosEps = 0.3f;
        if (!force && MathF.Abs(f.State.Intensity - f.LastSentIntensity) <= UpdateEps
            && MathF.Abs(f.State.Dampness - f.LastSentDampness) <= 0.08f
            && MathF.Abs(f.State.SnowLoad - f.LastSentSnow) <= 0.08f
            && f.Position.DistanceSquaredTo(f.LastSentPos) <= PosEps * PosEps) return;
        f.LastSentIntensity = f.State.Intensity;
        f.LastSentDampness = f.State.Dampness;
        f.LastSentSnow = f.State.SnowLoad;
        f.LastSentPos = f.Position;
        if (_visuals.TryGetValue(f.Id, out FireSpotVisual v) && IsInstanceValid(v))
            v.ApplyState(f.Position, f.State.Intensity, f.State.Dampness, f.State.SnowLoad);
        Rpc(MethodName.FireUpdated, f.Id, f.Position, f.State.Intensity, f.State.Dampness, f.State.SnowLoad);
    }

    private void SpawnLocalSpill(int id, Vector3 pos, Vector3 normal, float litres, float radius, bool burning)
    {
        if (_spillVisuals.TryGetValue(id, out FuelSpillVisual existing) && IsInstanceValid(existing))
        {
            existing.ApplyState(litres, radius, burning);
            return;
        }
        var v = FuelSpillVisual.Create(id, pos, normal, litres, radius, burning);
        GetEffectParent().AddChild(v);
        _spillVisuals[id] = v;
    }

    /// <summary>
    /// Scorch fades are skipped when running headless or when the visual is outside the tree; the
    /// visual is then freed directly.
    /// </summary>
    private void RemoveLocalSpill(int id, bool fadeScorch)
    {
        if (!_spillVisuals.Remove(id, out FuelSpillVisual v) || !IsInstanceValid(v)) return;
        if (fadeScorch && !Zalteno.Core.App.LaunchOptions.Headless && v.IsInsideTree())
            v.BeginScorchFade();
        else
            v.QueueFree();
    }

    /// <summary>
    /// Sends only when litres change by more than 0.12, radius by more than 0.06, or the burning
    /// flag flips, unless forced.
    /// </summary>
    private void BroadcastSpillUpdate(FuelSpill sp, bool force = false)
    {
        const float LitresEps = 0.12f;
        if (!force && MathF.Abs(sp.Litres - sp.LastSentLitres) <= LitresEps
            && MathF.Abs(sp.Radius - sp.LastSentRadius) <= 0.06f
            && sp.Burning == sp.LastSentBurning) return;
        sp.LastSentLitres = sp.Litres;
        sp.LastSentRadius = sp.Radius;
        sp.LastSentBurning = sp.Burning;
        if (_spillVisuals.TryGetValue(sp.Id, out FuelSpillVisual v) && IsInstanceValid(v))
            v.ApplyState(sp.Litres, sp.Radius, sp.Burning);
        Rpc(MethodName.SpillUpdated, sp.Id, sp.Litres, sp.Radius, sp.Burning);
    }

    private void BroadcastExtinguish(ActiveFire f, bool quenched, float steamStrength)
    {
        RemoveLocalVisual(f.Id, f.Position, quenched, steamStrength);
        Rpc(MethodName.FireExtinguished, f.Id, f.Position, quenched, steamStrength);
    }

    /// <summary>
    /// Handlers for host-only RPCs use this because AnyPeer mode lets any peer call them; only peer
    /// 1, the server, is accepted.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>
    /// A peer with no valid body in the tree is always out of range.
    /// </summary>
    private bool PeerWithinRange(long peerId, Vector3 at, float maxRange)
    {
        if (Session.Bodies.TryGetValue(peerId, out Node3D body) && IsInstanceValid(body) && body.IsInsideTree())
            return body.GlobalPosition.DistanceSquaredTo(at) <= maxRange * maxRange;
        return false;
    }

    /// <summary>
    /// Enforces a 450 ms per-peer cooldown and a 32 m range, then clamps heat to 0–5 and radius to
    /// 0.25–3 before a single-ignition pulse.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitHeatPulse(Vector3 at, float heat, float radius)
    {
        if (!IsAuthority || !at.IsFinite() || !float.IsFinite(heat) || !float.IsFinite(radius)) return;
        long peer = Multiplayer.GetRemoteSenderId();
        ulong now = Time.GetTicksMsec();
        if (_peerPulseMs.TryGetValue(peer, out ulong last) && now - last < 450UL) return;
        if (!PeerWithinRange(peer, at, 32f)) return;
        _peerPulseMs[peer] = now;
        ServerTryIgniteNear(at, Mathf.Clamp(heat, 0f, 5f),
            Mathf.Clamp(radius, 0.25f, 3f), allowGroundPatch: false, maxIgnitions: 1);
    }

    /// <summary>
    /// Enforces a 180 ms per-peer cooldown and a 36 m range, then clamps radius to 0.25–8 m and
    /// each amount to 0–1.5.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitSuppress(Vector3 at, float radius, float waterAmount, float snowAmount)
    {
        if (!IsAuthority || !at.IsFinite() || !float.IsFinite(radius)
            || !float.IsFinite(waterAmount) || !float.IsFinite(snowAmount)) return;
        long peer = Multiplayer.GetRemoteSenderId();
        ulong now = Time.GetTicksMsec();
        if (_peerSuppressMs.TryGetValue(peer, out ulong last) && now - last < 180UL) return;
        if (!PeerWithinRange(peer, at, 36f)) return;
        _peerSuppressMs[peer] = now;
        ServerSuppress(at, Mathf.Clamp(radius, 0.25f, 8f),
            Mathf.Clamp(waterAmount, 0f, 1.5f), Mathf.Clamp(snowAmount, 0f, 1.5f));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void FireSpawned(int id, Vector3 pos, Byte material, float scale,
        float intensity, float dampness, float snowLoad)
    {
        if (!FromHost()) return;
        SpawnLocalVisual(id, pos, (MaterialKind)material, scale, intensity, dampness, snowLoad);
    }

    /// <summary>
    /// Sent unreliable-ordered: a lost update is replaced by the next one, and older ones are
    /// dropped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void FireUpdated(int id, Vector3 pos, float intensity, float dampness, float snowLoad)
    {
        if (!FromHost()) return;
        if (_visuals.TryGetValue(id, out FireSpotVisual v) && IsInstanceValid(v))
            v.ApplyState(pos, intensity, dampness, snowLoad);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void FireExtinguished(int id, Vector3 pos, bool quenched, float steamStrength)
    {
        if (!FromHost()) return;
        RemoveLocalVisual(id, pos, quenched, steamStrength);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void FireSteamBurst(Vector3 pos, float strength)
    {
        if (!FromHost()) return;
        FireSpotVisual.SpawnSteamPuff(GetEffectParent(), pos, strength);
    }

    /// <summary>Remote clients also suppress their replicated campfire visuals.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SuppressCampfiresRemote(Vector3 at, float radius, float waterAmount, float snowAmount)
    {
        if (!FromHost()) return;
        SuppressLocalCampfires(at, radius, waterAmount, snowAmount);
    }

    // ── Fuel / match / liquid RPCs ──────────────────────────────────

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPourFuel(Vector3 pos, Vector3 normal)
    {
        // Cooldown, range and inventory checks run inside ServerPourFuel, using the sender's id.
        if (!IsAuthority || !pos.IsFinite() || !normal.IsFinite()) return;
        ServerPourFuel(Multiplayer.GetRemoteSenderId(), pos, normal);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitMatchStrike(Vector3 at)
    {
        if (!IsAuthority || !at.IsFinite()) return;
        ServerMatchStrike(Multiplayer.GetRemoteSenderId(), at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitBulletIgnite(Vector3 at)
    {
        if (!IsAuthority || !at.IsFinite()) return;
        // Enforces an 80 ms per-peer cooldown, and the impact must lie within RoundReach of the
        // sender's body.
        long peer = Multiplayer.GetRemoteSenderId();
        ulong now = Time.GetTicksMsec();
        if (_peerShotMs.TryGetValue(peer, out ulong last) && now - last < 80UL) return;
        if (!PeerWithinRange(peer, at, Zalteno.Core.Combat.PlayerHitField.RoundReach)) return;
        _peerShotMs[peer] = now;
        ServerBulletIgnite(at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpillSpawned(int id, Vector3 pos, Vector3 normal, float litres, float radius, bool burning)
    {
        if (!FromHost()) return;
        SpawnLocalSpill(id, pos, normal, litres, radius, burning);
        // The pour sound plays only for unlit spawns, including those sent by SendExistingTo to a
        // joining peer.
        if (!burning) Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.FuelPour, pos);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void SpillUpdated(int id, float litres, float radius, bool burning)
    {
        if (!FromHost()) return;
        if (_spillVisuals.TryGetValue(id, out FuelSpillVisual v) && IsInstanceValid(v))
            v.ApplyState(litres, radius, burning);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpillRemoved(int id, bool fadeScorch)
    {
        if (!FromHost()) return;
        RemoveLocalSpill(id, fadeScorch);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void MatchStruck(Vector3 at)
    {
        if (!FromHost()) return;
        FuelSpillVisual.SpawnMatchFlash(GetEffectParent(), at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void FuelIgnitedFx(Vector3 at, float scale)
    {
        if (!FromHost()) return;
        FuelSpillVisual.SpawnIgnitionFlash(GetEffectParent(), at, scale);
    }

    #endregion

    #region State structs

    /// <summary>
    /// A live fire attached to one burnable target. The lifecycle model owns heat and
    /// decay; damage is flushed to the target's own authoritative field.
    /// </summary>
    private sealed class ActiveFire
    {
        /// <summary>
        /// Keys _spots and the client visual dictionary; assigned from _nextId and never reused.
        /// </summary>
        public int Id;
        public Vector3 Position;
        public float Scale;
        public MaterialKind Material;
        public FireTargetKind TargetKind;
        public long TargetId;
        /// <summary>
        /// Volume a pool fire burns from; set only for fires whose target is a FuelSpill.
        /// </summary>
        public float FuelLitres;
        public FireSpreadModel.BurnState State;
        /// <summary>
        /// Cached shelter flag, refreshed by a new ray whenever ShelterTimer runs out.
        /// </summary>
        public bool Sheltered;
        public float ShelterTimer;
        /// <summary>
        /// Values last sent to clients, compared by BroadcastUpdateIfChanged to decide whether to
        /// send again.
        /// </summary>
        public float LastSentIntensity;
        public float LastSentDampness;
        public float LastSentSnow;
        public Vector3 LastSentPos;
        /// <summary>Burn damage not yet flushed to the target's field (min chunk).</summary>
        public float AccumulatedDamage;
        /// <summary>Unserved spread time, capped at <see cref="MaxSpreadOwed"/>.</summary>
        public float SpreadOwed;
        public Environment LastEnv; // most recent sample, reused by the spread queue
    }

    /// <summary>A finite liquid fuel pool; its radius follows <see cref="FireSpreadModel.FuelSpillRadius"/>.</summary>
    private sealed class FuelSpill
    {
        public int Id;
        public Vector3 Position;
        /// <summary>Surface normal the pour used.</summary>
        public Vector3 Normal;
        public float Litres;
        /// <summary>Burn denominator: fuel present at ignition, grown only by a refuel.</summary>
        public float BurnCapacityLitres;
        public float Radius;
        public bool Burning;
        /// <summary>
        /// Id of the linked ActiveFire, or 0 when the pool is unlit or burns standalone.
        /// </summary>
        public int FireId;
        /// <summary>Burn state of the pool while it burns.</summary>
        public FireSpreadModel.BurnState StandaloneBurn;
        /// <summary>
        /// Values last sent to clients, compared by BroadcastSpillUpdate.
        /// </summary>
        public float LastSentLitres;
        public float LastSentRadius;
        public bool LastSentBurning;
    }

    /// <summary>
    /// Identifies a burn target across ticks. It keys preheat and checks whether a target is
    /// already burning.
    /// </summary>
    private readonly record struct TargetKey(FireTargetKind Kind, long Id);

    /// <summary>
    /// Authority state: filled only on the host. Clients use _visuals and _spillVisuals instead.
    /// </summary>
    private readonly Dictionary<int, ActiveFire> _spots = new();
    private readonly Dictionary<int, FireSpotVisual> _visuals = new();
    private readonly Dictionary<int, FuelSpill> _spills = new();
    private readonly Dictionary<int, FuelSpillVisual> _spillVisuals = new();
    /// <summary>
    /// Heat stored per target between pulses, cooled each authority step and cleared on ignition.
    /// </summary>
    private readonly Dictionary<TargetKey, float> _preheat = new();
    private readonly HashSet<long> _burnedGrassCells = new();
    /// <summary>
    /// Insertion order of _burnedGrassCells, used to drop the oldest cell past the limit.
    /// </summary>
    private readonly Queue<long> _burnedGrassOrder = new();
    /// <summary>
    /// Per-peer time of the last accepted request of each kind, in engine milliseconds, for the
    /// cooldowns.
    /// </summary>
    private readonly Dictionary<long, ulong> _peerPulseMs = new();
    private readonly Dictionary<long, ulong> _peerSuppressMs = new();
    private readonly Dictionary<long, ulong> _peerPourMs = new();
    private readonly Dictionary<long, ulong> _peerMatchMs = new();
    private readonly Dictionary<long, ulong> _peerShotMs = new();
    /// <summary>
    /// Scratch lists reused between calls to avoid allocations. Nested calls can clear
    /// _scratchCandidates, which is why SpreadFrom orders its steps as it does.
    /// </summary>
    private readonly List<int> _scratchRemove = new();
    private readonly List<int> _scratchSpillRemove = new();
    private readonly List<TreePlacement> _scratchTrees = new();
    private readonly List<BerryPlacement> _scratchBerries = new();
    private readonly List<(long Key, Vector3 At, float Ax)> _scratchTown = new();
    private readonly List<(long Key, Vector3 At, float Ax)> _scratchFurniture = new();
    private readonly List<(TargetKey, Vector3, MaterialKind, float)> _scratchCandidates = new();
    private readonly Queue<int> _spreadQueue = new();
    /// <summary>
    /// Mirrors the queue's contents so a fire is queued at most once.
    /// </summary>
    private readonly HashSet<int> _spreadQueued = new();
    /// <summary>Wild-fuel reads cached per (point, radius).</summary>
    private readonly Dictionary<(Vector3, float), WildFuel> _wildFuel = new();

    /// <summary>
    /// Ids start at 1 so that 0 can mean "no linked fire" in FuelSpill.FireId.
    /// </summary>
    private int _nextId = 1;
    private int _nextSpillId = 1;

    /// <summary>
    /// A single delegate instance shared by every WaterAlong and ShoreWetness call.
    /// </summary>
    private static readonly Func<float, float, float> _waterAt = WaterAt;

    #endregion
}
