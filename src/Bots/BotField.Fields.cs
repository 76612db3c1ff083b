/*
 * Holds the state of the BotField node: a bot table keyed by a long id, reusable scratch lists, a
 * fixed-seed random source, timers, and public settings for bot count, slot use and load-based
 * level of detail. A record type describes one combat target, whether animal or player.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Bots;

public sealed partial class BotField : Node
{
    /// <summary>
    /// Starts at 60 so the smoothed frame rate has a usable value before any frame is measured.
    /// </summary>
    private float _smoothFps = 60f;
    private readonly Dictionary<long, BotEntry> _bots = new();
    /// <summary>
    /// Readonly, so the same lists can be cleared and refilled rather than reallocated.
    /// </summary>
    private readonly List<Vector2> _peerScratch = new();
    private readonly List<Vector2> _mobScratch = new();
    private readonly List<Vector3> _humanScratch = new();
    // Cold decisions (respawn deltas, pick-up rolls) without perturbing the
    // deterministic per-bot streams.
    private readonly System.Random _rng = new(4242);
    // Peer id 1 is the listen host; synthetic bots take negative ids.
    private long _nextPeerId = -1;
    private double _saveIn = 15.0;
    private readonly Dictionary<long, BotBubbleKind> _receivedBubbles = [];
    private readonly List<(float Distance2, AnimalRecord Animal)> _spotted = new();
    public int MaxBots { get; set; } = BotCatalog.MaxBots;
    public bool BotsTakeSlots { get; set; } = true;
    private readonly Dictionary<BotFreeWillAction, int> _matesOnWork = new();
    private readonly List<TreePlacement> _treeScratch = new();
    private readonly List<GroundCover.BerryClump> _berryScratch = new();
    private readonly List<(BotGatherNodeKind, long, TreeId)> _mateClaims = new();

    /// <summary>
    /// Static, so every BotField instance shares this one list, created with capacity 2.
    /// </summary>
    private static readonly List<Rid> LosExclude = new(2);

    /// <summary>Level of detail over sim load. Enabled by default;
    /// <c>--botlod=off</c> opts out.</summary>
    public static bool LoadLod { get; set; } =
        Array.IndexOf(OS.GetCmdlineUserArgs(), "--botlod=off") < 0;

    /// <summary>
    /// One shape for both kinds of target, with IsAnimal flagging which kind it is. Position,
    /// velocity, height and radius describe the body either way.
    /// </summary>
    readonly record struct CombatTarget(
        bool IsAnimal,
        AnimalRecord Animal,
        long PeerId,
        PlayerController PlayerBody,
        Vector3 Position,
        Vector3 Velocity,
        float Height,
        float Radius,
        string Label);
}
