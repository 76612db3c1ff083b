using System;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// One node along a road's centre line: its position, the surface height there, and the distance
/// from the road's start measured along its line.
/// </summary>
public readonly record struct RoadNode(float X, float Z, float Y, float Along);

/// <summary>
/// One road: its class, its centre line, and what it runs from and to.
/// </summary>
public sealed class Road
{
	/// <summary>The embankment's defaults.</summary>
	public const float EmbankmentRun = 2, MinEmbankment = 1.5f, MaxEmbankment = 28;

	/// <summary>
	/// The array is kept as given, not copied, so later changes to it show through Nodes.
	/// </summary>
	public Road(int id, RoadClass kind, RoadNode[] nodes, int fromSettlement, int toSettlement, int joinsRoad)
	{
		Id = id; Class = kind; Nodes = nodes; From = fromSettlement; To = toSettlement; JoinsRoad = joinsRoad;
	}

	/// <summary>Its place among the finished roads.</summary>
	public int Id { get; }

	public RoadClass Class { get; }

	/// <summary>The centre line, in world space.</summary>
	public RoadNode[] Nodes { get; }

	/// <summary>Where the road leaves from; a negative value is the airfield id at -From.</summary>
	public int From { get; }

	/// <summary>The airfield number where <see cref="From"/> is negative, otherwise 0.</summary>
	public int Airfield => From < 0 ? -From : 0;

	/// <summary>Where the road runs to.</summary>
	public int To { get; }

	/// <summary>The road this one joins.</summary>
	public int JoinsRoad { get; }

	/// <summary>Full length, by the centre line; 0 for a road without nodes.</summary>
	public float Length => Nodes.Length == 0 ? 0 : Nodes[^1].Along;

	/// <summary>Half the surfaced strip (3.25 for a road, 1.8 otherwise).</summary>
	public float HalfWidth => HalfWidthOf(Class);

	/// <summary>Half the surfaced strip plus the shoulder.</summary>
	public float CoreHalfWidth => HalfWidth + ShoulderOf(Class);

	/// <summary>Half the surfaced strip a class covers.</summary>
	public static float HalfWidthOf(RoadClass kind) => kind != RoadClass.Tarmac ? 1.8f : 3.25f;

	/// <summary>
	/// With HalfWidthOf, CoreHalfWidth is 4.25 for a road and 2.4 otherwise.
	/// </summary>
	public static float ShoulderOf(RoadClass kind) => kind == RoadClass.Tarmac ? 1f : 0.6f;

	/// <summary>The embankment for a height difference: clamp(|dy| * 2 + min, min, max).</summary>
	public static float EmbankmentFor(float heightDifference) => Math.Clamp(MathF.Abs(heightDifference) * EmbankmentRun + MinEmbankment, MinEmbankment, MaxEmbankment);

	/// <summary>The road's designed surface height at the world position - the closest segment's own
	/// projection, interpolated along it. An empty road answers 0, never NaN.</summary>
	public float DesignAt(float x, float z)
	{
		// Starting at the first node's height lets a one-node road, which has no segment, answer
		// that height.
		float best = float.MaxValue, surface = Nodes.Length == 0 ? 0 : Nodes[0].Y;
		for (int i = 0; i + 1 < Nodes.Length; i++)
		{
			// Squared distances order the same as distances, so no square root is needed. The
			// strict < keeps the earlier segment on a tie.
			float d = Project(Nodes[i], Nodes[i + 1], x, z, out float t);
			if (d < best) { best = d; surface = TerrainNoise.Lerp(Nodes[i].Y, Nodes[i + 1].Y, t); }
		}
		return surface;
	}

	/// <summary>The squared distance from the point to the closest point on one centre-line segment,
	/// and how far along it that point is as a fraction (0 at its start).</summary>
	public static float Project(RoadNode a, RoadNode b, float x, float z, out float t)
	{
		float dx = b.X - a.X, dz = b.Z - a.Z, length = dx * dx + dz * dz;
		t = 0;
		// A zero-length segment keeps t at 0, avoiding a division by zero, and the distance is
		// then to a.
		if (length > 0)
		{
			t = ((x - a.X) * dx + (z - a.Z) * dz) / length;
			// Clamped so the closest point stays on the segment. For a = (0, 0), b = (10, 0) and
			// point (5, 3), t is 0.5 and the result is 9.
			t = t < 0 ? 0 : t > 1 ? 1 : t;
		}
		float ex = x - (a.X + dx * t), ez = z - (a.Z + dz * t);
		return ex * ex + ez * ez;
	}

	/// <summary>
	/// Length is shown in whole metres.
	/// </summary>
	public override string ToString() => $"{Class} road #{Id}, {Length:0} m, {Nodes.Length} nodes";
}
