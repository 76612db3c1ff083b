using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Gen.Civil;

// A road's pavement.
public enum RoadClass { Tarmac, Gravel }
