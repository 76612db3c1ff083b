/*
 * Console commands that place building pieces and vehicles beside a player, hand out building
 * kits, refit players, and repair, remove, wreck, board, drive, cloak, lift and list vehicles.
 * Each handler reads GameSession.Current and returns one reply string. Most refuse without a host,
 * because placing and changing things goes through the host-side Server methods of the building
 * and vehicle fields. Fix, remove and wreck share PickVehicleId to choose their target. Board,
 * engine, cloak and the client side of lift hand the work to VehicleSelf with a player controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Server;

public sealed partial class ConsoleCommands
{
	/// <summary>
	/// Places a buildable item 3 m ahead of the host's default player, turned to its model yaw and
	/// set on the terrain height.
	/// </summary>
	private static string BuildCmd(string[] args)
	{
		if (args.Length == 0) return "Usage: build <piece>";
		var host = GameSession.Current?.Host;
		if (host is null || GameSession.Current?.Buildings is not { } field)
			return "Building is the host's to do, in a running world.";
		var prefab = args[0].ToLowerInvariant();
		if (!ItemDatabase.Has(prefab) || !ItemDatabase.Get(prefab).IsBuildable)
			return $"'{prefab}' is not something that can be built.";
		if (DefaultPlayer(host)?.Body3D is not PlayerController pc) return "No player to build beside.";
		// Forward from the yaw: a yaw of 0 gives (0, 0, -1), the negative Z direction.
		var forward = new Vector3(-Mathf.Sin(pc.ModelYaw), 0f, -Mathf.Cos(pc.ModelYaw));
		var spot = pc.GlobalPosition + forward * 3f;
		// Without a runtime to ask, the spot keeps the player's own height.
		spot.Y = GameSession.Current?.Runtime?.HeightAt((float)spot.X, (float)spot.Z) ?? spot.Y;
		var record = field.ServerPlace(prefab, spot, pc.ModelYaw, 0);
		// A record id of zero or less counts as failure. The record is read back so the reply
		// shows the stored position, not the requested one.
		if (record <= 0 || !field.TryGetRecord(record, out var built))
			return "Could not build there.";
		return $"Built {ItemDatabase.Get(prefab).DisplayName} at ({built.Position.X:0}, {built.Position.Z:0}).";
	}

	/// <summary>
	/// Completes only the first argument, offering buildable item ids that start with the typed
	/// prefix, ignoring case.
	/// </summary>
	private static IEnumerable<string> CompleteBuild(string[] args, int argIndex, string prefix)
	{
		if (argIndex != 0) return Array.Empty<string>();
		return ItemDatabase.All.Where(i => i.IsBuildable).Select(i => i.Id)
			.Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Picks a vehicle in order of precedence: a number at index at, then the vehicle of the seat
	/// pc sits in, then the record nearest body by squared distance. A number that matches no
	/// record yields null rather than falling through. Text that is not a number does fall through.
	/// An empty field also gives null, since FirstOrDefault over long? returns null.
	/// </summary>
	private static long? PickVehicleId(string[] args, int at, VehicleField field, Node3D? body, PlayerController? pc = null)
	{
		if (args.Length > at && long.TryParse(args[at], out var id))
			return field.AllRecords.Any(r => r.Id == id) ? id : null;
		if (pc?.CurrentSeat?.Vehicle is { } mine) return mine.VehicleId;
		if (body is not null)
		{
			return field.AllRecords.OrderBy(r => field.PositionOf(r).DistanceSquaredTo(body.GlobalPosition))
				.Select(r => (long?)r.Id).FirstOrDefault();
		}
		return null;
	}

	private static string SpawnVehicleCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var field = session.Vehicles;
		if (session.Host is not { } host) return "Vehicles are the host's to place; a client can only 'board', 'engine', 'cloak' and 'lift'.";
		var player = DefaultPlayer(host);
		if (player?.Body3D is not { } body) return "No player to place it beside.";

		// The type is the first argument, at any position, that names a spec.
		var type = args.FirstOrDefault(a => VehicleSpec.Has(a));
		// An unknown first word is rejected unless it is "wreck", an @ placement or a number. In
		// those cases the type falls back to wren6, so "500" alone drops a wren6 from 500 m.
		if (type is null && args.Length > 0 && !args[0].Equals("wreck", StringComparison.OrdinalIgnoreCase)
			&& !args[0].StartsWith('@') && !float.TryParse(args[0], System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out _))
			return $"Unknown vehicle type '{args[0]}'. Use an id ({string.Join(", ", VehicleSpec.All.Keys)}).";
		type ??= "wren6";
		var wreck = args.Any(a => a.Equals("wreck", StringComparison.OrdinalIgnoreCase));
		var spec = VehicleSpec.Get(type);
		// Cars and boats get a shorter search and a smaller clearance sphere below.
		var ground = spec.Kind is "car" or "boat";

		var pc = body as PlayerController;
		// The view is flattened onto the ground plane and normalised, so any search below stays
		// level.
		var view = pc is not null ? pc.ViewDirection : -body.GlobalBasis.Z;
		var forward = new Vector3(view.X, 0, view.Z).Normalized();

		// A positive number among the arguments is a height (at most 2000 m) to drop the vehicle from.
		var drop = args.Select(a => float.TryParse(a, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0f).FirstOrDefault(h => h > 0f);
		// Dropped runs only after a vehicle is placed, and adds a suffix only when the field
		// accepts the drop. Being a local function, it reads drop when called, so the 2000 m clamp
		// below still applies. For example, 5000 becomes 2000.
		string Dropped(Vehicle v) => drop > 0f && field.ServerDrop(v.VehicleId, drop)
			? $", dropped from {drop:0} m" : string.Empty;
		drop = Mathf.Min(drop, 2000f);

		// `@x,z[,bearing]` places it at those coordinates on the ground. The optional bearing is in degrees.
		if (args.FirstOrDefault(a => a.StartsWith('@')) is { } at)
		{
			// Each comma-separated part is parsed on its own, and unreadable parts become 0. So
			// "@12,abc" places the vehicle at x 12, z 0.
			var xz = new List<float>();
			xz.AddRange(at[1..].Split(',').Select(v => float.TryParse(v,
				System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
				out var f) ? f : 0f));
			var pos = xz.ToArray();
			// "@5" yields a single value and is refused.
			if (pos.Length < 2) return "Usage: spawn vehicle <type> [wreck] [height] @x,z[,bearing]";
			var ty = session.Runtime?.HeightAt(pos[0], pos[1]) ?? body.GlobalPosition.Y;
			// The bearing is negated and converted, so 90 degrees becomes -π/2 radians.
			var bearing = pos.Length > 2 ? -Mathf.DegToRad(pos[2]) : 0f;
			if (field.ServerPlace(type, new Vector3(pos[0], ty, pos[1]), bearing, wreck) is { } onSpot)
				return $"Placed {type} {onSpot.VehicleId} at {onSpot.GlobalPosition.Snapped(Vector3.One * 0.01f)}"
					+ $"{Dropped(onSpot)}.";
			return $"Could not place a {type}.";
		}
		// A floating vehicle goes to the first spot ahead where its middle and both ends are afloat.
		if (spec.Floats && session.Runtime is { } customSeaRuntime)
		{
			// The bearing points the vehicle's negative Z along forward. Forward (0, 0, -1) gives
			// atan2(0, 1) = 0.
			var bearing = (float)Mathf.Atan2(-forward.X, -forward.Z);
			const float reach = 160f, step = 2f, wingSpan = 4.5f;
			// Tries spots from 6 m to 160 m in 2 m steps, each checked at its centre and 4.5 m
			// fore and aft. The first spot where all three checks pass gets exactly one placement
			// attempt, and the method returns whatever its outcome. If no spot passes, control
			// falls through to the ground search.
			for (var d = 6f; d <= reach; d += step)
			{
				var centre = body.GlobalPosition + forward * d;
				if (VehicleField.AfloatPose(customSeaRuntime, spec, centre, bearing) is null) continue;
				if (VehicleField.AfloatPose(customSeaRuntime, spec, centre + forward * wingSpan, bearing) is null) continue;
				if (VehicleField.AfloatPose(customSeaRuntime, spec, centre - forward * wingSpan, bearing) is null) continue;
				if (field.ServerPlace(type, centre, bearing, wreck) is { } afloat)
					return $"Placed {type} {afloat.VehicleId} afloat {d:0} m ahead{Dropped(afloat)}.";
				return $"Could not place a {type}.";
			}
		}
		// Ground search: steps of 2.5 m from 5 to 30 m for cars and boats, or from 8 to 60 m for
		// everything else.
		var space = body.GetWorld3D().DirectSpaceState;
		var ahead = ground ? 5f : 8f;
		var maxDistance = ground ? 30f : 60f;
		var spot = body.GlobalPosition + forward * ahead;
		// The clearance sphere has a radius of 1.8 m for ground vehicles, 5 m for kind "craft" and
		// 4 m otherwise.
		var radius = ground ? 1.8f : spec.Kind == "craft" ? 5f : 4f;
		var rise = ground ? 2f : 4.3f;

		var spaceCheck = new PhysicsShapeQueryParameters3D { Shape = new SphereShape3D { Radius = radius },
			CollisionMask = 2752u };
		for (var d = ahead; d <= maxDistance; d += 2.5f)
		{
			var candidate = body.GlobalPosition + forward * d;
			var surf = session.Runtime?.HeightAt((float)candidate.X, (float)candidate.Z) ?? candidate.Y;
			// The ray spans both the player's height and the terrain. With the player at Y 10 and
			// terrain at 40, it runs from 42.5 down to -5.
			var from = new Vector3(candidate.X, Mathf.Max(candidate.Y + 2.5f, surf + 2.5f), candidate.Z);
			var to = new Vector3(candidate.X, Mathf.Min(candidate.Y - 15f, surf - 5f), candidate.Z);
			var hit = PhysicsRayQueryParameters3D.Create(from, to, 577u);
			var heightResult = space.IntersectRay(hit);
			// With no ray hit, the terrain height stands in for the ground.
			var groundHeight = heightResult.Count > 0 ? ((Vector3)heightResult[Interned.Key("position")]).Y : surf;
			spaceCheck.Transform = new Transform3D(Basis.Identity, new Vector3(candidate.X, groundHeight + rise, candidate.Z));
			// The sphere is centred rise metres (2 or 4.3) above the ground. Any overlap rejects
			// the spot.
			if (space.IntersectShape(spaceCheck).Count > 0) continue;
			// The vehicle sits 5 cm above the hit point.
			spot = new Vector3(candidate.X, groundHeight + 0.05f, candidate.Z);
			break;
		}

		// If no candidate cleared, spot is still the first step ahead at the player's height.
		var airBearing = (float)Mathf.Atan2(-forward.X, -forward.Z);
		if (field.ServerPlace(type, spot, airBearing, wreck) is { } made)
			return $"Placed {type} {made.VehicleId}{(wreck ? " (wreck)" : string.Empty)}{Dropped(made)}.";
		return $"Could not place a {type}.";
	}

	// Refits a player (the host's own when none is named). Host only.
	private static string RefitCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var host = session.Host;
		if (host is null) return "Only the host can refit a player.";
		// A named player is resolved through the host; with no argument, the host's default player
		// is used.
		var player = args.Length > 0 ? host.Resolve(args[0]) : DefaultPlayer(host);
		if (player?.Body3D is not PlayerController pc || pc.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is not { } inv)
			return "No such player.";
		// The inventory's refit text becomes the first reply line.
		var lines = new List<string> { inv.ServerDebugRefit(200) };
		// A pilot's craft is repaired and fuelled as well.
		if (pc.IsPiloting && pc.CurrentSeat is { Vehicle: { } craft } && session.Vehicles.ServerFix(craft.VehicleId))
			lines.Add($"{craft.VehicleId} repaired and fuelled.");
		// When it is this machine's own player and still alive, their vitals are restored too.
		if (player.IsLocalHost && !pc.IsDead
			&& pc.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals")) is { } vitals)
		{
			vitals.Revive(1f, 1f, 1f);
			lines.Add("Vitals restored.");
		}
		return string.Join("\n", lines);
	}

	// --- Playtest: hand a player the pieces of a house, so building is a same-session thing. ---
	private static string BuildKitCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var host = session.Host;
		if (host is null) return "Only the host can spawn a building kit.";
		var drops = DropField.Current;
		if (drops is null) return "No drop field is running.";
		var player = args.Length > 0 ? host.Resolve(args[0]) : DefaultPlayer(host);
		if (player?.Body3D is not { } body) return "No such player.";

		// The three log entries and two stone entries each become separate piles.
		var kit = new List<(string, int)>
		{
			("wood_log", 20), ("wood_log", 20), ("wood_log", 20), ("stone", 30), ("stone", 30),
			("nails", 100), ("rope", 20), ("scrap_metal", 10), ("clay", 15), ("iron_ingot", 10),
			("hide", 4), ("plant_fibre", 25),
		};
		var inventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		// A hammer is added when the inventory is missing or holds none.
		if (inventory is null || inventory.CountOf("hammer") == 0)
			kit.Add(("hammer", 1));

		// Despite its name, this is the player's position, which the piles circle around.
		var forward = body.GlobalPosition;
		var dropped = 0;
		for (var i = 0; i < kit.Count; i++)
		{
			var (prefab, count) = kit[i];
			// An unknown item id is skipped but still keeps its slot on the circle.
			if (!ItemDatabase.Has(prefab)) continue;
			// Angles are spread evenly: 12 entries give 30° apart, and 13 (with the hammer) about
			// 27.7°.
			var angle = (float)(i * Math.PI * 2.0 / kit.Count);
			var ground = new Vector3(forward.X + Mathf.Cos(angle) * 2.2f, 0f, forward.Z + Mathf.Sin(angle) * 2.2f);
			// Each pile sits 0.35 m above the terrain at its point 2.2 m out, or uses the player's
			// height when there is no runtime.
			var surf = session.Runtime?.HeightAt((float)ground.X, (float)ground.Z) ?? forward.Y;
			var pos = new Vector3(ground.X, surf + 0.35f, ground.Z);
			// A small outward and upward push spreads the piles as they land.
			var velocity = new Vector3(Mathf.Cos(angle) * 0.45f, 0.9f, Mathf.Sin(angle) * 0.45f);
			// Only piles the drop field actually spawns are counted in the reply.
			if (drops.ServerSpawn(new ItemStack(prefab, count, 1f, -1, FireMode.Single), pos, velocity, Vector3.Zero) is not null)
				dropped++;
		}
		return $"Dropped {dropped} building material pile(s) around {player.DisplayName}.";
	}

	private static string FixCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var host = session.Host;
		if (host is null) return "Vehicles are the host's to repair.";
		var player = DefaultPlayer(host);
		// The target is taken from the first argument, else the seat the player occupies, else the
		// nearest vehicle.
		var id = PickVehicleId(args, 0, session.Vehicles, player?.Body3D, player?.Body3D as PlayerController);
		return id is { } fixId && session.Vehicles.ServerFix(fixId) ? $"{fixId} repaired and fuelled." : "No such vehicle.";
	}

	private static string RemoveCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var host = session.Host;
		if (host is null) return "Vehicles are the host's to remove.";
		var player = DefaultPlayer(host);
		var id = PickVehicleId(args, 0, session.Vehicles, player?.Body3D, player?.Body3D as PlayerController);
		return id is { } removeId && session.Vehicles.ServerRemove(removeId) ? $"{removeId} removed." : "No such vehicle.";
	}

	private static string WreckCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var host = session.Host;
		if (host is null) return "Vehicles are the host's to modify.";
		var player = DefaultPlayer(host);
		var id = PickVehicleId(args, 0, session.Vehicles, player?.Body3D, player?.Body3D as PlayerController);
		return id is { } wrecked && session.Vehicles.ServerWreck(wrecked)
			? $"{wrecked} written off." : "No such vehicle.";
	}

	private static string BoardCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		// Works on clients too: the local player is preferred, then the host's default player.
		var body = PlayerController.Local ?? (session.Host is { } host ? DefaultPlayer(host)?.Body3D as PlayerController : null);
		return body is null ? "No player." : VehicleSelf("board", args, session.Vehicles, body);
	}

	private static string EngineCmd()
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var body = PlayerController.Local ?? (session.Host is { } host ? DefaultPlayer(host)?.Body3D as PlayerController : null);
		return body is null ? "No player." : VehicleSelf("engine", Array.Empty<string>(), session.Vehicles, body);
	}

	private static string CloakCmd()
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var body = PlayerController.Local ?? (session.Host is { } host ? DefaultPlayer(host)?.Body3D as PlayerController : null);
		return body is null ? "No player." : VehicleSelf("cloak", Array.Empty<string>(), session.Vehicles, body);
	}

	private static string LiftCmd(string[] args)
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		// A leading "lift" word is stripped, so both "lift tilt" and "tilt" are accepted.
		var rest = args.Length > 0 && args[0].Equals("lift", StringComparison.OrdinalIgnoreCase)
			? args[1..] : args;
		if (rest.Length < 1 || rest[0].ToLowerInvariant() is not ("tilt" or "lower"))
			return "Usage: lift <tilt|lower> [id]";
		var field = session.Vehicles;
		// Without a host, the request goes through VehicleSelf for the local player.
		if (session.Host is not { } host)
		{
			return PlayerController.Local is { } body ? VehicleSelf("lift", rest, field, body) : "No player.";
		}
		var player = DefaultPlayer(host);
		var body2 = player?.Body3D;
		var button = string.Equals(rest[0], "tilt", StringComparison.OrdinalIgnoreCase) ? Car.LiftButton.Tilt : Car.LiftButton.Lower;
		// Without an id, picks the nearest record whose active vehicle is a car with a tail lift.
		// Culled records are left out, since FindActive must return a Car.
		var id = rest.Length > 1 && long.TryParse(rest[1], out var parsed) ? (long?)parsed
			: body2 is null ? null
			: field.AllRecords.Where(r => field.FindActive(r.Id) is Car { HasTailLift: true })
				.OrderBy(r => field.PositionOf(r).DistanceSquaredTo(body2.GlobalPosition)).Select(r => (long?)r.Id).FirstOrDefault();
		// A null outcome from the field counts as no truck found.
		return id is { } lifted && field.ServerPressLift(lifted, button) is { } outcome
			? $"{lifted}: tail lift {outcome}." : "No truck with a tail lift.";
	}

	private static string VehicleListCmd()
	{
		var session = GameSession.Current;
		if (session is null) return "No world is running.";
		var field = session.Vehicles;
		if (field.TotalCount == 0) return "No vehicles in this session yet. 'wrecks' lists crash sites nearby.";
		var host = session.Host;
		var body = host is null ? null : DefaultPlayer(host)?.Body3D;
		// One line per record. A record counts as active only when FindActive returns a live
		// vehicle.
		return string.Join('\n', field.AllRecords.Select(r =>
		{
			var live = field.FindActive(r.Id);
			var position = field.PositionOf(r);
			// Distance appears only when a host player exists, so clients see none.
			var distance = body is not null ? $" {position.DistanceTo(body.GlobalPosition):0} m" : string.Empty;
			var state = live != null ? "active" : "culled";
			// Facing is the live vehicle's negative basis Z, shown on the ground plane.
			var facing = live is not null ? $" facing ({-live.GlobalBasis.Z.X:0.00}, {-live.GlobalBasis.Z.Z:0.00})" : string.Empty;
			// Who pilots it, how many seats are taken and which peer controls it.
			var pilotShown = live != null ? $" pilot {live.Pilot?.Name ?? (StringName)"-"}  " +
				$"riders {live.Seats.Count(s => !s.IsFree)}  ctrl {live.ControllerPeer}" : " [culled]";
			return $"{r.Id}  {r.SpecId} [{state}]  at ({position.X:0.0}, {position.Y:0.0}, {position.Z:0.0}){facing}" +
				$"  stage {r.Stage}/{r.Spec.Stages.Count}  fuel {r.Fuel:0} L  " +
				$"health {r.Health * 100f:0}% {pilotShown}{distance}";
		}));
	}
}
