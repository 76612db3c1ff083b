using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

// A chain edge between continents: it runs from the gate on the continent you stand on
// to where it lands on the next. No player cost.
public readonly record struct RootPassage(long EdgeId, MonolithId Gate, MonolithId Landing, string FromContinent,
	string ToContinent);
