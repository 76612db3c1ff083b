using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// Where the buildings of a settlement go and what pieces they are made of.
/// The plan grid is 2 metres a cell, and every building is composed from
/// placed pieces: foundations, steps, walls per storey, floors, stairs and a
/// roof.
/// </summary>
public static class SettlementBuildings
{
    /// <summary>A cell of the plan grid, in metres.</summary>
    const float Cell = 2.0f;

    /// <summary>The height of one storey.</summary>
    const float WallHeight = 2.5f;

    /// <summary>How far a plain wall piece is stretched upward to fill a storey.</summary>
    const float WallStretch = 1.25f;

    /// <summary>The thickness of an upper floor.</summary>
    const float FloorThickness = 0.2f;

    /// <summary>What a floor is kept short of the walls around it.</summary>
    const float FloorBite = 0.02f;

    const float DoorstepDepth = 3f;

    /// <summary>The thickness of a stone wall, and how far a roof overhangs the gables.</summary>
    public const float Overhang = 0.3f;
    /// <summary>Between one house's wall and the next's, for the alley between them.</summary>
    const float Gap = 2.5f;
    const float Setback = 3.0f;
    const float MaxUneven = 1.8f;
    const float GableDepth = 0.2f;
    /// <summary>The first cell of the stairwell, and how many cells it spans.</summary>
    const int StairCell = 1;
    const int StairCells = 2;

    /// <summary>How much room the settlement's square needs around its centre.</summary>
    public static float PlazaRadius(SettlementKind kind) => kind switch
    {
        SettlementKind.Capital => 14f,
        SettlementKind.City => 11f,
        // No plaza of its own: the dwelling stands near the centre.
        SettlementKind.Homestead => 2f,
        _ => 6.5f,
    };

    static readonly Blueprint[] VillageTypes =
    {
        new("cottage", 4, 3, 1, false, false, true, 4),
        new("cottage", 3, 3, 1, false, false, true, 1.5f),
        new("cabin", 3, 2, 1, false, false, true, 2),
        new("longhouse", 5, 3, 1, false, false, true, 2),
        new("farmhouse", 5, 3, 2, false, false, true, 2),
        new("farmhouse", 4, 3, 2, false, false, true, 1.0f),
        new("storehouse", 3, 3, 1, true, false, false, 1.0f),
        new("shed", 2, 2, 1, false, false, false, 2.5f),
        new("barn", 5, 4, 1, false, true, false, 1.5f),
        new("barn", 6, 4, 1, false, true, false, 0.7f),
    };

    static readonly Blueprint[] CityTypes =
    {
        new("townhouse", 4, 3, 2, true, false, true, 3.5f),
        new("rowhouse", 4, 3, 3, true, false, true, 2),
        new("rowhouse", 4, 4, 3, true, false, true, 1, AllStone: true),
        new("stonehouse", 4, 4, 1, true, false, true, 2.5f),
        new("manor", 6, 4, 2, true, false, true, 1, AllStone: true),
        new("shop", 5, 3, 1, true, false, true, 1.5f),
        new("inn", 7, 4, 2, false, false, true, 0.8f),
        new("hall", 6, 4, 1, true, true, true, 1),
        new("warehouse", 6, 5, 1, true, true, false, 0.8f),
        // Smaller houses between the greater ones.
        new("cottage", 4, 3, 1, false, false, true, 1.5f),
        new("shed", 2, 2, 1, false, false, false, 0.8f),
    };

    /// <summary>
    /// The tall concrete buildings a capital raises near its centre.
    /// </summary>
    static readonly Blueprint[] TowerTypes =
    {
        new("tower", 4, 4, 4, true, false, true, 3, Tower: true),
        new("tower", 4, 4, 6, true, false, true, 2, Tower: true),
        new("highrise", 4, 4, 5, true, false, true, 2, Tower: true),
        new("highrise", 4, 4, 8, true, false, true, 1, Tower: true),
        new("block", 6, 4, 4, true, false, true, 1.5f, Tower: true),
        new("block", 7, 5, 6, true, false, true, 1, Tower: true),
        new("highrise", 5, 5, 7, true, false, true, 1, Tower: true),
    };

    static readonly Blueprint[] HomesteadTypes =
    {
        new("cottage", 4, 3, 1, false, false, true, 1),
        new("farmhouse", 4, 3, 2, false, false, true, 0.6f),
        new("cabin", 3, 2, 1, false, false, true, 0.5f),
    };

    static readonly (uint Paint, float Weight)[] TimberPaints =
    {
        (9185822u, 4f), (0u, 2f), (13213774u, 1.4f), (15131091u, 1.2f), (9345696u, 1f),
        (6189910u, 0.6f), (3879984u, 0.6f),
    };

    static readonly (uint Paint, float Weight)[] StonePaints =
    {
        (0u, 3f), (14933714u, 2f), (12558970u, 1.5f), (14732692u, 1f), (14069664u, 0.8f),
        (7236198u, 0.8f),
    };

    static readonly (uint Paint, float Weight)[] ConcretePaints =
    {
        (10262931u, 3f), (9341571u, 2f), (9409430u, 1.5f), (11578014u, 1.2f), (7696748u, 0.8f),
        (10918022u, 0.5f),
    };

    static readonly (uint Paint, float Weight)[] RoofPaints =
    {
        (0u, 2.5f), (4869717u, 2f), (9059110u, 1.5f), (5595199u, 0.8f), (2828326u, 1f),
    };

    static readonly float[] Pitches = { 0.8f, 1f, 1f, 1.25f };

    /// <summary>
    /// A kind of building: its footprint in cells, its storeys, what it is
    /// built of and how often it is rolled.
    /// </summary>
    sealed record Blueprint(string Type, int Cells, int Rows, int Storeys, bool Stone, bool Tall, bool Windows, float Weight,
        bool Tower = false, bool AllStone = false);

    /// <summary>
    /// A place a building may go, facing along (ForwardX, ForwardZ); Key seeds
    /// which blueprint it rolls and breaks ties when plots are sorted.
    /// </summary>
    readonly record struct Plot(Blueprint Type, float X, float Z, float ForwardX, float ForwardZ, int Key);

    /// <summary>
    /// The buildings of a settlement. Plots are gathered along both sides of
    /// every road, in rings around the square and, for a city, on a grid; they
    /// are tried nearest the centre first, each taken only where the
    /// settlement allows it, off every road and every building already placed,
    /// and on ground flat enough.
    /// </summary>
    public static List<SettlementBuilding> Lay(Settlement settlement, IReadOnlyList<Road> roads,
        Func<float, float, float> ground, int seed, int firstId)
    {
        var placed = new List<SettlementBuilding>();
        bool city = SettlementKinds.IsCity(settlement.Kind);
        bool capital = settlement.Kind == SettlementKind.Capital;
        bool homestead = settlement.Kind == SettlementKind.Homestead;
        var roadTypes = homestead ? HomesteadTypes : city ? CityTypes : VillageTypes;
        // At most 72 buildings in a capital, 42 in a city, one at a homestead
        // and 11 in a village.
        int cap = capital ? 72 : (city ? 42 : (homestead ? 1 : 11));
        float plaza = PlazaRadius(settlement.Kind);

        var plots = new List<Plot>();
        foreach (var road in roads)
        {
            var nodes = road.Nodes;
            for (int k = 0; k + 1 < nodes.Length; k++)
            {
                var a = nodes[k];
                // Road plots come only from segment starts inside the settlement and away from its
                // rim (edge at most 0.8); a segment's far end is not tested.
                if (!settlement.Placement(a.X, a.Z, out float edge))
                    continue;
                if (edge > 0.8f)
                    continue;
                var b = nodes[k + 1];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                float run = MathF.Sqrt(dx * dx + dz * dz);
                // A zero-length segment has no direction to build along, and dividing by its
                // length would give NaN.
                if (run <= 0.001f)
                    continue;
                dx /= run; dz /= run;
                for (int s = -1; s <= 1; s += 2)
                {
                    // (nx, nz) is the unit normal to the road, flipped by s for each side; the
                    // plot faces back toward the road along -n.
                    float nx = -dz * s, nz = dx * s;
                    for (int r = 0, few = city ? 2 : 1; r < few; r++)
                    {
                        // The key is unique per road, segment, side and row: the 100003 stride
                        // keeps roads apart while a segment uses k*4, two bits for side and row.
                        // Segment 5 on road 2, right side (s = 1), second row gives 200006 + 20 +
                        // 2 + 1 = 200029.
                        int key = road.Id * 100003 + k * 4 + ((s + 1) / 2) * 2 + r;

                        var type = Pick(capital && edge < 0.35f ? TowerTypes : roadTypes, seed, settlement.Id, key);
                        // Plots sit past the road's half width, the setback and half the
                        // building's depth, so the front wall starts Setback from the road core; a
                        // city's second row stands 9.5 m further out.
                        float off = road.CoreHalfWidth + Setback + type.Rows * Cell / 2f
                            + r * 9.5f;
                        plots.Add(new Plot(type, a.X + nx * off, a.Z + nz * off, -nx, -nz, key));
                    }
                }
            }
        }

        // Rings of plots around the square, facing it: towers in a capital's
        // two inner rings.
        for (int ring = 0; ring < (capital ? 3 : city ? 2 : 1); ring++)
            for (int k = 0; k < 8; k++)
            {
                var (nx, nz) = RingOffset(k);
                // Ring keys run -1 to -24, so they never clash with road keys (non-negative) or
                // grid keys (from 2,000,000).
                int key = -1 - (ring * 8 + k);
                var type = Pick(capital && ring < 2 ? TowerTypes : roadTypes, seed, settlement.Id, key);
                // Each ring is 16 m further out, starting 4 m beyond the plaza's setback, plus
                // half the depth of the building rolled for it.
                float off = plaza + Setback + 4 + ring * 16f + type.Rows * Cell / 2f;
                plots.Add(new Plot(type, settlement.X + nx * off, settlement.Z + nz * off, -nx, -nz, key));
            }

        // A city also fills a 20 metre grid, each plot facing the centre
        // along its longer axis.
        if (city)
        {
            int R = (int)(settlement.Radius / 20f);
            for (int a = -R; a <= R; a++)
                for (int b = -R; b <= R; b++)
                {
                    float x = settlement.X + a * 20f, z = settlement.Z + b * 20f;
                    if (!settlement.Placement(x, z, out float edge) || edge > 0.75f)
                        continue;
                    float fx, fz;
                    // Grid plots face the centre along whichever axis is further from it; on the
                    // diagonal (|a| == |b|) they face along x.
                    if (Math.Abs(a) < Math.Abs(b))
                    {
                        float sign = b > 0 ? -1f : 1f;
                        fx = 0f;
                        fz = sign;
                    }
                    else
                    {
                        float sign = a > 0 ? -1f : 1f;
                        fx = sign;
                        fz = 0f;
                    }
                    // The +64 offsets keep a and b positive within 128 per axis, so each grid cell
                    // gets its own key as long as R stays under 64.
                    int key = 2_000_000 + (a + 64) * 128 + b + 64;
                    var type = Pick(capital && edge < 0.35f ? TowerTypes : roadTypes, seed, settlement.Id, key);
                    plots.Add(new Plot(type, x, z, fx, fz, key));
                }
        }

        // Plots are tried nearest the centre first; equal distances fall back to Key so the order,
        // and so the layout, does not depend on the list's order.
        plots.Sort((p, q) =>
        {
            float dp = (p.X - settlement.X) * (p.X - settlement.X) + (p.Z - settlement.Z) * (p.Z - settlement.Z);
            float dq = (q.X - settlement.X) * (q.X - settlement.X) + (q.Z - settlement.Z) * (q.Z - settlement.Z);
            // Exact float equality is enough here: the fallback only needs a consistent order for
            // plots at one distance.
            return dp == dq ? p.Key.CompareTo(q.Key) : dp.CompareTo(dq);
        });
        foreach (var plot in plots)
        {
            // Plots that fail placement do not count, so the cap bounds buildings placed, not
            // plots tried.
            if (placed.Count >= cap)
                break;
            TryPlace(settlement, plot.Type, plot.X, plot.Z, plot.ForwardX, plot.ForwardZ,
                roads, ground, placed, firstId, plaza);
        }
        return placed;
    }

    static bool TryPlace(Settlement settlement, Blueprint type, float x, float z,
        float fx, float fz, IReadOnlyList<Road> roads, Func<float, float, float> ground,
        List<SettlementBuilding> placed, int firstId, float plaza)
    {
        float width = type.Cells * Cell;
        float depth = type.Rows * Cell;
        // Placement is tested again with a looser rim limit (0.82) than the plots were gathered
        // with, since ring plots were never tested at all.
        if (!settlement.Placement(x, z, out float edge) || edge > 0.82f)
            return false;
        float dxp = x - settlement.X, dzp = z - settlement.Z;
        // Extent is half the footprint's diagonal, the furthest any corner reaches from the
        // centre, so the plaza test holds at any facing.
        float extent = MathF.Sqrt(width * width + depth * depth) * 0.5f;
        // Never on the plaza, nor overlapping another building with its
        // margin around it.
        if (dxp * dxp + dzp * dzp < (plaza + extent + 1f) * (plaza + extent + 1f))
            return false;
        foreach (var other in placed)
        {
            // The 2.5 m added to each side of the footprint is the alley margin; only the new
            // building is widened, not the other.
            if (Overlaps(x, z, fx, fz, width + 2.5f, depth + 2.5f, other))
                return false;
        }

        // The building's sideways axis, at right angles to its forward one.
        float ux = fz, uz = -fx;

        var walls = new List<PiecePlacement>();

        float minGround = float.MaxValue, maxGround = float.MinValue;
        // Nine samples: the corners, edge midpoints and centre of the footprint. Any of them near
        // a road rejects the plot, and together they bound the ground height.
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
            {
                float gx = x + ux * i * width * 0.5f + fx * j * depth * 0.5f;
                float gz = z + uz * i * width * 0.5f + fz * j * depth * 0.5f;
                if (NearRoad(roads, gx, gz, Cell + 0.25f))
                    return false;
                float h = ground(gx, gz);
                minGround = MathF.Min(minGround, h);
                maxGround = MathF.Max(maxGround, h);
            }

        // Ground below 1 is refused, as is a footprint whose samples differ by more than
        // MaxUneven.
        if (minGround < 1f || maxGround - minGround > MaxUneven)
            return false;

        // The floor sits just above the highest sampled ground; the
        // foundation reaches down below the lowest.
        float floorTop = maxGround + 0.25f;
        Compose(type, x, z, fx, fz, floorTop, minGround - 0.25f, walls);
        placed.Add(new SettlementBuilding(firstId + placed.Count, type.Type, x, z, fx, fz,
            width, depth, floorTop, walls.ToArray(), type.Tower));
        return true;
    }

    /// <summary>
    /// The pieces of one building: a foundation under every cell, steps at the
    /// door, each storey's walls as solved per face by
    /// <see cref="SettlementFacade"/>, floors and stairs between the storeys,
    /// and then either a tower's flat top with its parapet or a pitched roof
    /// with gables and, sometimes, a chimney.
    /// </summary>
    static void Compose(Blueprint type, float x, float z, float fx, float fz, float floorTop,
        float footing, List<PiecePlacement> into)
    {
        float width = type.Cells * Cell, depth = type.Rows * Cell;
        float ux = fz, uz = -fx;

        string foundation = type.Stone ? "stone_foundation" : "wood_foundation";
        float foundC = type.Stone ? 0.4f : Overhang;
        // Each building's looks are seeded from its position alone, so the same spot always gets
        // the same paints, pitch, door cell and facades.
        uint hash = unchecked((uint)((int)(x * 73f + z * 131f) * -1640531535));
        uint timberPaint = Choose(TimberPaints, Mix(hash, 1u));
        uint stonePaint = Choose(type.Tower ? ConcretePaints : StonePaints, Mix(hash, 2u));
        uint roofPaint = Choose(RoofPaints, Mix(hash, 3u));
        float pitch = Pitches[(int)(Mix(hash, 4u) % (uint)Pitches.Length)];
        // The door goes in an inner cell, 1 to Cells-2, on a house four cells or wider; narrower
        // ones use the middle cell. With Cells = 5 the door lands in cell 1, 2 or 3.
        int doorCell = type.Cells >= 4 ? 1 + (int)(Mix(hash, 5u) % (uint)(type.Cells - 2)) : type.Cells / 2;
        // The foundation reaches from the footing up to the floor, but never less than one piece's
        // own height. The scale divides by foundC because a foundation piece is that tall at scale
        // 1.
        float foundHeight = MathF.Max(foundC, floorTop - footing);

        for (int i = 0; i < type.Cells; i++)
            for (int j = 0; j < type.Rows; j++)
                P(foundation, CellX(i, width), floorTop - foundHeight, CellZ(j, depth),
                    0f, 1f, 1f, foundHeight / foundC, 1f);
        // Steps sit 1.5 m in front of the front wall at the door cell, dropped 2 m below the
        // floor.
        P(type.Stone ? "stone_steps" : "wood_steps", CellX(doorCell, width), floorTop - 2f,
            depth * 0.5f + 1.5f, 0f, 1f, 1f, 1f, 1f);

        // A tall building has two wall levels whatever its storey count; it has no upper floors or
        // stairs, so it reads as one high room with a windowless ground level.
        int levels = type.Tall ? 2 : type.Storeys;
        float y = floorTop;
        var front = SettlementFacade.Solve(type.Cells, levels, Windowed, doorCell, StoneAt, hash);
        // Each face uses its own salt on the hash so facades differ; only the front gets a door
        // (-1 means none).
        var back = SettlementFacade.Solve(type.Cells, levels, Windowed, -1, StoneAt, hash ^ 0x1111u);
        var right = SettlementFacade.Solve(type.Rows, levels, l => Windowed(l) && type.Rows >= 2, -1, StoneAt, hash ^ 0x2222u);
        var left = SettlementFacade.Solve(type.Rows, levels, l => Windowed(l) && type.Rows >= 2, -1, StoneAt, hash ^ 0x3333u);

        for (int level = 0; level < levels; level++)
        {
            bool upper = level > 0;
            bool stone = StoneAt(level);
            float thick = stone ? Overhang : 0.2f;
            float below = 0f;
            // An upper storey starts with a floor over every cell except the stairwell cells in
            // the row the flight below arrives in. The walls then start FloorThickness higher, and
            // below carries that gap into Wall.
            if (upper && !type.Tall)
            {
                for (int i = 0; i < type.Cells; i++)
                    for (int j = 0; j < type.Rows; j++)
                        if (!HasStairs(type) || !IsStairwell(i) || j != StairRow(level - 1, type.Rows))
                            Floor(i, j, y, thick);
                y += FloorThickness;
                below = FloorThickness;
            }

            string wall = stone ? "stone_wall" : "wood_wall";
            string window = stone ? (type.Tower ? "concrete_window" : "stone_window") : "wood_window";
            string door = stone ? "stone_doorway" : "wood_doorway";
            // Which piece a facade tile is built of on this storey.
            string Tile(FacadeTile tile)
                => tile == FacadeTile.Window ? window :
                    tile == FacadeTile.Door ? door : wall;

            // Stairs are laid on every storey but the top one; a tower gets one on its top storey
            // too, rising to the roof.
            if (HasStairs(type) && (level + 1 < levels || type.Tower))
                Stairs(level, thick);

            // Inner timber partitions across a long building, each with a
            // doorway in its middle row.
            if (type.Cells >= 5 && !type.Tall)
            {
                // Partitions stand every third cell, starting at cell 4 and never at the end
                // wall, so a 5-cell building gets one at x = -5 + 8 = 3 m from its centre.
                for (int c = 4; c < type.Cells; c += 3)
                {
                    float lx = -width * 0.5f + Cell * c;
                    for (int j = 0; j < type.Rows; j++)
                    {
                        string piece = j == type.Rows / 2 ? "wood_doorway" : "wood_wall";
                        var (lz, stretch) = Butted(j, depth, thick);
                        Wall(piece, "wood_wall", lx, lz, 1f, 0f, stretch, 0u);
                    }
                }
            }

            for (int i = 0; i < type.Cells; i++)
            {
                float lx = CellX(i, width);
                Wall(Tile(front[i, level]), wall, lx, depth * 0.5f - thick * 0.5f, 0f, 1f, 1f, below: below);
                // The back is read in reverse, so its tiles run left to right as seen from behind.
                Wall(Tile(back[type.Cells - 1 - i, level]), wall, lx, -(depth * 0.5f) + thick * 0.5f, 0f, -1f, 1f,
                    below: below);
            }

            for (int j = 0; j < type.Rows; j++)
            {
                var (lz, stretch) = Butted(j, depth, thick);
                Wall(Tile(right[j, level]), wall, width * 0.5f - thick * 0.5f, lz, 1f, 0f, stretch, below: below);
                Wall(Tile(left[j, level]), wall, -(width * 0.5f) + thick * 0.5f, lz, -1f, 0f, stretch, below: below);
            }

            // Balconies under every other window of a tower's upper storeys.
            if (type.Tower && upper && type.Cells >= 4)
            {
                // The balcony reaches 0.65 m past the front face, short by FloorBite, and hangs
                // just under the floor line.
                float reach = depth * 0.5f + 0.65f - FloorBite;
                float ly = y - 0.15f - 0.01f;
                for (int i = 0; i < type.Cells; i++)
                {
                    // One bit of the hash picks whether even or odd cells get balconies, giving
                    // every other window at most.
                    if (i % 2 != (int)(Mix(hash, 9u) & 1u))
                        continue;
                    if (front[i, level] == FacadeTile.Window)
                        P("concrete_balcony", CellX(i, width), ly, reach, 0f, 1f, 0.98f, 1f, 1f);
                    if (back[type.Cells - 1 - i, level] == FacadeTile.Window)
                        P("concrete_balcony", CellX(i, width), ly, -reach, 0f, -1f, 0.98f, 1f, 1f);
                }
            }

            y += WallHeight;
        }

        if (type.Tower)
        {
            // A flat top with a low parapet and a coping around it.
            for (int i = 0; i < type.Cells; i++)
                for (int j = 0; j < type.Rows; j++)
                    if (!HasStairs(type) || !IsStairwell(i) || j != StairRow(levels - 1, type.Rows))
                        Floor(i, j, y, Overhang);

            float parapet = 0.4f;
            for (int i = 0; i < type.Cells; i++)
            {
                P("stone_wall", CellX(i, width), y, depth * 0.5f - 0.15f, 0f, 1f, 1f, parapet, 1f);
                P("stone_wall", CellX(i, width), y, -(depth * 0.5f) + 0.15f, 0f, -1f, 1f, parapet, 1f);
            }
            for (int j = 0; j < type.Rows; j++)
            {
                var (lz, stretch) = Butted(j, depth, Overhang);
                P("stone_wall", width * 0.5f - 0.15f, y, lz, 1f, 0f, stretch, parapet, 1f);
                P("stone_wall", -(width * 0.5f) + 0.15f, y, lz, -1f, 0f, stretch, parapet, 1f);
            }

            // Parapet pieces are scaled 0.4 on a 2 m wall height, so the coping goes on at 0.8 m
            // above the roof.
            float copingY = y + parapet * 2f;
            float copingZ = depth * 0.5f - Overhang + 0.25f;
            for (int i = 0; i < type.Cells; i++)
            {
                // The end cells stretch 0.2 m past the corners so the coping's runs meet.
                float before = i == 0 ? 0.2f : 0f;
                float after = i == type.Cells - 1 ? 0.2f : 0f;
                float span = (2f + before + after) / 2f;
                float lx = CellX(i, width) + (after - before) * 0.5f;
                P("stone_foundation", lx, copingY, copingZ, 0f, 1f, span, 0.625f, 0.25f, stonePaint);
                P("stone_foundation", lx, copingY, -copingZ, 0f, -1f, span, 0.625f, 0.25f, stonePaint);
            }
            float copingX = width * 0.5f - Overhang + 0.25f;
            for (int j = 0; j < type.Rows; j++)
            {
                var (lz, stretch) = Butted(j, depth, Overhang);
                P("stone_foundation", copingX, copingY, lz, 1f, 0f, stretch, 0.625f, 0.25f, stonePaint);
                P("stone_foundation", -copingX, copingY, lz, -1f, 0f, stretch, 0.625f, 0.25f, stonePaint);
            }

            if (HasStairs(type))
            {
                // A tower's roof access sits over the row where the top flight ends, at the last
                // cell.
                float lz = StairRow(levels - 1, type.Rows) == 0 ? depth * 0.5f - 1.5f : -(depth * 0.5f) + 1.5f;
                P("stone_foundation", CellX(type.Cells - 1, width), y + Overhang, lz, 0f, 1f, 0.6f, 2.25f, 0.45f,
                    stonePaint);
            }
            return;
        }

        // A pitched roof over the whole depth, overhanging both gables.
        float halfSpan = (depth + 0.6f) / 2f;
        for (int i = 0; i < type.Cells; i++)
        {
            float before = i == 0 ? Overhang : 0f;
            float after = i == type.Cells - 1 ? Overhang : 0f;
            // End cells are widened by Overhang so the roof overhangs both gables.
            P("wood_roof", CellX(i, width) + (after - before) * 0.5f, y - Overhang * pitch, 0f, 0f, 1f,
                (2f + before + after) / 2f, halfSpan * pitch, halfSpan);
        }
        foreach (float side in new[] { 1f, -1f })
            P("wood_gable", side * (width * 0.5f - 0.1f), y, 0f, side, 0f, depth / 2f, depth / 2f * pitch, 1f);

        // Most houses with windows get a chimney.
        if (type.Windows && !type.Tall && type.Cells >= 3 && (Mix(hash, 6u) & 3u) != 0u)
        {
            // Cells of at least 3 keep the modulus positive and the chimney in an inner cell.
            int chimneyCell = 1 + (int)(Mix(hash, 7u) % (uint)(type.Cells - 2));
            float lz = (Mix(hash, 8u) & 1u) == 0u ? depth * 0.25f : -depth * 0.25f;
            // The chimney rises 0.6 m above the ridge; its shaft is scaled by rise / 0.4 on a 0.4
            // m foundation piece.
            float rise = depth * 0.5f * pitch + 0.6f;
            P("stone_foundation", CellX(chimneyCell, width), y, lz, 0f, 1f, Overhang, rise / 0.4f, Overhang);
            P("stone_foundation", CellX(chimneyCell, width), y + rise, lz, 0f, 1f, 0.4f, 0.25f, 0.4f);
        }

        bool Windowed(int level) => type.Windows && (!type.Tall || level > 0);

        // Only a stone ground floor is stone on a mixed house; towers, AllStone blueprints and
        // single storeys are stone all through.
        bool StoneAt(int level) => type.Stone && (type.Tower || type.AllStone || level <= 0 || type.Storeys <= 1);

        void Stairs(int level, float thick)
        {
            // A flight runs the cell's depth less the wall thickness, spanning cells StairCell to
            // StairCell + StairCells - 1.
            float run = Cell - thick;
            float lz = StairRow(level, type.Rows) == 0
                ? -depth * 0.5f + thick + run * 0.5f
                : depth * 0.5f - thick - run * 0.5f;
            float lx = (CellX(StairCell, width) + CellX(StairCells, width)) * 0.5f;
            P("house_stairs", lx, y, lz, -1f, 0f, run / 2f, 1.35f, 2f);
        }

        void Floor(int i, int j, float at, float thick)
        {
            // Floors are kept FloorBite short of the walls so their faces do not coincide.
            var (lx, spanX) = Butted(i, width, thick - FloorBite);
            var (lz, spanZ) = Butted(j, depth, thick - FloorBite);
            P("wood_floor", lx, at, lz, 0f, 1f, spanX, 1f, spanZ);
        }

        // A plain wall fills the storey; any other piece stands on a strip of
        // plain wall below (under an upper floor) and carries one above.
        void Wall(string piece, string plain, float lx, float lz, float lfx, float lfz,
            float stretch = 1f, uint? paint = null, float below = 0f)
        {
            if (piece == plain)
            {
                // A plain wall is stretched to fill the storey, plus the gap under an upper floor
                // (below / 2 because a piece is 2 m at scale 1).
                P(piece, lx, y - below, lz, lfx, lfz, stretch, WallStretch + below / 2f, 1f, paint);
                return;
            }
            if (below > 0f)
                P(plain, lx, y - below, lz, lfx, lfz, stretch, below / 2f, 1f, paint);
            P(piece, lx, y, lz, lfx, lfz, stretch, 1f, 1f, paint);
            // Pieces other than plain walls fill 2 m, so a 0.25-scale plain strip (0.5 m) tops
            // them up to the storey's 2.5 m.
            P(plain, lx, y + 2f, lz, lfx, lfz, stretch, .25f, 1f, paint);
        }

        void P(string piece, float lx, float ly, float lz, float lfx, float lfz,
            float scaleX, float scaleY, float scaleZ, uint? paint = null)
            => into.Add(new PiecePlacement(piece,
                x + ux * lx + fx * lz, ly, z + uz * lx + fz * lz,
                ux * lfx + fx * lfz, uz * lfx + fz * lfz, scaleX, scaleY, scaleZ,
                paint ?? PaintOf(piece)));

        uint PaintOf(string piece) => piece switch
        {
            "wood_wall" or "wood_window" or "wood_doorway" or "wood_gable" => timberPaint,
            "stone_window" or "stone_wall" or "stone_doorway"
                or "concrete_window" or "concrete_balcony" => stonePaint,
            "wood_roof" => roofPaint,
            _ => 0u,
        };
    }

    /// <summary>
    /// A row's centre and span along a wall, shortened by <paramref name="thick"/>
    /// at the first and last row where the walls across the ends stand.
    /// </summary>
    static (float, float) Butted(int row, float depth, float thick)
    {
        // Depth is rounded back to a row count; it must be a whole number of 2 m cells for the end
        // rows to be found.
        int rows = (int)MathF.Round(depth / 2f);
        float start = row == 0 ? thick : 0f;
        float end = row == rows - 1 ? thick : 0f;
        return (CellZ(row, depth) + (start - end) * 0.5f, (2f - start - end) / 2f);
    }

    static uint Mix(uint hash, uint salt)
    {
        unchecked
        {
            uint v = hash ^ (salt * 0x9e3779b9u);
            v = (v ^ (v >> 16)) * 0x7feb352du;
            v = (v ^ (v >> 15)) * 0x846ca68bu;
            return v ^ (v >> 16);
        }
    }


    static uint Choose((uint Paint, float Weight)[] choices, uint hash)
    {
        float total = 0;
        foreach (var (_, w) in choices)
            total += w;
        // The top 24 bits become a fraction under 1, scaled by the total weight; with total 10.8
        // and fraction 0.5 the pick is 5.4, which passes weights 4 and 2 and lands on the second
        // entry.
        float pick = (hash >> 8) / 16777216f * total;
        foreach (var (p, w) in choices)
        {
            pick -= w;
            if (pick < 0) return p;
        }
        // Reached only if rounding leaves pick at or above zero after the last weight.
        return choices[^1].Paint;
    }

    /// <summary>
    /// Whether a building has a stairwell: several storeys or a tower, not a
    /// tall single-room building, and at least four cells wide.
    /// </summary>
    static bool HasStairs(Blueprint type) => !type.Tall && (type.Storeys > 1 || type.Tower) && type.Cells >= 4;
    static bool IsStairwell(int cell) => cell >= StairCell && cell < StairCell + StairCells;
    // The flights alternate between the front and the back row.
    static int StairRow(int level, int rows) => level % 2 == 0 ? 0 : rows - 1;

    static float CellX(int i, float width) => -width * 0.5f + Cell * (i + 0.5f);

    static float CellZ(int j, float depth) => -depth * 0.5f + Cell * (j + 0.5f);

    static Blueprint Pick(Blueprint[] types, int seed, int settlement, int plot)
    {
        float total = 0f;
        foreach (var type in types)
            total += type.Weight;
        float pick = WorldSeed.ToUnit(WorldSeed.Hash(seed, settlement, plot)) * total;
        foreach (var type in types)
        {
            pick -= type.Weight;
            if (pick < 0f)
                return type;
        }
        // Same fallback as in Choose for rounding at the top of the range.
        return types[^1];
    }

    static bool NearRoad(IReadOnlyList<Road> roads, float x, float z, float margin)
    {
        foreach (var road in roads)
        {
            float reach = road.CoreHalfWidth + margin;
            float reachSq = reach * reach;
            var nodes = road.Nodes;
            for (int k = 0; k + 1 < nodes.Length; k++)
            {
                // Road.Project's result is compared with a squared reach, so it must be a squared
                // distance.
                if (Road.Project(nodes[k], nodes[k + 1], x, z, out float _) < reachSq)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether two oriented rectangles overlap, by the separating axis test on
    /// both rectangles' axes.
    /// </summary>
    static bool Overlaps(float x, float z, float fx, float fz, float width, float depth, SettlementBuilding other)
    {
        // The four axes are each rectangle's sideways (fz, -fx) and forward direction; a gap along
        // any one of them means no overlap.
        Span<float> axes = stackalloc float[]
        {
            fz, -fx, fx, fz,
            other.ForwardZ, -other.ForwardX, other.ForwardX, other.ForwardZ,
        };
        float dx = other.X - x, dz = other.Z - z;
        for (int k = 0; k < 8; k += 2)
        {
            float ax = axes[k], az = axes[k + 1];
            float distance = MathF.Abs(dx * ax + dz * az);
            // Each half-extent is the rectangle's projection on the axis: the width along its
            // sideways axis plus the depth along its forward one.
            float mine = MathF.Abs(fz * ax - fx * az) * width * 0.5f
                + MathF.Abs(fx * ax + fz * az) * depth * 0.5f;
            float theirs = MathF.Abs(other.ForwardZ * ax - other.ForwardX * az) * other.Width * 0.5f
                + MathF.Abs(other.ForwardX * ax + other.ForwardZ * az) * other.Depth * 0.5f;
            if (distance > mine + theirs)
                return false;
        }
        return true;
    }

    /// <summary>The eight compass directions around the square.</summary>
    static (float, float) RingOffset(int index) => index switch
    {
        0 => (1f, 0f),
        1 => (0.70710677f, 0.70710677f),
        2 => (0f, 1f),
        3 => (-0.70710677f, 0.70710677f),
        4 => (-1f, 0f),
        5 => (-0.70710677f, -0.70710677f),
        6 => (0f, -1f),
        _ => (0.70710677f, -0.70710677f),
    };
}
