using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

// One stretch of root. Its blockage is decided when the field is built and never
// moves, so what is fixed can be read off the map. Passage edges cost nothing.
public readonly record struct RootEdge(long Id, MonolithId A, MonolithId B, float Length, Blockage Blockage)
{
	// The node on the far side of the one given; A when the one given is not A.
	public MonolithId Other(MonolithId from) => from == A ? B : A;

	/// <summary>
	/// When A equals B the edge touches only that one node, and Other then returns it.
	/// </summary>
	public bool Touches(MonolithId node) => A == node || B == node;
}
