/*
 * Keeps the health and standing of settlement building pieces on the host and mirrors the set of
 * downed pieces to clients. Blows come in through the request and server methods and add to a
 * wound that drains over in-game time. Once a wound reaches the piece's health the piece is
 * knocked down: peers are told, debris and salvage are queued, the building's cached support is
 * cleared and the building is queued for judging. Each host frame judges queued buildings with the
 * structure solver and schedules unsupported pieces to fall, lowest first. Every few seconds,
 * downed pieces whose delay has passed stand again if no one is nearby, and downs and wounds
 * persist through a store that is loaded once and saved while dirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Towns;

/// Wear, knock-down, collapse and time-repair of the settlements' man-made
/// pieces. A defended town can be raided piece by piece, and when a piece
/// goes down the host walks the building's support graph and knocks down
/// whatever no longer reaches the ground.
public sealed partial class TownDamageField : Node
{
	public const string NodeName = "TownDamage";

	/// A raider's blow on a piece is worth this share of its hit on the player.
	public const float MobShare = 0.02f;

	/// Half the prop back, as the work table gives half the recipe.
	public const float DismantleRefund = 0.5f;

	/// How far around a building a player's own pieces count as part of it.
	public const float PlayerBuildMargin = 1.5f;

	/// <summary>
	/// Raised with false when a piece goes down and with true when it stands again. It fires on the
	/// host and on clients, including for pieces restored from disk or replayed to a joining peer.
	/// </summary>
	public static event Action<long, bool> PieceChanged;

	/// <summary>
	/// Set in _Ready and cleared on exit only if it still points at this node, so a newer instance
	/// is never unset by an older one leaving the tree.
	/// </summary>
	public static TownDamageField Current { get; private set; }

	public required GameSession Session { get; init; }

	public bool IsAuthority => Session.IsAuthority;

	public int DownCount => _down.Count;

	public static long Key(int building, int piece) => SettlementDoor.Pack(building, piece);
	/// <summary>
	/// BuildingOf reads the bits above the lowest 16 and PieceOf reads the lowest 16, so a key of
	/// 196613 reads as building 3, piece 5.
	/// </summary>
	public static int BuildingOf(long key) => (int)(key >> 16);
	public static int PieceOf(long key) => (int)(key & 0xFFFF);

	/// <summary>
	/// Turns a physics hit into a piece key. For a TownBody the shape index is mapped to its piece;
	/// a SettlementDoor already carries its key as DoorId; any other collider yields false and a
	/// key of 0.
	/// </summary>
	public static bool TryKeyOf(GodotObject collider, int shape, out long key)
	{
		if (collider is TownBody body)
		{
			if (body.PieceOfShape(shape, out int piece))
			{
				key = Key(body.BuildingId, piece);
				return true;
			}
		}
		else if (collider is SettlementDoor door)
		{
			key = door.DoorId;
			return true;
		}
		key = 0;
		return false;
	}

	/// <summary>
	/// Resolves a key to its building, placement and item, and fails when there is no runtime, the
	/// key is negative, the building or piece index is out of range, or the piece names an item the
	/// database lacks. Nearly every other method uses this as its validity test.
	/// </summary>
	public static bool TryPiece(long key, out SettlementBuilding building, out PiecePlacement piece, out ItemDefinition item)
	{
		building = null; piece = default; item = null;
		WorldRuntime runtime = WorldRuntime.Current;
		if (runtime == null)
			return false;
		var buildings = runtime.Field.Civil.Buildings;
		int b = BuildingOf(key), p = PieceOf(key);
		if (key < 0 || b < 0 || b >= buildings.Count || p >= buildings[b].Pieces.Length)
			return false;
		building = buildings[b];
		piece = building.Pieces[p];
		if (!ItemDatabase.Has(piece.Piece))
			return false;
		item = ItemDatabase.Get(piece.Piece);
		return true;
	}

	/// <summary>
	/// Health is never below 1, so a zero-durability item still needs one point of damage to fall.
	/// </summary>
	public static float MaxHealthOf(ItemDefinition item) => Mathf.Max(1f, item.Durability);

	public bool IsDown(long key) => _down.Contains(key);
	public bool IsDown(int building, int piece) => _down.Contains(Key(building, piece));

	/// A copy the proximity snapshot can carry to a client.
	public HashSet<long> SnapshotDown()
	{
		var copy = new HashSet<long>();
		foreach (long key in _down)
			copy.Add(key);
		return copy;
	}

	/// How strong a standing piece is — its full health less today's wear;
	/// zero for a gap or a piece that is already down.
	public float HealthOf(long key)
	{
		// An unknown key counts as a gap and reports 0. Otherwise a standing piece reports its
		// full health less its current drained wound, for example 100 - 40 = 60.
		if (!TryPiece(key, out _, out _, out ItemDefinition item))
			return 0f;
		return _down.Contains(key) ? 0f : MaxHealthOf(item) - WoundOf(key, item, Now());
	}

	/// <summary>
	/// Keys of downed pieces. This is the only down state clients keep; the host also records when
	/// each one fell.
	/// </summary>
	private readonly HashSet<long> _down = new();
	/// <summary>
	/// In-game time each piece went down, used on the host for the rebuild delay and written to the
	/// store.
	/// </summary>
	private readonly Dictionary<long, double> _downAt = new();
	/// <summary>
	/// Wound amount and the in-game time of the last blow. Draining is worked out lazily from that
	/// time rather than ticked.
	/// </summary>
	private readonly Dictionary<long, (float Wound, double At)> _wounds = new();

	/// Pieces whose support ran out but which stand for a few more beats
	/// before they go, the lower ones first.
	private readonly Dictionary<long, double> _collapsing = new();

	/// <summary>
	/// Per-building structure cache, filled on demand by FrameOf and never evicted; only its
	/// Support array is reset when the building changes.
	/// </summary>
	private readonly Dictionary<int, Frame> _frames = new();
	/// <summary>
	/// Reused by SupportOf to gather player boxes. Supports copies the entries into its own list,
	/// so clearing this on the next call is harmless.
	/// </summary>
	private readonly List<StructureBox> _scratchPlayerBoxes = new();

	/// <summary>
	/// Seconds of frame delta summed on the host only. Collapse deadlines use this clock, not the
	/// in-game clock.
	/// </summary>
	private double _clock;
	private float _rebuildTimer;
	private float _saveTimer;
	private bool _dirty;
	private bool _started;
	private TownStore _store;

	/// <summary>
	/// One millisecond-and-a-half budget per frame, shared by judging, salvage drops and debris,
	/// all measured from the same frame-start timestamp.
	/// </summary>
	private const double AfterDownBudgetMs = 1.5;

	/// Debris waiting to be thrown: the work is spread over frames within a
	/// small time budget, and the queue is capped so that an assault knocking
	/// down hundreds of pieces cannot pile it up without end.
	private static readonly Queue<(ItemDefinition Item, Vector3 At, float Yaw)> DebrisDue = new();
	/// <summary>
	/// Debris past this many waiting is not queued at all, so a large cascade only shows up to 48
	/// breaks.
	/// </summary>
	private const int MaxDebrisWaiting = 48;

	/// <summary>
	/// Keys whose salvage still has to be dropped; this drains under the same frame budget as
	/// judging.
	/// </summary>
	private readonly Queue<long> _salvageDue = new();

	// Buildings whose support changed this beat: they cannot be judged on the
	// spot because one wall falling makes every piece behind it look
	// anchored until the whole cascade has been counted down, so the judging
	// waits for the count to settle.
	private readonly Queue<int> _judgeDue = new();
	/// <summary>
	/// Mirrors _judgeDue so a building is queued at most once until it is dequeued.
	/// </summary>
	private readonly HashSet<int> _judgeQueued = new();

	/// A wound drains at the piece's full health per in-game day, counted
	/// from the last blow.
	private const double HealSeconds = 24.0 * 3600.0;
	/// <summary>
	/// The rebuild wait is 36 in-game hours plus a per-key share of up to 24 more, so between 36
	/// and 60 hours after the fall.
	/// </summary>
	private const double RebuildSeconds = 36.0 * 3600.0;
	private const double RebuildJitter = 24.0 * 3600.0;
	/// <summary>
	/// Extra horizontal distance beyond a building's reach within which any player body stops its
	/// pieces from rebuilding.
	/// </summary>
	private const float RebuildClearance = 80f;
	private const float RebuildCheckSeconds = 5f;

	/// How long a piece whose support ran out stands on before it goes; each
	/// unit of height above the lowest falling piece adds another step.
	private const double CollapseStepSeconds = 0.12;

	/// <summary>
	/// Real seconds between saves while there are unsaved changes.
	/// </summary>
	private const float SaveSeconds = 60f;

	/// The largest blow one request may carry. A client submits one per
	/// strike, so a real request is far below this; the cap keeps one
	/// oversized value from a remote peer from doing more.
	private const float MaxDamagePerRequest = 2000f;

	/// A raider that strikes a building strikes a shape: of the pieces it
	/// could have struck at that height, the nearest. The hit travels as the
	/// piece, packed as a negative number so a miss (0) is distinct from piece 0.
	private const int MobHandleStride = 4096;

	public override void _Ready() => Current = this;

	/// <summary>
	/// Saves before letting go of Current, so leaving the tree writes pending changes when a store
	/// is loaded.
	/// </summary>
	public override void _ExitTree()
	{
	    Save();
	    if (Current == this)
	        Current = null;
	}

	/// <summary>
	/// A window close request also triggers a save, because the node may not leave the tree
	/// normally when the application quits.
	/// </summary>
	public override void _Notification(int what)
	{
	    if (what == NotificationWMCloseRequest)
	        Save();
	}

	/// <summary>
	/// The timestamp taken first is the start point for every budgeted step this frame, so work
	/// done earlier in the frame shrinks what later steps may do.
	/// </summary>
	public override void _Process(double delta)
	{
	    long started = Stopwatch.GetTimestamp();
	    // Clients wait: the host hands over its judgements. The debris still
	    // flies here, for the pieces the host reported down.
	    if (!IsAuthority)
	    {
	        ThrowDebris(started);
	        return;
	    }
	    // The collapse clock only advances on the host, which is the only place collapse deadlines
	    // are set and checked.
	    _clock += delta;
	    StepCollapse();
	    StepAfterDown(started);
	    ThrowDebris(started);
	    // _rebuildTimer starts at 0, so the first rebuild pass runs on the first host frame and
	    // then every five seconds.
	    _rebuildTimer -= (float)delta;
	    if (_rebuildTimer <= 0f)
	    {
	        _rebuildTimer = RebuildCheckSeconds;
	        Rebuild();
	    }
	    // _saveTimer also starts at 0 and keeps counting down while clean, so the first change is
	    // saved on the next frame and later ones at most once per minute.
	    _saveTimer -= (float)delta;
	    if (_dirty && _saveTimer <= 0f)
	    {
	        _saveTimer = SaveSeconds;
	        Save();
	    }
	}

	/// Time here means the world's in-game clock.
	private static double Now()
	        => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

	/// <summary>
	/// Runs once, only on the host, and only when the session has a world preset. _store stays null
	/// otherwise, which makes Save do nothing.
	/// </summary>
	public void Load()
	{
	    if (_started || !IsAuthority || Session.WorldPresetId == null)
	        return;
	    _started = true;
	    _store = TownStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
	    foreach ((long key, double at) in _store.Down)
	    {
	        _down.Add(key);
	        _downAt[key] = at;
	    }
	    foreach ((long key, (float wound, double at)) in _store.Wounds)
	        _wounds[key] = (wound, at);
	    if (_down.Count > 0 || _wounds.Count > 0)
	        GD.Print($"[towns] restored {_down.Count} downed and {_wounds.Count} damaged settlement piece(s) from disk");
	    // Listeners are told about restored downs so that already-built scenery can hide those
	    // pieces.
	    foreach (long key in _down)
	        PieceChanged?.Invoke(key, false);
	}

	/// <summary>
	/// Wounds that have fully drained, or whose piece no longer resolves, are pruned before capture
	/// so the file only holds live damage.
	/// </summary>
	public void Save()
	{
	    if (_store == null || !_dirty)
	        return;
	    double now = Now();
	    foreach (long key in _wounds.Keys.ToArray())
	    {
	        if (!TryPiece(key, out _, out _, out ItemDefinition item) || WoundOf(key, item, now) <= 0f)
	            _wounds.Remove(key);
	    }
	    _store.Capture(_downAt, _wounds);
	    _store.Save();
	    _dirty = false;
	}

	/// <summary>
	/// Sends the whole down set to one peer; the peer's DownReplay raises PieceChanged for the keys
	/// it did not already have.
	/// </summary>
	public void SendExistingTo(long peerId)
	{
	    if (IsAuthority && _down.Count > 0)
	        RpcId(peerId, MethodName.DownReplay, _down.ToArray());
	}

	/// <summary>
	/// On the host the local player acts as peer 1, so its blows go through the same claim check as
	/// a remote player's.
	/// </summary>
	public void RequestDamage(long key, float damage)
	{
	    if (IsAuthority)
	    {
	        ServerDamage(key, damage, 1);
	        return;
	    }
	    RpcId(1, MethodName.SubmitDamage, key, damage);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitDamage(long key, float damage)
	{
	    // NaN and infinite damage are dropped here, and the sender id comes from the transport
	    // rather than from the request.
	    if (IsAuthority && float.IsFinite(damage))
	        ServerDamage(key, Mathf.Min(damage, MaxDamagePerRequest), Multiplayer.GetRemoteSenderId());
	}

	/// <summary>
	/// Returns true only when this blow knocked the piece down. Peer 0 skips the claim check and is
	/// used for raider strikes. For example, with a health of 100 and a drained wound of 70, a blow
	/// of 20 stores a wound of 90 and returns false, while a blow of 30 reaches 100 and knocks the
	/// piece down.
	/// </summary>
	public bool ServerDamage(long key, float damage, long peer = 0)
	{
	    if (!IsAuthority || damage <= 0f || _down.Contains(key) || !TryPiece(key, out _, out PiecePlacement piece, out ItemDefinition item))
	        return false;
	    if (peer > 0)
	    {
	        ClaimField claims = ClaimField.Current;
	        if (claims != null && !claims.CanAct(new Vector3(piece.X, piece.Y, piece.Z), peer, out _, true))
	            return false;
	    }
	    double now = Now();
	    float wound = WoundOf(key, item, now) + damage;
	    if (wound < MaxHealthOf(item))
	    {
	        // Storing the current time with the summed wound restarts draining from this blow.
	        _wounds[key] = (wound, now);
	        _dirty = true;
	        return false;
	    }
	    GD.Print($"[towns] {piece.Piece} {BuildingOf(key)}/{PieceOf(key)} knocked down");
	    KnockDown([key], true);
	    return true;
	}

	/// <summary>
	/// A raider's blow is scaled by MobShare before it lands, so a 50-point hit on the player
	/// becomes 1 point on the piece.
	/// </summary>
	public void ServerMobStrike(int handle, float damage)
	{
	    if (FromMobHandle(handle, out long key))
	        ServerDamage(key, damage * MobShare, 0);
	}

	/// <summary>
	/// The wound drains linearly at full health per HealSeconds. For example, a 60 wound on a piece
	/// with 100 health, twelve in-game hours later, has drained 50 and reads 10; it never goes
	/// below zero.
	/// </summary>
	private float WoundOf(long key, ItemDefinition item, double now)
	{
	    if (!_wounds.TryGetValue(key, out (float Wound, double At) wound))
	        return 0f;
	    double healed = Math.Max(0.0, now - wound.At) * MaxHealthOf(item) / HealSeconds;
	    return Mathf.Max(0f, wound.Wound - (float)healed);
	}

	/// <summary>
	/// Each recipe ingredient is refunded at DismantleRefund through BuildField.RefundCount. If no
	/// ingredient yields anything, or there is no recipe, one of the item's debris kind is given
	/// instead, and nothing at all if that kind is empty.
	/// </summary>
	public static List<ItemStack> DismantleSalvage(string itemId, RandomNumberGenerator rng = null)
	{
	    var salvage = new List<ItemStack>();
	    if (!ItemDatabase.Has(itemId))
	        return salvage;
	    RecipeDefinition recipe = BuildPlans.For(itemId);
	    if (recipe != null)
	    {
	        foreach (RecipeIngredient ingredient in recipe.Ingredients)
	        {
	            int count = BuildField.RefundCount(ingredient.Count, DismantleRefund, rng, null);
	            if (count > 0 && ItemDatabase.Has(ingredient.ItemId))
	                salvage.Add(new ItemStack(ingredient.ItemId, count, 1f, -1, FireMode.Single, null));
	        }
	    }
	    if (salvage.Count == 0)
	    {
	        string debris = BuildKinds.Debris(ItemDatabase.Get(itemId));
	        if (!string.IsNullOrEmpty(debris))
	            salvage.Add(new ItemStack(debris, 1, 1f, -1, FireMode.Single, null));
	    }
	    return salvage;
	}

	public void RequestDismantle(long key)
	{
	    if (IsAuthority)
	    {
	        ServerDismantle(key, 1);
	        return;
	    }
	    RpcId(1, MethodName.SubmitDismantle, key);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitDismantle(long key)
	{
	    if (IsAuthority)
	        ServerDismantle(key, Multiplayer.GetRemoteSenderId());
	}

	/// <summary>
	/// Peer 0 skips the claim, hammer and distance checks and throws salvage on the ground. A
	/// player must hold a hammer within 6 units (36 squared) of the piece's base.
	/// </summary>
	public bool ServerDismantle(long key, long peer = 0)
	{
	    if (!IsAuthority || _down.Contains(key) || !TryPiece(key, out _, out PiecePlacement piece, out ItemDefinition item))
	        return false;
	    Vector3 at = new Vector3(piece.X, piece.Y, piece.Z);
	    if (peer > 0)
	    {
	        ClaimField claims = ClaimField.Current;
	        if (claims != null && !claims.CanAct(at, peer, out _, true))
	            return false;
	    }
	    PlayerInventory inventory = null;
	    if (peer > 0)
	    {
	        if (!Session.Bodies.TryGetValue(peer, out Node3D body) || body is not PlayerController player
	            || !player.HoldingHammer || player.GlobalPosition.DistanceSquaredTo(at) > 36f)
	            return false;
	        inventory = player.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
	    }
	    // KnockDown is told not to queue the usual collapse salvage, because the dismantle refund
	    // below replaces it.
	    KnockDown([key], false);
	    List<ItemStack> salvage = DismantleSalvage(item.Id);
	    if (inventory != null)
	    {
	        inventory.ServerDistributeDismantleRefund(salvage, at, DropField.Current, out List<string> got, out List<string> dropped);
	        string name = item.DisplayName;
	        string message = (got.Count, dropped.Count) switch
	        {
	            ( > 0, > 0) => $"Took down the {name}: got back {string.Join(", ", got)}; dropped {string.Join(", ", dropped)}.",
	            ( > 0, 0) => $"Took down the {name}: got back {string.Join(", ", got)}.",
	            (0, > 0) => $"Took down the {name}: dropped {string.Join(", ", dropped)} (carry limit).",
	            _ => "Took down the " + name + ".",
	        };
	        inventory.Notify(message);
	        inventory.PushSync();
	    }
	    else
	    {
	        DropField drops = DropField.Current;
	        if (drops != null)
	        {
	            Vector3 from = at + Vector3.Up * 0.4f;
	            for (int i = 0; i < salvage.Count; i++)
	            {
	                // Each successive item is turned by a further 2.39996 radians and tossed 0.7
	                // out and 1 up, so several items fan out around the piece instead of stacking.
	                float angle = i * 2.39996f;
	                Vector3 toss = new Vector3(Mathf.Cos(angle) * 0.7f, 1f, Mathf.Sin(angle) * 0.7f);
	                drops.ServerSpawn(salvage[i], from, toss, Vector3.Zero);
	            }
	        }
	    }
	    return true;
	}

	public void RequestRepair(long key)
	{
	    if (IsAuthority)
	    {
	        ServerRepair(key, 1);
	        return;
	    }
	    RpcId(1, MethodName.SubmitRepair, key);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitRepair(long key)
	{
	    if (IsAuthority)
	        ServerRepair(key, Multiplayer.GetRemoteSenderId());
	}

	/// <summary>
	/// Repair needs the same claim, hammer and distance checks as dismantling, a wound above 0.01
	/// and a workbench near the piece. It then clears the whole wound at once; downed pieces cannot
	/// be repaired here and wait for Rebuild.
	/// </summary>
	public bool ServerRepair(long key, long peer = 0)
	{
	    if (!IsAuthority || _down.Contains(key) || !TryPiece(key, out _, out PiecePlacement piece, out ItemDefinition item))
	        return false;
	    Vector3 at = new Vector3(piece.X, piece.Y, piece.Z);
	    if (peer > 0)
	    {
	        ClaimField claims = ClaimField.Current;
	        if (claims != null && !claims.CanAct(at, peer, out _, true))
	            return false;
	    }
	    PlayerInventory inventory = null;
	    if (peer > 0)
	    {
	        if (!Session.Bodies.TryGetValue(peer, out Node3D body) || body is not PlayerController player
	            || !player.HoldingHammer || player.GlobalPosition.DistanceSquaredTo(at) > 36f)
	            return false;
	        inventory = player.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
	    }
	    if (WoundOf(key, item, Now()) <= 0.01f)
	    {
	        inventory?.Notify("That " + item.DisplayName + " is not damaged.");
	        return false;
	    }
	    if (BuildField.Current?.HasStation(at, "workbench", true) != true)
	    {
	        inventory?.Notify($"Mending a {item.DisplayName} needs a {ItemDatabase.StationName("workbench")} nearby.");
	        return false;
	    }
	    _wounds.Remove(key);
	    _dirty = true;
	    Sfx.Play(SfxCue.Place, at + Vector3.Up, 0f);
	    if (peer > 0)
	    {
	        Session.Skills.Grant(peer, "construction", "repair", 1f);
	        Session.OfficialStats?.PieceRepaired(peer);
	    }
	    inventory?.Notify(item.DisplayName + " mended.");
	    return true;
	}

	/// <summary>
	/// Keys already down are skipped, so repeated or overlapping calls only act on new falls. A
	/// fallen key also loses its wound and any pending collapse entry.
	/// </summary>
	private void KnockDown(IReadOnlyList<long> keys, bool dropSalvage = true)
	{
	    double now = Now();
	    var fell = new List<long>(keys.Count);
	    var buildings = new HashSet<int>();
	    foreach (long key in keys)
	    {
	        if (!_down.Add(key))
	            continue;
	        _downAt[key] = now;
	        _wounds.Remove(key);
	        _collapsing.Remove(key);
	        fell.Add(key);
	        buildings.Add(BuildingOf(key));
	    }
	    if (fell.Count == 0)
	        return;
	    _dirty = true;
	    long[] down = fell.ToArray();
	    // The host sends the list to peers and applies it itself through ApplyDown.
	    Rpc(MethodName.PiecesDown, down);
	    ApplyDown(down);
	    if (dropSalvage)
	    {
	        foreach (long key in fell)
	            _salvageDue.Enqueue(key);
	    }
	    GD.Print($"[towns] {fell.Count} piece(s) down");
	    // Support is only invalidated and queued here, not judged, so a cascade in the same frame
	    // is counted before any building is judged.
	    foreach (int building in buildings)
	    {
	        Frame frame = FrameOf(building);
	        if (frame == null)
	            continue;
	        frame.Support = null;
	        if (_judgeQueued.Add(building))
	            _judgeDue.Enqueue(building);
	    }
	}

	/// <summary>
	/// Each loop does at least one item even if the budget is already spent, so both queues always
	/// move forward. Judging comes before salvage and can use up the frame's budget first.
	/// </summary>
	private void StepAfterDown(long started)
	{
	    bool worked = false;
	    while (_judgeDue.Count > 0 && (!worked || !Spent(started)))
	    {
	        int building = _judgeDue.Dequeue();
	        _judgeQueued.Remove(building);
	        Frame frame = FrameOf(building);
	        if (frame != null)
	            ScheduleCollapse(frame);
	        worked = true;
	    }
	    while (_salvageDue.Count > 0 && (!worked || !Spent(started)))
	    {
	        if (TryPiece(_salvageDue.Dequeue(), out _, out PiecePlacement piece, out ItemDefinition item))
	            BuildField.ServerDropSalvage(item.Id, new Vector3(piece.X, piece.Y, piece.Z));
	        worked = true;
	    }
	}

	private static void ThrowDebris(long started)
	{
	    // The same at-least-one rule applies; clients run this alone, while the host runs it after
	    // judging and salvage.
	    for (bool worked = false; DebrisDue.Count > 0 && (!worked || !Spent(started)); worked = true)
	    {
	        (ItemDefinition item, Vector3 at, float yaw) = DebrisDue.Dequeue();
	        DebrisFX.BreakItem(item, at, yaw);
	    }
	}

	private static bool Spent(long started)
	        => Stopwatch.GetElapsedTime(started).TotalMilliseconds >= AfterDownBudgetMs;

	/// <summary>
	/// Every falling piece gets a deadline of one step plus one step per unit of height above the
	/// lowest falling bottom. For example, with the lowest bottom at 2, a piece with its bottom at
	/// 5 falls 0.12 + 3 × 0.12 = 0.48 seconds from now. Pieces already scheduled keep their earlier
	/// deadline.
	/// </summary>
	private void ScheduleCollapse(Frame frame)
	{
	    float[] support = SupportOf(frame);
	    float lowest = float.PositiveInfinity;
	    for (int i = 0; i < support.Length; i++)
	    {
	        if (Falls(frame, support, i))
	            lowest = Mathf.Min(lowest, frame.Boxes[i].Bottom);
	    }
	    for (int i = 0; i < support.Length; i++)
	    {
	        long key = Key(frame.Building.Id, i);
	        if (Falls(frame, support, i) && !_collapsing.ContainsKey(key))
	        {
	            double rise = Mathf.Max(0f, frame.Boxes[i].Bottom - lowest);
	            _collapsing[key] = _clock + CollapseStepSeconds + rise * CollapseStepSeconds;
	        }
	    }
	}

	/// <summary>
	/// A piece falls only if it is solid, not anchored, not already down, and left with no more
	/// than 0.001 support.
	/// </summary>
	private bool Falls(Frame frame, float[] support, int i)
	        => frame.Solid[i] && !frame.Anchored[i] && support[i] <= 0.001f && !_down.Contains(Key(frame.Building.Id, i));

	/// <summary>
	/// Each due piece is checked again against fresh support before it falls, because a rebuild or
	/// a player's new piece may have propped it up while it waited.
	/// </summary>
	private void StepCollapse()
	{
	    if (_collapsing.Count == 0)
	        return;
	    List<long> falling = null;
	    foreach ((long key, double at) in _collapsing.ToArray())
	    {
	        if (at > _clock)
	            continue;
	        _collapsing.Remove(key);
	        Frame frame = FrameOf(BuildingOf(key));
	        if (frame != null && Falls(frame, SupportOf(frame), PieceOf(key)))
	            (falling ??= new List<long>()).Add(key);
	    }
	    if (falling != null)
	    {
	        GD.Print($"[towns] {falling.Count} piece(s) of building {BuildingOf(falling[0])} collapsed: nothing holds them up");
	        // Falls here can queue the same building for judging again, which carries the cascade
	        // up one layer at a time.
	        KnockDown(falling, true);
	    }
	}

	/// <summary>
	/// Groups pieces whose delay has passed by building. Buildings with a player nearby or with
	/// player pieces inside are skipped and tried again on the next check.
	/// </summary>
	private void Rebuild()
	{
	    if (_downAt.Count == 0)
	        return;
	    double now = Now();
	    Dictionary<int, List<int>> due = null;
	    foreach ((long key, double at) in _downAt)
	    {
	        if (now >= at + RebuildDelay(key))
	        {
	            due ??= new Dictionary<int, List<int>>();
	            int building = BuildingOf(key);
	            if (!due.TryGetValue(building, out List<int> pieces))
	            {
	                pieces = new List<int>();
	                due[building] = pieces;
	            }
	            pieces.Add(PieceOf(key));
	        }
	    }
	    if (due == null)
	        return;
	    var rebuilt = new List<long>();
	    foreach ((int building, List<int> pieces) in due)
	    {
	        Frame frame = FrameOf(building);
	        if (frame == null || Watched(frame.Building) || HasPlayerPieces(frame.Building))
	            continue;
	        // Downed indices at or past the current piece count no longer exist in this building,
	        // so they are removed from the down records instead of being restored.
	        int stale = pieces.RemoveAll(p => p >= frame.Solid.Length);
	        if (stale > 0)
	        {
	            _downAt.Keys.Where(k => BuildingOf(k) == building && PieceOf(k) >= frame.Solid.Length).ToList().ForEach(k =>
	            {
	                _down.Remove(k);
	                _downAt.Remove(k);
	            });
	            _dirty = true;
	            GD.Print($"[towns] dropped {stale} stale downed piece(s) of building {building}: its layout changed");
	        }
	        // Pieces are tried from the lowest bottom up. Each restored piece is taken out of
	        // _down before the next WouldStand, so an upper piece can rest on one just restored.
	        // Pieces that still would not stand stay down for a later check.
	        pieces.Sort((a, b) => frame.Boxes[a].Bottom.CompareTo(frame.Boxes[b].Bottom));
	        foreach (int piece in pieces)
	        {
	            long key = Key(building, piece);
	            if (frame.Anchored[piece] || WouldStand(frame, piece))
	            {
	                _down.Remove(key);
	                _downAt.Remove(key);
	                frame.Support = null;
	                rebuilt.Add(key);
	            }
	        }
	    }
	    if (rebuilt.Count == 0)
	        return;
	    _dirty = true;
	    GD.Print($"[towns] {rebuilt.Count} settlement piece(s) rebuilt");
	    long[] up = rebuilt.ToArray();
	    Rpc(MethodName.PiecesUp, up);
	    ApplyUp(up);
	}

	/// <summary>
	/// A per-key value from a multiply-and-fold hash, with its top 53 bits turned into a fraction
	/// in [0, 1). Each piece therefore gets the same fixed delay every time, and neighbouring
	/// pieces come back at different times.
	/// </summary>
	private static double RebuildDelay(long key)
	{
	    ulong hash = unchecked((ulong)key * 0x9E3779B97F4A7C15UL);
	    hash ^= hash >> 31;
	    return RebuildSeconds + RebuildJitter * ((hash >> 11) * (1.0 / (1UL << 53)));
	}

	private bool Watched(SettlementBuilding building)
	{
	    float reach = building.Reach + RebuildClearance;
	    foreach (Node3D body in Session.Bodies.Values)
	    {
	        if (!IsInstanceValid(body))
	            continue;
	        Vector3 at = body.GlobalPosition;
	        float dx = (float)(at.X - building.X);
	        float dz = (float)(at.Z - building.Z);
	        if (dx * dx + dz * dz < reach * reach)
	            return true;
	    }
	    return false;
	}

	/// <summary>
	/// Returns true when any given player piece position falls inside the building's footprint
	/// grown by margin.
	/// </summary>
	public static bool IsModifiedByPlayer(SettlementBuilding building, IEnumerable<Vector3> playerPiecePositions, float margin = PlayerBuildMargin)
	{
	    foreach (Vector3 position in playerPiecePositions)
	    {
	        if (building.Covers((float)position.X, (float)position.Z, margin))
	            return true;
	    }
	    return false;
	}

	private static bool HasPlayerPieces(SettlementBuilding building)
	        => BuildField.Current?.HasPieceAt(building, PlayerBuildMargin) ?? false;

	/// <summary>
	/// Solves support as if this piece and every other piece not down were standing, then asks
	/// whether this one gets more than 0.001.
	/// </summary>
	private bool WouldStand(Frame frame, int piece)
	        => Supports(frame, i => i == piece || !_down.Contains(Key(frame.Building.Id, i)), GroundAt, null)[piece] > 0.001f;

	/// <summary>
	/// Builds and caches a frame the first time a building is asked for. Unknown ids return null
	/// and are not cached.
	/// </summary>
	private Frame FrameOf(int building)
	{
	    if (_frames.TryGetValue(building, out Frame frame))
	        return frame;
	    WorldRuntime runtime = WorldRuntime.Current;
	    if (runtime == null || building < 0 || building >= runtime.Field.Civil.Buildings.Count)
	        return null;
	    frame = BuildFrame(runtime.Field.Civil.Buildings[building], GroundAt);
	    _frames[building] = frame;
	    return frame;
	}

	/// <summary>
	/// Only pieces with a known item become solid. Stairs, steps, stoves, stovepipes and chimney
	/// shafts are passive: they take support but never give it.
	/// </summary>
	private static Frame BuildFrame(SettlementBuilding building, Func<float, float, float> groundAt)
	{
	    int count = building.Pieces.Length;
	    var frame = new Frame
	    {
	        Building = building,
	        Boxes = new StructureBox[count],
	        Solid = new bool[count],
	        Passive = new bool[count],
	        Anchored = new bool[count],
	    };
	    for (int i = 0; i < count; i++)
	    {
	        PiecePlacement piece = building.Pieces[i];
	        if (!ItemDatabase.Has(piece.Piece))
	            continue;
	        ItemDefinition item = ItemDatabase.Get(piece.Piece);
	        frame.Boxes[i] = BoxOf(piece, item);
	        frame.Solid[i] = true;
	        frame.Passive[i] = BuildKinds.Of(item) is BuildKind.Stairs or BuildKind.Steps
	            || piece.Piece is "stove" or "stovepipe" or "chimney_shaft";
	    }
	    // Anchored marks solid pieces that get no support even with the whole building standing.
	    // These are exempt from falling, and SupportOfPiece reports them at full support.
	    float[] support = Supports(frame, _ => true, groundAt, null);
	    for (int i = 0; i < count; i++)
	        frame.Anchored[i] = frame.Solid[i] && support[i] <= 0.001f;
	    return frame;
	}

	/// <summary>
	/// Solid, non-passive standing pieces and any extra boxes are solved together, but only the
	/// building's own results are copied back. Passive pieces are then scored against that
	/// solution, so they can never hold up one another. Pieces that are not solid or not standing
	/// keep 0.
	/// </summary>
	private static float[] Supports(Frame frame, Func<int, bool> standing, Func<float, float, float> groundAt, IReadOnlyList<StructureBox> extraBoxes = null)
	{
	    int count = frame.Boxes.Length;
	    int extra = extraBoxes != null ? extraBoxes.Count : 0;
	    var boxes = new List<StructureBox>(count + extra);
	    var index = new List<int>(count);
	    for (int i = 0; i < count; i++)
	    {
	        if (frame.Solid[i] && !frame.Passive[i] && standing(i))
	        {
	            boxes.Add(frame.Boxes[i]);
	            index.Add(i);
	        }
	    }
	    if (extraBoxes != null)
	    {
	        for (int i = 0; i < extraBoxes.Count; i++)
	            boxes.Add(extraBoxes[i]);
	    }
	    float[] solved = StructureSolver.Solve(boxes, groundAt, null);
	    float[] support = new float[count];
	    for (int i = 0; i < index.Count; i++)
	        support[index[i]] = solved[i];
	    for (int i = 0; i < count; i++)
	    {
	        if (frame.Solid[i] && frame.Passive[i] && standing(i))
	            support[i] = StructureSolver.SupportFor(frame.Boxes[i], boxes, solved, groundAt);
	    }
	    return support;
	}

	/// <summary>
	/// The yaw comes from the placement's forward vector as Atan2(x, z), and the loss factors from
	/// the item.
	/// </summary>
	public static StructureBox BoxOf(PiecePlacement piece, ItemDefinition item)
	{
	    (BuildKind _, Vector3 size, Transform3D solid) = SettlementStructures.Solid(piece, item);
	    float yaw = Mathf.Atan2(piece.ForwardX, piece.ForwardZ);
	    return new StructureBox(solid.Origin, yaw, size, item.SupportLossVertical, item.SupportLossHorizontal, BuildKinds.Of(item), BuildField.MaterialOf(item));
	}

	public static bool[] AnchoredIn(SettlementBuilding building, Func<float, float, float> groundAt)
	        => BuildFrame(building, groundAt).Anchored;

	/// <summary>
	/// A what-if check on a freshly built frame: with the given indices removed and the player
	/// boxes added, it lists the pieces that would lose all support. It ignores this field's own
	/// down set.
	/// </summary>
	public static List<int> WouldFall(SettlementBuilding building, Func<float, float, float> groundAt, IReadOnlySet<int> removed, IReadOnlyList<StructureBox> playerBoxes = null)
	{
	    Frame frame = BuildFrame(building, groundAt);
	    float[] support = Supports(frame, i => !removed.Contains(i), groundAt, playerBoxes);
	    var falling = new List<int>();
	    for (int i = 0; i < support.Length; i++)
	    {
	        if (frame.Solid[i] && !removed.Contains(i) && !frame.Anchored[i] && support[i] <= 0.001f)
	            falling.Add(i);
	    }
	    return falling;
	}

	/// <summary>
	/// Down pieces and gaps report 0 and anchored pieces report 1; any other piece reads the cached
	/// solve.
	/// </summary>
	public float SupportOfPiece(int buildingId, int pieceIndex)
	{
	    if (_down.Contains(Key(buildingId, pieceIndex)))
	        return 0f;
	    Frame frame = FrameOf(buildingId);
	    if (frame == null || pieceIndex < 0 || pieceIndex >= frame.Solid.Length || !frame.Solid[pieceIndex])
	        return 0f;
	    return frame.Anchored[pieceIndex] ? 1f : SupportOf(frame)[pieceIndex];
	}

	public float SupportOfKey(long key) => SupportOfPiece(BuildingOf(key), PieceOf(key));

	/// <summary>
	/// Only buildings within 3.5 of the change, in settlements within their radius plus 24, and
	/// that already have a frame are cleared. Clients clear the cache but only the host queues
	/// judging.
	/// </summary>
	public void OnPlayerBuildChanged(Vector3 position)
	{
	    SettlementNetwork civil = WorldRuntime.Current?.Field?.Civil;
	    if (civil == null || !civil.BuildingsReady)
	        return;
	    float x = (float)position.X;
	    float z = (float)position.Z;
	    foreach (Settlement settlement in civil.Settlements)
	    {
	        float dx = settlement.X - x;
	        float dz = settlement.Z - z;
	        float reach = settlement.Radius + 24f;
	        if (dx * dx + dz * dz > reach * reach)
	            continue;
	        foreach (SettlementBuilding building in civil.BuildingsOf(settlement))
	        {
	            if (building.Covers(x, z, 3.5f) && _frames.TryGetValue(building.Id, out Frame frame))
	            {
	                frame.Support = null;
	                if (IsAuthority && _judgeQueued.Add(building.Id))
	                    _judgeDue.Enqueue(building.Id);
	            }
	        }
	    }
	}

	/// <summary>
	/// Support is solved once per change and cached on the frame. Downed pieces are left out and
	/// player pieces within PlayerBuildMargin are included.
	/// </summary>
	private float[] SupportOf(Frame frame)
	{
	    if (frame.Support != null)
	        return frame.Support;
	    _scratchPlayerBoxes.Clear();
	    BuildField.Current?.CollectBoxesAt(frame.Building, _scratchPlayerBoxes, PlayerBuildMargin);
	    frame.Support = Supports(frame, i => !_down.Contains(Key(frame.Building.Id, i)), GroundAt,
	        _scratchPlayerBoxes.Count > 0 ? _scratchPlayerBoxes : null);
	    return frame.Support;
	}

	private float GroundAt(float x, float z)
	{
	    // With no runtime the ground is negative infinity, so nothing can rest on it.
	    WorldRuntime runtime = Session.Runtime ?? WorldRuntime.Current;
	    return runtime == null ? float.NegativeInfinity : runtime.HeightAt(x, z);
	}

	/// <summary>
	/// Looks only at blocking kinds whose height band, from 1 below the base up to the scaled top,
	/// holds the position. The distance is measured in the horizontal plane to the piece's width
	/// segment, which runs at right angles to its forward vector. The nearest standing piece within
	/// radius wins, and 0 means none.
	/// </summary>
	public int MobHandleNear(Vector3 position, float radius)
	{
	    WorldRuntime runtime = WorldRuntime.Current;
	    if (runtime == null)
	        return 0;
	    SettlementNetwork civil = runtime.Field.Civil;
	    long best = -1;
	    float bestDistance = radius * radius;
	    foreach (int id in civil.BuildingIdsNear((float)position.X, (float)position.Z))
	    {
	        SettlementBuilding building = civil.Buildings[id];
	        if (!building.Covers((float)position.X, (float)position.Z, radius + 0.5f))
	            continue;
	        for (int i = 0; i < building.Pieces.Length && i < MobHandleStride; i++)
	        {
	            PiecePlacement piece = building.Pieces[i];
	            if (!ItemDatabase.Has(piece.Piece))
	                continue;
	            ItemDefinition item = ItemDatabase.Get(piece.Piece);
	            if (!Blocks(BuildKinds.Of(item)))
	                continue;
	            float halfWidth = (float)(item.WorldSize.X * piece.ScaleX * 0.5);
	            float height = (float)(item.WorldSize.Y * piece.ScaleY);
	            if (position.Y < piece.Y - 1f || position.Y > piece.Y + height)
	                continue;
	            Vector2 along = new Vector2(piece.ForwardZ, -piece.ForwardX);
	            Vector2 offset = new Vector2(position.X - piece.X, position.Z - piece.Z);
	            float t = (float)Mathf.Clamp(offset.Dot(along), -halfWidth, halfWidth);
	            float distance = (float)(offset - along * t).LengthSquared();
	            long key = Key(id, i);
	            if (distance < bestDistance && !_down.Contains(key))
	            {
	                bestDistance = distance;
	                best = key;
	            }
	        }
	    }
	    // best starts at -1, so any key found replaces it and a miss returns 0.
	    return best >= 0 ? MobHandle(best) : 0;
	}

	/// <summary>
	/// Appends standing pieces whose mid-height point lies within radius of the centre. Each entry
	/// gets half of the larger of its scaled width and its depth as a rough radius.
	/// </summary>
	public void PiecesWithin(Vector3 centre, float radius, List<(long Key, Vector3 At, float Radius)> into)
	{
	    WorldRuntime runtime = WorldRuntime.Current;
	    if (runtime == null)
	        return;
	    SettlementNetwork civil = runtime.Field.Civil;
	    float reach = radius * radius;
	    foreach (int id in civil.BuildingIdsNear((float)centre.X, (float)centre.Z))
	    {
	        SettlementBuilding building = civil.Buildings[id];
	        if (!building.Covers((float)centre.X, (float)centre.Z, radius + 0.5f))
	            continue;
	        for (int i = 0; i < building.Pieces.Length; i++)
	        {
	            PiecePlacement piece = building.Pieces[i];
	            long key = Key(id, i);
	            if (_down.Contains(key) || !ItemDatabase.Has(piece.Piece))
	                continue;
	            Vector3 size = ItemDatabase.Get(piece.Piece).WorldSize;
	            float height = (float)(size.Y * piece.ScaleY);
	            Vector3 middle = new Vector3(piece.X, piece.Y + height * 0.5f, piece.Z);
	            if (middle.DistanceSquaredTo(centre) <= reach)
	                into.Add((key, middle, (float)(Mathf.Max(size.X * piece.ScaleX, size.Z) * 0.5)));
	        }
	    }
	}

	private static bool Blocks(BuildKind kind)
	        => kind is BuildKind.Wall or BuildKind.Doorway
	            or BuildKind.Door or BuildKind.Window or BuildKind.WideWindow;

	/// <summary>
	/// For example, building 2, piece 7 packs to -(2 × 4096 + 7 + 1) = -8200, and FromMobHandle
	/// takes 8199 back to 2 and 7. Zero and positive handles decode to nothing.
	/// </summary>
	internal static int MobHandle(long key) => -(BuildingOf(key) * MobHandleStride + PieceOf(key) + 1);

	internal static bool FromMobHandle(int handle, out long key)
	{
	    key = 0;
	    if (handle >= 0)
	        return false;
	    int packed = -handle - 1;
	    key = Key(packed / MobHandleStride, packed % MobHandleStride);
	    return true;
	}

	/// <summary>
	/// The RPC is open to any peer, but it is acted on only when the sender is peer 1, the host.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void PiecesDown(long[] keys)
	{
	    if (!FromHost())
	        return;
	    foreach (long key in keys)
	        _down.Add(key);
	    ApplyDown(keys);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void PiecesUp(long[] keys)
	{
	    if (!FromHost())
	        return;
	    foreach (long key in keys)
	        _down.Remove(key);
	    ApplyUp(keys);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void DownReplay(long[] keys)
	{
	    if (!FromHost())
	        return;
	    foreach (long key in keys)
	    {
	        if (_down.Add(key))
	            PieceChanged?.Invoke(key, false);
	    }
	}

	/// <summary>
	/// Runs on the host and on clients. Debris is skipped on headless runs and past the queue cap,
	/// and at most four break sounds play per call however many pieces fell.
	/// </summary>
	private static void ApplyDown(long[] keys)
	{
	    int sounds = 0;
	    foreach (long key in keys)
	    {
	        PieceChanged?.Invoke(key, false);
	        if (!TryPiece(key, out _, out PiecePlacement piece, out ItemDefinition item))
	            continue;
	        Vector3 at = new Vector3(piece.X, piece.Y, piece.Z);
	        float yaw = Mathf.Atan2(piece.ForwardX, piece.ForwardZ);
	        if (!LaunchOptions.Headless && DebrisDue.Count < MaxDebrisWaiting)
	            DebrisDue.Enqueue((item, at, yaw));
	        if (sounds++ < 4)
	            Sfx.Play(SfxCue.PieceBreak, at + Vector3.Up, 0f);
	    }
	}

	private static void ApplyUp(long[] keys)
	{
	    foreach (long key in keys)
	        PieceChanged?.Invoke(key, true);
	}

	private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

	/// <summary>
	/// Per-building arrays indexed by piece. Support is the cached solve and is set back to null
	/// whenever the building's pieces, or the player pieces around it, change.
	/// </summary>
	private sealed class Frame
	{
	    public required SettlementBuilding Building;
	    public required StructureBox[] Boxes;
	    public required bool[] Solid;
	    public required bool[] Passive;
	    public required bool[] Anchored;
	    public float[] Support;
	}
}
