using System;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// A standing tree's collision column — invisible, one per tree, rising from
/// the ground with a height that follows the tree's.
public sealed partial class TreeTrunk : StaticBody3D
{
	/// The tallest trunk, in metres.
	public const float TallestTrunk = 25f;

	/// Whether the segment runs through a standing tree's trunk, and where it
	/// first meets one (the earliest along its way). Cells along the segment,
	/// grown by a margin, are scanned against the ground-rooted columns
	/// (XZ circle by the trunk radius, height from the root), so no shape
	/// resources are needed.
	public static bool TrunkAlong(
		TerrainSurface surface,
		TreeLedger ledger,
		Vector3 from,
		Vector3 to,
		out TreePlacement hit,
		out Vector3 point)
	{
		hit = default;
		point = default;

		const float Grow = 1.5f;

		// The XZ box of the segment is grown by Grow so that trunks rooted just outside it are
		// still tested.
		TreeId first = TreeIndex.CellOf(Mathf.Min(from.X, to.X) - Grow, Mathf.Min(from.Z, to.Z) - Grow);
		TreeId last = TreeIndex.CellOf(Mathf.Max(from.X, to.X) + Grow, Mathf.Max(from.Z, to.Z) + Grow);
		Span<float> seen = stackalloc float[15];

		var origin2D = new Vector2(from.X, from.Z);
		var delta2D = new Vector2(to.X - from.X, to.Z - from.Z);
		float lengthSquared = (float)delta2D.LengthSquared();
		float entered = float.MaxValue;
		for (int cz = first.Cz; cz <= last.Cz; cz++)
		{
			for (int cx = first.Cx; cx <= last.Cx; cx++)
			{
				if (!TreeIndex.At(surface, new TreeId(cx, cz), 1f, seen, out var tree, ledger))
				{
					continue;
				}
				float radius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;
				var offset = origin2D - new Vector2(tree.Position.X, tree.Position.Z);
				// Positive means the start lies outside the trunk circle in XZ.
				float intercept = (float)(offset.LengthSquared() - radius * radius);
				float entry;
				Vector3 at;
				if (intercept > 0f)
				{
					if (lengthSquared < 1e-6f)
					{
						continue; // a point outside the cylinder never enters it
					}
					float t2 = (float)offset.Dot(delta2D);
					// Solves |offset + t·delta|² = r², where t2 is half the linear term. The
					// smaller root is where the segment enters.
					float discriminant = t2 * t2 - lengthSquared * intercept;
					if (discriminant < 0f)
					{
						continue;
					}
					entry = (-t2 - Mathf.Sqrt(discriminant)) / lengthSquared;
					// A negative entry means the circle lies behind the start.
					if (entry < 0f)
					{
						continue;
					}
				}
				else
				{
					// The segment starts inside the column.
					entry = 0f;
				}
				// Skips hits past the segment's end and any hit later than the earliest found so
				// far.
				if (entry > 1f || entry >= entered)
				{
					continue;
				}
				at = from.Lerp(to, entry);
				float height = Mathf.Max(1f, tree.Height * TrunkHeightFraction);
				// Only the entry point's height is tested against the column, from the root up to
				// the same height Create uses.
				if (at.Y < tree.Position.Y || at.Y > tree.Position.Y + height)
				{
					continue;
				}
				entered = entry;
				hit = tree;
				point = at;
			}
		}
		// Still float.MaxValue when no trunk was hit.
		if (entered > 1f)
		{
			return false;
		}
		return true;
	}
}
