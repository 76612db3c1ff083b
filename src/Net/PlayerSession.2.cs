using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;

namespace Zalteno.Core.Net
{
    /// <summary>
    /// Lifecycle state for a connected player.
    /// </summary>
    public sealed class PlayerSession
    {
        // ───────── Identity ─────────

        public required long PeerId { get; init; }

        /// <summary>
        /// Per-machine stable identity. Empty until it has been set.
        /// </summary>
        public string PlayerId { get; set; } = string.Empty;

        /// <summary>
        /// Per-instance identity. Empty until it has been set.
        /// </summary>
        public string CharacterId { get; set; } = string.Empty;

        /// <summary>
        /// Required, so every object initializer creating a session must assign a name, unlike
        /// PlayerId and CharacterId, which start empty. It stays settable afterwards, so the name
        /// can change during the session. Being required only forces the assignment; an empty
        /// string is still accepted.
        /// </summary>
        public required string DisplayName { get; set; }

        // ───────── Body + appearance ─────────

        public required BodyType Body { get; set; }

        /// <summary>
        /// Appearance of this player's avatar.
        /// </summary>
        public Appearance Look { get; set; } = new();

        /// <summary>
        /// The loot bag this peer is currently looting from, if any. null
        /// when not looting.
        /// </summary>
        public Godot.Collections.Dictionary? ClaimedBag { get; set; } = null;

        // ───────── Lifecycle ─────────

        public ulong JoinedAtMs { get; init; } = Time.GetTicksMsec();

        // ───────── Avatar 3D info───────
        public Node3D Body3D { get; set; } = null!;

        /// <summary>
        /// True if this session belongs to the host's own local instance.
        /// </summary>
        public bool IsLocalHost => PeerId == 1;

        /// <summary>Seconds since the session was created.</summary>
        public double ConnectedSeconds => (Time.GetTicksMsec() - JoinedAtMs) / 1000.0;
    }
}
