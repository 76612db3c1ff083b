using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// The land masses of a biome or a design - the connected sets of dry ground its
/// <c>base_height</c> leaves above halfway, within a radius - so a road can be made to stay
/// within one.
/// </summary>
public sealed class Landmasses
{
	public const float Cell = 60;

	readonly int[] _labels;
	readonly int _side, _offset;

	/// <summary>Finds the land masses of <c>baseHeight</c> over <c>radius</c> m from the map's centre
	/// (world 0,0), on a grid of <see cref="Cell"/>-metre cells.</summary>
	public Landmasses(System.Func<float, float, float> baseHeight, float radius)
	{
		// The +1 makes the grid reach past the radius. Radius 1000 gives offset 17 and side 35,
		// and the cells span -1020 to 1080 m on each axis.
		_offset = (int)(radius / Cell) + 1;
		_side = _offset * 2 + 1;
		var land = new bool[_side * _side];
		// Independent one cell per row, so the per-cell height samples run in parallel
		Parallel.For(0, _side, row =>
		{
			// Each cell is sampled at its centre, half a cell in from its lower edge.
			float wz = (row - _offset + 0.5f) * Cell;
			for (int column = 0; column < _side; column++)
				land[row * _side + column] = baseHeight((column - _offset + 0.5f) * Cell, wz) >= 0.5f;
		});
		_labels = new int[_side * _side];
		// flood fill, four-connected, seeded in cell order
		var stack = new Stack<int>();
		int next = 0;
		for (int start = 0; start < land.Length; start++)
		{
			if (!land[start] || _labels[start] != 0) continue;
			// Labels start at 1, so 0 always means water or unlabelled, and Count ends equal to
			// the last label.
			Count = ++next;
			_labels[start] = next;
			stack.Push(start);
			while (stack.Count > 0)
			{
				int cell = stack.Pop();
				int row = cell / _side, column = cell % _side;
				Push(row - 1, column);
				Push(row + 1, column);
				Push(row, column - 1);
				Push(row, column + 1);
			}
		}

		void Push(int row, int column)
		{
			if (row < 0 || column < 0 || row >= _side || column >= _side) return;
			int index = row * _side + column;
			if (!land[index] || _labels[index] != 0) return;
			// A cell is labelled when pushed, not when popped, so no cell enters the stack twice.
			_labels[index] = next;
			stack.Push(index);
		}
	}

	/// <summary>The number of land masses found.</summary>
	public int Count { get; }

	/// <summary>The label of the land mass the world position is on, 0 where it is in water -
	/// falling back to the nearest land within one cell.</summary>
	public int LabelAt(float x, float z)
	{
		int column = TerrainNoise.Floor(x / Cell) + _offset, row = TerrainNoise.Floor(z / Cell) + _offset;
		// Reach 0 checks the position's own cell, then reach 1 its 3x3 block. The first labelled
		// cell in row-then-column order wins. A position off the grid answers 0.
		for (int reach = 0; reach <= 1; reach++)
			for (int dr = -reach; dr <= reach; dr++)
				for (int dc = -reach; dc <= reach; dc++)
				{
					int r = row + dr, c = column + dc;
					if (r >= 0 && c >= 0 && r < _side && c < _side && _labels[r * _side + c] != 0)
						return _labels[r * _side + c];
				}
		return 0;
	}

	/// <summary>True if both positions are on the same land mass - one never is where either is in water.</summary>
	public bool Connected(float ax, float az, float bx, float bz) => LabelAt(ax, az) is var a && a != 0 && a == LabelAt(bx, bz);
}
