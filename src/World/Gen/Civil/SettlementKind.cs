/*
 * Four settlement kinds; City, not Capital, holds the zero value.
 */
namespace Zalteno.Core.World.Gen.Civil;

public enum SettlementKind { City, Village, Capital, Homestead }
