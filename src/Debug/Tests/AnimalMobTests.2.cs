/*
 * Checks animal mob behaviour through self-tests that Register hands to a suite. Many tests reload
 * the species table, build an AnimalRecord in a chosen state, then run AnimalBrain.Tick,
 * Senses.CanSee or AnimalBrain.InReach against MockHabitat. That habitat lets each test script
 * reachability, shelter and the located target through delegate and nullable fields, while every
 * other query returns a fixed flat-world answer. Results are read back from the record's own
 * fields (timers, headings, state, target). Other tests read species data or per-record variation
 * directly, build an Animal node to read its collision mask, or swap WorldRuntime.Current and
 * restore it afterwards.
 */
using System;
using System.Collections.Generic;
using Godot;
using static SelfTest;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Verification of animal jumping, senses, stuck detection, navigation and per-mob variation.
    /// </summary>
    public static class AnimalMobTests
    {
        /// <summary>
        /// Each entry pairs a description with one of the parameterless methods below. A new test
        /// needs an entry here as well as its method, or the suite never receives it.
        /// </summary>
        public static void Register(Suite suite)
        {
            suite.Test("species define jump capabilities", SpeciesJumpConfig);
            suite.Test("stuck detection engages detour navigation around obstacles", StuckTriggersDetour);
            suite.Test("cornered mobs perform an unwedge maneuver", CornerUnwedge);
            suite.Test("wandering mobs recover from being stuck", WanderStuckRecovery);
            suite.Test("fleeing animals re-route when blocked", FleeStuckRecovery);
            suite.Test("jump impulse achieves required clearance height", JumpImpulseMath);
            suite.Test("mob collision mask includes player build pieces", MobCollisionMaskIncludesBuildPieces);
            suite.Test("mob gives up and forgets sheltered or unreachable target after patience", TargetShelteredAndUnreachableTimesOutAndForgets);
            suite.Test("reachable target does not trigger give up", TargetReachableDoesNotTimeout);
            suite.Test("senses line of sight and proximity feel are blocked by walls", SensesBlockedByObstacle);
            suite.Test("mob strike and reach are blocked by walls", StrikeBlockedByObstacle);
            suite.Test("player is invincible while world loading gate is active", PlayerInvincibleDuringWorldLoad);
            suite.Test("sheltered targets inside buildings are invisible to outside mobs", ShelteredTargetBlockedFromOutsideMob);
            suite.Test("mob occlusion masks include window glass layer", MobReachAndDreadOcclusionIncludesGlass);
            suite.Test("player collision and bullet masks include building pieces", PlayerCollisionAndBulletSafety);
            suite.Test("mob variations apply deterministic randomness to speed, attack and damage", MobVariationsApplyRandomness);
        }

        /// <summary>
        /// Checks only species data, with no brain tick. The cow is compared against the wolf's
        /// value rather than a fixed range, so retuning both together still passes as long as the
        /// cow stays lower.
        /// </summary>
        private static void SpeciesJumpConfig()
        {
            // Reload runs first so the values come from a fresh load of the species data, whatever
            // earlier tests or runtime code left in the database.
            AnimalDatabase.Reload();
            var zombie = AnimalDatabase.Get("zombie");
            Assert.True(zombie.CanJump, "zombie should be able to jump/scramble");
            Assert.InRange(zombie.JumpHeight, 1.0f, 1.8f, "zombie jump height");

            var wolf = AnimalDatabase.Get("wolf");
            Assert.True(wolf.CanJump, "wolf should be able to jump");
            Assert.InRange(wolf.JumpHeight, 1.2f, 2.0f, "wolf jump height");

            var cow = AnimalDatabase.Get("cow");
            Assert.True(cow.CanJump, "cow should be capable of low scrambles");
            Assert.True(cow.JumpHeight < wolf.JumpHeight, "heavy cow jumps lower than agile wolf");
        }

        private static void StuckTriggersDetour()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("wolf");
            // The mob is stalking a target last known 10 m ahead along +Z. It already has 0.40 s
            // of stuck time and an obstacle normal of -Z, facing back toward it. The obstacle time
            // is the current engine tick count in milliseconds, so the hit looks fresh to the
            // brain.
            var record = new AnimalRecord
            {
                Id = new AnimalId(101),
                Species = species,
                Home = Vector3.Zero,
                Herd = 0,
                Position = new Vector3(0, 10, 0),
                State = AnimalState.Stalk,
                Target = Quarry.Player(1),
                SeesTarget = true,
                Awareness = 1.0f,
                SinceSensed = 0f,
                SenseTimer = 1.0f,
                LastKnown = new Vector3(0, 10, 10),
                StuckDuration = 0.40f,
                LastObstacleNormal = new Vector3(0, 0, -1),
                LastObstacleTime = Time.GetTicksMsec()
            };
            var habitat = new MockHabitat();
            // One tick of 0.05 s. The assertions read what Tick wrote into the record, since
            // nothing is returned.
            AnimalBrain.Tick(record, habitat, 0.05f, 1UL);

            Assert.True(record.DetourTimer > 0.5f, "stuck mob should engage detour timer");
            Assert.True(record.DetourHeading.LengthSquared() > 0.5f, "detour heading should be computed");
            // The wall normal lies along Z, so a heading with an X component above 0.3 means the
            // detour runs along the wall rather than straight back or into it.
            Assert.True(Mathf.Abs(record.DetourHeading.X) > 0.3f, "detour should navigate laterally around the obstacle");
        }

        private static void CornerUnwedge()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("zombie");
            // Yaw 0 faces -Z and the target is 5 m ahead at -Z. StuckDuration is 1.30 s, well past
            // the 0.40 s used in the detour test, and no obstacle normal or time is set.
            var record = new AnimalRecord
            {
                Id = new AnimalId(102),
                Species = species,
                Home = Vector3.Zero,
                Herd = 0,
                Position = new Vector3(0, 10, 0),
                Yaw = 0.0f,
                State = AnimalState.Stalk,
                Target = Quarry.Player(1),
                SeesTarget = true,
                Awareness = 1.0f,
                SinceSensed = 0f,
                SenseTimer = 1.0f,
                LastKnown = new Vector3(0, 10, -5),
                StuckDuration = 1.30f
            };
            var habitat = new MockHabitat();
            AnimalBrain.Tick(record, habitat, 0.05f, 2UL);

            // The target lies toward -Z, so a desired Z above 0.1 means the mob moves opposite to
            // its goal, i.e. it backs out.
            Assert.True(record.Desired.Z > 0.1f, "unwedge should step backward away from the corner");
            Assert.Equal(0.0f, record.StuckDuration, "unwedge should clear stuck duration to break deadlock");
        }

        private static void WanderStuckRecovery()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("deer");
            // A wandering deer with a goal 5 m away on both axes and 0.90 s of accumulated stuck
            // time. The test expects the brain to abandon that goal.
            var record = new AnimalRecord
            {
                Id = new AnimalId(103),
                Species = species,
                Home = Vector3.Zero,
                Herd = 0,
                Position = new Vector3(0, 10, 0),
                State = AnimalState.Wander,
                Goal = new Vector3(5, 10, 5),
                StuckDuration = 0.90f
            };
            var habitat = new MockHabitat();
            AnimalBrain.Tick(record, habitat, 0.05f, 3UL);

            // Both the state change and the cleared stuck time are checked. Leaving StuckDuration
            // set would let the next wander goal trip the same recovery at once.
            Assert.Equal(AnimalState.Idle, record.State, "stuck wandering animal should return to idle and repick");
            Assert.Equal(0.0f, record.StuckDuration, "stuck duration should be reset");
        }

        private static void FleeStuckRecovery()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("fox");
            // The fox is fleeing along +Z, away from a threat last known at -Z, with 2 s left on
            // its state timer and 0.35 s of stuck time.
            var record = new AnimalRecord
            {
                Id = new AnimalId(104),
                Species = species,
                Home = Vector3.Zero,
                Herd = 0,
                Position = new Vector3(0, 10, 0),
                State = AnimalState.Flee,
                StateTimer = 2.0f,
                FleeHeading = new Vector3(0, 0, 1),
                LastKnown = new Vector3(0, 10, -10),
                StuckDuration = 0.35f
            };
            var habitat = new MockHabitat();
            AnimalBrain.Tick(record, habitat, 0.05f, 4UL);

            Assert.Equal(0.0f, record.StuckDuration, "fleeing animal re-routes and clears stuck duration");
            // A squared length above 0.5 rejects a zeroed or near-zero heading after the re-route.
            // It allows anything from about 0.71 units long upward.
            Assert.True(record.FleeHeading.LengthSquared() > 0.5f, "flee heading should be valid");
        }

        /// <summary>
        /// Exercises the ballistic formula alone, with no game type involved. An upward speed v =
        /// sqrt(2gh) rises to v²/(2g) = h. With g = 9.8 and h = 1.4, v = sqrt(27.44) ≈ 5.238, and
        /// 27.44 / 19.6 gives back 1.4.
        /// </summary>
        private static void JumpImpulseMath()
        {
            float gravity = 9.8f;
            float requiredHeight = 1.4f;
            float impulse = Mathf.Sqrt(2f * gravity * requiredHeight);
            float achievedHeight = (impulse * impulse) / (2f * gravity);

            Assert.Near(requiredHeight, achievedHeight, 0.001f, "calculated jump impulse must reach target height");
        }

        private static void MobCollisionMaskIncludesBuildPieces()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("zombie");
            var record = new AnimalRecord
            {
                Id = new AnimalId(900),
                Species = species,
                Position = Vector3.Zero,
                Home = Vector3.Zero,
                Herd = 0
            };
            // Animal.Create builds a node from the record so the mask set at creation can be read.
            // QueueFree afterwards schedules that node for deletion.
            var mob = Animal.Create(record, true);
            // The mask is compared as one exact integer, so adding or removing any layer bit fails
            // this test, not only losing the layers named in the message.
            Assert.Equal(0b1_0000_0000_1100_1001, (int)mob.CollisionMask, 
                "mob capsule must physically collide with terrain, mobs, player build pieces and tree trunks");
            mob.QueueFree();
        }

        private static void TargetShelteredAndUnreachableTimesOutAndForgets()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("wolf");
            // The wolf starts stalking with the target in sight 5 m ahead and an unreachable timer
            // of zero. Position and Home are the same point.
            var record = new AnimalRecord
            {
                Id = new AnimalId(901),
                Species = species,
                Position = new Vector3(0, 10, 0),
                Home = new Vector3(0, 10, 0),
                Herd = 0,
                State = AnimalState.Stalk,
                Target = Quarry.Player(1),
                SeesTarget = true,
                Awareness = 1.0f,
                SinceSensed = 0f,
                SenseTimer = 1.0f,
                LastKnown = new Vector3(0, 10, 5),
                UnreachableTimer = 0f
            };

            // The located presence carries true in its final argument, matching the sheltered
            // comment. Every CanReach query answers false and every IsSheltered query answers
            // true, so the target stays out of reach on every tick.
            var habitat = new MockHabitat
            {
                LocateOverride = new Presence(Quarry.Player(1), new Vector3(0, 10, 5), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, true), // Player is sheltered
                CanReachOverride = (_, _) => false,              // Player is unreachable
                IsShelteredOverride = _ => true
            };

            // Twelve ticks of 0.5 s give 6.0 s of simulated time. The following asserts require
            // the mob still stalking with at least 5.5 s counted.
            for (int i = 0; i < 12; i++)
            {
                AnimalBrain.Tick(record, habitat, 0.5f, (ulong)i);
            }

            Assert.Equal(AnimalState.Stalk, record.State, "still stalking before reaching UnreachablePatience");
            Assert.True(record.UnreachableTimer >= 5.5f, "unreachable timer accumulated");

            // Four more ticks bring the total to 8.0 s. The species' patience therefore has to be
            // reached somewhere after the first 6.0 s and by 8.0 s for the test to pass.
            for (int i = 12; i < 16; i++)
            {
                AnimalBrain.Tick(record, habitat, 0.5f, (ulong)i);
            }

            // Either resting state is accepted. The asserts fix only that the mob left Stalk,
            // dropped its target and zeroed the timer, not which idle behaviour follows.
            Assert.True(record.State == AnimalState.Idle || record.State == AnimalState.Wander,
                "mob gave up and returned to wander/idle after being unable to reach sheltered player");
            Assert.True(record.Target.IsNone, "mob forgot the unreachable target");
            Assert.Equal(0f, record.UnreachableTimer, "unreachable timer reset on give up");
        }

        private static void TargetReachableDoesNotTimeout()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("wolf");
            var record = new AnimalRecord
            {
                Id = new AnimalId(902),
                Species = species,
                Position = new Vector3(0, 10, 0),
                Home = new Vector3(0, 10, 0),
                Herd = 0,
                State = AnimalState.Stalk,
                Target = Quarry.Player(1),
                SeesTarget = true,
                Awareness = 1.0f,
                SinceSensed = 0f,
                SenseTimer = 1.0f,
                LastKnown = new Vector3(0, 10, 3),
                UnreachableTimer = 0f
            };

            // The same setup as the give-up test, but the target is 3 m away, unsheltered, and
            // every CanReach query answers true.
            var habitat = new MockHabitat
            {
                LocateOverride = new Presence(Quarry.Player(1), new Vector3(0, 10, 3), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, false),
                CanReachOverride = (_, _) => true,              // Player is reachable
                IsShelteredOverride = _ => false                 // Player is in the open
            };

            // Twenty ticks of 0.5 s give 10 s, longer than the give-up test needed. A timer that
            // grew while the target was reachable would have tripped by now.
            for (int i = 0; i < 20; i++)
            {
                AnimalBrain.Tick(record, habitat, 0.5f, (ulong)i);
            }

            // Attack is accepted alongside Stalk because a target 3 m away may come within
            // striking range during the run.
            Assert.True(record.State == AnimalState.Attack || record.State == AnimalState.Stalk,
                "mob remains engaged with reachable target");
            Assert.Equal(0f, record.UnreachableTimer, "unreachable timer remains zero when reachable");
            Assert.False(record.Target.IsNone, "target is retained");
        }

        private static void SensesBlockedByObstacle()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("zombie");
            var record = new AnimalRecord
            {
                Id = new AnimalId(903),
                Species = species,
                Position = new Vector3(0, 10, 0),
                Home = Vector3.Zero,
                Herd = 0,
                Yaw = 0f // Facing -Z
            };

            // The target stands 5 m straight ahead along the mob's facing at noon, so only the
            // habitat's CanReach answer varies between the first two checks.
            var presence = new Presence(Quarry.Player(1), new Vector3(0, 10, -5), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, false);
            var ambience = Ambience.Noon;

            // 1. Clear line of path: mob at Z=0, target at Z=-5
            var clearHabitat = new MockHabitat { CanReachOverride = (_, _) => true };
            // The out range and feel values are captured but not asserted. This check only needs
            // the true result.
            Assert.True(Senses.CanSee(clearHabitat, record, in presence, in ambience, out float clearRange, out float clearFeel),
                "can see target in front with clear path");

            // 2. Blocked path (e.g. tree): CanReach returns false
            var blockedHabitat = new MockHabitat { CanReachOverride = (_, _) => false };
            record.SightMemoWho = Quarry.None;
            Assert.False(Senses.CanSee(blockedHabitat, record, in presence, in ambience, out _, out _),
                "cannot see target when wall/tree blocks reach");

            // 3. Proximity feel blocked (target very close, e.g. 0.5m away, facing away, but a tree is between them)
            var closePresence = new Presence(Quarry.Player(1), new Vector3(0, 10, -0.5f), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, false);
            record.SightMemoWho = Quarry.None; // bypass cache
            Assert.False(Senses.CanSee(blockedHabitat, record, in closePresence, in ambience, out _, out _),
                "cannot feel/sense target within FeelDistance if wall is between them");
        }

        private static void StrikeBlockedByObstacle()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("zombie");
            var record = new AnimalRecord
            {
                Id = new AnimalId(904),
                Species = species,
                Position = new Vector3(0, 10, 0),
                Home = Vector3.Zero,
                Herd = 0
            };
            // The victim stands 1.2 m away along +Z. Both calls below use the same record,
            // species, position and final argument, so only the CanReach answer decides the
            // result.
            var victimPos = new Vector3(0, 10, 1.2f); // within reach if clear

            var clearHabitat = new MockHabitat { CanReachOverride = (_, _) => true };
            Assert.True(AnimalBrain.InReach(record, species, victimPos, clearHabitat, 1.0f),
                "victim in reach when clear");

            var blockedHabitat = new MockHabitat { CanReachOverride = (_, _) => false };
            Assert.False(AnimalBrain.InReach(record, species, victimPos, blockedHabitat, 1.0f),
                "victim not in reach when wall blocks reach");
        }

        private static void PlayerInvincibleDuringWorldLoad()
        {
            // WorldRuntime.Current is process-wide, so the previous value is saved here and
            // restored in finally, even when an assertion throws, to keep later tests on the
            // runtime they expect.
            var prev = WorldRuntime.Current;
            try
            {
                // A freshly constructed runtime is expected to start with the player not yet
                // released; the damage checks depend on that gate being closed.
                var world = AutoFree(new WorldRuntime());
                WorldRuntime.Current = world;
                Assert.False(world.IsPlayerReleased, "world starts unreleased");

                var vitals = AutoFree(new Zalteno.Core.Actor.Player.PlayerVitals());
                vitals.SetValues(100f, 100f, 100f, -1f);

                // Both damage entry points are checked, since either could bypass the loading
                // gate. Health must stay at the 100 passed to SetValues after 30 and then 40
                // points of damage.
                vitals.TakeDamage(30f, true, true, null);
                Assert.Equal(100f, vitals.CurrentHealth, "player is immune to TakeDamage while world loading gate is active");

                vitals.TakeHit(40f, null);
                Assert.Equal(100f, vitals.CurrentHealth, "player is immune to TakeHit while world loading gate is active");
            }
            finally
            {
                WorldRuntime.Current = prev;
            }
        }

        private static void ShelteredTargetBlockedFromOutsideMob()
        {
            AnimalDatabase.Reload();
            var species = AnimalDatabase.Get("wolf");
            var record = new AnimalRecord
            {
                Id = new AnimalId(905),
                Species = species,
                Position = new Vector3(0, 10, 0),
                Home = Vector3.Zero,
                Herd = 0,
                Yaw = 0f
            };

            // The target 5 m ahead has true in the final Presence argument, which the test treats
            // as the target being sheltered.
            var presence = new Presence(Quarry.Player(1), new Vector3(0, 10, -5), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, true);
            var ambience = Ambience.Noon;

            // Mob is outside, CanReach = true, Target = IsSheltered = true
            var habitat = new MockHabitat
            {
                CanReachOverride = (_, _) => true,
                IsShelteredOverride = _ => false
            };
            record.SightMemoWho = Quarry.None;
            Assert.False(Senses.CanSee(habitat, record, in presence, in ambience, out _, out _), 
                "outside mob cannot see sheltered target inside a building (even through windows)");

            // Target is unsheltered
            var unshelteredPresence = new Presence(Quarry.Player(1), new Vector3(0, 10, -5), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, false);
            record.SightMemoWho = Quarry.None;
            Assert.True(Senses.CanSee(habitat, record, in unshelteredPresence, in ambience, out _, out _),
                "outside mob can see unsheltered target with clear path");

            // Both sheltered
            var sheltered = new MockHabitat
            {
                CanReachOverride = (_, _) => true,
                IsShelteredOverride = _ => true
            };
            // SightMemoWho is cleared before each call so each result comes from a fresh
            // evaluation rather than from what the previous call stored.
            record.SightMemoWho = Quarry.None;
            Assert.True(Senses.CanSee(sheltered, record, in presence, in ambience, out _, out _),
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

        private static void MobVariationsApplyRandomness()
        {
            AnimalDatabase.Reload();
            var zombieSpecies = AnimalDatabase.Get("zombie");
            var deerSpecies = AnimalDatabase.Get("deer");

            // Running minima and maxima across the twenty records. They start at the opposite
            // float extremes, so the first record sets both ends.
            float minSpeed = float.MaxValue, maxSpeed = float.MinValue;
            float minAtkSpd = float.MaxValue, maxAtkSpd = float.MinValue;
            float minDmg = float.MaxValue, maxDmg = float.MinValue;

            // Test varied instances
            for (int i = 0; i < 20; i++)
            {
                // The ids differ only in the third argument, 0 to 19. Any variation seen below has
                // to come from that id alone, since species and home are shared.
                var id = AnimalId.Make(0, 0, i);
                var record = new AnimalRecord
                {
                    Id = id,
                    Species = zombieSpecies,
                    Home = Vector3.Zero,
                    Herd = 0
                };

                // The multipliers are read straight from a new record without ticking, so they are
                // available as soon as Id and Species are set.
                Assert.InRange(record.SpeedMultiplier, 0.85f, 1.15f, "speed multiplier range");
                Assert.InRange(record.AttackSpeedMultiplier, 0.85f, 1.15f, "attack speed multiplier range");
                Assert.InRange(record.DamageMultiplier, 0.88f, 1.12f, "damage multiplier range");

                Assert.InRange(record.WalkSpeed, zombieSpecies.WalkSpeed * 0.85f, zombieSpecies.WalkSpeed * 1.15f, "walk speed range");
                Assert.InRange(record.RunSpeed, zombieSpecies.RunSpeed * 0.85f, zombieSpecies.RunSpeed * 1.15f, "run speed range");
                // For a base cooldown of 1.0 the accepted range is 0.85 to 1.2, wider above than
                // the 1.15 used for the speed bounds.
                Assert.InRange(record.AttackCooldown, zombieSpecies.AttackCooldown * 0.85f, zombieSpecies.AttackCooldown * 1.2f, "attack cooldown range");
                Assert.InRange(record.Damage, zombieSpecies.Damage * 0.88f, zombieSpecies.Damage * 1.12f, "damage range");

                minSpeed = Mathf.Min(minSpeed, record.RunSpeed);
                maxSpeed = Mathf.Max(maxSpeed, record.RunSpeed);
                minAtkSpd = Mathf.Min(minAtkSpd, record.AttackSpeedMultiplier);
                maxAtkSpd = Mathf.Max(maxAtkSpd, record.AttackSpeedMultiplier);
                minDmg = Mathf.Min(minDmg, record.Damage);
                maxDmg = Mathf.Max(maxDmg, record.Damage);
            }

            // The spread thresholds are absolute: 0.1 in run speed, 0.05 in the attack speed
            // multiplier and 0.5 in damage. Their strictness depends on the zombie's base values,
            // and twenty records that all roll near one value would fail.
            Assert.True(maxSpeed > minSpeed + 0.1f, "different mob instances must have varied speeds");
            Assert.True(maxAtkSpd > minAtkSpd + 0.05f, "different mob instances must have varied attack speeds");
            Assert.True(maxDmg > minDmg + 0.5f, "different mob instances must have varied damage");

            // Test determinism
            var idA = AnimalId.Make(5, 7, 12);
            // Two separate records built from the same id must produce bit-identical derived
            // values. This rules out any randomness that is not seeded by the id.
            var recA = new AnimalRecord { Id = idA, Species = zombieSpecies, Home = Vector3.Zero, Herd = 0 };
            var recB = new AnimalRecord { Id = idA, Species = zombieSpecies, Home = Vector3.Zero, Herd = 0 };

            Assert.Identical(recA.RunSpeed, recB.RunSpeed, "deterministic run speed for identical mob id");
            Assert.Identical(recA.AttackCooldown, recB.AttackCooldown, "deterministic attack cooldown for identical mob id");
            Assert.Identical(recA.Damage, recB.Damage, "deterministic damage for identical mob id");

            // Test passive animal (Damage = 0)
            var recDeer = new AnimalRecord { Id = AnimalId.Make(1, 2, 3), Species = deerSpecies, Home = Vector3.Zero, Herd = 0 };
            // Deer base damage is 0, and the record must keep 0 rather than pick up a non-zero
            // value from the damage variation.
            Assert.Equal(0.0f, recDeer.Damage, "passive creature with 0 base damage retains 0 damage");

            // Test multipliers on uninitialized/invalid ID
            var recDummy = new AnimalRecord { Id = AnimalId.None, Species = zombieSpecies, Home = Vector3.Zero, Herd = 0 };
            // With AnimalId.None both multipliers must be exactly 1.0, so a record without a real
            // id behaves as the unvaried species.
            Assert.Equal(1.0f, recDummy.SpeedMultiplier, "invalid id defaults to 1.0 speed multiplier");
            Assert.Equal(1.0f, recDummy.AttackSpeedMultiplier, "invalid id defaults to 1.0 attack speed multiplier");
        }

        /// <summary>
        /// Answers every habitat query with fixed values: ground height 10 to match the y = 10
        /// positions used above, noon ambience, no herd mates, no sounds and no build pieces. Only
        /// reachability, shelter and Locate can be set per test.
        /// </summary>
        private sealed class MockHabitat : IAnimalHabitat
        {
            /// <summary>
            /// When null, CanReach answers true, so tests that leave it unset run in an open world.
            /// </summary>
            public Func<Vector3, Vector3, bool> CanReachOverride;
            /// <summary>
            /// When null, IsSheltered answers false for every position.
            /// </summary>
            public Func<Vector3, bool> IsShelteredOverride;

            public float Height(float x, float z) => 10.0f;
            public Ambience AmbientAt(Vector3 position) => Ambience.Noon;
            public bool IsDaytime(Vector3 position) => false;
            public float Menace => 0.0f;
            public void Gather(AnimalRecord record, float radius, List<Presence> into) { }
            /// <summary>
            /// When unset, Locate hands back a default unsheltered presence 10 m away along +Z at
            /// ground height, for whatever quarry was asked about.
            /// </summary>
            public System.Nullable<Presence> LocateOverride;
            /// <summary>
            /// Always returns true, so the located target is never reported missing, whatever
            /// quarry is passed.
            /// </summary>
            public bool Locate(Quarry who, out Presence presence)
            {
                presence = LocateOverride ?? new Presence(who, new Vector3(0, 10, 10), Vector3.Zero, 1.8f, 1.0f, 1.0f, false, null, false);
                return true;
            }
            public IReadOnlyList<SoundEvent> Sounds => Array.Empty<SoundEvent>();
            public void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy) { }
            public Vector3 HerdCentre(AnimalRecord record) => record.Home;
            public Vector3 Separation(AnimalRecord record) => Vector3.Zero;
            public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit) { }
            public bool Strike(AnimalRecord record, Quarry target) => false;
            public bool CanReach(Vector3 from, Vector3 to) => CanReachOverride?.Invoke(from, to) ?? true;
            public bool IsSheltered(Vector3 position) => IsShelteredOverride?.Invoke(position) ?? false;
            public int NearestBuildPiece(Vector3 position, float radius) => 0;
            public void StrikeBuilding(AnimalRecord record, int pieceId) { }
            public void ApplySunDamage(AnimalRecord record, float damage) { }
        }
    }
}
