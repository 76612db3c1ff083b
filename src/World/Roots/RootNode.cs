using Godot;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// One node of the root network: which monolith it is, where it stands,
/// whether it is deep, and how far a tap carries.
/// </summary>
public readonly record struct RootNode(MonolithId Id, Vector3 Position, bool IsDeep)
{
	/// <summary>What a tap carries: shorter for deep nodes.</summary>
	public float Reach => IsDeep ? 4.5f : 15.8f;
}
