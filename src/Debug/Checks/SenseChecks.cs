/*
 * Runs scripted scenarios that drive the real animal brain inside a private Stage world, checks
 * how the animals behave, and prints a PASS or FAIL line for each. Run returns 1 if any check
 * fails and 0 if all pass. Each scenario builds its own Stage, spawns animals and players, sets
 * the ambience, and advances fixed frames through Run or RunUntil before giving Check a verdict.
 * Stage implements IAnimalHabitat and ISightWorld, so the brain reads heights, nearby presences,
 * sounds and herds and makes strikes through it. Each frame, Advance moves players, expires old
 * sounds, ticks or puppets each animal, applies motion and records every state seen. Enforce logs
 * a violation when a chase starts on a sense other than sight, touch or alarm, and Check fails any
 * scenario whose stage has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// What animals can sense, and what they do with it: the <i>behaviour</i> end to end. No chase may
/// begin on a sense that is not allowed to start one.
///
/// The world is a deterministic stage — scripted players, the real species table and AI, faked
/// ground. States are observed every frame, so a zombie that reached the player for one frame
/// somewhere is a failure, not a flake.
///
/// The costs are real frame-budget lines: this is the code that runs for every loaded animal every tick.
/// </summary>
public static class SenseChecks
{
    /// <summary>
    /// Fixed frame length shared by Stage and by the per-frame lure countdowns. Run(8f) rounds 8 /
    /// Step to 240 frames. RunUntil reports times as whole multiples of Step.
    /// </summary>
    private const float Step = 1f / 30f;

    /// <summary>
    /// Totals that every scenario feeds through Check. Run prints them and bases its exit code on
    /// _failures.
    /// </summary>
    private static int _failures;
    private static int _passes;

    public static int Run(int seed)
    {
        // Reset at the start so a second call to Run counts only its own checks.
        _failures = 0;
        _passes = 0;

        GD.Print($"[sensecheck] {AnimalDatabase.Count} species loaded");
        // Exits before any scenario if one of the three species is missing, so the scenarios below
        // never run against an incomplete table.
        if (!AnimalDatabase.Has("zombie") || !AnimalDatabase.Has("deer") || !AnimalDatabase.Has("wolf"))
        {
            GD.PrintErr("[sensecheck] FAILED: needs the zombie, deer and wolf species.");
            return 1;
        }

        // Each scenario builds a fresh Stage, so they share no animals or sounds. Only the pass
        // and fail counters carry over between them.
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
        ResumedChaseFindsItsPlayer();
        ResumedChaseWithoutItsPlayerGivesUp();

        // Runs last and is the only step that uses the seed. It builds real terrain instead of a
        // faked ground function.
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

    // ------------------------------------------------------------------
    // Sight.
    // ------------------------------------------------------------------

    private static void SightSpotsAPlayerAhead()
    {
        // Vector3.Forward in Godot is -Z, so the player at z = -15 stands straight ahead of the
        // zombie.
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        stage.AddPlayer(1, new Vector3(0, 0, -15));
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, -3) };

        // RunUntil returns -1 on a timeout. The range test below therefore rejects "never spotted"
        // as well as spotting in the first 0.3 s, which is 9 frames.
        float seen = stage.RunUntil(10f, () => zombie.State == AnimalState.Stalk);
        // Eight more seconds give the chase time to close 15 m and land at least one bite.
        stage.Run(8f);

        Check("sight: a player standing 15 m ahead in daylight is spotted, chased and bitten", stage,
            seen is > 0.3f and < 3.0f && stage.Bites(1) > 0,
            $"spotted after {seen:0.00} s (sense {zombie.LastSense}), {stage.Bites(1)} bite(s)");
    }

    private static void SightConeHidesAPlayerBehind()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        // The player at z = +8 is behind a zombie that faces -Z. With no Script its Velocity stays
        // zero, so it stands still.
        stage.AddPlayer(1, new Vector3(0, 0, 8), crouch: true);
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 3) };

        stage.Run(20f);

        Check("sight cone: a crouched, still player 8 m behind a zombie goes unnoticed", stage,
            !stage.EverIn(zombie, AnimalState.Stalk, AnimalState.Investigate, AnimalState.Attack),
            $"states seen: {stage.StatesOf(zombie)}");
    }

    private static void PlayerHighAboveGoesUnnoticed()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        // A non-zero Y is kept as given, and Advance keeps moving an off-ground player freely. The
        // player therefore stays 200 m up for the whole run.
        stage.AddPlayer(1, new Vector3(0, 200, -10));

        stage.Run(10f);

        Check("elevation: a player 200 m above a zombie goes unnoticed", stage,
            !stage.EverIn(zombie, AnimalState.Stalk, AnimalState.Investigate, AnimalState.Attack),
            $"states seen: {stage.StatesOf(zombie)}");
    }

    private static void HearingTurnsAZombieAround()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        var player = stage.AddPlayer(1, new Vector3(0, 0, 30), sprint: true);
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 3) };

        // Pins the player to z = 30 and sweeps x as 10·sin(0.4t). The velocity 4·cos(0.4t) is that
        // sweep's derivative, so the senses see a matching moving sprinter.
        player.Script = (p, time) =>
        {
            float x = Mathf.Sin(time * 0.4f) * 10f;
            p.Velocity = new Vector3(Mathf.Cos(time * 0.4f) * 4f, 0, 0);
            p.Position = new Vector3(x, 0, p.Position.Z);
        };
        // The sense is read straight after the Investigate frame, before later frames can
        // overwrite LastSense. The second RunUntil then times the wait for Stalk from that point
        // on.
        float heard = stage.RunUntil(3f, () => zombie.State == AnimalState.Investigate);
        var how = zombie.LastSense;
        float found = stage.RunUntil(30f, () => zombie.State == AnimalState.Stalk);

        Check("hearing: a player sprinting 30 m behind is heard, investigated, then seen and hunted",
            stage, heard >= 0 && how == Sense.Hearing && found >= 0,
            $"investigating after {heard:0.00} s by {how}, hunting {found:0.0} s later");
    }

    private static void TerrainBlocksSight()
    {
        // Ridge(z, -12, 5) raises a 5 m bump across the line between the zombie at the origin and
        // the player at z = -17. The open stage below is identical except for its flat ground.
        var blocked = new Stage { Ground = (x, z) => Ridge(z, -12f, 5f) };
        var blockedZombie = blocked.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        blocked.AddPlayer(1, new Vector3(0, 0, -17));
        blocked.Ambient = Ambience.Noon with { Wind = new Vector2(0, -3) };
        blocked.Run(15f);

        var open = new Stage();
        var openZombie = open.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        open.AddPlayer(1, new Vector3(0, 0, -17));
        open.Ambient = Ambience.Noon with { Wind = new Vector2(0, -3) };
        open.Run(15f);

        // Only the blocked stage is passed to Check, so rule violations are counted for that stage
        // alone.
        Check("terrain: a ridge hides a player the same zombie spots at once on open ground", blocked,
            !blocked.EverIn(blockedZombie, AnimalState.Stalk, AnimalState.Investigate)
            && open.EverIn(openZombie, AnimalState.Stalk),
            $"behind ridge: {blocked.StatesOf(blockedZombie)}; open ground: {open.StatesOf(openZombie)}");
    }

    // ------------------------------------------------------------------
    // Smell, hearing, lights.
    // ------------------------------------------------------------------

    private static void SmellCarriesDownwindOnly()
    {
        var stage = new Stage();
        // The zombie faces Back (+Z) and the player is 25 m away at -Z, out of the sight cone. The
        // two stages differ only in the sign of the wind.
        var smeller = stage.Spawn("zombie", Vector3.Zero, Vector3.Back);
        stage.AddPlayer(1, new Vector3(0, 0, -25), crouch: true);
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 5) };

        float scent = stage.RunUntil(3f, () => smeller.State == AnimalState.Investigate);
        var how = smeller.LastSense;
        // Measured from the moment investigation began, with up to 40 s for the zombie to close
        // in.
        float found = stage.RunUntil(40f, () => smeller.State is AnimalState.Stalk or AnimalState.Attack);

        var downwind = new Stage();
        var downZombie = downwind.Spawn("zombie", Vector3.Zero, Vector3.Back);
        downwind.AddPlayer(1, new Vector3(0, 0, -25), crouch: true);
        downwind.Ambient = Ambience.Noon with { Wind = new Vector2(0, -5) };
        downwind.Run(15f);

        Check("smell: an upwind player is smelled and tracked down; a downwind one is not", stage,
            scent >= 0 && how == Sense.Smell && found >= 0
            && !downwind.EverIn(downZombie, AnimalState.Investigate, AnimalState.Stalk),
            $"upwind: investigating at {scent:0.00} s by {how}, found {found:0.0} s later; " +
            $"downwind: {downwind.StatesOf(downZombie)}");
    }

    private static void NightBlindsDeerButNotTorches()
    {
        // Builds one 6-second run at the given daylight and torch setting, and hands back its deer
        // through the out parameter. Each lighting case therefore gets a separate world.
        Stage WithPlayerAt30(float daylight, bool torch, out AnimalRecord deer)
        {
            var stage = new Stage();
            deer = stage.Spawn("deer", Vector3.Zero, Vector3.Forward);
            stage.AddPlayer(1, new Vector3(0, 0, -30), torch: torch);
            stage.Ambient = Ambience.Noon with { Daylight = daylight, Wind = new Vector2(0, -3) };
            stage.Run(6f);
            return stage;
        }

        var day = WithPlayerAt30(1f, false, out var dayDeer);
        // The night and torch cases use the daylight level that Senses.DaylightAt gives for 0.
        // They differ only in the torch.
        var night = WithPlayerAt30(Senses.DaylightAt(0f), false, out var nightDeer);
        var torch = WithPlayerAt30(Senses.DaylightAt(0f), true, out var torchDeer);

        Check("light: a deer sees a still player at 30 m by day, not at midnight, and a torch gives them away",
            day, day.EverIn(dayDeer, AnimalState.Alert)
                && !night.EverIn(nightDeer, AnimalState.Alert, AnimalState.Flee)
                && torch.EverIn(torchDeer, AnimalState.Alert),
            $"day {day.StatesOf(dayDeer)}; night {night.StatesOf(nightDeer)}; torch {torch.StatesOf(torchDeer)}");
    }

    /// <summary>A deer keeps its distance from a walker, but holds much closer to one creeping
    /// along — which is what stealth is worth.</summary>
    private static void CrouchingGetsCloserToDeer()
    {
        // Returns the flat distance between deer and player at the frame the deer first flees. If
        // the deer never flees within 60 s, it returns the distance at the end of the run.
        float Walk(bool crouch)
        {
            var stage = new Stage();
            var deer = stage.Spawn("deer", Vector3.Zero, Vector3.Forward);
            var player = stage.AddPlayer(1, new Vector3(0, 0, -50), crouch: crouch);
            stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, -3) };
            float speed = crouch ? 1.0f : 1.4f;
            // The player walks toward the deer along +Z and stops once past z = -2, so it never
            // walks through the animal.
            player.Script = (p, _) => p.Velocity = p.Position.Z < -2 ? new Vector3(0, 0, speed) : Vector3.Zero;
            stage.RunUntil(60f, () => deer.State == AnimalState.Flee);
            return Senses.Flat(deer.Position, player.Position);
        }

        float upright = Walk(false), crouched = Walk(true);
        // No stage is passed, so rule violations are not checked here. Crouching must win by over
        // 5 m: bolting at 20 m upright needs under 15 m crouched.
        Check("stealth: crouch-walking gets much closer to a deer than walking upright", null,
            crouched < upright - 5, $"bolted at {upright:0.0} m upright, {crouched:0.0} m crouched");
    }

    /// <summary>Rain drowns footsteps: a sprint 44 m behind a zombie is heard in the dry, and
    /// lost in a downpour.</summary>
    private static void RainMufflesFootsteps()
    {
        bool HeardAt(float rain)
        {
            var stage = new Stage();
            var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
            var player = stage.AddPlayer(1, new Vector3(0, 0, 44), sprint: true);
            stage.Ambient = Ambience.Noon with { Rain = rain, Wind = new Vector2(0, 3) };
            // Resets the position to z = 44 every frame while reporting 6 m/s sideways. Advance's
            // 0.2 m step is undone on the next frame, so the sprint is heard without the player
            // ever getting closer.
            player.Script = (p, _) => { p.Velocity = new Vector3(6, 0, 0); p.Position = new Vector3(0, 0, 44); };

            // True if the zombie starts investigating within 4 s, which is 120 frames.
            return stage.RunUntil(4f, () => zombie.State == AnimalState.Investigate) >= 0;
        }

        // The two runs are identical except for the Rain value.
        bool dry = HeardAt(0f), downpour = HeardAt(1f);
        Check("hearing: a sprint 44 m away is heard in the dry and lost in a downpour", null,
            dry && !downpour, $"dry heard={dry}, downpour heard={downpour}");
    }

    /// <summary>A heavy melee blow shoves and staggers a zombie and delays its next bite; a light
    /// one barely moves it. The zombie's own bite shoves the player.</summary>
    private static void KnockbackShovesAndStaggers()
    {
        (float Shove, float BiteAfter, float PlayerShove) Blow(string item, float power)
        {
            var stage = new Stage();
            // Facing Back (+Z), the zombie has the player 1.4 m in front of it and in reach.
            var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Back);
            stage.AddPlayer(1, new Vector3(0, 0, 1.4f));
            stage.Ambient = Ambience.Noon with { Wind = new Vector2(3, 0) };

            // The blow below lands after the first bite, while the zombie is already attacking.
            stage.RunUntil(5f, () => stage.Bites(1) > 0);
            int bitesBefore = stage.Bites(1);
            var before = zombie.Position;

            // The launch speed comes from the item's knockback, the swing power and the zombie's
            // species mass. The knife and crowbar runs differ only in item and power.
            float speed = Knockback.Speed(ItemDatabase.Get(item).Knockback, power, zombie.Species.Mass);
            // Impulse is built from the player's spawn point to the zombie at the derived speed.
            // Strike uses the same helper for bites.
            var shove = Knockback.Impulse(new Vector3(0, 0, 1.4f), zombie.Position, speed, Vector3.Forward);
            stage.Hurt(zombie, 1f, Quarry.Player(1), shove);
            // Watches 0.8 s of shove and stagger, then measures how far the zombie ended up on
            // flat ground.
            stage.Run(0.8f);
            float moved = Senses.Flat(before, zombie.Position);

            // Adds back the 0.8 s already run, so the value is the time from blow to next bite. A
            // timeout gives -1 + 0.8 = -0.2.
            float biteIn = stage.RunUntil(10f, () => stage.Bites(1) > bitesBefore) + 0.8f;
            // LastShoveOnPlayer holds the impulse of the latest Strike on a player, so this
            // reports the zombie's own bite.
            return (moved, biteIn, (float)stage.LastShoveOnPlayer.Length());
        }

        var knife = Blow("knife", 0.8f);
        var crowbar = Blow("crowbar", 2.4f);
        // Pass needs the crowbar shove to exceed four knife shoves: 0.1 m for the knife requires
        // over 0.4 m. The crowbar must also delay the next bite by over 1 s, and the knife run's
        // bite shove must be faster than 2 m/s.
        Check("knockback: a charged crowbar blow shoves a zombie away and delays its bite; a knife barely moves it",
            null, crowbar.Shove > knife.Shove * 4 && crowbar.BiteAfter > knife.BiteAfter + 1 && knife.PlayerShove > 2,
            $"knife: pushed {knife.Shove:0.00} m, next bite after {knife.BiteAfter:0.0} s; " +
            $"heavy crowbar: pushed {crowbar.Shove:0.00} m, next bite after {crowbar.BiteAfter:0.0} s; " +
            $"zombie bite shoves the player at {knife.PlayerShove:0.0} m/s");
    }

    /// <summary>A zombie that has lost its player searches the place it last saw him, and gives
    /// up.</summary>
    private static void LostTargetIsSearchedForNotTracked()
    {
        // A 6 m ridge along x = 15 runs north to south, east of the start. The player is later
        // moved to x = 30, behind it.
        var stage = new Stage { Ground = (x, z) => Ridge(x, 15f, 6f) };
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        var player = stage.AddPlayer(1, new Vector3(0, 0, -12));
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(3, 0) };

        // Waits for the chase to start, then lets it run 0.3 s so the zombie has a fresh
        // last-known position.
        stage.RunUntil(5f, () => zombie.State == AnimalState.Stalk);
        stage.Run(0.3f);

        // Step out of sight behind the east ridge, crouching.
        player.Position = new Vector3(30, 0, -12);
        player.Crouch = true;

        float closest = float.MaxValue;
        bool searched = false;
        // Runs every frame for 40 s. It tracks the closest flat approach and latches whether the
        // zombie was ever investigating with Searching set.
        stage.Run(40f, () =>
        {
            closest = Mathf.Min(closest, Senses.Flat(zombie.Position, player.Position));
            searched |= zombie.State == AnimalState.Investigate && zombie.Searching;
        });

        // Pass needs a search, no bites, no approach within 14 m, and a calm end state after the
        // 40 s.
        Check("memory: a player who breaks line of sight is searched for where last seen, then given up on",
            stage, searched && stage.Bites(1) == 0 && closest > 14f
                   && zombie.State is AnimalState.Wander or AnimalState.Idle or AnimalState.Alert,
            $"searched={searched}, closest approach {closest:0.0} m, ended {zombie.State}, " +
            $"states {stage.StatesOf(zombie)}");
    }

    /// <summary>With two players, a zombie hunts the one it can see. The player behind a ridge is
    /// nearer, and must not pull it off the chase.</summary>
    private static void HuntsTheSeenPlayerNotTheNearest()
    {
        // The ridge at z = 5 lies between the zombie and player 2, 10 m behind it. Player 3 stands
        // 16 m ahead on open ground, so the nearer player is both behind the zombie and hidden.
        var stage = new Stage { Ground = (x, z) => Ridge(z, 5f, 5f) };
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        stage.AddPlayer(2, new Vector3(0, 0, 10));
        stage.AddPlayer(3, new Vector3(0, 0, -16));
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, -3) };

        stage.RunUntil(8f, () => zombie.State == AnimalState.Stalk);
        // The target is captured on the first Stalk frame. If no chase starts within 8 s, this is
        // whatever Target holds at the timeout.
        var chased = zombie.Target;
        stage.Run(14f);

        Check("targeting: a zombie hunts the player it can see, not the nearer one it cannot", stage,
            chased == Quarry.Player(3) && stage.Bites(3) > 0 && stage.Bites(2) == 0,
            $"chased {chased}, bites on 3: {stage.Bites(3)}, on 2: {stage.Bites(2)}");
    }

    // ------------------------------------------------------------------
    // Predation.
    // ------------------------------------------------------------------

    private static void DeerBoltFromZombies()
    {
        var stage = new Stage();
        // The deer faces +X and the zombie 45 m east faces -X, so the two look at each other.
        var deer = stage.Spawn("deer", Vector3.Zero, Vector3.Right);
        var zombie = stage.Spawn("zombie", new Vector3(45, 0, 0), Vector3.Left);
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 3) };

        // Walk the zombie at the deer; it should bolt once it is seen.
        stage.Puppet(zombie, (animal, _) =>
        {
            var to = deer.Position - animal.Position;
            to.Y = 0;
            animal.Desired = to.LengthSquared() > 1.0f ? to.Normalized() * 1.0f : Vector3.Zero;
        });

        // Distance and fear target are sampled on the bolt frame. The deer then gets 4 s to open
        // the gap.
        float spotted = stage.RunUntil(40f, () => deer.State == AnimalState.Flee);
        float apart = Senses.Flat(deer.Position, zombie.Position);
        var fearOf = deer.Target;
        stage.Run(4f);
        float later = Senses.Flat(deer.Position, zombie.Position);

        // Because the zombie keeps closing at 1 m/s, a deer running straight away gains 10 m in 4
        // s only above about 3.5 m/s.
        Check("prey: a deer bolts from a zombie walking into view, and gets away", stage,
            spotted >= 0 && fearOf == Quarry.Creature(zombie.Id) && later > apart + 10,
            $"bolted at {apart:0.0} m from {fearOf}, {later:0.0} m apart 4 s later");
    }

    private static void WolvesHuntKillAndEat()
    {
        var stage = new Stage();
        // Three wolves share herd 1 and the deer is alone in herd 2, 34 m ahead of the pack's
        // facing.
        var wolves = new List<AnimalRecord>
        {
            stage.Spawn("wolf", Vector3.Zero, Vector3.Right, herd: 1),
            stage.Spawn("wolf", new Vector3(-2, 0, 2), Vector3.Right, herd: 1),
            stage.Spawn("wolf", new Vector3(-2, 0, -2), Vector3.Back, herd: 1),
        };
        var deer = stage.Spawn("deer", new Vector3(34, 0, 0), Vector3.Right, herd: 2);
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 3) };

        float killed = stage.RunUntil(120f, () => deer.IsDead);
        // One more second after the kill lets every wolf reach the carcass state before the check.
        stage.Run(1f);

        // Every wolf must have positive SatedTimer and be grazing. One wolf left out fails the
        // check.
        bool allAte = wolves.All(wolf => wolf.SatedTimer > 0 && wolf.State == AnimalState.Graze);
        Check("predation: a hungry wolf pack runs down a deer, and the whole pack eats", stage,
            killed >= 0 && allAte,
            $"deer dead after {killed:0.0} s; pack {string.Join(", ", wolves.Select(w => $"{w.State}/sated {w.SatedTimer:0}s"))}; " +
            $"deer fatigue at the end {deer.Fatigue:0.00}");
    }

    private static void SatedWolvesIgnoreDeer()
    {
        var stage = new Stage();
        var wolf = stage.Spawn("wolf", Vector3.Zero, Vector3.Right);
        var deer = stage.Spawn("deer", new Vector3(20, 0, 0), Vector3.Right, herd: 2);
        // Set before the first tick, so the wolf is sated from the first frame.
        wolf.SatedTimer = 300f;
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 3) };

        stage.Run(10f);

        Check("predation: a wolf that has just eaten leaves deer alone", stage,
            !stage.EverIn(wolf, AnimalState.Stalk, AnimalState.Attack) && !deer.IsDead,
            $"wolf {stage.StatesOf(wolf)}; deer {stage.StatesOf(deer)}");
    }

    // ------------------------------------------------------------------
    // The horde travels as one.
    // ------------------------------------------------------------------

    private static void GroanDrawsTheHorde()
    {
        var stage = new Stage();
        // Spotter and listener are in different herds. The listener, 30 m east and facing +X,
        // looks away from the player at z = -15, so it can only learn of the chase by sound.
        var spotter = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward, herd: 1);
        var other = stage.Spawn("zombie", new Vector3(30, 0, 5), Vector3.Right, herd: 2);
        stage.AddPlayer(1, new Vector3(0, 0, -15));
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(-4, 0) };

        stage.RunUntil(5f, () => spotter.State == AnimalState.Stalk);
        // Up to 3 s for the groan to reach the listener, timed from when the spotter started
        // stalking.
        float called = stage.RunUntil(3f, () => other.State == AnimalState.Investigate);
        var how = other.LastSense;
        // Timed from the moment the listener began investigating.
        float joined = stage.RunUntil(40f, () => other.State is AnimalState.Stalk or AnimalState.Attack);

        Check("horde: one zombie's groan draws another out of sight, which then hunts on sight", stage,
            called >= 0 && how == Sense.Hearing && joined >= 0,
            $"answered after {called:0.00} s by {how}, joined the hunt {joined:0.0} s later " +
            $"(states {stage.StatesOf(other)})");
    }

    /// <summary>A zombie kept on its road by a lure must still hunt a player it finds beside
    /// it.</summary>
    private static void LuredHordeStillHunts()
    {
        var stage = new Stage();
        // Herd -1 is used for the lured, road-following zombie. The player at (4, 0, -8) is about
        // 8.9 m away, ahead and to the right.
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward, herd: -1);
        stage.AddPlayer(1, new Vector3(4, 0, -8));

        // Re-stamped every second while the zombie has no target: this is the state a wandering
        // horde is kept in.
        float lureIn = 0;
        // The callback runs once per frame and counts down by Step. Starting at 0, it lures on the
        // first frame and every 30 frames after, and only while the zombie has no target.
        float found = stage.RunUntil(20f, () =>
        {
            lureIn -= Step;
            if (lureIn <= 0)
            {
                lureIn = 1.0f;
                if (zombie.Target.IsNone)
                    AnimalBrain.OnHerded(zombie, new Vector3(0, 0, 40), patience: 30f);
            }
            return zombie.State is AnimalState.Stalk or AnimalState.Attack;
        });

        Check("horde: a zombie lured along its road still hunts the player beside it", stage,
            found >= 0, $"states {stage.StatesOf(zombie)}, target {zombie.Target}, awareness {zombie.Awareness:0.00}");
    }

    /// <summary>And the lure moves it down its road all the time, never at the player. A horde
    /// walking through a settlement must not turn towards everyone it passes.</summary>
    private static void HerdedHordeDoesNotNotice()
    {
        var stage = new Stage();
        // The player is 120 m behind the zombie and the lure pulls toward z = -40, ahead of it.
        // Nothing puts the player in reach of any sense.
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward, herd: -1);
        stage.AddPlayer(1, new Vector3(0, 0, 120));

        float lureIn = 0;
        bool noticed = false;
        stage.Run(15f, () =>
        {
            lureIn -= Step;
            if (lureIn <= 0)
            {
                lureIn = 1.0f;
                // Re-issued every second whether or not the zombie has a target, so the lure keeps
                // acting all the way through.
                AnimalBrain.OnHerded(zombie, new Vector3(0, 0, -40), patience: 30f);
            }
            // Latches any sign of interest: an alerted, stalking or investigating state, or any
            // target at all.
            noticed |= zombie.State is AnimalState.Alert or AnimalState.Stalk or AnimalState.Investigate
                                     || !zombie.Target.IsNone;
        });

        // The zombie must also have walked more than 5 m down its road toward the lure.
        Check("horde: a zombie walking its road notices no one it has not sensed", stage,
            !noticed && zombie.Position.Z < -5, $"states {stage.StatesOf(zombie)}, " +
            $"ended at {zombie.Position.Snapped(Vector3.One * 0.1f)}");
    }

    // ------------------------------------------------------------------
    // The shore.
    // ------------------------------------------------------------------

    private static void FleeAvoidsTheSea()
    {
        // Ground falls from 4 m at x = -2 to -4 m at x = 6: the land is west, the sea east.
        var stage = new Stage
        {
            Ground = (x, z) => Mathf.Lerp(4f, -4f, Mathf.SmoothStep(-2f, 6f, x)),
        };
        // The ground is 4 m high at x = -4, where the deer starts facing the player to the west.
        // SmoothStep crosses its midpoint at x = 2, where the ground reaches 0, so lowest >= 0
        // means the deer never went past about x = 2.
        var deer = stage.Spawn("deer", new Vector3(-4, 0, 0), Vector3.Left);
        var player = stage.AddPlayer(1, new Vector3(-26, 0, 0));
        stage.Ambient = Ambience.Noon with { Wind = new Vector2(0, 3) };

        // The player walks east at 1.4 m/s, herding the deer toward the falling ground.
        player.Script = (p, _) => p.Velocity = new Vector3(1.4f, 0, 0);

        float lowest = float.MaxValue;
        stage.RunUntil(20f, () => deer.State == AnimalState.Flee);
        // Records the lowest ground height the deer reaches in the 8 s after it bolts. If it never
        // bolts, the 20 s timeout is followed by the same 8 s.
        stage.Run(8f, () => lowest = (float)Mathf.Min(lowest, deer.Position.Y));

        Check("terrain: a deer cornered on a beach flees along the shore, not into the sea", stage,
            stage.EverIn(deer, AnimalState.Flee) && lowest >= 0,
            $"lowest ground reached {lowest:0.00} m, ended at {deer.Position.Snapped(Vector3.One * 0.1f)}");
    }

    // ------------------------------------------------------------------
    // Herds.
    // ------------------------------------------------------------------

    private static void HerdsDefendAndScatter()
    {
        // Stags are herd 1 at the origin and deer are herd 2 about 60 m north. The crouched player
        // is between the groups, 30 m from each.
        var stage = new Stage();
        var stags = new List<AnimalRecord>
        {
            stage.Spawn("stag", Vector3.Zero, Vector3.Right, herd: 1),
            stage.Spawn("stag", new Vector3(3, 0, 1), Vector3.Right, herd: 1),
            stage.Spawn("stag", new Vector3(1, 0, 3), Vector3.Right, herd: 1),
        };
        var herd = new List<AnimalRecord>
        {
            stage.Spawn("deer", new Vector3(0, 0, 60), Vector3.Right, herd: 2),
            stage.Spawn("deer", new Vector3(3, 0, 61), Vector3.Right, herd: 2),
            stage.Spawn("deer", new Vector3(1, 0, 63), Vector3.Right, herd: 2),
        };
        stage.AddPlayer(1, new Vector3(-12, 0, 30), crouch: true);
        // Daylight 0.2 is below the 0.5 that Stage.IsDaytime treats as day.
        stage.Ambient = Ambience.Noon with { Daylight = 0.2f, Wind = new Vector2(-3, 0) };

        // Hurt names player 1 as the attacker, so the brain gets the player's position as the
        // source. A 30 m pain sound or a 40 m death sound also goes out.
        stage.Hurt(stags[0], 5f, Quarry.Player(1));
        stage.Hurt(herd[0], 5f, Quarry.Player(1));
        // 0.5 s is 15 frames. Every herd mate must react within that time, not only the one that
        // was hurt.
        stage.Run(0.5f);

        bool stagsTurned = stags.All(s => s.State is AnimalState.Stalk or AnimalState.Attack
                                          && s.Target == Quarry.Player(1));
        bool deerScattered = herd.All(d => d.State == AnimalState.Flee);

        // Fifteen more seconds give the stags time to cross about 30 m and land a hit.
        stage.Run(15f);

        Check("herds: hurting one stag turns the whole herd on you; hurting a deer scatters its herd",
            stage, stagsTurned && deerScattered && stage.Bites(1) > 0,
            $"stags {string.Join(",", stags.Select(s => s.State))} → {stage.Bites(1)} hit(s); " +
            $"deer {string.Join(",", herd.Select(d => d.State))}");
    }

    // ------------------------------------------------------------------
    // Cost on real terrain.
    // ------------------------------------------------------------------

    private static void Performance(int seed)
    {
        // Builds real terrain from the seed with the archipelago preset. FindLand then picks a
        // spot above 3 m to centre the crowd on.
        var worldSeed = new WorldSeed(seed);
        var surface = new TerrainSurface(
            new TerrainField(worldSeed, WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());
        if (!FindLand(surface, out var centre))
        {
            Check("performance: perception cost on real terrain", null, false, "no land near the origin");
            return;
        }

        var stage = new Stage { Ground = (x, z) => surface.Height(x, z) };
        string[] species = { "zombie", "deer", "wolf", "stag", "cow" };
        // Places 40 animals on a spiral with a step of 2.39996 rad, about 137.5°, from 8 m out to
        // 8 + 39·1.6 = 70.4 m. They cycle through the five species, eight each, in herds 0 to 6.
        for (int i = 0; i < 40; i++)
        {
            float angle = i * 2.39996f;
            float radius = 8f + i * 1.6f;
            var at = new Vector3(centre.X + Mathf.Cos(angle) * radius, 0, centre.Z + Mathf.Sin(angle) * radius);
            stage.Spawn(species[i % species.Length], at, new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)),
                herd: i % 7, rest: false);
        }
        for (int i = 0; i < 4; i++)
        {
            var walker = stage.AddPlayer(10 + i, centre + new Vector3(i * 12 - 18, 0, 20));
            // Copies the loop variable so each closure keeps its own lane. The for-loop's i is a
            // single variable, and every closure that captured it would see its last value.
            int lane = i;
            walker.Script = (p, t) =>
                p.Velocity = new Vector3(Mathf.Sin(t * 0.3f + lane), 0, Mathf.Cos(t * 0.3f + lane)) * 3.5f;
        }

        // 20 s at 30 Hz is 600 frames.
        float frames = 20f / Step;
        ulong start = Time.GetTicksUsec();
        stage.Run(20f);
        double elapsedMs = (Time.GetTicksUsec() - start) / 1000d;
        double animalTicks = stage.Animals.Count * frames;
        // Example: 30 ms for 40 animals over 600 frames is 30 000 µs / 24 000 ticks, or 1.25 µs
        // per animal-tick, and 0.05 ms per frame.
        double perAnimalTick = elapsedMs * 1000d / animalTicks;
        double perFrame = elapsedMs / frames;

        ulong sampleStart = Time.GetTicksUsec();
        float sink = 0f;
        // Takes 20 000 samples on a 200 × 100 grid at 1 m spacing from the centre. sink sums them
        // and is printed, so the loop's result is used.
        for (int i = 0; i < 20000; i++)
            sink += surface.Height((float)(centre.X + i % 200), (float)(centre.Z + i / 200));
        double perSample = (Time.GetTicksUsec() - sampleStart) / 20000d;
        // HeightCalls counts only calls to Stage.Height, the path the brain uses. Spawn and
        // Advance call Ground directly and are not counted.
        double samplesPerFrame = stage.HeightCalls / frames;

        GD.Print($"[sensecheck]      height field: {perSample:0.00} µs a sample, {samplesPerFrame:0} samples a frame " +
                 $"= {perSample * samplesPerFrame / 1000d:0.000} ms of the frame (sink {sink % 1f:0.0})");
        // No stage is passed, so rule violations in this busy world do not fail this check. Only a
        // frame time of 1 ms or more does.
        Check("performance: 40 active animals + 4 players on real terrain, all senses running", null,
            perFrame < 1d,
            $"{perAnimalTick:0.0} µs per animal-tick, {perFrame:0.000} ms per 30 Hz frame for all 40 " +
            "(the active tier runs at physics rate; senses at 5 Hz)");
    }

    // ------------------------------------------------------------------
    // Saved chases.
    // ------------------------------------------------------------------

    private static void Resumed(AnimalRecord animal, AnimalState state, Vector3 lastKnown)
    {
        // Sets up an animal as if it had been loaded with a saved chase: the saved state and
        // last-known point are pending. It is also put on alert for 8 s with LastKnown pointing at
        // the same spot.
        animal.PendingWake = new SavedWake(state, lastKnown);
        animal.PendingWakeWaited = 0f;
        animal.State = AnimalState.Alert;
        animal.StateTimer = 8f;
        animal.LastKnown = lastKnown;
    }

    private static void ResumedChaseFindsItsPlayer()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        // Resumed is applied before the player is added, which is fine because nothing ticks until
        // Run.
        Resumed(zombie, AnimalState.Stalk, new Vector3(0, 0, -13));
        stage.AddPlayer(1, new Vector3(1, 0, -14));

        float resumed = stage.RunUntil(8f, () => zombie.State == AnimalState.Stalk);
        stage.Run(8f);

        // Pass needs the chase to resume within 1 s, the pending wake to be cleared, and at least
        // one bite in the next 8 s.
        Check("resume: a zombie saved mid-chase carries on when its player is back in sight", stage,
            resumed is > 0f and < 1f && !zombie.PendingWake.HasValue && stage.Bites(1) > 0,
            $"stalking again after {resumed:0.00} s, {stage.Bites(1)} bite(s), states {stage.StatesOf(zombie)}");
    }

    private static void ResumedChaseWithoutItsPlayerGivesUp()
    {
        var stage = new Stage();
        var zombie = stage.Spawn("zombie", Vector3.Zero, Vector3.Forward);
        Resumed(zombie, AnimalState.Attack, new Vector3(0, 0, -6));
        // The only player is about 212 m away and crouched, well clear of the saved spot 6 m
        // ahead.
        stage.AddPlayer(2, new Vector3(150, 0, 150), crouch: true);

        // Nine seconds outlast the 8 s alert set by Resumed. The state is sampled at that instant.
        stage.Run(9f);
        bool searched = zombie.State == AnimalState.Investigate && zombie.Target.IsNone;
        // gaveUp > 0 in the check excludes the -1 returned when Wander never comes within 60 s.
        float gaveUp = stage.RunUntil(60f, () => zombie.State == AnimalState.Wander);

        Check("resume: a zombie saved mid-chase whose player is not back searches the spot and gives up", stage,
            searched && gaveUp > 0 && !stage.EverIn(zombie, AnimalState.Stalk, AnimalState.Attack)
            && stage.Bites(2) == 0,
            $"searched {searched}, gave up after {gaveUp:0.0} s more, states {stage.StatesOf(zombie)}");
    }

    // ------------------------------------------------------------------
    // Helpers.
    // ------------------------------------------------------------------

    private static void Check(string name, Stage stage, bool passed, string detail)
    {
        // Violations build up over the stage's whole life, so a chase that broke the sense rule at
        // any frame fails the scenario, whatever the verdict.
        if (stage != null && stage.Violations.Count > 0)
        {
            passed = false;
            detail += " | RULE BROKEN: " + string.Join("; ", stage.Violations);
        }

        if (passed)
        {
            _passes++;
            GD.Print("[sensecheck] PASS " + name + "\n[sensecheck]      " + detail);
            return;
        }

        _failures++;
        GD.PrintErr("[sensecheck] FAIL " + name + "\n[sensecheck]      " + detail);
    }

    /// <summary>
    /// Gaussian bump of the given height centred at at, with a 2.5 m scale. For height 5 it stands
    /// 5 m at the centre, about 1.84 m at 2.5 m off and about 0.09 m at 5 m.
    /// </summary>
    private static float Ridge(float along, float at, float height)
    {
        float d = (along - at) / 2.5f;
        return height * Mathf.Exp(-d * d);
    }

    private static bool FindLand(TerrainSurface surface, out Vector3 centre)
    {
        // Vogel spiral: radius 20·√i with the same 2.39996 rad step spreads samples evenly out to
        // about 400 m at i = 399. The first sample above 3 m wins, starting from the origin.
        for (int i = 0; i < 400; i++)
        {
            float angle = i * 2.39996f;
            float radius = 20f * Mathf.Sqrt(i);
            float x = Mathf.Cos(angle) * radius;
            float z = Mathf.Sin(angle) * radius;
            if (surface.Height(x, z) > 3f)
            {
                // centre carries the ground height at that point, and Performance adds its offsets
                // to it.
                centre = new Vector3(x, surface.Height(x, z), z);
                return true;
            }
        }

        centre = Vector3.Zero;
        return false;
    }

    /// <summary>A deterministic world: scripted players, real animal AI, faked ground.</summary>
    private sealed class Stage : IAnimalHabitat, ISightWorld
    {
        /// <summary>
        /// Flat ground at height 0 unless a scenario swaps in a function. It is read directly for
        /// placement and motion, and through Height by the brain.
        /// </summary>
        public Func<float, float, float> Ground = (_, _) => 0f;
        public Ambience Ambient = Ambience.Noon;
        /// <summary>
        /// Every spawned animal, dead ones included, in spawn order. Advance ticks them in that
        /// order.
        /// </summary>
        public readonly List<AnimalRecord> Animals = new();
        public readonly List<Player> Players = new();
        public readonly List<string> Violations = new();
        /// <summary>
        /// Number of brain-side height queries. Performance divides it by frames to get samples per
        /// frame.
        /// </summary>
        public long HeightCalls;
        public Vector3 LastShoveOnPlayer;

        /// <summary>
        /// Kept in parallel with _soundTimes and appended in time order, so the oldest sound is
        /// always at index 0.
        /// </summary>
        private readonly List<SoundEvent> _sounds = new();
        private readonly List<float> _soundTimes = new();
        /// <summary>
        /// Bites on players, keyed by peer. Only Strike writes it.
        /// </summary>
        private readonly Dictionary<long, int> _bites = new();
        /// <summary>
        /// Every state each animal has been observed in, keyed by packed id. It is seeded at spawn
        /// and added to by Observe.
        /// </summary>
        private readonly Dictionary<int, HashSet<AnimalState>> _states = new();
        private readonly Dictionary<int, Action<AnimalRecord, float>> _puppets = new();
        /// <summary>
        /// Pre-incremented, so the first sound gets serial 1.
        /// </summary>
        private long _serial;
        private float _clock;
        /// <summary>
        /// Frame counter passed to AnimalBrain.Tick, starting at 1 on the first Advance.
        /// </summary>
        private ulong _tick;
        private int _nextIndex;

        public IReadOnlyList<SoundEvent> Sounds => _sounds;

        public float Menace { get; set; }

        public AnimalRecord Spawn(string species, Vector3 at, Vector3 facing, int herd = 0, bool rest = true)
        {
            var kind = AnimalDatabase.Get(species);
            // The animal is dropped onto the ground at its XZ, and Home and Position share that
            // point.
            var ground = new Vector3(at.X, Ground((float)at.X, (float)at.Z), at.Z);
            var animal = new AnimalRecord
            {
                Id = AnimalId.Make(0, 0, _nextIndex++),
                Species = kind,
                Home = ground,
                Herd = herd,
                Position = ground,
                Goal = ground + facing,
                Health = kind.MaxHealth,
                Yaw = (float)Mathf.Atan2(-facing.X, -facing.Z),
                State = AnimalState.Idle,
                StateTimer = rest ? 1e6f : 1f,
            };
            Animals.Add(animal);
            // Seeds the state set with Idle, so EverIn and StatesOf work before the first frame. A
            // missing key would throw on the dictionary indexer.
            _states[animal.Id.Packed] = new HashSet<AnimalState> { animal.State };
            return animal;
        }

        public Player AddPlayer(long peer, Vector3 at, bool sprint = false, bool crouch = false, bool torch = false)
        {
            var player = new Player
            {
                Peer = peer,
                Position = at.Y != 0 ? at : new Vector3(at.X, Ground((float)at.X, (float)at.Z), at.Z),
                Sprint = sprint,
                Crouch = crouch,
                Torch = torch,
            };
            Players.Add(player);
            return player;
        }

        public void Puppet(AnimalRecord record, Action<AnimalRecord, float> drive)
        {
            // Replaces any earlier driver for the same animal. Puppeted animals skip
            // AnimalBrain.Tick in Advance.
            _puppets[record.Id.Packed] = drive;
        }

        /// <summary>
        /// Zero for a peer that was never bitten.
        /// </summary>
        public int Bites(long peer) => _bites.GetValueOrDefault(peer);

        public bool EverIn(AnimalRecord record, params AnimalState[] states) =>
            states.Any(_states[record.Id.Packed].Contains);

        /// <summary>
        /// Joins a HashSet, so the order of the listed states carries no meaning.
        /// </summary>
        public string StatesOf(AnimalRecord record) => string.Join("/", _states[record.Id.Packed]);

        public void Run(float seconds, Action each = null)
        {
            // Frames are seconds / Step rounded to the nearest whole frame. The optional callback
            // runs after each frame's Advance.
            int frames = Mathf.RoundToInt(seconds / Step);
            for (int i = 0; i < frames; i++)
            {
                Advance();
                each?.Invoke();
            }
        }

        /// <summary>
        /// The condition is tested after each frame, so the earliest possible result is one Step.
        /// The time counts from this call, not from stage start, and -1 means the deadline passed.
        /// </summary>
        public float RunUntil(float seconds, Func<bool> condition)
        {
            int frames = Mathf.RoundToInt(seconds / Step);
            for (int i = 0; i < frames; i++)
            {
                Advance();
                if (condition())
                    return (i + 1) * Step;
            }
            return -1f;
        }

        public bool Hurt(AnimalRecord victim, float amount, Quarry from, Vector3 knockback = default)
        {
            // A dead victim gets no damage, no reaction and no sound.
            if (victim.IsDead)
                return false;

            // The brain is told where the blow came from: the attacker's position if it can be
            // found, otherwise the victim's own position.
            var source = Locate(from, out var presence) ? presence.Position : victim.Position;
            bool killed = victim.ApplyDamage(amount);
            victim.Shove(knockback);
            AnimalBrain.OnDamaged(victim, this, from, source);
            MakeSound(victim.Position, killed ? 40f : 30f, killed ? SoundKind.Death : SoundKind.Pain, from, victim);
            // Records states changed by OnDamaged right away, so a reaction that happens between
            // frames still shows in EverIn.
            Observe();
            return killed;
        }

        private void Advance()
        {
            _clock += Step;
            _tick++;

            foreach (var player in Players)
            {
                // Scripts run first with the current clock, so velocities they set are used for
                // this frame's move.
                player.Script?.Invoke(player, _clock);
                var moved = player.Position + player.Velocity * Step;
                // Exact equality works because grounded players were placed with the same Ground
                // function. Those players follow the terrain, and anyone placed off the ground
                // keeps its own height and moves freely.
                player.Position = player.Position.Y != Ground((float)player.Position.X, (float)player.Position.Z)
                    ? moved
                    : new Vector3(moved.X, Ground((float)moved.X, (float)moved.Z), moved.Z);
            }

            // Sounds expire 1.2 s, about 36 frames, after they were made. Since times are in
            // order, only the front of the list needs checking.
            while (_soundTimes.Count > 0 && _clock - _soundTimes[0] > 1.2f)
            {
                _sounds.RemoveAt(0);
                _soundTimes.RemoveAt(0);
            }

            foreach (var animal in Animals)
            {
                var before = animal.State;
                if (_puppets.TryGetValue(animal.Id.Packed, out var drive))
                    drive(animal, _clock);
                else
                    AnimalBrain.Tick(animal, this, Step, _tick);
                // Compared per animal against its state before this frame's tick, so only the
                // frame in which a chase starts is judged.
                Enforce(animal, before);
            }

            // Movement is applied only after every animal has decided. All brains in a frame
            // therefore see the positions from the previous frame.
            foreach (var animal in Animals)
            {
                // Shove velocity takes over while the animal is staggered or moving faster than
                // 0.1 m/s, since LengthSquared must exceed 0.01. Otherwise the brain's Desired
                // velocity is used.
                var velocity = animal.IsStaggered || animal.ShoveVelocity.LengthSquared() > 0.01f
                    ? animal.ShoveVelocity
                    : animal.Desired;
                var step = velocity * Step;
                animal.Speed = (float)velocity.Length();
                float x = (float)(animal.Position.X + step.X);
                float z = (float)(animal.Position.Z + step.Z);
                // Animals are always put back on the ground at their new XZ, unlike players.
                animal.Position = new Vector3(x, Ground(x, z), z);
            }

            Observe();
        }

        private void Enforce(AnimalRecord animal, AnimalState before)
        {
            bool chasing = animal.State is AnimalState.Stalk or AnimalState.Attack;
            bool wasChasing = before is AnimalState.Stalk or AnimalState.Attack;
            // A chase may begin only on Sight, Touch or Alarm. Entering Stalk or Attack on
            // Hearing, Smell or any other sense is logged as a rule break.
            if (chasing && !wasChasing && animal.LastSense is not (Sense.Sight or Sense.Touch or Sense.Alarm))
                Violations.Add($"{animal.Species.Id} {animal.Id} began {animal.State} on {animal.LastSense}");
        }

        private void Observe()
        {
            foreach (var animal in Animals)
                _states[animal.Id.Packed].Add(animal.State);
        }

        public float Height(float x, float z)
        {
            HeightCalls++;
            return Ground(x, z);
        }

        public Ambience AmbientAt(Vector3 position) => Ambient;

        /// <summary>
        /// Daylight 0.5 or more counts as day.
        /// </summary>
        public bool IsDaytime(Vector3 position) => Ambient.Daylight >= 0.5f;

        public void Gather(AnimalRecord record, float radius, List<Presence> into)
        {
            foreach (var player in Players)
            {
                // Every player within the 3D radius is reported. Animals must also pass
                // AnimalBrain.Notices to be reported.
                if (player.Position.DistanceTo(record.Position) <= radius)
                    into.Add(PresenceOf(player));
            }

            foreach (var other in Animals)
            {
                if (other.Position.DistanceTo(record.Position) <= radius && AnimalBrain.Notices(record, other))
                    into.Add(Senses.AnimalPresence(other, other.Desired, false));
            }
        }

        public bool Locate(Quarry who, out Presence presence)
        {
            if (who.IsPlayer)
            {
                // Players are found by peer and animals by packed id. A dead animal is not found,
                // and Locate returns false with a default presence.
                var player = Players.FirstOrDefault(p => p.Peer == who.Peer);
                if (player != null)
                {
                    presence = PresenceOf(player);
                    return true;
                }
            }

            if (who.IsAnimal)
            {
                var animal = Animals.FirstOrDefault(a => a.Id.Packed == who.Animal && !a.IsDead);
                if (animal != null)
                {
                    presence = Senses.AnimalPresence(animal, animal.Desired, false);
                    return true;
                }
            }

            presence = default;
            return false;
        }

        public void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy)
        {
            // A null maker is recorded as id -1 with no species. The stored time lets Advance
            // expire the sound.
            _sounds.Add(new SoundEvent(++_serial, position, radius, kind, about,
                madeBy?.Id.Packed ?? -1, madeBy?.Species));
            _soundTimes.Add(_clock);
        }

        public Vector3 HerdCentre(AnimalRecord record)
        {
            var sum = Vector3.Zero;
            int count = 0;
            foreach (var other in Animals)
            {
                // Averages every living animal with the same herd number, the caller included. If
                // there are none, Home is used. Herd 0 is the default and groups all animals
                // spawned without a herd.
                if (other.Herd == record.Herd && !other.IsDead)
                {
                    sum += other.Position;
                    count++;
                }
            }
            return count != 0 ? sum / count : record.Home;
        }

        public Vector3 Separation(AnimalRecord record)
        {
            var push = Vector3.Zero;
            Crowding.Accumulate(record, Animals, ref push);
            // The push is clamped to unit length, and a shorter push is passed through unchanged.
            return push.LengthSquared() > 1 ? push.Normalized() : push;
        }

        public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit)
        {
            // Iterates over a copy, so visit may add to Animals without breaking the loop.
            foreach (var other in Animals.ToArray())
            {
                if (!ReferenceEquals(other, record) && other.Herd == record.Herd && !other.IsDead)
                    visit(other);
            }
        }

        public bool Strike(AnimalRecord record, Quarry target)
        {
            if (!Locate(target, out var presence))
                return false;

            // The knockback mass falls back to 80 when the presence has no species, which is the
            // case for players.
            var shove = Knockback.Impulse(record.Position, presence.Position,
                Knockback.Speed(record.Species.Knockback, 1f, presence.Species?.Mass ?? 80f),
                presence.Position - record.Position);

            // A bite on a player is counted and its shove recorded, yet Strike returns false
            // because no animal died.
            if (target.IsPlayer)
            {
                _bites[target.Peer] = Bites(target.Peer) + 1;
                LastShoveOnPlayer = shove;
                return false;
            }

            var victim = Animals.FirstOrDefault(a => a.Id.Packed == target.Animal);
            // Returns true only when the bitten animal is killed by the attacker's species damage.
            return victim != null && Hurt(victim, record.Species.Damage, Quarry.Creature(record.Id), shove);
        }

        private static Presence PresenceOf(Player player) =>
            Senses.PlayerPresence(player.Peer, player.Position, player.Velocity, player.Sprint, player.Crouch,
                false, false, false, player.Torch, false, 1f);

        /// <summary>
        /// One scripted player. Script runs at the start of every Advance with the stage clock, and
        /// Advance then moves the player by Velocity.
        /// </summary>
        public sealed class Player
        {
            public long Peer;
            public Vector3 Position;
            public Vector3 Velocity;
            public bool Sprint;
            public bool Crouch;
            public bool Torch;
            public Action<Player, float> Script;
        }
    }
}
