using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.World.Building;

public sealed partial class BuildField : Node
{
  /// <summary>Bulk-send every placed piece, and the settlement doors that are
  /// open, to a newly joined peer.</summary>
  public void SendExistingTo(long peerId)
  {
    // Only the authority sends the bulk state.
    if (!IsAuthority) return;
    CapturePieces();
    if (_records.Count > 0)
    {
      var batch = new List<(int, BuildRecord)>(_records.Count);
      foreach (var (id, record) in _records) batch.Add((id, record));
      // The records go out as one RPC per chunk packed by BuildBatchCodec, with the limit set to
      // 32768.
      foreach (var chunk in BuildBatchCodec.Pack(batch, 32768))
        RpcId(peerId, MethodName.SpawnPiecesBatch, chunk);
    }
    if (_openSettlementDoors.Count > 0)
      RpcId(peerId, MethodName.SettlementDoorsReplay, System.Linq.Enumerable.ToArray(_openSettlementDoors));
  }

  // ── Damage ──────────────────────────────────────────────────────────
  /// <summary>Wears a piece down; at zero it is destroyed and drops its salvage.
  /// A peer must be allowed to act at the piece's position under the claims.</summary>
  public bool ServerDamagePiece(int pieceId, float damage, long peer = 0)
  {
    // Authority, positive damage and a known piece are all checked before the claim lookup, so bad
    // calls do nothing.
    if (!IsAuthority || damage <= 0f || !_records.TryGetValue(pieceId, out var record)) return false;
    // A peer of 0 skips the claim check.
    if (peer > 0
        && ClaimField.Current is { } claims
        && !claims.CanAct(record.Position, peer, out _, true))
      return false;
    var newHealth = Mathf.Max(0f, record.Health - damage);
    // `with` builds a new record, and it must be stored back for the new health to stick.
    _records[pieceId] = record with { Health = newHealth };
    ApplyLocalHealth(pieceId, record.ItemId, newHealth);
    Sfx.Play(SfxCue.PieceHit, record.Position + Vector3.Up);
    // A destroyed piece is announced only by the destroy RPC, not also by PieceDamaged. Only then
    // does the method return true.
    if (newHealth <= 0f)
    {
      ServerDestroyPiece(pieceId);
      return true;
    }
    Rpc(MethodName.PieceDamaged, pieceId, newHealth);
    return false;
  }

  /// <summary>Destroys a piece: drops its salvage, tells the clients, removes it
  /// locally and re-settles whatever it was holding up.</summary>
  public bool ServerDestroyPiece(int pieceId)
  {
    // Salvage drops and the RPC go out before the local removal. Collapse is scheduled after the
    // removal, so the piece is gone from the store when support is judged again.
    if (!IsAuthority || !_records.TryGetValue(pieceId, out var record)) return false;
    ServerDropSalvage(record.ItemId, record.Position);
    Rpc(MethodName.PieceDestroyed, pieceId);
    RemoveLocal(pieceId);
    ScheduleCollapse();   // whatever sat on top of it no longer has a way down
    return true;
  }

  /// <summary>Scatters a piece's salvage in a ring around its base. Server
  /// authority only; returns how many stacks were spawned.</summary>
  public static int ServerDropSalvage(string itemId, Vector3 basePoint)
  {
    // Without a drop field, no salvage is rolled at all and the result is 0.
    if (DropField.Current is not { } drops) return 0;
    var dropPoint = basePoint + Vector3.Up * 0.4f;     // a little off the ground
    var salvage = BreakSalvage(itemId);
    var placed = 0;
    for (var s = 0; s < salvage.Count; s++)
    {
      var angle = s * 2.39996f;                      // golden angle: no two pile on one spot
      var velocity = new Vector3(Mathf.Cos(angle) * 0.8f, 1.2f, Mathf.Sin(angle) * 0.8f);
      // Only stacks that ServerSpawn actually created are counted; a null result is skipped.
      if (drops.ServerSpawn(salvage[s], dropPoint, velocity, Vector3.Zero) is not null) placed++;
    }
    return placed;
  }

  private static RandomNumberGenerator MakeRefundRng()
  {
    var rng = new RandomNumberGenerator();
    rng.Randomize();
    return rng;
  }

  /// <summary>
  /// How many of <paramref name="count"/> come back at <paramref name="share"/>
  /// (at most 1): the whole part always, the fraction as a chance, so the
  /// expectation is exact. The result never exceeds <see cref="BuildCost"/> of
  /// <paramref name="count"/> at <paramref name="capFactor"/>, by default
  /// <see cref="MasterBuildFactor"/>.
  /// </summary>
  public static int RefundCount(int count, float share,
      RandomNumberGenerator? rng = null, float? capFactor = null)
  {
    if (count <= 0 || share <= 0f) return 0;
    // A share above 1 is clamped, so no more than count is expected.
    var expected = count * Mathf.Min(share, 1f);
    var whole = Mathf.FloorToInt(expected);
    // Example: 5 at share 0.3 gives expected 1.5, so 1 comes back always and a second one with 50%
    // chance.
    if ((rng ?? RefundRng).Randf() < expected - whole) whole++;
    // The final cap uses BuildCost of the same count at the cost factor. This holds even when the
    // roll rounded up.
    return Mathf.Min(whole, BuildCost(count, capFactor ?? MasterBuildFactor()));
  }

  /// <summary>One plus the construction skill's buildCost effect; 1 when the
  /// skill or the effect can't be found.</summary>
  public static float MasterBuildFactor()
  {
    if (SkillDatabase.Get("construction") is not { } skill
        || !skill.Effects.TryGetValue("buildCost", out var discount))
      return 1f;
    // Example: an effect of 0.25 gives a factor of 1.25.
    return 1f + discount;
  }

  /// <summary>What a broken piece gives back, as stacks: each ingredient of its
  /// build plan at <see cref="BreakRefund"/> (see <see cref="RefundCount"/>).
  /// When nothing comes back that way, one of the item's debris instead.
  ///
  /// The shed part is deliberate: a full refund would make demolition a free undo.</summary>
  public static List<ItemStack> BreakSalvage(string itemId, RandomNumberGenerator? rng = null)
  {
    var stacks = new List<ItemStack>();
    // An unknown item yields an empty list, not even debris.
    if (!ItemDatabase.Has(itemId)) return stacks;
    if (BuildPlans.For(itemId) is { } plan)
      foreach (var ingredient in plan.Ingredients)
      {
        var count = RefundCount(ingredient.Count, BreakRefund, rng);
        if (count > 0 && ItemDatabase.Has(ingredient.ItemId))
          stacks.Add(new ItemStack(ingredient.ItemId, count));
      }
    // The debris stack is used when there is no build plan, or when every ingredient rolled zero
    // or is an unknown item.
    if (stacks.Count == 0 && BuildKinds.Debris(ItemDatabase.Get(itemId)) is { Length: > 0 } debris)
      stacks.Add(new ItemStack(debris, 1));
    return stacks;
  }

  /// <summary>Takes a piece apart without dropping salvage, for a peer the claims
  /// allow to dismantle it. Returns the piece's item id, or null when refused.</summary>
  public string? ServerDismantlePiece(int pieceId, long peer = 0)
  {
    if (!IsAuthority || !_records.TryGetValue(pieceId, out var record)) return null;
    if (peer > 0 && ClaimField.Current is { } claims
        && !claims.CanDismantlePiece(pieceId, record.Position, peer, out _, true))
      return null;
    // Unlike ServerDestroyPiece, no salvage is dropped here; the caller gets only the item id.
    Rpc(MethodName.PieceDestroyed, pieceId);
    RemoveLocal(pieceId);
    ScheduleCollapse();
    // Whatever leans on this piece now has nothing under it — the usual collapse
    // settling, fair game once the player has taken it apart themselves.
    if (peer > 0) Session.OfficialStats?.PieceDismantled(peer);
    return record.ItemId;
  }

  /// <summary>Short reason for an invalid building ghost (HUD).</summary>
  public static string PlacementReason(PlacementCheck check, ItemDefinition? item = null) => check switch
    {
      PlacementCheck.Unsupported => "Unsupported — needs ground or a pillar below",
      PlacementCheck.Blocked => "Blocked — overlaps another piece",
      PlacementCheck.Protected => "This ground is protected",
      PlacementCheck.NoDoorway => item is not null && BuildKinds.Of(item) == BuildKind.DoubleGate
        ? "Needs a Double Gate Frame"
        : "Needs a doorway frame",
      _ => string.Empty,
    };

  /// <summary>True where the world's terrain field marks the ground as not
  /// editable.</summary>
  public bool IsProtectedGround(float x, float z)
  {
    var runtime = Session.Runtime ?? WorldRuntime.Current;
    return runtime is not null && !runtime.Field.IsEditable(x, z);
  }

  /// <summary>Judges a ghost whose placement has been decided: protected ground
  /// first, then overlaps with placed and settlement pieces, then support.
  /// <c>support</c> is how much this piece would be held up.</summary>
  public PlacementCheck EvaluatePlacement(ItemDefinition item, Vector3 position, float yaw, out float support)
  {
    EnsureSolved();   // supports must be current before judging
    support = 0f;
    // Protected ground is reported before any overlap, so an overlapping ghost on protected ground
    // shows Protected.
    if (IsProtectedGround((float)position.X, (float)position.Z)) return PlacementCheck.Protected;
    var kind = BuildKinds.Of(item);
    // Doors are judged by the doorway they hang in, not by their box.
    if (BuildKinds.IsDoor(kind))
    {
      if (DoorwayAt(position, yaw, kind) is not { } doorway) return PlacementCheck.NoDoorway;
      if (DoorIn(doorway) is not null) return PlacementCheck.Blocked;
      support = SupportOf(doorway);
      return support > 0.001f ? PlacementCheck.Ok : PlacementCheck.Unsupported;
    }
    var candidate = BoxOf(item, position, yaw);
    // With no runtime, GroundAt gives −∞ and the depth check below is skipped.
    var terrainY = GroundAt((float)position.X, (float)position.Z);
    // A piece whose top lies more than 2 m below the ground is rejected.
    if (!float.IsNegativeInfinity(terrainY) && candidate.Top < terrainY - 2f)
      return PlacementCheck.Blocked;
    _spatial.QueryRadius(position, 6f, _scratchIds);
    for (var i = 0; i < _scratchIds.Count; i++)
    {
      if (_boxes.TryGetValue(_scratchIds[i], out var other)
          && StructureSolver.Overlaps(candidate, other))
        return PlacementCheck.Blocked;
    }
    var townSupport = 0f;
    CollectTownBoxesNear(position, 6f, _scratchTownBoxes);
    for (var i = 0; i < _scratchTownBoxes.Count; i++)
    {
      // Town support is the strongest single transfer, not a sum.
      var (other, strength) = _scratchTownBoxes[i];
      if (StructureSolver.Overlaps(candidate, other)) return PlacementCheck.Blocked;
      var transfer = StructureSolver.TransferSupport(candidate, other, strength);
      if (transfer > townSupport) townSupport = transfer;
    }
    // The ghost gets the larger of the placed-piece support and the town support. Anything at or
    // below 0.001 counts as unsupported, here and throughout.
    support = Mathf.Max(StructureSolver.SupportForLocal(
      candidate, _scratchIds, _boxes, _supports, GroundAt), townSupport);
    return support > 0.001f ? PlacementCheck.Ok : PlacementCheck.Unsupported;
  }

  public PlacementCheck EvaluatePlacement(ItemDefinition item, Vector3 position, float yaw)
    => EvaluatePlacement(item, position, yaw, out _);

  /// <summary>How solidly <paramref name="piece"/> is held up, as solved by the
  /// structure solver.</summary>
  public float SupportOf(BuildPiece piece) => SupportOf(piece.PieceId);

  public float SupportOf(int pieceId)
  {
    EnsureSolved();
    // A door's own _supports entry is ignored; its support comes only from its doorway.
    if (_records.TryGetValue(pieceId, out var record) && IsDoorRecord(record))
    {
      // A door is held by the doorway it hangs in.
      var kind = BuildKinds.Of(ItemDatabase.Get(record.ItemId));
      if (DoorwayAt(record.Position, record.Yaw, kind) is not { } doorway) return 0f;
      return SupportOf(doorway);
    }
    return _supports.GetValueOrDefault(pieceId);
  }

  // ── Collapse ────────────────────────────────────────────────────────
  /// <summary>Start (or refresh) the settling of anything that came free.</summary>
  private void ScheduleCollapse()
  {
    // A client cannot decide a structure fell: it would be judging from whatever
    // its replica happens to hold. It simply does not act on this; the host's
    // removal arrives as a destroy RPC and takes the pieces with it.
    if (!IsAuthority || (Session.Runtime ?? WorldRuntime.Current) is null) return;
    EnsureSolved();
    // The lowest unsupported piece goes first; each one above it follows one
    // step later per metre of height, so a collapse settles from the bottom up.
    var ground = float.PositiveInfinity;
    // This finds the lowest bottom among unsupported boxes. It stays +∞ when nothing is
    // unsupported, and then no pieces are timed.
    foreach (var (id, s) in _supports)
      if (s <= 0.001f && _boxes.TryGetValue(id, out var ground_box))
        ground = Mathf.Min(ground, ground_box.Bottom);
    if (!float.IsPositiveInfinity(ground))
      foreach (var (id, s) in _supports)
      {
        // Pieces already pending keep their earlier time, so calling this again never delays a
        // wave.
        if (s > 0.001f || _collapsing.ContainsKey(id)) continue;
        if (!_boxes.TryGetValue(id, out var box)) continue;
        // Example: if the lowest unsupported bottom is at 10 m, a piece whose bottom is at 13 m
        // falls at clock + S + 3·S = clock + 4·S (S is CollapseStepSeconds). The lowest piece
        // itself falls at clock + S.
        _collapsing[id] = _clock + CollapseStepSeconds
          + Mathf.Max(0f, box.Bottom - ground) / 1f * CollapseStepSeconds;
      }
    // A door its doorway no longer holds goes one step later.
    foreach (var id in _dynamicIds)
      if (_records.TryGetValue(id, out var record) && IsDoorRecord(record)
          && !_collapsing.ContainsKey(id) && SupportOf(id) <= 0.001f)
        _collapsing[id] = _clock + CollapseStepSeconds;
  }

  /// <summary>One removal wave: settle anything that is now unsupported and
  /// re-settle again next step (the cascade).</summary>
  private void StepCollapse()
  {
    if (_collapsing.Count == 0) return;
    // Timestamps, not per-step countdowns: the loop slice that crosses a boundary
    // would otherwise shift that wave by however much had just been driven past.
    foreach (var (id, time) in _collapsing.ToArray())
    {
      // The loop walks a copy, because ServerDestroyPiece calls ScheduleCollapse, which adds to
      // _collapsing. Entries not yet due stay for a later call.
      if (time > _clock) continue;
      _collapsing.Remove(id);
      if (!_records.TryGetValue(id, out var record)) continue;
      // Support is judged again at removal time. A piece that support reached in the meantime is
      // dropped from the schedule without being destroyed.
      if (SupportOf(id) > 0.001f) continue;   // something reached it meanwhile
      GD.Print($"[build] {record.ItemId} #{id} collapsed: nothing holds it up " +
               $"({record.Position.Y - GroundAt((float)record.Position.X, (float)record.Position.Z):0.00} m above ground)");
      ServerDestroyPiece(id);   // RPCs it, removes it, and re-schedules the rest
    }
  }

  /// <summary>Drive the cascade to the end at once; returns how many pieces fell.</summary>
  public int ServerCollapseNow()
  {
    ScheduleCollapse();
    var removed = 0;
    while (_collapsing.Count > 0)
    {
      // Jumping the clock to the latest pending time makes every scheduled wave due in one
      // StepCollapse. Pieces that this frees are rescheduled with later times, so the loop keeps
      // going until no wave is left pending.
      _clock = _collapsing.Values.Max();
      var before = _records.Count;
      StepCollapse();
      // The count is taken from the store size, so pieces removed by cascades inside the step are
      // counted too.
      removed += before - _records.Count;
    }
    return removed;
  }

  /// <summary>Re-solves support: everything when a full solve is pending, else
  /// only the islands around the dirty seeds.</summary>
  private void EnsureSolved()
  {
    // A full solve covers every piece, so the pending dirty seeds are dropped. With no boxes,
    // _supports stays empty and every piece reads 0.
    if (_fullSolveNeeded)
    {
      _fullSolveNeeded = false;
      _dirtySupportSeeds.Clear();
      _supports.Clear();
      if (_boxes.Count == 0) return;
      var ids = new List<int>(_boxes.Count);
      var fullBoxes = new List<StructureBox>(_boxes.Count);
      foreach (var (id, box) in _boxes)
      {
        ids.Add(id);
        fullBoxes.Add(box);
      }
      var values = StructureSolver.Solve(fullBoxes, GroundAt, TownSupportForBox);
      // Solve returns values in the order of fullBoxes, which matches ids index for index.
      for (var i = 0; i < ids.Count; i++) _supports[ids[i]] = values[i];
      return;
    }
    if (_dirtySupportSeeds.Count == 0) return;
    // Only the islands connected to the dirty seeds are re-solved; all other pieces keep their
    // stored values.
    StructureSolver.CollectComponents(_dirtySupportSeeds, _spatial, _boxes, _scratchComponent);
    _dirtySupportSeeds.Clear();
    StructureSolver.SolveIsland(
      _scratchComponent, _boxes, GroundAt, _supports, TownSupportForBox);
  }

  private static StructureBox BoxOf(ItemDefinition item, Vector3 position, float yaw)
  {
    return new StructureBox(
      position, yaw, item.WorldSize, item.SupportLossVertical, item.SupportLossHorizontal,
      BuildKinds.Of(item), MaterialOf(item));
  }

  /// <summary>Structure material from the item's first material tag; plain wood
  /// otherwise.</summary>
  public static StructureMaterial MaterialOf(ItemDefinition item)
  {
    foreach (var tag in item.Tags)
      switch (tag)
      {
        // The first matching tag wins, so tag order decides. For example, tags "stone" then
        // "iron_wood" give Stone.
        case "iron_wood" or "reinforced": return StructureMaterial.Iron;
        case "stone": return StructureMaterial.Stone;
        case "core_wood" or "heavy_timber": return StructureMaterial.CoreWood;
      }
    return StructureMaterial.Wood;
  }

  private static bool IsDoorRecord(BuildRecord record)
    => ItemDatabase.Has(record.ItemId) && BuildKinds.IsDoor(BuildKinds.Of(ItemDatabase.Get(record.ItemId)));

  private static bool IsDoorwayRecord(BuildRecord record)
    => ItemDatabase.Has(record.ItemId) && BuildKinds.IsDoorway(BuildKinds.Of(ItemDatabase.Get(record.ItemId)));

  /// <summary>The frame a door of <paramref name="doorKind"/> at this spot would
  /// hang in: a fitting frame at the same position with a parallel yaw.</summary>
  public int? DoorwayAt(Vector3 position, float yaw,
    BuildKind doorKind = BuildKind.Door)
  {
    var buffer = new List<int>(16);
    _spatial.QueryRadius(position, 1.0f, buffer);
    for (var i = 0; i < buffer.Count; i++)
    {
      var id = buffer[i];
      if (!_records.TryGetValue(id, out var record) || !ItemDatabase.Has(record.ItemId)) continue;
      if (!BuildKinds.DoorFitsFrame(doorKind, BuildKinds.Of(ItemDatabase.Get(record.ItemId)))) continue;
      // The frame must sit within 5 cm. A near-zero |sin| of the yaw difference accepts both the
      // same facing and the reversed facing; a difference of π gives sin 0.
      if (record.Position.DistanceTo(position) <= 0.05f
          && Mathf.Abs(Mathf.Sin(record.Yaw - yaw)) < HangTolerance)
        return id;
    }
    return null;
  }

  /// <summary>The live door (or gate member) sitting in a doorway, if any.</summary>
  public int? DoorIn(int doorwayId)
  {
    if (!_records.TryGetValue(doorwayId, out var doorway)) return null;
    var buffer = new List<int>(16);
    _spatial.QueryRadius(doorway.Position, 1.0f, buffer);
    for (var i = 0; i < buffer.Count; i++)
    {
      var id = buffer[i];
      if (_records.TryGetValue(id, out var record) && IsDoorRecord(record)
          && record.Position.DistanceTo(doorway.Position) <= 0.05f)
        return id;
    }
    return null;
  }

  private float GroundAt(float x, float z)
  {
    var runtime = Session.Runtime ?? WorldRuntime.Current;
    return runtime is null ? float.NegativeInfinity : runtime.HeightAt(x, z);
  }

  /// <summary>Terrain changed in <paramref name="area"/>: re-solve the pieces that
  /// reach into it and settle any that came free.</summary>
  public void GroundChanged(Rect2 area)
  {
    if (_records.Count == 0) return;
    // The query adds a 4 m margin. Each hit is then kept only if the area, grown by the piece's
    // half footprint diagonal, holds its position. Example: a 4 × 2 footprint gives √20 / 2 ≈ 2.24
    // m.
    _spatial.QueryRect(area, 4f, _scratchIds);
    var changed = false;
    foreach (var id in _scratchIds)
    {
      if (!_records.TryGetValue(id, out var record) || !ItemDatabase.Has(record.ItemId)) continue;
      var size = ItemDatabase.Get(record.ItemId).WorldSize;
      var reach = new Vector2(size.X, size.Z).Length() * 0.5f;
      if (area.Grow(reach).HasPoint(new Vector2(record.Position.X, record.Position.Z)))
      {
        _dirtySupportSeeds.Add(id);
        changed = true;
      }
    }
    // Collapse is scheduled only when some piece was marked dirty.
    if (changed) ScheduleCollapse();
  }

  // ── Snapping ────────────────────────────────────────────────────────
  /// <summary>Where an aimed ghost lands: snapped to a socket of nearby
  /// structure, else laid on the grid.</summary>
  public bool Snap(
    ItemDefinition item, Vector3 aim, float fallbackYaw,
    out Vector3 position, out float yaw, BuildMode mode = BuildMode.Advanced)
  {
    PrepareSnapContext(aim, 6f, out var ids, out var records);

    if (BuildSnap.TrySnap(item, aim, ids, records, out var socket))
    {
      position = socket.Position;
      yaw = socket.Yaw;
      return true;
    }
    (position, yaw) = BuildSnap.OnGrid(
      aim, fallbackYaw, mode, (float)item.WorldSize.Y, GroundAt, BuildKinds.Of(item) != BuildKind.Block);
    return false;
  }

  /// <summary>Full placement decision through <see cref="BuildSnap"/>, with the
  /// nearby placed and settlement pieces as context.</summary>
  public BuildSnapResult ResolveSnap(
    ItemDefinition item, Vector3 aim, float desiredYaw,
    BuildMode mode, int snapPointIndex = -1, bool freePlace = false,
    bool preferClassicSocket = false)
  {
    PrepareSnapContext(aim, 6f, out var ids, out var records);

    return BuildSnap.ResolvePlacement(
      item, aim, desiredYaw, mode, ids, records, snapPointIndex, freePlace, preferClassicSocket, GroundAt);
  }

  /// <summary>Aim-ray snap-point pick through the same snap context.</summary>
  public bool TryFindAimedSnapPoint(
    Vector3 rayOrigin, Vector3 rayDirection, Vector3 reachOrigin,
    float maxReach, BuildKind candidate, out Vector3 snapPoint)
  {
    // The reach is widened by ClearGroundMaxHeight.
    PrepareSnapContext(reachOrigin, maxReach + ClearGroundMaxHeight, out var ids, out var records);
    return BuildSnap.TryFindSnapPointAlongRay(
      rayOrigin, rayDirection, reachOrigin, maxReach, candidate, ids, records,
      out snapPoint);
  }

  /// <summary>True when any placed piece stands on the building's footprint,
  /// widened by <paramref name="margin"/>.</summary>
  public bool HasPieceAt(SettlementBuilding building, float margin = 1.5f)
  {
    if (_records.Count == 0) return false;
    _spatial.QueryRadius(
      new Vector3(building.X, building.FloorY, building.Z),
      building.Reach + margin + 2f, _scratchTownQueryIds);
    for (var i = 0; i < _scratchTownQueryIds.Count; i++)
      if (_records.TryGetValue(_scratchTownQueryIds[i], out var r)
        && building.Covers((float)r.Position.X, (float)r.Position.Z, margin))
        return true;
    return false;
  }

  /// <summary>Collects the structure boxes of the placed pieces standing on the
  /// building's footprint, widened by <paramref name="margin"/>.</summary>
  public void CollectBoxesAt(SettlementBuilding building, List<StructureBox> into, float margin = 1.5f)
  {
    into.Clear();
    if (_boxes.Count == 0) return;
    _spatial.QueryRadius(
      new Vector3(building.X, building.FloorY, building.Z),
      building.Reach + margin + 2f, _scratchTownQueryIds);
    for (var i = 0; i < _scratchTownQueryIds.Count; i++)
    {
      var id = _scratchTownQueryIds[i];
      if (_boxes.TryGetValue(id, out var box)
        && _records.TryGetValue(id, out var record)
        && building.Covers((float)record.Position.X, (float)record.Position.Z, margin))
        into.Add(box);
    }
  }

  private void OnTownPieceChanged(long key, bool standing)
  {
    // An unknown town key changes nothing.
    if (_boxes.Count == 0 || !TownDamageField.TryPiece(key, out _, out var deriv, out _)) return;
    var at = new Vector3(deriv.X, deriv.Y, deriv.Z);
    _spatial.QueryRadius(at, 4.5f, _scratchTownQueryIds);
    var changed = false;
    foreach (var id in _scratchTownQueryIds)
      if (_boxes.ContainsKey(id))
      {
        _dirtySupportSeeds.Add(id);
        changed = true;
      }
    // Support seeds are marked dirty on every peer. Only a falling town piece on the authority
    // schedules a collapse.
    if (changed && !standing && IsAuthority) ScheduleCollapse();
  }

  private float TownSupportForBox(StructureBox candidate)
  {
    CollectTownBoxesNear(candidate.Base, 6f, _scratchTownBoxes);
    var support = 0f;
    for (var i = 0; i < _scratchTownBoxes.Count; i++)
    {
      var (box, strength) = _scratchTownBoxes[i];
      var transfer = StructureSolver.TransferSupport(candidate, box, strength);
      if (transfer > support) support = transfer;
    }
    return support;
  }

  private void CollectTownBoxesNear(
    Vector3 center, float radius, List<(StructureBox Box, float Support)> into)
  {
    into.Clear();
    if ((Session.Runtime ?? WorldRuntime.Current) is not { Field.Civil.BuildingsReady: true } runtime
        || runtime.Field.Civil is not { } civil) return;
    var towns = TownDamageField.Current;
    var cx = (float)center.X;
    var cz = (float)center.Z;
    // The 3 m margin matches the footprint test below, squared here for the distance check.
    var r2 = (radius + 3f) * (radius + 3f);
    foreach (var settlement in civil.Settlements)
    {
      var dx = settlement.X - cx;
      var dz = settlement.Z - cz;
      // A settlement is skipped when its centre lies more than its radius + query radius + 24 m
      // away.
      var reach = settlement.Radius + radius + 24f;
      if (dx * dx + dz * dz > reach * reach) continue;
      foreach (var building in civil.BuildingsOf(settlement))
      {
        if (!building.Covers(cx, cz, radius + 3f)) continue;
        for (var idx = 0; idx < building.Pieces.Length; idx++)
        {
          if (towns is not null && towns.IsDown(TownDamageField.Key(building.Id, idx))) continue;
          // Stoves and their flues are left out of support.
          var p = building.Pieces[idx];
          if (p.Piece is "stove" or "stovepipe" or "chimney_shaft") continue;
          if (!ItemDatabase.Has(p.Piece)) continue;
          var at = new Vector3(p.X, p.Y, p.Z);
          if (at.DistanceSquaredTo(center) > r2) continue;
          var definition = ItemDatabase.Get(p.Piece);
          var box = TownDamageField.BoxOf(p, definition);
          // A missing damage field, or a support of zero, counts as full strength 1.
          var support = towns?.SupportOfPiece(building.Id, idx) ?? 1f;
          if (support <= 0.001f) support = 1f;
          into.Add((box, support));
        }
      }
    }
  }

  private void PrepareSnapContext(
    Vector3 center, float radius,
    out IReadOnlyList<int> ids,
    out IReadOnlyDictionary<int, BuildRecord> records)
  {
    // The returned lists are either the shared scratch buffers or the live store. They are valid
    // only until the next query that reuses them.
    _spatial.QueryRadius(center, radius, _scratchIds);
    // With no settlement data ready, snapping sees only placed pieces.
    if ((Session.Runtime ?? WorldRuntime.Current) is not { Field.Civil.BuildingsReady: true } runtime
        || runtime.Field.Civil is not { } civil)
    {
      ids = _scratchIds;
      records = _records;
      return;
    }

    var cx = (float)center.X;
    var cz = (float)center.Z;
    var relevant = false;
    foreach (var settlement in civil.Settlements)
    {
      var dx = settlement.X - cx;
      var dz = settlement.Z - cz;
      var reach = settlement.Radius + radius + 24f;
      if (dx * dx + dz * dz <= reach * reach)
      {
        relevant = true;
        break;
      }
    }

    if (!relevant)
    {
      ids = _scratchIds;
      records = _records;
      return;
    }

    _scratchSnapIds.Clear();
    _scratchSnapRecords.Clear();
    // Real pieces are copied first, so the mixed context keeps them under their own ids.
    for (var i = 0; i < _scratchIds.Count; i++)
    {
      var id = _scratchIds[i];
      if (!_records.TryGetValue(id, out var record)) continue;
      _scratchSnapIds.Add(id);
      _scratchSnapRecords[id] = record;
    }

    var towns = TownDamageField.Current;
    var nearRadius = radius + ClearGroundMaxHeight;
    var r2 = nearRadius * nearRadius;
    // Settlement pieces get ids counting down from −1; the −1 check below tells whether any were
    // added.
    var virtualId = -1;
    foreach (var settlement in civil.Settlements)
    {
      var dx = settlement.X - cx;
      var dz = settlement.Z - cz;
      var reach = settlement.Radius + radius + 24f;
      if (dx * dx + dz * dz > reach * reach) continue;
      foreach (var building in civil.BuildingsOf(settlement))
      {
        if (!building.Covers(cx, cz, radius + 3f)) continue;
        for (var idx = 0; idx < building.Pieces.Length; idx++)
        {
          if (towns is not null && towns.IsDown(TownDamageField.Key(building.Id, idx))) continue;
          var p = building.Pieces[idx];
          if (p.Piece is "stove" or "stovepipe" or "chimney_shaft") continue;
          if (!ItemDatabase.Has(p.Piece)) continue;
          // Settlement pieces with a non-unit scale are left out of snapping.
          if (Mathf.Abs(p.ScaleX - 1f) > 0.05f
              || Mathf.Abs(p.ScaleY - 1f) > 0.05f
              || Mathf.Abs(p.ScaleZ - 1f) > 0.05f)
            continue;
          var at = new Vector3(p.X, p.Y, p.Z);
          if (at.DistanceSquaredTo(center) > r2) continue;
          var yaw = Mathf.Atan2(p.ForwardX, p.ForwardZ);
          var id = virtualId--;
          _scratchSnapIds.Add(id);
          // Settlement pieces enter the snap context with a fixed health of 100.
          _scratchSnapRecords[id] = new BuildRecord(p.Piece, at, yaw, 100f, false, 0);
        }
      }
    }

    // When no settlement piece qualified, the plain store is used and the scratch copy is ignored.
    if (virtualId == -1)
    {
      ids = _scratchIds;
      records = _records;
      return;
    }
    ids = _scratchSnapIds;
    records = _scratchSnapRecords;
  }
}
