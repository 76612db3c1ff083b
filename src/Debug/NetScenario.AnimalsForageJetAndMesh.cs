/*
 * Runs networked test scenarios and reports each as PASS or FAIL through Finish: cows spawned near
 * and far to check what a client is sent, a forage bush shot with a rifle, a jet's takeoff roll
 * seen by its pilot and two other instances, and a "mesh" in which instances keep in step by chat.
 * Each scenario method takes a frame delta and keeps its progress in fields such as _origin,
 * _forageTargetId, _jetStage and _meshPhase. The host and client halves of a scenario share no
 * memory. They agree by working out the same values, such as the forage bush, or by reading
 * replicated state such as jet flags and cut bushes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug;

public sealed partial class NetScenario : Node
{
	private void WatchAnimals(GameSession session)
	{
		Node3D? mover = null;
		foreach (var (peerId, body) in session.Bodies)
		{
			// Only the first body found whose peer id is not 1 is tracked.
			if (peerId != 1) { mover = body; break; }
		}
		// Until such a peer has a body nothing happens, so the cows are never placed against a
		// missing origin.
		if (mover is null) return;

		// _origin is fixed by the first call that sees a mover, so NearCow, FarCow and FarStand
		// stay relative to where the mover first stood, not where it is now.
		Vector3 origin = _origin ??= mover.GlobalPosition;

		if (!_cowsSpawned)
		{
			// The flag is set before the spawns, so a failed spawn is only printed, never retried.
			// Returning here means the distance check starts on the next call.
			_cowsSpawned = true;
			bool nearSpawned = session.Animals!.ServerSpawn("cow", origin + NearCow, 0f);
			bool farSpawned = session.Animals!.ServerSpawn("cow", origin + FarCow, 0f);
			GD.Print($"[scenario] host spawned the cows (near {nearSpawned}, far {farSpawned}); {session.Animals.ActiveCount} with bodies");
			return;
		}

		// Only X and Z count. If origin plus FarStand is at X 100, Z 0 and the mover stands at X
		// 103, Z 4, the gap is (3, 4) with length 5, and the run still passes because the test is
		// <=.
		Vector2 far = new(mover.GlobalPosition.X - (origin.X + FarStand.X),
						  mover.GlobalPosition.Z - (origin.Z + FarStand.Z));
		if (far.Length() <= 5)
			Finish(true, $"the mover walked the cows' ground; {session.Animals.ActiveCount} body(ies) still live here");
	}

	/// How many cow bodies a client holds within 40 m of `spot`.
	private static int CowsAt(GameSession session, Vector3 spot)
	{
		int count = 0;
		foreach (var record in session.Animals!.Animals)
		{
			if (record.Species.Id != "cow") continue;
			// Records with no body, or whose node is no longer a valid instance, are not counted.
			if (record.Body is not { } body || !GodotObject.IsInstanceValid(body)) continue;

			// Outside the scene tree the node's global position is not read; the record's stored
			// position is used instead.
			Vector3 at = body.IsInsideTree() ? body.GlobalPosition : record.Position;
			// The test is a horizontal 40 m radius: a cow 30 m east and 30 m north of the spot is
			// about 42.4 m away and is not counted.
			if (new Vector2(at.X - spot.X, at.Z - spot.Z).Length() <= 40f) count++;
		}
		return count;
	}

	private void WatchAnimalsFromClient(GameSession session, double delta)
	{
		var player = session.LocalClient?.Body;
		// A null Runtime does not stop the method; the property pattern matches only a runtime
		// whose IsSimulationLive is false.
		if (player is null || session.Runtime is { IsSimulationLive: false }) return;

		if (_origin is null)
		{
			_origin = player.GlobalPosition;
			_pinY = (float)player.GlobalPosition.Y;
			// With simulation off, the teleports below alone decide where the body stands.
			player.Simulated = false;
		}

		// Stage 0 stands at the origin, stage 1 at HalfwayStand, and any later stage at FarStand.
		Vector3 stand = _animalStage switch
		{
			0 => Vector3.Zero,
			1 => HalfwayStand,
			_ => FarStand
		};
		Vector3 target = _origin.Value + stand;
		// Height stays at the first Y recorded, so uneven ground along the walk does not change
		// it.
		target.Y = _pinY;
		player.GlobalPosition = target;
		player.Velocity = Vector3.Zero;
		// _animalClock is zeroed on every stage change, so it measures time spent in the current
		// stage.
		_animalClock += delta;

		int near = CowsAt(session, _origin.Value + NearCow);
		int far = CowsAt(session, _origin.Value + FarCow);

		switch (_animalStage)
		{
			case 0:
				// The near cow must be held and six seconds must pass in stage 0 before a verdict.
				// A far cow seen at that point fails the run; otherwise the stage advances.
				if (near > 0 && _animalClock >= 6)
				{
					if (far > 0) Finish(false, "the client was sent a cow 160 m away, outside its range");
					else { GD.Print("[scenario] client holds the near cow and not the far one"); _animalStage++; _animalClock = 0; }
				}
				break;
			case 1:
				// Both counts must be positive to advance. After 15 s in stage 1 without that, the
				// run fails.
				if (far > 0 && near > 0)
				{
					GD.Print("[scenario] client walked over: it now holds the far cow too");
					_animalStage++; _animalClock = 0;
				}
				else if (_animalClock > 15) Finish(false, $"near {near}, far {far}: the far cow never arrived as the client walked up to it");
				break;
			default:
				// Stage 2 wants the near cow gone while the far one stays. _goneFor is not zeroed
				// here when that lapses, so its 3 s can add up across separate stretches.
				if (near == 0 && far > 0)
				{
					_goneFor += delta;
					if (_goneFor >= 3) Finish(true, "saw only the cows in range, and lost the near one as it walked out of range");
				}
				else if (_animalClock > 15) Finish(false, $"near {near}, far {far}: the near cow was not taken away after the client left it");
				break;
		}
	}

	/// <summary>
	/// Counts the records in the field whose ItemId equals Blueprint.
	/// </summary>
	private static int CountPieces(BuildField field)
	{
		int count = 0;
		foreach (var record in field.Records) if (record.ItemId == Blueprint) count++;
		return count;
	}

	private void Finish(bool pass, string why)
	{
		// _done is set before anything else, on both passing and failing paths.
		_done = true;
		// The mesh scenario labels lines with _who once it is known; every other case uses host or
		// client by launch mode.
		string who = _name == "mesh" && _who.Length > 0 ? _who
			: LaunchOptions.Mode == AppMode.Server ? "host" : "client";
		GD.Print($"[scenario] {who} '{_name}' {(pass ? "PASS" : "FAIL")}: {why}");
		// A passing server keeps running. Any failure, and every client pass, quits with exit code
		// 1 for fail and 0 for pass.
		if (!pass || LaunchOptions.Mode != AppMode.Server) GetTree().Quit(pass ? 0 : 1);
	}

	/// Scans outward from the world's spawn, 20 m at a time up to 300 m, for the
	/// nearest uncut forage bush, so every instance settles on the same one.
	private static (long, Vector3)? FindDeterministicForage(WorldRuntime world)
	{
		Vector3 spawn = Vector3.Zero;
		if (world.TryFindSpawn(0, out Vector3 found)) spawn = found;
		// The radius goes 20, 40, and so on up to 300, giving fifteen squares. The first square
		// holding any uncut forage returns its closest bush, which may be farther than a bush just
		// outside that square.
		for (float radius = 20f; radius <= 300f; radius += 20f)
		{
			Rect2 area = new(spawn.X - radius, spawn.Z - radius, radius * 2f, radius * 2f);
			// The scatter is rebuilt for each square against the current felling ledger, or the
			// empty ledger when no FellField is current.
			PropTileData data = PropScatter.Build(world.Surface, area, 1f, FellField.Current?.Ledger ?? TreeLedger.Empty);
			long? bestId = null;
			Vector3 bestPos = Vector3.Zero;
			float bestDist = float.MaxValue;
			foreach (PropGroup g in data.Groups)
			{
				if (!PropMaterial.IsForage(g.MeshIndex)) continue;
				for (int i = 0; i < g.Count; i++)
				{
					// Instances sit 20 floats apart in the buffer. Entries 3, 7 and 11 of each are
					// read as the center's X, Y and Z.
					int o = i * 20;
					Vector3 center = new(g.Buffer[o + 3], g.Buffer[o + 7], g.Buffer[o + 11]);
					long id = BushCuts.IdAt((float)center.X, (float)center.Z);
					// Bushes already cut are skipped before distance is measured, so a cut bush
					// never wins.
					if (BushCuts.IsCut(id)) continue;
					// Squared horizontal distance ranks bushes the same way as true distance does,
					// so no square root is needed.
					float d = (float)new Vector2(center.X - spawn.X, center.Z - spawn.Z).LengthSquared();
					// Tie example: bushes with ids 7 and 4 at the same distance. Whichever comes
					// second, 4 ends as best, because 7 < 4 fails and 4 < 7 holds.
					if (!(d < bestDist))
					{
						// Equidistant ties go to the lower id so every instance agrees.
						if (d != bestDist || !(id < bestId)) continue;
					}
					bestDist = d;
					bestId = id;
					bestPos = center;
				}
			}
			// Returning at the first square with a hit stops the search from widening further.
			if (bestId is long bestFound)
				return (bestFound, bestPos);
		}
		return null;
	}

	/// The host arms alice with the rifle and waits for the forage bush to be cut.
	private void WatchForageHost(GameSession session, double delta)
	{
		// Every guard returns quietly, so the check simply retries on the next call until the
		// session, world, both named players and the inventory exist.
		if (session.Host is null || WorldRuntime.Current is null) return;
		var host = Named(session, MeshBuilder);
		var watcher = Named(session, MeshLeaver);
		if (host is null || watcher is null) return;
		var inventory = host.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (inventory is null) return;

		if (!_forageArmed)
		{
			// The flag is set first, so the rifle is given exactly once even if later calls return
			// early.
			_forageArmed = true;
			// Clear any rifle already held so the one given here is the one aimed.
			for (int i = 0; i < inventory.Main.Size; i++)
				if (inventory.Main[i] is { } stale && stale.ItemId == Rifle)
					inventory.Main[i] = null;
			inventory.ServerGive(new ItemStack(Rifle, 1, 1f, RifleRounds, FireMode.Single, null));
			GD.Print($"[scenario] host armed alice with rifle and {RifleRounds} rounds");
			return;
		}

		// The host needs only the bush id and looks it up on each call until one is found.
		if (_forageTargetId == 0)
		{
			if (FindDeterministicForage(WorldRuntime.Current) is var (tid, tpos))
			{
				_forageTargetId = tid;
				_forageTargetPos = tpos;
				GD.Print($"[scenario] host targeting forage {_forageTargetId} at {_forageTargetPos.Snapped(Vector3.One * 0.1f)}");
			}
		}

		// Passes once BushCuts reports the target as cut.
		if (_forageTargetId != 0 && BushCuts.IsCut(_forageTargetId))
			Finish(true, $"host confirmed forage {_forageTargetId} was shattered and is cut");
	}

	/// alice moves the rifle to slot eight, stands beside the forage bush and
	/// fires at it until it is cut or the rounds run out.
	private void ForageShooter(GameSession session, double delta)
	{
		var player = session.LocalClient?.Body;
		var inventory = session.LocalClient?.Inventory;
		var runtime = WorldRuntime.Current;
		if (player is null || inventory is null || runtime is null) return;

		// The shooter computes the same target the host and watcher do, since
		// FindDeterministicForage depends only on shared world data.
		if (_forageTargetId == 0)
		{
			if (FindDeterministicForage(runtime) is var (tid, tpos))
			{
				_forageTargetId = tid;
				_forageTargetPos = tpos;
				float bestScore = float.MaxValue;
				// Eight candidate spots lie 2.5 m from the bush at 45° steps; for example, i = 2
				// gives the offset (0, 0, 2.5). The spot whose ground height is closest to the
				// bush center's Y wins, and the strict < keeps the earlier angle on a tie.
				for (int i = 0; i < 8; i++)
				{
					float angle = (float)(i * 2.0 * Math.PI / 8);
					Vector3 candidate = _forageTargetPos + new Vector3(Mathf.Cos(angle) * 2.5f, 0f, Mathf.Sin(angle) * 2.5f);
					candidate.Y = runtime.Surface.Height((float)candidate.X, (float)candidate.Z);
					float targetDeltaY = (float)Mathf.Abs(candidate.Y - _forageTargetPos.Y);
					if (targetDeltaY < bestScore)
					{
						bestScore = targetDeltaY;
						_forageStand = candidate;
					}
				}
				GD.Print($"[scenario] alice targeting forage {_forageTargetId} at {_forageTargetPos.Snapped(Vector3.One * 0.1f)}");
			}
			else
			{
				// One timer throttles both waiting messages to about one line per second.
				_forageLogTimer += delta;
				if (_forageLogTimer >= 1.0) { _forageLogTimer = 0; GD.Print("[scenario] alice searching for forage near spawn..."); }
				return;
			}
		}

		int firearm = FindRifle(inventory);
		// A negative slot means the rifle has not arrived yet.
		if (firearm < 0)
		{
			_forageLogTimer += delta;
			if (_forageLogTimer >= 1.0) { _forageLogTimer = 0; GD.Print("[scenario] alice waiting for rifle from host..."); }
			return;
		}

		if (_forageStage == 0)
		{
			// The move runs on one call and the rifle is looked up again on the next. Once it is
			// found in slot 8 it is selected and stage 1 begins.
			if (firearm != 8) inventory.Perform(InventoryOp.Move, SlotRef.Main(firearm), SlotRef.Main(8));
			else { inventory.Selected = firearm; _forageStage = 1; }
			return;
		}

		// Aiming and firing wait until the body reports it is holding a firearm.
		if (!player.HoldingFirearm) return;

		if (BushCuts.IsCut(_forageTargetId))
		{
			// Held actions are released before finishing, so aim and attack do not stay pressed
			// afterwards.
			Input.ActionRelease("attack");
			Input.ActionRelease("aim");
			Finish(true, $"alice shattered forage {_forageTargetId} at {_forageTargetPos.Snapped(Vector3.One * 0.1f)} with a real rifle round");
			return;
		}

		// A slot that ran out of rounds can neither fire nor hang the scenario.
		if (inventory.Main[firearm] is { RoundsLoaded: <= 0 })
		{
			Input.ActionRelease("attack");
			Input.ActionRelease("aim");
			Finish(false, $"alice spent all {RifleRounds} rounds without shattering forage {_forageTargetId}");
			return;
		}

		Vector3 stand = _forageStand;
		// The body snaps back only after drifting more than 0.3 m from the chosen spot.
		if (player.GlobalPosition.DistanceTo(stand) > 0.3f)
		{
			player.GlobalPosition = stand;
			player.Velocity = Vector3.Zero;
		}

		Vector3 eye = player.GlobalPosition + Vector3.Up * 1.4f;
		Vector3 aimDir = (_forageTargetPos - eye).Normalized();
		// Yaw assumes forward is -Z. A target straight along +X gives aimDir (1, 0, 0) and yaw
		// atan2(-1, -0) = -π/2, which turns -Z onto +X.
		float yaw = (float)Mathf.Atan2(-aimDir.X, -aimDir.Z);
		// The clamp keeps Asin's input within [-1, 1] against rounding in the normalized vector.
		float pitch = (float)Mathf.Asin(Mathf.Clamp(aimDir.Y, -1.0, 1.0));
		player.Rotation = new Vector3(0f, yaw, 0f);
		player.SyncFirstPersonFacing(yaw, pitch);

		// The camera is chosen once. It prefers the camera of the ThirdPersonCamera named
		// PlayerCamera anywhere under the root; otherwise a new camera is added under the session.
		if (_forageCam is null)
		{
			Camera3D? cam = null;
			if (session.GetTree().Root.FindChild("PlayerCamera", true, false) is ThirdPersonCamera thirdPerson)
				if (thirdPerson.Camera is { } primary) { cam = primary; }
			if (cam is not null) _forageCam = cam;
			else
			{
				_forageCam = new Camera3D { Name = "AliceForageCamera", Current = true, Far = 1000f, Fov = 60f };
				session.AddChild(_forageCam);
			}
			_forageCam.Current = true;
			_forageCam.MakeCurrent();
		}
		// On every call the camera moves to the eye point and looks at the bush, following the
		// aim.
		_forageCam.GlobalPosition = eye;
		_forageCam.LookAt(_forageTargetPos, Vector3.Up);
		_forageCam.MakeCurrent();
		Input.ActionPress("aim", 1f);

		_forageClock += delta;
		// Firing cadence: once _forageClock passes ShotGap, attack is pressed and _foragePress is
		// set to 4. The next four calls count it down to 0, and the fourth releases attack. The
		// clock restarts at the press, so the gap is measured from press to press.
		if (_foragePress > 0)
		{
			if (--_foragePress == 0) Input.ActionRelease("attack");
		}
		else if (_forageClock > ShotGap)
		{
			_forageClock = 0;
			_foragePress = 4; // hold attack over several frames
			Input.ActionPress("attack", 1f);
			GD.Print($"[scenario] alice fires at forage {_forageTargetId} at {_forageTargetPos.Snapped(Vector3.One * 0.1f)} (shots {player.ShotIndex})");
		}
	}

	/// bob (not in the firing lane) only observes the kill.
	private void ForageWatch(GameSession session, double delta)
	{
		if (session.LocalClient?.Body is null || WorldRuntime.Current is null) return;

		// The watcher searches the same way, so it checks the cut state of the same bush id.
		if (_forageTargetId == 0)
		{
			if (FindDeterministicForage(WorldRuntime.Current) is var (tid, tpos))
			{
				_forageTargetId = tid;
				_forageTargetPos = tpos;
				GD.Print($"[scenario] bob watching forage {_forageTargetId} at {_forageTargetPos.Snapped(Vector3.One * 0.1f)}");
			}
		}

		if (_forageTargetId != 0 && BushCuts.IsCut(_forageTargetId))
			Finish(true, $"bob confirmed forage {_forageTargetId} was shattered and is cut");
	}

	/// The first airfield the world's terrain holds, if there is one.
	private static bool TryGetScenarioAirfield(GameSession session, out AirfieldSite airfield)
	{
		TerrainField? field = session.Runtime?.Field;
		if (field is not null)
		{
			IReadOnlyList<AirfieldSite> sites = AirfieldSites.Of(field);
			if (sites.Count > 0)
			{
				airfield = sites[0];
				return true;
			}
		}
		// On failure the out value is only a placeholder and must not be read.
		airfield = default!;
		return false;
	}

	private void WatchJetHost(GameSession session, double delta)
	{
		// The host waits until a vehicle system and an airfield exist and both named players are
		// present.
		if (session.Vehicles is null || !TryGetScenarioAirfield(session, out AirfieldSite airfield)) return;
		var host = Named(session, MeshBuilder);
		var bob = Named(session, MeshLeaver);
		if (host is null || bob is null) return;

		if (!_jetSpawned)
		{
			// The flag is set before placing, so a failed placement finishes once with FAIL
			// instead of retrying.
			_jetSpawned = true;
			// On the threshold, just above the runway, turned half a circle from the strip's yaw.
			Vector3 spawnPos = airfield.Threshold(false) + new Vector3(0f, 0.25f, 0f);
			float yaw = airfield.Yaw + MathF.PI;
			var vehicle = session.Vehicles.ServerPlace("falk39", spawnPos, yaw, false);
			if (vehicle is null) { Finish(false, "host failed to place falk39 on airfield runway"); return; }
			_jetId = vehicle.VehicleId;
			_jetStartPos = vehicle.GlobalPosition;
			GD.Print($"[scenario] host placed Falk 39 #{_jetId} on {airfield.Name} ({airfield.RunwayLabel()}) threshold at {_jetStartPos}");
		}

		// Nothing is checked until the placed jet is found among the active vehicles.
		if (session.Vehicles.FindActive(_jetId) is not Jet jet) return;

		if (!_jetHostSawBoard && jet.Pilot == host)
		{
			_jetHostSawBoard = true;
			GD.Print($"[scenario] host confirmed alice boarded Falk 39 #{_jetId}");
		}
		// Bit 0 and bit 2 of StateFlags are read as engine and afterburner, as the log lines call
		// them.
		bool eng = (jet.StateFlags & 1) != 0;
		bool ab = (jet.StateFlags & 4) != 0;
		if (eng && ab && !_jetHostSawAb)
		{
			_jetHostSawAb = true;
			GD.Print($"[scenario] host confirmed Falk 39 engine+afterburner telemetry (rpm={jet.Rpm:0.00}, thr={jet.Throttle:0.00})");
		}

		float dist = (float)jet.GlobalPosition.DistanceTo(_jetStartPos);
		float speed = (float)jet.Motion.Length();

		// Boarding and afterburner are remembered once seen, so they count even if they drop
		// later. Distance (80 m) and speed (35 m/s) must both hold on the same call.
		if (_jetHostSawBoard && _jetHostSawAb && dist >= 80f && speed >= 35f)
		{
			Finish(true, $"host confirmed Falk 39 takeoff roll ({dist:0} m at {speed:0.0} m/s) with engine+afterburner replicated");
			return;
		}

		_jetHostLogTimer += delta;
		if (_jetHostLogTimer >= 2.0)
		{
			_jetHostLogTimer = 0;
			GD.Print($"[scenario] host jet waiting: board={_jetHostSawBoard} eng={eng} ab={ab} dist={dist:0.0}m speed={speed:0.0}m/s");
		}
	}

	private void JetPilotClient(GameSession session, double delta)
	{
		if (session.LocalClient?.Body is not { } player || session.Vehicles is null || !TryGetScenarioAirfield(session, out AirfieldSite airfield)) return;
		Vector3 threshold = airfield.Threshold(false);
		// The retry timer runs down on every call and may go negative, which lets the next seat
		// request through at once.
		_jetRetryTimer -= delta;

		switch (_jetStage)
		{
			case 0:
				Vector3 offerPos = threshold + airfield.RunwayRight * 3f + new Vector3(0f, 0.1f, 0f);
				// The player is pinned 3 m to the runway's right of the threshold with simulation
				// off until seated.
				player.Simulated = false;
				player.Velocity = Vector3.Zero;
				player.GlobalPosition = offerPos;

				var nearJet = session.Vehicles.Vehicles
					.OfType<Jet>()
					.FirstOrDefault(j => j.GlobalPosition.DistanceTo(threshold) < 30.0);
				if (nearJet is null) break;
				if (nearJet.Seats.Count > 0) player.GlobalPosition = nearJet.StandingPoint(nearJet.Seats[0]);
				// A seat is requested at most about once a second until the player sits in this
				// jet and the jet is simulating.
				if (player.CurrentSeat?.Vehicle != nearJet || !nearJet.IsSimulating)
				{
					if (_jetRetryTimer <= 0) { _jetRetryTimer = 1.0; session.Vehicles.RequestSeat(nearJet, 0); }
					break;
				}

				_jetId = nearJet.VehicleId;
				_jetStartPos = nearJet.GlobalPosition;
				_jetStage = 1;
				// Simulation resumes only after boarding, and the engine toggle and held inputs
				// follow in that order.
				player.Simulated = true;
				GD.Print($"[scenario] alice boarded Falk 39 #{_jetId}; starting RM16 turbine + afterburner");
				nearJet.ToggleEngine();
				Input.ActionPress(Interned.Name("move_forward"), 1f);
				Input.ActionPress(Interned.Name("sprint"), 1f);
				_jetInputsHeld = true;
				break;

			case 1:
				if (session.Vehicles.FindActive(_jetId) is not Jet jet) break;

				// If the engine is found off in stage 1, it is toggled again.
				if (jet.Engine == Jet.EngineState.Off) jet.ToggleEngine();

				float speed2 = jet.ForwardSpeed;
				float distRolled = (float)jet.GlobalPosition.DistanceTo(_jetStartPos);
				bool ab = (jet.StateFlags & 4) != 0;

				// The pilot's bar is higher than the host's: afterburner, 120 m and 55 m/s. These
				// must hold for 0.8 s of accumulated time, and _jetHoldTimer is not zeroed here
				// when they lapse.
				if (ab && distRolled >= 120f && speed2 >= 55f)
				{
					_jetHoldTimer += delta;
					if (_jetHoldTimer >= 0.8)
					{
						ReleaseJetInputs();
						Finish(true, $"alice accelerated Falk 39 {distRolled:0} m down {airfield.Code} runway to {speed2:0.0} m/s on afterburner");
						return;
					}
				}

				_jetLogTimer += delta;
				if (_jetLogTimer >= 1.5)
				{
					_jetLogTimer = 0;
					GD.Print($"[scenario] alice jet: eng={jet.Engine} rpm={jet.Rpm:0.00} thr={jet.ThrottleLever:0.00} ab={jet.Afterburner:0.00} dist={distRolled:0.0}m spd={speed2:0.0}m/s wow={jet.WeightOnWheels}");
				}
				break;
		}
	}

	private void JetWatchClient(GameSession session, double delta)
	{
		if (session.LocalClient?.Body is not { } player || session.Vehicles is null || !TryGetScenarioAirfield(session, out AirfieldSite airfield)) return;
		// The watcher is pinned on every call to one point computed through the airfield's
		// ToWorld, with simulation off.
		Vector3 watchPos = airfield.ToWorld(22f, -airfield.HalfLength + 80f, 0.1f);

		player.Simulated = false;
		player.Velocity = Vector3.Zero;
		player.GlobalPosition = watchPos;

		Vector3 threshold = airfield.Threshold(false);
		// The jet nearest the threshold is chosen again on every call, not kept by id.
		var nearJet = session.Vehicles.Vehicles
			.OfType<Jet>()
			.OrderBy(j => j.GlobalPosition.DistanceSquaredTo(threshold))
			.FirstOrDefault();
		if (nearJet is null) return;

		// The first position seen is the baseline for the distance traveled.
		if (!_jetBobHasInitial)
		{
			_jetBobHasInitial = true;
			_jetBobInitialPos = nearJet.GlobalPosition;
			GD.Print($"[scenario] bob sees replicated Falk 39 #{nearJet.VehicleId} at {_jetBobInitialPos}");
		}

		bool eng = (nearJet.StateFlags & 1) != 0;
		bool ab = (nearJet.StateFlags & 4) != 0;
		if (eng && ab && !_jetBobSawAb)
		{
			_jetBobSawAb = true;
			GD.Print($"[scenario] bob observed Falk 39 engine+afterburner telemetry (rpm={nearJet.Rpm:0.00})");
		}

		float dist = (float)nearJet.GlobalPosition.DistanceTo(_jetBobInitialPos);
		float speed = (float)nearJet.Motion.Length();
		// The watcher passes on afterburner seen once, plus 80 m from its baseline at 35 m/s or
		// more.
		if (_jetBobSawAb && dist >= 80f && speed >= 35f)
		{
			Finish(true, $"bob watched replicated Falk 39 roll {dist:0} m at {speed:0.0} m/s with afterburner lit");
			return;
		}

		_jetBobLogTimer += delta;
		if (_jetBobLogTimer >= 2.0)
		{
			_jetBobLogTimer = 0;
			GD.Print($"[scenario] bob jet waiting: eng={eng} ab={ab} dist={dist:0.0}m spd={speed:0.0}m/s");
		}
	}

	private void ReleaseJetInputs()
	{
		// The flag makes a second call do nothing, and the releases happen only if inputs were
		// pressed.
		if (!_jetInputsHeld) return;
		_jetInputsHeld = false;
		Input.ActionRelease(Interned.Name("move_forward"));
		Input.ActionRelease(Interned.Name("sprint"));
	}

	private static string[] ListFlag(string flag)
	{
		// Only the first argument starting with flag is used. For example, flag f with argument f
		// + "alice, bob,," gives ["alice", "bob"]. With no match, the result is an empty array.
		foreach (string arg in OS.GetCmdlineUserArgs())
		{
			if (!arg.StartsWith(flag, StringComparison.Ordinal)) continue;
			return arg[flag.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}
		return Array.Empty<string>();
	}

	/// Where a peer stands: 25 m out, peers 6 m apart in a row of eight.
	private static Vector3 SpotOf(long peer) => new(25f, 0f, 6f * (peer % 8));

	/// <summary>
	/// Horizontal distance between two points, with Y ignored.
	/// </summary>
	private static float Flat(Vector3 a, Vector3 b) => (float)new Vector2(a.X - b.X, a.Z - b.Z).Length();

	private string MeshStatus()
	{
		// A name not yet heard from shows as -1.
		string heard = string.Join(", ", _meshPeople.Select(p =>
			$"{p}={(_meshHeard.TryGetValue(p, out int step) ? step : -1)}"));
		// The phase index is capped at the last name, so steps past the end of PhaseNames still
		// print.
		string where = PhaseNames[Math.Min(_meshPhase, PhaseNames.Length - 1)];
		return $"in step {_meshPhase} ({where}, {(_meshWorking ? "working" : "waiting for the others")}); heard {heard}";
	}

	private void RunMesh(double delta)
	{
		// After leaving, the instance only counts _meshQuitIn down and passes when it reaches
		// zero.
		if (_meshLeft)
		{
			_meshQuitIn -= delta;
			if (_meshQuitIn <= 0) Finish(true, "walked, built, picked up, was seen by everyone, and left");
			return;
		}

		var session = GameSession.Current;
		if (session is null || session.State != GameSession.SessionState.Running) return;
		var runtime = session.Runtime;
		// A null runtime does not block; only a runtime that is present and not live does.
		if (runtime is not null && !runtime.IsSimulationLive) return;

		if (!_meshHooked)
		{
			// Hooking happens once: the lists are read from the command line, the label is chosen,
			// and chat is routed to HearMesh.
			_meshHooked = true;
			_meshPeople = ListFlag(MeshFlag);
			_meshBodies = ListFlag(BodiesFlag);
			_who = LaunchOptions.Mode == AppMode.Server ? "host" : LaunchOptions.PlayerName;
			session.ChatReceived += (_, text) => HearMesh(text);
			GD.Print($"[scenario] {_who} joins a mesh of {string.Join(',', _meshPeople)}; bodies {string.Join(',', _meshBodies)}");
		}

		// Only the authority supplies timber, but every instance pins its body on every call.
		if (session.IsAuthority) SupplyTimber(session);
		PinBody(session);
		_meshClock += delta;

		// In leave-watching mode the announce and step logic is skipped entirely.
		if (_meshWatchingLeave)
		{
			WatchLeaver(session);
			return;
		}

		// The announce goes out every couple of seconds rather than once.
		_meshAnnounceIn -= delta;
		if (_meshAnnounceIn <= 0)
		{
			_meshAnnounceIn = 2.0;
			session.SendChat($"mesh {_who} {_meshPhase}");
		}

		if (!_meshWorking)
		{
			// This is a barrier: work starts only when every listed name has announced this phase
			// or a later one. With an empty list, All is true and work starts at once.
			if (!_meshPeople.All(p => _meshHeard.TryGetValue(p, out int step) && step >= _meshPhase)) return;
			_meshWorking = true;
			_meshClock = 0;
			GD.Print($"[scenario] {_who} is in step {_meshPhase} ({PhaseNames[_meshPhase]}) with everyone");
		}

		// Step runs on each call until it reports done.
		if (!Step(session, delta)) return;
		_meshPhase++;
		_meshWorking = false;
		// Zeroing the announce timer sends the new phase on the next call instead of up to two
		// seconds later.
		_meshAnnounceIn = 0;
		_meshClock = 0;
		_meshRetryIn = 0;
		EnterStep(session);
	}

	private void HearMesh(string text)
	{
		// "mesh alice 3". Anything else is somebody else's words.
		string[] words = text.Split(' ');
		// Only lines of exactly three words, beginning with "mesh" and ending in an integer, are
		// taken.
		if (words.Length != 3 || words[0] != "mesh" || !int.TryParse(words[2], out int step)) return;

		// The highest step heard is kept per name, with -1 when unknown. If 3 arrives and then a
		// late 2, the entry stays 3.
		_meshHeard[words[1]] = Math.Max(_meshHeard.GetValueOrDefault(words[1], -1), step);
	}
}
