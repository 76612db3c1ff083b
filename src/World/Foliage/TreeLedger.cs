using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// What has been felled, when, and how grown the recorded trees have become. A cell absent
/// from the ledger stands wild at its own age; a felled one grows back through the lifecycle
/// by world time.
/// </summary>
public sealed class TreeLedger
{
	/// <summary>
	/// Both maps are copied, so later edits to the caller's dictionaries never reach this ledger.
	/// Null stages become an empty map.
	/// </summary>
	public TreeLedger(
		IReadOnlyDictionary<long, double> felledAt,
		IReadOnlyDictionary<long, TreeStage>? stages,
		double now,
		int version)
	{
		_felledAt = new Dictionary<long, double>(felledAt);
		_stages = stages is not null
			? new Dictionary<long, TreeStage>(stages)
			: new Dictionary<long, TreeStage>();
		// Now is fixed at construction, so regrowth only advances when a new ledger is built with
		// a later time.
		Now = now;
		Version = version;
	}

	public TreeLedger(IReadOnlyDictionary<long, double> felledAt, double now, int version)
		: this(felledAt, null, now, version)
	{
	}

	/// <summary>
	/// Cells already felled — loaded back as stumps immediately.
	/// </summary>
	public static TreeLedger Stumps(IEnumerable<long> cells)
	{
		// Duplicate cells collapse into one entry. With Now also 0, every cell stays a stump for
		// the life of this ledger.
		var felledAt = new Dictionary<long, double>();
		foreach (var cell in cells)
			felledAt[cell] = 0.0;
		return new TreeLedger(felledAt, null, 0.0, 1);
	}

	/// <summary>The world time, in seconds, growth is measured against.</summary>
	public double Now { get; }

	/// <summary>Save-format version: v1 is bare stump timestamps; v2 carries living stages.</summary>
	public int Version { get; }

	/// <summary>Number of recorded cells — felled stumps and living-tree stages combined.</summary>
	public int Count => _felledAt.Count + _stages.Count;

	/// <summary>
	/// These are exposed read-only for saving, and both are keyed by TreeId.Packed.
	/// </summary>
	public IReadOnlyDictionary<long, double> FelledAt => _felledAt;

	public IReadOnlyDictionary<long, TreeStage> Stages => _stages;


	/// <summary>
	/// The living stage a cell holds, when one was recorded.
	/// </summary>
	public bool TryGetStage(TreeId id, out TreeStage stage) =>
		_stages.TryGetValue(id.Packed, out stage);

	public bool TryGetStage(long packed, out TreeStage stage) =>
		_stages.TryGetValue(packed, out stage);

	/// <summary>A placement-time query — "is this cell a stump right now, and how tall?"</summary>
	public TreeGrowth GrowthOf(TreeId id) => GrowthOf(id.Packed);

	public TreeGrowth GrowthOf(long packed)
	{
		// A recorded stage outranks any felling time. Mature, Elder and Dead all report Grown, so
		// a recorded dead cell still yields a tree.
		if (_stages.TryGetValue(packed, out var stage))
		{
			return stage switch
			{
				TreeStage.Sapling => TreeGrowth.Sapling,
				TreeStage.Young => TreeGrowth.Young,
				_ => TreeGrowth.Grown,
			};
		}
		if (!_felledAt.TryGetValue(packed, out var at))
			return TreeGrowth.Wild;
		// A felling time later than Now gives a negative age, which reads as a stump.
		return TreeLifecycle.GrowthAt(Now - at);
	}

	public bool IsStump(TreeId id) => GrowthOf(id) == TreeGrowth.Stump;

	/// <summary>
	/// Version 0 and no entries, so every cell reads as Wild.
	/// </summary>
	public static readonly TreeLedger Empty =
		new(new Dictionary<long, double>(), null, 0, 0);

	readonly Dictionary<long, double> _felledAt;
	readonly Dictionary<long, TreeStage> _stages;
}
