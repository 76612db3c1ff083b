namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// Questions asked of a <see cref="SettlementKind"/>.
/// </summary>
public static class SettlementKinds
{
    /// <summary>Whether the kind is a city: a plain city or the capital.</summary>
    public static bool IsCity(SettlementKind kind) => kind is SettlementKind.City or SettlementKind.Capital;
}
