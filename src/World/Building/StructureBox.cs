using Godot;

namespace Zalteno.Core.World.Building
{
	/// <summary>A placed structure as a box: where it stands, its turn and size, its vertical and horizontal loss, its kind and material.</summary>
	public readonly record struct StructureBox(Vector3 Base, float Yaw, Vector3 Size,
		float LossVertical, float LossHorizontal,
		BuildKind Kind = BuildKind.Block, StructureMaterial Material = StructureMaterial.Wood)
	{
		/// <summary>The height of the box's underside.</summary>
		public float Bottom => (float)Base.Y;
		/// <summary>
		/// Height adds upward from the underside: a base at 2 and a size of 3 give a top at 5.
		/// </summary>
		public float Top => (float)(Base.Y + Size.Y);
	}
}
