/*
 * Three facade tile kinds; Wall is the zero default value.
 */
namespace Zalteno.Core.World.Gen.Civil;

public enum FacadeTile { Wall, Window, Door }
