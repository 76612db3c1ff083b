using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Salvage;

namespace Zalteno.Core.Vehicles;

/// <summary>Where crashed aircraft and shipwrecks come to rest.</summary>
public static class WreckSites
{
	/// <summary>Bit 17 of a wreck id: marks an id as one of this generator's seeded wrecks.</summary>
	public const long SeededBit = 1 << 17;

	/// <summary>The bit rebuilt wrecks carry when the ledger knows them lived: the shell reloads as a derelict instead of whole.</summary>
	public const long PlacedBit = 1L << 62;

	private const float Offset = 0.34f;   // off the feature at radius × this

	/// <summary>The side of a beach cell, in metres: each cell may hold one wreck per kind along its coast.</summary>
	public const float BeachCell = 1100f;

	/// <summary>How far around a picked coast crossing the nearer probes look for the other side of the shore.</summary>
	public const float BeachReach = 160f;

	/// <summary>The surf cell's reach on <see cref="Near"/>: past every wading site's cell, so a landing out of reach is out of scene.</summary>
	public const float BeachSiteReach = 937.865f;

	/// <summary>
	/// Both tags sit inside the sixteen type bits IdFor keeps, so they survive its mask; a site
	/// index of 256 or more would set them by itself.
	/// </summary>
	private const int BeachTag = 1 << 8;     // an id bit that tells a beach wreck from a landmark's at the same centre
	private const int AirfieldTag = 1 << 9;   // likewise for an airfield's wreck

	private const float Wading = 0.42f;   // how deep the sea-floor is where a wading hull stops

	private const int CoastGrid = 10;   // samples per cell side: a tenth of a cell apart

	/// <summary>A piece of wreckage's id: the centre's metres on twenty-two bits each and the type, in an Int64.</summary>
	public static long IdFor(float cx, float cz, int typeIndex)
	{
		// Each axis keeps 22 bits, so centres from -2,097,152 to 2,097,151 m come back whole;
		// centres within the same rounded metre share their bits.
		var ix = (long)Mathf.Round(cx) & 0x3FFFFF;
		var iz = (long)Mathf.Round(cz) & 0x3FFFFF;
		// Layout: x at bits 40–61, z at 18–39, SeededBit at 17, type in the low 16; PlacedBit at
		// 62 lies clear of all of them.
		return (ix << 40) | (iz << 18) | SeededBit | (uint)(typeIndex & 0xFFFF);
	}

	/// <summary>A wreck's own site, back out of its id: metres, in the floats that id holds.</summary>
	public static (float x, float z) CentreOf(long id)
	{
		// Sign-extends a 22-bit field: 0x3FFFFC ^ 0x200000 = 0x1FFFFC, less 0x200000 gives -4.
		static float Unpack(long bits) => ((bits ^ (1L << 21)) - (1L << 21));   // two's complement, low 22 bits
		return (Unpack((id >> 40) & 0x3FFFFF), Unpack((id >> 18) & 0x3FFFFF));
	}

	/// <summary>The wrecks around a landmark: each vehicle kind rolls its own chance for the landmark's kind, and a wreck that comes up lies off the centre, away from the salvage piles and the wrecks already placed.</summary>
	public static void WrecksOf(LandmarkFeature landmark, Func<float, float, float> heightAt, List<WreckPlacement> into)
	{
		var (cx, cz) = landmark.Centre;
		// Seeded from the rounded centre alone, so a landmark yields the same wrecks whichever
		// query reaches it.
		var seed = (int)WorldSeed.Mix((uint)Mathf.RoundToInt(cx) ^ 0x5EED1Eu, (uint)Mathf.RoundToInt(cz));
		var marked = new List<Vector2>();   // wrecks lie apart
		var sites = new List<VehicleSpec>(VehicleSpec.All.Values);
		// Dictionary order is not fixed; sorting by SiteIndex keeps the rolls and the spacing
		// between wrecks reproducible.
		sites.Sort((a, b) => a.SiteIndex.CompareTo(b.SiteIndex));
		foreach (var spec in sites)
		{
			var kind = spec.SiteIndex;
			if (kind <= 0 || spec.Floats || !spec.WreckChance.TryGetValue(landmark.Kind, out var chance)) continue;
			// Hash slots 0, 1 and 2 give each kind its own chance, start bearing and yaw.
			if (WorldSeed.ToUnit(WorldSeed.Hash(seed, kind, 0)) >= chance) continue;
			// The wreck stands one radius × Offset off the centre, on the bearing farthest from every salvage pile and every wreck already placed.
			var salvage = new List<SalvagePlacement>();
			SalvageSites.PilesOf(landmark, heightAt, salvage);
			var turn = (float)(WorldSeed.ToUnit(WorldSeed.Hash(seed, kind, 1)) * Math.Tau);
			var away = Offset * landmark.Radius;
			var at = new Vector2(cx, cz);
			var best = -1f;
			for (var i = 0; i < 8; i++)
			{
				var bearing = (float)(turn + i * Math.Tau / 8);
				var probe = new Vector2(cx + Mathf.Cos(bearing) * away, cz + Mathf.Sin(bearing) * away);
				var reach = float.MaxValue;
				foreach (var placed in salvage) reach = (float)Mathf.Min(reach, probe.DistanceTo(new Vector2(placed.Position.X, placed.Position.Z)));
				// Another wreck counts at half its distance: a wreck 20 m off scores like a pile
				// 10 m off, so wrecks are kept farther apart.
				foreach (var other in marked) reach = (float)Mathf.Min(reach, probe.DistanceTo(other) * 0.5);
				// Strictly greater: with no piles and no wrecks every probe scores MaxValue and
				// the first bearing, at turn, wins.
				if (reach > best) { best = reach; at = probe; }
			}
			marked.Add(at);
			var yaw = (float)(WorldSeed.ToUnit(WorldSeed.Hash(seed, kind, 2)) * Math.Tau);
			// The id keeps the landmark centre, not the offset spot; kinds at one landmark differ
			// only in their type bits.
			into.Add(new WreckPlacement(IdFor(cx, cz, kind), spec.Id, new Vector3(at.X, heightAt((float)at.X, (float)at.Y), at.Y), yaw));
		}
	}

	/// <summary>Whether an id names a cell's own beach wreck rather than one at a landmark.</summary>
	public static bool IsBeachSite(long id) => (id & BeachTag) != 0;

	/// <summary>Whether an id names a cell's own aerodrome wreck - the bit <see cref="AirfieldWrecksOf"/> stamps.</summary>
	public static bool IsAirfieldSite(long id) => (id & AirfieldTag) != 0;

	/// <summary>How far a site might lie off the chunk that holds its relic: a beach wreck by <see cref="BeachSiteReach"/>, an airfield's by 140 metres, everything else by 128.</summary>
	public static float SiteReach(long id) => IsBeachSite(id) ? BeachSiteReach : IsAirfieldSite(id) ? 140f : 128f;

	/// <summary>A cell's own beach wrecks: each kind that rolls its chance picks one of the cell's coast crossings and lands there, if a landing is found.</summary>
	public static void BeachWrecksOf(TerrainField field, int ix, int iz, Func<float, float, float> heightAt, List<WreckPlacement> into)
	{
		// Cell centres: ix = 2 gives 2.5 × 1100 = 2750 m.
		var cx = (ix + 0.5f) * BeachCell;
		var cz = (iz + 0.5f) * BeachCell;
		var seed = field.Seed.Derive("beach-wrecks");
		var marked = new List<Vector2>();   // a strait's two shores see it alike - the first of them stands the other down
		var sites = new List<VehicleSpec>(VehicleSpec.All.Values);
		sites.Sort((a, b) => a.SiteIndex.CompareTo(b.SiteIndex));
		List<Vector2> crossings = null;   // where the cell's land and sea meet - found once, by whichever type would wreck here
		foreach (var spec in sites)
		{
			var kind = spec.SiteIndex;
			// Slots kind × 4 + 0, 1 and 3 keep each kind's chance, crossing pick and turn apart
			// from every other kind's.
			if (kind <= 0 || spec.BeachChance <= 0 || WorldSeed.ToUnit(WorldSeed.Hash(seed, ix, iz, kind * 4)) >= spec.BeachChance) continue;
			// Sampled only once a kind has rolled, so cells where nothing rolls never probe the
			// terrain.
			crossings ??= CoastCrossings(cx, cz, heightAt);
			if (crossings.Count == 0) return;   // dry or wet the whole of this cell - no coast here
			var picked = WorldSeed.Hash(seed, ix, iz, (kind * 4) + 1);
			// The crossing list comes out in a fixed order, which keeps this pick reproducible.
			var from = crossings[(int)(picked % (uint)crossings.Count)];   // on the coast this cell has, whichever it is
			var turn = WorldSeed.ToUnit(WorldSeed.Hash(seed, ix, iz, (kind * 4) + 3));
			if (Landing(field, from, turn, heightAt, marked) is not { } place) continue;
			marked.Add(new Vector2(place.position.X, place.position.Z));
			into.Add(new WreckPlacement(IdFor(cx, cz, kind | BeachTag), spec.Id, place.position, place.yaw));
		}
	}

	/// <summary>The cell's land-and-sea crossings, between neighbouring samples a tenth of a cell apart.</summary>
	private static List<Vector2> CoastCrossings(float cx, float cz, Func<float, float, float> heightAt)
	{
		const float Cell = BeachCell / CoastGrid;
		var ground = new bool[CoastGrid, CoastGrid];
		var points = new Vector2[CoastGrid, CoastGrid];
		for (var j = 0; j < CoastGrid; j++)
			for (var i = 0; i < CoastGrid; i++)
			{
				// 550 is half a cell: the first sample sits 55 m in from the cell's edge, the rest
				// 110 m apart.
				points[i, j] = new Vector2(cx - 550f + ((i + 0.5f) * Cell), cz - 550f + ((j + 0.5f) * Cell));
				ground[i, j] = heightAt((float)points[i, j].X, (float)points[i, j].Y) >= 0f;
			}
		var found = new List<Vector2>();
		for (var j = 0; j < CoastGrid; j++)
			for (var i = 0; i < CoastGrid; i++)
			{
				// At most 2 × 10 × 9 = 180 crossings, each the midpoint of two unlike neighbours.
				if (i + 1 < CoastGrid && ground[i, j] != ground[i + 1, j]) found.Add((points[i, j] + points[i + 1, j]) * 0.5f);
				if (j + 1 < CoastGrid && ground[i, j] != ground[i, j + 1]) found.Add((points[i, j] + points[i, j + 1]) * 0.5f);
			}
		return found;
	}

	/// <summary>Where a picked coast places a hull, and <c>null</c> where there is none: along sixteen bearings the nearest narrow shore, waded out until the sea-floor is deep enough, its bow pointing seaward with a slight slant.</summary>
	private static (Vector3 position, float yaw)? Landing(TerrainField field, Vector2 from, float turn, Func<float, float, float> heightAt, List<Vector2> placed)
	{
		// Whether both land and sea lie around the pick: its own side, else sixteen samples about it.
		var land = heightAt((float)from.X, (float)from.Y) >= 0;
		var sea = !land;
		// Samples alternate 160 and 80 m out, and stop as soon as both land and sea have been
		// seen.
		for (var i = 0; i < 16 && !(sea && land); i++)
		{
			var bearing = (float)(i * Math.Tau / 16);
			var near = i % 2 == 0 ? BeachReach : 80f;
			var grounded = heightAt((float)(from.X + (Mathf.Cos(bearing) * near)), (float)(from.Y + (Mathf.Sin(bearing) * near))) >= 0;
			land |= grounded;
			sea |= !grounded;
		}
		if (!(sea && land)) return null;
		const int landingSteps = 53;   // steps of three metres along each bearing
		Vector2 best = default;
		Vector2 bestSeaward = default;
		var bestReach = float.MaxValue;

		Vector2 Wade(Vector2 edge, Vector2 seaward)
		{
			var at = edge;
			// dir is unit length, so this wades in one-metre steps, at most 30, stopping at the
			// first point at or below -Wading.
			for (var t = 0; t < 30 && heightAt((float)at.X, (float)at.Y) > -Wading; t++) at += seaward;
			return at;
		}

		void Consider(Vector2 at, Vector2 seaward, float reach)
		{
			var ground = heightAt((float)at.X, (float)at.Y);
			var lee = at - (seaward * 6);
			if (ground > 1.5f || heightAt((float)lee.X, (float)lee.Y) > 4f) return;   // on a bank, or with high ground right behind it
			foreach (var other in placed)
			{
				if (at.DistanceTo(other) < 14) return;   // a strait's own shores see it alike - the first of them stands the other down
			}
			foreach (var found in field.Features.Enumerate((float)at.X, (float)at.Y, 40))
			{
				if (found is LandmarkFeature body)   // no hull on a landmark's own ground
				{
					var (ex, ez) = body.Centre;
					if (at.DistanceTo(new Vector2(ex, ez)) < body.Radius + 12) return;
				}
			}
			// Strict less-than: on a tie the earlier bearing keeps the spot.
			if (reach < bestReach)
			{
				best = at;
				bestSeaward = seaward;
				bestReach = reach;
			}
		}

		for (var k = 0; k < 16; k++)
		{
			// turn, in [0, 1), rotates the start of the sixteen bearings, which lie 22.5° apart.
			var bearing = (float)((turn + (k / 16f)) * Math.Tau);
			var dir = new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing));
			var lastLand = -1;
			var lastSea = -1;
			var shore = -1;
			// 53 steps reach 159 m; a bearing stops once it can no longer come nearer than the
			// best shore found so far.
			for (var q = 0; q <= landingSteps && q * 3f < bestReach; q++)
			{
				var probe = from + (dir * (q * 3f));
				var h = heightAt((float)probe.X, (float)probe.Y);
				// Heights from -0.6 up to 0.15 are shallows and count as neither side; the first
				// crossing of zero among them marks the shore.
				if (h >= 0.15f)
				{
					if (lastSea >= 0 && q - lastSea <= 12)   // sea, then land within a dozen steps: the sea lies back along the bearing
					{
						// The reach passed on is where the far side turned up, q × 3 m from the
						// pick.
						Consider(Wade(from + (dir * ((shore >= 0 ? shore : q) * 3f)), -dir), -dir, q * 3f);
						break;
					}
					lastLand = q;
					lastSea = -1;
					shore = -1;
				}
				else if (h < -0.6f)
				{
					if (lastLand >= 0 && q - lastLand <= 12)   // land, then sea within a dozen steps: the sea lies ahead
					{
						Consider(Wade(from + (dir * ((shore >= 0 ? shore : lastLand) * 3f)), dir), dir, q * 3f);
						break;
					}
					lastSea = q;
					lastLand = -1;
					shore = -1;
				}
				else if (lastLand >= 0 && shore < 0 && h < 0f)
				{
					shore = q;
				}
				else if (lastSea >= 0 && h >= 0f)
				{
					shore = q;
				}
			}
		}
		// No candidate on any bearing survived Consider.
		if (bestReach == float.MaxValue) return null;
		// turn = 0.75 slants by 0.25 × 30° = +7.5°; Atan2(x, z) makes yaw 0 face +Z.
		var yaw = (float)(Mathf.Atan2(bestSeaward.X, bestSeaward.Y) + ((turn - 0.5f) * Mathf.DegToRad(30f)));   // +Z nose, pointing seaward, slanted up to fifteen degrees either way
		return (new Vector3(best.X, heightAt((float)best.X, (float)best.Y), best.Y), yaw);
	}

	/// <summary>The aerodromes' wrecked jets: each airfield site near the area gets one jet, by its index among the jet kinds, at the site's first jet spot - kept where that spot lies within the radius.</summary>
	public static void AirfieldWrecksOf(TerrainField field, float x, float z, float radius, List<WreckPlacement> into)
	{
		var jets = new List<VehicleSpec>();
		foreach (var spec in VehicleSpec.All.Values)
		{
			if (spec.Kind == "jet" && spec.SiteIndex > 0) jets.Add(spec);
		}
		if (jets.Count == 0) return;
		jets.Sort((a, b) => a.SiteIndex.CompareTo(b.SiteIndex));
		var sites = AirfieldSites.Of(field);
		// A cheap test on the centre first; the jet spot itself is held to the radius below.
		var within = (radius + 520) * (radius + 520);   // a site's centre may lie this far off and still have its jet spot inside
		var reach = radius * radius;
		for (var i = 0; i < sites.Count; i++)
		{
			var site = sites[i];
			var (sx, sz) = ((float)(site.Centre.X - x), (float)(site.Centre.Z - z));
			if ((sx * sx) + (sz * sz) > within) continue;
			// Site i takes jets[i % count]: with two jet kinds, site 5 gets the second.
			var jet = jets[i % jets.Count];
			var (spot, yaw) = site.JetSpot(0);
			var (wx, wz) = ((float)(spot.X - x), (float)(spot.Z - z));
			if ((wx * wx) + (wz * wz) > reach) continue;
			into.Add(new WreckPlacement(IdFor((float)site.Centre.X, (float)site.Centre.Z, jet.SiteIndex | AirfieldTag), jet.Id, spot, yaw));
		}
	}

	/// <summary>Everything salvageable within a radius: the landmarks' own wrecks, the beach cells' wrecks and the aerodromes' wrecked jets. Landmark and beach results are cached in the optional memo, keyed by the landmark's rounded centre and by beach cell.</summary>
	public static void Near(TerrainField field, float x, float z, float radius, Func<float, float, float> heightAt, List<WreckPlacement> into, Memo memo = null)
	{
		var reach = radius * radius;
		void Keep(int before)
		{
			// Walks backward so RemoveAt leaves the unvisited indices valid, and stops at before
			// so earlier results are untouched.
			for (var i = into.Count - 1; i >= before; i--)   // drop what lies outside the radius
			{
				var (ex, ez) = ((float)(into[i].Position.X - x), (float)(into[i].Position.Z - z));
				if ((ex * ex) + (ez * ez) > reach) into.RemoveAt(i);
			}
		}
		foreach (var found in field.Features.Enumerate(x, z, radius))
		{
			if (found is LandmarkFeature landmark)
			{
				var before = into.Count;
				(var cx, var cz) = landmark.Centre;
				(var ox, var oz) = (Mathf.RoundToInt(cx), Mathf.RoundToInt(cz));
				// The memo holds the whole unfiltered list, stored before Keep trims it, so a
				// cached entry serves any later radius.
				if (memo != null && memo.Landmarks.TryGetValue((ox, oz), out var cached)) into.AddRange(cached);
				else { WrecksOf(landmark, heightAt, into); if (memo != null) memo.Landmarks[(ox, oz)] = into.GetRange(before, into.Count - before).ToArray(); }
				Keep(before);
			}
		}
		// Example x = 0, radius 100: around is 1037.865 m, so cells -1 and 0 on that axis.
		var around = radius + BeachSiteReach;   // the surf cell - past every wading site's, so a landing out of reach is out of scene
		var (i0, i1) = (Mathf.FloorToInt((x - around) / BeachCell), Mathf.FloorToInt((x + around) / BeachCell));
		var (j0, j1) = (Mathf.FloorToInt((z - around) / BeachCell), Mathf.FloorToInt((z + around) / BeachCell));
		for (var j = j0; j <= j1; j++)
		{
			for (var i = i0; i <= i1; i++)
			{
				var before = into.Count;
				if (memo != null && memo.Beaches.TryGetValue((i, j), out var cached)) into.AddRange(cached);
				else { BeachWrecksOf(field, i, j, heightAt, into); if (memo != null) memo.Beaches[(i, j)] = into.GetRange(before, into.Count - before).ToArray(); }
				Keep(before);
			}
		}
		// Airfield jets are not memoised; they are rebuilt on every call.
		AirfieldWrecksOf(field, x, z, radius, into);
	}

	/// <summary>The memo <see cref="Near"/> answers on: site lists per landmark centre and per beach cell.</summary>
	public sealed class Memo
	{
		/// <summary>
		/// Values are full, untrimmed lists; Near trims only what it appends for its own radius.
		/// </summary>
		internal readonly Dictionary<(int, int), WreckPlacement[]> Landmarks = new();
		internal readonly Dictionary<(int, int), WreckPlacement[]> Beaches = new();
	}
}
