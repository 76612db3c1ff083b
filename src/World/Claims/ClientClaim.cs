using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Claims;

/// <summary>Client's local projection of a claim: static data + server-stamped power. The unpowered zone
/// is computed by <see cref="ClaimField"/> at read time — the client stores the
/// stamp, never an expiry push, exactly like the server.</summary>
public sealed record ClientClaim(
    int PieceId,
    Vector3 Position,
    float Radius,
    string OwnerName,
    bool IsOwner,
    bool IsPermitted,
    IReadOnlyList<(int PlayerId, string DisplayName)> Permitted,
    float? Slot0,
    float? Slot1,
    double PowerStampUtc,
    int SolarPanelPieceId = 0, // 0 = no solar cable
    Vector3 SolarPanelPos = default,
    bool SolarPowered = false)
{
    /// <summary>Either permit tier may act on the cabinet / placeables (owner included).</summary>
    public bool LocalCanAct => IsOwner || IsPermitted;

    /// <summary>
    /// Only positive ids count as a cable; 0 or a negative id means none.
    /// </summary>
    public bool HasSolarCable => SolarPanelPieceId > 0;

    /// <summary>Pure sample at the current local clock.</summary>
    public (float? Left, float? Right, double LeftEndsUtc, bool Powered) SampleNow()
    {
        // A solar-powered claim counts as indefinitely powered, so sample from a zero stamp
        // instead of the shared power stamp.
        double stampUtc = SolarPowered ? 0.0 : PowerStampUtc;
        var (left, right, leftEndsUtc, powered) =
            ClaimField.SamplePower(Slot0, Slot1, stampUtc, ClaimField.UtcNow());
        // Solar forces Powered true whatever the sample says. The slot levels and LeftEndsUtc
        // still come from the zero-stamp sample.
        return (left, right, leftEndsUtc, SolarPowered || powered);
    }

    /// <summary>The local HUD badge's source of truth. Protection/placeable gates stay server-authoritative.</summary>
    public bool IsPoweredNow() => SolarPowered || SampleNow().Powered;
}
