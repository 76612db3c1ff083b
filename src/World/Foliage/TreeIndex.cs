using System;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Resolves individual trees from the ground under them, generating instead of storing.
/// </summary>
/// <remarks>
/// <para>
/// A 5 m cell of the world hashes, with the world's own seed, to exactly one tree or none:
/// where it stands, how it is turned, how tall it grows, and what it is. Any thread can ask
/// and receive the identical tree; a placement is a small value, not a node.
/// </para>
/// <para>
/// Trees are thinned by the biome's density and the forest stand's cover, and kept off civil
/// works, water, monoliths, camps and airfields. A per-tree brightness and hue shift finish
/// the tint.
/// </para>
/// </remarks>
public static class TreeIndex
{
	/// <summary>The metres of ground one candidate tree may claim.</summary>
	public const float CellSize = 5f;

	/// <summary>The margin civil clearance is asked for around a tree.</summary>
	const float TreeRoadMargin = 3f;

	/// <summary>A monolith stands bare; nothing grows within this of it.</summary>
	const float MonolithMargin = 5f;

	/// <summary>A dead tree stands shorter than a living one of the same roll.</summary>
	const float DeadScale = 0.7f;

	/// <summary>The cell a world position falls in.</summary>
	public static TreeId CellOf(float x, float z) =>
		new(Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize));

	/// <summary>
	/// The tree one cell holds, or <c>false</c> where nothing grows there. <paramref name="quality"/>
	/// thins the forest from outside without smearing individuals: each cell either passes its
	/// test or not, so a half-grown forest is fewer whole trees. <paramref name="weights"/> is
	/// scratch for the biome weights (at least 15 floats); pass a stack span and the whole path
	/// allocates nothing.
	/// </summary>
	public static bool At(
		TerrainSurface surface, TreeId id, float quality, Span<float> weights, out TreePlacement placement, TreeLedger? ledger = null)
	{
		// The out value must be set before any early return, so every path that grows nothing
		// reports a default placement.
		placement = default;
		if (quality <= 0f)
			return false;

		// No ledger, or a cell it never recorded, reads as Wild. A fresh stump grows nothing at
		// all.
		var growth = ledger?.GrowthOf(id) ?? TreeGrowth.Wild;
		if (growth == TreeGrowth.Stump)
			return false;

		// Each salt from 40 to 48 gives its own independent roll per cell. Changing one reshuffles
		// that trait for every tree in every existing world.
		var seed = surface.Field.Seed.Value;
		var cx = id.Cx;
		var cz = id.Cz;
		var hash = WorldSeed.Hash(seed, cx, cz, 40);
		var xHash = WorldSeed.Hash(seed, cx, cz, 41);
		var shapeHash = WorldSeed.Hash(seed, cx, cz, 42);
		var tintHash = WorldSeed.Hash(seed, cx, cz, 43);
		var presenceHash = WorldSeed.Hash(seed, cx, cz, 44);
		var yawHash = WorldSeed.Hash(seed, cx, cz, 45);
		var windHash = WorldSeed.Hash(seed, cx, cz, 46);
		var ageHash = WorldSeed.Hash(seed, cx, cz, 47);
		// The offset inside the cell comes from its own hash. For example, cx = 3 with a unit of
		// 0.4 gives x = 17 m, inside the cell spanning [15, 20).
		var x = (cx + WorldSeed.ToUnit(hash)) * CellSize;
		var z = (cz + WorldSeed.ToUnit(xHash)) * CellSize;

		// Never where civil works claim the ground.
		var occupied = surface.Field.Civil.Clearance(x, z, TreeRoadMargin, true);
		// Full occupancy rules the cell out. Partial occupancy only lowers the presence odds
		// below, through (1 - occupied).
		if (occupied >= 1f)
			return false;

		var landSample = surface.Field.Sample(x, z);
		var slope = surface.Field.SlopeDegrees(x, z);
		var jitter = BiomeTable.Sample(surface.Field.JitterSeed, x, z);
		// This fills the caller's scratch span, which must hold at least 15 floats.
		BiomeTable.Weights(landSample.Height, landSample.Temperature, landSample.Moisture, slope, jitter, weights);
		var density = TreeProfiles.BaseDensity(weights, landSample.Height, slope);
		if (density <= 0f)
			return false;

		// No tree stands in water.
		if (surface.Field.WaterBed(x, z) > 0f)
			return false;

		// Nothing grows around a monolith.
		if (MonolithSites.Covers(surface.Field, x, z, MonolithMargin))
			return false;

		// Camps and airfields stay clear.
		if (CampSites.Covers(surface.Field, x, z, 4f)
			|| AirfieldSites.Covers(surface.Field, x, z, 12f))
			return false;

		var stand = ForestStand.SeedsFor(surface.Field.Seed);
		var cover = ForestStand.CoverAt(in stand, x, z, out var age);
		// For example, density 0.02, cover 0.8, quality 1 and occupied 0 give 0.4, so about 40% of
		// such cells hold a tree. The presence roll is fixed per cell, so lowering quality only
		// removes trees and never adds any.
		var probability = density * cover * 25f * quality * (1f - occupied);
		if (WorldSeed.ToUnit(presenceHash) >= probability)
			return false;

		var climate = ForestStand.At(in stand, x, z);
		var (_, meshIndex, profileTint) = TreeProfiles.BlendSingle(
			weights, landSample.Height, slope, climate, shapeHash, tintHash);
		// Only the rolled scale is kept. Stage is read back from scale later, which works because
		// RollStage's scale ranges sit inside StageOf's bands.
		var scale = TreeLifecycle.RollStage(WorldSeed.ToUnit(ageHash), climate.Age).Item2;
		const int ageSalt = 48;
		var leafSeed = WorldSeed.Hash(seed, cx, cz, ageSalt);
		// Conifers and maples replace the profile's leaf colour. The XOR gives them a draw apart
		// from the brightness roll below, and mesh 23 and up is the pine variant.
		if (TreeMaterial.IsConifer(meshIndex))
		{
			(profileTint.Item1, profileTint.Item2, profileTint.Item3) = TreeProfiles.ConiferLeaf(
				meshIndex >= 23,
				WorldSeed.ToUnit(WorldSeed.Mix(leafSeed ^ 0x51ED270Bu)));
		}
		else if (meshIndex is >= 5 and <= 9)
		{
			(profileTint.Item1, profileTint.Item2, profileTint.Item3) = TreeProfiles.MapleLeaf(
				climate.Hue,
				WorldSeed.ToUnit(WorldSeed.Mix(leafSeed ^ 0x51ED270Bu)));
		}

		// Meshes 10–19 are dead trees, so they stand at 0.7 of the rolled height.
		if (meshIndex is >= 10 and <= 19)
			scale *= DeadScale;

		// A per-tree brightness and a signed hue shift, so neighbouring trees don't match.
		var leafColour = 0.84f + WorldSeed.ToUnit(leafSeed) * 0.32f;
		var patch = WorldSeed.ToSigned(WorldSeed.Mix(leafSeed)) * 0.09f;
		profileTint = (
			profileTint.Item1 * leafColour * (1f + patch),
			profileTint.Item2 * leafColour,
			profileTint.Item3 * leafColour * (1f - patch * 1.6f));

		// A recorded stage outranks the rolled one; otherwise a felled cell regrows by its elapsed time.
		if (ledger != null && ledger.TryGetStage(id, out var stage))
		{
			if (stage == TreeStage.Dead)
			{
				// A recorded death swaps in a dead mesh from 10–19, picked by the tint roll so it
				// stays stable per cell.
				meshIndex = TreeProfiles.Variant(10, 19, WorldSeed.ToUnit(tintHash));
				scale = TreeLifecycle.ScaleFor(TreeStage.Dead, scale);
			}
			else
				scale = TreeLifecycle.ScaleFor(stage, scale);
		}
		else
			scale = TreeLifecycle.RegrownScale(scale, growth);

		// Ao is not clamped: it eases from 1 on flat ground to 0.55 at 28°, and keeps falling on
		// steeper ground, so 42° gives 0.325.
		placement = new TreePlacement(
			id, new Vector3(x, surface.Height(x, z), z), meshIndex,
			(float)(WorldSeed.ToUnit(yawHash) * Mathf.Tau),
			scale,
			profileTint,
			Mathf.Lerp(1f, 0.55f, slope / 28f),
			WorldSeed.ToUnit(windHash));
		return true;
	}

	/// <summary>One tree with private scratch storage.</summary>
	public static bool At(
		TerrainSurface surface, TreeId id, float quality, out TreePlacement placement, TreeLedger? ledger = null)
	{
		// Fifteen floats is the minimum the weights need.
		Span<float> scratch = stackalloc float[15];
		return At(surface, id, quality, scratch, out placement, ledger);
	}

	/// <summary>
	/// The cell range covering a world area; iterate <c>cx in</c> [x0, x0+cols),
	/// <c>cz in</c> [z0, z0+rows). Adjacent areas share no cell, so no tree is ever drawn
	/// twice along a shared border.
	/// </summary>
	public static (int x0, int z0, int cols, int rows) CellsOf(Rect2 area)
	{
		// Ceiling on both edges takes the cells whose origin lies in [start, end). An area
		// spanning 0–12 gets cells 0–2, and the next area, from 12, starts at cell 3. A tree may
		// stand up to one cell past the area's edge.
		var x0 = Mathf.CeilToInt(area.Position.X / CellSize);
		var z0 = Mathf.CeilToInt(area.Position.Y / CellSize);
		var x1 = Mathf.CeilToInt(area.End.X / CellSize);
		var z1 = Mathf.CeilToInt(area.End.Y / CellSize);
		// An empty or inverted area yields zero columns or rows.
		return (x0, z0, Math.Max(0, x1 - x0), Math.Max(0, z1 - z0));
	}

	/// <summary>The tile a placement belongs to, for bucketing trees into tile footprints.</summary>
	public static Vector2I TileOf(TreeId id, float tileSize) =>
		new(
			Mathf.FloorToInt(id.Cx * CellSize / tileSize),
			Mathf.FloorToInt(id.Cz * CellSize / tileSize));

	/// <summary>
	/// The nearest standing tree to <paramref name="point"/>, measured across the ground, within
	/// <paramref name="radius"/>, or <c>null</c>.
	/// </summary>
	public static TreePlacement? Nearest(TerrainSurface surface, Vector3 point, float radius, TreeLedger? ledger = null)
	{
		// One scratch span is shared across every cell, since At overwrites it.
		Span<float> scratch = stackalloc float[15];
		// This searches a square of cells around the point. A radius of 12 gives 3 cells each way,
		// so 49 cells.
		var cells = Mathf.CeilToInt(radius / CellSize);
		var hit = CellOf((float)point.X, (float)point.Z);
		TreePlacement? best = null;
		// Only trees strictly inside the radius count, and on a tie the first one found is kept.
		// Height is ignored.
		var bestSquared = radius * radius;
		for (var dz = -cells; dz <= cells; dz++)
			for (var dx = -cells; dx <= cells; dx++)
			{
				// Full quality, so this finds trees that a lower render quality would have thinned
				// away.
				if (!At(
					surface, new TreeId(hit.Cx + dx, hit.Cz + dz), 1f, scratch, out var placement,
					ledger))
					continue;
				var x = (float)(placement.Position.X - point.X);
				var z = (float)(placement.Position.Z - point.Z);
				var squared = x * x + z * z;
				if (squared >= bestSquared)
					continue;
				bestSquared = squared;
				best = placement;
			}
		return best;
	}
}
