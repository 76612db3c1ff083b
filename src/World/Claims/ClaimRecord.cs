using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Claims;

/// <summary>One player the owner has let build in a claim: the slot it sits in (never reused),
/// the player's account id (the identity) and the name shown for them.</summary>
public readonly record struct PermittedEntry(int SlotId, string PlayerId, string DisplayName);

/// <summary>Server's record of one land claim. The two battery slots live here; the stamp is shared.</summary>
public sealed class ClaimRecord
{
    public int PieceId { get; set; }
    public Vector3 Position { get; init; }
    /// <summary>
    /// A claim that doesn't set a radius gets 30 units.
    /// </summary>
    public float Radius { get; init; } = 30f;

    /// <summary>Account id of the placer (stable across reconnects). Empty = ownerless (test/legacy).</summary>
    public string OwnerId { get; init; } = string.Empty;

    /// <summary>Display name only. Mutable so a rename doesn't require re-anchoring; never used as identity.</summary>
    public string OwnerName { get; set; } = string.Empty;

    /// <summary>
    /// Entries match by exact ordinal PlayerId, and the first match wins, so a duplicate entry
    /// changes nothing.
    /// </summary>
    public List<PermittedEntry> Permitted { get; } = new();

    /// <summary>One battery level per slot (index 0/1); null = empty.</summary>
    public float?[] Batteries { get; } = new float?[2];

    /// <summary>The single shared charge stamp — both batteries drain off this one clock.</summary>
    public double LastPowerUtc { get; set; }

    /// <summary>Linked solar panel piece-id (0 = no cable).</summary>
    public int SolarPanelPieceId { get; set; }

    public Vector3? SolarPanelPos { get; set; }
    /// <summary>
    /// When true, this alone counts as powered: battery levels and the stamp are not consulted.
    /// </summary>
    public bool SolarPowered { get; set; }

    /// <summary>Exact, case-sensitive account-id match — never a name.</summary>
    public bool IsOwner(string playerId)
        => !string.IsNullOrEmpty(playerId)
           && !string.IsNullOrEmpty(OwnerId)
           && string.Equals(OwnerId, playerId, StringComparison.Ordinal);

    public bool Allows(string playerId)
    {
        // This check comes before the id checks, so an ownerless claim admits even a null or empty
        // id.
        if (string.IsNullOrEmpty(OwnerId)) return true; // ownerless claim: everyone may act (test/legacy path)
        if (IsOwner(playerId)) return true;
        // Once an owner exists, an empty id can never match a permit entry.
        if (string.IsNullOrEmpty(playerId)) return false;
        for (int i = 0; i < Permitted.Count; i++)
            if (string.Equals(Permitted[i].PlayerId, playerId, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Solar cable = the claim counts as continuously powered;
    /// otherwise derive from the battery slots.</summary>
    public bool IsPoweredAt(double nowUtc)
        => SolarPowered || ClaimField.SamplePower(Batteries[0], Batteries[1], LastPowerUtc, nowUtc).Powered;

    public int NextSlotId { get; set; } = 1; // ids never reused after expiry
}
