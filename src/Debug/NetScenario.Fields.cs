/*
 * Declares only data for a debug scenario node: fixed world positions, six phase labels, five
 * build offsets, and mutable fields for recorded values, received texts and per-peer bookkeeping.
 * Each position and offset has a Y of zero, so all of them lie on the XZ plane.
 */
namespace Zalteno.Core.Debug;

using System;
using System.Collections.Generic;
using Godot;

public sealed partial class NetScenario : Node
    {
    private static readonly Godot.Vector3 TargetAt = new(10, 0, 0);
    private static readonly Godot.Vector3 FirstRest = new(25, 0, 0);
    private static readonly Godot.Vector3 SecondRest = new(25, 0, 15);
    private static readonly Godot.Vector3 NearCow = new(30, 0, 0);
    private static readonly Godot.Vector3 FarCow = new(-160, 0, 0);
    private static readonly Godot.Vector3 HalfwayStand = new(-40, 0, 0);
    private static readonly Godot.Vector3 FarStand = new(-165, 0, 0);
    /// <summary>
    /// Six labels, kept in this order.
    /// </summary>
    private static readonly string[] PhaseNames = { "bodies", "move", "build", "drop", "take", "leave" };

    /// <summary>
    /// Five offsets of 3 or 6 units along X or Z, each leaving Y at zero.
    /// </summary>
    private static readonly Godot.Vector3[] BuildOffsets =
        {
        new(3, 0, 0), new(-3, 0, 0), new(0, 0, 3), new(0, 0, -3), new(6, 0, 0),
        };

    private readonly System.Collections.Generic.HashSet<int> _initialDrops = new();
    /// <summary>
    /// These start at -1, not zero, so a genuinely recorded zero can be told apart from a value
    /// never set.
    /// </summary>
    private int _initialArrowCount = -1;
    private float _drawStartStamina = -1f;
    private int _berriesBefore = -1;
    private int _slotBotsFilled = -1;
    private string _contractRewardItem = string.Empty;

    private readonly System.Collections.Generic.HashSet<long> _supplied = new();

    private readonly System.Collections.Generic.Dictionary<long, Godot.Vector3> _meshSpawn = new();

    private string _name = string.Empty;
    /// <summary>
    /// Starts at -2, which is distinct from the -1 start value used by the counters above.
    /// </summary>
    private int _lastRounds = -2;
    private string[] _meshPeople = System.Array.Empty<string>();
    private string[] _meshBodies = System.Array.Empty<string>();
    private string _who = string.Empty;
    private double _meshGrace = 3d;
    private double _meshQuitIn = 1d;

    /// <summary>
    /// Maps each string key to an int count.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> _meshHeard = new();

    private string _storageNotice = string.Empty;

    private string _storageRefusal = string.Empty;

    private string _receivedTeamChatText = string.Empty;

    private string _receivedChatText = string.Empty;

    }
