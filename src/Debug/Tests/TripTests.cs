/*
 * Registers ten regression tests for tripping with a SelfTest suite. Each test is a static method
 * that builds its own inputs, calls into TripHazard, Ragdoll, ConsoleCommands or PlayerController,
 * and checks the results with Assert. The obstacle, collision, landing and audio checks fix exact
 * outcomes of TripHazard's functions for given speeds and rolls, so moving a threshold or a roll
 * band breaks specific asserts here. Tests that create Godot nodes pass each one through AutoFree
 * from SelfTest and use the reference it returns.
 */
using System;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.Audio;
using Zalteno.Core.Server;

namespace Zalteno.Core.Debug.Tests
{
	using static SelfTest;

	/// <summary>
	/// Regression tests for the stochastic tripping mechanics.
	/// </summary>
	public static class TripTests
	{
		/// <summary>
		/// Each entry pairs a name under the trip prefix with the method that runs it. Several
		/// methods below end with calls that have no assert after them, so those calls pass as long
		/// as they return without throwing.
		/// </summary>
		public static void Register(SelfTest.Suite suite)
		{
			suite.Test("trip/identify obstacle correctly identifies stones, trees, stumps, and bushes", ObstacleIdentification);
			suite.Test("trip/collision evaluation enforces speed thresholds and calculates trip vs fumble", CollisionEvaluation);
			suite.Test("trip/daytime zombie running at 1.6m/s scales pace and trips/fumbles into obstacles", ZombieDaylightScaling);
			suite.Test("trip/stone and stump low hazards have high trip share", LowHazardsHighTripShare);
			suite.Test("trip/landing evaluation enforces fall speed thresholds and catastrophic fall ragdoll", LandingEvaluation);
			suite.Test("trip/audio cues correspond accurately to hazard kinds", AudioCues);
			suite.Test("trip/ragdoll center of mass and linear speed handle empty bodies safely", RagdollSafety);
			suite.Test("trip/conscious trip ragdoll physics process executes safely with stiffness damping", ConsciousRagdollSafety);
			suite.Test("trip/console commands registration, aliases, and client execution routing", ConsoleCommandsTest);
			suite.Test("trip/forced fumble and trip cooldown bypass on player controller", PlayerFumbleCooldownBypass);
		}

		private static void ObstacleIdentification()
		{
			// Null is None
			Assert.Equal(TripHazard.HazardKind.None, TripHazard.IdentifyObstacle(null), "null is none");

			// Tree by physics layer
			var treeBody = new StaticBody3D { CollisionLayer = 128u };
			// CollisionLayer is a bit mask, so 128u is bit 7, which is Godot's layer 8. This body
			// has no name and no stump meta, so the Tree result can only come from that bit.
			var tree = AutoFree(treeBody);
			Assert.Equal(TripHazard.HazardKind.Tree, TripHazard.IdentifyObstacle(tree), "tree layer is identified as tree");

			// Stump by meta marker
			var stumpBody = new StaticBody3D { CollisionLayer = 1u << 16 };
			var stumpMeta = AutoFree(stumpBody);
			// The meta flag is set on the reference AutoFree returned. It is what separates this
			// stump from the bush below, because both bodies sit on bit 16.
			stumpMeta.SetMeta(BushCuts.StumpKey, true);
			Assert.Equal(TripHazard.HazardKind.Stump, TripHazard.IdentifyObstacle(stumpMeta), "stump meta is identified as stump");

			// Stump by name pattern
			var deadwoodBody = new StaticBody3D { Name = "Deadwood", CollisionLayer = 1u << 16 };
			var deadwood = AutoFree(deadwoodBody);
			// Same layer as the meta stump but without meta, so the name Deadwood alone has to map
			// to Stump.
			Assert.Equal(TripHazard.HazardKind.Stump, TripHazard.IdentifyObstacle(deadwood), "deadwood is identified as stump hazard");

			// Bush by physics layer
			var bushBody = new StaticBody3D { Name = "Bush", CollisionLayer = 1u << 16 };
			var bush = AutoFree(bushBody);
			// On bit 16 with no meta, the result is Stump or Bush depending only on the name. Name
			// rules on that layer must therefore keep giving different answers.
			Assert.Equal(TripHazard.HazardKind.Bush, TripHazard.IdentifyObstacle(bush), "bush layer and name is bush");

			// Test physics blocking only (Stone) with non-bush name
			var stoneBody = new StaticBody3D { CollisionLayer = 1u << 9 };
			var stone = AutoFree(stoneBody);
			// Bit 9, which is layer 10, gives Stone with no name, mirroring the unnamed tree case.
			Assert.Equal(TripHazard.HazardKind.Stone, TripHazard.IdentifyObstacle(stone), "stone layer is stone");

			// Stone by name pattern fallback
			var boulderBody = new StaticBody3D { Name = "Boulder_Large_02" };
			// No layer is set, so Godot's default CollisionLayer of 1 applies, the same bit the
			// floor below uses. The Boulder name is therefore what makes this body Stone while
			// Floor_Tile stays None.
			var boulder = AutoFree(boulderBody);
			Assert.Equal(TripHazard.HazardKind.Stone, TripHazard.IdentifyObstacle(boulder), "boulder name is stone");

			// Floor is not a hazard
			var floorBody = new StaticBody3D { Name = "Floor_Tile", CollisionLayer = 1u };
			var floor = AutoFree(floorBody);
			Assert.Equal(TripHazard.HazardKind.None, TripHazard.IdentifyObstacle(floor), "floor is not a trip hazard");
		}

		private static void CollisionEvaluation()
		{
			// Not fast enough
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 3.0f, 2.0f, 0.01f), "slow walking speed does not trip");

			// Glancing collision (velocity aligned with hazard) doesn't trip
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stump, 1.0f, 6.0f, 0.01f), "glancing collision does not trip");

			// Not a hazard kind
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.None, 5.0f, 7.0f, 0.01f), "hazard none does not trip");

			// Test threshold calculations for Player
			float playerSprintSpeed = 7.0f;

			// These calls pass the player's reference speed of 7 as the fifth argument. At roll
			// 0.1 the pair (3.5, 4.5) only reaches Fumble, while (4.5, 6.5) reaches Trip, so the
			// Trip band opens only at the higher speeds.
			Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 3.5f, 4.5f, 0.1f, playerSprintSpeed), "moderate jogging speed counters fall as fumble");
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 4.5f, 6.5f, 0.1f, playerSprintSpeed), "high impact sprint with low roll trips into ragdoll");
			// At (4.5, 6.5) the roll alone picks the outcome: 0.1 gives Trip, 0.5 gives Fumble and
			// 0.99 gives None. Low rolls are the bad end of the range.
			Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 4.5f, 6.5f, 0.5f, playerSprintSpeed), "high impact sprint with mid roll fumbles");
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 4.5f, 6.5f, 0.99f, playerSprintSpeed), "high impact sprint with max roll avoids trip");

			// Test threshold calculations for Zombie
			float zombieTargetSpeed = 3.2f;

			// Against the zombie reference of 3.2, (1.5, 1.0) stays None even on roll 0.01. (2.5,
			// 3.2) gives Trip at 0.05 and Fumble at 0.35, so the bush's Trip/Fumble boundary lies
			// between those rolls.
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.Bush, 1.5f, 1.0f, 0.01f, zombieTargetSpeed), "zombie walking does not trip");
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateCollision(TripHazard.HazardKind.Bush, 2.5f, 3.2f, 0.05f, zombieTargetSpeed), "zombie sprinting into bush trips on low roll");
			Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateCollision(TripHazard.HazardKind.Bush, 2.5f, 3.2f, 0.35f, zombieTargetSpeed), "zombie sprinting into bush fumbles on mid roll");
		}

		private static void ZombieDaylightScaling()
		{
			// This is half the 3.2 night reference. Against it, (1.5, 1.6) counts as running and
			// can trip, whereas the similar (1.5, 1.0) against 3.2 stays None.
			float scaledSpeed = 1.6f; // Zombie target speed during day

			// Test walking past / glancing collision
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.Bush, 1.0f, 0.5f, 0.01f, scaledSpeed), "daytime zombie walking slow does not trip");

			// At the same speeds, stone on roll 0.05 gives Trip and tree on roll 0.55 gives
			// Fumble.
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 1.5f, 1.6f, 0.05f, scaledSpeed), "daytime zombie running into stone trips on low roll");
			Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateCollision(TripHazard.HazardKind.Tree, 1.5f, 1.6f, 0.55f, scaledSpeed), "daytime zombie running into tree fumbles on mid roll");
		}

		private static void LowHazardsHighTripShare()
		{
			float playerSprintSpeed = 7.0f;
			// Roll 0.20 must still land in the Trip band for both stone and stump at (4.5, 6.5)
			// against 7. Stone gives Fumble at 0.5, so for these low hazards the Trip band covers
			// at least 0.1 through 0.2.
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stone, 4.5f, 6.5f, 0.20f, playerSprintSpeed), "sprinting into stone trips into ragdoll on 20% roll");
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateCollision(TripHazard.HazardKind.Stump, 4.5f, 6.5f, 0.20f, playerSprintSpeed), "sprinting into stump trips into ragdoll on 20% roll");
		}

		private static void LandingEvaluation()
		{
			// Soft landing
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateLanding(5.0f, 0.01f), "soft jump landing does not trip");

			// Moderate fall
			Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateLanding(10.0f, 0.20f), "moderate fall counters fall as fumble");
			// At fall speed 10 the roll chooses between Fumble (0.20) and None (0.95), and no roll
			// tested at this speed yields Trip.
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateLanding(10.0f, 0.95f), "moderate fall with high roll lands smoothly");

			// Severe fall
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateLanding(15.0f, 0.10f), "severe fall with low roll trips into ragdoll");
			// At 15 all three outcomes appear: 0.10 gives Trip, 0.60 gives Fumble and 0.95 gives
			// None.
			Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateLanding(15.0f, 0.60f), "severe fall with mid roll fumbles");
			// The next assert uses 18, where even a 0.99 roll gives Trip. Some threshold between
			// 15 and 18 therefore overrides the roll.
			Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateLanding(15.0f, 0.95f), "severe fall with high roll lands smoothly");

			// Extreme height drop always trips into ragdoll
			Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateLanding(18.0f, 0.99f), "extreme height drop always ragdolls on landing");
		}

		private static void AudioCues()
		{
			// Every call passes TripOutcome.Trip, so these checks pin only the mapping from hazard
			// kind. Tree and stump give wood, stone gives dull, bush gives foliage, and HighFall
			// gives Land; HighFall is a kind IdentifyObstacle is not tested to return.
			Assert.Equal(SfxCue.HitWood, TripHazard.GetSoundForHazard(TripHazard.HazardKind.Tree, TripHazard.TripOutcome.Trip), "tree sound");
			Assert.Equal(SfxCue.HitWood, TripHazard.GetSoundForHazard(TripHazard.HazardKind.Stump, TripHazard.TripOutcome.Trip), "stump sound");
			Assert.Equal(SfxCue.HitDull, TripHazard.GetSoundForHazard(TripHazard.HazardKind.Stone, TripHazard.TripOutcome.Trip), "stone sound");
			Assert.Equal(SfxCue.FoliageBrush, TripHazard.GetSoundForHazard(TripHazard.HazardKind.Bush, TripHazard.TripOutcome.Trip), "bush sound");
			Assert.Equal(SfxCue.Land, TripHazard.GetSoundForHazard(TripHazard.HazardKind.HighFall, TripHazard.TripOutcome.Trip), "land sound");
		}

		private static void RagdollSafety()
		{
			// A new Ragdoll has no physical bones, so these asserts fix its empty-case results: a
			// zero vector, zero speed, a null pelvis, and IsConsciousTrip off by default.
			var r = AutoFree(new Ragdoll());
			// Empty ragdoll (no physical bones assigned) should return safe zero values
			Assert.Equal(Vector3.Zero, r.GetCenterOfMass(), "empty ragdoll center of mass is safe");
			Assert.Equal(0.0f, r.GetAverageLinearSpeed(), "empty ragdoll speed is 0");
			Assert.True(r.PelvisBody == null, "empty ragdoll pelvis is null");
			Assert.False(r.IsConsciousTrip, "default ragdoll is not conscious trip");

			r.SetBlendWeight(0.5f);
			r.FreezePose();
			// SetBlendWeight and FreezePose should not crash on zero bones
		}

		private static void ConsciousRagdollSafety()
		{
			var r = AutoFree(new Ragdoll());
			// The flag is set before the physics step, so the step of 0.016 s (about one 60 Hz
			// frame) runs as a conscious trip on a ragdoll with no bones.
			r.IsConsciousTrip = true;
			Assert.True(r.IsConsciousTrip, "conscious trip flag is set");

			// Calling _PhysicsProcess on an empty conscious ragdoll should not throw any exceptions
			r._PhysicsProcess(0.016);
		}

		private static void ConsoleCommandsTest()
		{
			// Bare fall, trip, tumble, fumble and stumble run on the client with or without the
			// leading slash.
			Assert.True(ConsoleCommands.RunsOnClient("/fall"), "/fall runs on client");
			Assert.True(ConsoleCommands.RunsOnClient("fall"), "fall runs on client");
			Assert.True(ConsoleCommands.RunsOnClient("/trip"), "/trip alias runs on client");
			Assert.True(ConsoleCommands.RunsOnClient("/tumble"), "/tumble alias runs on client");
			Assert.True(ConsoleCommands.RunsOnClient("/fumble"), "/fumble runs on client");
			Assert.True(ConsoleCommands.RunsOnClient("/stumble"), "/stumble alias runs on client");

			// Targeted commands always route to host
			Assert.False(ConsoleCommands.RunsOnClient("/fall mobs"), "/fall mobs routes to host");
			// A count after the target, as in zombies 50, still routes to the host, and so does a
			// player name after fumble.
			Assert.False(ConsoleCommands.RunsOnClient("/fall zombies 50"), "/fall zombies 50 routes to host");
			Assert.False(ConsoleCommands.RunsOnClient("/fumble player1"), "/fumble player1 routes to host");
			Assert.False(ConsoleCommands.RunsOnClient("/trip animals"), "/trip animals routes to host");

			// An empty lambda is passed for the constructor's callback, so whatever it would
			// trigger does nothing in these checks.
			var c = new ConsoleCommands(() => { });

			// Verify fall and fumble are registered commands
			Assert.True(System.Linq.Enumerable.Any(c.All, cmd => cmd.Name == "fall"), "fall command registered");
			Assert.True(System.Linq.Enumerable.Any(c.All, cmd => cmd.Name == "fumble"), "fumble command registered");

			// Local controller execution returns safe value when no world is initialized
			Assert.Equal("No world is running.", c.Execute("/fall"), "fall execution with no world returns expected message");
			Assert.Equal("No world is running.", c.Execute("/fumble"), "fumble execution with no world returns expected message");
			// The targeted form, which RunsOnClient sends to the host, still returns the same
			// no-world message when executed directly on this instance.
			Assert.Equal("No world is running.", c.Execute("/fall mobs"), "targeted fall with no world returns expected message");

			// Tab completions
			Assert.True(System.Linq.Enumerable.Contains(c.GetCompletions("/fall z"), "/fall zombies"), "completes /fall zombies");
			Assert.True(System.Linq.Enumerable.Contains(c.GetCompletions("/fumble m"), "/fumble mobs"), "completes /fumble mobs");
		}

		private static void PlayerFumbleCooldownBypass()
		{
			var player = AutoFree(new PlayerController());

			// Initial fumble without force succeeds
			Assert.True(player.Fumble(), "initial fumble without force succeeds");
			// No frames run between these calls, so the cooldown set here is still above zero for
			// the next unforced call. Only the forced call may get past it.
			Assert.True(player.TripCooldown > 0f, "trip cooldown was activated");

			// Second fumble immediately rejected due to cooldown gate
			Assert.False(player.Fumble(), "fumble without force rejected during cooldown");

			// Force fumble bypasses cooldown gate successfully
			Assert.True(player.Fumble(force: true), "fumble with force: true bypasses cooldown");
		}
	}
}
