/*
 * Lays out and assembles the buildings of one settlement. Lay gathers candidate plots along road
 * segments, on rings around the plaza and, for urban kinds, on a 20 m grid. For each plot it picks
 * a weighted blueprint from a hash of seed, settlement id and plot key, sorts the plots
 * nearest-first and passes them to TryPlace until a per-kind quota is reached. Gallery instead
 * places one of each distinct blueprint on a showroom grid. TryPlace snaps each candidate and
 * rejects it for plaza, overlap, road or terrain reasons, then Compose emits its pieces through a
 * BuildHouse that maps local offsets to world placements. Variation comes from integer hashes of
 * inputs and positions rather than from a random generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Showroom;

namespace Zalteno.Core.World.Gen.Civil;

public static class SettlementBuildings
{
    /// <summary>
    /// Edge length in metres of one footprint grid cell; a blueprint's Cells and Rows are counts of
    /// these, so a 4x3 plan covers 8 m by 6 m.
    /// </summary>
    const float Cell = 2.0f;

    const float WallHeight = 2.5f;

    /// <summary>
    /// Vertical scale that makes a wall piece one storey high: Wall shows that scale 1 spans 2 m (a
    /// 1-scale piece plus a 0.25-scale strip reach 2.5 m), so 2.5 / 2 = 1.25.
    /// </summary>
    const float WallStretch = WallHeight / Cell;

    /// <summary>
    /// Height added to the level cursor when an upper floor slab is laid, and the amount walls
    /// above reach down to cover it.
    /// </summary>
    const float FloorThickness = 0.20f;

    /// <summary>
    /// Floor slabs stop this much short of the wall thickness so their edges tuck slightly under
    /// the walls.
    /// </summary>
    const float FloorBite = 0.02f;

    const float DoorstepDepth = 3.0f;

    /// <summary>
    /// Shared thickness: stone wall depth, wood foundation depth, roof overhang at gable ends and
    /// tower roof slab depth.
    /// </summary>
    public const float Overhang = 0.30f;

    /// <summary>
    /// Clear spacing added to a footprint when testing overlap, and to each showroom slot size.
    /// </summary>
    const float Gap = 2.5f;

    /// <summary>
    /// Distance kept between a road's core edge and the front of a roadside plot.
    /// </summary>
    const float Setback = 3.0f;

    /// <summary>
    /// Above this embed depth (floor top minus footing) a timber building switches to a stone
    /// foundation.
    /// </summary>
    const float TimberFootingMax = 0.6f;

    /// <summary>
    /// Largest allowed spread in metres between the highest and lowest of the nine ground samples
    /// under a footprint.
    /// </summary>
    const float MaxUneven = 1.8f;

    const float GableDepth = 0.2f;

    /// <summary>
    /// First cell column of the stairwell; with StairCells = 2 the stairs occupy columns 1 and 2.
    /// </summary>
    const int StairCell = 1;

    const int StairCells = 2;

    /// <summary>
    /// Candidate location before placement. Forward points from the plot toward whatever it faces,
    /// and Key both seeds the blueprint pick and breaks distance ties when plots are sorted.
    /// </summary>
    readonly record struct Plot(Blueprint Type, float X, float Z, float ForwardX, float ForwardZ, int Key);

    /// <summary>
    /// Building template: Cells is the width along the front, Rows the depth, Weight the relative
    /// chance in a weighted pick. Tall gives two tall levels with no upper floors, and Tower gives
    /// a flat roof with a parapet instead of a pitched roof.
    /// </summary>
    sealed record Blueprint(string Type, int Cells, int Rows, int Storeys, bool Stone, bool Tall, bool Windows, float Weight, bool Tower = false, bool AllStone = false);

    static readonly Blueprint[] VillageTypes =
    [
        new("cottage", 4, 3, 1, false, false, true, 4.0f),
        new("cottage", 3, 3, 1, false, false, true, 1.5f),
        new("cabin", 3, 2, 1, false, false, true, 2.0f),
        new("longhouse", 5, 3, 1, false, false, true, 2.0f),
        new("farmhouse", 5, 3, 2, false, false, true, 2.0f),
        new("farmhouse", 4, 3, 2, false, false, true, 1.0f),
        new("storehouse", 3, 3, 1, true, false, false, 1.0f),
        new("shed", 2, 2, 1, false, false, false, 2.5f),
        new("barn", 5, 4, 1, false, true, false, 1.5f),
        new("barn", 6, 4, 1, false, true, false, 0.7f)
    ];

    static readonly Blueprint[] CityTypes =
    [
        new("townhouse", 4, 3, 2, true, false, true, 3.5f),
        new("rowhouse", 4, 3, 3, true, false, true, 2.0f),
        new("rowhouse", 4, 4, 3, true, false, true, 1.0f, AllStone: true),
        new("stonehouse", 4, 4, 1, true, false, true, 2.5f),
        new("manor", 6, 4, 2, true, false, true, 1.0f, AllStone: true),
        new("shop", 5, 3, 1, true, false, true, 1.5f),
        new("inn", 7, 4, 2, false, false, true, 0.8f),
        new("hall", 6, 4, 1, true, true, true, 1.0f),
        new("warehouse", 6, 5, 1, true, true, false, 0.8f),
        new("cottage", 4, 3, 1, false, false, true, 1.5f),
        new("shed", 2, 2, 1, false, false, false, 0.8f)
    ];

    static readonly Blueprint[] TowerTypes =
    [
        new("tower", 4, 4, 4, true, false, true, 3.0f, Tower: true),
        new("tower", 4, 4, 6, true, false, true, 2.0f, Tower: true),
        new("highrise", 4, 4, 5, true, false, true, 2.0f, Tower: true),
        new("highrise", 4, 4, 8, true, false, true, 1.0f, Tower: true),
        new("block", 6, 4, 4, true, false, true, 1.5f, Tower: true),
        new("block", 7, 5, 6, true, false, true, 1.0f, Tower: true),
        new("highrise", 5, 5, 7, true, false, true, 1.0f, Tower: true)
    ];

    static readonly Blueprint[] HomesteadTypes =
    [
        new("cottage", 4, 3, 1, false, false, true, 1.0f),
        new("farmhouse", 4, 3, 2, false, false, true, 0.6f),
        new("cabin", 3, 2, 1, false, false, true, 0.5f)
    ];

    /// <summary>
    /// Open radius around the settlement centre that no footprint may reach into; kinds not listed
    /// use 6.5.
    /// </summary>
    public static float PlazaRadius(SettlementKind kind)
    {
        return kind switch
        {
            SettlementKind.Capital => 14f,
            SettlementKind.City => 11f,
            SettlementKind.Homestead => 2f,
            _ => 6.5f
        };
    }

    /// <summary>
    /// Produces the buildings for one settlement. Ids run upward from firstId in placement order.
    /// The order in which plots are tried is fixed by the sort below, so the quota cuts off the
    /// farthest candidates.
    /// </summary>
    public static List<SettlementBuilding> Lay(Settlement settlement, IReadOnlyList<Road> roads, Func<float, float, float> ground, int seed, int firstId)
    {
        var built = new List<SettlementBuilding>();
        bool urban = SettlementKinds.IsCity(settlement.Kind);
        bool capital = settlement.Kind == SettlementKind.Capital;
        bool homestead = settlement.Kind == SettlementKind.Homestead;
        Blueprint[] useful = homestead
            ? HomesteadTypes
            : urban
                ? CityTypes
                : VillageTypes;
        // Upper bound on buildings placed; plots beyond it are never tried, and any plot that
        // TryPlace rejects does not count toward it.
        int quota = capital ? 72 :
            urban ? 42 :
            homestead ? 1 : 11;
        float plaza = PlazaRadius(settlement.Kind);
        var plots = new List<Plot>();
        foreach (Road road in roads)
        {
            RoadNode[] nodes = road.Nodes;
            for (int i = 0; i + 1 < nodes.Length; i++)
            {
                RoadNode node = nodes[i];
                // Only road nodes inside the settlement with placement at or below 0.80 spawn
                // plots. Each node takes the segment toward its successor as its direction, so the
                // last node of a road never spawns plots.
                if (!settlement.Placement(node.X, node.Z, out float placement) || placement > 0.80f)
                {
                    continue;
                }
                RoadNode next = nodes[i + 1];
                float dx = next.X - node.X;
                float dz = next.Z - node.Z;
                float length = MathF.Sqrt(dx * dx + dz * dz);
                // A zero-length segment has no direction to build a normal from.
                if (length <= 0.001f)
                {
                    continue;
                }
                dx /= length;
                dz /= length;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Left and right normals of the segment (side -1 and +1), used to push plots
                    // off either side of the road.
                    float nx = -dz * side;
                    float nz = dx * side;
                    for (int row = 0; row < (urban ? 2 : 1); row++)
                    {
                        // Unique per road, segment, side and row, as long as i*4+3 stays below
                        // 100003. Example: road 2, segment 5, side +1, row 1 gives 200006 + 20 + 2
                        // + 1 = 200029.
                        int key = road.Id * 100003 + i * 4 + ((side + 1) / 2) * 2 + row;
                        // In a capital, plots near the core (placement below 0.35) draw from the
                        // tower set.
                        Blueprint type = (capital && placement < 0.35f)
                            ? Pick(TowerTypes, seed, settlement.Id, key)
                            : Pick(useful, seed, settlement.Id, key);
                        // Distance from the road centre line to the plot centre: road half width,
                        // setback, half the building depth, and 9.5 m more for the second urban
                        // row.
                        float frontage = road.CoreHalfWidth + Setback
                            + type.Rows * Cell * 0.5f + row * 9.5f;
                        // Forward is the negated normal, so the building faces back toward the
                        // road.
                        plots.Add(new Plot(type, node.X + nx * frontage, node.Z + nz * frontage, -nx, -nz, key));
                    }
                }
            }
        }
        // Rings of eight plots around the plaza: one for villages, two for cities, three for
        // capitals. Keys are negative so they never collide with road keys.
        for (int ring = 0; ring < (capital ? 3 : urban ? 2 : 1); ring++)
        {
            for (int i = 0; i < 8; i++)
            {
                var (ox, oz) = RingOffset(i);
                int key = -1 - (ring * 8 + i);
                Blueprint type = (capital && ring < 2) ? Pick(TowerTypes, seed, settlement.Id, key) : Pick(useful, seed, settlement.Id, key);
                // Example for a city (plaza 11) on ring 0 with a 3-row blueprint: 11 + 3 + 4 + 0 +
                // 3 = 21 m from the centre. Each further ring adds 16 m.
                float radius = plaza + Setback + Cell * 2f + ring * 16f + type.Rows * Cell * 0.5f;
                // Facing the negated offset turns ring buildings toward the centre.
                plots.Add(new Plot(type, settlement.X + ox * radius, settlement.Z + oz * radius, -ox, -oz, key));
            }
        }
        if (urban)
        {
            // Square grid of 20 m spacing spanning the settlement radius, truncated; candidate
            // points with placement above 0.75 are skipped.
            int ring = (int)(settlement.Radius / 20f);
            for (int x = -ring; x <= ring; x++)
            {
                for (int z = -ring; z <= ring; z++)
                {
                    float px = settlement.X + x * 20f;
                    float pz = settlement.Z + z * 20f;
                    if (!settlement.Placement(px, pz, out float p) || p > 0.75f)
                    {
                        continue;
                    }
                    float fx;
                    float fz;
                    // Faces the building toward the centre along the grid axis where it is farther
                    // out. When |x| equals |z| the x axis wins, and the centre point itself faces
                    // +x.
                    if (Math.Abs(x) < Math.Abs(z))
                    {
                        float sign = z > 0 ? -1f : 1f;
                        fx = 0f; 
                        fz = sign;
                    }
                    else
                    {
                        float sign = x > 0 ? -1f : 1f;
                        fx = sign; 
                        fz = 0f;
                    }
                    // Offset by 64 and packed in base 128 so each grid cell gets its own key above
                    // the road and ring keys.
                    int key = 2_000_000 + (x + 64) * 128 + z + 64;
                    Blueprint type = (capital && p < 0.35f) ? Pick(TowerTypes, seed, settlement.Id, key) : Pick(useful, seed, settlement.Id, key);
                    plots.Add(new Plot(type, px, pz, fx, fz, key));
                }
            }
        }
        // Nearest plots first, ties broken by key so the order does not depend on the unstable
        // sort.
        plots.Sort((p, q) =>
        {
            float a = (p.X - settlement.X) * (p.X - settlement.X) + (p.Z - settlement.Z) * (p.Z - settlement.Z);
            float b = (q.X - settlement.X) * (q.X - settlement.X) + (q.Z - settlement.Z) * (q.Z - settlement.Z);
            return a == b ? p.Key.CompareTo(q.Key) : a.CompareTo(b);
        });
        foreach (Plot plot in plots)
        {
            if (built.Count >= quota)
            {
                break;
            }
            TryPlace(settlement, plot.Type, plot.X, plot.Z, plot.ForwardX, plot.ForwardZ, roads, ground, built, firstId, plaza);
        }
        return built;
    }

    /// <summary>
    /// Places one example of every distinct blueprint in a grid in front of the plaza, with every
    /// building facing -z back toward the centre.
    /// </summary>
    public static List<SettlementBuilding> Gallery(Settlement settlement, IReadOnlyList<Road> roads, Func<float, float, float> ground, int firstId)
    {
        var built = new List<SettlementBuilding>();
        var unique = new List<Blueprint>();
        // Duplicates are folded by type, size and storey count, keeping the first occurrence in
        // Village, City, Tower, Homestead order. For example, the 4x3 one-storey cottage is taken
        // from the village set.
        unique.AddRange(VillageTypes.Concat(CityTypes).Concat(TowerTypes).Concat(HomesteadTypes).GroupBy(b => (b.Type, b.Cells, b.Rows, b.Storeys)).Select(g => g.First()));
        Blueprint[] types = unique.ToArray();
        float plaza = PlazaRadius(settlement.Kind);
        var sizes = new List<Vector2>();
        sizes.AddRange(types.Select(t => new Vector2(t.Cells * Cell + Gap, t.Rows * Cell + Gap)));
        // Slots are laid out around footprints padded by Gap. Their x centres are recentred on the
        // settlement below, and the grid starts 8 m beyond the plaza edge on the +z side.
        IReadOnlyList<GridSlot> slots = ShowroomLayout.Grid(sizes, Cell, settlement.Radius * 1.1f);
        float minX = (float)slots.Min(s => s.Centre.X);
        float maxX = (float)slots.Max(s => s.Centre.X);
        float zStart = settlement.Z + plaza + 8f;
        foreach (GridSlot slot in slots)
        {
            float x = (float)(settlement.X + (slot.Centre.X - (minX + maxX) * 0.5f));
            float z = (float)(zStart + slot.Centre.Y);
            Blueprint type = types[slot.Index];
            // Tries the slot centre first, then rings of eight compass points 5 m apart: attempts
            // 1–8 at 5 m, 9–16 at 10 m, up to attempt 64 at 40 m. Angles step by 45° starting from
            // +x.
            for (int attempt = 0; attempt < 65; attempt++)
            {
                float angle = (attempt - 1) * (MathF.PI / 4f);
                float distance = attempt == 0 ? 0f : 5f * (1 + (attempt - 1) / 8);
                if (TryPlace(settlement, type, x + MathF.Cos(angle) * distance, z + MathF.Sin(angle) * distance, 0f, -1f, roads, ground, built, firstId, plaza))
                {
                    break;
                }
            }
        }
        return built;
    }

    /// <summary>
    /// Validates one candidate and, on success, appends the composed building to placed and returns
    /// true. Checks run from cheapest to most expensive, and any failure leaves placed untouched.
    /// </summary>
    static bool TryPlace(Settlement settlement, Blueprint type, float x, float z,
        float fx, float fz, IReadOnlyList<Road> roads, Func<float, float, float> ground,
        List<SettlementBuilding> placed, int firstId, float plaza)
    {
        SnapToGrid(ref x, ref z, ref fx, ref fz);
        float width = type.Cells * Cell;
        float depth = type.Rows * Cell;
        // Rejects centres outside the settlement or with placement above 0.82.
        if (!settlement.Placement(x, z, out float site) || site > 0.82f)
        {
            return false;
        }
        float dx = x - settlement.X;
        float dz = z - settlement.Z;
        float reach = MathF.Sqrt(width * width + depth * depth) * 0.5f;
        // The footprint's half diagonal keeps any rotated corner out of the plaza. Example: an 8x6
        // m house has reach 5, so with a 6.5 m plaza its centre must be at least 12.5 m from the
        // settlement centre.
        float minimum = plaza + reach + 1f;
        if (dx * dx + dz * dz < minimum * minimum)
        {
            return false;
        }
        foreach (SettlementBuilding other in placed)
        {
            // Only this footprint is padded by Gap; the other building uses its stored width and
            // depth.
            if (Overlaps(x, z, fx, fz, width + Gap, depth + Gap, other))
            {
                return false;
            }
        }
        // Right-hand axis of the building (forward (0,1) gives (1,0)), used to walk across the
        // width.
        float ux = fz;
        float uz = -fx;
        float lowest = float.MaxValue;
        float highest = float.MinValue;
        // Samples a 3x3 pattern of corners, edge midpoints and centre. Each sample must keep clear
        // of every road by 2.25 m beyond its core, and together they give the terrain range under
        // the footprint.
        for (int u = -1; u <= 1; u++)
        {
            for (int c = -1; c <= 1; c++)
            {
                float sx = x + ux * u * width * 0.5f + fx * c * depth * 0.5f;
                float sz = z + uz * u * width * 0.5f + fz * c * depth * 0.5f;
                if (NearRoad(roads, sx, sz, 2.25f))
                {
                    return false;
                }
                float h = ground(sx, sz);
                lowest = MathF.Min(lowest, h);
                highest = MathF.Max(highest, h);
            }
        }
        // Rejects sites whose lowest sample is under 1.0 or whose height spread exceeds MaxUneven.
        if (lowest < 1.0f || highest - lowest > MaxUneven)
        {
            return false;
        }
        var piecesInto = new List<PiecePlacement>();
        // The floor sits 0.25 m above the highest sample and the foundation reaches 0.25 m below
        // the lowest, so the footing embed is always the spread plus 0.5.
        float floorTop = highest + 0.25f;
        Compose(type, x, z, fx, fz, floorTop, lowest - 0.25f, piecesInto);
        // The id is firstId plus the count already placed, so ids are consecutive within one call.
        placed.Add(new SettlementBuilding(firstId + placed.Count, type.Type,
            x, z, fx, fz, width, depth, floorTop, piecesInto.ToArray(), type.Tower));
        return true;
    }

    /// <summary>
    /// Sixteen unit bearings 22.5° apart, clockwise from +z; the four cardinal entries are written
    /// exactly to avoid trigonometric rounding.
    /// </summary>
    static readonly (float X, float Z)[] GridBearings = BuildGridBearings();

    static (float X, float Z)[] BuildGridBearings()
    {
        var result = new (float, float)[16];
        for (int i = 0; i < 16; i++)
        {
            result[i] = i switch
            {
                0 => (0f, 1f),

                4 => (1f, 0f),

                8 => (0f, -1f),

                12 => (-1f, 0f),

                _ => (MathF.Sin(i * MathF.PI / 8f), MathF.Cos(i * MathF.PI / 8f))
            };
        }
        return result;
    }

    /// <summary>
    /// Rounds the position to 0.5 m and replaces the facing with the bearing that has the largest
    /// dot product. Ties keep the earlier bearing, so a zero facing becomes (0,1).
    /// </summary>
    static void SnapToGrid(ref float x, ref float z, ref float fx, ref float fz)
    {
        const float Step = 0.5f;
        x = MathF.Round(x / Step) * Step;
        z = MathF.Round(z / Step) * Step;
        float best = float.MinValue;
        float bx = 0f;
        float bz = 1f;
        foreach (var (cx, cz) in GridBearings)
        {
            float dot = fx * cx + fz * cz;
            if (dot > best)
            {
                best = dot;
                bx = cx;
                bz = cz;
            }
        }
        fx = bx;
        fz = bz;
    }

    /// <summary>
    /// Emits every piece of one building in world space. Footing is the lowest ground height the
    /// foundation must reach. The order matters because builder.y is a running height cursor:
    /// foundations, then per level an optional floor, the walls and fittings, then the roof.
    /// </summary>
    static void Compose(Blueprint type, float x, float z, float fx, float fz,
        float floorTop, float footing, List<PiecePlacement> into)
    {
        BuildHouse builder = new();
        builder.type = type;
        builder.x = x;
        builder.fx = fx;
        builder.z = z;
        builder.fz = fz;
        builder.into = into;
        builder.width = type.Cells * Cell;
        builder.depth = type.Rows * Cell;
        builder.ux = fz;
        builder.uz = -fx;
        // Paint varies per building but stays deterministic: it comes from where it stands.
        uint house = unchecked((uint)((int)(x * 73f + z * 131f) * -1640531535));
        builder.timberPaint = Choose(TimberPaints, Mix(house, 1));
        builder.stonePaint = Choose(type.Tower ? ConcretePaints : StonePaints, Mix(house, 2));
        builder.roofPaint  = Choose(RoofPaints, Mix(house, 3));
        // Pitch scales roof rise and gable height; 1.0 appears twice in Pitches, so it is drawn
        // twice as often as either other value.
        float pitch = Pitches[Mix(house, 4) % (uint)Pitches.Length];
        // With four or more cells the door falls on an interior column 1..Cells-2; otherwise it is
        // Cells/2, which is column 1 for both 2 and 3 cells.
        int door = type.Cells >= 4 ? 1 + (int)(Mix(house, 5) % (uint)(type.Cells - 2)) : type.Cells / 2;
        float embed = floorTop - footing;
        bool buriedStone = type.Stone || embed > TimberFootingMax;
        string foundation = buriedStone ? "stone_foundation" : "wood_foundation";
        float foundationThick = buriedStone ? 0.4f : Overhang;
        // The foundation is at least its nominal thickness and otherwise stretches down to the
        // footing. Example: stone, embed 1.0 gives drop 1.0 and vertical scale 1.0/0.4 = 2.5.
        float drop = MathF.Max(foundationThick, embed);
        for (int i = 0; i < type.Cells; i++)
        {
            for (int j = 0; j < type.Rows; j++)
            {
                builder.Place(foundation, CellX(i, builder.width), floorTop - drop, CellZ(j, builder.depth), 0f, 1f, 1f, drop / foundationThick, 1f);
            }
        }
        // Steps stand 1.5 m out from the front wall on the door column.
        builder.Place(type.Stone ? "stone_steps" : "wood_steps", CellX(door, builder.width), floorTop - 2.0f, builder.depth * 0.5f + 1.5f, 0f, 1f, 1f, 1f, 1f);
        // Tall blueprints always get two levels whatever Storeys says.
        int levels = type.Tall ? 2 : type.Storeys;
        builder.y = floorTop;
        FacadeTile[,] front = SettlementFacade.Solve(type.Cells, levels, builder.Windowed, door, builder.StoneLevel, house);
        // Each face gets its own salted hash so facades differ, and only the front receives the
        // door column.
        FacadeTile[,] back  = SettlementFacade.Solve(type.Cells, levels, builder.Windowed, -1, builder.StoneLevel, house ^ 0x1111u);
        FacadeTile[,] east  = SettlementFacade.Solve(type.Rows, levels, builder.EastWindowed, -1, builder.StoneLevel, house ^ 0x2222u);
        FacadeTile[,] west  = SettlementFacade.Solve(type.Rows, levels, builder.WestWindowed, -1, builder.StoneLevel, house ^ 0x3333u);
        // Three in four eligible houses try for a chimney; TryPickChimneyCell may still refuse if
        // no suitable wall column exists.
        bool chimney = type.Windows && !type.Tall && type.Cells >= 3 && (Mix(house, 6) & 3u) != 0u;
        int chimneyCell = 0;
        bool chimneyFront = false;
        if (chimney)
        {
            chimney = TryPickChimneyCell(type, levels, door, front, back, house, out chimneyCell, out chimneyFront);
        }
        float chimneyX = chimney ? CellX(chimneyCell, builder.width) : 0f;
        // Inset of the chimney from the wall it backs onto: wall thickness plus 0.4, that is 0.7 m
        // for stone and 0.6 m for timber. It faces into the room.
        float chimneyStand = (type.Stone ? Overhang : 0.20f) + 0.4f;
        float chimneyZ = chimney
            ? (chimneyFront ? builder.depth * 0.5f - chimneyStand : -(builder.depth * 0.5f) + chimneyStand)
            : 0f;
        float chimneyFace = chimneyFront ? -1f : 1f;
        for (int level = 0; level < levels; level++)
        {
            bool upper = level > 0;
            bool litStone = builder.StoneLevel(level);
            float thick = litStone ? Overhang : 0.20f;
            float rest = 0f;
            // Upper floors of non-tall buildings get a slab per cell, leaving open the stairwell
            // cells on the row where the flight from the level below arrives.
            if (upper && !type.Tall)
            {
                for (int i = 0; i < type.Cells; i++)
                {
                    for (int j = 0; j < type.Rows; j++)
                    {
                        if (HasStairs(type) && IsStairwell(i) && j == StairRow(level - 1, type.Rows))
                        {
                            continue;
                        }
                        builder.Floor(i, j, builder.y, thick);
                    }
                }
                builder.y = builder.y + FloorThickness;
                // Walls of this level extend down by this amount to cover the slab edge.
                rest = FloorThickness;
            }
            string wall = litStone ? "stone_wall" : "wood_wall";
            string window = litStone ? (type.Tower ? "concrete_window" : "stone_window") : "wood_window";
            string door_ = litStone ? "stone_doorway" : "wood_doorway";
            string Tile(FacadeTile t) => t == FacadeTile.Window ? window : t == FacadeTile.Door ? door_ : wall;
            // Every level but the top gets a flight up; towers also get one on the top level so
            // the roof is reachable.
            if (HasStairs(type) && (level + 1 < levels || type.Tower))
            {
                builder.Stairs(level, thick);
            }
            if (chimney)
            {
                // Below another level the chimney runs 0.2 m further to pass through the next
                // floor slab.
                float top = level + 1 < levels ? 0.2f : 0f;
                if (level == 0)
                {
                    builder.Place("stove", chimneyX, builder.y, chimneyZ, 0f, chimneyFace, 1f, 1f, 1f);
                    // Example for a lower level: 2.5 + 0.2 - 0.95 = 1.75 m, a vertical scale of
                    // 0.7.
                    float pipe = WallHeight + top - 0.95f;
                    builder.Place("stovepipe", chimneyX, builder.y + 0.95f, chimneyZ, 0f, chimneyFace, 1f, pipe / WallHeight, 1f);
                }
                else
                {
                    float height = WallHeight + top;
                    builder.Place("chimney_shaft", chimneyX, builder.y, chimneyZ, 0f, 1f, 1f, height / WallHeight, 1f);
                }
            }
            if (type.Cells >= 5 && !type.Tall)
            {
                // Interior partitions at every third column from 4 while short of the last column.
                // Six- and seven-cell plans get one at column 4, 2 m right of centre for six
                // cells. The middle row carries a doorway.
                for (int c = 4; c < type.Cells - 1; c += 3)
                {
                    float px = -builder.width * 0.5f + Cell * c;
                    for (int row = 0; row < type.Rows; row++)
                    {
                        string partition = row == type.Rows / 2 ? "wood_doorway" : "wood_wall";
                        var (pz, stretch) = Butted(row, builder.depth, thick);
                        builder.Wall(partition, "wood_wall", px, pz, 1f, 0f, stretch, paint: 0u);
                    }
                }
            }
            for (int i = 0; i < type.Cells; i++)
            {
                float cx = CellX(i, builder.width);
                string frontTile = Tile(front[i, level]);
                // The back facade is solved as seen from outside, so its columns run in the
                // opposite direction to the front's.
                string backTile = Tile(back[type.Cells - 1 - i, level]);
                builder.Wall(frontTile, wall, cx, builder.depth * 0.5f - thick * 0.5f, 0f, 1f, below: rest);
                builder.Wall(backTile, wall, cx, -(builder.depth * 0.5f) + thick * 0.5f, 0f, -1f, below: rest);
            }
            for (int j = 0; j < type.Rows; j++)
            {
                // Side walls are shortened at the end rows so they butt against the inside of the
                // front and back walls instead of overlapping them.
                var (along, stretch) = Butted(j, builder.depth, thick);
                builder.Wall(Tile(east[j, level]), wall, builder.width * 0.5f - thick * 0.5f, along, 1f, 0f, stretch, below: rest);
                builder.Wall(Tile(west[j, level]), wall, -(builder.width * 0.5f) + thick * 0.5f, along, -1f, 0f, stretch, below: rest);
            }
            if (type.Tower && upper && type.Cells >= 4)
            {
                // Balconies hang 0.65 m outside the front and back faces on window tiles of
                // alternate columns; the hash picks whether even or odd columns get them.
                float outZ = builder.depth * 0.5f + 0.65f - FloorBite;
                float slabY = builder.y - 0.15f - 0.01f;
                for (int i = 0; i < type.Cells; i++)
                {
                    if (i % 2 != (int)(Mix(house, 9) & 1u))
                    {
                        continue;
                    }
                    if (front[i, level] == FacadeTile.Window)
                    {
                        builder.Place("concrete_balcony", CellX(i, builder.width), slabY, outZ, 0f, 1f, 0.98f, 1f, 1f);
                    }
                    if (back[type.Cells - 1 - i, level] == FacadeTile.Window)
                    {
                        builder.Place("concrete_balcony", CellX(i, builder.width), slabY, -outZ, 0f, -1f, 0.98f, 1f, 1f);
                    }
                }
            }
            // Advances the cursor one storey; upper levels add FloorThickness on top of this when
            // their floor is laid.
            builder.y = builder.y + WallHeight;
        }
        // Towers end with a flat roof: a slab, a parapet 0.8 m tall (scale 0.4), a coping along
        // its top, and a block over the stairwell. They skip the pitched roof.
        if (type.Tower)
        {
            for (int i = 0; i < type.Cells; i++)
            {
                for (int j = 0; j < type.Rows; j++)
                {
                    if (HasStairs(type) && IsStairwell(i) && j == StairRow(levels - 1, type.Rows))
                    {
                        continue;
                    }
                    builder.Floor(i, j, builder.y, Overhang);
                }
            }
            const float WallHalf = 0.15f;
            const float PlinthH = 0.4f;
            float plinthStretch = PlinthH;
            float plinthTop = builder.y + PlinthH * 2f;
            float slabZ = builder.depth * 0.5f - Overhang + 0.25f;
            for (int i = 0; i < type.Cells; i++)
            {
                builder.Place("stone_wall", CellX(i, builder.width), builder.y, builder.depth * 0.5f - WallHalf, 0f, 1f, 1f, plinthStretch, 1f);
                builder.Place("stone_wall", CellX(i, builder.width), builder.y, -(builder.depth * 0.5f) + WallHalf, 0f, -1f, 1f, plinthStretch, 1f);
            }
            float slabX = builder.width * 0.5f - Overhang + 0.25f;
            for (int j = 0; j < type.Rows; j++)
            {
                var (along, stretch) = Butted(j, builder.depth, Overhang);
                builder.Place("stone_wall", builder.width * 0.5f - WallHalf, builder.y, along, 1f, 0f, stretch, plinthStretch, 1f);
                builder.Place("stone_wall", -(builder.width * 0.5f) + WallHalf, builder.y, along, -1f, 0f, stretch, plinthStretch, 1f);
            }
            for (int i = 0; i < type.Cells; i++)
            {
                // End columns of the coping extend 0.2 m outward and are recentred, so the corners
                // close.
                float bevelA = i == 0 ? 0.2f : 0f;
                float bevelB = i == type.Cells - 1 ? 0.2f : 0f;
                float tilt = (Cell + bevelA + bevelB) * 0.5f;
                float shift = CellX(i, builder.width) + (bevelB - bevelA) * 0.5f;
                builder.Place("stone_foundation", shift, plinthTop, slabZ, 0f, 1f, tilt, 0.625f, 0.25f, paint: builder.stonePaint);
                builder.Place("stone_foundation", shift, plinthTop, -slabZ, 0f, -1f, tilt, 0.625f, 0.25f, paint: builder.stonePaint);
            }
            for (int j = 0; j < type.Rows; j++)
            {
                var (along, stretch) = Butted(j, builder.depth, Overhang);
                builder.Place("stone_foundation", slabX, plinthTop, along, 1f, 0f, stretch, 0.625f, 0.25f, paint: builder.stonePaint);
                builder.Place("stone_foundation", -slabX, plinthTop, along, -1f, 0f, stretch, 0.625f, 0.25f, paint: builder.stonePaint);
            }
            if (HasStairs(type))
            {
                // The top flight is on row 0 or the last row depending on level parity; the cover
                // block sits 1.5 m in from the wall on that side, over the last column.
                float foot = StairRow(levels - 1, type.Rows) == 0 ? builder.depth * 0.5f - 1.5f : -(builder.depth * 0.5f) + 1.5f;
                builder.Place("stone_foundation", CellX(type.Cells - 1, builder.width), builder.y + Overhang, foot, 0f, 1f, Overhang + 0.3f, 2.25f, 0.45f, paint: builder.stonePaint);
            }
            return;
        }
        // Half span of the roof including a 0.3 m overhang each side. Example: 6 m depth gives
        // rise 3.3, multiplied by pitch for height.
        float rise = (builder.depth + 0.6f) / 2f;
        for (int i = 0; i < type.Cells; i++)
        {
            // End columns reach out by Overhang past the gable walls and are recentred, as with
            // the tower coping.
            float bevelA = i == 0 ? Overhang : 0f;
            float bevelB = i == type.Cells - 1 ? Overhang : 0f;
            float tilt = (Cell + bevelA + bevelB) * 0.5f;
            float shift = CellX(i, builder.width) + (bevelB - bevelA) * 0.5f;
            builder.Place("wood_roof", shift, builder.y - Overhang * pitch, 0f, 0f, 1f, tilt, rise * pitch, rise);
        }
        foreach (float face in new[] { 1f, -1f })
        {
            // Two gables at the side walls, inset by half their depth and facing outward, sized to
            // the half span and the pitched height.
            builder.Place("wood_gable", face * (builder.width * 0.5f - GableDepth * 0.5f), builder.y, 0f, face, 0f, builder.depth / 2f, builder.depth / 2f * pitch, 1f);
        }
        if (chimney)
        {
            const float BlockHigh = 0.4f;
            const float BlockExtent = Overhang;
            // The stack reaches from the eaves up past the ridge height (half depth times pitch)
            // by 0.6 m, then gets a cap.
            float rise2 = builder.depth * 0.5f * pitch + 0.6f;
            builder.Place("stone_foundation", chimneyX, builder.y, chimneyZ, 0f, 1f, BlockExtent, rise2 / BlockHigh, BlockExtent);
            builder.Place("stone_foundation", chimneyX, builder.y + rise2, chimneyZ, 0f, 1f, BlockHigh, 0.25f, BlockHigh);
        }
    }

    /// <summary>
    /// Centre offset and half-length stretch of one grid cell after trimming thick off each outer
    /// end. Example: depth 6, thick 0.3, row 0 gives centre -1.85 and stretch 0.85; a middle row
    /// keeps centre and stretch 1. A single row is trimmed at both ends.
    /// </summary>
    static (float, float) Butted(int row, float depth, float thick)
    {
        int lastRow = (int)MathF.Round(depth / Cell) - 1;
        float westOverlap = row == 0 ? thick : 0f;
        float eastOverlap = row == lastRow ? thick : 0f;
        return (CellZ(row, depth) + (westOverlap - eastOverlap) * 0.5f, (Cell - westOverlap - eastOverlap) * 0.5f);
    }

    /// <summary>
    /// Integer avalanche hash that folds a salt into the seed so one building hash yields
    /// independent values per purpose; arithmetic wraps.
    /// </summary>
    static uint Mix(uint hash, uint salt)
    {
        unchecked
        {
            uint z = (hash ^ salt * 0x9E3779B9u);
            z = (z ^ (z >> 16)) * 0x7FEB352Du;
            z = (z ^ (z >> 15)) * 0x846CA68Bu;
            return z ^ (z >> 16);
        }
    }

    /// <summary>
    /// Weighted paint choices. A zero entry means no paint override, the same value DefaultPaint
    /// gives unlisted pieces.
    /// </summary>
    static readonly (uint Item, float Weight)[] TimberPaints =
    [
        (0x8C2A1Eu, 4f),
        (0x000000u, 2f),
        (0xC9A04Eu, 1.4f),
        (0xE6E1D3u, 1.2f),
        (0x8E9AA0u, 1.0f),
        (0x5E7356u, 0.6f),
        (0x3B3430u, 0.6f)
    ];

    static readonly (uint Item, float Weight)[] StonePaints =
    [
        (0x000000u, 3f),
        (0xE3DED2u, 2f),
        (0xBFA27Au, 1.5f),
        (0xE0CD94u, 1.0f),
        (0xD6AFA0u, 0.8f),
        (0x6E6A66u, 0.8f)
    ];

    static readonly (uint Item, float Weight)[] ConcretePaints =
    [
        (0x9C9993u, 3f),
        (0x8E8A83u, 2f),
        (0x8F9396u, 1.5f),
        (0xB0AA9Eu, 1.2f),
        (0x75716Cu, 0.8f),
        (0xA69886u, 0.5f),
    ];

    static readonly (uint Item, float Weight)[] RoofPaints =
    [
        (0x000000u, 2.5f), 
        (0x4A4E55u, 2f), 
        (0x8A3B26u, 1.5f), 
        (0x55603Fu, 0.8f), 
        (0x2B2826u, 1f)
    ];

    /// <summary>Steep, normal and shallow pitches.</summary>
    static readonly float[] Pitches = [0.8f, 1.0f, 1.0f, 1.25f];

    /// <summary>
    /// Per-building context for Compose. It holds the footprint, the local axes and the paints, and
    /// turns local offsets (lx across, lz along forward) into world pieces. y is an absolute height
    /// cursor that Compose advances level by level.
    /// </summary>
    sealed class BuildHouse
    {
        public Blueprint type;

        public float depth;

        public float width;

        public float y;

        public float x;

        public float ux;

        public float fx;

        public float z;

        public float uz;

        public float fz;

        public List<PiecePlacement> into;

        public uint timberPaint;

        public uint stonePaint;

        public uint roofPaint;

        /// <summary>
        /// Tall blueprints keep their ground level blank and only get windows higher up.
        /// </summary>
        public bool Windowed(int level) => type.Windows && (!type.Tall || level > 0);

        /// <summary>
        /// Stone blueprints are stone throughout if tower, all-stone or single-storey; otherwise
        /// only the ground level is stone and upper levels are timber.
        /// </summary>
        public bool StoneLevel(int level) =>
            type.Stone && (type.Tower || type.AllStone || level <= 0 || type.Storeys <= 1);

        public bool EastWindowed(int level) => Windowed(level) && type.Rows >= 2;

        public bool WestWindowed(int level) => Windowed(level) && type.Rows >= 2;

        /// <summary>
        /// One flight per level across stairwell columns 1 and 2, set against the back wall on even
        /// levels and the front wall on odd ones, so flights alternate in a switchback.
        /// </summary>
        public void Stairs(int level, float thick)
        {
            float run = Cell - thick;
            float along = StairRow(level, type.Rows) == 0
                ? -depth * 0.5f + thick + run * 0.5f
                : depth * 0.5f - thick - run * 0.5f;
            float across = (CellX(1, width) + CellX(2, width)) * 0.5f;
            Place("house_stairs", across, y, along, -1f, 0f, run / 2f, 1.35f, 2f);
        }

        /// <summary>
        /// The slab is trimmed by wall thickness minus FloorBite at outer edges, so it meets the
        /// walls with a slight overlap.
        /// </summary>
        public void Floor(int i, int j, float at, float thick)
        {
            var (px, sx) = Butted(i, width, thick - FloorBite);
            var (pz, sz) = Butted(j, depth, thick - FloorBite);
            Place("wood_floor", px, at, pz, 0f, 1f, sx, 1f, sz);
        }

        /// <summary>
        /// A plain wall is one piece stretched to storey height plus any extension below. A window
        /// or door is framed by plain filler: optional filler below, the opening at 2 m, then a 0.5
        /// m strip to reach 2.5 m.
        /// </summary>
        public void Wall(string piece, string plain, float lx, float lz, float lfx, float lfz,
            float stretch = 1f, uint? paint = null, float below = 0f)
        {
            if (piece == plain)
            {
                Place(piece, lx, y - below, lz, lfx, lfz, stretch, WallStretch + below / 2f, 1f, paint);
                return;
            }
            if (below > 0f)
            {
                Place(plain, lx, y - below, lz, lfx, lfz, stretch, below / 2f, 1f, paint);
            }
            Place(piece, lx, y, lz, lfx, lfz, stretch, 1f, 1f, paint);
            Place(plain, lx, y + 2f, lz, lfx, lfz, stretch, 0.25f, 1f, paint);
        }

        /// <summary>
        /// Only x and z are transformed; ly is already world height. Facing rotates through the
        /// same axes.
        /// </summary>
        public void Place(string piece, float lx, float ly, float lz, float lfx, float lfz,
            float scaleX, float scaleY, float scaleZ, uint? paint = null)
        {
            float worldX = x + ux * lx + fx * lz;
            float worldZ = z + uz * lx + fz * lz;
            float dirX = ux * lfx + fx * lfz;
            float dirZ = uz * lfx + fz * lfz;
            into.Add(new PiecePlacement(piece, worldX, ly, worldZ, dirX, dirZ, scaleX, scaleY, scaleZ, paint ?? DefaultPaint(piece)));
        }

        /// <summary>
        /// Pieces not listed get paint 0.
        /// </summary>
        public uint DefaultPaint(string piece)
        {
            return piece switch
            {
                "wood_wall" or "wood_window" or "wood_doorway" or "wood_gable" => timberPaint,
                "stone_window" or "stone_wall" or "stone_doorway" or "concrete_window" or "concrete_balcony" => stonePaint,
                "wood_roof" => roofPaint,
                _ => 0u
            };
        }
    }

    /// <summary>
    /// Weighted pick from the top 24 bits of the hash. Example: timber weights total 10.8, a hash
    /// fraction of 0.5 gives 5.4, minus 4 leaves 1.4, minus 2 goes negative, so the second entry
    /// wins. Falls back to the last entry if rounding never drops below zero.
    /// </summary>
    static uint Choose((uint Item, float Weight)[] choices, uint hash)
    {
        float total = 0f;
        foreach (var (_, w) in choices)
        {
            total += w;
        }
        float pick = (hash >> 8) / 16777216f * total;
        foreach (var (jewel, w) in choices)
        {
            pick -= w;
            if (pick < 0f)
            {
                return jewel;
            }
        }
        return choices[^1].Item;
    }

    /// <summary>
    /// Stairs need a non-tall plan of at least four cells that is multi-storey or a tower, so the
    /// two stairwell columns stay clear of the corners.
    /// </summary>
    static bool HasStairs(Blueprint type) =>
        !type.Tall && (type.Storeys > 1 || type.Tower) && type.Cells >= 4; 

    static bool IsStairwell(int cell) =>
        cell >= StairCell && cell < StairCell + StairCells;

    static int StairRow(int level, int rows) => level % 2 == 0 ? 0 : rows - 1;

    static float CellX(int i, float width) => -width * 0.5f + Cell * (i + 0.5f);

    static float CellZ(int j, float depth) => -depth * 0.5f + Cell * (j + 0.5f);

    /// <summary>
    /// Same weighted walk as Choose, driven by WorldSeed's unit value of the seed, settlement id
    /// and plot key; the last type is the fallback.
    /// </summary>
    static Blueprint Pick(Blueprint[] types, int seed, int settlement, int plot)
    {
        float total = 0f;
        foreach (Blueprint type in types)
        {
            total += type.Weight;
        }
        float pick = WorldSeed.ToUnit(WorldSeed.Hash(seed, settlement, plot)) * total;
        foreach (Blueprint type in types)
        {
            pick -= type.Weight;
            if (pick < 0f)
            {
                return type;
            }
        }
        return types[^1];
    }

    /// <summary>
    /// True when the point is within core half width plus margin of any road segment; Project's
    /// return is compared with the squared reach.
    /// </summary>
    static bool NearRoad(IReadOnlyList<Road> roads, float x, float z, float margin)
    {
        foreach (Road road in roads)
        {
            float reach = road.CoreHalfWidth + margin;
            float reachSq = reach * reach;
            RoadNode[] nodes = road.Nodes;
            for (int i = 0; i + 1 < nodes.Length; i++)
            {
                if (Road.Project(nodes[i], nodes[i + 1], x, z, out _) < reachSq)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Separating-axis test for two rotated rectangles: the two axes of each are tried, and the
    /// boxes overlap unless some axis shows a gap. Touching boxes count as overlapping.
    /// </summary>
    static bool Overlaps(float x, float z, float fx, float fz, float width, float depth, SettlementBuilding other)
    {
        Span<float> axes = stackalloc[] { fz, -fx, fx, fz, other.ForwardZ, -other.ForwardX, other.ForwardX, other.ForwardZ };
        float deltaX = other.X - x;
        float deltaZ = other.Z - z;
        for (int a = 0; a < axes.Length; a += 2)
        {
            float nx = axes[a];
            float nz = axes[a + 1];
            float distance = MathF.Abs(deltaX * nx + deltaZ * nz);
            float reachA = MathF.Abs(fz * nx - fx * nz) * width * 0.5f
                + MathF.Abs(fx * nx + fz * nz) * depth * 0.5f;
            float reachB = MathF.Abs(other.ForwardZ * nx - other.ForwardX * nz) * other.Width * 0.5f
                + MathF.Abs(other.ForwardX * nx + other.ForwardZ * nz) * other.Depth * 0.5f;
            if (distance > reachA + reachB)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Chooses the column and wall (front or back) for a chimney. The first pass requires a plain
    /// wall on every level, the second only on the ground level. Interior columns are preferred
    /// over the two end columns.
    /// </summary>
    static bool TryPickChimneyCell(
        Blueprint type,
        int levels,
        int doorColumn,
        FacadeTile[,] frontFace,
        FacadeTile[,] backFace,
        uint seedHash,
        out int cell,
        out bool frontWall)
    {
        bool IsWall(FacadeTile[,] face, int col, bool allLevels)
        {
            if (face[col, 0] != FacadeTile.Wall)
            {
                return false;
            }
            if (!allLevels)
            {
                return true;
            }
            for (int l = 1; l < levels; l++)
            {
                if (face[col, l] != FacadeTile.Wall)
                {
                    return false;
                }
            }
            return true;
        }
        foreach (bool wantAllLevels in new[] { true, false })
        {
            var eligible = new List<(int Cell, bool FrontWall)>();
            var gables = new List<(int Cell, bool FrontWall)>();

            for (int col = 0; col < type.Cells; col++)
            {
                var bucket = (col == 0 || col == type.Cells - 1) ? gables : eligible;

                // Front columns are skipped if the building has stairs or the column holds the
                // door.
                if (!HasStairs(type) && col != doorColumn && IsWall(frontFace, col, wantAllLevels))
                {
                    bucket.Add((col, true));
                }

                // Back columns skip the stairwell when there are stairs; the back face is indexed
                // mirrored, as in Compose.
                if (!HasStairs(type) || !IsStairwell(col))
                {
                    if (IsWall(backFace, type.Cells - 1 - col, wantAllLevels))
                    {
                        bucket.Add((col, false));
                    }
                }
            }

            var pool = eligible.Count > 0 ? eligible : gables;
            if (pool.Count > 0)
            {
                // The choice uses its own salt so it does not follow the chimney-chance bit drawn
                // from salt 6.
                int pick = (int)(Mix(seedHash, 7) % (uint)pool.Count);
                cell = pool[pick].Cell;
                frontWall = pool[pick].FrontWall;
                return true;
            }
        }
        cell = 0;
        frontWall = false; 
        return false;
    }

    /// <summary>
    /// Eight unit directions 45° apart, counterclockwise from +x, for the plaza ring plots.
    /// </summary>
    static (float, float) RingOffset(int index) => index switch
    {
        0 => (1f, 0f),
        1 => (0.70710677f, 0.70710677f),
        2 => (0f, 1f),
        3 => (-0.70710677f, 0.70710677f),
        4 => (-1f, 0f),
        5 => (-0.70710677f, -0.70710677f),
        6 => (0f, -1f),
        _ => (0.70710677f, -0.70710677f)
    };
}
