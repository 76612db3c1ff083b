namespace Zalteno.Core.World.Roots;

// The material price of pushing a root edge's blockage aside. The kinds are the
// catalogue's fuel_can, rope, torch, wood_log and root_cable.
public readonly record struct RootCost(string ItemId, int Count);
