using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// <para>
/// Proves that wildlife responds to its senses without opening a world:
/// sight with its cone, elevation and the ground in the way; hearing, smell and the torch; memory
/// of where a target was last seen; the hunter's choice between the visible player and the hidden
/// one; predation; and that a whole crowd of them stays cheap.
/// </para>
/// <para>
/// The performance scenario uses the same terrain function that drives the chunk colliders in the
/// client, so its ground positions come from the real hills.
/// </para>
/// </summary>
public static class SenseChecks
{
    private const float Step = 1f / 30f;

    private static int _failures;
    private static int _passes;

    /// <summary>Runs every scenario and returns the process exit code.</summary>
    public static int Run(int seed)
    {
        // The counters are static, so they're reset here for each Run.
        _failures = 0;
        _passes = 0;

        GD.Print($"[sensecheck] {AnimalDatabase.Count} species loaded");
        // Every scenario spawns these three species, and Get on a missing one would stop the run
        // partway. The stag and cow used later aren't checked here.
        if (!AnimalDatabase.Has("zombie") || !AnimalDatabase.Has("deer") || !AnimalDatabase.Has("wolf"))
        {
            GD.PrintErr("[sensecheck] FAILED: needs the zombie, deer and wolf species.");
            return 1;
        }

        SightSpotsAPlayerAhead();
        SightConeHidesAPlayerBehind();
        PlayerHighAboveGoesUnnoticed();
        HearingTurnsAZombieAround();
        TerrainBlocksSight();
        SmellCarriesDownwindOnly();
        NightBlindsDeerButNotTorches();
        CrouchingGetsCloserToDeer();
        LostTargetIsSearchedForNotTracked();
        HuntsTheSeenPlayerNotTheNearest();
        DeerBoltFromZombies();
        WolvesHuntKillAndEat();
        SatedWolvesIgnoreDeer();
        GroanDrawsTheHorde();
        LuredHordeStillHunts();
        HerdedHordeDoesNotNotice();
        FleeAvoidsTheSea();
        HerdsDefendAndScatter();
        RainMufflesFootsteps();
        KnockbackShovesAndStaggers();
        Performance(seed);

        GD.Print($"[sensecheck] {_passes} passed, {_failures} failed");
        if (_failures > 0)
        {
            GD.PrintErr("[sensecheck] FAILED");
            return 1;
        }

        GD.Print("[sensecheck] OK");
        return 0;
    }

    // --------------------------------------------------------------------- sense: sight

    private static void SightSpotsAPlayerAhead()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -15f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, -3f) };

        float spotted = stage.RunUntil(10f, () => zombie.State == AnimalState.Stalk);
        stage.Run(8f);

        Check("sight: a player standing 15 m ahead in daylight is spotted, chased and bitten", stage,
            spotted is > 0.3f and < 3f && stage.Bites(1) > 0,
            $"spotted after {spotted:0.00} s (sense {zombie.LastSense}), {stage.Bites(1)} bite(s)");
    }

    private static void SightConeHidesAPlayerBehind()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, 8f), crouch: true);
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 3f) };

        stage.Run(20f);

        Check("sight cone: a crouched, still player 8 m behind a zombie goes unnoticed", stage,
            !stage.EverIn(zombie, AnimalState.Stalk, AnimalState.Investigate, AnimalState.Attack),
            "states seen: " + stage.StatesOf(zombie));
    }

    private static void PlayerHighAboveGoesUnnoticed()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        stage.AddPlayer(peer: 1, new Vector3(0f, 200f, -10f));

        stage.Run(10f);

        Check("elevation: a player 200 m above a zombie goes unnoticed", stage,
            !stage.EverIn(zombie, AnimalState.Stalk, AnimalState.Investigate, AnimalState.Attack),
            "states seen: " + stage.StatesOf(zombie));
    }

    // --------------------------------------------------------------------- sense: hearing

    private static void HearingTurnsAZombieAround()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        // The player runs back and forth behind the zombie, 30 m out, downwind and out of the cone:
        // the only way it knows they are there is the sound.
        var player = stage.AddPlayer(peer: 1, new Vector3(0f, 0f, 30f), sprint: true);
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 3f) };
        player.Script = (p, time) =>
        {
            // The player sweeps 10 m either side along x. The velocity is set to the derivative of
            // that path, so sound comes from the real sprint speed while the position is placed
            // directly.
            float laneX = Mathf.Sin(time * 0.4f) * 10f;
            p.Velocity = new Vector3(Mathf.Cos(time * 0.4f) * 4f, 0f, 0f);
            p.Position = new Vector3(laneX, 0f, p.Position.Z);
        };

        float turned = stage.RunUntil(3f, () => zombie.State == AnimalState.Investigate);
        var heardBy = zombie.LastSense;
        float sawInstead = stage.RunUntil(30f, () => zombie.State == AnimalState.Stalk);

        Check("hearing: a player sprinting 30 m behind is heard, investigated, then seen and hunted", stage,
            turned >= 0f && heardBy == Sense.Hearing && sawInstead >= 0f,
            $"investigating after {turned:0.00} s by {heardBy}, hunting {sawInstead:0.0} s later");
    }

    // --------------------------------------------------------------------- sense: terrain occlusion

    private static void TerrainBlocksSight()
    {
        // A ridge 5 m high. It does not broadcast anything: the zombie only refuses to spot the
        // player because the ray from its eyes to theirs would pass through the ground on the way
        // over it. The other stage proves the same zombie sees the player on open ground.
        var stage = new Stage { Ground = (x, z) => Ridge(z, at: -12f, height: 5f) };
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -17f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, -3f) };
        stage.Run(15f);

        var open = new Stage();
        var openZombie = open.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        open.AddPlayer(peer: 1, new Vector3(0f, 0f, -17f));
        open.Ambient = open.Ambient with { Wind = new Vector2(0f, -3f) };
        open.Run(15f);

        Check("terrain: a ridge hides a player the same zombie spots at once on open ground", stage,
            !stage.EverIn(zombie, AnimalState.Stalk, AnimalState.Investigate)
            && open.EverIn(openZombie, AnimalState.Stalk),
            "behind ridge: " + stage.StatesOf(zombie) + "; open ground: " + open.StatesOf(openZombie));
    }

    private static void SmellCarriesDownwindOnly()
    {
        // The zombie faces +Z. A player 25 m upwind is behind it and quiet: only smell can find
        // them. The same player downwind never gives off a scent it can catch.
        var stage = new Stage();
        var smeller = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f));
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -25f), crouch: true);
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 5f) };

        float sensed = stage.RunUntil(3f, () => smeller.State == AnimalState.Investigate);
        var how = smeller.LastSense;
        float found = stage.RunUntil(40f, () => smeller.State is AnimalState.Stalk or AnimalState.Attack);

        var other = new Stage();
        var downwind = other.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f));
        other.AddPlayer(peer: 1, new Vector3(0f, 0f, -25f), crouch: true);
        other.Ambient = other.Ambient with { Wind = new Vector2(0f, -5f) };
        other.Run(15f);

        Check("smell: an upwind player is smelled and tracked down; a downwind one is not", stage,
            sensed >= 0f && how == Sense.Smell && found >= 0f
            && !other.EverIn(downwind, AnimalState.Investigate, AnimalState.Stalk),
            $"upwind: investigating at {sensed:0.00} s by {how}, found {found:0.0} s later; "
            + $"downwind: {other.StatesOf(downwind)}");
    }

    private static void NightBlindsDeerButNotTorches()
    {
        // A still, upright player 30 m ahead: by day a deer sees them; at midnight it does not;
        // at midnight with a lit torch it does again.
        var day = Exposure(daylight: 1f, torch: false, out var dayDeer);
        var night = Exposure(daylight: Senses.DaylightAt(0f), torch: false, out var nightDeer);
        var torch = Exposure(daylight: Senses.DaylightAt(0f), torch: true, out var torchDeer);

        Check("light: a deer sees a still player at 30 m by day, not at midnight, and a torch gives them away", day,
            day.EverIn(dayDeer, AnimalState.Alert)
            && !night.EverIn(nightDeer, AnimalState.Alert, AnimalState.Flee)
            && torch.EverIn(torchDeer, AnimalState.Alert),
            $"day {day.StatesOf(dayDeer)}; night {night.StatesOf(nightDeer)}; torch {torch.StatesOf(torchDeer)}");
    }

    private static void CrouchingGetsCloserToDeer()
    {
        // The reading is taken at the moment the deer *takes off*, not once everything has settled.
        float BoltDistance(bool crouch)
        {
            var stage = new Stage();
            var deer = stage.Spawn("deer", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
            // The player starts 50 m away and walks in, so the test does not depend on where the
            // deer happens to look when they arrive.
            var player = stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -50f), crouch: crouch);
            stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, -3f) };
            float speed = crouch ? 1.0f : 1.4f;
            player.Script = (p, _) =>
            {
                // The player walks in until 2 m short of the deer and then stands still. A deer
                // that never bolts leaves the reading at about 2 m.
                if (p.Position.Z < -2f)
                {
                    p.Velocity = new Vector3(0f, 0f, speed);
                }
                else
                {
                    p.Velocity = Vector3.Zero;
                }
            };

            stage.RunUntil(60f, () => deer.State == AnimalState.Flee);
            // The distance is flat, taken on the ground plane, so terrain height plays no part in
            // it.
            return Senses.Flat(deer.Position, player.Position);
        }

        float upright = BoltDistance(crouch: false);
        float crouched = BoltDistance(crouch: true);

        Check("stealth: crouch-walking gets much closer to a deer than walking upright", null,
            crouched < upright - 5f,
            $"bolted at {upright:0.0} m upright, {crouched:0.0} m crouched");
    }

    // --------------------------------------------------------------------- awareness over time

    private static void LostTargetIsSearchedForNotTracked()
    {
        // A ridge hides the player; the zombie hunts them, sight is lost, and it searches for where
        // it last saw them instead of knowing they moved on.
        var stage = new Stage { Ground = (x, z) => Ridge(x, 15f, 6f) };
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        var player = stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -12f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(3f, 0f) };

        stage.RunUntil(5f, () => zombie.State == AnimalState.Stalk);
        // The zombie keeps hunting for 0.3 s so it gets a last sighting before the player jumps
        // behind the ridge.
        stage.Run(0.3f);
        // The player moves 30 m along x to the far side of the ridge at x 15, and crouches so that
        // noise doesn't give them away.
        player.Position = new Vector3(30f, 0f, -12f);
        player.Crouch = true;
        float closest = float.MaxValue;
        bool searched = false;
        stage.Run(40f, () =>
        {
            closest = Mathf.Min(closest, Senses.Flat(zombie.Position, player.Position));
            searched |= zombie.State == AnimalState.Investigate && zombie.Searching;
        });

        Check("memory: a player who breaks line of sight is searched for where last seen, then given up on", stage,
            searched && stage.Bites(1) == 0 && closest > 14f
            && zombie.State is AnimalState.Idle or AnimalState.Graze or AnimalState.Alert,
            $"searched={searched}, closest approach {closest:0.0} m, ended {zombie.State}, "
            + $"states {stage.StatesOf(zombie)}");
    }

    private static void HuntsTheSeenPlayerNotTheNearest()
    {
        // Two players, neither of them standing upwind. One is 10 m away but behind a low ridge.
        // The other is 16 m away and in full view: the zombie takes the one it can see.
        var stage = new Stage { Ground = (x, z) => Ridge(z, 5f, 5f) };
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        stage.AddPlayer(peer: 2, new Vector3(0f, 0f, 10f));
        stage.AddPlayer(peer: 3, new Vector3(0f, 0f, -16f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, -3f) };

        stage.RunUntil(8f, () => zombie.State == AnimalState.Stalk);
        var chose = zombie.Target;
        stage.Run(14f);

        Check("targeting: a zombie hunts the player it can see, not the nearer one it cannot", stage,
            chose == Quarry.Player(3) && stage.Bites(3) > 0 && stage.Bites(2) == 0,
            $"chased {chose}, bites on 3: {stage.Bites(3)}, on 2: {stage.Bites(2)}");
    }

    // --------------------------------------------------------------------- predation

    private static void DeerBoltFromZombies()
    {
        // A deer in a clearing, and a zombie wandering straight over to it. The zombie is puppeted
        // toward the deer: the scenario is about what the deer does when it sees one coming.
        var stage = new Stage();
        var deer = stage.Spawn("deer", new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f));
        var zombie = stage.Spawn("zombie", new Vector3(45f, 0f, 0f), new Vector3(-1f, 0f, 0f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 3f) };
        stage.Puppet(zombie, (animal, _) =>
        {
            var toward = deer.Position - animal.Position;
            toward.Y = 0f;
            // The puppet walks the zombie at 1 m/s straight at the deer and stops within 1 m of
            // it.
            animal.Desired = toward.LengthSquared() > 1f ? toward.Normalized() * 1f : Vector3.Zero;
        });

        float bolted = stage.RunUntil(40f, () => deer.State == AnimalState.Flee);
        float at = Senses.Flat(deer.Position, zombie.Position);
        var fleeingFrom = deer.Target;
        stage.Run(4f);
        float after = Senses.Flat(deer.Position, zombie.Position);

        Check("prey: a deer bolts from a zombie walking into view, and gets away", stage,
            bolted >= 0f && fleeingFrom == Quarry.Creature(zombie.Id) && after > at + 10f,
            $"bolted at {at:0.0} m from {fleeingFrom}, {after:0.0} m apart 4 s later");
    }

    private static void WolvesHuntKillAndEat()
    {
        // Three hungry wolves on a deer in the open. The deer is spawned in sight, so the
        // chase is the thing being shown rather than the finding of it.
        var stage = new Stage();
        var wolves = new List<AnimalRecord>
        {
            stage.Spawn("wolf", new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), herd: 1),
            stage.Spawn("wolf", new Vector3(-2f, 0f, 2f), new Vector3(1f, 0f, 0f), herd: 1),
            stage.Spawn("wolf", new Vector3(-2f, 0f, -2f), new Vector3(0f, 0f, 1f), herd: 1),
        };
        var deer = stage.Spawn("deer", new Vector3(34f, 0f, 0f), new Vector3(1f, 0f, 0f), herd: 2);
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 3f) };

        float killed = stage.RunUntil(120f, () => deer.IsDead);
        stage.Run(1f);

        // Each wolf must both be sated and be back to grazing a second after the kill, which shows
        // the whole pack fed and not just the one that made the kill.
        var leftSated = wolves.All(wolf => wolf.SatedTimer > 0f && wolf.State == AnimalState.Graze);
        Check("predation: a hungry wolf pack runs down a deer, and the whole pack eats", stage,
            killed >= 0f && leftSated,
            $"deer dead after {killed:0.0} s; pack {string.Join(", ", wolves.Select(w => $"{w.State}/sated {w.SatedTimer:0}s"))}; "
            + $"deer fatigue at the end {deer.Fatigue:0.00}");
    }

    private static void SatedWolvesIgnoreDeer()
    {
        // A wolf that has just eaten does not go hunting again; a deer wandering close to it is
        // safe.
        var stage = new Stage();
        var wolf = stage.Spawn("wolf", new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f));
        var deer = stage.Spawn("deer", new Vector3(20f, 0f, 0f), new Vector3(1f, 0f, 0f), herd: 2);
        // 300 s is far longer than the 10 s run, so the wolf stays sated all the way through.
        wolf.SatedTimer = 300f;
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 3f) };

        stage.Run(10f);

        Check("predation: a wolf that has just eaten leaves deer alone", stage,
            !stage.EverIn(wolf, AnimalState.Stalk, AnimalState.Attack) && !deer.IsDead,
            "wolf " + stage.StatesOf(wolf) + "; deer " + stage.StatesOf(deer));
    }

    // --------------------------------------------------------------------- awareness spreads

    private static void GroanDrawsTheHorde()
    {
        // Two zombies and a player. One of them sees the player and puts out a groan; the other,
        // which has not seen them at all and is facing away from them, wanders over and joins the
        // hunt.
        var stage = new Stage();
        var spotter = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f), herd: 1);
        var other = stage.Spawn("zombie", new Vector3(30f, 0f, 5f), new Vector3(1f, 0f, 0f), herd: 2);
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -15f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(-4f, 0f) };

        // The spotter has to be hunting first, so any groan the other zombie answers comes after
        // the sighting.
        stage.RunUntil(5f, () => spotter.State == AnimalState.Stalk);
        float roused = stage.RunUntil(3f, () => other.State == AnimalState.Investigate);
        var how = other.LastSense;
        float joined = stage.RunUntil(40f, () => other.State is AnimalState.Stalk or AnimalState.Attack);

        Check("horde: one zombie's groan draws another out of sight, which then hunts on sight", stage,
            roused >= 0f && how == Sense.Hearing && joined >= 0f,
            $"answered after {roused:0.00} s by {how}, joined the hunt {joined:0.0} s later "
            + $"(states {stage.StatesOf(other)})");
    }

    private static void LuredHordeStillHunts()
    {
        // A zombie being led along its road still finds a player standing beside it.
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f), herd: -1);
        stage.AddPlayer(peer: 1, new Vector3(4f, 0f, -8f));

        float lureIn = 0f;
        float noticed = stage.RunUntil(20f, () =>
        {
            // The lure is renewed once a second. It only steers while the zombie has no target, so
            // it doesn't drag the zombie off a player it has found.
            lureIn -= Step;
            if (lureIn <= 0f)
            {
                lureIn = 1f;
                if (zombie.Target.IsNone)
                {
                    AnimalBrain.OnHerded(zombie, new Vector3(0f, 0f, 40f), 30f);
                }
            }
            return zombie.State is AnimalState.Stalk or AnimalState.Attack;
        });

        Check("horde: a zombie lured along its road still hunts the player beside it", stage,
            noticed >= 0f,
            $"states {stage.StatesOf(zombie)}, target {zombie.Target}, awareness {zombie.Awareness:0.00}");
    }

    private static void HerdedHordeDoesNotNotice()
    {
        // A zombie far from any player, walking its road: whatever the air carries is too far off
        // to read, and a player out of sight is too far off to hear. It keeps its head down and
        // reaches its waypoint.
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f), herd: -1);
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, 120f));

        float lureIn = 0f;
        bool noticed = false;
        stage.Run(15f, () =>
        {
            lureIn -= Step;
            if (lureIn <= 0f)
            {
                lureIn = 1f;
                AnimalBrain.OnHerded(zombie, new Vector3(0f, 0f, -40f), 30f);
            }
            // Not `zombie.Awareness > 0`: a player walking straight up the road drags the overall
            // reading from nothing to a touch over zero, which says nothing about what it noticed.
            noticed |= zombie.State is AnimalState.Alert or AnimalState.Stalk or AnimalState.Investigate
                      || !zombie.Target.IsNone;
        });

        Check("horde: a zombie walking its road notices no one it has not sensed", stage,
            !noticed && zombie.Position.Z < -5f,
            $"states {stage.StatesOf(zombie)}, ended at {zombie.Position.Snapped(Vector3.One * 0.1f)}");
    }

    // --------------------------------------------------------------------- fleeing keeps to the land

    private static void FleeAvoidsTheSea()
    {
        // A beach: dry land to the west, the sea to the east, and a deer standing a few metres
        // inland of the shore. A player arrives and the deer bolts; it must run along the land
        // rather than into the water.
        float Beach(float x, float z) => Mathf.Lerp(4f, -4f, Mathf.SmoothStep(-2f, 6f, x));

        var stage = new Stage { Ground = Beach };
        var deer = stage.Spawn("deer", new Vector3(-4f, 0f, 0f), new Vector3(-1f, 0f, 0f));
        var player = stage.AddPlayer(peer: 1, new Vector3(-26f, 0f, 0f));
        stage.Ambient = stage.Ambient with { Wind = new Vector2(0f, 3f) };
        player.Script = (p, _) => p.Velocity = new Vector3(1.4f, 0f, 0f);

        float lowest = float.MaxValue;
        stage.RunUntil(20f, () => deer.State == AnimalState.Flee);
        // The lowest point is only tracked after the deer has bolted, so the way it ran is what
        // gets checked.
        stage.Run(8f, () => lowest = Mathf.Min(lowest, deer.Position.Y));

        Check("terrain: a deer cornered on a beach flees along the shore, not into the sea", stage,
            stage.EverIn(deer, AnimalState.Flee) && lowest >= 0f,
            $"lowest ground reached {lowest:0.00} m, ended at {deer.Position.Snapped(Vector3.One * 0.1f)}");
    }

    private static void HerdsDefendAndScatter()
    {
        var stage = new Stage();
        var stags = new List<AnimalRecord>
        {
            stage.Spawn("stag", new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), herd: 1),
            stage.Spawn("stag", new Vector3(3f, 0f, 1f), new Vector3(1f, 0f, 0f), herd: 1),
            stage.Spawn("stag", new Vector3(1f, 0f, 3f), new Vector3(1f, 0f, 0f), herd: 1),
        };
        var deer = new List<AnimalRecord>
        {
            stage.Spawn("deer", new Vector3(0f, 0f, 60f), new Vector3(1f, 0f, 0f), herd: 2),
            stage.Spawn("deer", new Vector3(3f, 0f, 61f), new Vector3(1f, 0f, 0f), herd: 2),
            stage.Spawn("deer", new Vector3(1f, 0f, 63f), new Vector3(1f, 0f, 0f), herd: 2),
        };
        stage.AddPlayer(peer: 1, new Vector3(-12f, 0f, 30f), crouch: true);
        stage.Ambient = stage.Ambient with { Daylight = 0.2f, Wind = new Vector2(-3f, 0f) };

        // Hurt one stag: the rest turn on whoever did it. Hurt one deer: the rest scatter.
        stage.Hurt(stags[0], 5f, from: Quarry.Player(1));
        stage.Hurt(deer[0], 5f, from: Quarry.Player(1));
        stage.Run(0.5f);

        bool defended = stags.All(s => s.State is AnimalState.Stalk or AnimalState.Attack
                                       && s.Target == Quarry.Player(1));
        bool scattered = deer.All(d => d.State == AnimalState.Flee);
        stage.Run(15f);

        Check("herds: hurting one stag turns the whole herd on you; hurting a deer scatters its herd", stage,
            defended && scattered && stage.Bites(1) > 0,
            $"stags {string.Join(",", stags.Select(s => s.State))} → {stage.Bites(1)} hit(s); "
            + $"deer {string.Join(",", deer.Select(d => d.State))}");
    }

    // --------------------------------------------------------------------- weather and shoving

    private static void RainMufflesFootsteps()
    {
        // The same sprint, 44 m away, behind a zombie facing away: heard in the dry, lost in a
        // downpour.
        static bool Heard(float rain)
        {
            var stage = new Stage();
            var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
            var player = stage.AddPlayer(peer: 1, new Vector3(0f, 0f, 44f), sprint: true);
            stage.Ambient = stage.Ambient with { Rain = rain, Wind = new Vector2(0f, 3f) };
            // The position is reset every tick, so the player stays 44 m out while still giving
            // off the speed of a sprint.
            player.Script = (p, _) => { p.Velocity = new Vector3(6f, 0f, 0f); p.Position = new Vector3(0f, 0f, 44f); };
            return stage.RunUntil(4f, () => zombie.State == AnimalState.Investigate) >= 0f;
        }

        bool dry = Heard(0f);
        bool soaked = Heard(1f);

        Check("hearing: a sprint 44 m away is heard in the dry and lost in a downpour", null,
            dry && !soaked,
            $"dry heard={dry}, downpour heard={soaked}");
    }

    private static void KnockbackShovesAndStaggers()
    {
        // A zombie biting a player 1.4 m away is struck once; the distance it is pushed and the
        // time until its next bite are measured for each weapon.
        (float Shoved, float NextBite, float ShoveOnPlayer) BlowWith(string item, float power)
        {
            var stage = new Stage();
            var zombie = stage.Spawn("zombie", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f));
            stage.AddPlayer(peer: 1, new Vector3(0f, 0f, 1.4f));
            stage.Ambient = stage.Ambient with { Wind = new Vector2(3f, 0f) };
            // The zombie has to be biting already, so the second bite count measures the delay the
            // blow causes.
            stage.RunUntil(5f, () => stage.Bites(1) > 0);
            int bitesBefore = stage.Bites(1);
            var from = zombie.Position;

            float speed = Knockback.Speed(ItemDatabase.Get(item).Knockback, power, zombie.Species.Mass);
            var impulse = Knockback.Impulse(new Vector3(0f, 0f, 1.4f), zombie.Position, speed, Vector3.Forward);
            stage.Hurt(zombie, 1f, Quarry.Player(1), impulse);
            stage.Run(0.8f);
            float shoved = Senses.Flat(from, zombie.Position);

            float re = stage.RunUntil(10f, () => stage.Bites(1) > bitesBefore);
            // RunUntil counts from the end of the 0.8 s watch, so that time is added back. A
            // missed second bite gives -1 + 0.8 = -0.2.
            return (shoved, re + 0.8f, stage.LastShoveOnPlayer.Length());
        }

        var knife = BlowWith("knife", 0.8f);
        var crowbar = BlowWith("crowbar", 2.4f);

        Check("knockback: a charged crowbar blow shoves a zombie away and delays its bite; a knife barely moves it",
            null,
            crowbar.Shoved > knife.Shoved * 4f && crowbar.NextBite > knife.NextBite + 1f
            && knife.ShoveOnPlayer > 2f,
            $"knife: pushed {knife.Shoved:0.00} m, next bite after {knife.NextBite:0.0} s; "
            + $"heavy crowbar: pushed {crowbar.Shoved:0.00} m, next bite after {crowbar.NextBite:0.0} s; "
            + $"zombie bite shoves the player at {knife.ShoveOnPlayer:0.0} m/s");
    }

    // --------------------------------------------------------------------- performance

    private static void Performance(int seed)
    {
        var worldSeed = new WorldSeed(seed);
        var surface = new TerrainSurface(
            new TerrainField(worldSeed, WorldPreset.Resolve("archipelago"), natureMatters: true, seaMatters: true),
            new TerrainOverlay());

        if (!FindLand(surface, out var centre))
        {
            Check("performance: perception cost on real terrain", null, false, "no land near the origin");
            return;
        }

        var stage = new Stage { Ground = (x, z) => surface.Height(x, z) };
        string[] species = { "zombie", "deer", "wolf", "stag", "cow" };
        for (int i = 0; i < 40; i++)
        {
            // 2.39996 radians is the golden angle, about 137.5°.
            float angle = i * 2.39996f; // the golden angle, so they spread rather than clump
            // Spacing grows from 8 m to about 70 m over the 40 animals, which keeps them all
            // within sensing reach of the players near the centre.
            float distance = 8f + i * 1.6f;
            var at = new Vector3(centre.X + Mathf.Cos(angle) * distance, 0f, centre.Z + Mathf.Sin(angle) * distance);
            var facing = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            // Herds are assigned as i mod 7, so each herd mixes species and herd 0 shares its
            // number with the default.
            stage.Spawn(species[i % species.Length], at, facing, herd: i % 7, rest: false);
        }

        // Four people running about, which is what gives the whole crowd something to sense.
        for (int i = 0; i < 4; i++)
        {
            // The players stand in a row 12 m apart: x offsets -18, -6, 6 and 18, all 20 m along
            // +z from the centre.
            var player = stage.AddPlayer(peer: 10 + i, centre + new Vector3(i * 12 - 18, 0f, 20f));
            // The loop index is copied so each closure keeps its own phase.
            int lane = i;
            player.Script = (p, time) =>
                p.Velocity = new Vector3(Mathf.Sin(time * 0.3f + lane), 0f, Mathf.Cos(time * 0.3f + lane)) * 3.5f;
        }

        ulong before = Time.GetTicksUsec();
        stage.Run(20f);
        // Microseconds are turned into milliseconds.
        double total = (Time.GetTicksUsec() - before) / 1000.0;

        // 20 s at 30 Hz is 600 ticks; 40 animals make 24,000 animal-ticks.
        double updates = stage.Animals.Count * (20f / Step);
        double microsecondsEach = total * 1000.0 / updates;
        // 600 ticks are divided into the total, so 1.0 ms per frame is the budget for the whole
        // crowd, not for each animal.
        double frameMs = total / (20f / Step); // what one physics frame costs, all 40

        // What those runs paid for the ground alone, from the same context the chunks use: the
        // cost of one height sample on this terrain, multiplied by the samples a frame actually
        // makes, when the animals were standing somewhere.
        ulong then = Time.GetTicksUsec();
        float sink = 0f;
        // A grid 200 wide and 100 deep at 1 m spacing gives 20,000 samples next to the crowd.
        for (int i = 0; i < 20000; i++)
        {
            sink += surface.Height(centre.X + i % 200, centre.Z + i / 200);
        }
        double perSample = (Time.GetTicksUsec() - then) / 20000.0;
        double samplesPerFrame = stage.HeightCalls / (20f / Step);

        GD.Print($"[sensecheck]      height field: {perSample:0.00} µs a sample, {samplesPerFrame:0} samples a frame "
                 + $"= {perSample * samplesPerFrame / 1000.0:0.000} ms of the frame (sink {sink % 1f:0.0})");
        Check("performance: 40 active animals + 4 players on real terrain, all senses running", null,
            frameMs < 1.0,
            $"{microsecondsEach:0.0} µs per animal-tick, {frameMs:0.000} ms per 30 Hz frame for all 40 "
            + $"(the active tier runs at physics rate; senses at {AnimalBrain.ReactionRate:0} Hz)");
    }

    // --------------------------------------------------------------------- harness

    private static void Check(string name, Stage? stage, bool passed, string detail)
    {
        // A broken perception rule fails the scenario even when its own outcome passed. Checks
        // given no stage skip this, because they build their stages inside helpers.
        if (stage != null && stage.Violations.Count > 0)
        {
            passed = false;
            detail += " | RULE BROKEN: " + string.Join("; ", stage.Violations);
        }

        if (passed)
        {
            _passes++;
            GD.Print("[sensecheck] PASS " + name + "\n[sensecheck]      " + detail);
        }
        else
        {
            _failures++;
            GD.PrintErr("[sensecheck] FAIL " + name + "\n[sensecheck]      " + detail);
        }
    }

    private static float Ridge(float along, float at, float height)
    {
        // The ridge is a Gaussian bump of width 2.5 m around "at". At 2.5 m off the crest it is
        // height·e⁻¹, about 37%, and it has nearly vanished 7 m out.
        float d = (along - at) / 2.5f;
        return height * Mathf.Exp(-d * d);
    }

    private static bool FindLand(TerrainSurface surface, out Vector3 centre)
    {
        // The search points lie on a golden-angle spiral with about one point per 1250 m². 400
        // points reach about 400 m from the origin, and the first point higher than 3 m wins.
        for (int i = 0; i < 400; i++)
        {
            float angle = i * 2.39996f;
            float distance = 20f * Mathf.Sqrt(i);
            float x = Mathf.Cos(angle) * distance;
            float z = Mathf.Sin(angle) * distance;
            if (surface.Height(x, z) > 3f)
            {
                centre = new Vector3(x, surface.Height(x, z), z);
                return true;
            }
        }

        centre = Vector3.Zero;
        return false;
    }

    private static Stage Exposure(float daylight, bool torch, out AnimalRecord deer)
    {
        var stage = new Stage();
        deer = stage.Spawn("deer", new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -1f));
        stage.AddPlayer(peer: 1, new Vector3(0f, 0f, -30f), torch: torch);
        stage.Ambient = stage.Ambient with { Daylight = daylight, Wind = new Vector2(0f, -3f) };
        stage.Run(6f);
        return stage;
    }

    // --------------------------------------------------------------------- world seam

    private sealed class Stage : IAnimalHabitat
    {
        private long _serial;
        private readonly List<SoundEvent> _sounds = new();
        private readonly List<float> _soundTimes = new();
        private readonly Dictionary<long, int> _bites = new();
        private readonly Dictionary<int, HashSet<AnimalState>> _states = new();
        private readonly Dictionary<int, Action<AnimalRecord, float>> _puppets = new();
        private float _clock;
        private ulong _tick;
        private int _nextIndex;

        public Func<float, float, float> Ground = (_, _) => 0f;
        public Ambience Ambient = Ambience.Noon;
        public long HeightCalls;
        public Vector3 LastShoveOnPlayer;

        public readonly List<AnimalRecord> Animals = new();

        public readonly List<Player> Players = new();

        public readonly List<string> Violations = new();

        public IReadOnlyList<SoundEvent> Sounds => _sounds;

        public AnimalRecord Spawn(string species, Vector3 at, Vector3 facing, int herd = 0, bool rest = true)
        {
            var definition = AnimalDatabase.Get(species);
            var position = new Vector3(at.X, Ground(at.X, at.Z), at.Z);
            var record = new AnimalRecord
            {
                Id = AnimalId.Make(0, 0, _nextIndex++),
                Species = definition,
                Home = position,
                Herd = herd,
                Position = position,
                Goal = position + facing,
                Health = definition.MaxHealth,
                Yaw = Mathf.Atan2(-facing.X, -facing.Z),
                State = AnimalState.Idle,
                StateTimer = rest ? 1e6f : 1f,
            };
            Animals.Add(record);
            // The state history starts with Idle, so StatesOf always lists at least one state.
            _states[record.Id.Packed] = new HashSet<AnimalState> { record.State };
            return record;
        }

        public Player AddPlayer(long peer, Vector3 at, bool sprint = false, bool crouch = false, bool torch = false)
        {
            var player = new Player
            {
                Peer = peer,
                Position = at.Y != 0f ? at : new Vector3(at.X, Ground(at.X, at.Z), at.Z),
                Sprint = sprint,
                Crouch = crouch,
                Torch = torch,
            };
            Players.Add(player);
            return player;
        }

        public void Puppet(AnimalRecord record, Action<AnimalRecord, float> drive) => _puppets[record.Id.Packed] = drive;

        public int Bites(long peer) => _bites.GetValueOrDefault(peer);

        public bool EverIn(AnimalRecord record, params AnimalState[] states) =>
            states.Any(_states[record.Id.Packed].Contains);

        public string StatesOf(AnimalRecord record) => string.Join("/", _states[record.Id.Packed]);

        /// <summary>
        /// Advances every scripted player and animal one 30 Hz step at a time, for that many
        /// seconds. Players move by their own script; those standing on the ground follow it.
        /// </summary>
        public void Run(float seconds, Action? each = null)
        {
            // Seconds are rounded to whole 30 Hz ticks; 0.3 s is 9 ticks and 20 s is 600.
            int ticks = Mathf.RoundToInt(seconds / Step);
            for (int i = 0; i < ticks; i++)
            {
                Advance();
                each?.Invoke();
            }
        }

        public float RunUntil(float seconds, Func<bool> condition)
        {
            int ticks = Mathf.RoundToInt(seconds / Step);
            for (int i = 0; i < ticks; i++)
            {
                Advance();
                if (condition())
                {
                    // This returns the time elapsed inside this call, not the stage clock. Calls
                    // made one after another each count from zero; for example, sawInstead is
                    // measured from the moment the zombie turned.
                    return (i + 1) * Step;
                }
            }

            // -1 means the condition never held, which is why the checks test for ">= 0".
            return -1f;
        }

        public bool Hurt(AnimalRecord victim, float amount, Quarry from, Vector3 knockback = default)
        {
            if (victim.IsDead)
            {
                return false;
            }

            // If the attacker can't be located, for example when it has died or has no player
            // entry, the victim's own position stands in as where the blow came from.
            var from3 = Locate(from, out var where) ? where.Position : victim.Position;
            bool killed = victim.ApplyDamage(amount);
            victim.Shove(knockback);
            AnimalBrain.OnDamaged(victim, this, from, from3);
            // The pain or death cry goes out as an ordinary sound, so herd-mates and other animals
            // react to it through hearing like any other noise.
            MakeSound(victim.Position, killed ? 40f : 30f,
                killed ? SoundKind.Death : SoundKind.Pain, from, victim);
            Observe();
            return killed;
        }

        private void Advance()
        {
            _clock += Step;
            _tick++;
            foreach (var player in Players)
            {
                player.Script?.Invoke(player, _clock);
                var moved = player.Position + player.Velocity * Step;
                // A player not standing on the ground keeps the height they were given and moves
                // in a straight line, so the 200 m elevation case stays aloft. A player on the
                // ground is put back on the terrain at the new spot after each step.
                player.Position = player.Position.Y != Ground(player.Position.X, player.Position.Z)
                    ? moved
                    : new Vector3(moved.X, Ground(moved.X, moved.Z), moved.Z);
            }

            // Sounds are kept in the order they were made, so the oldest is always at the front; a
            // sound older than 1.2 s drops out here and no animal can hear it on a later tick.
            while (_soundTimes.Count > 0 && _clock - _soundTimes[0] > 1.2f)
            {
                _sounds.RemoveAt(0);
                _soundTimes.RemoveAt(0);
            }

            // Every animal is decided first and all are moved in the next loop. So each brain on
            // this tick sees the others where they stood at the end of the last tick, whatever its
            // place in the list.
            foreach (var animal in Animals)
            {
                var before = animal.State;
                if (_puppets.TryGetValue(animal.Id.Packed, out var drive))
                {
                    drive(animal, _clock);
                }
                else
                {
                    AnimalBrain.Tick(animal, this, Step, _tick);
                }

                // This runs after both puppets and brains. A puppet never changes its own State,
                // so in practice the rule only catches brain-driven hunts.
                Enforce(animal, before);
            }

            // The world does the moving, as the client does.
            foreach (var animal in Animals)
            {
                // A stagger or a shove faster than 0.1 m/s takes the place of the brain's chosen
                // velocity. The animal is carried by the blow until it dies away instead of
                // walking on through it.
                var velocity = animal.IsStaggered || animal.ShoveVelocity.LengthSquared() > 0.01f
                    ? animal.ShoveVelocity
                    : animal.Desired;
                var step = velocity * Step;
                animal.Speed = velocity.Length();
                float x = animal.Position.X + step.X;
                float z = animal.Position.Z + step.Z;
                // Animals always stand on the ground: their height comes from the terrain at the
                // new x and z, never from the Y of the step.
                animal.Position = new Vector3(x, Ground(x, z), z);
            }

            // States are recorded once per tick, so EverIn misses a state entered and left inside
            // a single tick. Hurt records again so the reaction to a blow is caught straight away.
            Observe();
        }

        /// <summary>
        /// An animal may only begin hunting on sight, touch or a hunch. Starting a hunt on sound
        /// or scent alone is a shortcut past the terrain and elevation checks, and is reported as
        /// a broken rule.
        /// </summary>
        private void Enforce(AnimalRecord animal, AnimalState before)
        {
            bool noticing = animal.State is AnimalState.Stalk or AnimalState.Attack;
            bool was = before is AnimalState.Stalk or AnimalState.Attack;
            // The rule only looks at the moment of entering Stalk or Attack. Moving between the
            // two, or staying in them, is never reported whatever the sense.
            if (noticing && !was
                && animal.LastSense is not (Sense.Sight or Sense.Touch or Sense.Hunch))
            {
                Violations.Add($"{animal.Species.Id} {animal.Id} began {animal.State} on {animal.LastSense}");
            }
        }

        private void Observe()
        {
            foreach (var animal in Animals)
            {
                _states[animal.Id.Packed].Add(animal.State);
            }
        }

        // --- IAnimalHabitat

        public float Height(float x, float z)
        {
            HeightCalls++;
            return Ground(x, z);
        }

        public Ambience AmbientAt(Vector3 position) => Ambient;

        /// <summary>
        /// Anything at or above half daylight counts as day. Exposure's 1 passes, and so does
        /// Ambience.Noon if its daylight is at or above 0.5.
        /// </summary>
        public bool IsDaytime(Vector3 position) => Ambient.Daylight >= 0.5f;

        public float Menace { get; set; }

        public void Gather(AnimalRecord record, float radius, List<Presence> into)
        {
            foreach (var player in Players)
            {
                // Distances here are full 3D, so a player high above is out of range even when
                // directly overhead.
                if (player.Position.DistanceTo(record.Position) <= radius)
                {
                    into.Add(PresenceOf(player));
                }
            }

            foreach (var other in Animals)
            {
                // Animals only show up to one another when AnimalBrain.Notices allows it. The
                // radius alone doesn't decide it.
                if (other.Position.DistanceTo(record.Position) <= radius && AnimalBrain.Notices(record, other))
                {
                    into.Add(Senses.AnimalPresence(other, other.Desired, crouched: false));
                }
            }
        }

        public bool Locate(Quarry who, out Presence presence)
        {
            if (who.IsPlayer)
            {
                var player = Players.FirstOrDefault(p => p.Peer == who.Peer);
                if (player != null)
                {
                    presence = PresenceOf(player);
                    return true;
                }
            }

            if (who.IsAnimal)
            {
                var other = Animals.FirstOrDefault(a => a.Id.Packed == who.Animal && !a.IsDead);
                if (other != null)
                {
                    presence = Senses.AnimalPresence(other, other.Desired, crouched: false);
                    return true;
                }
            }

            presence = default;
            return false;
        }

        public void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord? madeBy)
        {
            _sounds.Add(new SoundEvent(++_serial, position, radius, kind, about,
                madeBy?.Id.Packed ?? -1, madeBy?.Species));
            _soundTimes.Add(_clock);
        }

        public Vector3 HerdCentre(AnimalRecord record)
        {
            var centre = Vector3.Zero;
            int count = 0;
            foreach (var other in Animals)
            {
                if (other.Herd == record.Herd && !other.IsDead)
                {
                    centre += other.Position;
                    count++;
                }
            }

            // If no herd-mate is alive, the animal falls back to its home spot as the centre, so
            // there is never a division by zero.
            return count == 0 ? record.Home : centre / count;
        }

        public Vector3 Separation(AnimalRecord record)
        {
            // The shared crowding function, over every other animal here: this is the script
            // running, not pressure applied by hand.
            var push = Vector3.Zero;
            Crowding.Accumulate(record, Animals, ref push);
            // The push is capped at length 1 but a weaker push keeps its size, so light crowding
            // stays gentle.
            return push.LengthSquared() > 1f ? push.Normalized() : push;
        }

        public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit)
        {
            // The list is copied before the visit, so a visit that spawns or removes animals can't
            // break the loop.
            foreach (var other in Animals.ToArray())
            {
                // Herd 0 is the default for Spawn, so animals spawned with no herd all count as
                // mates of each other.
                if (!ReferenceEquals(other, record) && other.Herd == record.Herd && !other.IsDead)
                {
                    visit(other);
                }
            }
        }

        public bool Strike(AnimalRecord record, Quarry target)
        {
            if (!Locate(target, out var where))
            {
                return false;
            }

            var impulse = Knockback.Impulse(record.Position, where.Position,
                Knockback.Speed(record.Species.Knockback, 1f, where.Species?.Mass ?? 80f),
                where.Position - record.Position);

            if (target.IsPlayer)
            {
                // Bites on players are only counted, along with the push they would give. The
                // player takes no damage, and the call reports no kill.
                _bites[target.Peer] = Bites(target.Peer) + 1;
                LastShoveOnPlayer = impulse;
                return false;
            }

            var victim = Animals.FirstOrDefault(a => a.Id.Packed == target.Animal);
            // An animal target is hurt for the species' damage, so kills, death sounds and
            // OnDamaged reactions all follow the same path as an outside blow.
            return victim != null && Hurt(victim, record.Species.Damage, Quarry.Creature(record.Id), impulse);
        }

        private static Presence PresenceOf(Player player) =>
            Senses.PlayerPresence(player.Peer, player.Position, player.Velocity,
                sprint: player.Sprint, crouch: player.Crouch, firing: false, noisy: false, exposed: false,
                torch: player.Torch, burning: false);

        public sealed class Player
        {
            public long Peer;
            public Vector3 Position;
            public Vector3 Velocity;
            public bool Sprint;
            public bool Crouch;
            public bool Torch;
            public Action<Player, float>? Script;
        }
    }
}
