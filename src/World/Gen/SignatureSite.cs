namespace Zalteno.Core.World.Gen;

/// <summary>
/// One resolved signature structure inside a continent. All fields are world units. Immutable
/// value type so the queryable table can hand out arrays safely.
/// </summary>
public readonly record struct SignatureSite(
    string Continent,          // owning continent (for manifest grouping)
    string Id,                 // signature id
    ContinentLayout.SignatureKind Kind,
    float X, float Z,
    float Radius,              // structure footprint radius
    float Height,              // signature Y anchor (cap top / pool rim / platform / summit)
    float RimRadius,           // interior water rim / platform outer edge (0 if N/A)
    float RimHeight,           // water rim Y anchor (0 if N/A)
    float DirX = 1f, float DirZ = 0f,  // breach / bite direction (normalized axial)
    float PadX = 0f, float PadZ = 0f)  // flat ledge inside the rim where the cup_arrives terminal stands
{
    /// <summary>Y of the water surface, just below the rim.</summary>
    public float WaterSurfaceY => RimHeight - 0.7f;
}
