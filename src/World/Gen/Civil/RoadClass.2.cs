/*
 * Two road classes; SurfaceKind also lists Tarmac and Gravel.
 */
namespace Zalteno.Core.World.Gen.Civil;

public enum RoadClass { Tarmac, Gravel }
