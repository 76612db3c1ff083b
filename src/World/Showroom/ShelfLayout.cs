using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Showroom;

/// <summary>The facts a finished shelf needs about its slots.</summary>
/// <param name = "Slots">Every slot, in original item order.</param>
/// <param name = "Tiers">Tier count, as given.</param>
/// <param name = "Length">Footprint along the wall.</param>
/// <param name = "Depth">Footprint out from the wall, as given.</param>
/// <param name = "TierHeight">Floor-to-floor spacing, as given.</param>
/// <param name = "BoardThickness">Board thickness, as given.</param>
public readonly record struct ShelfPlan(
	IReadOnlyList<ShelfSlot> Slots,
	int Tiers,
	float Length,
	float Depth,
	float TierHeight,
	float BoardThickness);

/// <summary>One planned grid slot.</summary>
/// <param name = "Index">Slot index, in original item order.</param>
/// <param name = "Centre">Centre of the slot in display-local space.</param>
/// <param name = "Row">Grid row this slot sits in.</param>
public readonly record struct GridSlot(int Index, Vector2 Centre, int Row);

/// <summary>Pure-data slot planning for display furniture, free of any Godot scene.</summary>
public static class ShowroomLayout
{
	/// <summary>How far the footprint target widens each time a candidate is rejected.</summary>
	private const float ShelfStep = 0.005f;

	/// <summary>
	/// The shelf target footprint and slot centres for per-axis item sizes.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Slots fill each tier along the wall, one after another in item order,
	/// starting with the bottom tier.
	/// </para>
	/// <para>
	/// The target width is searched rather than assumed: a tier takes as long as its
	/// items are wide, so a target between two of them leaves the larger one alone in
	/// a tier. The shortest footprint whose items all fit within the tier count is
	/// the tightest display of them.
	/// </para>
	/// </remarks>
	public static ShelfPlan Shelf(
		IReadOnlyList<Vector3> itemSizes,
		int tiers = 4,
		float tierHeight = 0.9f,
		float boardThickness = 0.06f,
		float depth = 0.7f,
		float gap = 0.12f,
		float maxFootprint = 0.6f)
	{
		// An empty list gives no slots and zero length, with the other fields passed through, even
		// a tier count below one.
		if (itemSizes is null || itemSizes.Count == 0)
			return new ShelfPlan([], tiers, 0f, depth, tierHeight, boardThickness);

		// Clamped to one so the width search and the per-tier extent array always have a tier to
		// fill.
		var tiersFit = Math.Max(1, tiers);
		var count = itemSizes.Count;
		// nothing on the shelf top reaches the tier above
		var clearance = MathF.Max(0f, tierHeight - boardThickness - 0.05f);
		var widths = new float[count];
		var heights = new float[count];
		var sum = 0f;
		for (var i = 0; i < count; i++) {
			var size = itemSizes[i];
			// a shelf holds display objects; an oversize one is clamped, not spanned
			var width = (float)Math.Clamp(size.X, 0d, maxFootprint);
			// taller than a tier it sits on clips through the board above
			var height = (float)Math.Clamp(size.Y, 0d, clearance);
			widths[i] = width;
			heights[i] = height;
			sum += width;
		}

		// The average width per tier is a lower bound. The target widens in 0.005 steps until
		// greedy filling fits, which always happens once one tier holds everything. Example: three
		// 0.5-wide items, two tiers, gap 0.12 start at 0.75 and stop near 1.12, with two items on
		// the bottom tier and one above.
		var target = sum / tiersFit;
		while (!CanFitInTiers(widths, tiersFit, target, gap))
			target += ShelfStep;

		var slots = new ShelfSlot[count];
		var tier = 0;
		var cursor = 0f;
		var inTier = 0;
		var extentPerTier = new float[tiersFit];
		for (var i = 0; i < count; i++) {
			var width = widths[i];
			var height = heights[i];

			var atWall = inTier == 0;
			// This is the same break rule the search accepted, so tiers here match the ones it
			// counted. The first item in a tier always goes at the wall.
			if (!atWall && cursor + gap + width > target) {
				extentPerTier[tier] = cursor;
				tier += 1;
				cursor = 0f;
				inTier = 0;
				atWall = true;
			}

			var start = atWall ? 0f : cursor + gap;
			var center = start + width * 0.5f;
			// The item rests on the top face of its tier's board, which sits one board thickness
			// above the tier floor.
			var centerY = tier * tierHeight + boardThickness + height * 0.5f;
			slots[i] = new ShelfSlot(i, tier, new Vector3(center, centerY, 0f), 0f);
			cursor = start + width;
			inTier += 1;
		}

		// Records the last tier, which has no later break to store it.
		if (tier < tiersFit) extentPerTier[tier] = cursor;
		var maxExtent = 0f;
		for (var i = 0; i < tiersFit; i++)
			if (extentPerTier[i] > maxExtent) maxExtent = extentPerTier[i];

		// Items start flush at zero, so only the far end gets a gap of margin.
		var length = maxExtent + gap;
		// Returns the requested tier count, not the clamped one.
		return new ShelfPlan(slots, tiers, length, depth, tierHeight, boardThickness);
	}

	/// <summary>Whether every item fits within <paramref name="tiers"/> tiers no wider than <paramref name="target"/>.</summary>
	private static bool CanFitInTiers(float[] widths, int tiers, float target, float gap)
	{
		var needed = 0;
		var cursor = 0f;
		var empty = true;
		foreach (var width in widths) {
			if (width > target) return false;
			if (empty) {
				cursor = width;
				empty = false;
			} else if (cursor + gap + width <= target) {
				cursor += gap + width;
			} else {
				needed += 1;
				// Here `needed` counts breaks, so reaching `tiers` means one tier too many.
				if (needed >= tiers) return false;
				cursor = width;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns display slot centres for the provided item footprints.
	/// </summary>
	/// <param name = "footprints">Item footprint sizes in X/Z.</param>
	/// <param name = "gap">Gap between footprints.</param>
	/// <param name = "maxRowWidth">Maximum row width.</param>
	public static IReadOnlyList<GridSlot> Grid(IReadOnlyList<Vector2> footprints, float gap, float maxRowWidth)
	{
		if (footprints is null || footprints.Count == 0) return [];

		var rows = new List<List<int>>();
		var currentRow = new List<int>();
		var currentWidth = 0f;
		for (var index = 0; index < footprints.Count; ++index) {
			// Negative sizes count as zero. The first item of a row is always taken, even when it
			// is wider than the row limit.
			var width = MathF.Max(0f, (float)footprints[index].X);
			if (currentRow.Count == 0) {
				currentRow.Add(index);
				currentWidth = width;
			} else if (currentWidth + gap + width <= maxRowWidth) {
				currentRow.Add(index);
				currentWidth += gap + width;
			} else {
				rows.Add(currentRow);
				currentRow = [index];
				currentWidth = width;
			}
		}
		if (currentRow.Count > 0) rows.Add(currentRow);

		var slots = new List<GridSlot>(footprints.Count);
		var rowStart = 0f;
		for (var rowIndex = 0; rowIndex < rows.Count; ++rowIndex) {
			var row = rows[rowIndex];
			var rowDepth = 0f;
			for (var slot = 0; slot < row.Count; ++slot) {
				// A row is as deep as its deepest item. Shallower items are centred in that band.
				var depth = MathF.Max(0f, (float)footprints[row[slot]].Y);
				if (depth > rowDepth) rowDepth = depth;
			}

			var centerZ = rowStart + rowDepth * 0.5f;
			var cursorX = 0f;
			for (var slot = 0; slot < row.Count; ++slot) {
				var index = row[slot];
				var width = MathF.Max(0f, (float)footprints[index].X);
				var centerX = cursorX + width * 0.5f;
				slots.Add(new GridSlot(index, new Vector2(centerX, centerZ), rowIndex));
				cursorX += width + gap;
			}

			// Example: footprints (1,1), (1,2) and (1,1), gap 0.5, limit 2.5 give row 0 at Z 1
			// with X 0.5 and 2.0, and row 1 at Z 3.0.
			rowStart += rowDepth + gap;
		}

		return slots;
	}
}
