namespace Zalteno.Core.World.Gen.Civil;

/// <summary>A point on a road: position, height, and its station along it in metres from its start.</summary>
public readonly record struct RoadNode(float X, float Z, float Y, float Along);

/// <summary>
/// One road or track, decided at gen time: where it runs, how wide, and how it rises and falls.
///
/// Nothing here is simulated - a road has no agents, planners or beliefs. The height profile below is shared by the passes that shape
/// the road and the ground around it, so the road and its embankments meet the same line.
/// </summary>
public sealed class Road
{
    /// <summary>
    /// How much embankment the road gets per metre of height difference to the ground: the shoulder stays about double the rise it
    /// must cover, so its grade is about half.
    /// </summary>
    public const float EmbankmentRun = 2f;

    /// <summary>The smallest height above the ground either way, so the road's own sheet is never level with it and the rise shows.</summary>
    public const float MinEmbankment = 1.5f;

    /// <summary>The largest embankment any height difference gets.</summary>
    public const float MaxEmbankment = 28f;

    public Road(int id, RoadClass kind, RoadNode[] nodes, int fromSettlement, int toSettlement, int joinsRoad)
    {
        Id = id; Class = kind; Nodes = nodes; From = fromSettlement; To = toSettlement; JoinsRoad = joinsRoad;
    }

    public int Id { get; }
    public RoadClass Class { get; }

    /// <summary>In the order walked from <see cref="From"/> to <see cref="To"/>.</summary>
    public RoadNode[] Nodes { get; }

    public int From { get; }
    public int To { get; }

    /// <summary>The road this one branches from, or <b>-1</b> where it runs between two settlements.</summary>
    public int JoinsRoad { get; }

    /// <summary>
    /// Along is measured from the start, so the last node's station is the whole length.
    /// </summary>
    public float Length => Nodes.Length == 0 ? 0f : Nodes[^1].Along;

    /// <summary>Half the width of the carriageway: what the sheet is cut to and what the traffic is confined to.</summary>
    public float HalfWidth => HalfWidthOf(Class);

    /// <summary>Half the width of the core: the carriageway plus a shoulder of hardened ground the traffic does not need but the
    /// embankment slope does not get either, so the sheet does not run out underfoot.</summary>
    public float CoreHalfWidth => HalfWidth + ShoulderOf(Class);

    /// <summary>
    /// Anything not a Road, such as a track, gets the narrow width: 3.6 m across against 6.5 m.
    /// </summary>
    public static float HalfWidthOf(RoadClass kind) => kind == RoadClass.Road ? 3.25f : 1.8f;

    public static float ShoulderOf(RoadClass kind) => kind == RoadClass.Road ? 1f : 0.6f;

    /// <summary>
    /// The embankment for ground that is <paramref name="heightDifference"/> off the road: twice the rise plus the minimum, clamped
    /// between <see cref="MinEmbankment"/> and <see cref="MaxEmbankment"/>.
    ///
    /// Pure, so the terrain's design pass and the tests agree on it.
    /// </summary>
    public static float EmbankmentFor(float heightDifference) =>
        Math.Clamp(MathF.Abs(heightDifference) * EmbankmentRun + MinEmbankment, MinEmbankment, MaxEmbankment);

    /// <summary>
    /// The height the road runs at here: the nearest node-to-node segment's height at the projection of the point onto it - so the road
    /// rises and falls the way it was cut - or <b>0</b> with no nodes at all, which no real road has.
    /// </summary>
    public float DesignAt(float x, float z)
    {
        var nearest = float.MaxValue;
        // A single node has no segments, so its own height is returned.
        var y = Nodes.Length == 0 ? 0f : Nodes[0].Y;

        for (var i = 0; i + 1 < Nodes.Length; i++)
        {
            var distance = Project(Nodes[i], Nodes[i + 1], x, z, out var t);
            // Strict comparison: on a tie the earlier segment wins, so where two segments meet the
            // node is not re-evaluated.
            if (distance >= nearest) continue;

            nearest = distance;
            y = TerrainNoise.Lerp(Nodes[i].Y, Nodes[i + 1].Y, t);
        }

        return y;
    }

    /// <summary>
    /// The squared distance from the point to the segment, and where along it (0 at its first node, 1 at the second) the point falls, so
    /// the caller interpolates whatever it measures along the line rather than this type knowing what that is.
    /// </summary>
    public static float Project(RoadNode a, RoadNode b, float x, float z, out float t)
    {
        var dx = b.X - a.X;
        var dz = b.Z - a.Z;
        var lengthSquared = dx * dx + dz * dz;
        t = 0f;

        // Coincident nodes leave t at 0, and the distance is to the first node.
        if (lengthSquared > 0f)
        {
            t = ((x - a.X) * dx + (z - a.Z) * dz) / lengthSquared;
            // Clamped so points beyond either end measure to the endpoint, not to the extended
            // line.
            t = t < 0f ? 0f : t > 1f ? 1f : t;
        }

        var px = x - (a.X + dx * t);
        var pz = z - (a.Z + dz * t);
        return px * px + pz * pz;
    }

    public override string ToString() => $"{Class} road #{Id}, {Length:0} m, {Nodes.Length} nodes";
}
