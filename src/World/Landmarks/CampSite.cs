using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// One team's camp on the start island: a flattened pad with a fire and a tent, ringed by a ward.
/// </summary>
public readonly record struct CampSite(int Team, Vector3 Centre, float Yaw)
{
	/// <summary>The team this camp belongs to. Its people spawn around its fire.</summary>
	public int Team { get; init; } = Team;

	/// <summary>The camp's centre, on the ground, at its own level.</summary>
	public Vector3 Centre { get; init; } = Centre;

	/// <summary>
	/// The camp's own orientation: the fire and the tent are laid out relative to it, wherever
	/// the camp sits on the map.
	/// </summary>
	public float Yaw { get; init; } = Yaw;

	/// <summary>Where a camp-local position lands in the world.</summary>
	/// <param name="localX">Across the camp (its own fire is at <c>(1.6, 0.85)</c>).</param>
	/// <param name="localZ">Along the camp's facing.</param>
	public Vector3 ToWorld(float localX, float localZ)
	{
		// Local X runs along (cos, -sin) and local Z along (sin, cos) in world XZ, so at Yaw 0 the
		// axes match the world's. At Yaw π/2 the local point (1, 0) lands one metre toward -Z of
		// the centre. Y always stays at the camp's level.
		float s = MathF.Sin(Yaw);
		float c = MathF.Cos(Yaw);
		return new Vector3(Centre.X + localX * c + localZ * s,
			Centre.Y,
			Centre.Z - localX * s + localZ * c);
	}

	/// <summary>The camp-local coordinates of a point in the world: <see cref="ToWorld"/>, reversed.</summary>
	public (float LocalX, float LocalZ) ToLocal(float worldX, float worldZ)
	{
		// This is the transpose of the rotation in ToWorld, so ToLocal of a ToWorld result gives
		// back the local point, up to float rounding; height is ignored.
		float dx = (float)(worldX - Centre.X);
		float dz = (float)(worldZ - Centre.Z);
		float s = MathF.Sin(Yaw);
		float c = MathF.Cos(Yaw);
		return (dx * c - dz * s, dx * s + dz * c);
	}

	/// <summary>In the world, where the camp's own fire is lit.</summary>
	public Vector3 Fire => ToWorld(CampSites.FireLocalX, CampSites.FireLocalZ);
}

/// <summary>
/// Camp siting. Up to three camps, one per team, on the start island around the world's origin.
/// A showroom world has none, and a world whose start island has no suitable ground has none.
/// </summary>
public static class CampSites
{
	/// <summary>
	/// Team numbers past this count share the last camp; see TryHome.
	/// </summary>
	public const int Count = 3;

	/// <summary>The radius of each camp's ward ring.</summary>
	public const float WardRadius = 16f;

	/// <summary>The physics layer bit a camp ward uses for vehicles.</summary>
	public const uint WardVehicleLayer = 1u << 20;

	/// <summary>The physics layer bit a camp ward uses for players.</summary>
	public const uint WardPlayerLayer = 1u << 21;

	/// <summary>The radius around a camp's centre that is flattened to the camp's own level.</summary>
	public const float PadRadius = 18f;

	/// <summary>How far the flatten eases back out to the raw land, measured from the camp's centre.</summary>
	public const float BlendRadius = PadRadius + WardRadius; // 34f

	/// <summary>
	/// Where the camp's own fire is lit, in camp-local coordinates.
	/// </summary>
	public const float FireLocalX = 1.6f;

	/// <summary>How close a look ray must pass to the fire to pick it.</summary>
	public const float FirePickRadius = 0.85f;

	/// <summary>The fire's camp-local position along the camp's facing.</summary>
	public const float FireLocalZ = 0.85f;

	/// <summary>Half the tent's footprint across and along the camp.</summary>
	private const float TentHalfX = 1.15f;
	private const float TentHalfZ = 1.3f;

	/// <summary>Where the tent's centre sits on the camp's own axis - behind the fire.</summary>
	private const float TentCentreZ = -1.3f;

	/// <summary>The bare ground kept around the tent's footprint.</summary>
	private const float TentBareMargin = 0.9f;

	/// <summary>How close a look ray must pass to the tent to pick it.</summary>
	public const float TentPickRadius = 1.35f;

	/// <summary>The bare ground kept around the fire.</summary>
	private const float FireBareRadius = 2.1f;

	/// <summary>
	/// The width of the band past the bare ground where grass fades back in rather than stopping at a clean cut.
	/// </summary>
	private const float GrassFeather = 1.4f;

	/// <summary>Beyond this squared distance from a camp's centre its props do not touch the grass.</summary>
	private const float GrassCullRadiusSq = 56.25f;

	/// <summary>The smallest distance between two camps' centres.</summary>
	private const float MinSpacing = 120f;

	/// <summary>The seed of the hash that turns each camp a little off its facing.</summary>
	private const uint YawSeed = 0x43414D50u;

	/// <summary>
	/// Set while this thread is siting camps: a lookup from inside the search finds no camps
	/// instead of waiting on itself.
	/// </summary>
	[ThreadStatic]
	private static bool _siting;

	/// <summary>
	/// One lock serves every terrain field, so siting runs one world at a time across all threads.
	/// </summary>
	private static readonly object Gate = new();

	/// <summary>
	/// The height caps tried in turn while siting: the lowest cap that finds room for every camp wins.
	/// </summary>
	private static readonly float[] HeightCaps = { 70f, 250f, float.MaxValue };

	/// <summary>Pushes a point out of every camp's ward (plus a margin), a few passes at most.</summary>
	public static Vector3 OutsideWards(IReadOnlyList<CampSite> camps, Vector3 at, float margin)
	{
		// Pushing out of one ward may land a point in another, so all rings are checked again;
		// after the third pass the point is returned wherever it is.
		for (int pass = 0; pass < 3; pass++)
		{
			bool moved = false;
			foreach (CampSite camp in camps)
			{
				float clear = WardRadius + margin;
				var offset = new Vector2((float)(at.X - camp.Centre.X), (float)(at.Z - camp.Centre.Z));
				float distance = (float)offset.Length();
				if (distance >= clear)
					continue;
				// A point on the very centre has no direction of its own, so it goes out along the
				// camp's facing, the world direction of camp-local +Z.
				Vector2 direction = distance > 0.01f
					? offset / distance
					: new Vector2(MathF.Sin(camp.Yaw), MathF.Cos(camp.Yaw));
				at = new Vector3(camp.Centre.X + direction.X * clear, at.Y, camp.Centre.Z + direction.Y * clear);
				moved = true;
			}
			if (!moved)
				break;
		}
		return at;
	}

	/// <summary>The world's camps, sited once and cached on the terrain field.</summary>
	public static IReadOnlyList<CampSite> Of(TerrainField field) => Sites(field);

	/// <summary>
	/// The unlocked read serves every call after the first. The cache is read again under the lock
	/// because another thread may have filled it while this one waited.
	/// </summary>
	private static CampSite[] Sites(TerrainField field)
	{
		CampSite[] cached = field.CampCache;
		if (cached != null)
			return cached;
		// A lookup made from inside the search on this thread gets no camps instead of re-entering
		// the lock, so the search sees raw land.
		if (_siting)
			return Array.Empty<CampSite>();
		lock (Gate)
		{
			if (field.CampCache == null)
			{
				_siting = true;
				// If siting throws, the flag is still cleared and the cache stays null, so the
				// next call tries again.
				try
				{
					field.CampCache = Site(field);
				}
				finally
				{
					_siting = false;
				}
			}
		}
		return field.CampCache;
	}

	/// <summary>The terrain height with the camps' pads flattened into it.</summary>
	public static float Flatten(TerrainField field, float x, float z, float raw)
	{
		// Camps stand at least MinSpacing (120 m) apart, more than twice the 34 m blend, so a
		// point lies in at most one camp's blend and the first hit is the only one.
		CampSite[] camps = field.CampCache ?? Sites(field);
		for (int i = 0; i < camps.Length; i++)
		{
			float dx = (float)(x - camps[i].Centre.X);
			float dz = (float)(z - camps[i].Centre.Z);
			float distanceSq = dx * dx + dz * dz;
			if (distanceSq >= BlendRadius * BlendRadius)
				continue;
			float distance = MathF.Sqrt(distanceSq);
			// Weight is full on the pad, then a smoothstep from 1 at 18 m to 0 at 34 m. At 26 m
			// the linear 0.5 stays 0.5; at 30 m the linear 0.25 becomes about 0.16.
			float weight = distance <= PadRadius ? 1f : 1f - (distance - PadRadius) / (BlendRadius - PadRadius);
			weight = weight * weight * (3f - 2f * weight);
			return (float)(raw + (camps[i].Centre.Y - raw) * weight);
		}
		return raw;
	}

	/// <summary>The camp a team comes home to; teams past the last camp share it.</summary>
	public static bool TryHome(TerrainField field, int team, out CampSite camp)
	{
		IReadOnlyList<CampSite> camps = Of(field);
		camp = default;
		if (camps.Count == 0)
			return false;
		// Team 0 or below gets camp 1; with three camps, team 5 gets camp 3.
		int index = Math.Clamp(team, 1, camps.Count) - 1;
		camp = camps[index];
		return true;
	}

	/// <summary>Whether a camp lets a team in: always in a one-team game, for a camp with no team in play, or for no team.</summary>
	public static bool Admits(int campTeam, int team, int teams)
	{
		// With three camps and two teams in play, camp 3 has campTeam 3 > 2 and admits anyone.
		return teams <= 1 || campTeam > teams || team <= 0 || team == campTeam;
	}

	/// <summary>The camp whose ward (plus a margin) holds a point.</summary>
	public static bool TryAt(TerrainField field, float x, float z, float margin, out CampSite camp)
	{
		IReadOnlyList<CampSite> camps = Of(field);
		float reach = WardRadius + margin;
		// The first camp in order whose widened ring holds the point is returned.
		for (int i = 0; i < camps.Count; i++)
		{
			float dx = (float)(x - camps[i].Centre.X);
			float dz = (float)(z - camps[i].Centre.Z);
			if (dx * dx + dz * dz < reach * reach)
			{
				camp = camps[i];
				return true;
			}
		}
		camp = default;
		return false;
	}

	public static bool Covers(TerrainField field, float x, float z, float margin)
	{
		return TryAt(field, x, z, margin, out _);
	}

	/// <summary>The nearest camp fire the player is looking at and within reach of.</summary>
	public static bool TryFireInSight(TerrainField field, Vector3 eye, Vector3 forward, Vector3 player, float reach, out CampSite camp)
	{
		return TryInSight(field, FireLocalX, FireLocalZ, 0.25, FirePickRadius, eye, forward, player, reach, out camp);
	}

	/// <summary>Where a camp's tent stands in the world.</summary>
	public static Vector3 Tent(CampSite camp) => camp.ToWorld(0f, TentCentreZ);

	/// <summary>Whether a camp-local point lies within the tent's footprint plus a margin.</summary>
	public static bool NearTent(float localX, float localZ, float margin)
	{
		return MathF.Abs(localX) < TentHalfX + margin && MathF.Abs(localZ - TentCentreZ) < TentHalfZ + margin;
	}

	/// <summary>The nearest camp tent the player is looking at and within reach of.</summary>
	public static bool TryTentInSight(TerrainField field, Vector3 eye, Vector3 forward, Vector3 player, float reach, out CampSite camp)
	{
		return TryInSight(field, 0f, TentCentreZ, 0.9, TentPickRadius, eye, forward, player, reach, out camp);
	}

	/// <summary>
	/// Reach runs from the player's position to the raised target, while the pick is measured from
	/// the eye's ray. Of the camps passing both, the one nearest along the ray wins.
	/// </summary>
	private static bool TryInSight(TerrainField field, float localX, float localZ, double height, double radius,
		Vector3 eye, Vector3 forward, Vector3 player, float reach, out CampSite camp)
	{
		IReadOnlyList<CampSite> camps = Of(field);
		Vector3 look = forward.Normalized();
		double nearest = double.MaxValue;
		camp = default;
		for (int i = 0; i < camps.Count; i++)
		{
			Vector3 target = camps[i].ToWorld(localX, localZ) + Vector3.Up * (float)height;
			if (target.DistanceSquaredTo(player) > reach * reach)
				continue;
			double along = (target - eye).Dot(look);
			// Targets behind the eye are never picked.
			if (along <= 0d)
				continue;
			// eye + look * along is the point on the ray closest to the target, so this tests how
			// far the ray misses it.
			if ((eye + look * (float)along).DistanceTo(target) <= radius && along < nearest)
			{
				nearest = along;
				camp = camps[i];
			}
		}
		return nearest < double.MaxValue;
	}

	/// <summary>How much grass grows at a point: none on the camps' bare ground, fading back in over <see cref="GrassFeather"/>.</summary>
	public static float GrassFactor(TerrainField field, float x, float z)
	{
		IReadOnlyList<CampSite> camps = Of(field);
		float factor = 1f;
		for (int i = 0; i < camps.Count; i++)
		{
			CampSite camp = camps[i];
			float dx = (float)(x - camp.Centre.X);
			float dz = (float)(z - camp.Centre.Z);
			// This is 7.5 m squared. Bare ground plus feather reaches about 5.3 m from the centre
			// round the fire and 5.1 m round the tent's far corner, so points past this are
			// unaffected.
			if (dx * dx + dz * dz >= GrassCullRadiusSq)
				continue;
			float distance = FootprintDistance(camp, x, z);
			// Bare ground of any camp wins over a fade from another.
			if (distance <= 0f)
				return 0f;
			if (distance < GrassFeather)
			{
				// This is a smoothstep over the feather band: 0.7 m past the edge gives 0.5.
				float t = distance / GrassFeather;
				t = t * t * (3f - 2f * t);
				factor = MathF.Min(factor, t);
			}
		}
		return factor;
	}

	/// <summary>Whether a point lies on any camp's bare ground around its fire or tent.</summary>
	public static bool CoversCampFootprint(TerrainField field, float x, float z)
	{
		IReadOnlyList<CampSite> camps = Of(field);
		for (int i = 0; i < camps.Count; i++)
		{
			CampSite camp = camps[i];
			float dx = (float)(x - camp.Centre.X);
			float dz = (float)(z - camp.Centre.Z);
			if (dx * dx + dz * dz < GrassCullRadiusSq && FootprintDistance(camp, x, z) <= 0f)
				return true;
		}
		return false;
	}

	/// <summary>The distance from a point to the edge of a camp's bare ground; zero or less inside it.</summary>
	private static float FootprintDistance(CampSite camp, float x, float z)
	{
		(float localX, float localZ) = camp.ToLocal(x, z);
		// These are the amounts the point lies past the tent's half extents, zero inside. The
		// tent's bare ground is therefore a rectangle with corners rounded by TentBareMargin; at
		// the tent's centre the result is -0.9.
		float outX = MathF.Max(MathF.Abs(localX) - TentHalfX, 0f);
		float outZ = MathF.Max(MathF.Abs(localZ - TentCentreZ) - TentHalfZ, 0f);
		float tent = MathF.Sqrt(outX * outX + outZ * outZ) - TentBareMargin;
		float fireX = localX - FireLocalX;
		float fireZ = localZ - FireLocalZ;
		float fire = MathF.Sqrt(fireX * fireX + fireZ * fireZ) - FireBareRadius;
		// Taking the smaller value joins the two areas: inside either one the result is zero or
		// less.
		return MathF.Min(tent, fire);
	}

	/// <summary>
	/// Moves a point out to the edge of the first camp ward that holds it and does not admit it.
	/// </summary>
	public static bool PushOut(TerrainField field, Vector3 at, Func<CampSite, bool> admit, out Vector3 moved, float margin = 0.5f)
	{
		moved = at;
		IReadOnlyList<CampSite> camps = Of(field);
		float clear = WardRadius + margin;
		for (int i = 0; i < camps.Count; i++)
		{
			CampSite camp = camps[i];
			float dx = (float)(at.X - camp.Centre.X);
			float dz = (float)(at.Z - camp.Centre.Z);
			float distanceSq = dx * dx + dz * dz;
			if (distanceSq >= clear * clear)
				continue;
			// Only the first ward that holds the point and refuses it is acted on; a null admit
			// refuses every camp.
			if (admit != null && admit(camp))
				continue;
			float distance = MathF.Sqrt(distanceSq);
			// A point on the very centre goes out along world +X.
			float nx = distance > 0.01f ? dx / distance : 1f;
			float nz = distance > 0.01f ? dz / distance : 0f;
			moved = new Vector3(camp.Centre.X + nx * clear, at.Y, camp.Centre.Z + nz * clear);
			return true;
		}
		return false;
	}

	/// <summary>A spawn point on an arc around a team's camp fire; up to eight players get their own spot.</summary>
	public static bool TrySpawn(TerrainField field, int team, int index, out Vector3 position)
	{
		position = Vector3.Zero;
		if (!TryHome(field, team, out CampSite home))
			return false;
		// The double modulo keeps a negative index in 0..7, and index 8 reuses index 0's spot. The
		// eight angles run from 0.25 to about 2.89 rad in equal steps on a 3.5 m circle round the
		// fire.
		float angle = 0.25f + (index % 8 + 8) % 8 * 2.6415927f / 7f;
		Vector3 spot = home.ToWorld(FireLocalX + MathF.Cos(angle) * 3.5f, FireLocalZ + MathF.Sin(angle) * 3.5f);
		// Only X and Z come from the camp; the height is read from the field at that spot.
		position = new Vector3(spot.X, field.Height((float)spot.X, (float)spot.Z), spot.Z);
		return true;
	}

	private static CampSite[] Site(TerrainField field)
	{
		if (field.Civil.Showroom.HasValue)
			return Array.Empty<CampSite>();
		CampSite[] best = Array.Empty<CampSite>();
		// Caps go from low to high, and a higher cap replaces the result only with strictly more
		// camps, so a tie keeps the lower ground.
		foreach (float cap in HeightCaps)
		{
			CampSite[] found = Site(field, cap);
			if (found.Length > best.Length)
				best = found;
			if (best.Length == Count)
				break;
		}
		if (best.Length == 0)
			GD.PrintErr("[camps] no ground on the start island suits a camp; the world has none.");
		return best;
	}

	private static CampSite[] Site(TerrainField field, float maxHeight)
	{
		var fits = new List<Vector3>();
		// This is indexed by the reason codes from Suits, 1 to 7; slot 0 stays unused.
		int[] rejected = new int[8];
		// The search always covers at least 450 m from the origin.
		float searchRadius = MathF.Max(450f, field.Preset.StartIslandRadius * 0.7f);
		for (int i = 1; i < 4000 && fits.Count < 160; i++)
		{
			// The radius grows with the square root of the step and each step turns 2.399963 rad,
			// so samples spread evenly, about one per 18²·π ≈ 1018 m². At a 450 m limit the loop
			// ends after about 625 samples.
			float radius = PadRadius * MathF.Sqrt(i);
			if (radius > searchRadius)
				break;
			float angle = i * 2.399963f;
			float x = MathF.Cos(angle) * radius;
			float z = MathF.Sin(angle) * radius;
			int reason = Suits(field, x, z, maxHeight, out float height);
			if (reason == 0)
				fits.Add(new Vector3(x, height, z));
			else
				rejected[reason]++;
		}
		GD.Print($"[camps] siting under {maxHeight:0} m: {fits.Count} fit; turned down {rejected[1]} low, {rejected[6]} high, {rejected[7]} steep, {rejected[2]} rough ward, {rejected[3]} uneven, {rejected[4]} monolith/road/town, {rejected[5]} building");
		if (fits.Count == 0)
			return Array.Empty<CampSite>();

		// Samples run outward, so camp 1 is the suitable point nearest the origin.
		var chosen = new List<Vector3> { fits[0] };
		// Each further camp is the fit farthest from all chosen ones, and only if at least
		// MinSpacing away; when none qualifies the world gets fewer camps.
		while (chosen.Count < Count)
		{
			Vector3 best = default;
			float bestGap = -1f;
			foreach (Vector3 candidate in fits)
			{
				float gap = float.MaxValue;
				foreach (Vector3 taken in chosen)
					gap = MathF.Min(gap, Flat(candidate, taken));
				if (gap >= MinSpacing && gap > bestGap)
				{
					bestGap = gap;
					best = candidate;
				}
			}
			if (bestGap < 0f)
				break;
			chosen.Add(best);
		}

		var camps = new CampSite[chosen.Count];
		for (int i = 0; i < chosen.Count; i++)
		{
			Vector3 centre = chosen[i];
			// Each camp faces the origin. The jitter turns it by up to ±0.4 rad, taken from the
			// rounded centre, so the same world always gets the same yaw.
			float yaw = MathF.Atan2((float)-centre.X, (float)-centre.Z);
			float jitter = ((Hash((int)MathF.Round((float)centre.X), (int)MathF.Round((float)centre.Z)) & 0xFFFFu) / 65535f - 0.5f) * 0.8f;
			// Teams are numbered from 1 in the order camps were chosen.
			camps[i] = new CampSite(i + 1, centre, yaw + jitter);
		}
		GD.Print($"[camps] {camps.Length} camps: {string.Join(", ", Array.ConvertAll(camps, s => $"team {s.Team} at ({s.Centre.X:0}, {s.Centre.Z:0})"))}");
		return camps;
	}

	/// <summary>Zero if a camp may stand at a point, otherwise the reason it may not.</summary>
	private static int Suits(TerrainField field, float x, float z, float maxHeight, out float height)
	{
		// Uncamped terrain is read so the search never depends on camps still being sited.
		height = field.UncampedHeight(x, z);
		if (height < 3f)
			return 1;
		if (height > maxHeight)
			return 6;
		if (field.UncampedSlopeDegrees(x, z) > 9f)
			return 7;
		float low = height;
		float high = height;
		// Twelve spokes sample at 8 m and at the pad's edge, 24 points in all. Each must be dry,
		// at least 1.5 m high and no steeper than 18°; together with the centre they may differ by
		// at most 4 m.
		for (int spoke = 0; spoke < 12; spoke++)
		{
			float angle = spoke * MathF.Tau / 12f;
			for (int ring = 1; ring <= 2; ring++)
			{
				float radius = ring == 1 ? 8f : PadRadius;
				float px = x + MathF.Cos(angle) * radius;
				float pz = z + MathF.Sin(angle) * radius;
				float ground = field.UncampedHeight(px, pz);
				if (ground < 1.5f || field.WaterBed(px, pz) > 0f || field.UncampedSlopeDegrees(px, pz) > 18f)
					return 2;
				low = MathF.Min(low, ground);
				high = MathF.Max(high, ground);
			}
		}
		if (high - low > 4f)
			return 3;
		if (MonolithSites.Covers(field, x, z, 26f) || AirfieldSites.Covers(field, x, z, 36f)
				|| field.Civil.NearestRoad(x, z, 22f, out Road _, out float _) || field.Civil.SettlementAt(x, z) != null)
			return 4;
		foreach (int id in field.Civil.BuildingIdsNear(x, z))
			if (field.Civil.Buildings[id].Covers(x, z, 28f))
				return 5;
		return 0;
	}

	private static float Flat(Vector3 a, Vector3 b)
	{
		float dx = (float)(a.X - b.X);
		float dz = (float)(a.Z - b.Z);
		return MathF.Sqrt(dx * dx + dz * dz);
	}

	/// <summary>
	/// The hash is deterministic, so the jitter depends only on the rounded centre.
	/// </summary>
	private static uint Hash(int x, int z)
	{
		uint hash = YawSeed;
		hash ^= (uint)x * 0x9E3779B1u;
		hash = (hash << 13) | (hash >> 19);
		hash ^= (uint)z * 0x85EBCA77u;
		hash *= 0xC2B2AE3Du;
		hash ^= hash >> 16;
		return hash;
	}
}
