using System;
using System.Linq;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building
{
	/// <summary>
	/// Which faces a paint reaches, by the kind of piece rather than the material under it, so "walls"
	/// means vertical faces whatever they are built from.
	/// </summary>
	public enum PaintClass { None, Floors, Walls, Roofs, Framing, Doors }

	/// <summary>The material band a paintable piece belongs to.</summary>
	public enum PaintMaterial { None, Wood, Stone }

	/// <summary>Which face of a two-faced piece: along its axis or against it.</summary>
	public enum PaintSide { Front, Back }

	/// <summary>
	/// One cell of a two-faced paint, seen as a slot rather than a side — because a wall's two owners are
	/// "outside" and "inside" whichever way it is pointing.
	/// </summary>
	public enum PaintSlot { Outer, Inner }

	/// <summary>
	/// What a face is surfaced with, and the pure facts about it: which faces a paint reaches, which band
	/// a piece belongs to, and the 16-bit word that records both faces of a structure.
	/// </summary>
	public static class PaintSurface
	{
		/// <summary>Eight bits of the word, and the ceiling on how many paints there are.</summary>
		public const int MaxPaints = 255;

		/// <summary>How far a face must turn against the piece's axis to count as its back.</summary>
		public const float EdgeDot = 0.35f;

		/// <summary>How far away a face can be painted.</summary>
		public const float Reach = 6.0f;

		/// <summary>The smallest area a paint is reckoned over, for any face that has one at all.</summary>
		public const float MinFaceArea = 0.5f;

		/// <summary>
		/// The area a paint covers on an item, by its class. Everything that bills by area or reports it
		/// goes through this, so changing the rule is changing one function.
		/// </summary>
		public static float FaceArea(ItemDefinition item)
		{
			// Abs keeps every area non-negative even when a size axis is given negative.
			Vector3 s = item.WorldSize.Abs();
			float x = (float)s.X, y = (float)s.Y, z = (float)s.Z;
			float area = ClassOf(item) switch
			{
				PaintClass.Walls => x * y,
				PaintClass.Floors => x * z,
				// A roof has its true sloped length, not the projection of it.
				PaintClass.Roofs => x * Mathf.Sqrt(y * y + z * z),
				// Every face of a frame, the ends included.
				PaintClass.Framing or PaintClass.Doors => 2.0f * (x * y + y * z + x * z),
				_ => 0.0f,
			};
			// A class with no faces stays at zero. Any positive area is raised to the floor, so a
			// 0.2 by 1 wall is billed as 0.5.
			return area <= 0.0f ? 0.0f : Mathf.Max(MinFaceArea, area);
		}

		/// <summary>The faces a paint reaches on an item; nothing for stations, hedges and storage.</summary>
		public static PaintClass ClassOf(ItemDefinition item)
		{
			// These exclusions are checked before the build kind, so a station or storage piece is
			// never painted, whatever its kind.
			if (!item.IsBuildable || item.IsStation || Hedge.Is(item) || item.Tags.Contains("storage"))
			{
				return PaintClass.None;
			}
			return BuildKinds.Of(item) switch
			{
				BuildKind.Foundation or BuildKind.Floor or BuildKind.Stairs or BuildKind.Steps
					or BuildKind.Balcony => PaintClass.Floors,
				BuildKind.Wall or BuildKind.Doorway or BuildKind.Palisade or BuildKind.Window
					or BuildKind.Gable or BuildKind.WideWindow or BuildKind.WallAngle
					or BuildKind.GateFrame or BuildKind.Arch => PaintClass.Walls,
				BuildKind.Roof or BuildKind.RoofSlope or BuildKind.RoofRidge or BuildKind.RoofOCorner
					or BuildKind.RoofICorner or BuildKind.RoofFlat or BuildKind.RoofOverhang
					or BuildKind.RoofCrest => PaintClass.Roofs,
				BuildKind.Pillar or BuildKind.BeamAngle or BuildKind.Beam or BuildKind.CrossBrace
					or BuildKind.Railing => PaintClass.Framing,
				BuildKind.Door or BuildKind.DoubleGate => PaintClass.Doors,
				_ => PaintClass.None,
			};
		}

		/// <summary>The band an item's paints come from; iron takes none.</summary>
		public static PaintMaterial MaterialOf(ItemDefinition item)
		{
			// A piece with no paint class gets no band even when its material is known.
			if (ClassOf(item) == PaintClass.None)
			{
				return PaintMaterial.None;
			}
			return BuildField.MaterialOf(item) switch
			{
				StructureMaterial.Stone => PaintMaterial.Stone,
				StructureMaterial.Iron => PaintMaterial.None,
				_ => PaintMaterial.Wood,
			};
		}

		public static bool IsPaintable(ItemDefinition item) => MaterialOf(item) != PaintMaterial.None;

		/// <summary>The axis a class's two faces are told apart along: 0 none, 1 up, 2 the piece's facing.</summary>
		public static int AxisOf(PaintClass paintClass) => paintClass switch
		{
			PaintClass.Floors or PaintClass.Roofs => 1,
			PaintClass.Walls => 2,
			_ => 0,
		};

		public static bool IsTwoFaced(PaintClass paintClass) => AxisOf(paintClass) != 0;

		/// <summary>Whether a paint on this class also colours its trim.</summary>
		public static bool PaintsTrim(PaintClass paintClass) =>
			paintClass is PaintClass.Framing or PaintClass.Doors;

		/// <summary>The world direction of a class's axis for a piece turned by the given yaw.</summary>
		public static Vector3 WorldAxis(PaintClass paintClass, float yaw)
		{
			switch (AxisOf(paintClass))
			{
				case 1:
					return Vector3.Up;
				case 2:
					// Yaw 0 faces +Z, and a quarter turn faces +X.
					return new Vector3(Mathf.Sin(yaw), 0.0f, Mathf.Cos(yaw));
				default:
					return Vector3.Zero;
			}
		}

		/// <summary>The side a surface normal looks out of.</summary>
		public static PaintSide SideOf(PaintClass paintClass, float yaw, Vector3 normal)
		{
			if (!IsTwoFaced(paintClass))
			{
				return PaintSide.Front;
			}
			// Only a normal turned well against the axis counts as the back. A dot of -0.3 still
			// reads as Front, so edges and faces near side-on belong to the front.
			return normal.Dot(WorldAxis(paintClass, yaw)) < -EdgeDot ? PaintSide.Back : PaintSide.Front;
		}

		/// <summary>The slot a face owns: a wall's by whether it faces indoors, a floor's or roof's by its side.</summary>
		public static PaintSlot SlotOf(PaintClass paintClass, PaintSide side, bool faceIndoors) => paintClass switch
		{
			PaintClass.Walls => faceIndoors ? PaintSlot.Inner : PaintSlot.Outer,
			PaintClass.Floors or PaintClass.Roofs => side == PaintSide.Back ? PaintSlot.Inner : PaintSlot.Outer,
			_ => PaintSlot.Outer,
		};

		public static string SlotName(PaintClass paintClass, PaintSlot slot) => (paintClass, slot) switch
		{
			(PaintClass.Walls, PaintSlot.Outer) => "Outside",
			(PaintClass.Walls, PaintSlot.Inner) => "Inside",
			(PaintClass.Floors, PaintSlot.Outer) => "Floor",
			(PaintClass.Floors, PaintSlot.Inner) => "Ceiling below",
			(PaintClass.Roofs, PaintSlot.Outer) => "Outer roof",
			(PaintClass.Roofs, PaintSlot.Inner) => "Inner roof",
			_ => "All sides",
		};

		public static string ClassName(PaintClass paintClass) => paintClass switch
		{
			PaintClass.Floors => "Floors",
			PaintClass.Walls => "Walls",
			PaintClass.Roofs => "Roofs",
			PaintClass.Framing => "Framing",
			PaintClass.Doors => "Doors",
			_ => "Nothing",
		};

		public static string MaterialName(PaintMaterial material) => material switch
		{
			PaintMaterial.Wood => "Wood",
			PaintMaterial.Stone => "Stone",
			_ => "—",
		};

		/// <summary>Both faces' paint indices in one word: the front in the low byte, the back in the high.</summary>
		public static ushort Pack(int front, int back) =>
			(ushort)((front & MaxPaints) | ((back & MaxPaints) << 8));

		public static int Front(ushort paint) => paint & MaxPaints;

		public static int Back(ushort paint) => (paint >> 8) & MaxPaints;

		public static int On(ushort paint, PaintSide side) =>
			side == PaintSide.Back ? Back(paint) : Front(paint);

		/// <summary>
		/// The other face's index is kept as it was. An index above 255 wraps through the mask, so
		/// 256 becomes 0.
		/// </summary>
		public static ushort With(ushort paint, PaintSide side, int index) =>
			side == PaintSide.Back ? Pack(Front(paint), index) : Pack(index, Back(paint));

		/// <summary>
		/// The word as the shader reads it: each face's colour or pattern layer, then flags (which faces are
		/// painted, trim, axis, yaw in 1024ths of a turn, which faces are patterns), then cover and gloss.
		/// </summary>
		public static Color ShaderData(ushort paint, ItemDefinition item, float yaw)
		{
			PaintDef front = PaintCatalog.At(Front(paint));
			PaintClass paintClass = ClassOf(item);
			// One-faced classes ignore the high byte, so a back index left behind in the word
			// never shows.
			PaintDef back = IsTwoFaced(paintClass) ? PaintCatalog.At(Back(paint)) : null;
			// An all-zero colour stands for a piece with neither face resolving to a paint.
			if (front == null && back == null)
			{
				return new Color(0f, 0f, 0f, 0f);
			}
			// The yaw becomes 0..1023 of a turn, so a quarter turn gives 256. A yaw that rounds to
			// a full 1024 wraps to 0 through the mask.
			int yawBits = Mathf.RoundToInt((float)(Mathf.PosMod((double)yaw, Math.Tau) / Math.Tau) * 1024f) & 1023;
			// Bits: 0 front, 1 back, 2 trim, 3-4 axis (0..2), 5-14 yaw, 15-16 patterns. The
			// highest bit is 16, so the value stays exact as a float.
			int flags = (front != null ? 1 : 0)
				| (back != null ? 2 : 0)
				| (PaintsTrim(paintClass) ? 4 : 0)
				| (AxisOf(paintClass) << 3)
				| (yawBits << 5)
				| (front != null && front.IsPattern ? 1 << 15 : 0)
				| (back != null && back.IsPattern ? 1 << 16 : 0);
			// Cover is taken as 0..1 so each face fits its 8 bits.
			int frontCover = front == null ? 0 : Mathf.RoundToInt(front.Cover * 255f);
			int backCover = back == null ? 0 : Mathf.RoundToInt(back.Cover * 255f);
			int frontGloss = front == null ? 0 : Mathf.RoundToInt(front.Gloss * 15f);
			int backGloss = back == null ? 0 : Mathf.RoundToInt(back.Gloss * 15f);
			// Two 8-bit covers and two 4-bit glosses make 24 bits. That is the most a float
			// channel holds exactly.
			int surface = frontCover | (backCover << 8) | (frontGloss << 16) | (backGloss << 20);
			return new Color(
				(float)(front == null ? 0 : front.IsPattern ? front.PatternLayer : Rgb24(front.Colour)),
				(float)(back == null ? 0 : back.IsPattern ? back.PatternLayer : Rgb24(back.Colour)),
				(float)flags,
				(float)surface);
		}

		/// <summary>
		/// Each channel takes 8 bits, so pure red gives 0xFF0000, which is 16711680. That stays
		/// under 2^24 and is exact in a float.
		/// </summary>
		static int Rgb24(Color c) =>
			(Mathf.RoundToInt(c.R * 255f) << 16) | (Mathf.RoundToInt(c.G * 255f) << 8) | Mathf.RoundToInt(c.B * 255f);
	}
}
