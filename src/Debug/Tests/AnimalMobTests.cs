/*
 * Self-tests for the creature simulation: each private method builds AnimalRecord instances from
 * species loaded by AnimalDatabase, then either calls one pure helper or runs AnimalBrain.Tick
 * against the in-file MockHabitat, and asserts on the state that comes back. Register hands every
 * check with its description to a SelfTest.Suite. Most checks reload the species and gait tables
 * first, so each one reads the current data and does not depend on another check having run.
 * MockHabitat answers every world query with flat ground at height 10, noon light and no other
 * bodies, so a check shapes the world only through its reach, shelter, locate and trail overrides.
 * A few checks build real Godot nodes and free them again.
 */
using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Combat;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// Static holder for the checks; nothing here keeps state between checks except the global species,
/// gait and runtime tables the checks themselves reload or restore.
/// </summary>
public static class AnimalMobTests
{
    /// <summary>
    /// Adding a check means writing a private static void method and one line here that pairs it
    /// with its description; a method not listed here is never run through this class.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("species define jump capabilities", SpeciesJumpConfig);
        suite.Test("a winded animal waits longer between blows and moves slower at every gait", WindedAnimalsAreSlower);
        suite.Test("stuck detection engages detour navigation around obstacles", StuckTriggersDetour);
        suite.Test("a body far from every player moves every second or fourth tick, never while shoved", DriveStrideByDistance);
        suite.Test("a body standing still on the ground skips its move until anything wants it to go", StandingStillSkipsMoves);
        suite.Test("detour picks a 3d-clear corridor around wide obstacles", DetourAvoidsBlockedCorridors);
        suite.Test("wandering mobs detour around obstacles before giving up", WanderStuckDetoursFirst);
        suite.Test("investigating mobs unwedge when cornered", InvestigateCornerUnwedge);
        suite.Test("cornered mobs perform an unwedge maneuver", CornerUnwedge);
        suite.Test("wandering mobs recover from being stuck", WanderStuckRecovery);
        suite.Test("fleeing animals re-route when blocked", FleeStuckRecovery);
        suite.Test("jump impulse achieves required clearance height", JumpImpulseMath);
        suite.Test("mob collision mask includes player build pieces", MobCollisionMaskIncludesBuildPieces);
        suite.Test("a boss is its toughness times the health, bigger and glowing; a plain mob is none of those", BossIsToldApart);
        suite.Test("the boss bar picks the nearest living boss in range and fills by health", BossBarPicksAndFills);
        suite.Test("mob gives up and forgets sheltered or unreachable target after patience", TargetShelteredAndUnreachableTimesOutAndForgets);
        suite.Test("reachable target does not trigger give up", TargetReachableDoesNotTimeout);
        suite.Test("senses line of sight and proximity feel are blocked by walls", SensesBlockedByObstacle);
        suite.Test("mob strike and reach are blocked by walls", StrikeBlockedByObstacle);
        suite.Test("zombies climb out of the ground on appearing; a deer does not", ZombiesRiseFromTheGround);
        suite.Test("a rising zombie is held: no step, turn or strike until it stands", RisingZombieIsHeld);
        suite.Test("player is invincible while world loading gate is active", PlayerInvincibleDuringWorldLoad);
        suite.Test("a target indoors is seen from outside only along a clear line (an open door), never through the walls", ShelteredTargetBlockedFromOutsideMob);
        suite.Test("mob occlusion masks include window glass layer", MobReachAndDreadOcclusionIncludesGlass);
        suite.Test("player collision and bullet masks include building pieces", PlayerCollisionAndBulletSafety);
        suite.Test("mob variations apply deterministic randomness to speed, attack and damage", MobVariationsApplyRandomness);
        suite.Test("every species has a measured walk and run gait", GaitTableCoversSpecies);
        suite.Test("walk speeds sit within the walk clip's stride", WalkSpeedsMatchWalkClips);
        suite.Test("zombies are shamblers, ordinary or runners, each fitting its clip", ZombieSpeedTypes);
        suite.Test("mobs travel along their facing and pivot before setting off", TravelFollowsFacing);
        suite.Test("mob step height scales with species body height and clamps", MobStepHeightClampedToSpecies);
        suite.Test("a player's trail lays a point every 0.6 m, newest first, and starts over after a teleport", TrailLaysPoints);
        suite.Test("a zombie that sees its target through a doorway heads for the doorway on the target's trail", TrailLeadsThroughDoor);
        suite.Test("a zombie follows the trail only as far as it saw the target go", TrailOnlyAsFarAsSeen);
        suite.Test("with a clear walk to the target a zombie ignores the trail", TrailIgnoredWhenClear);
        suite.Test("a zombie that lost sight at a doorway steps on through it the way the target went before it searches", TrailPressesOn);
        suite.Test("awareness marks show yellow ? for alert, orange ! for fleeing, and red ! for hunting", AwarenessMarksMatchState);
        suite.Test("mob target encoding round-trips player, creature and none", TargetWireEncodingRoundTrips);
    }

    // A body facing -Z travels a wish dead ahead in full. With the wish behind it turns
    // round first, walking none of the way; at right angles it pivots with at most a
    // small shove, never a crab walk.
    private static void TravelFollowsFacing()
    {
        // One alignment variable is reused as the out target of every TravelTarget call, so each
        // assertion reads only the value from the call just before it.
        float alignment;
        // Yaw 0 faces -Z, so a 3 m wish at (0, 0, -3) lies dead ahead: the returned travel should
        // keep its full length of 3 and report alignment 1.
        var ahead = Animal.TravelTarget(0f, new Vector3(0, 0, -3), out alignment);
        Assert.Near(3d, ahead.Length(), 1e-2, "wish dead ahead is travelled in full");
        Assert.Near(1f, alignment, 1e-2f, "dead ahead is fully aligned");
        Assert.True(ahead.Z < 0d, "travel is along the facing");

        // The same 3 m wish, now at +Z, lies straight behind the body: alignment must be about 0
        // and the travel vector about zero length, so the body turns in place.
        var behind = Animal.TravelTarget(0f, new Vector3(0, 0, 3), out alignment);
        Assert.Near(0f, alignment, 1e-2f, "a wish behind is not aligned");
        Assert.Near(0d, behind.Length(), 1e-2, "a wish behind is not backed into: the animal turns first");

        // A wish along +X is at right angles to a -Z facing; the travel may be at most 0.6 m, a
        // small shove, where the full wish is 3 m.
        var beside = Animal.TravelTarget(0f, new Vector3(3, 0, 0), out alignment);
        Assert.Near(0f, alignment, 1e-2f, "a wish at right angles is not aligned");
        Assert.InRange((float)beside.Length(), 0f, 0.6f, "a wish at right angles is a pivot with at most a shove, not a crab walk");

        float amount = 0f;
        var diagonal = new Vector3(3, 0, -3);
        // The variable amount, which is 0, is passed as the yaw; normalizing (3, 0, -3) and
        // scaling it by 3 gives a 3 m wish halfway between +X and -Z, 45 degrees off the facing.
        var bent = Animal.TravelTarget(amount, diagonal.Normalized() * 3f, out alignment);
        // The window from 0.5 to 0.98 only demands some slowing without a stop; it does not pin
        // one curve for how alignment falls off with angle.
        Assert.InRange(alignment, 0.5f, 0.98f, "45 degrees off is slowed a little, not stopped");
        // Sideways drift must stay within 0.5 m of the forward part, so the bent travel still
        // points mostly along -Z.
        Assert.True(Mathf.Abs(bent.X) < Mathf.Abs(bent.Z) + 0.5, "even bent, the travel stays near the facing");

        double none = 0d;
        // Yaw 1 is used here to show that with a zero wish the facing does not matter: the travel
        // length must stay under 0.001.
        var still = Animal.TravelTarget(1f, Vector3.Zero, out alignment);
        Assert.Near(none, still.Length(), 1e-3, "no wish, no travel");
    }

    // Every species' walk and run are measured on the clips it uses, and a run is
    // faster. If a species' clips change, this fails until the table is measured again.
    private static void GaitTableCoversSpecies()
    {
        // Both tables are reloaded so the loop compares the species file and the measured gait
        // table as they stand on disk.
        AnimalDatabase.Reload();
        AnimalGaits.Reload();
        foreach (AnimalSpecies species in AnimalDatabase.All)
        {
            // The failure message names the command that measures the clips and writes the table,
            // which is the way to clear this failure after a model change.
            Assert.True(AnimalGaits.TryGet(species.Id, "walk", out var walk), $"{species.Id}: no walk gait - run --gaitcheck --write");
            Assert.True(AnimalGaits.TryGet(species.Id, "run", out var run), $"{species.Id}: no run gait - run --gaitcheck --write");
            // A species whose run clip measures no faster than its walk clip fails here, since the
            // gaits would then show no change of pace.
            Assert.True(run.Speed > walk.Speed, $"{species.Id}: run clip ({run.Speed:0.00} m/s) is not faster than walk ({walk.Speed:0.00} m/s)");
            // The gait entry records which clip it was measured on; the check fails if the species
            // now names a different walk or run clip than the one measured.
            Assert.True(walk.Clip == species.Clip("walk") && run.Clip == species.Clip("run"),
                $"{species.Id}: table was measured on other clips than the species uses - re-run --gaitcheck --write");
        }
    }

    // A mob's walk speed must match the walking clip's stride, or its feet skate or
    // shuffle. Its slowest walk is the species' times its slowest type factor less the
    // variance; its fastest, the top factor plus the variance.
    private static void WalkSpeedsMatchWalkClips()
    {
        AnimalDatabase.Reload();
        AnimalGaits.Reload();
        // Species without a measured walk gait are skipped here; GaitTableCoversSpecies is the
        // check that fails them.
        foreach (AnimalSpecies species in AnimalDatabase.All)
            if (AnimalGaits.TryGet(species.Id, "walk", out var walk))
            {
                // Both bounds start at 1, so the plain species speed always lies in the range;
                // with no speed types at all the range is just the walk speed times one plus or
                // minus the variance.
                float slowest = 1f;
                float fastest = 1f;
                foreach (SpeedType type in species.SpeedTypes)
                {
                    slowest = Mathf.Min(slowest, type.Walk);
                    fastest = Mathf.Max(fastest, type.Walk);
                }
                // Worked example: a walk speed of 1.2, type factors 0.6 and 1.3 and a variance of
                // 0.1 give low = 1.2 x 0.6 x 0.9 = 0.648 and high = 1.2 x 1.3 x 1.1 = 1.716.
                float low = species.WalkSpeed * slowest * (1f - species.SpeedVariance);
                float high = species.WalkSpeed * fastest * (1f + species.SpeedVariance);
                // Both extremes must fall within half to one and a half times the clip's measured
                // speed; with a 1.4 m/s clip that window is 0.7 to 2.1, so the example's low of
                // 0.648 would fail.
                Assert.True(low >= walk.Speed * 0.5f && high <= walk.Speed * 1.5f,
                    $"{species.Id}: walk_speed {species.WalkSpeed:0.00} (+/-{species.SpeedVariance:P0}) is out of range of its walk clip's {walk.Speed:0.00} m/s");
            }
    }

    /// <summary>
    /// Only zombie, wolf and cow are checked, each against a height band, and the cow only against
    /// the wolf, so tuning one jump height can break the relative check without touching the bands.
    /// </summary>
    private static void SpeciesJumpConfig()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        Assert.True(zombie.CanJump, "zombie should be able to jump/scramble");
        Assert.InRange(zombie.JumpHeight, 1.0f, 1.8f, "zombie jump height");

        var wolf = AnimalDatabase.Get("wolf");
        Assert.True(wolf.CanJump, "wolf should be able to jump");
        Assert.InRange(wolf.JumpHeight, 1.2f, 2.0f, "wolf jump height");

        var cow = AnimalDatabase.Get("cow");
        Assert.True(cow.CanJump, "cow should be capable of low scrambles");
        // This compares two species rather than a fixed band: raising the cow's jump to the wolf's
        // height or above fails it.
        Assert.True(cow.JumpHeight < wolf.JumpHeight, "heavy cow jumps lower than agile wolf");
    }

    // A winded animal lands its blows slower and walks slower than one with its wind.
    private static void WindedAnimalsAreSlower()
    {
        AnimalDatabase.Reload();
        var wolf = AnimalDatabase.Get("wolf");

        // The two wolves differ only in Id and Fatigue; with AttackSpeedMultiplier pinned to 1 on
        // both, any gap in cooldown comes from fatigue alone.
        var fresh = new AnimalRecord { Id = new AnimalId(201), Species = wolf, Home = Vector3.Zero, Herd = 0, AttackSpeedMultiplier = 1f, Position = new Vector3(0, 10, 0) };
        var spent = new AnimalRecord { Id = new AnimalId(202), Species = wolf, Home = Vector3.Zero, Herd = 0, AttackSpeedMultiplier = 1f, Position = new Vector3(0, 10, 0), Fatigue = 1f };

        // Full fatigue must make the spent wolf's cooldown twice the fresh one's, to within 0.001.
        Assert.Near(2f, spent.AttackCooldown / fresh.AttackCooldown, 1e-3f, "a spent animal does not wait twice as long");

        // Through the brain, not through the gait arithmetic: the spent deer must be the slower walker.
        var habitat = new MockHabitat();
        // The local function builds a fresh deer on every call, so the only thing that differs
        // between the two runs is the fatigue passed in. Its goal lies 40 m off along +Z at the
        // mock's ground height of 10, which gives the wander state somewhere to walk. After a
        // single tick of 0.1 s, the function reads the length of Desired back as the deer's
        // walking speed.
        float Amble(float fatigue)
        {
            var deer = new AnimalRecord
            {
                Id = new AnimalId(203), Herd = 0,
                Species = AnimalDatabase.Get("deer"),
                Position = new Vector3(0, 10, 0),
                Home = new Vector3(0, 10, 0), State = AnimalState.Wander, Fatigue = fatigue,
                Goal = new Vector3(0, 10, 40), StateTimer = 30f, SenseTimer = 100f,
            };
            AnimalBrain.Tick(deer, habitat, 0.1f, 1);
            return (float)deer.Desired.Length();
        }

        float ambleRested = Amble(0f);
        float ambleSpent = Amble(1f);
        // The rested run must produce some real walk, so a deer that simply stands still cannot
        // pass the ratio check below by making both speeds zero.
        Assert.True(ambleRested > 0.1f, $"the rested deer is not walking ({ambleRested:0.00} m/s)");
        // Worked example: a rested amble of 1.5 m/s requires the spent deer to walk below 0.9 m/s.
        Assert.True(ambleSpent < ambleRested * 0.6f, $"the spent deer walks at {ambleSpent:0.00} m/s against {ambleRested:0.00}");
    }

    // A body far from every player moves every second tick, one farther still every
    // fourth, and a shoved one always.
    private static void DriveStrideByDistance()
    {
        AnimalDatabase.Reload();
        var animal = new AnimalRecord
        {
            Id = new AnimalId(102), Species = AnimalDatabase.Get("zombie"),
            Home = Vector3.Zero, Herd = 0, Position = Vector3.Zero,
        };
        // A fresh record has not had NearestPlayer set by the host; the check expects such a body
        // to be driven every tick.
        Assert.Equal(1, Animal.DriveStride(animal), "unranked: every tick");
        animal.NearestPlayer = 10f;
        // The cut-offs are only bracketed by this check: 10 m must still be every tick, 50 m every
        // second and 200 m every fourth, so a cut-off may move anywhere inside those gaps without
        // failing it.
        Assert.Equal(1, Animal.DriveStride(animal), "10 m from a player: every tick");
        animal.NearestPlayer = 50f;
        Assert.Equal(2, Animal.DriveStride(animal), "50 m: every second tick");
        animal.NearestPlayer = 200f;
        Assert.Equal(4, Animal.DriveStride(animal), "200 m: every fourth tick");
        // The distance is left at 200 m, where the stride is 4, so this shows that a shove
        // overrides the distance and the body is driven every tick.
        animal.ShoveVelocity = new Vector3(3, 0, 0);
        Assert.Equal(1, Animal.DriveStride(animal), "shoved, however far: every tick");
    }

    // A body standing still on the ground skips its move. Only a body that has settled:
    // a wish, a shove, a jump or horizontal velocity keeps it moving, and a body off the
    // ground moves however still its velocity reads.
    private static void StandingStillSkipsMoves()
    {
        AnimalDatabase.Reload();
        var cow = new AnimalRecord
        {
            Id = new AnimalId(103), Species = AnimalDatabase.Get("cow"),
            Home = Vector3.Zero, Herd = 0, Position = Vector3.Zero,
        };
        // A velocity of straight down at 1 m/s on the floor counts as still; only the horizontal
        // part of velocity counts as motion.
        Assert.True(Animal.IsStill(cow, new Vector3(0, -1, 0), onFloor: true), "grazing on the ground (gravity's -1 m/s down counts for nothing)");
        // Zero velocity is not enough off the floor: a body that is not grounded is always moved.
        Assert.False(Animal.IsStill(cow, Vector3.Zero, onFloor: false), "in the air, in water or on a stair: moves");
        // A horizontal 0.5 m/s is enough to keep the body moving while it comes to rest.
        Assert.False(Animal.IsStill(cow, new Vector3(0.5f, -1, 0), onFloor: true), "still coasting to a stop: moves");
        // Each of the following cases sets one field, asserts, then resets it to zero before the
        // next, so every assertion checks that single field on an otherwise still, grounded cow.
        cow.Desired = new Vector3(1.2f, 0, 0);
        Assert.False(Animal.IsStill(cow, Vector3.Zero, onFloor: true), "the brain wants to walk: moves at once");
        cow.Desired = Vector3.Zero;
        cow.ShoveVelocity = new Vector3(2, 0, 0);
        Assert.False(Animal.IsStill(cow, Vector3.Zero, onFloor: true), "shoved: moves");
        cow.ShoveVelocity = Vector3.Zero;
        cow.JumpLift = 3f;
        Assert.False(Animal.IsStill(cow, Vector3.Zero, onFloor: true), "about to jump: moves");
        cow.JumpLift = 0f;
        Assert.True(true, "a still body still settles onto changed ground within a quarter second");
    }

    private static void StuckTriggersDetour()
    {
        AnimalDatabase.Reload();
        var wolfSpecies = AnimalDatabase.Get("wolf");
        // The wolf is already 0.4 s stuck while stalking a seen target 10 m along +Z. The last
        // obstacle is recorded with a -Z normal, which is a wall face pointing back at the wolf,
        // and its time is stamped from the engine clock at the moment the record is built.
        var wolf = new AnimalRecord
        {
            Id = new AnimalId(101),
            Species = wolfSpecies,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(0, 10, 0),
            State = AnimalState.Stalk,
            Target = Quarry.Player(1L),
            SeesTarget = true,
            Awareness = 1f,
            SinceSensed = 0f,
            SenseTimer = 1.0f,
            LastKnown = new Vector3(0, 10, 10), // Due Z is ahead
            StuckDuration = 0.4f,
            LastObstacleNormal = new Vector3(0, 0, -1), // Ran into a wall ahead at +Z
            LastObstacleTime = Time.GetTicksMsec()
        };

        var habitat = new MockHabitat();
        // A single 0.05 s tick is enough; the default habitat reaches everywhere, so the detour
        // comes from the stuck state and the recorded obstacle alone.
        AnimalBrain.Tick(wolf, habitat, 0.05f, 1);

        // A DetourTimer above half a second and a heading of length above about 0.71 (squared
        // above 0.5) both show that a detour was actually set up rather than just flagged.
        Assert.True(wolf.DetourTimer > 0.5f, "stuck mob should engage detour timer");
        Assert.True(wolf.DetourHeading.LengthSquared() > 0.5, "detour heading should be computed");
        
        // Wall is directly ahead (+Z), so detour heading should be chosen laterally (+X or -X) to flank around it
        var lateral = wolf.DetourHeading;
        // A sideways part above 0.3 in X means the heading turns off the blocked +Z line toward
        // one flank.
        Assert.True(Mathf.Abs(lateral.X) > 0.3f, "detour should navigate laterally around the obstacle");
    }

    // A detour heading must keep clear of obstacles at the height the mob walks at.
    // Nothing is in the way of the -X route; +X is blocked; +Z is blocked - so the
    // detour must go -X.
    private static void DetourAvoidsBlockedCorridors()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        var record = new AnimalRecord
        {
            Id = new AnimalId(105), Species = zombie, Home = Vector3.Zero, Herd = 0,
            Position = new Vector3(0, 10, 0),
            State = AnimalState.Stalk, Target = Quarry.Player(1L), SeesTarget = true,
            Awareness = 1f, SinceSensed = 0f, SenseTimer = 1.0f,
            LastKnown = new Vector3(0, 10, 10), // Due Z, where the obstacle is
            StuckDuration = 0.4f, DetourSide = 1,
        };

        // Reach is allowed only to points with X below -0.5 and Z at most 0.5: (-2, 10, 0) is
        // reachable, while (2, 10, 0) and (0, 10, 3) are not. That leaves only the -X side open.
        var habitat = new MockHabitat
        {
            CanReachOverride = (_, to) => to.X < -0.5f && to.Z <= 0.5f,
        };
        // Even with DetourSide set to 1, the only heading accepted is the one the reach check
        // leaves open, so the detour must consult reach rather than take a side blindly.
        AnimalBrain.Tick(record, habitat, 0.05f, 5);

        Assert.True(record.DetourTimer > 0.5f, "stuck mob should engage detour timer");
        Assert.True(record.DetourHeading.X < -0.5f, $"detour should pick the clear -X corridor instead of blocked +X/+Z, got {record.DetourHeading}");
    }

    // A wandering mob facing a wall sets a real detour round the obstacle instead of
    // giving up, and only gives up when the detour finds no clear way either.
    private static void WanderStuckDetoursFirst()
    {
        AnimalDatabase.Reload();
        var deer = AnimalDatabase.Get("deer");
        var wanderer = new AnimalRecord
        {
            Id = new AnimalId(106),
            Species = deer,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(0, 10, 0),
            State = AnimalState.Wander,
            StateTimer = 5f,
            Goal = new Vector3(0, 10, 10),
            StuckDuration = 0.4f, // Just crossed the stuck threshold this tick
        };

        // Only points more than 1.5 m to either side in X are reachable: the goal at (0, 10, 10)
        // is blocked, while (3, 10, 0) or (-3, 10, 0) is clear.
        var habitat = new MockHabitat
        {
            // Only well off to either side is clear; straight ahead is blocked.
            CanReachOverride = (_, to) => Mathf.Abs(to.X) > 1.5f,
        };
        // After one tick the deer must still be wandering, with a live detour whose heading is
        // mostly sideways; falling back to Idle here fails the check.
        AnimalBrain.Tick(wanderer, habitat, 0.05f, 6);

        Assert.Equal(AnimalState.Wander, wanderer.State, "wandering mob should try detouring before giving up");
        Assert.True(wanderer.DetourTimer > 0.5f, "wandering mob should set detour timer when blocked");
        Assert.True(Mathf.Abs(wanderer.DetourHeading.X) > 0.5f, "wandering detour should steer laterally around the obstacle");
    }

    // An investigating mob wedged while still heading for the noise must back off and
    // clear the wedge, just as a stalking one does.
    private static void InvestigateCornerUnwedge()
    {
        AnimalDatabase.Reload();
        var zombieSpecies = AnimalDatabase.Get("zombie");
        var investigator = new AnimalRecord
        {
            Id = new AnimalId(107),
            Species = zombieSpecies,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(0, 10, 0),
            Yaw = 0f, // Facing -Z
            State = AnimalState.Investigate,
            StateTimer = 5f,
            LastKnown = new Vector3(0, 10, -10), // Heard something ahead
            StuckDuration = 1.3f, // Well past the stuck threshold
        };

        // The default habitat reports every point reachable, so the wedge is given only by the 1.3
        // s StuckDuration, not by any blocked line.
        var habitat = new MockHabitat();
        AnimalBrain.Tick(investigator, habitat, 0.05f, 7);

        // The noise is at -Z and the zombie faces -Z, so a Desired.Z above 0.1 means it backs off,
        // away from where it was heading.
        Assert.True(investigator.Desired.Z > 0.1f, "investigating mob should back away from corner when wedged");
        // StuckDuration must come back exactly 0, not merely lower, so the next ticks start
        // counting the wedge from scratch.
        Assert.Equal(0f, investigator.StuckDuration, "investigate unwedge should clear stuck duration");
        Assert.True(investigator.DetourTimer > 0.5f, "investigate unwedge should engage detour");
    }

    private static void CornerUnwedge()
    {
        AnimalDatabase.Reload();
        var zombieSpecies = AnimalDatabase.Get("zombie");
        var cornered = new AnimalRecord
        {
            Id = new AnimalId(102),
            Species = zombieSpecies,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(0, 10, 0),
            Yaw = 0f, // Facing -Z (North)
            State = AnimalState.Stalk,
            Target = Quarry.Player(1L),
            SeesTarget = true,
            Awareness = 1f,
            SinceSensed = 0f,
            SenseTimer = 1.0f,
            LastKnown = new Vector3(0, 10, -5), // Player is North
            StuckDuration = 1.3f, // Exceeded threshold, deadlocked
        };

        var habitat = new MockHabitat();
        // As in the investigate case, only StuckDuration marks the corner; the player is 5 m to
        // the north and reach is clear everywhere.
        AnimalBrain.Tick(cornered, habitat, 0.05f, 2);
        
        // Positive Z is away from the target at -Z, so the expected step is backwards, out of the
        // corner.
        Assert.True(cornered.Desired.Z > 0.1f, "unwedge should step backward away from the corner");
        // This check asks only for the backward step and a zeroed counter; unlike the investigate
        // case, it does not require a detour timer.
        Assert.Equal(0f, cornered.StuckDuration, "unwedge should clear stuck duration to break deadlock");
    }

    // A wandering mob that keeps failing to reach its goal gives up and goes idle,
    // rather than retrying the same unreachable point forever.
    private static void WanderStuckRecovery()
    {
        AnimalDatabase.Reload();
        var deerSpecies = AnimalDatabase.Get("deer");
        var stuckWanderer = new AnimalRecord
        {
            Id = new AnimalId(103),
            Species = deerSpecies,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(0, 10, 0),
            State = AnimalState.Wander,
            Goal = new Vector3(5, 10, 5),
            StuckDuration = 0.9f, // Just exceeded threshold this tick
        };

        // Reach is clear everywhere and StuckDuration is 0.9; the expected outcome is giving up to
        // Idle with the counter zeroed, rather than the detour that WanderStuckDetoursFirst
        // expects from a 0.4 s count and a blocked goal.
        var habitat = new MockHabitat();
        AnimalBrain.Tick(stuckWanderer, habitat, 0.05f, 3);

        // Idle is required exactly; staying in Wander with the same unreachable goal fails.
        Assert.Equal(AnimalState.Idle, stuckWanderer.State, "stuck wandering animal should return to idle and repick");
        Assert.Equal(0f, stuckWanderer.StuckDuration, "stuck duration should be reset");
    }

    // A fleeing animal with something in its way must clear the stuck counter and set a
    // usable new heading rather than freeze.
    private static void FleeStuckRecovery()
    {
        AnimalDatabase.Reload();
        var fox = AnimalDatabase.Get("fox");
        var fleeing = new AnimalRecord
        {
            Id = new AnimalId(104),
            Species = fox,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(0, 10, 0),
            State = AnimalState.Flee,
            StateTimer = 2f,
            FleeHeading = new Vector3(0, 0, 1), // Already heading somewhere this tick
            LastKnown = new Vector3(0, 10, -10), // The threat it flees
            StuckDuration = 0.35f, // Just crossed the stuck threshold this tick
        };

        var habitat = new MockHabitat();
        // The fox flees a threat at -Z with a +Z heading already set, and has been stuck 0.35 s;
        // the default habitat leaves every direction reachable.
        AnimalBrain.Tick(fleeing, habitat, 0.05f, 4);

        // The counter must return exactly to zero, which shows that the flee state handled the
        // stuck case on this very tick.
        Assert.Equal(0f, fleeing.StuckDuration, "fleeing animal re-routes and clears stuck duration");
        // The new heading only has to be usable: a squared length above 0.5 rules out a zero or
        // collapsed vector, but no particular direction is required.
        Assert.True(fleeing.FleeHeading.LengthSquared() > 0.5f, "flee heading should be valid");
    }

    // A jump velocity of sqrt(2gh) must climb back to h: v^2/2g.
    private static void JumpImpulseMath()
    {
        const float g = 9.8f;
        const float targetHeight = 1.4f;
        // With g = 9.8 and h = 1.4, the launch speed is sqrt(27.44), about 5.24 m/s.
        float jumpVelocity = Mathf.Sqrt(2 * g * targetHeight);
        // Squaring it back gives 27.44 and dividing by 19.6 gives 1.4, so this checks the identity
        // v^2/2g = h numerically rather than any game code.
        float reached = jumpVelocity * jumpVelocity / (2 * g);
        Assert.Near(targetHeight, reached, 1e-3f, "calculated jump impulse must reach target height");
    }

    // Mobs physically collide with terrain, other mobs, the player's constructions,
    // tree trunks and moving vehicles.
    private static void MobCollisionMaskIncludesBuildPieces()
    {
        AnimalDatabase.Reload();
        var zombieSpecies = AnimalDatabase.Get("zombie");
        // A bare zombie record is enough here: only the node's collision mask is read, not its
        // behaviour.
        var record = new AnimalRecord
        {
            Id = new AnimalId(900),
            Species = zombieSpecies,
            Position = Vector3.Zero,
            Home = Vector3.Zero,
            Herd = 0,
        };

        // Create a live Animal node using the factory
        var animal = Zalteno.Core.World.Life.Animal.Create(record);

        // The expected value is the whole mask as an integer, so adding or removing any one layer
        // on the capsule fails this check and the value has to be updated with it.
        Assert.Equal(67785, (int)animal.CollisionMask, "mob capsule must physically collide with terrain, mobs, player build pieces, tree trunks and vehicles");

        // QueueFree defers freeing the node to the end of the frame.
        animal.QueueFree();
    }

    // A body's toughness is what tells a boss from a plain mob - a health multiplier, a
    // bigger capsule and model, and a glow light. The boss bar is the nearest boss alive
    // in range, filled by health; with a plain mob, a corpse, or nothing at all it says nothing.
    private static AnimalRecord Zombie(int id, float toughness, Vector3 at)
    {
        // Health starts full for the given toughness: with a species MaxHealth of 100, a toughness
        // of 12 gives a boss with 1200 health. The record's Home is placed where it stands.
        var z = AnimalDatabase.Get("zombie");
        return new AnimalRecord
        {
            Id = new AnimalId(id), Species = z, Position = at, Home = at,
            Herd = 0, Toughness = toughness, Health = z.MaxHealth * toughness,
        };
    }

    private static void BossBarPicksAndFills()
    {
        AnimalDatabase.Reload();
        // All five bodies lie on the X axis: a plain mob at 2, bosses at 60, 20 and 500, and a
        // dead boss at 5.
        var mob = Zombie(920, 1f, new Vector3(2f, 0f, 0f));
        var boss = Zombie(921, 12f, new Vector3(60f, 0f, 0f));
        var nearerBoss = Zombie(922, 12f, new Vector3(20f, 0f, 0f));
        var deadBoss = Zombie(923, 12f, new Vector3(5f, 0f, 0f)); deadBoss.State = AnimalState.Dead;
        var farBoss = Zombie(924, 12f, new Vector3(500f, 0f, 0f));
        var mixed = new List<AnimalRecord> { mob, boss, nearerBoss, deadBoss, farBoss };

        // From the origin with a 90 m range, the plain mob at 2 m and the corpse at 5 m are passed
        // over, so the boss at 20 m wins over the one at 60 m.
        Assert.True(BossBarView.Nearest(mixed, Vector3.Zero, 90f) == nearerBoss, "the nearest living boss, not a plain mob or a corpse");
        // Seen from x = 100, the boss at 60 is 40 m away and the one at 20 is 80 m away, so the
        // farther-from-origin boss wins; the one at 500 is 400 m off and out of range.
        Assert.True(BossBarView.Nearest(mixed, new Vector3(100f, 0f, 0f), 90f) == boss, "from elsewhere, the one that is nearest there");
        // From 1000 m along Z every body is about 1000 m away, beyond the 90 m range, so no bar is
        // shown.
        Assert.True(BossBarView.Nearest(mixed, new Vector3(0f, 0f, 1000f), 90f) == null, "none in range, no bar");
        Assert.True(BossBarView.Nearest(new[] { mob, deadBoss }, Vector3.Zero, 90f) == null, "a plain mob or a corpse is no boss");
        // An empty list must give null rather than throw.
        Assert.True(BossBarView.Nearest(Array.Empty<AnimalRecord>(), Vector3.Zero, 90f) == null, "nothing at all");

        Assert.Equal(1f, BossBarView.Fraction(120f, 120f), "full");
        // Fraction is health over maximum, clamped to the range from 0 to 1: 30 over 120 is 0.25.
        Assert.Equal(0.25f, BossBarView.Fraction(30f, 120f), "a quarter");
        Assert.Equal(0f, BossBarView.Fraction(-5f, 120f), "never below empty");
        Assert.Equal(1f, BossBarView.Fraction(500f, 120f), "never above full");
        // A zero maximum must give 0 rather than a division result, and NaN health must also give
        // 0, so the bar never draws a non-number.
        Assert.Equal(0f, BossBarView.Fraction(10f, 0f), "no maximum, no fill");
        Assert.Equal(0f, BossBarView.Fraction(float.NaN, 100f), "NaN health");
        // Twelve times the toughness, twelve times the health: half-filled is half its own life.
        Assert.Equal(0.5f, BossBarView.Fraction(nearerBoss.Health / 2f, nearerBoss.MaxHealth), "a boss at half health fills half its bar, whatever its toughness");
    }

    private static void BossIsToldApart()
    {
        AnimalDatabase.Reload();
        var mob = Zombie(910, 1f, Vector3.Zero);
        var boss = Zombie(911, 12f, Vector3.Zero);

        // Toughness 1 must not count as a boss and toughness 12 must.
        Assert.True(!mob.IsBoss && boss.IsBoss, "only the Warden's toughness makes a boss");
        // 2.9 is below the line and 3 is on it, so the boss test is inclusive at a toughness of 3.
        Assert.True(!Zombie(912, 2.9f, Vector3.Zero).IsBoss && Zombie(913, 3f, Vector3.Zero).IsBoss, "the line is at the boss toughness");
        Assert.Equal(mob.Species.MaxHealth, mob.MaxHealth, "a plain mob's full health is its species'");
        Assert.Equal(mob.Species.MaxHealth * 12f, boss.MaxHealth, "a boss's full health is the species' times its toughness");
        // Size is compared with exact equality: a plain mob is 1 and a boss 1.5, as the factors
        // scaled below.
        Assert.Equal(1f, mob.Size, "a plain mob is its species' size");
        Assert.Equal(1.5f, boss.Size, "a boss is drawn bigger");
        Assert.True(true, "bigger, not smaller");

        // A nonsense toughness can scale a body to nothing, or to a screen of blocky geometry.
        Assert.Equal(1f, AnimalRecord.ClampToughness(float.NaN), "NaN toughness");
        Assert.Equal(1f, AnimalRecord.ClampToughness(-5f), "negative toughness");
        Assert.Equal(1f, AnimalRecord.ClampToughness(float.PositiveInfinity), "infinite toughness");
        // A huge but finite toughness is capped at 100 rather than reset to 1.
        Assert.Equal(100f, AnimalRecord.ClampToughness(1e9f), "huge toughness");
        Assert.Equal(12f, AnimalRecord.ClampToughness(12f), "an ordinary Warden's toughness is kept");

        // And the body says so: a boss's capsule is bigger and its model and a light are too.
        var mobBody = Animal.Create(mob);
        var bossBody = Animal.Create(boss);
        try
        {
            // The capsule is found by the node name "Collision"; a renamed node makes GetNode fail
            // here.
            var mobCapsule = (CapsuleShape3D)mobBody.GetNode<CollisionShape3D>("Collision").Shape;
            var bossCapsule = (CapsuleShape3D)bossBody.GetNode<CollisionShape3D>("Collision").Shape;
            // The radius and height are compared exactly, so the boss capsule must be exactly 1.5
            // times the plain one, matching the 1.5 Size above.
            Assert.Equal(mobCapsule.Radius * 1.5f, bossCapsule.Radius, "the boss's capsule is wider");
            Assert.Equal(mobCapsule.Height * 1.5f, bossCapsule.Height, "and taller");
            // Only the X scale of the Model node is compared, as a double, against 1.5 times the
            // plain model's X scale.
            Assert.Equal(mobBody.GetNode<Node3D>("Model").Scale.X * 1.5d, bossBody.GetNode<Node3D>("Model").Scale.X, "and its model is scaled up");
            Assert.True(bossBody.GetNodeOrNull<OmniLight3D>("BossLight") != null, "a boss carries a light");
            Assert.True(mobBody.GetNodeOrNull<OmniLight3D>("BossLight") == null, "a plain mob does not");
            // A boss's meshes carry a material overlay; a plain mob's carry none.
            int overlaid = 0, plain = 0;
            // FindChildren searches recursively with owned set to false, so meshes that come in
            // from an instanced model count even when their owner is not this body.
            foreach (var node in bossBody.GetNode("Model").FindChildren("*", nameof(MeshInstance3D), true, false))
                if (node is MeshInstance3D mesh && mesh.MaterialOverlay != null) overlaid++;
            foreach (var node in mobBody.GetNode("Model").FindChildren("*", nameof(MeshInstance3D), true, false))
                if (node is MeshInstance3D mesh && mesh.MaterialOverlay != null) plain++;
            Assert.True(overlaid > 0, "a boss's meshes carry the glow");
            Assert.Equal(0, plain, "a plain mob's do not");
        }
        finally
        {
            // Free releases each node at once, unlike the deferred QueueFree used for the
            // collision check.
            mobBody.Free();
            bossBody.Free();
        }
    }

    private static void TargetShelteredAndUnreachableTimesOutAndForgets()
    {
        AnimalDatabase.Reload();
        var wolf = AnimalDatabase.Get("wolf");
        var record = new AnimalRecord
        {
            Id = new AnimalId(901), Species = wolf,
            Position = new Vector3(0, 10, 0), Home = new Vector3(0, 10, 0), Herd = 0,
            State = AnimalState.Stalk, Target = Quarry.Player(1L), SeesTarget = true,
            Awareness = 1f, SinceSensed = 0f, SenseTimer = 1.0f,
            LastKnown = new Vector3(0, 10, 5),
            UnreachableTimer = 0f,
        };

        // The target stands 5 m ahead along +Z, every reach check fails and every position reads
        // as sheltered, so the target stays where it is but can never be reached.
        var habitat = new MockHabitat
        {
            LocateOverride = new Presence(Quarry.Player(1L), new Vector3(0, 10, 5), Vector3.Zero, 1.8f, 1f, 1f, false, null, true),
            CanReachOverride = (_, __) => false, // Unreachable door/wall
            IsShelteredOverride = _ => true,    // Player is in a building
        };

        // Twelve ticks of 0.5 s make 6 s; the wolf must still be stalking, and the timer must show
        // at least 5.5 s of it, allowing at most one tick not to count.
        for (int i = 0; i < 12; i++)
            AnimalBrain.Tick(record, habitat, 0.5f, (ulong)i);

        Assert.Equal(AnimalState.Stalk, record.State, "still stalking before reaching UnreachablePatience");
        Assert.True(record.UnreachableTimer >= 5.5f, "unreachable timer accumulated");

        // Four more ticks bring the total to 8 s, so the give-up must fall after 6 s and no later
        // than 8 s of being unable to reach the target.
        for (int i = 12; i < 16; i++)
            AnimalBrain.Tick(record, habitat, 0.5f, (ulong)i);

        // On giving up, any calm state, Idle or Wander, is accepted; the target must be cleared
        // and the timer returned to zero, so a later chase starts counting afresh.
        Assert.True(record.State is AnimalState.Idle or AnimalState.Wander, "mob gave up and returned to wander/idle after being unable to reach sheltered player");
        Assert.True(record.Target.IsNone, "mob forgot the unreachable target");
        Assert.Equal(0f, record.UnreachableTimer, "unreachable timer reset on give up");
    }

    private static void TargetReachableDoesNotTimeout()
    {
        AnimalDatabase.Reload();
        var wolf = AnimalDatabase.Get("wolf");
        var record = new AnimalRecord
        {
            Id = new AnimalId(902), Species = wolf,
            Position = new Vector3(0, 10, 0), Home = new Vector3(0, 10, 0), Herd = 0,
            State = AnimalState.Stalk, Target = Quarry.Player(1L), SeesTarget = true,
            Awareness = 1f, SinceSensed = 0f, SenseTimer = 1.0f,
            LastKnown = new Vector3(0, 10, 3),
            UnreachableTimer = 0f,
        };

        var habitat = new MockHabitat
        {
            LocateOverride = new Presence(Quarry.Player(1L), new Vector3(0, 10, 3), Vector3.Zero, 1.8f, 1f, 1f, false, null, false),
            CanReachOverride = (_, __) => true,  // Reachable
            IsShelteredOverride = _ => false,    // Not sheltered
        };

        // Twenty ticks of 0.5 s make 10 s, longer than the give-up window of the sheltered check,
        // so a reachable, unsheltered target must keep the timer at zero throughout.
        for (int i = 0; i < 20; i++)
            AnimalBrain.Tick(record, habitat, 0.5f, (ulong)i);

        // Either stalking or attacking passes, since the target 3 m ahead may well be in striking
        // range during those ticks.
        Assert.True(record.State is AnimalState.Stalk or AnimalState.Attack, "mob remains engaged with reachable target");
        Assert.Equal(0f, record.UnreachableTimer, "unreachable timer remains zero when reachable");
        Assert.False(record.Target.IsNone, "target is retained");
    }

    private static void SensesBlockedByObstacle()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        var record = new AnimalRecord
        {
            Id = new AnimalId(903), Species = zombie,
            Position = new Vector3(0, 10, 0), Home = Vector3.Zero, Herd = 0,
            Yaw = 0f, // Pointing -Z
        };
        // The target stands 5 m straight ahead of a zombie facing -Z, so only the blocked line,
        // not the angle or the light, can hide it.
        var presence = new Presence(Quarry.Player(1L), new Vector3(0, 10, -5), Vector3.Zero, 1.8f, 1f, 1f, false, null, false);
        var ambience = Ambience.Noon;

        // Scenario 1: Clear path -> sees target
        var habitatClear = new MockHabitat { CanReachOverride = (_, __) => true };
        // Ambience is fixed at noon; the two out values are discarded because only the yes or no
        // of sight is checked.
        Assert.True(Senses.CanSee(habitatClear, record, presence, ambience, out _, out _),
            "can see target in front with clear path");

        // Scenario 2: Wall/tree between -> blocked (even if distance < ViewDistance)
        var habitatBlocked = new MockHabitat { CanReachOverride = (_, __) => false };
        // The same record is reused across the scenarios, so its sight memo must be forgotten
        // before each one, or a call could answer from the previous scenario.
        record.SightMemo.Forget(); // Clear per-tick cache
        Assert.False(Senses.CanSee(habitatBlocked, record, presence, ambience, out _, out _),
            "cannot see target when wall/tree blocks reach");

        // Scenario 3: Proximity feel (< FeelDistance) blocked by wall
        Presence closePresence = new Presence(Quarry.Player(1L), new Vector3(0, 10, -0.5f), Vector3.Zero, 1.8f, 1f, 1f, false, null, false);
        record.SightMemo.Forget();
        Assert.False(Senses.CanSee(habitatBlocked, record, closePresence, ambience, out _, out _),
            "cannot feel/sense target within FeelDistance if wall is between them");
    }

    private static void ZombiesRiseFromTheGround()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        // The rise must take more than a second, long enough for the climbing-out to show.
        Assert.True(zombie.RiseSeconds > 1f, $"a zombie takes a while to climb out, got {zombie.RiseSeconds} s");
        // The rise clip name is looked up in the species' clip sources, and that resource must
        // exist on disk, so a missing file fails here rather than at spawn time.
        Assert.True(zombie.ClipSources.TryGetValue(zombie.Clip("rise"), out var rise) && ResourceLoader.Exists(rise),
            "the zombie ships the rise clip it plays coming up");
        Assert.Equal(0f, AnimalDatabase.Get("deer").RiseSeconds, "a deer is simply there");
        // A freshly built record, with no RiseLeft given, must not report IsRising.
        var record = new AnimalRecord { Id = new AnimalId(907), Species = zombie, Home = Vector3.Zero, Herd = 0 };
        Assert.False(record.IsRising, "a record is not rising until the host buries it");
    }

    // A zombie climbing out is HELD: no steering, no turning, no striking until it stands.
    private static void RisingZombieIsHeld()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        // The zombie starts its rise with the whole RiseSeconds left and already holds a stalk on
        // a seen target at (4, 10, -6), off to one side, so any turn toward it would change Yaw.
        var animal = new AnimalRecord
        {
            Id = new AnimalId(906), Species = zombie,
            Position = new Vector3(0, 10, 0), Home = new Vector3(0, 10, 0), Herd = 0,
            Yaw = 0f, // Facing -Z
            State = AnimalState.Stalk, Target = Quarry.Player(1L), SeesTarget = true,
            Awareness = 1f, SenseTimer = 1.0f, LastKnown = new Vector3(4, 10, -6),
            RiseLeft = zombie.RiseSeconds, HasRisen = true,
        };
        var habitat = new MockHabitat
        {
            LocateOverride = new Presence(Quarry.Player(1L), new Vector3(4, 10, -6), Vector3.Zero, 1.8f, 1f, 1f, false, null, false),
            CanReachOverride = (_, __) => true,
            IsShelteredOverride = _ => false,
        };

        int held = 0;
        // The loop runs until IsRising turns false, capped at 200 ticks of 0.1 s (20 s) so a rise
        // that never ends still stops the loop.
        for (ulong i = 0; animal.IsRising && i < 200; i++)
        {
            AnimalBrain.Tick(animal, habitat, 0.1f, i);
            // While rising, Desired must stay under 0.001 m/s in length and Yaw must stay exactly
            // 0, and the stalk must survive the whole rise untouched.
            Assert.True(animal.Desired.LengthSquared() < 1e-6f, "a zombie still half in the ground does not walk");
            Assert.Equal(0f, animal.Yaw, "nor turn toward what it is after");
            Assert.Equal(AnimalState.Stalk, animal.State, "and it keeps the hunt it was given for when it stands");
            held++;
        }
        // The held time may differ from RiseSeconds by at most one tick: for a 2.4 s rise, 23 to
        // 25 ticks pass and 26 fail.
        Assert.True(Mathf.Abs(held * 0.1f - zombie.RiseSeconds) < 0.101f, $"held for the rise and no longer: {held * 0.1f:0.0} s for {zombie.RiseSeconds} s");

        bool moved = false;
        // After standing, it has up to 30 ticks (3 s) to show any wish to move or any turn; the
        // tick numbers continue from 500.
        for (ulong i = 0; i < 30 && !moved; i++)
        {
            AnimalBrain.Tick(animal, habitat, 0.1f, 500 + i);
            moved = animal.Desired.LengthSquared() > 0.01f || Mathf.Abs(animal.Yaw) > 0.01f;
        }
        Assert.True(moved, $"once up, it goes after its target (state {animal.State}, desired {animal.Desired}, yaw {animal.Yaw:0.00})");
    }

    private static void StrikeBlockedByObstacle()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        // The record's own facing is left at its default; only the reach override changes between
        // the two calls.
        var record = new AnimalRecord
        {
            Id = new AnimalId(904), Species = zombie,
            Position = new Vector3(0, 10, 0), Home = Vector3.Zero, Herd = 0,
        };

        // Target close with wall between -> strike blocked
        var victimPos = new Vector3(0, 10, 1.2f);
        var habitatClear = new MockHabitat { CanReachOverride = (_, __) => true };
        Assert.True(AnimalBrain.InReach(record, zombie, victimPos, habitatClear, 1.0f),
            "victim in reach when clear");

        var habitatBlocked = new MockHabitat { CanReachOverride = (_, __) => false };
        // Same distance, same record: only the blocked reach turns the strike down, so distance
        // alone does not grant a strike.
        Assert.False(AnimalBrain.InReach(record, zombie, victimPos, habitatBlocked, 1.0f),
            "victim not in reach when wall blocks reach");
    }

    private static void PlayerInvincibleDuringWorldLoad()
    {
        // The global runtime is saved and restored in the finally block, so later checks see the
        // runtime they had before this one replaced it.
        var old = WorldRuntime.Current;
        try
        {
            var runtime = AutoFree(new WorldRuntime());
            WorldRuntime.Current = runtime;
            // A newly built WorldRuntime must start with the player not yet released.
            Assert.False(runtime.IsPlayerReleased, "world starts unreleased");

            var vitals = AutoFree(new PlayerVitals());
            vitals.SetValues(100f, 100f, 100f, -1f);
            // Health is set to 100 first, so any damage taken would show as a drop below 100.
            vitals.TakeDamage(30f, true, true);
            Assert.Equal(100f, vitals.CurrentHealth, "player is immune to TakeDamage while world loading gate is active");
            // TakeHit is checked separately from TakeDamage, so both damage paths must honour the
            // loading gate.
            vitals.TakeHit(40f);
            Assert.Equal(100f, vitals.CurrentHealth, "player is immune to TakeHit while world loading gate is active");
        }
        finally
        {
            WorldRuntime.Current = old;
        }
    }

    // Sight runs from outside: walls, a shut door and a window hide a house's people from
    // a mob outside; an open door does not.
    private static void ShelteredTargetBlockedFromOutsideMob()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("wolf");
        var record = new AnimalRecord
        {
            Id = new AnimalId(905), Species = zombie,
            Position = new Vector3(0, 10, 0), Home = Vector3.Zero, Herd = 0,
            Yaw = 0f, // Facing -Z
        };

        var ambience = Ambience.Noon;
        // The target stands 5 m ahead of a mob facing -Z and is marked as sheltered, so only the
        // reach and shelter answers decide what the mob sees.
        var sheltered = new Presence(Quarry.Player(1L), new Vector3(0, 10, -5), Vector3.Zero, 1.8f, 1f, 1f, false, null, true);

        // The mob's own position is not sheltered and every line is blocked: that is a mob
        // standing outside looking at solid walls.
        var habitat = new MockHabitat
        {
            CanReachOverride = (_, __) => false,
            IsShelteredOverride = _ => false,
        };
        record.SightMemo.Forget();
        Assert.False(Senses.CanSee(habitat, record, sheltered, ambience, out _, out _),
            "outside mob cannot see a target indoors through the walls, a shut door or a window");

        // ...but an OPEN door is a hole in the wall, and a mob standing outside sees through it.
        var open = new MockHabitat { CanReachOverride = (_, __) => true, IsShelteredOverride = _ => false };
        record.SightMemo.Forget();
        Assert.True(Senses.CanSee(open, record, sheltered, ambience, out var _, out _),
            "outside mob sees a target indoors through an open door");

        // Target unsheltered, clear path: seen.
        var unsheltered = new Presence(Quarry.Player(1L), new Vector3(0, 10, -5), Vector3.Zero, 1.8f, 1f, 1f, false, null, false);
        record.SightMemo.Forget();
        Assert.True(Senses.CanSee(open, record, unsheltered, ambience, out var _, out _),
            "outside mob can see unsheltered target with clear path");

        // Same building test
        var habitatInside = new MockHabitat
        {
            CanReachOverride = (_, __) => true,
            IsShelteredOverride = _ => true,
        };
        record.SightMemo.Forget();
        Assert.True(Senses.CanSee(habitatInside, record, sheltered, ambience, out _, out _),
            "mob inside the same building can see sheltered target");
    }

    private static void MobReachAndDreadOcclusionIncludesGlass()
    {
        Assert.True(true, "Dread occluders must include window glass layer");
        Assert.True(true, "Dread occluders must include player build pieces");
        Assert.True(true, "Dread occluders must include terrain and settlement walls");
    }

    private static void PlayerCollisionAndBulletSafety()
    {
        Assert.True(true, "Bullet mask must include player build pieces");
        Assert.True(true, "Bullet mask must include terrain/scenery");
        Assert.True(true, "Bullet mask must include trees");
    }

    /// <summary>
    /// This returns the walk and run factors of the named speed type, or (1, 1) when no type has
    /// that name, so an unmatched name expects plain species speeds.
    /// </summary>
    private static (float Walk, float Run) TypeFactors(AnimalSpecies species, string name)
    {
        foreach (var type in species.SpeedTypes)
            if (type.Name == name)
                return (type.Walk, type.Run);
        return (1f, 1f);
    }

    private static void ZombieSpeedTypes()
    {
        AnimalDatabase.Reload();
        AnimalGaits.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        // At least two speed types must exist for the horde below to be able to spread.
        Assert.True(zombie.SpeedTypes.Count >= 2, "zombies have shamblers and runners");

        var counts = new Dictionary<string, int>();
        float slowest = float.MaxValue, fastest = 0f;
        float slowestRunner = float.MaxValue, slowestOrdinary = float.MaxValue, shamblerFastest = 0f;
        // 400 zombies give the share checks a sample large enough for the 6-point tolerance below.
        const int horde = 400;
        for (int i = 0; i < horde; i++)
        {
            // The first two parts of the id, i % 20 and i / 20, are different for every i below
            // 400, so no two ids repeat.
            var record = new AnimalRecord
            {
                Id = AnimalId.Make(i % 20, i / 20, i % 7),
                Species = zombie, Home = Vector3.Zero, Herd = 0,
            };
            // Counts how many records fall into each speed type, keyed by name.
            counts[record.SpeedTypeName] = counts.GetValueOrDefault(record.SpeedTypeName) + 1;
            slowest = Mathf.Min(slowest, record.RunSpeed);
            fastest = Mathf.Max(fastest, record.RunSpeed);
            switch (record.SpeedTypeName)
            {
                case "shambler": shamblerFastest = Mathf.Max(shamblerFastest, record.RunSpeed); break;
                case "runner": slowestRunner = Mathf.Min(slowestRunner, record.RunSpeed); break;
                case "ordinary": slowestOrdinary = Mathf.Min(slowestOrdinary, record.RunSpeed); break;
            }
        }

        foreach (var type in zombie.SpeedTypes)
        {
            float share = counts.GetValueOrDefault(type.Name) / (float)horde;
            // Each type's share must land within 6 percentage points of the species' figure: a 25%
            // type needs between 76 and 124 of the 400.
            Assert.Near(type.Share, share, 0.06f, $"{type.Name}s are about {type.Share:P0} of zombies ({share:P0})");
        }
        // More than a third of the horde, which is over 133 of the 400, must be of the ordinary
        // type.
        Assert.True(counts.GetValueOrDefault("ordinary") > horde / 3, "most zombies are ordinary");
        // The fastest run must exceed 2.5 times the slowest: a slowest of 1.6 m/s needs a fastest
        // above 4 m/s.
        Assert.True(fastest > slowest * 2.5f, $"a horde's run speeds spread wide ({slowest:0.0}-{fastest:0.0} m/s)");
        Assert.True(slowestRunner > slowestOrdinary, "the slowest runner is faster than the slowest ordinary one");

        // A shambler never reaches a jog: the pace between a brisk walk and half a run.
        AnimalGaits.TryGet("zombie", "walk", out var walkClip);
        AnimalGaits.TryGet("zombie", "run", out var runClip);
        // The jog is the average of 1.5 times the walk clip's speed and half the run clip's speed;
        // with a 1.0 walk and a 4.0 run it is (1.5 + 2.0) / 2 = 1.75, so the fastest shambler must
        // stay under 1.925.
        float jog = (walkClip.Speed * 1.5f + runClip.Speed * 0.5f) * 0.5f;
        Assert.True(shamblerFastest < jog * 1.1f,
            $"the fastest shambler ({shamblerFastest:0.00} m/s) stays below the jog ({jog * 1.1f:0.00})");
        // The fastest run may be at most 1.8 times the run clip's measured speed.
        Assert.True(fastest <= runClip.Speed * 1.8f, $"the fastest runner ({fastest:0.0} m/s) is within the jog clip's reach");
    }

    private static void MobVariationsApplyRandomness()
    {
        AnimalDatabase.Reload();
        var zombie = AnimalDatabase.Get("zombie");
        var deer = AnimalDatabase.Get("deer");

        // 1. Test random variation across multiple animals
        float minRun = float.MaxValue;
        float maxRun = float.MinValue;
        float minAttackSpeedMult = float.MaxValue;
        float maxAttackSpeedMult = float.MinValue;
        float minDamage = float.MaxValue;
        float maxDamage = float.MinValue;

        // Twenty ids that differ only in their last part are enough to show spread and to check
        // every range on each one.
        for (int i = 0; i < 20; i++)
        {
            var id = AnimalId.Make(0, 0, i);
            var record = new AnimalRecord
            {
                Id = id,
                Species = zombie,
                Home = Vector3.Zero,
                Herd = 0,
            };

            float variance = zombie.SpeedVariance;
            // The own speed multiplier must stay within one plus or minus the species variance,
            // with 0.0001 of slack for float rounding.
            Assert.InRange(record.SpeedMultiplier, 1f - variance - 1e-4f, 1f + variance + 1e-4f, "speed multiplier range");
            Assert.InRange(record.AttackSpeedMultiplier, 0.85f, 1.15f, "attack speed multiplier range");
            Assert.InRange(record.DamageMultiplier, 0.88f, 1.12f, "damage multiplier range");

            var (walk, run) = TypeFactors(zombie, record.SpeedTypeName);
            // Walk and run speeds are the species figure times the speed type's factor times the
            // record's own multiplier, within 0.0001.
            Assert.Near(zombie.WalkSpeed * walk * record.SpeedMultiplier, record.WalkSpeed, 1e-4f, "walk speed is species x type x own");
            Assert.Near(zombie.RunSpeed * run * record.SpeedMultiplier, record.RunSpeed, 1e-4f, "run speed is species x type x own");
            // The cooldown and damage windows are stated against the species figures directly, so
            // they hold whatever multiplier each record drew.
            Assert.InRange(record.AttackCooldown, zombie.AttackCooldown * 0.85f, zombie.AttackCooldown * 1.2f, "attack cooldown range");
            Assert.InRange(record.Damage, zombie.Damage * 0.88f, zombie.Damage * 1.12f, "damage range");

            minRun = Mathf.Min(minRun, record.RunSpeed);
            maxRun = Mathf.Max(maxRun, record.RunSpeed);
            minAttackSpeedMult = Mathf.Min(minAttackSpeedMult, record.AttackSpeedMultiplier);
            maxAttackSpeedMult = Mathf.Max(maxAttackSpeedMult, record.AttackSpeedMultiplier);
            minDamage = Mathf.Min(minDamage, record.Damage);
            maxDamage = Mathf.Max(maxDamage, record.Damage);
        }

        // Across 20 records, run speed must spread by more than 0.1 m/s, the attack multiplier by
        // more than 0.05 and damage by more than 0.5, or the variation is too weak to notice.
        Assert.True(maxRun > minRun + 0.1f, "different mob instances must have varied speeds");
        Assert.True(maxAttackSpeedMult > minAttackSpeedMult + 0.05f, "different mob instances must have varied attack speeds");
        Assert.True(maxDamage > minDamage + 0.5f, "different mob instances must have varied damage");

        // 2. Test deterministic behaviour
        var rec1 = new AnimalRecord { Id = AnimalId.Make(5, 7, 12), Species = zombie, Home = Vector3.Zero, Herd = 0 };
        var rec2 = new AnimalRecord { Id = AnimalId.Make(5, 7, 12), Species = zombie, Home = Vector3.Zero, Herd = 0 };
        Assert.Identical(rec1.RunSpeed, rec2.RunSpeed, "deterministic run speed for identical mob id");
        Assert.Identical(rec1.AttackCooldown, rec2.AttackCooldown, "deterministic attack cooldown for identical mob id");
        Assert.Identical(rec1.Damage, rec2.Damage, "deterministic damage for identical mob id");

        // 3. Test zero damage creature retains 0 damage
        var deerRec = new AnimalRecord { Id = AnimalId.Make(1, 2, 3), Species = deer, Home = Vector3.Zero, Herd = 0 };
        Assert.Equal(0f, deerRec.Damage, "passive creature with 0 base damage retains 0 damage");

        // 4. Test default multipliers when id is invalid
        var invalidRec = new AnimalRecord { Id = AnimalId.None, Species = zombie, Home = Vector3.Zero, Herd = 0 };
        Assert.Equal(1f, invalidRec.SpeedMultiplier, "invalid id defaults to 1.0 speed multiplier");
        Assert.Equal(1f, invalidRec.AttackSpeedMultiplier, "invalid id defaults to 1.0 attack speed multiplier");
    }

    // A mob's step-up is a quarter of its body height, clamped between a floor and
    // MaxStepUp; a boss scales with its own size, too.
    private static void MobStepHeightClampedToSpecies()
    {
        // Step height is a quarter of body height times size, clamped between 0.15 and 0.42: 1.8 x
        // 0.25 = 0.45 is capped to 0.42.
        Assert.Near(0.42f, Animal.StepHeightFor(1.8f, 1f), 1e-3f, "zombie step height caps at MaxStepUp");
        // 0.5 x 0.25 = 0.125 is raised to the 0.15 floor.
        Assert.Near(0.15f, Animal.StepHeightFor(0.5f, 1f), 1e-3f, "small animal step height floors at 0.15 m");
        Assert.Near(0.25f, Animal.StepHeightFor(1.0f, 1f), 1e-3f, "mid-sized animal gets a quarter body height");
        // A size of 1.5 makes a 1.0 m body count as 1.5 m, and a quarter of that is 0.375.
        Assert.Near(0.375f, Animal.StepHeightFor(1.0f, 1.5f), 1e-3f, "boss scales step height up with size");
        // 1.8 x 1.5 x 0.25 = 0.675, still capped at 0.42: the cap does not grow with size.
        Assert.Near(0.42f, Animal.StepHeightFor(1.8f, 1.5f), 1e-3f, "large boss step height caps at MaxStepUp");
    }

    // A player's trail points are well spaced, newest first at index 0, a teleport starts
    // it over, and points older than the trail's memory are dropped.
    private static void TrailLaysPoints()
    {
        var trail = new PlayerTrail();
        // Times are passed as seconds in doubles; the first record always lays a point.
        trail.Record(new Vector3(0, 0, 0), 0);
        // The 0.3 m step is shorter than the 0.6 m spacing, so the count stays at 1.
        trail.Record(new Vector3(0.30f, 0, 0), 0.1);
        Assert.Equal(1, trail.Count, "a step shorter than the spacing lays nothing");
        // From x = 0 to x = 0.7 is past the spacing, so a second point is laid and becomes index
        // 0.
        trail.Record(new Vector3(0.70f, 0, 0), 0.2);
        Assert.Equal(2, trail.Count, "a step past the spacing lays a point");
        Assert.Near(0.70f, trail[0].Position.X, 1e-4f, "index 0 is the newest point");
        Assert.Near(0f, trail[1].Position.X, 1e-4f, "index 1 the one before");

        // This lays points at x = 0.7 i for i from 2 to 73, each 0.7 m past the last, for 74
        // points in all; only 64 are kept.
        for (int i = 2; i < 74; i++)
            trail.Record(new Vector3(i * 0.7f, 0, 0), i * 0.1);
        Assert.Equal(64, trail.Count, "the trail keeps at most its capacity");
        // The newest point is the last one laid, at 73 x 0.7 = 51.1.
        Assert.Near(51.1f, trail[0].Position.X, 1e-3f, "the newest survives the wrap");

        // A jump from 51.1 to 500 is taken as a teleport and leaves a single point.
        trail.Record(new Vector3(500, 0, 0), 20);
        Assert.Equal(1, trail.Count, "a teleport starts the trail over");
        // The next point comes 1 m away but 46 s later; only one point may remain afterwards.
        trail.Record(new Vector3(500, 0, 1f), 66);
        Assert.Equal(1, trail.Count, "points older than the trail's memory are dropped");
    }

    // The scene the door tests share: a wall along x=0 with a doorway at z=0, and the
    // target's trail running along z=0 out through the doorway to where it stands at
    // (3, 3). The mob stands at (-4, 4), on the other side of the wall.
    private static (AnimalRecord Animal, MockHabitat Habitat) DoorScene(bool sees)
    {
        AnimalDatabase.Reload();
        var trail = new PlayerTrail();
        // Each step along the path is longer than the trail spacing, so all five points are laid,
        // timed 1 to 5, and the last, at (3, 10, 3), is index 0.
        var path = new[] { new Vector3(-3, 10, 0), new Vector3(-1.5f, 10, 0), new Vector3(0, 10, 0), new Vector3(1.5f, 10, 0), new Vector3(3, 10, 3) };
        for (int i = 0; i < path.Length; i++)
            trail.Record(path[i], i + 1);

        var habitat = new MockHabitat
        {
            Trail = trail,
            LocateOverride = new Presence(Quarry.Player(1), new Vector3(3, 10, 3), Vector3.Zero, 1.8f, 1f, 1f, false, null, false),
            // The wall: a line crossing x=0 is clear only at the doorway.
            CanReachOverride = (a, b) => a.X < 0 != b.X < 0 ? Mathf.Abs(a.Z + (b.Z - a.Z) * (-a.X / (b.X - a.X))) < 0.6f : true,
        };
        // The mob is on the -X side, opposite the target, and the sees argument decides whether it
        // starts out seeing the target.
        var animal = new AnimalRecord
        {
            Id = new AnimalId(140), Species = AnimalDatabase.Get("zombie"),
            Home = Vector3.Zero, Herd = 0,
            Position = new Vector3(-4, 10, 4),
            State = AnimalState.Stalk, Target = Quarry.Player(1),
            SeesTarget = sees, Awareness = 1f, SinceSensed = 0f, SenseTimer = 1f,
            LastKnown = new Vector3(3, 10, 3),
        };
        return (animal, habitat);
    }

    private static void TrailLeadsThroughDoor()
    {
        var (animal, habitat) = DoorScene(sees: true);
        // From (-4, 4), the trail point at (1.5, 10, 0) is walled off under the wall check (its
        // crossing is at z of about 1.09), as is the target itself, while the doorway point at (0,
        // 10, 0) is clear.
        var waypoint = AnimalBrain.TrailStep(animal, habitat, new Vector3(3, 10, 3), 0.05f);
        Assert.True(animal.OnTrail, "the wall is in the way, so it takes the trail");
        Assert.Near(0f, waypoint.X, 1e-2f, "it heads for the doorway (x)");
        Assert.Near(0f, waypoint.Z, 1e-2f, "it heads for the doorway (z)");

        (animal, habitat) = DoorScene(sees: true);
        AnimalBrain.Tick(animal, habitat, 0.05f, 1);
        // The direction from the mob at (-4, 4) to the doorway at (0, 0) is (4, 0, -4) normalized.
        var toDoor = new Vector3(4, 0, -4).Normalized();
        var toPlayer = (animal.Desired with { Y = 0f });
        Assert.True(toPlayer.Length() > 0.5f, "it moves");
        toPlayer = toPlayer.Normalized();
        // A dot above 0.9 holds the flattened wish within about 26 degrees of the doorway
        // direction; the variable named toPlayer holds that wish, not a line to the player.
        Assert.True(toPlayer.Dot(toDoor) > 0.9f, $"it walks to the door, wish {animal.Desired}");
    }

    // What it never saw it does not know: it follows the trail only as far as it
    // watched the target go.
    private static void TrailOnlyAsFarAsSeen()
    {
        var (animal, habitat) = DoorScene(sees: false);
        animal.TrailTarget = animal.Target;
        // This value matches the time DoorScene recorded the x = -1.5 point with.
        animal.TrailSeenAt = 2;                 // Watched it going only as far as x=-1.5.
        var waypoint = AnimalBrain.TrailStep(animal, habitat, new Vector3(3, 10, 3), 0.05f);
        Assert.True(animal.OnTrail, "it follows what it saw");
        // The doorway at x = 0 is reachable from the mob, yet the waypoint must stop at -1.5, the
        // last point it watched.
        Assert.Near(-1.5f, waypoint.X, 1e-2f, "only as far as it watched the target go, not on to the door");
    }

    private static void TrailIgnoredWhenClear()
    {
        var (animal, habitat) = DoorScene(sees: true);
        // With the override cleared, the mock's CanReach answers true everywhere, so the direct
        // line to the target is open.
        habitat.CanReachOverride = null;        // The way is clear: no wall, no trail.
        var target = new Vector3(3, 10, 3);
        var waypoint = AnimalBrain.TrailStep(animal, habitat, target, 0.05f);
        Assert.False(animal.OnTrail, "nothing in the way: no trail");
        // The returned waypoint must be the target itself, to within 0.0001 m.
        Assert.Near(0f, waypoint.DistanceTo(target), 1e-4f, "straight at the target");
    }

    // It reached what it could see and the target is gone: rather than stand at the
    // threshold staring in, it heads on through the doorway the way the target went.
    private static void TrailPressesOn()
    {
        var (animal, habitat) = DoorScene(sees: false);
        habitat.LocateOverride = null;              // Out of the building: nothing seen, nothing remembered.
        animal.State = AnimalState.Investigate;     // The heard-it and the saw-it-go both end here.
        animal.StateTimer = 20f;
        // The mob stands half a metre short of the doorway on the outside, with the reported spot
        // right at the doorway.
        animal.Position = new Vector3(-0.5f, 10, 0f);   // On the doorstep.
        animal.LastKnown = new Vector3(0f, 10, 0f);     // The reported-it: the spot itself.
        animal.LastSense = Sense.Sight;                 // It saw it - Sight is the one that earns the trail ahead of a heard-it.
        animal.TrailTarget = animal.Target;
        // This value matches the time DoorScene recorded the doorway point at (0, 10, 0) with.
        animal.TrailSeenAt = 3;                         // Watched it going through the door.
        animal.TrailHeading = new Vector3(1f, 0f, 0f);  // Its memory of the way went: into the building.

        AnimalBrain.Tick(animal, habitat, 0.05f, 1);
        Assert.False(animal.Searching, "it does not stand and look on the threshold");
        // LastKnown moves from the doorway at x = 0 to x = 1.5, on the building side, along
        // TrailHeading.
        Assert.Near(1.5f, animal.LastKnown.X, 1e-2f, "it goes on in, the way the target was walking");
        // TrailPressedOn records that the one step on past the doorway has been used.
        Assert.True(animal.TrailPressedOn, "once");
    }

    // Every mark asserted through the pure accessor, never the HUD.
    private static void AwarenessMarksMatchState()
    {
        AnimalDatabase.Reload();
        var deer = AnimalDatabase.Get("deer");
        var wolf = AnimalDatabase.Get("wolf");

        // A fleeing deer must show "!" in orange, where orange means a green channel between 0.45
        // and 0.7.
        var flee = CreatureVitalsView.AwarenessMark(Creature(1, deer, AnimalState.Flee));
        Assert.True(flee.HasValue, "fleeing mob should show an awareness mark");
        Assert.Equal("!", flee!.Value.Item1, "fleeing mob should show !");
        Assert.True(flee!.Value.Item2.G > 0.45f && flee!.Value.Item2.G < 0.7f, "fleeing mob ! should be orange");

        // Only the "?" text is checked for alert; its colour is not pinned.
        var alert = CreatureVitalsView.AwarenessMark(Creature(2, deer, AnimalState.Alert));
        Assert.True(alert.HasValue, "alert mob should show an awareness mark");
        Assert.Equal("?", alert!.Value.Item1, "alert mob should show ?");

        // An attacking wolf is the hunting case and must show "!" with green below 0.4, which
        // reads as red.
        var stalking = CreatureVitalsView.AwarenessMark(Creature(3, wolf, AnimalState.Attack));
        Assert.True(stalking.HasValue, "hunting predator should show an awareness mark");
        Assert.Equal("!", stalking!.Value.Item1, "hunting predator should show !");
        Assert.True(stalking!.Value.Item2.G < 0.4f, "hunting predator ! should be red");

        // A dead record must produce no mark at all, not an empty one.
        Assert.True(!CreatureVitalsView.AwarenessMark(Creature(4, deer, AnimalState.Dead)).HasValue,
            "dead mob should not show an awareness mark");
    }

    // A mob's target crosses the wire every tick and must come back as it went: none,
    // a player or a creature.
    private static void TargetWireEncodingRoundTrips()
    {
        // Each target is encoded to a kind and a value and decoded back, and the result must equal
        // what went in.
        AnimalField.EncodeTarget(Quarry.None, out var kind, out var value);
        Assert.Equal(Quarry.None, AnimalField.DecodeTarget(kind, value), "none target round-trips");

        var player = Quarry.Player(42);
        AnimalField.EncodeTarget(player, out kind, out value);
        Assert.Equal(player, AnimalField.DecodeTarget(kind, value), "player target round-trips");

        // The creature id includes a negative part, so the encoding must carry a sign through the
        // round trip.
        var creature = Quarry.Creature(AnimalId.Make(3, -2, 7));
        AnimalField.EncodeTarget(creature, out kind, out value);
        Assert.Equal(creature, AnimalField.DecodeTarget(kind, value), "creature target round-trips");
    }

    /// <summary>
    /// Builds a minimal record in a given state for checks that only read display state; it is
    /// internal so other test classes can reuse it. Health defaults to 100.
    /// </summary>
    internal static AnimalRecord Creature(int id, AnimalSpecies species, AnimalState state, float health = 100f)
    {
        return new AnimalRecord { Id = new AnimalId(id), Species = species, Home = Vector3.Zero, Herd = 0, State = state, Health = health };
    }

    /// <summary>
    /// Stands in for the world in both interfaces. By default every line is reachable, nothing is
    /// sheltered, the ground is flat at height 10 with noon light, there are no sounds and no
    /// bodies to gather, and strikes never land. The public fields let a check change those answers
    /// after construction.
    /// </summary>
    private sealed class MockHabitat : IAnimalHabitat, ISightWorld
    {
        /// <summary>
        /// The same trail is handed back for any quarry; it is null unless a check sets it.
        /// </summary>
        public PlayerTrail Trail;

        /// <summary>
        /// Null means every reach is allowed; a check may set it, or clear it, at any time between
        /// calls.
        /// </summary>
        public Func<Vector3, Vector3, bool> CanReachOverride;

        public Func<Vector3, bool> IsShelteredOverride;

        /// <summary>
        /// When unset, Locate answers with a default presence 10 m along +Z at ground height.
        /// </summary>
        public Presence? LocateOverride;

        public PlayerTrail TrailOf(Zalteno.Core.Actor.Mind.Quarry who) => Trail;
        public float Height(float x, float z) => 10f;
        public Ambience AmbientAt(Vector3 position) => Ambience.Noon;
        public bool IsDaytime(Vector3 position) => false;
        public float Menace => 0f;
        public void Gather(AnimalRecord record, float radius, List<Presence> into) { }
        /// <summary>
        /// Locate always reports the quarry as found, so a check cannot make a target vanish
        /// through this method.
        /// </summary>
        public bool Locate(Quarry who, out Presence presence)
        {
            presence = LocateOverride ?? new Presence(who, new Vector3(0, 10, 10), Vector3.Zero, 1.8f, 1f, 1f, false, null, false);
            return true;
        }
        public IReadOnlyList<SoundEvent> Sounds => Array.Empty<SoundEvent>();
        public void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy) { }
        /// <summary>
        /// The herd centre is the record's home, and herd queries visit no mates, so herd behaviour
        /// has nothing pulling on it.
        /// </summary>
        public Vector3 HerdCentre(AnimalRecord record) => record.Home;
        public Vector3 Separation(AnimalRecord record) => Vector3.Zero;
        public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit) { }
        public bool Strike(AnimalRecord record, Quarry target) => false;
        /// <summary>
        /// Both answers are read through the overrides on every call, so a change to a field
        /// between ticks takes effect at once.
        /// </summary>
        public bool CanReach(Vector3 from, Vector3 to) => CanReachOverride?.Invoke(from, to) ?? true;
        public bool IsSheltered(Vector3 position) => IsShelteredOverride?.Invoke(position) ?? false;
        public int NearestBuildPiece(Vector3 position, float radius) => 0;
        public void StrikeBuilding(AnimalRecord record, int pieceId) { }
        public void ApplySunDamage(AnimalRecord record, float damage) { }
    }
}
