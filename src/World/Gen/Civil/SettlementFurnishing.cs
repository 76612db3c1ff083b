using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// Interior fitting-out for every settlement building. Each storey is split into rooms, and each
/// room gets its furniture against its walls, clear of doorways, stairs and (for tall pieces)
/// windows. Seeded from the building alone, so the same building always yields the same furniture.
/// </summary>
public static class SettlementFurnishing
{
	/// <summary>The generator's storey rise, and so where each floor's interior begins.</summary>
	private const float StoreyRise = 2.7f;

	/// <summary>Footprint of each furnishing kind: width along X, height, and depth along Z.</summary>
	public static (float W, float H, float D) SizeOf(FurnitureKind kind) => kind switch
	{
		FurnitureKind.Bed       => (1.6f, 0.55f, 2.05f),
		FurnitureKind.Table     => (1.4f, 0.75f, 0.8f),
		FurnitureKind.Chair     => (0.45f, 0.92f, 0.45f),
		FurnitureKind.Bookshelf => (0.9f, 1.8f, 0.34f),
		FurnitureKind.Wardrobe  => (1.0f, 2.1f, 0.6f),
		FurnitureKind.Cupboard  => (0.9f, 0.9f, 0.46f),
		FurnitureKind.Dresser   => (1.0f, 0.86f, 0.46f),
		FurnitureKind.Nightstand => (0.45f, 0.56f, 0.4f),
		_                       => (1.2f, 0.9f, 0.6f),   // Counter
	};

	private static readonly Compartment[] None = Array.Empty<Compartment>();
	private static readonly Compartment[] WardrobeParts =
	[
		new(CompartmentMotion.DoorLeft, -0.235f, 1.10f, 0.45f, 1.86f),
		new(CompartmentMotion.DoorRight, 0.235f, 1.10f, 0.45f, 1.86f),
	];
	private static readonly Compartment[] CupboardParts =
	[
		new(CompartmentMotion.DoorLeft, -0.21f, 0.47f, 0.40f, 0.70f),
		new(CompartmentMotion.DoorRight, 0.21f, 0.47f, 0.40f, 0.70f),
	];
	private static readonly Compartment[] DresserParts =
	[
		new(CompartmentMotion.Drawer, 0f, 0.22f, 0.90f, 0.20f),
		new(CompartmentMotion.Drawer, 0f, 0.45f, 0.90f, 0.20f),
		new(CompartmentMotion.Drawer, 0f, 0.68f, 0.90f, 0.20f),
	];
	private static readonly Compartment[] NightstandParts =
	[
		new(CompartmentMotion.Drawer, 0f, 0.43f, 0.37f, 0.14f),
		new(CompartmentMotion.DoorLeft, 0f, 0.21f, 0.37f, 0.24f),
	];
	private static readonly Compartment[] CounterParts =
	[
		new(CompartmentMotion.Drawer, -0.29f, 0.74f, 0.54f, 0.13f),
		new(CompartmentMotion.Drawer, 0.29f, 0.74f, 0.54f, 0.13f),
		new(CompartmentMotion.DoorLeft, -0.29f, 0.36f, 0.54f, 0.54f),
		new(CompartmentMotion.DoorRight, 0.29f, 0.36f, 0.54f, 0.54f),
	];

	/// <summary>A piece's openable doors and drawers.</summary>
	public static Compartment[] CompartmentsOf(FurnitureKind kind) => kind switch
	{
		FurnitureKind.Wardrobe   => WardrobeParts,
		FurnitureKind.Cupboard   => CupboardParts,
		FurnitureKind.Dresser    => DresserParts,
		FurnitureKind.Nightstand => NightstandParts,
		FurnitureKind.Counter    => CounterParts,
		_                        => None,
	};

	/// <summary>
	/// Packs a piece into one id: building id in the top bits, a 12-bit index at bits 4-15 and a
	/// 4-bit slot at bits 0-3. Indexes above 4095 or slots above 15 are masked and wrap. For
	/// example, building 3, index 5, slot 2 gives 3&lt;&lt;16 | 5&lt;&lt;4 | 2 = 196690.
	/// </summary>
	public static long Pack(int buildingId, int index, int slot)
		=> ((long)buildingId << 16) | ((uint)index & 0xFFF) << 4 | ((uint)slot & 0xF);

	/// <summary>
	/// Inverse of Pack for in-range fields. The arithmetic shift keeps a negative building id's
	/// sign.
	/// </summary>
	public static (int Building, int Index, int Slot) Unpack(long id)
		=> ((int)(id >> 16), (int)((id >> 4) & 0xFFF), (int)(id & 0xF));

	public static List<FurniturePlacement> Furnish(SettlementBuilding building)
	{
		var pieces = new List<FurniturePlacement>();
		int storeys = StoreysOf(building);
		for (int level = 0; level < storeys; level++)
			new Layout(building, pieces, level, building.FloorY + StoreyRise * level).Run();
		return pieces;
	}

	/// <summary>How many floors a building has, from its highest full-height wall or window:
	/// storeys stand StoreyRise apart. Barns, halls and warehouses have one.</summary>
	public static int StoreysOf(SettlementBuilding building)
	{
		// These types are always treated as single-storey, whatever their walls reach.
		if (building.Type is "barn" or "hall" or "warehouse") return 1;
		float top = building.FloorY;
		foreach (var p in building.Pieces)
			if ((p.Piece.EndsWith("_wall", StringComparison.Ordinal)
				|| p.Piece.EndsWith("_window", StringComparison.Ordinal)) && p.ScaleY > 0.9f)
				top = MathF.Max(top, p.Y);
		// Rounds to the nearest storey. For example, a full-height wall at FloorY + 5.4 gives 1 +
		// round(5.4 / 2.7) = 3 storeys.
		return 1 + (int)MathF.Round((top - building.FloorY) / StoreyRise);
	}

	/// <summary>World-space position of one openable compartment, on the front face of its
	/// piece.</summary>
	public static Vector3 CompartmentPosition(FurniturePlacement piece, Compartment part)
	{
		// Right-hand vector is forward rotated a quarter turn, (fz, -fx). It is the same
		// convention Place and FindOpenings use.
		float rightX = piece.ForwardZ, rightZ = -piece.ForwardX;
		var (_, _, depth) = SizeOf(piece.Kind);
		// Compartments sit on the front face, half the depth forward of the piece's centre.
		float frontZ = depth * 0.5f;
		return new Vector3(
			piece.X + rightX * part.X + piece.ForwardX * frontZ,
			piece.Y + part.Y,
			piece.Z + rightZ * part.X + piece.ForwardZ * frontZ);
	}

	/// <summary>The walls of a room, in the building's own frame: Back lies at -Z, Front at +Z
	/// (the doorway side), Left at -X, Right at +X.</summary>
	private enum Wall { Back, Front, Left, Right }

	/// <summary>
	/// Axis-aligned rectangle in building-local X/Z, with X0 &lt;= X1 and Z0 &lt;= Z1 assumed.
	/// </summary>
	private readonly record struct Rect(float X0, float Z0, float X1, float Z1)
	{
		/// <summary>
		/// Strict comparisons, so rectangles that only touch along an edge do not overlap.
		/// </summary>
		public bool Overlaps(Rect o) => X0 < o.X1 && o.X0 < X1 && Z0 < o.Z1 && o.Z0 < Z1;
	}

	/// <summary>One level's interior: the floor is split into rooms along its partitions (or by
	/// the building's type where there are none), and each room's furniture is set against its
	/// walls, clear of doorways and stairs; tall pieces are kept out of the windows.</summary>
	private sealed class Layout
	{
		private readonly SettlementBuilding _b;
		private readonly List<FurniturePlacement> _into;
		private readonly int _level;
		private readonly float _floorY;

		/// <summary>Interior partitions, as building-local X.</summary>
		private readonly List<float> _partitions = new();
		/// <summary>Footprints already placed and the paths already consumed, for blocking.</summary>
		private readonly List<Rect> _taken = new();

		private float _hx, _hz;
		private float _doorX;
		private uint _hash;

		/// <summary>Whether the active room is walled off by partitions, so its side walls may be
		/// used wherever the room lies.</summary>
		private bool _solid;
		/// <summary>This floor's window walls: facing plus building-local position along the wall.</summary>
		private readonly List<(Wall side, float at)> _windows = new();

		public Layout(SettlementBuilding b, List<FurniturePlacement> into, int level, float floorY)
			=> (_b, _into, _level, _floorY) = (b, into, level, floorY);

		public void Run()
		{
			// Walls stand centred on the footprint edges, so each runs half a wall's thickness
			// inboard of the footprint — read the stone stock's thickness off the geometry itself.
			bool stone = _b.Pieces.Any(p => p.Piece.StartsWith("stone_", StringComparison.Ordinal)
				&& !p.Piece.EndsWith("_foundation", StringComparison.Ordinal)
				&& !p.Piece.EndsWith("_steps", StringComparison.Ordinal)
				&& p.Y > _floorY - 0.25f && p.Y < _floorY + 0.05f);
			// Stone walls are 0.6 thick and others 0.4, so half of each is inboard of the
			// footprint.
			float wallHalf = stone ? 0.3f : 0.2f;
			// Half the interior, inside the walls.
			_hx = _b.Width * 0.5f - wallHalf - 0.02f;
			// The extra 0.02 keeps furniture from touching the wall faces.
			_hz = _b.Depth * 0.5f - wallHalf - 0.02f;
			int bays = (int)MathF.Round(_b.Width / 2f);
			// Default doorway is the centre of the middle 2 m bay. For example, width 10 gives 5
			// bays and doorX = -5 + 2 × 2.5 = 0. FindOpenings overrides it when a front doorway is
			// found.
			_doorX = -_b.Width * 0.5f + 2f * (bays / 2 + 0.5f);

			// Must run before the hash and the room split, since it fills _partitions, _windows
			// and _doorX and may reserve stair and doorway space.
			FindOpenings();

			// The seed mixes building id and level, so each storey differs but is repeatable. The
			// hash is forced odd so xorshift never sees zero, which would stick at zero.
			_hash = (uint)((_b.Id + 1 + _level * 7919) * unchecked((int)0x9E3779B1)) | 1;

			// The way in from the front doorway stays clear.
			if (_level == 0) _taken.Add(new Rect(_doorX - 0.75f, _hz - 1.8f, _doorX + 0.75f, _hz + 1f));
			// The first draw decides which way round the rooms go. Every later draw depends on
			// this order of calls.
			bool alt = Next() < 0.5f;

			float span = _hx * 2f;
			if (_partitions.Count > 0)
			{
				// Interior partitions split the floor into strips; room types take turns along
				// them, by storey.
				_partitions.Sort();
				// Four types cycled by strip, so more strips than types repeat the pattern.
				string[] types = _level == 0
					? new[] { "kitchen", "living", "store", "kitchen" }
					: new[] { "bedroom", "living", "bedroom", "kitchen" };
				float x0 = -_hx;
				for (int i = 0; i <= _partitions.Count; i++)
				{
					// Each strip stops 0.12 short of a partition and the next starts 0.12 past it,
					// which leaves the partition's 0.24 thickness.
					float x1 = i < _partitions.Count ? _partitions[i] - 0.12f : _hx;
					// The alternator shifts which type the first strip gets. solid lets side walls
					// of inner strips be used.
					Room(types[(i + (alt ? 1 : 0)) % types.Length], x0, x1, solid: true);
					x0 = x1 + 0.24f;
				}
				return;
			}
			if (_level > 0)
			{
				// An upper storey without partitions: a bedroom and a living room side by side.
				Room(alt ? "bedroom" : "living", -_hx, 0);
				Room(alt ? "living" : "bedroom", 0, _hx);
				return;
			}
			switch (_b.Type)
			{
				case "cottage":
				case "cabin":
				case "farmhouse":
				case "stonehouse":
					Room(alt ? "bedroom" : "kitchen", -_hx, 0);
					Room(alt ? "kitchen" : "bedroom", 0, _hx);
					break;
				case "tower":
				case "block":
				case "townhouse":
				case "rowhouse":
				case "highrise":
					Room(alt ? "living" : "kitchen", -_hx, 0);
					Room(alt ? "kitchen" : "living", 0, _hx);
					break;
				case "longhouse":
					// A long house in thirds: sleepers at one end, a living room in the middle and
					// the kitchen at the other end; the alternator decides which way round.
					Room(alt ? "bedroom" : "kitchen", -_hx, -_hx + span / 3f);
					Room("living", -_hx + span / 3f, _hx - span / 3f);
					Room(alt ? "kitchen" : "bedroom", _hx - span / 3f, _hx);
					break;
				case "hall":
					Room("hall", -_hx, _hx);
					break;
				default:
					Room("store", -_hx, _hx);
					break;
			}
		}

		/// <summary>Furnishes one room between x0 and x1 from its type's list of pieces.</summary>
		private void Room(string room, float x0, float x1, bool solid = false)
		{
			// Set per room, because Want reads it to decide whether inner side walls count.
			_solid = solid;
			switch (room)
			{
				case "bedroom":
					Want(room, FurnitureKind.Bed, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Nightstand, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Wardrobe, x0, x1, Wall.Left, Wall.Right, Wall.Back, Wall.Front);
					Want(room, FurnitureKind.Dresser, x0, x1, Wall.Front, Wall.Left, Wall.Right, Wall.Back);
					break;
				case "kitchen":
					Want(room, FurnitureKind.Counter, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					// A second counter goes wherever the first left space, possibly on another
					// wall.
					Want(room, FurnitureKind.Counter, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Cupboard, x0, x1, Wall.Left, Wall.Right, Wall.Front, Wall.Back);
					// This draw comes before DiningSet's own draws, which keeps the sequence
					// fixed.
					DiningSet(room, x0, x1, chairs: Next() < 0.5f ? 2 : 4);
					break;
				case "living":
					DiningSet(room, x0, x1, chairs: 2);
					Want(room, FurnitureKind.Bookshelf, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Cupboard, x0, x1, Wall.Front, Wall.Left, Wall.Right, Wall.Back);
					Want(room, FurnitureKind.Dresser, x0, x1, Wall.Left, Wall.Right, Wall.Back);
					break;
				case "hall":
					DiningSet(room, x0, x1, chairs: 4);
					Want(room, FurnitureKind.Bookshelf, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Bookshelf, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Cupboard, x0, x1, Wall.Left, Wall.Right, Wall.Back);
					Want(room, FurnitureKind.Counter, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Wardrobe, x0, x1, Wall.Left, Wall.Right, Wall.Front);
					break;
				default:
					Want(room, FurnitureKind.Counter, x0, x1, Wall.Back, Wall.Left, Wall.Right);
					Want(room, FurnitureKind.Cupboard, x0, x1, Wall.Back, Wall.Left, Wall.Right, Wall.Front);
					Want(room, FurnitureKind.Wardrobe, x0, x1, Wall.Left, Wall.Right, Wall.Back);
					if (Next() < 0.6f) Want(room, FurnitureKind.Dresser, x0, x1, Wall.Front, Wall.Left, Wall.Right, Wall.Back);
					break;
			}
		}

		/// <summary>A table with two or four chairs near the middle of the room.</summary>
		private void DiningSet(string room, float x0, float x1, int chairs)
		{
			var (w, h, d) = SizeOf(FurnitureKind.Table);
			// Chairs sit 0.28 beyond each table edge. For example, 0.4 + 0.28 = 0.68 from the
			// table's centre.
			float chairZ = d * 0.5f + 0.28f;
			float cx = (x0 + x1) * 0.5f;
			// Six tries at a clear spot, each a little further back; otherwise no table.
			for (int attempt = 0; attempt < 6; attempt++)
			{
				float tx = cx + (Next() - 0.5f) * 0.6f;
				float tz = -0.2f + (Next() - 0.5f) * 0.6f - attempt * 0.15f;
				var table = new Rect(tx - w * 0.5f, tz - d * 0.5f, tx + w * 0.5f, tz + d * 0.5f);
				// The reserved area adds 0.55 on each long side for the chairs and 0.10 at each
				// end.
				var area = new Rect(table.X0 - 0.10f, table.Z0 - 0.55f, table.X1 + 0.10f, table.Z1 + 0.55f);
				// The table itself must stay 0.10 inside the room's strip.
				if (tx - w * 0.5f < x0 + 0.10f || tx + w * 0.5f > x1 - 0.10f) continue;
				if (area.Z0 < -_hz || area.Z1 > _hz || Blocked(area)) continue;
				Place(room, FurnitureKind.Table, tx, tz, 0, 1);
				Place(room, FurnitureKind.Chair, tx - 0.35f, tz - chairZ, 0, 1);
				Place(room, FurnitureKind.Chair, tx + 0.35f, tz + chairZ, 0, -1);
				if (chairs >= 4)
				{
					Place(room, FurnitureKind.Chair, tx + 0.35f, tz - chairZ, 0, 1);
					Place(room, FurnitureKind.Chair, tx - 0.35f, tz + chairZ, 0, -1);
				}
				// Only the whole area is reserved. Individual chairs are not added to _taken.
				_taken.Add(area);
				break;
			}
		}

		/// <summary>Tries a piece against each of the given walls in order; stops at the first fit.</summary>
		private void Want(string room, FurnitureKind kind, float x0, float x1, params Wall[] walls)
		{
			var size = SizeOf(kind);
			// Tall pieces may not stand in front of a window.
			bool shelvable = size.H > 1.0f;
			foreach (var wall in walls)
			{
				// A side wall is only used where the room reaches the building's side, or where
				// partitions wall the room off; it then runs the full depth.
				if (wall == Wall.Left && !_solid && x0 > -_hx + 0.01f) continue;
				if (wall == Wall.Right && !_solid && x1 < _hx - 0.01f) continue;
				float span0, span1;
				if (wall is Wall.Left or Wall.Right) { span0 = -_hz; span1 = _hz; }
				else { span0 = x0; span1 = x1; }
				float run = span1 - span0 - size.W;
				if (run < 0) continue;
				// Candidate positions every 0.25 m along the run, starting at a random one and
				// wrapping round. Every slot is still tried, but the start point varies.
				int steps = 1 + (int)(run / 0.25f);
				int offset = (int)(Next() * steps);
				for (int i = 0; i < steps; i++)
				{
					float a = span0 + size.W * 0.5f + ((offset + i) % steps) * (run / Math.Max(1, steps - 1));
					// With a single slot the piece is centred on the wall span.
					if (steps == 1) a = (span0 + span1) * 0.5f;
					var (lx, lz, fx, fz) = wall switch
					{
						Wall.Back => (a, -_hz + size.D * 0.5f, 0.0f, 1.0f),
						Wall.Front => (a, _hz - size.D * 0.5f, 0.0f, -1.0f),
						Wall.Left => (x0 + size.D * 0.5f, a, 1.0f, 0.0f),
						_ => (x1 - size.D * 0.5f, a, -1.0f, 0.0f),
					};
					// The piece also needs 0.45 m clear in front of it.
					var foot = Footprint(lx, lz, fx, size.W, size.D);
					var area = wall switch
					{
						Wall.Back => foot with { Z1 = foot.Z1 + 0.45f },
						Wall.Front => foot with { Z0 = foot.Z0 - 0.45f },
						Wall.Left => foot with { X1 = foot.X1 + 0.45f },
						_ => foot with { X0 = foot.X0 - 0.45f },
					};
					if (Blocked(area)) continue;
					if (shelvable && OverWindow(wall, a, size.W)) continue;
					Place(room, kind, lx, lz, fx, fz);
					// Only the footprint is reserved, so the 0.45 clearance of one piece may
					// overlap another's clearance but not its footprint.
					_taken.Add(foot);
					return;
				}
			}
		}

		private static Rect Footprint(float lx, float lz, float fx, float w, float d)
		{
			// Pieces facing along X are rotated, so their depth lies along X and their width along
			// Z.
			float along = MathF.Abs(fx) > 0.5f ? d : w, across = MathF.Abs(fx) > 0.5f ? w : d;
			float ha = along * 0.5f, ht = across * 0.5f;
			return new Rect(lx - ha, lz - ht, lx + ha, lz + ht);
		}

		private bool Blocked(Rect r)
		{
			// Anything poking past the interior by more than 0.01 is rejected, as well as anything
			// overlapping reserved space.
			if (r.X0 < -_hx - 0.01f || r.X1 > _hx + 0.01f || r.Z0 < -_hz - 0.01f || r.Z1 > _hz + 0.01f)
				return true;
			foreach (var t in _taken) if (t.Overlaps(r)) return true;
			return false;
		}

		/// <summary>Reads the level's stairs, partitions, doorways and windows off the building's
		/// pieces.</summary>
		private void FindOpenings()
		{
			float rx = _b.ForwardZ, rz = -_b.ForwardX;   // along the front wall
			foreach (var p in _b.Pieces)
			{
				// A stair whose base is exactly one storey below this floor arrives here.
				bool fromBelow = MathF.Abs(p.Y + StoreyRise - _floorY) < 0.05f;
				if (p.Piece.EndsWith("_stairs", StringComparison.Ordinal)
					&& (Math.Abs(p.Y - _floorY) < 0.05f || fromBelow))
				{
					// A stair keeps a clear run beside it, both on the storey it starts from and
					// on the one it reaches.
					float dx = p.X - _b.X, dz = p.Z - _b.Z;
					float x = dx * rx + dz * rz, z = dx * _b.ForwardX + dz * _b.ForwardZ;
					(float lo, float hi) = !fromBelow ? (x - 2.1f, x + 3.6f) : (x - 3.7f, x + 2.1f);
					// The run reaches 1.4 toward the interior and 1.0 toward the nearer wall.
					_taken.Add(z < 0 ? new Rect(lo, z - 1.0f, hi, z + 1.4f) : new Rect(lo, z - 1.4f, hi, z + 1.0f));
					continue;
				}
				bool window = p.Piece.EndsWith("_window", StringComparison.Ordinal);
				bool doorway = p.Piece.EndsWith("_doorway", StringComparison.Ordinal);
				bool wall = p.Piece.EndsWith("_wall", StringComparison.Ordinal);
				if (!window && !doorway && !wall) continue;
				if (Math.Abs(p.Y - _floorY) > 0.05f) continue;
				float lx = (p.X - _b.X) * rx + (p.Z - _b.Z) * rz;
				float lz = (p.X - _b.X) * _b.ForwardX + (p.Z - _b.Z) * _b.ForwardZ;
				// Pieces more than 0.3 inside both half-extents are interior, and are read as
				// partitions at their local X.
				if (Math.Abs(lx) < _hx - 0.3f && Math.Abs(lz) < _hz - 0.3f)
				{
					// Pieces within 0.1 of each other belong to the same partition and count once.
					if (!_partitions.Exists(x => Math.Abs(x - lx) < 0.1f)) _partitions.Add(lx);
					// A doorway in a partition keeps its passage clear.
					if (doorway) { _taken.Add(new Rect(lx - 1.0f, lz - 0.8f, lx + 1.0f, lz + 0.8f)); }
					continue;
				}
				// An exterior opening: which wall it stands in follows from where it lies against
				// the footprint's proportions.
				if (wall) continue;
				// Compares distance from the side and end walls, with the width/depth difference
				// taken off so that long footprints classify correctly.
				var side = MathF.Abs(lz) > MathF.Abs(lx) - (_b.Width - _b.Depth) * 0.5f
					? (lz > 0f ? Wall.Front : Wall.Back)
					: (lx > 0f ? Wall.Right : Wall.Left);
				float along = side is Wall.Front or Wall.Back ? lx : lz;
				if (doorway && side == Wall.Front) _doorX = lx;
				else if (window) _windows.Add((side, along));
			}
		}

		/// <summary>Whether a wall run's footprint stands over one of the level's windows.</summary>
		private bool OverWindow(Wall wall, float along, float width)
		{
			foreach (var (side, at) in _windows)
				if (side == wall && MathF.Abs(along - at) < width * 0.5f + 0.60f) return true;
			return false;
		}

		/// <summary>Places a piece: (lx,lz) building-local, (lfx,lfz) the way it faces. World
		/// rotation follows the building's own facing (ForwardX/ForwardZ).</summary>
		private void Place(string room, FurnitureKind kind, float lx, float lz, float lfx, float lfz)
		{
			float rfx = _b.ForwardZ, rfz = -_b.ForwardX;
			float wx = _b.X + rfx * lx + _b.ForwardX * lz;
			float wz = _b.Z + rfz * lx + _b.ForwardZ * lz;
			float fx = rfx * lfx + _b.ForwardX * lfz;
			float fz = rfz * lfx + _b.ForwardZ * lfz;
			// Index is the list count, so pieces are numbered 0, 1, 2… across all storeys of this
			// building.
			_into.Add(new FurniturePlacement(_into.Count, kind, room, wx, _floorY, wz, fx, fz));
		}

		private float Next()
		{
			// xorshift32 over the per-building seed: deterministic and independent of the world
			// seed.
			_hash ^= _hash << 13; _hash ^= _hash >> 17; _hash ^= _hash << 5;
			// The top 24 bits divided by 2^24 give a value in [0, 1).
			return (_hash >> 8) / 16777216f;
		}
	}
}
