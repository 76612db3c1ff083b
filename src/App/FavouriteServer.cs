using System;
using Godot;

namespace Zalteno.Core.App;

/// One remembered server: the name shown, plus how to find it again.
///
/// Identified by `Key`, `InviteCode` or `LanAddress`, whichever of them this
/// entry has.
///
/// `Name` is only the label shown. It is deliberately never part of what
/// finds a favourite: two operators happily share a name, and the address
/// is what decides which one this is.
public sealed record FavouriteServer(string Key, string InviteCode, string LanAddress,
    string Name)
{
    /// True when the given server is this entry, by whichever of the three
    /// identities this entry actually has.
    public bool Matches(string key, string inviteCode, string lanAddress)
        => Key.Length > 0 && string.Equals(Key, key, StringComparison.Ordinal)
           || InviteCode.Length > 0
           && string.Equals(InviteCode, inviteCode, StringComparison.OrdinalIgnoreCase)
           || LanAddress.Length > 0
           && string.Equals(LanAddress, lanAddress, StringComparison.OrdinalIgnoreCase);
}
