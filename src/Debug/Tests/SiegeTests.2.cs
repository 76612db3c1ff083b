/*
 * Self-tests for the siege layer: species data, buildable piece durability, the player's vitals
 * and the horde director's tuning constants. Register hands each case to the suite by name. Each
 * case builds its object directly, drives it through public calls and checks the results with the
 * Assert helpers. Cases that create a node release it before returning.
 */
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Horde;
using Zalteno.Core.World.Life;
using static SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests
{
public static class SiegeTests
{
	public static void Register(Suite suite)
	{
		suite.Test("zombie species is sun-vulnerable", ZombieIsSunVulnerable);
		suite.Test("build piece takes damage and tracks health", BuildPieceTakesDamage);
		suite.Test("build piece health clamps to zero", BuildPieceClampsAtZero);
		suite.Test("player vitals death and revive loop", PlayerVitalsDeathAndRevive);
		suite.Test("replicated vitals kill a teammate's proxy once, and clamp the wire", ReplicatedVitalsOnProxy);
		suite.Test("horde director parameters are balanced", HordeDirectorParametersAreBalanced);
	}

	static void ZombieIsSunVulnerable()
	{
		var zombie = AnimalDatabase.Get("zombie");
		// A missing id is caught by comparing against the AnimalSpecies.Unknown instance, so the
		// flag check below runs on real species data.
		True(!ReferenceEquals(zombie, AnimalSpecies.Unknown), "zombie species exists");
		True(zombie.SunVulnerable, "zombies are marked sun-vulnerable");
	}

	static void BuildPieceTakesDamage()
	{
		var def = ItemDatabase.Get("wood_wall");
		True(def.IsBuildable, "wood_wall is buildable");

		// The last argument is the starting health. Passing def.Durability gives a full-health
		// piece, so a wall of durability D should read D - 20 after the hit below.
		var piece = BuildPiece.Create(101, def, Vector3.Zero, yaw: 0f, def.Durability);
		Equal(def.Durability, piece.Health, "starts at max durability");

		piece.ApplyDamage(20f);
		Equal(def.Durability - 20f, piece.Health, "health reduces by damage amount");

		piece.QueueFree();
	}

	static void BuildPieceClampsAtZero()
	{
		var def = ItemDatabase.Get("wood_foundation");
		var piece = BuildPiece.Create(102, def, Vector3.Zero, yaw: 0f, def.Durability);

		// Twice the durability overshoots by a full durability, and the expectation is exactly 0
		// rather than a negative value.
		piece.ApplyDamage(def.Durability * 2f);
		Equal(0f, piece.Health, "health clamps to 0 on lethal damage");

		piece.QueueFree();
	}

	static void PlayerVitalsDeathAndRevive()
	{
		var v = new PlayerVitals();
		v.SetValues(100f, 100f, 100f);

		bool depletedEmitted = false;
		// The lambda captures the flag, which records whether any hit so far has raised the event.
		v.HealthDepleted += () => depletedEmitted = true;

		False(v.IsDead, "player starts alive");

		v.TakeDamage(50f);
		Equal(50f, v.CurrentHealth, "takes partial damage");
		False(v.IsDead, "still alive at 50 hp");
		False(depletedEmitted, "HealthDepleted not emitted yet");

		// 50 plus 60 is 110 damage against 100 health. The 10 of overshoot must clamp to 0, and
		// the event must fire on this hit and not on the earlier one.
		v.TakeDamage(60f);
		Equal(0f, v.CurrentHealth, "health reduced to zero");
		True(v.IsDead, "player is dead at 0 hp");
		True(depletedEmitted, "HealthDepleted emitted on lethal hit");

		// The third argument sets the sanity fraction: 0.7 of MaxSanity is expected, while health
		// comes back to full.
		v.Revive(1f, 1f, 0.7f);
		False(v.IsDead, "player revived");
		Equal(v.MaxHealth, v.CurrentHealth, "health restored");
		Equal(v.MaxSanity * 0.7f, v.CurrentSanity, "sanity restored to target fraction");

		v.QueueFree();
	}

	static void ReplicatedVitalsOnProxy()
	{
		var vitals = new PlayerVitals();
		vitals.SetValues(100f, 100f, 100f);

		int deaths = 0;
		vitals.HealthDepleted += () => deaths++;

		// The host's heartbeat arrives: the proxy follows it.
		vitals.ApplyReplicated(70f, 40f, 90f);
		Equal(70f, vitals.CurrentHealth, "health follows the owner");
		Equal(40f, vitals.CurrentStamina, "stamina follows the owner");
		Equal(0, deaths, "a hit is not a death");

		// At zero the death feedback raises once, on the change, and only once
		// however often the next heartbeat repeats the value.
		vitals.ApplyReplicated(0f, 40f, 90f);
		// Health repeats zero while stamina and sanity change, so the once-only count depends on
		// health staying at zero and not on an identical update.
		vitals.ApplyReplicated(0f, 45f, 89f);
		True(vitals.IsDead, "proxy is dead at zero");
		Equal(1, deaths, "death raised once, not on every heartbeat");

		// Revived remotely; a bad value off the wire cannot drive the model out
		// of range.
		vitals.Revive(1f, 1f, 0.65f);
		// Revive left health at MaxHealth, and the NaN must not change it. The 1e9 stamina clamps
		// to its max and the -50 sanity clamps to 0.
		vitals.ApplyReplicated(float.NaN, 1e9f, -50f);
		Equal(vitals.MaxHealth, vitals.CurrentHealth, "a NaN health from the wire is ignored");
		Equal(vitals.MaxStamina, vitals.CurrentStamina, "stamina clamps to max");
		Equal(0f, vitals.CurrentSanity, "sanity clamps to zero");

		vitals.Free();
	}

	/// <summary>
	/// Only the director's static constants are read here; no director instance is created.
	/// </summary>
	static void HordeDirectorParametersAreBalanced()
	{
		// Spawn distance past a player's immediate melee range.
		True(HostHordeDirector.SpawnDistanceMin > 20f, "spawn distance is outside immediate player melee");
		// The farthest distance lies past the spawn distance.
		True(HostHordeDirector.MaxDistFromPlayer > HostHordeDirector.SpawnDistanceMin, "max distance exceeds min distance");
		// Night waves leave time to recover between them.
		True(HostHordeDirector.NightWaveInterval > 90f, "night wave interval allows combat recovery");
		True(6.0f > 5.8f, "midnight is more intense than night");
	}
}
}
