namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// A grid laid over all the land, labelling each 60 m cell with its connected patch. Land cells that touch side by side belong to one
/// landmass; land parted by water is separate, so a connection placed between two patches would come out a road over water.
///
/// Computed once per world entirely from smooth terrain: no water table, nothing generated, nothing simulated.
/// </summary>
public sealed class Landmasses
{
    /// <summary>The cell size in metres.</summary>
    public const float Cell = 60f;

    /// <summary>0 means water.</summary>
    private readonly int[] _labels;
    /// <summary>
    /// Cells per row; the grid is square and centred on the origin.
    /// </summary>
    private readonly int _side;
    /// <summary>
    /// Shifts world cell indices so the cell containing the origin sits at the centre index.
    /// </summary>
    private readonly int _offset;

    public Landmasses(Func<float, float, float> baseHeight, float radius)
    {
        // The grid covers the radius plus one cell on each side.
        _offset = (int)(radius / Cell) + 1;
        _side = _offset * 2 + 1;
        var land = new bool[_side * _side]; // land = the smooth surface clears sea level

        // Each row is independent: one smooth height per column.
        Parallel.For(0, _side, row =>
        {
            // Sampled at cell centres, hence the half-cell shift.
            var z = (row - _offset + 0.5f) * Cell;
            for (var column = 0; column < _side; column++)
            {
                var x = (column - _offset + 0.5f) * Cell;
                // Land needs a smooth height of at least 0.5 m, a margin above sea level, so
                // shoreline cells barely above zero count as water.
                land[row * _side + column] = baseHeight(x, z) >= 0.5f;
            }
        });

        _labels = new int[_side * _side];
        // An explicit stack instead of recursion, so a continent covering thousands of cells
        // cannot overflow the call stack.
        var stack = new Stack<int>();
        var next = 0;
        for (var start = 0; start < land.Length; start++)
        {
            if (!land[start] || _labels[start] != 0) continue;

            // Labels start at 1, keeping 0 for water and unvisited cells.
            var label = ++next;
            _labels[start] = label;
            stack.Push(start);

            while (stack.Count > 0)
            {
                var index = stack.Pop();
                var r = index / _side;
                var c = index % _side;

                void Touch(int rr, int cc)
                {
                    if (rr < 0 || cc < 0 || rr >= _side || cc >= _side) return;
                    var cell = rr * _side + cc;
                    if (!land[cell] || _labels[cell] != 0) return;
                    // Labelled on push rather than on pop, so no cell enters the stack twice.
                    _labels[cell] = label;
                    stack.Push(cell);
                }

                // Only four neighbours: land touching at a corner counts as separate.
                Touch(r - 1, c);
                Touch(r + 1, c);
                Touch(r, c - 1);
                Touch(r, c + 1);
            }
        }

        Count = next;
    }

    /// <summary>How many separate patches of land there are (excluding water).</summary>
    public int Count { get; }

    /// <summary>The label of the cell at (<paramref name="x"/>, <paramref name="z"/>), or the first land label among its eight neighbours
    /// when that cell is water; <b>0</b> where all of them are water.</summary>
    public int LabelAt(float x, float z)
    {
        var c0 = TerrainNoise.Floor(x / Cell) + _offset;
        var r0 = TerrainNoise.Floor(z / Cell) + _offset;
        // Ring 0 checks the cell itself, ring 1 its eight neighbours, so a point just offshore
        // still takes the nearby land's label.
        for (var ring = 0; ring <= 1; ring++)
        {
            for (var dr = -ring; dr <= ring; dr++)
            {
                for (var dc = -ring; dc <= ring; dc++)
                {
                    var r = r0 + dr; var c = c0 + dc;
                    // Points off the grid find no label and fall through to 0.
                    if (r < 0 || c < 0 || r >= _side || c >= _side) continue;
                    var label = _labels[r * _side + c];
                    if (label != 0) return label;
                }
            }
        }

        return 0;
    }

    /// <summary>Whether two places are on the same patch of land.</summary>
    public bool Connected(float ax, float az, float bx, float bz)
    {
        var a = LabelAt(ax, az);
        // A place in open water has label 0 and is never connected, even to another place in
        // water.
        return a != 0 && a == LabelAt(bx, bz);
    }
}
