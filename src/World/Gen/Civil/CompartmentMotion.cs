/*
 * Three compartment motions; Drawer is the zero default value.
 */
namespace Zalteno.Core.World.Gen.Civil;

public enum CompartmentMotion { Drawer, DoorLeft, DoorRight }
