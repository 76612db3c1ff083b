/*
 * Keeps one root field's state in private collections, most keyed by a long id, plus a public
 * 48-slot inventory named root_cache. Nested types group each fight's data: a contract fight wraps
 * a ContractRun with its mobs, a warden fight ties a peer and slot to a warden, mobs and woken
 * shell/index pairs, and a nest holds a peer, start time and mobs.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// The underground root network: the fights, nests and nodes one field keeps.
/// </summary>
public sealed partial class RootField : Node
{
	#region enums
	internal enum FightOutcome
	{
		/// <summary>
		/// Going is the zero value, so a default FightOutcome reads as Going.
		/// </summary>
		Going,
		Won,
		Abandoned,
	}
	#endregion

	#region internal state

	private readonly Dictionary<long, int> _contractRounds = new();
	private readonly Dictionary<long, ContractFight> _contractFights = new();
	private readonly Dictionary<long, (ContractKind Kind, int Progress, int Target)> _contractView = new();
	private readonly HashSet<long> _rooted = new();
	private readonly HashSet<long> _unlocked = new();
	private readonly HashSet<long> _bossDoorsUnlocked = new();
	private readonly HashSet<long> _stocked = new();
	/// <summary>
	/// Keyed by int, unlike the long-keyed collections around it.
	/// </summary>
	private readonly Dictionary<int, ulong> _ambientDue = new();
	/// <summary>
	/// The parameterless Random picks its own seed, so ambient draws differ between runs.
	/// </summary>
	private readonly Random _ambientRng = new();
	private readonly Dictionary<long, WardenFight> _fights = new();
	public Inventory Cache { get; } = new(size: 48, name: "root_cache");
	private readonly Dictionary<long, double> _attuned = new();
	private readonly HashSet<long> _open = new();
	private readonly Dictionary<long, Nest> _nests = new();
	private readonly HashSet<long> _clearing = new();

	private sealed class ContractFight(ContractRun run)
	{
		public ContractRun Run => run;
		public List<AnimalRecord> Mobs { get; } = [];
		public int Told { get; set; } = int.MinValue;
	}

	/// <summary>
	/// One guard's fight: its peer, its slot, its warden and its mobs.
	/// </summary>
	private sealed class WardenFight(long peer, int slot)
	{
		public long Peer => peer;
		public int Slot => slot;
		public AnimalRecord Warden { get; set; }
		public List<AnimalRecord> Mobs { get; } = [];
		/// <summary>
		/// A set, so waking the same shell and index twice keeps one entry.
		/// </summary>
		public HashSet<(int Shell, int Index)> Woken { get; } = [];
	}
	/// <summary>
	/// Record equality compares Mobs by reference, not by its contents.
	/// </summary>
	private sealed record Nest(long Peer, ulong StartedMs, List<AnimalRecord> Mobs);
	#endregion
}
