using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Roots;


namespace Zalteno.Core.World.Life;

/// <summary>
/// The host's single simulation of every animal in its world map.
/// Server-authoritative: animals spawn, think and fight on the host, and only their outcomes
/// (position, health, bites) cross the wire.
/// </summary>
public sealed partial class AnimalField : Node, IAnimalHabitat, ISightWorld
{
    private const float AcidTickInterval = 0.45f;
    /// <summary>Live pool cap — the pool closest to expiring is evicted when a new one spawns.</summary>
    private const int MaxActiveAcidPools = 36;
    /// <summary>Static world only: terrain + authored solids. Animals/players are not blockers for shot lines.</summary>
    private const uint BossSolidMask = 39105u;

    public const int CrowdEntrySize = 22;
    public const int CrowdEntriesPerPacket = 60;
    private const float CrowdSendInterval = 0.5f;
    private const float NearCrowdSendInterval = 0.1f;
    private int _crowdSends;
    private const ulong CrowdForgetMs = 2000UL;
    private float _crowdSendIn;
    private int _crowdForgetTick;
    private static AnimalSpecies[] _crowdSpecies;
    private const ulong CrowdDeadMs = 6100UL;

    /// <summary>Node name every peer uses.</summary>
    public const string NodeName = "Animals";

    /// <summary>Chunks inside this flat distance become materialisable candidates; activation is capped per tick.</summary>
    public const float ActiveRadius = 140f;
    /// <summary>A materialised chunk only despawns once outside this - the gap stops churn at the boundary.</summary>
    public const float ReleaseRadius = 175f;
    /// <summary>Hostiles inside this of any player are actually simulated and drawn.</summary>
    public const float SimulateRadius = 420f;
    /// <summary>A peer forgets an animal once it's this far - comfortably past both draw distances.</summary>
    public const float ForgetRadius = 560f;
    public const int MaxCorpseBodies = 60;
    public const int DefaultMaxActive = 32;
    /// <summary>Populated chunks materialised per tick - the spawn-hitch limiter's unit.</summary>
    private const int CellsPerFrame = 1;
    /// <summary>New animals per tick at most.</summary>
    private const int MaxActivationsPerTick = 1;
    /// <summary>How often drawn/simulated sets are re-sorted by distance (host and client).</summary>
    private const double SortInterval = 0.5;
    /// <summary>How often the client/host review which drowsing hostiles are near enough to need
    /// the full model.</summary>
    private const double DrowsyInterval = 0.5;

    /// <summary>How long a drawn corpse lingers before its mesh drops.</summary>
    private const double CorpseSeconds = 90;

    /// <summary>Every this many seconds the host saves all live animals.</summary>
    private const double AutosaveInterval = 30;

    private int _sendTick;

    /// <summary>"I changed" latch read by the tick poll instead of recomputing a hash over every animal.</summary>
    private bool _interestDirty;

    /// <summary>How often authority ships animal state.</summary>
    private const float StateSendRate = 10f;
    private const int PackedSize = 27;

    private string _cellWorkerFailure;

    private const int KeyframeEvery = 10;

    private int _packedCount;
    private bool _packedKeyframe;

    private const int MaxCellsInFlight = 2;

    public const float NearCrowdRange = 45.0f;
    public const double NearCrowdInterval = 0.1;
    private long _soundSerial = 0;

    private const double SoundLifetime = 1.2;      // a gunshot, a death, a call - then it decays
    private double _ambientIn = 0;
    private double _sweepIn = 0;

    private AnimalStore _store;
    private int _animalSeed = 0;
    /// <summary>Fire lasts at most this long.</summary>
    public const float MaxAnimalBurnSeconds = 7.5f;
    /// <summary>Sustained burn damage per second against any claimed hostile standing in fire.</summary>
    public const float AnimalBurnDps = 7f;
    public const float AnimalDirectFireDps = 12f;
    private const float FireCheckInterval = 0.25f;
    private float _fireCheckIn = FireCheckInterval;

    private double _sortIn;
    private float _sendIn;
    private int _drowsyCursor;
    private bool _started;
    private ulong _tick;
    private int _active;
    private ulong _thinkMicros;
    private const double WarmBudgetMs = 3d;
    private const float RiseAboveSea = 0.4f;
    private ulong _indoorCheckAt;
    internal const uint DrowsyBlockMask = 193u;
    private const float DrowsyKnee = 0.6f;
    private const float CampBirthMargin = 45f;
    private int _scriptedSpawns;

    /// <summary>Fires once per boss phase shift on the authority - lets shell-side systems
    /// (cinematics, telemetry) react without polling every live boss.</summary>
    public event Action<AnimalRecord, int, int> BossPhaseShifted;

    /// <summary>Live acid pool count.</summary>
    internal int ActiveAcidPoolCount => _acidPools.Count;
    /// <summary>Every live acid pool whose disc reaches within <paramref name="radius"/> of
    /// <paramref name="at"/>, added to <paramref name="into"/>.</summary>
    public void AcidPoolsNear(Vector3 at, float radius, List<HazardSpot> into)
    {
        foreach (var pool in _acidPools.Values)
        {
            // This is a flat disc-overlap test that ignores height. Results are appended, and the
            // list is never cleared here.
            var reach = radius + pool.Radius;
            if ((new Vector2(pool.Position.X - at.X, pool.Position.Z - at.Z)).LengthSquared() <= reach * reach)
            {
                into.Add(new HazardSpot(pool.Position, pool.Radius));
            }
        }
    }

    /// <summary>
    /// When both ends stand in one taproot chamber, that chamber's route decides whether the
    /// floor between them is clear; anywhere else the floor counts as clear.
    /// </summary>
    public bool IsFloorClear(Vector3 from, Vector3 to)
    {
        var rt = Session.Runtime;
        if (rt == null)
        {
            return true;
        }

        // If either end lies outside a chamber, or the two ends are in different chambers, the
        // floor counts as clear.
        if (!TaprootChamber.TryAt(rt.ChamberDistrictX, rt.Seed, (float)from.X, (float)from.Z, out var dx, out var dz)
            || !TaprootChamber.TryAt(rt.ChamberDistrictX, rt.Seed, (float)to.X, (float)to.Z, out var ex, out var ez)
            || (dx != ex || dz != ez))
        {
            return true;
        }

        var c = TaprootChamber.Centre(rt.ChamberDistrictX, dx, dz);
        var shape = DungeonRoute.For(rt.Seed, dx, dz);
        return shape.Clear(TaprootChamber.ToLocal(c, from), TaprootChamber.ToLocal(c, to));
    }

    /// <summary>Server: fan the phase-shift FX to every viewer, announce it in chat, then
    /// body-check nearby players with a shove.</summary>
    public void BossPhaseShift(AnimalRecord record, int newPhase)
    {
        if (!IsAuthority)
        {
            return;
        }

        BroadcastBossFx(record, BossFxKind.PhaseShift, record.Position, Vector3.Forward, 9.5f);
        Session.SendChat(BossSpecs.PhaseCallout(record.BossArchetype, newPhase));

        const float shoveRadius = 6.5f;
        // The shove's line of reach starts at 55% of the boss's scaled body height.
        var chestA = record.Position + Vector3.Up * (record.Species.BodyHeight * record.Size * 0.55f);
        for (var i = 0; i < _presences.Count; i++)
        {
            var p = _presences[i];
            // Only players within 6.5 flat and 3 vertical, with a clear line from the boss's
            // chest, are shoved.
            if (!p.Who.IsPlayer
                || Senses.Flat(record.Position, p.Position) > shoveRadius
                || Mathf.Abs(p.Position.Y - record.Position.Y) > 3f
                || !CanReach(chestA, p.Position + Vector3.Up))
            {
                continue;
            }

            var away = p.Position - record.Position;
            away.Y = 0;
            // A player standing exactly on the boss's centre has no flat direction, so they are
            // shoved Forward instead.
            var dir = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Forward;
            DeliverBossHit(record, p.Who.Peer, 4f, dir * 6.5f + Vector3.Up * 2f, BossSpecs.TitleOf(record.BossArchetype));
        }

        // No adds are spawned here. The count only reaches BossPhaseShifted subscribers and the
        // log.
        var adds = BossSpecs.ReinforcementsFor(record.BossTier, newPhase);
        BossPhaseShifted?.Invoke(record, newPhase, adds);
        GD.Print($"[boss] {BossSpecs.TitleOf(record.BossArchetype)} (tier {record.BossTier}) shifted to phase {newPhase} (+{adds} adds)");
    }

    /// <summary>Server: knockback around the boss, plus an optional ring of acid pools the
    /// player has to read and steer around.</summary>
    public void BossStomp(AnimalRecord record, float radius, float damage, float knockback, bool corrosive)
    {
        if (!IsAuthority)
        {
            return;
        }

        BroadcastBossFx(record, BossFxKind.StompImpact, record.Position, Vector3.Up, radius);
        MakeSound(record.Position, radius * 4f, SoundKind.Combat, record.Target, record);

        var chest = record.Position + Vector3.Up * 0.9f;
        for (var i = 0; i < _presences.Count; i++)
        {
            var p = _presences[i];
            if (!p.Who.IsPlayer)
            {
                continue;
            }

            var distance = Senses.Flat(record.Position, p.Position);
            var drop = p.Position.Y - record.Position.Y;
            // A stomp travels along the ground, so players more than 0.72 above the boss, such as
            // those mid-jump or on a ledge, or more than 2 below it, are missed.
            if (distance > radius || drop > 0.72f || drop < -2f || !CanReach(chest, p.Position + Vector3.Up * 0.9f))
            {
                continue;
            }

            // Damage and shove fall linearly from full at the centre to 45% at the rim. Radius 8
            // and distance 4 give 0.725. Max(radius, 0.5) keeps a zero radius from dividing by
            // zero.
            var falloff = 1f - 0.55f * Mathf.Clamp(distance / Mathf.Max(radius, 0.5f), 0f, 1f);
            var away = p.Position - record.Position;
            away.Y = 0;
            var dir = (away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Forward);
            var shove = dir * (knockback * falloff) + Vector3.Up * (4.2f * falloff);
            DeliverBossHit(record, p.Who.Peer, damage * falloff, shove, BossSpecs.TitleOf(record.BossArchetype));
        }

        if (!corrosive)
        {
            return;
        }

        // Three pools at phase 0, rising to six from phase 3 onward. They sit evenly around a ring
        // at 58% of the stomp radius, so a radius of 6 puts them 3.48 out.
        var rings = 3 + Math.Min(record.BossPhase, 3);
        for (var ri = 0; ri < rings; ri++)
        {
            var ang = Mathf.Tau * ri / rings + 0.35f;
            var offset = new Vector3(Mathf.Cos(ang) * (radius * 0.58f), 0f, Mathf.Sin(ang) * (radius * 0.58f));
            var spot = record.Position + offset;
            // The spot is snapped to terrain height so the pool lies on the ground rather than at
            // the boss's height.
            spot.Y = Height((float)spot.X, (float)spot.Z);
            // A ring spot merely *near* the boss can sit on the other hump of a
            // split floor - refuse any the boss can't itself reach.
            if (Mathf.Abs(spot.Y - record.Position.Y) >= 2f || !CanReach(chest, spot + Vector3.Up * 0.6f))
            {
                continue;
            }

            BossSpawnAcidPool(spot, 1.8f, BossSpecs.AcidPoolDurationFor(record.BossTier), record.BossTier);
        }
    }

    /// <summary>Server: a ground smash - damage and knockback to players near the impact
    /// point, falling off with distance.</summary>
    public void BossSmash(AnimalRecord record, Vector3 impactPoint, float radius, float damage, float knockback)
    {
        if (!IsAuthority)
        {
            return;
        }

        impactPoint.Y = Height((float)impactPoint.X, (float)impactPoint.Z);
        BroadcastBossFx(record, BossFxKind.SmashImpact, impactPoint, new Vector3(-Mathf.Sin(record.Yaw), 0, -Mathf.Cos(record.Yaw)), radius);
        MakeSound(impactPoint, 32f, SoundKind.Combat, record.Target, record);

        for (var i = 0; i < _presences.Count; i++)
        {
            var p = _presences[i];
            if (!p.Who.IsPlayer)
            {
                continue;
            }

            var flat = Senses.Flat(impactPoint, p.Position);
            var drop = Mathf.Abs(p.Position.Y - impactPoint.Y);
            if (flat > radius || drop > 2.6f)
            {
                continue;
            }

            var chest = impactPoint + Vector3.Up * 1.1f;
            if (!CanReach(chest, p.Position + Vector3.Up))
            {
                continue;
            }

            // A smash falls off less than a stomp, so players at the rim still take 60%.
            var falloff = 1f - 0.4f * Mathf.Clamp(flat / Mathf.Max(radius, 0.5f), 0f, 1f);
            // The shove points away from the boss, not from the impact point, so players are
            // pushed out of the boss's path.
            var away = p.Position - record.Position;
            away.Y = 0;
            var dir = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Forward;
            var shove = dir * (knockback * falloff) + Vector3.Up * (3.6f * falloff);
            DeliverBossHit(record, p.Who.Peer, damage * falloff, shove, BossSpecs.TitleOf(record.BossArchetype));
        }
    }

    /// <summary>Server charge tick: hit every player inside the charging boss's body reach.
    /// Returns whether anyone was hit.</summary>
    public bool BossCheckChargeHit(AnimalRecord record, Vector3 direction, float damage, float knockback)
    {
        if (!IsAuthority)
        {
            return false;
        }

        // The boss's scaled body radius plus 1.15 of reach. BodyRadius 1.2 at Size 2 reaches 3.55.
        var halfBody = record.Species.BodyRadius * record.Size + 1.15f;
        var chest = record.Position + Vector3.Up * (record.Species.BodyHeight * record.Size * 0.5f);
        var hitSomeone = false;
        for (var i = 0; i < _presences.Count; i++)
        {
            var p = _presences[i];
            if (!p.Who.IsPlayer)
            {
                continue;
            }

            var dist = Senses.Flat(record.Position, p.Position);
            var drop = Mathf.Abs(p.Position.Y - record.Position.Y);
            if (dist > halfBody || drop > 2.4f || !CanReach(chest, p.Position + Vector3.Up))
            {
                continue;
            }

            // A charge shoves along the charge direction rather than away from the boss, and lifts
            // more than a stomp does.
            var shove = direction.Normalized() * knockback + Vector3.Up * 4.8f;
            DeliverBossHit(record, p.Who.Peer, damage, shove, BossSpecs.TitleOf(record.BossArchetype));
            BroadcastBossFx(record, BossFxKind.ChargeHit, p.Position, direction, 2.5f);
            hitSomeone = true;
        }

        return hitSomeone;
    }

    /// <summary>Server: the charging boss drove into a wall - crash FX, a loud sound and a
    /// log line.</summary>
    public void BossWallCrash(AnimalRecord record, Vector3 impactPoint, Vector3 direction)
    {
        if (!IsAuthority)
        {
            return;
        }

        BroadcastBossFx(record, BossFxKind.WallCrash, impactPoint, direction, 5f);
        // A crash has no quarry, so the sound carries no target.
        MakeSound(impactPoint, 42, SoundKind.Combat, Quarry.None, record);
        GD.Print($"[boss] {BossSpecs.TitleOf(record.BossArchetype)} slammed into a wall — stunned for {record.BossActionTimer:0.0}s!");
    }

    #region ranged boss hazards

    /// <summary>Server: lob an acid glob along an arc clipped to whatever it would hit, show
    /// it to viewers, and on impact burn nearby players and leave a pool. The glob stops
    /// existing here the instant it impacts, so it can never fire twice.</summary>
    public void BossLaunchAcid(AnimalRecord record, Vector3 origin, Vector3 target, float poolRadius, float directDamage, bool isVomit)
    {
        if (!IsAuthority)
        {
            return;
        }

        var flatDist = Senses.Flat(origin, target);
        // Vomit is fast and short-ranged, and a lob is slower with a longer floor. A 6.75 flat
        // vomit flies 0.5 s, and a 22 lob would take 2 s but is clamped to 1.65 s.
        var flightTime = isVomit
            ? Mathf.Clamp(flatDist / 13.5f, 0.22f, 0.95f)
            : Mathf.Clamp(flatDist / 11f, 0.55f, 1.65f);
        var displacement = target - origin;
        // The lob falls 7.5·t² (a gravity of 15), so the vertical speed must carry that drop as
        // well as the height change: vy = (dy + 7.5·T²) / T. For example, dy = 0 and T = 1 gives
        // vy = 7.5, which peaks 1.875 above the line at half flight. This constant must match the
        // one in ClipAcidArc's samples.
        var velocity = new Vector3(
            displacement.X / flightTime,
            (displacement.Y + 7.5f * flightTime * flightTime) / flightTime,
            displacement.Z / flightTime);

        // Never lob through geometry: clip the arc to the first solid between
        // shooter and target.
        var impactPoint = target;
        Vector3? poolPoint = target;
        // The out values replace both starting values. A false return means no glob, no RPC and no
        // pool.
        if (!ClipAcidArc(origin, velocity, flightTime, target, out var clippedTime, out impactPoint, out poolPoint))
        {
            return;
        }

        _flyingAcid.Add(new FlyingAcidGlob
        {
            SourceId = record.Id.Packed,
            Target = impactPoint,
            PoolTarget = poolPoint,
            PoolRadius = poolRadius,
            DirectDamage = directDamage,
            Tier = record.BossTier,
            Remaining = clippedTime,
        });
        // Viewers get the clipped time and impact point, not the intended target, so their glob
        // stops where the host resolves it.
        RpcToViewers(record.Id.Packed, MethodName.AcidProjectileRpc, origin, velocity, clippedTime, poolRadius, impactPoint);

        // The boss renders for the host too, so the local copy gets the same lob.
        if (Session.LocalClient != null)
        {
            SpawnAcidGlobLocal(origin, velocity, clippedTime, poolRadius, impactPoint);
        }
    }

    /// <summary>Trace a parabolic arc segment by segment against solid world geometry.
    /// Returns false when the arc is blocked right at its origin (nothing worth throwing).</summary>
    private bool ClipAcidArc(Vector3 origin, Vector3 velocity, float flightTime, Vector3 intendedTarget,
        out float clippedTime, out Vector3 impactPoint, out Vector3? poolPoint)
    {
        clippedTime = flightTime;
        impactPoint = intendedTarget;
        poolPoint = intendedTarget;

        // Without a physics space there is nothing to trace, so the arc counts as unclipped and
        // lands on the intended target.
        var space = (GetViewport()?.FindWorld3D() ?? (Engine.GetMainLoop() as SceneTree)?.Root?.World3D)?.DirectSpaceState;
        if (space == null)
        {
            return true;
        }

        const int clipSegments = 12;
        var previous = origin;
        var elapsed = 0f;
        for (var i = 1; i <= clipSegments; i++)
        {
            var sampleT = flightTime * i / (float)clipSegments;
            // This is the same parabola as BossLaunchAcid's velocity. If either gravity term
            // changes alone, the clip and the visible glob will disagree.
            var sample = origin + velocity * sampleT - Vector3.Up * (7.5f * sampleT * sampleT);
            var hit = Rays.Cast(space, previous, sample, BossSolidMask);

            if (hit.Count > 0)
            {
                var hitPoint = (Vector3)hit["position"];
                var hitNormal = (Vector3)hit["normal"];
                var segmentLength = (float)previous.DistanceTo(sample);
                // This is how far along this segment the hit lies. A 2.0 segment hit 0.5 in gives
                // 0.25, and the guard avoids dividing by a near-zero segment.
                var fraction = segmentLength > 1e-4f ? Mathf.Clamp((float)previous.DistanceTo(hitPoint) / segmentLength, 0f, 1f) : 0f;
                // Time is interpolated linearly inside the segment. That is close enough with 12
                // segments per arc.
                var hitAt = Mathf.Lerp(elapsed, sampleT, fraction);

                // Too close to matter even unclipped - treat as nothing got thrown.
                if (origin.DistanceTo(hitPoint) < 0.45f)
                {
                    return false;
                }

                // The clipped time never drops below 0.05 s, so a clipped glob still lives for at
                // least a sliver of a tick.
                clippedTime = Mathf.Max(0.05f, hitAt);
                // A hair off the surface so the client's locally-simulated glob
                // and the host agree about exactly where the visible one stops.
                impactPoint = hitPoint + hitNormal * 0.12f;

                // Top-facing hit (ground or a horizontal roof): pool right on the
                // struck surface. Side/underside hit: pool on the floor straight
                // below the impact point instead.
                if (hitNormal.Y > 0.55f)
                {
                    poolPoint = hitPoint;
                }
                else
                {
                    var floor = Rays.Cast(space, impactPoint, impactPoint - Vector3.Up * 6f, BossSolidMask);
                    // A null pool point means no floor within 6 below a wall hit.
                    // ResolveAcidImpact then still burns players but opens no pool.
                    poolPoint = floor.Count > 0 ? (Vector3)floor["position"] : null;
                }

                return true;
            }

            previous = sample;
            elapsed = sampleT;
        }

        return true;
    }

    /// <summary>Server: open an acid pool, evicting the one closest to expiring when
    /// <see cref="MaxActiveAcidPools"/> is reached, and show it to viewers.</summary>
    public void BossSpawnAcidPool(Vector3 at, float radius, float duration, int tier)
    {
        if (!IsAuthority)
        {
            return;
        }

        // At the cap, the pool with the least time left makes room. The weakestId guard covers the
        // case where no pool was found.
        if (_acidPools.Count >= MaxActiveAcidPools)
        {
            var weakestId = -1;
            var weakestRemaining = float.MaxValue;
            foreach (var entry in _acidPools.Values)
            {
                if (entry.Remaining < weakestRemaining)
                {
                    weakestRemaining = entry.Remaining;
                    weakestId = entry.Id;
                }
            }

            if (weakestId >= 0)
            {
                RemoveAcidPool(weakestId);
            }
        }

        var id = _nextAcidPoolId++;
        var pool = new ActiveAcidPool
        {
            Id = id,
            Position = at,
            Radius = Mathf.Clamp(radius, 0.9f, 3.6f),
            Dps = BossSpecs.AcidPoolDpsFor(tier),
            Remaining = Mathf.Clamp(duration, 2f, 16f),
            DamageTickIn = 0.2f, // a beat of grace so stepping out the same frame still saves you one tick
        };
        _acidPools[id] = pool;
        BroadcastAcidPoolSpawn(pool);
    }

    /// <summary>Server: broadcast a boss FX event to every viewer.</summary>
    public void BossFx(AnimalRecord record, BossFxKind kind, Vector3 at, Vector3 dir, float radius)
    {
        if (!IsAuthority)
        {
            return;
        }

        BroadcastBossFx(record, kind, at, dir, radius);
    }

    /// <summary>Server: drop every hazard (acid pools + in-flight lobs) standing in the given
    /// chamber slot.</summary>
    public void ServerClearBossHazardsInSlot(int slot)
    {
        if (!IsAuthority || Session.Runtime is not { } rt)
        {
            return;
        }

        float district = rt.ChamberDistrictX;
        List<int> stale = null;
        foreach (var pool in _acidPools.Values)
        {
            if (TaprootChamber.SlotAt(district, (float)pool.Position.X, (float)pool.Position.Z) == slot)
            {
                (stale ??= new List<int>()).Add(pool.Id);
            }
        }

        if (stale != null)
        {
            foreach (var id in stale)
            {
                RemoveAcidPool(id);
            }
        }

        // In-flight globs aimed into the slot are dropped without resolving, so they deal no
        // impact damage and leave no pool.
        _flyingAcid.RemoveAll(glob => TaprootChamber.SlotAt(district, (float)glob.Target.X, (float)glob.Target.Z) == slot);
    }
    private void TickBossHazards(float delta)
    {
        // Globs are resolved before the pool loop because an impact can open a new pool. Opening
        // one inside the foreach over _acidPools would change the dictionary mid-walk. The loop
        // walks backwards so RemoveAt keeps the indices valid.
        for (var i = _flyingAcid.Count - 1; i >= 0; i--)
        {
            var glob = _flyingAcid[i];
            glob.Remaining -= delta;
            if (glob.Remaining <= 0f)
            {
                // The glob is removed before it is resolved, so it can resolve only once.
                _flyingAcid.RemoveAt(i);
                ResolveAcidImpact(glob);
            }
        }

        if (_acidPools.Count == 0)
        {
            return;
        }

        // Expired pools are collected and removed after the walk, so the dictionary isn't changed
        // while its values are being enumerated.
        List<int> expired = null;
        foreach (var pool in _acidPools.Values)
        {
            pool.Remaining -= delta;
            if (pool.Remaining <= 0f)
            {
                (expired ?? (expired = new List<int>())).Add(pool.Id);
                continue;
            }

            pool.DamageTickIn -= delta;
            if (pool.DamageTickIn > 0f)
            {
                continue;
            }

            // The tick is reset rather than accumulated, so a long frame never stacks extra ticks.
            // Each tick burns Dps × 0.45, for example 10 Dps gives 4.5 per tick.
            pool.DamageTickIn = AcidTickInterval;
            var burn = pool.Dps * AcidTickInterval;

            for (var p = 0; p < _presences.Count; p++)
            {
                var presence = _presences[p];
                if (!presence.Who.IsPlayer)
                {
                    continue;
                }

                var flat = Senses.Flat(pool.Position, presence.Position);
                var drop = presence.Position.Y - pool.Position.Y;
                // Only players standing roughly on the pool surface are burned, from 0.6 below to
                // 0.85 above, with line of reach from just over the pool.
                if (flat > pool.Radius || drop < -0.6f || drop > 0.85f || !CanReach(pool.Position + Vector3.Up * 0.45f, presence.Position + Vector3.Up * 0.9f))
                {
                    continue;
                }

                DeliverAcidBurn(presence.Who.Peer, burn, pool.Position);
            }
        }

        if (expired != null)
        {
            foreach (var id in expired)
            {
                RemoveAcidPool(id);
            }
        }
    }

    private void ResolveAcidImpact(FlyingAcidGlob glob)
    {
        // Impact reach is tested from just above the landing point, with 10% slack on the pool
        // radius and 2.2 vertical.
        var chest = glob.Target + Vector3.Up * 0.35f;
        for (var i = 0; i < _presences.Count; i++)
        {
            var p = _presences[i];
            if (!p.Who.IsPlayer)
            {
                continue;
            }

            var flat = Senses.Flat(glob.Target, p.Position);
            var drop = Mathf.Abs(p.Position.Y - glob.Target.Y);
            if (flat > glob.PoolRadius * 1.1f || drop > 2.2f || !CanReach(chest, p.Position + Vector3.Up))
            {
                continue;
            }

            DeliverAcidBurn(p.Who.Peer, glob.DirectDamage, glob.Target);
        }

        if (glob.PoolTarget is { } poolAt)
        {
            BossSpawnAcidPool(poolAt, glob.PoolRadius, BossSpecs.AcidPoolDurationFor(glob.Tier), glob.Tier);
        }
    }

    /// <summary>Server: deliver a boss hit to one player - by RPC (<see cref="BossHitPlayerRpc"/>)
    /// to a remote viewer, applied directly when the player is this peer.</summary>
    private void DeliverBossHit(AnimalRecord record, long peerId, float damage, Vector3 shove, string sourceName)
    {
        // Zero or negative damage sends nothing and applies nothing.
        if (damage <= 0f)
        {
            return;
        }

        // A player in a heated seat ignores boss hits, here and again on the receiving side.
        if (Session.Bodies.TryGetValue(peerId, out var body) && body is PlayerController player && player.CurrentSeat is { Heated: true })
        {
            return;
        }

        // In Godot's multiplayer, peer 1 is the server. Only remote peers with a view get the RPC,
        // and the host's own body is handled by the direct call below.
        if (peerId != 1 && _views.ContainsKey(peerId))
        {
            RpcId(peerId, MethodName.BossHitPlayerRpc, peerId, damage, shove, sourceName);
            Session.OfficialStats?.Harmed(peerId, damage);
        }

        if (peerId == NetworkService.Instance.LocalPeerId)
        {
            ApplyBossHitLocal(damage, shove, sourceName);
        }
    }

    /// <summary>Server: the corrosive hit - damage and a sizzle, no knockback.</summary>
    private void DeliverAcidBurn(long peerId, float damage, Vector3 at)
    {
        if (damage <= 0f)
        {
            return;
        }

        if (Session.Bodies.TryGetValue(peerId, out var body) && body is PlayerController player && player.CurrentSeat is { Heated: true })
        {
            return;
        }

        if (peerId != 1 && _views.ContainsKey(peerId))
        {
            RpcId(peerId, MethodName.BossHitPlayerRpc, peerId, damage, Vector3.Zero, "Corrosive Acid");
            Session.OfficialStats?.Harmed(peerId, damage);
        }

        if (peerId == NetworkService.Instance.LocalPeerId)
        {
            ApplyBossHitLocal(damage, Vector3.Zero, "Corrosive Acid");
            Sfx.Play(SfxCue.AcidSizzle, at, -2f);
        }
    }

    /// <summary>Client: the receiving half of a boss hit - vitals + a visible hit-dir marker,
    /// plus the knockback shove. Works identically for a remote peer's RPC-delivered hit and
    /// the host's own body's direct call.</summary>
    private void ApplyBossHitLocal(float damage, Vector3 knockback, string sourceName)
    {
        // The seat is checked again on the receiver because a remote peer's seat state is local to
        // it.
        if (Session.LocalClient?.Body is { } seatBody && seatBody.CurrentSeat is { Heated: true })
        {
            return;
        }

        if (Session.LocalClient?.Body is { } knockBody && knockback.LengthSquared() > 0.01f)
        {
            // The marker is placed at chest height, 0.3 back along the shove, so it shows on the
            // side the hit came from.
            Session.LocalClient.Vitals?.RecordHit(
                knockBody.GlobalPosition + Vector3.Up * 1.2f - knockback.Normalized() * 0.30f,
                knockback);
        }

        Session.LocalClient?.Vitals?.TakeHit(damage, source: sourceName);
        if (knockback.LengthSquared() > 0.01f)
        {
            // The shove is capped at 18 so stacked hits can't fling the body arbitrarily far.
            Session.LocalClient?.Body?.ApplyKnockback(knockback.LimitLength(18f));
        }
    }

    /// <summary>Server: scatter the boss's authored drop table around its own death spot,
    /// through the host's own drop-spawning path.</summary>
    private void SpillBossDrops(AnimalRecord animal)
    {
        if (!animal.IsBoss)
        {
            return;
        }

        var drops = BossSpecs.BossDropsFor(animal.BossTier, animal.Id.Packed);
        for (var i = 0; i < drops.Count; i++)
        {
            var (id, count) = drops[i];
            // Unknown item ids and non-positive counts are skipped rather than spawned.
            if (!ItemDatabase.Has(id) || count <= 0)
            {
                continue;
            }

            // Drops are spread evenly on a 0.9 ring and lifted 0.45, so stacks don't spawn inside
            // each other.
            var theta = Mathf.Tau * i / Math.Max(1, drops.Count);
            var scatter = new Vector3(Mathf.Cos(theta) * 0.9f, 0.45f, Mathf.Sin(theta) * 0.9f);
            Session.Drops.ServerSpawn(new ItemStack(id, count, 1f, -1, FireMode.Single), animal.Position + scatter, Vector3.Zero, Vector3.Zero);
        }
    }

    /// <summary>Server: send a peer every live acid pool near it.</summary>
    private void SendExistingAcidPoolsTo(long peerId)
    {
        foreach (var pool in _acidPools.Values)
        {
            // 30625 is 175 squared. Pools farther than 175 flat from the peer aren't sent.
            if (FlatSquaredToPeer(peerId, pool.Position) > 30625f)
            {
                continue;
            }

            RpcId(peerId, MethodName.AcidPoolSpawnedRpc, pool.Id, pool.Position, pool.Radius, pool.Remaining);
        }
    }

    private void BroadcastBossFx(AnimalRecord record, BossFxKind kind, Vector3 at, Vector3 dir, float radius)
    {
        RpcToViewers(record.Id.Packed, MethodName.BossEventFxRpc, record.Id.Packed, (int)kind, at, dir, radius, (int)record.BossArchetype);
        if (Session.LocalClient != null)
        {
            BossVisuals.PlayEventFx(this, kind, at, dir, radius, record.BossArchetype);
        }
    }

    private void BroadcastAcidPoolSpawn(ActiveAcidPool pool)
    {
        foreach (var peerId in _views.Keys)
        {
            // This uses the same 175 flat range as the catch-up send in SendExistingAcidPoolsTo.
            if (FlatSquaredToPeer(peerId, pool.Position) > 30625f)
            {
                continue;
            }

            RpcId(peerId, MethodName.AcidPoolSpawnedRpc, pool.Id, pool.Position, pool.Radius, pool.Remaining);
        }

        if (Session.LocalClient != null)
        {
            SpawnAcidPoolVisualLocal(pool.Id, pool.Position, pool.Radius, pool.Remaining);
        }
    }

    private void RemoveAcidPool(int id)
    {
        if (!_acidPools.Remove(id))
        {
            return;
        }

        foreach (var peerId in _views.Keys)
        {
            RpcId(peerId, MethodName.AcidPoolRemovedRpc, id);
        }

        RemoveAcidPoolVisualLocal(id);
    }

    private void SpawnAcidGlobLocal(Vector3 origin, Vector3 velocity, float flightTime, float radius, Vector3 target)
    {
        BossVisuals.SpawnAcidGlob(this, origin, velocity, flightTime, radius);
        // The telegraph ring only shows for flights lasting at least one acid tick (0.45 s). Short
        // vomits land unannounced.
        if (flightTime >= AcidTickInterval)
        {
            BossVisuals.SpawnTelegraphRing(this, target, radius, new Color(0.35f, 1f, 0.22f), flightTime);
        }
    }

    private void SpawnAcidPoolVisualLocal(int id, Vector3 at, float radius, float duration)
    {
        // A repeated spawn for a known id keeps the existing node.
        if (_acidPoolVisuals.ContainsKey(id))
        {
            return;
        }

        var node = BossVisuals.CreateAcidPool(id, at, radius, duration);
        _acidPoolVisuals[id] = node;
        AddChild(node);
    }

    private void RemoveAcidPoolVisualLocal(int id)
    {
        // The node fades out rather than being freed at once. An already-freed node is skipped.
        if (_acidPoolVisuals.Remove(id, out var node) && GodotObject.IsInstanceValid(node))
        {
            node.BeginFade();
        }
    }
    #endregion

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BossEventFxRpc(int packed, int kind, Vector3 at, Vector3 dir, float radius, int archetype)
    {
        // Unknown FX kinds are dropped.
        if (!FromHost() || !Enum.IsDefined((BossFxKind)(byte)kind))
        {
            return;
        }

        // An unknown archetype still plays the effect, with no archetype's look.
        var arch = Enum.IsDefined((WardenArchetype)(byte)archetype) ? (WardenArchetype)(byte)archetype : WardenArchetype.None;
        BossVisuals.PlayEventFx(this, (BossFxKind)(byte)kind, at, dir, radius, arch);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BossHitPlayerRpc(long peerId, float damage, Vector3 knockback, string sourceName)
    {
        // A sender id of 0 means a local call. Any remote call must come from the host.
        if (Multiplayer.GetRemoteSenderId() != 0 && !FromHost())
        {
            return;
        }

        // A hit addressed to another peer is ignored.
        if (peerId == NetworkService.Instance.LocalPeerId) ApplyBossHitLocal(damage, knockback, sourceName);
    }
}
