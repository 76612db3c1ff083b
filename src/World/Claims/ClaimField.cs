/*
 * Keeps land-claim totems on the host and mirrors them to every peer. The host holds authoritative
 * ClaimRecords keyed by building piece id and persists them through ClaimStore. Each recipient
 * gets its own ClientClaim view with owner and permitted flags worked out for that player: remote
 * peers by RPC, and a listen host by a direct write into its local mirror. Battery charge is kept
 * as normalized life per slot plus a UTC stamp, and mutations call AdvancePower first so elapsed
 * drain is settled before the stamp moves. Client requests go through the Request methods, which
 * run the matching Server method on the host or RPC it to peer 1. On world load, MatchRestored
 * (which loads the store on first use) runs for each restored totem and FinishRestore runs after
 * them; the static rule helpers serve both host checks and client ghost previews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Audio;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Claims;

/// <summary>
/// Land claims (totems) with BATTERY POWER: each totem holds up to 2 Battery items.
///
/// Power (WORLD-CLOCK):
///   one Battery = 7 days of real time, 50% = 3.5 days. Stored per slot as normalized
///   "battery life": 1.0 = full battery, 0.5 = half, 0 = dead. A per-claim LastPowerUtc
///   timestamp is the clock both batteries drain against (slot 0 first, then slot 1).
///   A connected solar panel that has sun pauses the clock.
///
/// Server is authoritative: registers claims, persists them, stamps LastPowerUtc on every
/// authoritative event (install/remove/connect/periodic tick). "Powered" is DERIVED on every
/// peer from (LastPowerUtc + stored battery life) vs the clock — so:
///   * offline raiders never see extra runtime — it's real time,
///   * the host only needs a slow 30 s safety tick for battery depletion.
/// </summary>
public sealed partial class ClaimField : Node
{
	/// <summary>
	/// Set in _Ready and cleared in _ExitTree only while it still points at this node, so a newer
	/// instance that has already registered is not wiped.
	/// </summary>
	public static ClaimField? Current { get; private set; }

	public const string NodeName = "Claims";
	public const string TotemItemId = "land_totem";
	public const string BatteryItemId = "battery";
	public const int MaxBatterySlots = 2;
	/// <summary>One battery = this many seconds of power (7 days).</summary>
	public const double BatteryLifeSeconds = 604800.0;
	/// <summary>Seconds in a day of the real-time battery clock.</summary>
	public const double SecondsPerDay = 86400.0;

	/// <summary>
	/// Radius of every newly registered or unmatched claim, and the radius assumed for the totem
	/// being placed in overlap checks.
	/// </summary>
	public const float DefaultRadius = 30f;
	/// <summary>
	/// Claims are vertical cylinders: Contains accepts points up to this far above or below the
	/// totem.
	/// </summary>
	public const float VerticalHalfHeight = 40f;
	public const float InteractReach = 4f;

	/// <summary>
	/// Largest distance, in metres, between a saved claim position and a restored totem piece that
	/// still counts as the same totem.
	/// </summary>
	private const float MatchTolerance = 0.35f;
	/// <summary>
	/// Minimum gap between two notices to the same peer; notices inside the gap are dropped, not
	/// queued.
	/// </summary>
	private const ulong NoticeCooldownMs = 750;
	private const double PowerCheckInterval = 30.0; // slow safety tick: battery depletion only

	/// <summary>
	/// Cable reach checked when connecting; FinishRestore allows 20.5 m when re-linking saved
	/// cables.
	/// </summary>
	public const float MaxSolarCableReach = 20f;

	/// <summary>
	/// One material shared by every cable mesh, created on first use.
	/// </summary>
	private static StandardMaterial3D? _cableMaterial;

	public required GameSession Session { get; init; }
	public bool IsAuthority => Session.IsAuthority;

	public event Action? Changed;
	public event Action<string>? Notice;

	public IReadOnlyCollection<ClientClaim> ClientClaims => _clientClaims.Values;

	/// <summary>
	/// Authoritative claims keyed by totem piece id; only filled on the authority.
	/// </summary>
	private readonly Dictionary<int, ClaimRecord> _claims = new();
	/// <summary>
	/// Stored claims read from disk that have not yet been paired with a restored totem piece;
	/// emptied by FinishRestore.
	/// </summary>
	private readonly List<StoredClaim> _pendingRestored = new();
	/// <summary>
	/// The per-peer view every process renders and checks locally, including the host through
	/// SyncLocalHostMirror.
	/// </summary>
	private readonly Dictionary<int, ClientClaim> _clientClaims = new();
	private readonly Dictionary<int, ClaimBoundaryRing> _boundaryRings = new();
	private readonly Dictionary<int, MeshInstance3D> _solarCables = new();
	/// <summary>
	/// Last notice time per peer in engine milliseconds, used by SendNotice's cooldown.
	/// </summary>
	private readonly Dictionary<long, ulong> _lastNoticeMs = new();
	private ClaimStore? _store;
	private bool _loaded;
	/// <summary>
	/// Seconds left until the next battery safety tick in _Process.
	/// </summary>
	private double _powerCheckIn = PowerCheckInterval;

	/// <summary>
	/// The host calls the server path with its own peer id; a client sends an RPC to peer 1, the
	/// server, which re-runs every check.
	/// </summary>
	public void RequestConnectSolar(int totemPieceId, int panelPieceId)
	{
		if (IsAuthority)
		{
			ServerConnectSolar(Multiplayer.GetUniqueId(), totemPieceId, panelPieceId);
		}
		else
		{
			RpcId(1, MethodName.SubmitConnectSolar, totemPieceId, panelPieceId);
		}
	}

	public void RequestDisconnectSolar(int totemPieceId)
	{
		if (IsAuthority)
		{
			ServerDisconnectSolar(Multiplayer.GetUniqueId(), totemPieceId);
		}
		else
		{
			RpcId(1, MethodName.SubmitDisconnectSolar, totemPieceId);
		}
	}

	/// <summary>
	/// Checks, in order: the claim exists, the sender is allowed on it, the panel exists, it is
	/// within 20 m, and it is not linked to a different totem. Relinking the same panel to the same
	/// totem passes. SolarPowered starts false; only ServerApplySolar turns it on.
	/// </summary>
	public bool ServerConnectSolar(long senderPeer, int totemPieceId, int panelPieceId)
	{
		if (!IsAuthority || !_claims.TryGetValue(totemPieceId, out var claim))
		{
			return false;
		}
		string? playerId = PlayerIdOf(senderPeer);
		if (!claim.Allows(playerId))
		{
			SendNotice(senderPeer, "You do not have permission on this Land Totem.");
			return false;
		}
		var build = BuildField.Current;
		if (build == null || !build.TryGetSolarPanel(panelPieceId, out var panel))
		{
			SendNotice(senderPeer, "Solar Panel not found.");
			return false;
		}
		double dist = panel.Position.DistanceTo(claim.Position);
		if (dist > MaxSolarCableReach)
		{
			SendNotice(senderPeer, $"Solar Panel is too far ({dist:0.0} m; max {MaxSolarCableReach:0} m).");
			return false;
		}
		var owner = FindClaimLinkedToPanel(panelPieceId);
		if (owner != null && owner.PieceId != totemPieceId)
		{
			SendNotice(senderPeer, "That Solar Panel is already connected to another Land Totem.");
			return false;
		}

		claim.SolarPanelPieceId = panelPieceId;
		claim.SolarPanelPos = panel.Position;
		claim.SolarPowered = false;
		Save();
		BroadcastClaim(claim);
		Sfx.Play(SfxCue.Place, claim.Position + Vector3.Up * 0.9f, -4f);
		SendNotice(senderPeer, $"Connected Solar Panel cable ({dist:0.0} m).");
		return true;
	}

	public bool ServerDisconnectSolar(long senderPeer, int totemPieceId)
	{
		if (!IsAuthority || !_claims.TryGetValue(totemPieceId, out var claim))
		{
			return false;
		}
		string? playerId = PlayerIdOf(senderPeer);
		if (!claim.Allows(playerId))
		{
			SendNotice(senderPeer, "You do not have permission on this Land Totem.");
			return false;
		}
		// Nothing is linked when there is neither a panel id nor a saved panel position, so there
		// is nothing to disconnect.
		if (claim.SolarPanelPieceId == 0 && !claim.SolarPanelPos.HasValue)
		{
			return false;
		}

		double now = UtcNow();
		// Settles drain (or, while solar-powered, only the stamp) up to now before the solar flag
		// is cleared, so the time already passed is charged under the old state.
		AdvancePower(claim, now);
		claim.SolarPanelPieceId = 0;
		claim.SolarPanelPos = null;
		claim.SolarPowered = false;
		claim.LastPowerUtc = now;

		Save();
		BroadcastClaim(claim);
		SendNotice(senderPeer, "Disconnected Solar Panel cable.");
		return true;
	}

	/// <summary>
	/// Runs when a panel piece is destroyed; it needs no permission check and sends no notice, but
	/// it unlinks the panel the same way a disconnect does.
	/// </summary>
	public void ServerSolarPanelRemoved(int panelPieceId)
	{
		if (!IsAuthority)
		{
			return;
		}
		var claim = FindClaimLinkedToPanel(panelPieceId);
		if (claim == null)
		{
			return;
		}

		double now = UtcNow();
		AdvancePower(claim, now);
		claim.SolarPanelPieceId = 0;
		claim.SolarPanelPos = null;
		claim.SolarPowered = false;
		claim.LastPowerUtc = now;

		Save();
		BroadcastClaim(claim);
	}

	/// <summary>
	/// While in sun the stamp keeps moving to now, so the batteries do not drain. When the sun is
	/// lost the stamp restarts at now, so the sunny stretch is never charged. Saving and
	/// broadcasting happen only when the solar state flips or the caller reports a battery change;
	/// repeated sunny calls only restamp.
	/// </summary>
	public void ServerApplySolar(ClaimRecord claim, bool hasSun, bool batteriesChanged)
	{
		if (!IsAuthority)
		{
			return;
		}

		double now = UtcNow();
		bool was = claim.SolarPowered;
		if (hasSun)
		{
			claim.LastPowerUtc = now;
		}
		else if (was)
		{
			// Sun just went dark: the battery clock restarts from now.
			claim.LastPowerUtc = now;
		}
		claim.SolarPowered = hasSun;

		if (was != hasSun || batteriesChanged)
		{
			Save();
			BroadcastClaim(claim);
		}
	}

	/// <summary>
	/// The cable node for a totem is created once and reused; its mesh is rebuilt on every claim
	/// update so a moved panel or totem redraws. Headless processes draw nothing.
	/// </summary>
	private void UpdateSolarCable(ClientClaim claim)
	{
		if (LaunchOptions.Headless)
		{
			return;
		}
		if (!claim.HasSolarCable)
		{
			RemoveSolarCable(claim.PieceId);
			return;
		}

		// The cable runs from 0.45 m above the panel to 1.05 m above the totem base.
		Godot.Vector3 panelPos = claim.SolarPanelPos + new Vector3(0, 0.45f, 0);
		Godot.Vector3 totemPos = claim.Position + new Vector3(0, 1.05f, 0);

		if (!_solarCables.TryGetValue(claim.PieceId, out var cableMesh) || !GodotObject.IsInstanceValid(cableMesh))
		{
			_cableMaterial ??= new StandardMaterial3D
			{
				AlbedoColor = new Color(0.1f, 0.11f, 0.12f, 1f),
				Roughness = 0.72f,
				Metallic = 0.08f,
			};
			cableMesh = new MeshInstance3D
			{
				Name = $"SolarCable_{claim.PieceId}",
				MaterialOverride = _cableMaterial,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
			};
			AddChild(cableMesh);
			_solarCables[claim.PieceId] = cableMesh;
		}

		cableMesh.Mesh = BuildCableMesh(panelPos, totemPos, 14, 0.018f);
	}

	private void RemoveSolarCable(int totemPieceId)
	{
		if (_solarCables.Remove(totemPieceId, out var mesh) && GodotObject.IsInstanceValid(mesh))
		{
			mesh.QueueFree();
		}
	}

	private void ClearSolarCables()
	{
		foreach (var mesh in _solarCables.Values)
		{
			if (GodotObject.IsInstanceValid(mesh))
			{
				mesh.QueueFree();
			}
		}
		_solarCables.Clear();
	}

	/// <summary>Sagging six-sided tube from <paramref name="start"/> to <paramref name="end"/>; the sag grows with the length.</summary>
	internal static ArrayMesh BuildCableMesh(Vector3 start, Vector3 end, int segments = 14, float radius = 0.018f)
	{
		const int sides = 6;
		// Sag is 6% of the length, clamped to 0.12–1.15 m. A 10 m cable sags 0.6 m; a 2 m cable
		// still sags 0.12 m; a 25 m cable is held at 1.15 m.
		float sag = Godot.Mathf.Clamp((float)start.DistanceTo(end) * 0.06f, 0.12f, 1.15f);
		var points = new Vector3[segments + 1];
		for (int i = 0; i <= segments; i++)
		{
			float t = (float)i / segments;
			Vector3 point = start.Lerp(end, t);
			// The parabola 4·sag·t·(1−t) is zero at both ends and drops by exactly sag at the
			// midpoint (t = 0.5 gives 4·0.25 = 1).
			point.Y -= 4f * sag * t * (1f - t);
			points[i] = point;
		}

		var tool = new SurfaceTool();
		tool.Begin(Mesh.PrimitiveType.Triangles);

		var rings = new Vector3[segments + 1][];
		// Each ring is built around the local direction of the cable. The end points use one-sided
		// differences, inner points use central differences, and segments must be at least 1
		// because points[1] is read.
		for (int i = 0; i <= segments; i++)
		{
			Vector3 tangent;
			if (i == 0)
			{
				tangent = (points[1] - points[0]).Normalized();
			}
			else if (i == segments)
			{
				tangent = (points[i] - points[i - 1]).Normalized();
			}
			else
			{
				tangent = (points[i + 1] - points[i - 1]).Normalized();
			}
			// A zero-length cable (start equal to end) has no direction; Forward keeps the cross
			// products below finite.
			if (tangent.LengthSquared() < 1e-6f)
			{
				tangent = Vector3.Forward;
			}

			// Crossing with Up would give a zero vector for a near-vertical tangent, so Right is
			// used as the reference there.
			Vector3 reference = MathF.Abs((float)tangent.Y) > 0.95f ? Vector3.Right : Vector3.Up;
			Vector3 side = tangent.Cross(reference).Normalized();
			Vector3 up = side.Cross(tangent).Normalized();

			rings[i] = new Vector3[sides];
			for (int k = 0; k < sides; k++)
			{
				float angle = (float)(k * Math.Tau / sides);
				// Six points evenly spaced, 60° apart, on a circle of the given radius in the
				// plane perpendicular to the tangent.
				rings[i][k] = points[i] + (side * MathF.Cos(angle) + up * MathF.Sin(angle)) * radius;
			}
		}

		// Each pair of neighbouring rings is stitched into quads, two triangles each, with the
		// same winding everywhere; the tube ends are left open.
		for (int i = 0; i < segments; i++)
		{
			for (int k = 0; k < sides; k++)
			{
				int next = (k + 1) % sides;
				Vector3 a = rings[i][k];
				Vector3 b = rings[i][next];
				Vector3 c = rings[i + 1][k];
				Vector3 d = rings[i + 1][next];
				tool.AddVertex(a);
				tool.AddVertex(c);
				tool.AddVertex(d);
				tool.AddVertex(a);
				tool.AddVertex(d);
				tool.AddVertex(b);
			}
		}

		tool.GenerateNormals();
		return tool.Commit();
	}

	public override void _Ready()
	{
		Current = this;
	}

	public override void _ExitTree()
	{
		// Saves before the mirror visuals are freed, so leaving the scene writes the latest
		// drained battery values.
		Save();
		ClearBoundaryRings();
		ClearSolarCables();
		if (Current == this)
		{
			Current = null;
		}
	}

	/// <summary>
	/// Only claims holding charge are advanced. A mid-drain change is not broadcast, because peers
	/// get the same value from the older stamp and values: burn is linear and runs slot 0 first. A
	/// broadcast goes out only when both slots reach empty, so peers flip to unpowered from a
	/// pushed state.
	/// </summary>
	public override void _Process(double delta)
	{
		if (!IsAuthority || _claims.Count == 0)
		{
			return;
		}

		_powerCheckIn -= delta;
		if (_powerCheckIn > 0.0)
		{
			return;
		}
		_powerCheckIn = PowerCheckInterval;

		double now = UtcNow();
		bool changed = false;
		foreach (var claim in _claims.Values)
		{
			if ((claim.Batteries[0] > 1e-6f || claim.Batteries[1] > 1e-6f)
				&& AdvancePower(claim, now))
			{
				changed = true;
				if (!(claim.Batteries[0] > 1e-6f || claim.Batteries[1] > 1e-6f))
				{
					BroadcastClaim(claim);
				}
			}
		}

		if (changed)
		{
			Save();
		}
	}

	public static bool IsTotem(string itemId) => string.Equals(itemId, TotemItemId, StringComparison.Ordinal);

	public static bool IsBattery(string itemId) => string.Equals(itemId, BatteryItemId, StringComparison.Ordinal);

	/// <summary>UTC clock (seconds) all battery drain is read against.</summary>
	public static double UtcNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

	/// <summary>
	/// Linear burn of both slots (slot 0 first, then slot 1) from <paramref name="stampUtc"/> to
	/// <paramref name="nowUtc"/>. Returns the remaining life per slot, the seconds of power left,
	/// and whether any power is left.
	/// </summary>
	public static (float? Slot0, float? Slot1, double Budget, bool Powered) SamplePower(
		float? slot0, float? slot1, double stampUtc, double nowUtc)
	{
		// Null means an empty slot, and it stays null; a present value is clamped to 0–1 before
		// burning.
		float? a = slot0 == null ? null : Godot.Mathf.Clamp(slot0.Value, 0f, 1f);
		float? b = slot1 == null ? null : Godot.Mathf.Clamp(slot1.Value, 0f, 1f);
		// A stamp of 0 or less, or a clock at or before the stamp, burns nothing. Example: slot0
		// 0.3, slot1 1.0, three days elapsed: burn = 259200/604800 ≈ 0.4286. Slot 0 empties and
		// leaves ≈ 0.1286, so slot 1 ends at ≈ 0.8714.
		if (stampUtc > 0 && nowUtc > stampUtc)
		{
			double burn = (nowUtc - stampUtc) / BatteryLifeSeconds;
			if (a != null && a.Value > 0f)
			{
				if (a.Value >= burn)
				{
					a = (float)(a.Value - burn);
					burn = 0;
				}
				else
				{
					burn -= a.Value;
					a = 0f;
				}
			}
			if (burn > 0 && b != null && b.Value > 0f)
			{
				b = b.Value >= burn ? (float)(b.Value - burn) : 0f;
			}
		}

		// Budget is the normalized sum. The returned Budget is that sum in seconds: 0.8714 ×
		// 604800 ≈ 527040 s, about 6.1 days. Powered needs more than 1e-6 of normalized life.
		double budget = (a ?? 0f) + (b ?? 0f);
		double power = budget * BatteryLifeSeconds;
		return (a, b, power, budget > 1e-6);
	}

	/// <summary>
	/// Drains the claim's batteries up to <paramref name="nowUtc"/> and restamps its clock.
	/// A solar-powered claim only restamps. Returns whether a slot value changed.
	/// </summary>
	public static bool AdvancePower(ClaimRecord claim, double nowUtc)
	{
		// A claim with no stamp only gets one, so the first call never drains.
		if (claim.LastPowerUtc <= 0)
		{
			claim.LastPowerUtc = nowUtc;
			return false;
		}
		// Equal or earlier clocks, for example after a wall-clock step backwards, change nothing
		// and leave the later stamp in place.
		if (nowUtc <= claim.LastPowerUtc)
		{
			return false;
		}
		if (claim.SolarPowered)
		{
			claim.LastPowerUtc = nowUtc;
			return false;
		}

		var (a, b, _, _) = SamplePower(claim.Batteries[0], claim.Batteries[1], claim.LastPowerUtc, nowUtc);
		bool changed = a != claim.Batteries[0] || b != claim.Batteries[1];
		claim.Batteries[0] = a;
		claim.Batteries[1] = b;
		claim.LastPowerUtc = nowUtc;
		return changed;
	}

	/// <summary>
	/// Rounds up to whole minutes and shows only the two largest units. 90061 s becomes 1502
	/// minutes = 1 d, 62 min → "1d 1h"; the 2 leftover minutes are not shown. Any positive amount
	/// under a minute shows "1m".
	/// </summary>
	public static string FormatDuration(double seconds)
	{
		if (seconds <= 0)
		{
			return "0m";
		}

		int totalMinutes = (int)Math.Ceiling(seconds / 60.0);
		int days = totalMinutes / 1440;
		int hours = (totalMinutes % 1440) / 60;
		int minutes = totalMinutes % 60;

		if (days > 0)
		{
			return hours > 0 ? $"{days}d {hours}h" : $"{days}d";
		}

		if (hours > 0)
		{
			return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
		}

		return $"{Math.Max(1, minutes)}m";
	}

	/// <summary>
	/// Horizontal distance is checked in X/Z only, both bounds inclusive, with doubles to keep
	/// precision at large world coordinates.
	/// </summary>
	public static bool Contains(Vector3 totemPos, float radius, Vector3 point)
	{
		double dx = point.X - totemPos.X;
		double dz = point.Z - totemPos.Z;
		double dy = Math.Abs(point.Y - totemPos.Y);
		return (dx * dx + dz * dz) <= (double)radius * radius && dy <= VerticalHalfHeight;
	}

	/// <summary>Nearest powered claim at <paramref name="at"/> that is not permitted for <paramref name="playerId"/>.</summary>
	public static ClaimRecord? FindBlocker(IEnumerable<ClaimRecord> claims, Vector3 at, string? playerId, double nowUtc)
	{
		foreach (var claim in claims)
		{
			if (!claim.IsPoweredAt(nowUtc) || !Contains(claim.Position, claim.Radius, at))
			{
				continue;
			}
			if (!claim.Allows(playerId))
			{
				return claim;
			}
		}
		return null;
	}

	/// <summary>
	/// The island a world position belongs to — the key whose one-totem cap
	/// a placement is measured against — plus a player-facing display name.
	/// A continent (real or the single mainland) is one island
	/// ("continent:&lt;id&gt;" / "continent:mainland"); when the world has no
	/// continent around the point, the nearest region site keeps the
	/// cap per island ("island:&lt;index&gt;"). Pure: identical on host and client.
	/// </summary>
	public static (string IslandKey, string IslandName) IslandKeyAt(TerrainField? field, Vector3 at)
	{
		if (field == null)
		{
			return ("world", "this island");
		}

		var continents = field.Continents;
		if (continents != null)
		{
			// With a continent map present, every point belongs to some continent; the code does
			// not fall back to regions.
			var home = continents.Nearest((float)at.X, (float)at.Z);
			string name = string.IsNullOrEmpty(home.Name)
				? Regions.NameOf(home.Region) : home.Name;
			return ($"continent:{home.Id}", name);
		}

		if (field.Preset.Shape == WorldPreset.LandShape.Continent)
		{
			// Despite its name, mainSq holds a radius (continent radius plus half the warp
			// amplitude) and is squared in the test. Radius 1000 and warp 200 give 1100, so points
			// with x²+z² ≤ 1,210,000 are the mainland.
			double mainSq = field.Preset.ContinentRadius
				+ field.Preset.ContinentWarpAmplitude * 0.5;
			if (at.X * at.X + at.Z * at.Z
				<= mainSq * mainSq)
			{
				return ("continent:mainland", "the mainland");
			}
		}

		var sites = field.Regions.Sites;
		if (sites.Count == 0)
		{
			return ("world", "this island");
		}

		// Distance is divided by each site's radius (at least 1), so a large site can win over a
		// nearer small one. A point 150 m from a 100 m site ranks 2.25, and 300 m from a 400 m
		// site ranks 0.5625, so the second site wins. Ties keep the earlier index.
		int nearest = 0;
		double nearestRank = double.MaxValue;
		for (int i = 0; i < sites.Count; i++)
		{
			var site = sites[i];
			double r = Math.Max(1.0, site.Radius);
			double dx = (at.X - site.X) / r;
			double dz = (at.Z - site.Z) / r;
			double rank = dx * dx + dz * dz;
			if (rank < nearestRank)
			{
				nearestRank = rank;
				nearest = i;
			}
		}

		return ($"island:{nearest}", Regions.NameOf(sites[nearest].Kind));
	}

	/// <summary>
	/// Pure totem placement rules: the optional 1-totem-per-island restriction (via
	/// <paramref name="islandOf"/>), then no overlap with a foreign powered claim
	/// (claim.Radius + <paramref name="radius"/>). Returns (Allowed, Reason).
	/// </summary>
	public static (bool Allowed, string Reason) CheckTotemPlacement(
		IEnumerable<ClaimRecord> claims, Vector3 at, float radius, string? playerId, double nowUtc,
		Func<Vector3, (string Key, string Name)>? islandOf = null)
	{
		// The one-per-island rule is skipped without an island function or a player id. islandOf
		// is called again for each owned claim's position.
		if (islandOf != null && !string.IsNullOrEmpty(playerId))
		{
			var (islandKey, islandName) = islandOf(at);
			foreach (var claim in claims)
			{
				if (claim.IsOwner(playerId!)
					&& string.Equals(islandOf(claim.Position).Key, islandKey, StringComparison.Ordinal))
				{
					return (false, "You already have a Land Totem on " + islandName + " (1 per island).");
				}
			}
		}

		// Claims the player may use, and unpowered claims, never block. Otherwise the two circles
		// may touch but not overlap: two 30 m claims need at least 60 m between centres, and only
		// within 80 m vertically.
		foreach (var claim in claims)
		{
			if (claim.Allows(playerId))
			{
				continue;
			}
			if (!claim.IsPoweredAt(nowUtc))
			{
				continue;
			}
			double dx = at.X - claim.Position.X;
			double dz = at.Z - claim.Position.Z;
			double dy = Math.Abs(at.Y - claim.Position.Y);
			double req = (double)claim.Radius + radius;
			if ((dx * dx + dz * dz) < req * req && dy <= 80)
			{
				string name = string.IsNullOrEmpty(claim.OwnerName) ? "another player" : claim.OwnerName!;
				return (false, "Too close to " + name + "'s Land Totem.");
			}
		}
		return (true, string.Empty);
	}

	/// <summary>Pure dismantle rule: only owner (or unpowered) may remove a totem.</summary>
	public static bool CheckTotemDismantle(ClaimRecord claim, string? playerId, double nowUtc)
		=> string.IsNullOrEmpty(claim.OwnerId)
		|| claim.IsOwner(playerId)
		|| !claim.IsPoweredAt(nowUtc);

	/// <summary>
	/// Returns the pending entry whose position is closest to <paramref name="position"/> within
	/// tolerance, or -1. <paramref name="tolerance"/> is a distance; the internal comparison uses
	/// squared units (no sqrt in the scan).
	/// </summary>
	public static int MatchPendingIndex(IReadOnlyList<StoredClaim> pending, Vector3 position, float tolerance = MatchTolerance)
	{
		// The starting best is the squared tolerance, so only entries inside it can win: 0.35 m
		// gives 0.1225. The test uses <=, so on a tie the later index wins.
		int bestIdx = -1;
		double bestSqDist = (double)tolerance * tolerance;
		for (int i = 0; i < pending.Count; i++)
		{
			double sqDist = pending[i].Position.DistanceSquaredTo(position);
			if (sqDist <= bestSqDist)
			{
				bestSqDist = sqDist;
				bestIdx = i;
			}
		}
		return bestIdx;
	}

	/// <summary>
	/// Resets both the live claims and the pending list, so calling it after claims were matched
	/// would drop them. The store path depends on the session's preset id and world seed.
	/// </summary>
	public void Load()
	{
		if (!IsAuthority)
		{
			return;
		}
		_store = ClaimStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
		_claims.Clear();
		_pendingRestored.Clear();
		_pendingRestored.AddRange(_store.Restored);
		_loaded = true;
	}

	/// <summary>
	/// Called for each totem piece as the world is rebuilt. The piece gets the stored data of the
	/// nearest saved claim within tolerance, and that entry is taken out of the pending list so no
	/// two pieces share it.
	/// </summary>
	public void MatchRestored(int pieceId, Vector3 position)
	{
		if (!IsAuthority)
		{
			return;
		}
		if (!_loaded)
		{
			Load();
		}

		double now = UtcNow();
		int bestIdx = MatchPendingIndex(_pendingRestored, position);
		ClaimRecord record;
		if (bestIdx >= 0)
		{
			var stored = _pendingRestored[bestIdx];
			_pendingRestored.RemoveAt(bestIdx);
			record = new ClaimRecord
			{
				PieceId = pieceId,
				Position = position,
				Radius = stored.Radius,
				OwnerId = stored.OwnerId,
				OwnerName = stored.OwnerName,
				NextSlotId = stored.Permitted.Count > 0 ? stored.Permitted.Max(p => p.SlotId) + 1 : 1,
				LastPowerUtc = stored.LastPowerUtc > 0 ? stored.LastPowerUtc : now,
				SolarPanelPos = stored.SolarPanelPos,
			};
			record.Permitted.AddRange(stored.Permitted);
			if (stored.Batteries != null)
			{
				for (int i = 0; i < MaxBatterySlots && i < stored.Batteries.Length; i++)
				{
					record.Batteries[i] = stored.Batteries[i];
				}
			}
			// Drain the batteries for the time the world was offline.
			AdvancePower(record, now);
		}
		else
		{
			// A totem with no saved match gets a fresh claim with no owner, permits or batteries
			// set.
			record = new ClaimRecord { PieceId = pieceId, Position = position, Radius = DefaultRadius, LastPowerUtc = now };
		}

		_claims[pieceId] = record;
		BroadcastClaim(record);
	}

	/// <summary>
	/// Runs after every restored totem has been matched; it links saved cables, then clears the
	/// stored claims no totem matched. The Save after it writes only live claims, so those
	/// leftovers leave the disk.
	/// </summary>
	public void FinishRestore()
	{
		if (!IsAuthority)
		{
			return;
		}

		// Re-link each saved cable to the restored panel at its saved position;
		// a panel that is gone, out of reach or already linked drops the cable.
		bool changed = false;
		var build = BuildField.Current;
		if (build != null)
		{
			foreach (var claim in _claims.Values)
			{
				if (!claim.SolarPanelPos.HasValue)
				{
					continue;
				}
				Godot.Vector3 savedPos = claim.SolarPanelPos.Value;
				// Claims that already have a panel id are linked and need no lookup.
				if (claim.SolarPanelPieceId > 0)
				{
					continue;
				}
				int panelId = build.ServerPanelNear(savedPos, 0.5f);
				// The panel must sit within 0.5 m of its saved spot, be within 20.5 m of the
				// totem, and not be taken. Claims are walked in turn, so the first claim to reach
				// a panel keeps it.
				if (panelId > 0
					&& build.TryGetSolarPanel(panelId, out var panel)
					&& panel.Position.DistanceTo(claim.Position) <= 20.5
					&& !IsPanelLinked(panelId))
				{
					claim.SolarPanelPieceId = panelId;
					claim.SolarPanelPos = panel.Position;
					BroadcastClaim(claim);
				}
				else
				{
					claim.SolarPanelPos = null;
					changed = true;
				}
			}
		}

		if (_pendingRestored.Count > 0 || changed)
		{
			_pendingRestored.Clear();
			Save();
		}
	}

	/// <summary>
	/// Does nothing before Load has created the store. Advancing each claim first means the saved
	/// battery values and stamps belong to the same moment. Panel ids and the sun flag are not
	/// written, only the panel position.
	/// </summary>
	public void Save()
	{
		if (!IsAuthority || _store == null)
		{
			return;
		}

		double now = UtcNow();
		foreach (var claim in _claims.Values)
		{
			AdvancePower(claim, now);
		}

		_store.Save(
			from claim in _claims.Values
			select new StoredClaim(
				claim.Position,
				claim.Radius,
				claim.OwnerId,
				claim.OwnerName,
				claim.Permitted.ToArray(),
				new float?[] { claim.Batteries[0], claim.Batteries[1] },
				claim.LastPowerUtc,
				claim.SolarPanelPos));
	}

	// ------------------------------------------------------------------
	// Authority checks
	// ------------------------------------------------------------------

	public bool CanAct(Vector3 at, long peer, out string reason, bool notify = true)
	{
		reason = string.Empty;
		// Clients and peer ids of 0 or less always pass here; only the authority's answer for a
		// real peer is binding.
		if (!IsAuthority || peer <= 0 || _claims.Count == 0)
		{
			return true;
		}

		string? playerId = PlayerIdOf(peer);
		var blocker = FindBlocker(_claims.Values, at, playerId, UtcNow());
		if (blocker == null)
		{
			return true;
		}

		string who = string.IsNullOrEmpty(blocker.OwnerName) ? "another player" : blocker.OwnerName!;
		reason = "Claimed by " + who + ".";
		if (notify)
		{
			SendNotice(peer, reason);
		}
		return false;
	}

	/// <summary>
	/// Runs the general build check first; only totems then face the island and overlap rules,
	/// which are skipped while no claims exist at all.
	/// </summary>
	public bool CanPlace(Vector3 at, string itemId, long peer, out string reason, bool notify = true)
	{
		if (!CanAct(at, peer, out reason, notify))
		{
			return false;
		}

		if (!IsTotem(itemId) || !IsAuthority || peer <= 0 || _claims.Count == 0)
		{
			return true;
		}

		string? playerId = PlayerIdOf(peer);
		var terrain = Session.Runtime?.Field;
		var (allowed, deny) = CheckTotemPlacement(
			_claims.Values, at, DefaultRadius, playerId, UtcNow(),
			pos => IslandKeyAt(terrain, pos));
		if (allowed)
		{
			return true;
		}

		reason = deny;
		if (notify)
		{
			SendNotice(peer, reason);
		}
		return false;
	}

	public bool CanDismantlePiece(int pieceId, Vector3 at, long peer, out string reason, bool notify = true)
	{
		reason = string.Empty;
		if (!IsAuthority || peer <= 0)
		{
			return true;
		}

		// A totem piece is judged only by the dismantle rule, so its owner can remove it inside
		// their own ward. Other pieces fall back to the ward check at their position.
		if (_claims.TryGetValue(pieceId, out var claim))
		{
			string? playerId = PlayerIdOf(peer);
			if (!CheckTotemDismantle(claim, playerId, UtcNow()))
			{
				string who = string.IsNullOrEmpty(claim.OwnerName) ? "the owner" : claim.OwnerName!;
				reason = "Only " + who + " can dismantle this Land Totem.";
				if (notify)
				{
					SendNotice(peer, reason);
				}
				return false;
			}
			return true;
		}

		return CanAct(at, peer, out reason, notify);
	}

	// ------------------------------------------------------------------
	// Server actions on placement/dismantle
	// ------------------------------------------------------------------

	public void ServerRegisterTotem(int pieceId, Vector3 position, long peer)
	{
		if (!IsAuthority)
		{
			return;
		}

		// If the placer is not in the host's player list the claim gets an empty owner id, which
		// CheckTotemDismantle treats as removable by anyone.
		string ownerId = string.Empty;
		string ownerName = "Unknown";
		var host = Session.Host;
		if (host != null && host.TryGetPlayer(peer, out var player))
		{
			ownerId = player.PlayerId;
			ownerName = player.DisplayName;
		}

		var record = new ClaimRecord
		{
			PieceId = pieceId,
			Position = position,
			Radius = DefaultRadius,
			OwnerId = ownerId,
			OwnerName = ownerName,
			LastPowerUtc = UtcNow(),
		};
		// A new claim has no batteries, so it is unpowered and blocks nothing until one is
		// inserted.
		_claims[pieceId] = record;
		Save();
		BroadcastClaim(record);
		SendNotice(peer, "Land Totem placed — insert a Battery to activate its 30 m ward.");
	}

	public void ServerRemoveTotem(int pieceId)
	{
		// The claim is taken out first so the Save below drops it from disk. The drain is settled
		// before the batteries are handed back.
		if (!IsAuthority || !_claims.Remove(pieceId, out var claim))
		{
			return;
		}

		double now = UtcNow();
		AdvancePower(claim, now);

		var drops = Zalteno.Core.World.Drops.DropField.Current;
		// When no drop field exists or the battery item is not registered, no items are spawned
		// for the slots.
		if (drops != null && ItemDatabase.Has(BatteryItemId))
		{
			for (int i = 0; i < MaxBatterySlots; i++)
			{
				// Empty slots drop nothing. A dead battery at 0 is still a slot value and drops as
				// a 0% item.
				if (claim.Batteries[i] == null)
				{
					continue;
				}
				// Item condition field IS the normalized battery life — a partly
				// spent battery pops back as exactly what was left.
				float cond = Godot.Mathf.Clamp(claim.Batteries[i]!.Value, 0f, 1f);
				var stack = new ItemStack(BatteryItemId, 1, cond);
				// Slot 0 is thrown along +X and slot 1 at angle π along −X, so the two items split
				// apart.
				float angle = (float)(i * Math.PI);
				var vel = new Godot.Vector3(Godot.Mathf.Cos(angle) * 0.6f, 1.2f, Godot.Mathf.Sin(angle) * 0.6f);
				drops.ServerSpawn(stack, claim.Position + Godot.Vector3.Up * 0.8f, vel, Godot.Vector3.Zero);
			}
		}

		Save();
		// The Rpc below reaches the other peers, not this one, so the host's own mirror is cleared
		// here.
		RemoveClientClaimLocal(pieceId);
		Rpc(MethodName.ClaimRemoved, pieceId);
	}

	/// <summary>
	/// Updates a renamed player in owner names and permit entries across all claims. Each changed
	/// claim is broadcast, and the disk is written once at the end.
	/// </summary>
	public void SeenPlayer(string playerId, string displayName)
	{
		if (!IsAuthority || string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(displayName))
		{
			return;
		}

		bool changed = false;
		foreach (var claim in _claims.Values)
		{
			bool claimChanged = false;
			if (string.Equals(claim.OwnerId, playerId, StringComparison.Ordinal) && claim.OwnerName != displayName)
			{
				claim.OwnerName = displayName;
				claimChanged = true;
			}

			for (int i = 0; i < claim.Permitted.Count; i++)
			{
				if (string.Equals(claim.Permitted[i].PlayerId, playerId, StringComparison.Ordinal) && claim.Permitted[i].DisplayName != displayName)
				{
					// Entries are records and are replaced with a copy that has the new name.
					claim.Permitted[i] = claim.Permitted[i] with { DisplayName = displayName };
					claimChanged = true;
				}
			}

			if (claimChanged)
			{
				changed = true;
				BroadcastClaim(claim);
			}
		}
		if (changed)
		{
			Save();
		}
	}

	public void SendExistingTo(long peerId)
	{
		// The host's own mirror is already kept current by BroadcastClaim.
		if (!IsAuthority || peerId == Multiplayer.GetUniqueId())
		{
			return;
		}

		// Advancing here moves the stamps in memory without saving; Save advances again before
		// writing, so the disk stays consistent.
		double now = UtcNow();
		string? playerId = PlayerIdOf(peerId);
		foreach (var claim in _claims.Values)
		{
			// Bring the battery state up to date before sending it.
			AdvancePower(claim, now);
			SendClaimToPeer(peerId, playerId, claim);
		}
	}

	// ------------------------------------------------------------------
	// Client → server permission requests
	// ------------------------------------------------------------------
	//
	// The host runs the same requests locally against its own peer id.

	public void RequestPermitPeer(int pieceId, long targetPeerId)
	{
		if (IsAuthority)
		{
			ServerPermitPeer(Multiplayer.GetUniqueId(), pieceId, targetPeerId);
			return;
		}
		RpcId(1, MethodName.SubmitPermitPeer, pieceId, targetPeerId);
	}

	public void RequestRevokeSlot(int pieceId, int slotId)
	{
		if (IsAuthority)
		{
			ServerRevokeSlot(Multiplayer.GetUniqueId(), pieceId, slotId);
			return;
		}
		RpcId(1, MethodName.SubmitRevokeSlot, pieceId, slotId);
	}

	public void RequestInsertBattery(int pieceId, int slotIndex)
	{
		if (IsAuthority)
		{
			ServerInsertBattery(Multiplayer.GetUniqueId(), pieceId, slotIndex);
			return;
		}
		RpcId(1, MethodName.SubmitInsertBattery, pieceId, slotIndex);
	}

	public void RequestTakeBattery(int pieceId, int slotIndex)
	{
		if (IsAuthority)
		{
			ServerTakeBattery(Multiplayer.GetUniqueId(), pieceId, slotIndex);
			return;
		}
		RpcId(1, MethodName.SubmitTakeBattery, pieceId, slotIndex);
	}

	/// <summary>
	/// Only the owner, standing in reach, may permit. The target must be a connected player with a
	/// player id and not already allowed. Slot ids grow from NextSlotId and are never reused within
	/// a claim.
	/// </summary>
	public bool ServerPermitPeer(long senderPeer, int pieceId, long targetPeerId)
	{
		if (!IsAuthority || !_claims.TryGetValue(pieceId, out var claim))
		{
			return false;
		}
		if (!IsOwnerInReach(senderPeer, claim))
		{
			return false;
		}
		var host = Session.Host;
		if (host == null || !host.TryGetPlayer(targetPeerId, out var target) || string.IsNullOrEmpty(target.PlayerId))
		{
			return false;
		}
		if (claim.Allows(target.PlayerId))
		{
			return false;
		}

		int slotId = claim.NextSlotId++;
		claim.Permitted.Add(new PermittedEntry(slotId, target.PlayerId, target.DisplayName));
		Save();
		BroadcastClaim(claim);
		return true;
	}

	public bool ServerRevokeSlot(long senderPeer, int pieceId, int slotId)
	{
		if (!IsAuthority || !_claims.TryGetValue(pieceId, out var claim))
		{
			return false;
		}
		if (!IsOwnerInReach(senderPeer, claim))
		{
			return false;
		}

		// Removes every entry with that slot id; an unknown id changes nothing and returns false.
		int removed = claim.Permitted.RemoveAll(p => p.SlotId == slotId);
		if (removed <= 0)
		{
			return false;
		}

		Save();
		BroadcastClaim(claim);
		return true;
	}

	public bool ServerInsertBattery(long senderPeer, int pieceId, int slotIndex)
	{
		if (!IsAuthority || slotIndex < 0 || slotIndex >= MaxBatterySlots
			|| !_claims.TryGetValue(pieceId, out var claim) || !IsAllowedInReach(senderPeer, claim))
		{
			return false;
		}
		var bag = BagOf(senderPeer);
		if (bag == null)
		{
			return false;
		}

		double now = UtcNow();
		// Settles the other slot's drain up to now before the stamp is reset below; otherwise the
		// reset would erase the time already passed.
		AdvancePower(claim, now);

		if (claim.Batteries[slotIndex] != null)
		{
			bag.Notify("Battery slot " + (slotIndex + 1) + " is already occupied.");
			return false;
		}

		// With a solar panel connected, a depleted battery may still be inserted.
		bool sunCat = claim.SolarPanelPieceId > 0;
		int bestSlot = -1;
		float bestCondition = -1f;
		bool sawDepleted = false;
		// Picks the fullest battery in the main bag; on equal charge the first one wins. With bag
		// batteries at 0.4 and 0.9 the 0.9 one goes in. Without a panel, batteries at or below
		// 0.0001 are skipped and counted for the depleted message.
		for (int i = 0; i < bag.Main.Size; i++)
		{
			var stack = bag.Main[i];
			if (stack == null || !IsBattery(stack.ItemId))
			{
				continue;
			}
			if (!sunCat && stack.Condition <= 0.0001f)
			{
				sawDepleted = true;
				continue;
			}
			if (stack.Condition > bestCondition)
			{
				bestCondition = stack.Condition;
				bestSlot = i;
			}
		}

		if (bestSlot < 0)
		{
			bag.Notify(sawDepleted
				? "Your battery is depleted (0% charge)."
				: (sunCat
					? "You need a Battery in your bag."
					: "You need a charged Battery in your bag."));
			return false;
		}

		// The bag slot is emptied before the claim slot is filled and the stamp set, so the
		// battery exists in exactly one place.
		float inserted = Godot.Mathf.Clamp(bag.Main[bestSlot]!.Condition, 0f, 1f);
		bag.Main[bestSlot] = null;
		claim.Batteries[slotIndex] = inserted;
		claim.LastPowerUtc = now;

		bag.PushSync();
		Save();
		BroadcastClaim(claim);
		Sfx.Play(SfxCue.Place, claim.Position + Vector3.Up * 0.9f, -4f);
		bag.Notify($"Inserted Battery ({Godot.Mathf.RoundToInt(inserted * 100f)}%) into slot {slotIndex + 1}.");
		return true;
	}

	public bool ServerTakeBattery(long senderPeer, int pieceId, int slotIndex)
	{
		if (!IsAuthority || slotIndex < 0 || slotIndex >= MaxBatterySlots || !_claims.TryGetValue(pieceId, out var claim) || !IsAllowedInReach(senderPeer, claim))
		{
			return false;
		}
		var bag = BagOf(senderPeer);
		if (bag == null)
		{
			return false;
		}

		double now = UtcNow();
		// Settles drain first, so the battery handed back carries the charge it had at this
		// moment.
		AdvancePower(claim, now);

		if (claim.Batteries[slotIndex] is not float normalized)
		{
			return false;
		}

		var stack = new ItemStack(BatteryItemId, 1, Godot.Mathf.Clamp(normalized, 0f, 1f));
		// A return above zero means part of the stack did not fit; the battery then stays in the
		// totem.
		if (bag.Main.Add(stack) > 0)
		{
			bag.Notify("Your bag is full.");
			return false;
		}

		claim.Batteries[slotIndex] = null;
		claim.LastPowerUtc = now;

		bag.PushSync();
		Save();
		BroadcastClaim(claim);
		Sfx.Play(SfxCue.Pickup, claim.Position + Vector3.Up * 0.9f, -4f);
		bag.Notify($"Removed Battery ({Godot.Mathf.RoundToInt(normalized * 100f)}%) from slot {slotIndex + 1}.");
		return true;
	}

	// ------------------------------------------------------------------
	// Client-side accessors (UI + boundary + ghost placement)
	// ------------------------------------------------------------------

	public ClientClaim? GetClientClaim(int pieceId)
		=> _clientClaims.TryGetValue(pieceId, out var c) ? c : null;

	/// <summary>
	/// Uses the local mirror, so the result follows the last synced state plus the clock.
	/// </summary>
	public ClientClaim? FindLocalBlocker(Vector3 at)
	{
		foreach (var claim in _clientClaims.Values)
		{
			if (!claim.IsPoweredNow() || !Contains(claim.Position, claim.Radius, at))
			{
				continue;
			}
			if (!claim.LocalCanAct)
			{
				return claim;
			}
		}
		return null;
	}

	/// <summary>
	/// Ghost placement check against the local mirror: claimed land, one Land Totem
	/// per island, and distance to foreign powered totems. The server revalidates
	/// authoritatively at confirm.
	/// </summary>
	public bool CanLocalPlace(Vector3 at, string itemId, out string reason)
	{
		reason = string.Empty;
		ClientClaim? blocker = FindLocalBlocker(at);
		if (blocker != null)
		{
			string who = string.IsNullOrEmpty(blocker.OwnerName) ? "another player" : blocker.OwnerName!;
			reason = "Claimed by " + who;
			return false;
		}

		if (!IsTotem(itemId))
		{
			return true;
		}

		// Mirrors the server rules on the local view: the IsOwner flag replaces player ids and
		// DefaultRadius is the new totem's radius. Unlike the server, the island rule runs without
		// a player id check, and reasons have no trailing period.
		var terrain = Session.Runtime?.Field;
		var (islandKey, islandName) = IslandKeyAt(terrain, at);
		foreach (var claim in _clientClaims.Values)
		{
			if (claim.IsOwner && string.Equals(IslandKeyAt(terrain, claim.Position).IslandKey, islandKey, StringComparison.Ordinal))
			{
				reason = "1 Land Totem per island (" + islandName + ")";
				return false;
			}
			if (!claim.LocalCanAct && claim.IsPoweredNow())
			{
				double dx = at.X - claim.Position.X;
				double dz = at.Z - claim.Position.Z;
				double dy = Math.Abs(at.Y - claim.Position.Y);
				double req = claim.Radius + DefaultRadius;
				if ((dx * dx + dz * dz) < req * req && dy <= 80)
				{
					string who = string.IsNullOrEmpty(claim.OwnerName) ? "another player" : claim.OwnerName!;
					reason = "Too close to " + who + "'s Land Totem";
					return false;
				}
			}
		}
		return true;
	}

	public bool IsBoundaryVisible(int pieceId) => _boundaryRings.ContainsKey(pieceId);

	/// <summary>
	/// Hiding always succeeds. Showing needs a mirrored claim and a graphical process, and does
	/// nothing if a ring already exists.
	/// </summary>
	public void SetBoundaryVisible(int pieceId, bool visible)
	{
		if (!visible)
		{
			if (_boundaryRings.Remove(pieceId, out var ring) && GodotObject.IsInstanceValid(ring))
			{
				ring.QueueFree();
			}
			return;
		}
		if (_boundaryRings.ContainsKey(pieceId) || !_clientClaims.TryGetValue(pieceId, out var claim) || LaunchOptions.Headless)
		{
			return;
		}
		var ring3 = ClaimBoundaryRing.Create(claim.Position, claim.Radius, claim.LocalCanAct);
		AddChild(ring3);
		_boundaryRings[pieceId] = ring3;
	}

	public void ToggleBoundary(int pieceId) => SetBoundaryVisible(pieceId, !IsBoundaryVisible(pieceId));

	private void ClearBoundaryRings()
	{
		foreach (var ring in _boundaryRings.Values)
		{
			if (GodotObject.IsInstanceValid(ring))
			{
				ring.QueueFree();
			}
		}
		_boundaryRings.Clear();
	}

	// ------------------------------------------------------------------
	// Internal helpers
	// ------------------------------------------------------------------

	private string? PlayerIdOf(long peer)
	{
		var host = Session.Host;
		return host != null && host.TryGetPlayer(peer, out var player) ? player.PlayerId : null;
	}

	private PlayerInventory? BagOf(long peer)
	{
		if (!Session.Bodies.TryGetValue(peer, out var body))
		{
			return null;
		}
		return body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
	}

	/// <summary>
	/// The reach used here is 6.5 m. A peer with no body in Session.Bodies passes this check.
	/// </summary>
	private bool InInteractReach(long peer, ClaimRecord claim)
	{
		if (Session.Bodies.TryGetValue(peer, out var body) && body.GlobalPosition.DistanceSquaredTo(claim.Position) > 6.5f * 6.5f)
		{
			return false;
		}
		return true;
	}

	private bool IsOwnerInReach(long peer, ClaimRecord claim)
	{
		return claim.IsOwner(PlayerIdOf(peer)) && InInteractReach(peer, claim);
	}

	private bool IsAllowedInReach(long peer, ClaimRecord claim)
	{
		return claim.Allows(PlayerIdOf(peer)) && InInteractReach(peer, claim);
	}

	/// <summary>
	/// The cooldown is per peer and covers all message types, so a second, different notice within
	/// 750 ms is lost. A remote notice is sent only to peers that have a body.
	/// </summary>
	private void SendNotice(long peer, string message)
	{
		ulong now = Time.GetTicksMsec();
		if (_lastNoticeMs.TryGetValue(peer, out var last) && now - last < NoticeCooldownMs)
		{
			return;
		}
		_lastNoticeMs[peer] = now;

		if (peer == Multiplayer.GetUniqueId())
		{
			Notice?.Invoke(message);
			return;
		}
		if (peer > 0 && Session.Bodies.ContainsKey(peer))
		{
			RpcId(peer, MethodName.ClaimNotice, message);
		}
	}

	/// <summary>
	/// Each remote player gets its own copy because the owner and permitted flags depend on who
	/// receives it.
	/// </summary>
	private void BroadcastClaim(ClaimRecord claim)
	{
		SyncLocalHostMirror(claim);
		var host = Session.Host;
		if (host == null)
		{
			return; // listen-host mirror updated above; no remote peers
		}

		long self = Multiplayer.GetUniqueId();
		foreach (var p in host.Players)
		{
			if (p.PeerId == self)
			{
				continue;
			}
			SendClaimToPeer(p.PeerId, p.PlayerId, claim);
		}
	}

	/// <summary>
	/// Only a process with a local client, such as a listen host, keeps a mirror of its own
	/// records; it is written directly, without an RPC.
	/// </summary>
	private void SyncLocalHostMirror(ClaimRecord claim)
	{
		if (Session.LocalClient == null)
		{
			return;
		}
		string? playerId = PlayerIdOf(Multiplayer.GetUniqueId());
		bool isOwner = claim.IsOwner(playerId);
		// Owner and permitted are exclusive: an owner is never also reported as permitted.
		bool isPermitted = !isOwner && claim.Allows(playerId);
		var entries = claim.Permitted.Select(p => (p.SlotId, p.DisplayName)).ToArray();

		ApplyClientClaim(new ClientClaim(
			claim.PieceId,
			claim.Position,
			claim.Radius,
			claim.OwnerName,
			isOwner,
			isPermitted,
			entries,
			claim.Batteries[0],
			claim.Batteries[1],
			claim.LastPowerUtc,
			claim.SolarPanelPieceId,
			claim.SolarPanelPos ?? Vector3.Zero,
			claim.SolarPowered));
	}

	private void SendClaimToPeer(long peerId, string? playerId, ClaimRecord claim)
	{
		if (peerId <= 0)
		{
			return;
		}
		bool isOwner = claim.IsOwner(playerId);
		bool isPermitted = !isOwner && claim.Allows(playerId);
		// Permit lists go over the wire as two parallel Godot arrays, slot ids and names.
		var slotIds = new Godot.Collections.Array();
		var names = new Godot.Collections.Array();
		foreach (var p in claim.Permitted)
		{
			slotIds.Add(p.SlotId);
			names.Add(p.DisplayName);
		}
		RpcId(peerId, MethodName.ClaimSynced,
			claim.PieceId,
			claim.Position,
			claim.Radius,
			claim.OwnerName,
			isOwner,
			isPermitted,
			slotIds,
			names,
			claim.Batteries[0] ?? -1f,
			claim.Batteries[1] ?? -1f,
			claim.LastPowerUtc,
			claim.SolarPanelPieceId,
			claim.SolarPanelPos ?? Vector3.Zero,
			claim.SolarPowered);
	}

	private void ApplyClientClaim(ClientClaim claim)
	{
		// Replaces the whole entry, then rebuilds an open boundary ring by hiding and showing it,
		// so its position, radius and colour follow the update.
		_clientClaims[claim.PieceId] = claim;
		if (_boundaryRings.ContainsKey(claim.PieceId))
		{
			SetBoundaryVisible(claim.PieceId, false);
			SetBoundaryVisible(claim.PieceId, true);
		}
		UpdateSolarCable(claim);
		Changed?.Invoke();
	}

	private void RemoveClientClaimLocal(int pieceId)
	{
		SetBoundaryVisible(pieceId, false);
		RemoveSolarCable(pieceId);
		if (_clientClaims.Remove(pieceId))
		{
			Changed?.Invoke();
		}
	}

	/// <summary>
	/// Linear scan of the authoritative claims; ids of 0 or less never match because 0 means no
	/// panel.
	/// </summary>
	public ClaimRecord? FindClaimLinkedToPanel(int panelPieceId)
	{
		if (panelPieceId <= 0)
		{
			return null;
		}
		foreach (var claim in _claims.Values)
		{
			if (claim.SolarPanelPieceId == panelPieceId)
			{
				return claim;
			}
		}
		return null;
	}

	public bool IsPanelLinked(int panelPieceId) => FindClaimLinkedToPanel(panelPieceId) != null;

	/// <summary>
	/// The same lookup against the local mirror, usable on clients.
	/// </summary>
	public bool IsClientPanelLinked(int panelPieceId)
	{
		if (panelPieceId <= 0)
		{
			return false;
		}
		foreach (var claim in _clientClaims.Values)
		{
			if (claim.SolarPanelPieceId == panelPieceId)
			{
				return true;
			}
		}
		return false;
	}

	// ------------------------------------------------------------------
	// RPCs
	// ------------------------------------------------------------------

	private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

	/// <summary>
	/// AnyPeer lets clients call this, so only the authority acts; the sender is taken from the
	/// multiplayer API, not from the arguments.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitPermitPeer(int pieceId, long targetPeerId)
	{
		if (IsAuthority)
		{
			ServerPermitPeer(Multiplayer.GetRemoteSenderId(), pieceId, targetPeerId);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitRevokeSlot(int pieceId, int slotId)
	{
		if (IsAuthority)
		{
			ServerRevokeSlot(Multiplayer.GetRemoteSenderId(), pieceId, slotId);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitInsertBattery(int pieceId, int slotIndex)
	{
		if (IsAuthority)
		{
			ServerInsertBattery(Multiplayer.GetRemoteSenderId(), pieceId, slotIndex);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitTakeBattery(int pieceId, int slotIndex)
	{
		if (IsAuthority)
		{
			ServerTakeBattery(Multiplayer.GetRemoteSenderId(), pieceId, slotIndex);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitConnectSolar(int totemPieceId, int panelPieceId)
	{
		if (IsAuthority)
		{
			ServerConnectSolar(Multiplayer.GetRemoteSenderId(), totemPieceId, panelPieceId);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitDisconnectSolar(int totemPieceId)
	{
		if (IsAuthority)
		{
			ServerDisconnectSolar(Multiplayer.GetRemoteSenderId(), totemPieceId);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void ClaimSynced(int pieceId, Vector3 pos, float radius, string ownerName, bool isOwner, bool isPermitted,
		Godot.Collections.Array slotIds, Godot.Collections.Array names, float slot0, float slot1, double powerStampUtc,
		int solarPanelPieceId, Vector3 solarPanelPos, bool solarPowered)
	{
		// Any peer could send this, so updates are accepted only from peer 1, the server.
		if (!FromHost())
		{
			return;
		}

		// Reading up to the shorter array tolerates lists of different lengths. Numbers arrive as
		// variants and are read as double before the int cast.
		int count = Math.Min(slotIds.Count, names.Count);
		var entries = new (int SlotId, string DisplayName)[count];
		for (int i = 0; i < count; i++)
		{
			entries[i] = ((int)slotIds[i].AsDouble(), names[i].AsString());
		}

		float? battery0 = slot0 >= 0f ? Godot.Mathf.Clamp(slot0, 0f, 1f) : (float?)null;
		float? battery1 = slot1 >= 0f ? Godot.Mathf.Clamp(slot1, 0f, 1f) : (float?)null;
		ApplyClientClaim(new ClientClaim(
			pieceId,
			pos,
			radius,
			ownerName,
			isOwner,
			isPermitted,
			entries,
			battery0,
			battery1,
			powerStampUtc,
			solarPanelPieceId,
			solarPanelPos,
			solarPowered));
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void ClaimRemoved(int pieceId)
	{
		// Accepted only from the server, like ClaimSynced.
		if (FromHost())
		{
			RemoveClientClaimLocal(pieceId);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void ClaimNotice(string message)
	{
		// Notices from any peer other than the server are ignored.
		if (FromHost())
		{
			Notice?.Invoke(message);
		}
	}
}
