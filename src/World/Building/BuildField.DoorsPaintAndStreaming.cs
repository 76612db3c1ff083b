using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.World.Building;

/// <summary>
/// The synchronized set of player-built pieces. Authority validates requests.
/// </summary>
public sealed partial class BuildField
{
    /// <summary>Closest piece to a point, or 0.</summary>
    public int NearestPieceId(Vector3 position, float radius)
    {
        // Distances are compared squared. With radius 3 the cap is 9, and anything farther is
        // ignored.
        float best = radius * radius;
        int bestId = 0;
        float bestDist = float.MaxValue;
        _spatial.QueryRadius(position, radius, _scratchIds);
        for (int i = 0; i < _scratchIds.Count; i++)
        {
            int id = _scratchIds[i];
            if (!_records.TryGetValue(id, out BuildRecord r)) continue;
            float d = (float)r.Position.DistanceSquaredTo(position);
            // A tie keeps the piece found first.
            if (d > best || d >= bestDist) continue;
            bestDist = d;
            bestId = id;
        }
        return bestId;
    }

    /// <summary>The nearest piece within the radius, or null.</summary>
    public BuildPiece NearestPiece(Vector3 position, float radius)
    {
        int id = NearestPieceId(position, radius);
        // An id of 0 means none was found, so only positive ids are looked up.
        return id > 0 ? Find(id) : null;
    }

    /// <summary>True when mobs travel past this piece: an open door, or an opening of any kind.</summary>
    public static bool LetsMobsBy(BuildRecord rec, BuildKind kind) =>
        (rec.Open && BuildKinds.IsDoor(kind)) || BuildKinds.IsOpening(kind);

    /// <summary>
    /// The piece that is in the way, which a door beats if one is there at all.
    /// </summary>
    public int NearestBlockingPieceId(Vector3 position, float radius)
    {
        float best = radius * radius;
        int bestId = 0;
        int nearestDoor = 0;
        float bestDist = float.MaxValue;
        float nearestDoorDist = float.MaxValue;
        _spatial.QueryRadius(position, radius, _scratchIds);
        for (int i = 0; i < _scratchIds.Count; i++)
        {
            int id = _scratchIds[i];
            if (!_records.TryGetValue(id, out BuildRecord r)) continue;
            if (!ItemDatabase.Has(r.ItemId)) continue;
            BuildKind kind = BuildKinds.Of(ItemDatabase.Get(r.ItemId));
            // Open doors and every opening are left out entirely, so neither this method nor the
            // door preference can return them.
            if (LetsMobsBy(r, kind)) continue;

            float d = (float)r.Position.DistanceSquaredTo(position);
            // The range test comes before the door bookkeeping, so a door outside the radius is
            // never preferred.
            if (d > best) continue;
            if (BuildKinds.IsDoor(kind) && d < nearestDoorDist)
            {
                nearestDoorDist = d;
                nearestDoor = id;
            }
            if (d >= bestDist) continue;
            bestDist = d;
            bestId = id;
        }
        // A blocking door inside the radius wins over any nearer blocking piece. Open doors never
        // reach here because the filter above drops them, so the winner is always a closed door.
        return nearestDoor > 0 ? nearestDoor : bestId;
    }

    /// <summary>Server: restores a damaged piece to full durability. A piece already at full health
    /// answers false.</summary>
    public bool ServerRepairPiece(int pieceId, long peer = 0)
    {
        if (!IsAuthority || !_records.TryGetValue(pieceId, out BuildRecord r)
            || !ItemDatabase.Has(r.ItemId)) return false;

        // A peer of 0 is an internal call and skips the claim check. Host requests come in as peer
        // 1 and are still checked.
        if (peer > 0)
        {
            var field = ClaimField.Current;
            if (field != null && !field.CanAct(r.Position, peer, out _)) return false;
        }

        var item = ItemDatabase.Get(r.ItemId);
        // A piece already at full durability changes nothing, sends nothing and grants no skill.
        if (r.Health >= item.Durability) return false;
        _records[pieceId] = r with { Health = item.Durability };
        ApplyLocalHealth(pieceId, r.ItemId, item.Durability);
        // CallLocal is false, so the host applies the change itself just above before it
        // broadcasts.
        Rpc(MethodName.PieceHealed, pieceId, item.Durability);
        Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Place,
            r.Position + Vector3.Up);
        if (peer > 0)
        {
            Session.Skills.Grant(peer, "construction", "repair", 1f);
            Session.OfficialStats?.PieceRepaired(peer);
        }
        return true;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PieceHealed(int pieceId, float newHealth)
    {
        // AnyPeer lets any peer invoke this, so only calls that come from the host are applied.
        if (!FromHost()) return;
        if (!_records.TryGetValue(pieceId, out BuildRecord r)) return;
        _records[pieceId] = r with { Health = newHealth };
        ApplyLocalHealth(pieceId, r.ItemId, newHealth);
        Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Place,
            r.Position + Vector3.Up);
    }

    private void ApplyLocalHealth(int pieceId, string itemId, float newHealth)
    {
        if (_pieces.TryGetValue(pieceId, out var inst)) inst.SetHealth(newHealth);
        else
        {
            // An unknown item falls back to a max of 100. A durability of 0 still gives a max of
            // 1.
            float max = ItemDatabase.Has(itemId) ? Mathf.Max(1f, ItemDatabase.Get(itemId).Durability) : 100f;
            _chunks?.UpdateHealth(pieceId, newHealth, max);
        }
    }

    /// <summary>The piece id within reach of a point. Same rule as <see cref="NearestPieceId"/>.</summary>
    public int PieceIdInReach(Vector3 from, float reach) => NearestPieceId(from, reach);

    // --- Paint (recoloring) -------------------------------------------------

    /// <summary>Server: paints one side of a paintable piece. A one-faced piece always takes the front.
    /// A swatch the piece's material cannot take is refused.</summary>
    public bool ServerPaintPiece(int pieceId, PaintSide side, int paintIndex, long peer = 0)
    {
        if (!IsAuthority || !_records.TryGetValue(pieceId, out BuildRecord r)
            || !ItemDatabase.Has(r.ItemId)) return false;

        if (peer > 0)
        {
            var field = ClaimField.Current;
            // Recoloring needs the right to act at the piece's place.
            if (field != null && !field.CanAct(r.Position, peer, out _)) return false;
        }

        var item = ItemDatabase.Get(r.ItemId);
        PaintMaterial material = PaintSurface.MaterialOf(item);
        if (material == PaintMaterial.None
            || (paintIndex != 0
                && PaintCatalog.At(paintIndex)?.Suits(material) != true)) return false;

        // A one-faced piece has one face: the wire value cannot claim a second one it does not have.
        if (!PaintSurface.IsTwoFaced(PaintSurface.ClassOf(item))) side = PaintSide.Front;

        ushort next = PaintSurface.With(r.Paint, side, paintIndex);
        // A request that leaves the paint unchanged returns false and sends nothing.
        if (next == r.Paint) return false;
        _records[pieceId] = r with { Paint = next };
        ApplyLocalPaint(pieceId, _records[pieceId]);
        // Paint travels as an int and is cast back to ushort on receipt.
        Rpc(MethodName.PiecePainted, pieceId, (int)next);
        return true;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PiecePainted(int pieceId, int paint)
    {
        if (!FromHost()) return;
        if (!_records.TryGetValue(pieceId, out BuildRecord r)) return;
        // This replaces any sample shown on the piece. The next preview call notices that the
        // committed colour changed and shows the sample again.
        _records[pieceId] = r with { Paint = (ushort)paint };
        ApplyLocalPaint(pieceId, _records[pieceId]);
    }

    /// <summary>Which piece is showing an unconfirmed colour sample. -1 when none is.</summary>
    public int PaintPreviewPiece => _paintPreview?.id ?? -1;

    /// <summary>A colour sample before it is confirmed: <paramref name="side"/> shows
    /// <paramref name="paintIndex"/> and the committed colour stays in the record.</summary>
    public void PreviewPaint(int pieceId, PaintSide side, int paintIndex)
    {
        if (!_records.TryGetValue(pieceId, out BuildRecord r) || !ItemDatabase.Has(r.ItemId))
        { ClearPaintPreview(); return; }
        if (!PaintSurface.IsTwoFaced(PaintSurface.ClassOf(ItemDatabase.Get(r.ItemId))))
            side = PaintSide.Front;
        ushort wanted = PaintSurface.With(r.Paint, side, paintIndex);

        // A repeat with the same piece, the same sample and the same committed colour does
        // nothing. If the committed colour changed underneath, for example through PiecePainted,
        // the sample is applied again on top.
        if (_paintPreview is { } p && p.id == pieceId && p.shown == wanted && p.committed == r.Paint)
            return;
        // Moving to another piece first puts that piece's committed colour back.
        if (_paintPreview is { } stale && stale.id != pieceId) ClearPaintPreview();
        _paintPreview = (pieceId, wanted, r.Paint);
        // Only the visual gets the sample. The record keeps the committed paint, so the confirm
        // and undo paths read the real value.
        ApplyLocalPaint(pieceId, r with { Paint = wanted });
    }

    public bool TryGetShownPaintData(int pieceId, out Color data)
    {
        data = default;
        return _chunks?.TryGetPaintData(pieceId, out data) == true;
    }

    /// <summary>Withdraws the sample without confirming: the committed colour comes back.</summary>
    public void ClearPaintPreview()
    {
        if (_paintPreview is not { } p) return;
        _paintPreview = null;
        // If the piece is gone there is nothing to restore.
        if (_records.TryGetValue(p.id, out BuildRecord r)) ApplyLocalPaint(p.id, r);
    }

    /// <summary>A preview shows only here; everything else goes through <see cref="_records"/> and so
    /// cannot mistake a sample for the committed colour.</summary>
    private void ApplyLocalPaint(int pieceId, BuildRecord record)
    {
        if (_pieces.TryGetValue(pieceId, out var inst)) inst.SetPaint(record.Paint, record.Yaw);
        else _chunks?.UpdatePaint(pieceId, record);
    }

    public bool IsPointRoofed(Vector3 point)
    {
        _scratchIds.Clear();
        // Cover is searched within a fixed 4.5 units of the point.
        _spatial.QueryRadius(point, 4.5f, _scratchIds);
        float x = (float)point.X, eyeY = (float)point.Y, z = (float)point.Z;
        foreach (int id in _scratchIds)
        {
            if (!_records.TryGetValue(id, out BuildRecord record)
                || BuildingShelter.CoverOf(record) is not { } cover) continue;
            if (BuildingShelter.Covers(cover, x, eyeY, z, 0.05f)) return true;
        }
        return false;
    }

    public void RequestToggleDoor(int pieceId)
    {
        // The host acts as peer 1, so its own claims still apply.
        if (IsAuthority) ServerToggleDoor(pieceId, 1L);
        else RpcId(1, MethodName.SubmitToggleDoor, pieceId);
    }

    /// <summary>Flips an owned door's open state. Returns the new state if it applied.</summary>
    public bool ServerToggleDoor(int pieceId, long peer = 0)
    {
        if (!IsAuthority || !_records.TryGetValue(pieceId, out BuildRecord r) || !IsDoorRecord(r))
            return false;
        if (peer > 0)
        {
            ClaimField field = ClaimField.Current;
            if (field != null && !field.CanAct(r.Position, peer, out _)) return false;
        }

        bool newOpen = !r.Open;
        _records[pieceId] = r with { Open = newOpen };
        if (_pieces.TryGetValue(pieceId, out BuildPiece inst)) inst.SetOpen(newOpen);
        Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Place,
            r.Position + Vector3.Up);
        Rpc(MethodName.DoorSwung, pieceId, newOpen);
        // The result is the new open state, so a close that applied also returns false.
        return newOpen;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitToggleDoor(int pieceId)
    {
        if (!IsAuthority || !_records.TryGetValue(pieceId, out BuildRecord r)) return;
        long sender = Multiplayer.GetRemoteSenderId();
        if (Session.Bodies.TryGetValue(sender, out Node3D body)
            && body.GlobalPosition.DistanceSquaredTo(r.Position) > DoorReach * DoorReach) return;
        ServerToggleDoor(pieceId, sender);
    }

    /// <summary>Whether a settlement door is open. Shared world object, shared state.</summary>
    public bool IsSettlementDoorOpen(long doorId) => _openSettlementDoors.Contains(doorId);

    /// <summary>Doors currently open, as their door ids.</summary>
    public IReadOnlyCollection<long> OpenSettlementDoors => _openSettlementDoors;

    public void RequestToggleSettlementDoor(long doorId)
    {
        if (IsAuthority) ServerToggleSettlementDoor(doorId, 1L);
        else RpcId(1, MethodName.SubmitToggleSettlementDoor, doorId);
    }

    /// <summary>Flips a settlement door's open state if the one who asked may act where it stands.
    /// Returns whether it applied.</summary>
    public bool ServerToggleSettlementDoor(long doorId, long peer = 0)
    {
        if (!IsAuthority) return false;
        var runtime = Session.Runtime;
        if (runtime == null) return false;
        if (SettlementDoor.PositionOf(runtime.Field.Civil, doorId) is not { } at) return false;
        if (peer > 0)
        {
            var field = ClaimField.Current;
            if (field != null && !field.CanAct(at, peer, out _)) return false;
        }

        // HashSet.Add returns false when the id is already there, which means the door was open.
        // The single call both tests the state and flips it to open, and the Remove handles the
        // close.
        bool open = _openSettlementDoors.Add(doorId);
        if (!open) _openSettlementDoors.Remove(doorId);
        // The last argument is false for a live change. The replay passes true.
        SettlementDoorChanged?.Invoke(doorId, open, false);
        Rpc(MethodName.SettlementDoorSwung, doorId, open);
        return true;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitToggleSettlementDoor(long doorId)
    {
        if (!IsAuthority) return;
        var runtime = Session.Runtime;
        if (runtime == null) return;
        if (SettlementDoor.PositionOf(runtime.Field.Civil, doorId) is not { } at) return;
        long sender = Multiplayer.GetRemoteSenderId();
        if (Session.Bodies.TryGetValue(sender, out Node3D body)
            && body.GlobalPosition.DistanceSquaredTo(at) > DoorReach * DoorReach) return;
        ServerToggleSettlementDoor(doorId, sender);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SettlementDoorSwung(long doorId, bool open)
    {
        if (!FromHost()) return;
        if (open) _openSettlementDoors.Add(doorId); else _openSettlementDoors.Remove(doorId);
        SettlementDoorChanged?.Invoke(doorId, open, false);
    }

    /// <summary>Every open settlement door in one packet from the host.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SettlementDoorsReplay(long[] doorIds)
    {
        if (!FromHost()) return;
        foreach (long doorId in doorIds)
        {
            // The replay only adds. A door that is open locally but absent from the array stays
            // open.
            _openSettlementDoors.Add(doorId);
            SettlementDoorChanged?.Invoke(doorId, true, true);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DoorSwung(int pieceId, bool open)
    {
        if (!FromHost()) return;
        if (!_records.TryGetValue(pieceId, out BuildRecord r)) return;
        _records[pieceId] = r with { Open = open };
        if (_pieces.TryGetValue(pieceId, out BuildPiece inst))
        {
            inst.SetOpen(open);
            Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Place,
                inst.Position + Vector3.Up);
        }
    }

    // --- Raid damage -------------------------------------------------------

    /// <summary>Anyone's blow; the host decides whether it was anyone's right to land it.</summary>
    public void RequestDamagePiece(int pieceId, float damage)
    {
        // The host applies its own blow directly as peer 1.
        if (IsAuthority) ServerDamagePiece(pieceId, damage, 1L);
        else RpcId(1, MethodName.SubmitDamagePiece, pieceId, damage);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDamagePiece(int pieceId, float damage)
    {
        if (IsAuthority) ServerDamagePiece(pieceId, damage, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PieceDamaged(int pieceId, float newHealth)
    {
        if (!FromHost()) return;
        if (!_records.TryGetValue(pieceId, out BuildRecord r)) return;
        _records[pieceId] = r with { Health = newHealth };
        ApplyLocalHealth(pieceId, r.ItemId, newHealth);
        Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.PieceHit,
            r.Position + Vector3.Up);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PieceDestroyed(int pieceId)
    {
        if (FromHost()) RemoveLocal(pieceId);
    }

    private void RemoveLocal(int pieceId)
    {
        bool recordRemoved = _records.Remove(pieceId, out BuildRecord destroyedRecord);
        if (recordRemoved)
        {
            // Destruction is the strongest support subtraction. Its neighbourhood is woken
            // regardless of item kind; exact attachment predicates then decide which pieces stand.
            _spatial.QueryNeighborCells(destroyedRecord.Position, 2, _scratchIds);
            for (int i = 0; i < _scratchIds.Count; i++)
            {
                int neighbor = _scratchIds[i];
                if (neighbor != pieceId && _boxes.ContainsKey(neighbor))
                    _dirtySupportSeeds.Add(neighbor);
            }
            UnindexRecord(pieceId, destroyedRecord);
            // Bumping RecordsVersion marks the record set as changed.
            RecordsVersion++;
            TownDamageField.Current?.OnPlayerBuildChanged(destroyedRecord.Position);
            SpillChest(pieceId, destroyedRecord.Position);
            // Fire and claim follow-ups run only on the host.
            if (IsAuthority)
            {
                // Fires that targeted this piece lose their target.
                Zalteno.Core.World.Fx.FireField.Current?.ServerTargetGone(
                    Zalteno.Core.World.Fx.FireTargetKind.BuildPiece, pieceId);
                if (ClaimField.IsTotem(destroyedRecord.ItemId))
                    ClaimField.Current?.ServerRemoveTotem(pieceId);
                else if (ItemDatabase.Has(destroyedRecord.ItemId)
                    && ItemDatabase.Get(destroyedRecord.ItemId).IsSolarPanel)
                    ClaimField.Current?.ServerSolarPanelRemoved(pieceId);
            }
        }

        // Dropping any queued spawn stops a later pass from trying to build this piece.
        _pendingSpawns.Remove(pieceId);
        bool hadMesh = false;
        if (_pieces.Remove(pieceId, out BuildPiece inst))
        {
            hadMesh = true;
            inst.QueueFree();
        }
        else if (_chunks != null && _chunks.RemovePiece(pieceId, destroyedRecord.Position))
            hadMesh = true;

        // Only an actually-removed piece can be a ground-change source.
        if (hadMesh && recordRemoved)
        {
            RegrowGround(pieceId);
            Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.PieceBreak,
                destroyedRecord.Position + Vector3.Up);
            if (ItemDatabase.Has(destroyedRecord.ItemId))
                Zalteno.Core.World.Fx.DebrisFX.BreakItem(
                    ItemDatabase.Get(destroyedRecord.ItemId), destroyedRecord.Position, destroyedRecord.Yaw);
        }
        if (recordRemoved)
            RefreshShelterAround(pieceId, destroyedRecord, removed: true);
    }

    private List<Vector3> GetFoci()
    {
        _scratchFoci.Clear();
        if (Target != null && GodotObject.IsInstanceValid(Target))
        {
            _scratchFoci.Add(Target.GlobalPosition);
            // A client streams only around its own target. The host adds every valid body in the
            // tree, and a client with no valid target falls back to all bodies too.
            if (!IsAuthority) return _scratchFoci;
        }
        foreach (var body in Session.Bodies.Values)
            if (body != Target && GodotObject.IsInstanceValid(body) && body.IsInsideTree())
                _scratchFoci.Add(body.GlobalPosition);
        return _scratchFoci;
    }

    private bool FociMoved(List<Vector3> foci)
    {
        if (foci.Count != _streamedFoci.Count) return true;
        for (int i = 0; i < foci.Count; i++)
            if (foci[i].DistanceSquaredTo(_streamedFoci[i]) >= RestreamDistance * RestreamDistance) return true;
        return false;
    }

    private bool ShouldBeStreamedIn(Vector3 position)
    {
        List<Vector3> foci = GetFoci();
        // With no focus at all, everything counts as in range.
        if (foci.Count == 0) return true;

        float maxSq = 240f * 240f;
        foreach (Vector3 focus in foci)
            if (position.DistanceSquaredTo(focus) <= maxSq) return true;
        return false;
    }

    private static float HorizontalDistSq(Vector3 a, Vector3 b)
    {
        float dx = (float)(a.X - b.X), dz = (float)(a.Z - b.Z);
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Reconciles streamed state against the current foci: evicts pieces and chunks past their keep
    /// ranges and queues what has come back into range, nearest first.
    /// </summary>
    private void Restream(List<Vector3> foci)
    {
        if (foci.Count == 0) return;
        // Keep ranges sit 40 units beyond the ranges that bring things back: dynamic pieces spawn
        // within 240 and static pieces stay to 280; chunks queue within 263 and stay to 303. A
        // focus moving near the edge therefore does not make content flicker in and out.
        const float StaticPieceKeepRangeSq = StreamOutRadius * StreamOutRadius;
        const float DynamicPieceKeepRangeSq = StreamInRadius * StreamInRadius;
        const float ChunkKeepRangeSq = 303f * 303f;
        const float ChunkQueueRangeSq = 263f * 263f;

        // --- Build pieces: keep-alive radius --------------------------------
        _scratchEvict.Clear();
        foreach (var (id, inst) in _pieces)
        {
            // A piece that is collapsing is never evicted mid-collapse.
            if (_collapsing.ContainsKey(id)) continue;
            bool keep = false;
            foreach (Vector3 focus in foci)
                if (inst.Position.DistanceSquaredTo(focus) <= StaticPieceKeepRangeSq) { keep = true; break; }
            if (!keep) _scratchEvict.Add(id);
        }

        foreach (int id in _scratchEvict)
        {
            if (!_pieces.Remove(id, out BuildPiece inst)) continue;
            if (_records.TryGetValue(id, out BuildRecord record))
                _records[id] = record with { Health = inst.Health, Open = inst.IsOpen };
            RegrowGround(id);
            Zalteno.Core.World.Streaming.StreamFade.OutAndFree(inst);
        }

        // --- Chunk batches past the far threshold ---------------------------
        BuildChunkRenderer renderer = EnsureChunkRenderer();
        _scratchEvictChunks.Clear();
        foreach (Vector2I chunk in renderer.ActiveChunks)
        {
            Vector3 origin = BuildChunkRenderer.ChunkOrigin(chunk);
            bool keep = false;
            foreach (Vector3 focus in foci)
                if (HorizontalDistSq(origin, focus) <= ChunkKeepRangeSq) { keep = true; break; }
            if (!keep) _scratchEvictChunks.Add(chunk);
        }
        foreach (Vector2I chunk in _scratchEvictChunks) EvictStaticChunk(chunk);

        // --- Streamed-out static chunks (possibly no renderer at all) -------
        _pendingChunks.Clear();
        foreach (Vector2I chunk in _staticByChunk.Keys)
        {
            if (renderer.HasChunk(chunk)) continue;
            Vector3 origin = BuildChunkRenderer.ChunkOrigin(chunk);
            foreach (Vector3 focus in foci)
                if (HorizontalDistSq(origin, focus) <= ChunkQueueRangeSq) { _pendingChunks.Add(chunk); break; }
        }

        // --- Node-backed dynamic pieces streamed out ------------------------
        _pendingSpawns.Clear();
        foreach (int id in _dynamicIds)
        {
            if (_pieces.ContainsKey(id) || !_records.TryGetValue(id, out BuildRecord record)) continue;
            foreach (Vector3 focus in foci)
                if (record.Position.DistanceSquaredTo(focus) <= DynamicPieceKeepRangeSq)
                { _pendingSpawns.Add(id); break; }
        }

        // Order the fresh queues so the work that is seen first is done first, across frames.
        Vector3 primary = foci[0];
        if (_pendingChunks.Count > 1)
            _pendingChunks.Sort((a, b) => HorizontalDistSq(BuildChunkRenderer.ChunkOrigin(a), primary)
                .CompareTo(HorizontalDistSq(BuildChunkRenderer.ChunkOrigin(b), primary)));
        if (_pendingSpawns.Count > 1)
            _pendingSpawns.Sort((a, b) =>
            {
                // The ids were just taken from _records in this pass, so the indexer finds them.
                Vector3 pa = _records[a].Position, pb = _records[b].Position;
                return pa.DistanceSquaredTo(primary).CompareTo(pb.DistanceSquaredTo(primary));
            });
    }

    /// <summary>
    /// Brings streamed-out content back a few per frame within the frame budget: static chunks first,
    /// then node-backed pieces.
    /// </summary>
    private void ProcessPendingSpawns()
    {
        if (_pendingChunks.Count == 0 && _pendingSpawns.Count == 0) return;
        long budget = Zalteno.Core.World.Streaming.StreamBudget.Allowance(SpawnBudgetUsec);
        if (budget <= 0L) return; // no budget left this frame
        ulong start = Time.GetTicksUsec();

        // Chunk warming goes first; node-backed pieces take whatever budget is left.
        for (int i = Mathf.Min(MaxChunksPerFrame, _pendingChunks.Count); i > 0; i--)
        {
            Vector2I key = _pendingChunks[0];
            _pendingChunks.RemoveAt(0);
            StreamInStaticChunk(key);
            if (Time.GetTicksUsec() - start >= (ulong)budget) break;
        }

        // Pieces get only the time the chunks left over.
        if (Time.GetTicksUsec() - start < (ulong)budget)
            for (int i = Mathf.Min(MaxSpawnsPerFrame, _pendingSpawns.Count); i > 0; i--)
            {
                int id = _pendingSpawns[0];
                _pendingSpawns.RemoveAt(0);
                if (_records.TryGetValue(id, out BuildRecord record) && !_pieces.ContainsKey(id))
                {
                    BuildPiece inst = SpawnActiveDynamicPiece(id, record);
                    if (inst != null) Zalteno.Core.World.Streaming.StreamFade.In(inst);
                }
                if (Time.GetTicksUsec() - start >= (ulong)budget) break;
            }
        // The actual time used is charged, and it may exceed the allowance.
        Zalteno.Core.World.Streaming.StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    /// <summary>
    /// Builds whatever is pending near a point now, ahead of the frame budget.
    /// </summary>
    public void FlushPendingSpawnsNear(Vector3 position, float radius = 100f)
    {
        // The radius is widened by ChunkHalfDiag because the distance is taken to the chunk
        // origin, not to the nearest member. For example, radius 100 with a half diagonal of 20
        // reaches 120.
        float chunkSq = (radius + ChunkHalfDiag) * (radius + ChunkHalfDiag);
        // Walking backwards keeps RemoveAt from skipping the next entry.
        for (int i = _pendingChunks.Count - 1; i >= 0; i--)
        {
            Vector2I key = _pendingChunks[i];
            if (HorizontalDistSq(BuildChunkRenderer.ChunkOrigin(key), position) > chunkSq) continue;
            _pendingChunks.RemoveAt(i);
            StreamInStaticChunk(key);
        }

        float radiusSq = radius * radius;
        // Close pieces build now; the rest wait their turn in the frame budget.
        for (int i = _pendingSpawns.Count - 1; i >= 0; i--)
        {
            int id = _pendingSpawns[i];
            if (!_records.TryGetValue(id, out BuildRecord record)) continue;
            if (record.Position.DistanceSquaredTo(position) > radiusSq) continue;
            _pendingSpawns.RemoveAt(i);
            // Unlike the budgeted path, pieces built here get no fade-in.
            SpawnActiveDynamicPiece(id, record);
        }
    }

    /// <summary>
    /// Streams a static chunk's members back as one batch, with one foliage refresh for the ground they clear.
    /// </summary>
    private void StreamInStaticChunk(Vector2I key)
    {
        BuildChunkRenderer renderer = EnsureChunkRenderer();
        // The chunk may already have been restored by an earlier flush or pass.
        if (renderer.HasChunk(key)) return; // restored by the time we got here
        if (!_staticByChunk.TryGetValue(key, out var members) || members.Count == 0) return;

        List<(int id, BuildRecord record, float startOpacity)> items = new(members.Count);
        Rect2? restoredGround = null;
        bool headlessServer = Zalteno.Core.App.LaunchOptions.Headless;
        foreach (int id in members)
        {
            if (!_records.TryGetValue(id, out BuildRecord record)) continue;
            if (!ItemDatabase.Has(record.ItemId)) continue;
            // A sheltered member starts at zero opacity; a headless server skips the check.
            float startOpacity = headlessServer ? 1f
                : IsPieceSheltered(id, record) ? 0f : 1f;
            items.Add((id, record, startOpacity));
            if (ShouldClearGround(record))
            {
                Rect2 c = FoliageClearings.Add(id, record.Position,
                    ItemDatabase.Get(record.ItemId).WorldSize, record.Yaw);
                // Clearings are merged into one rect so the foliage is refreshed once per chunk.
                restoredGround = restoredGround is { } rr ? rr.Merge(c) : c;
            }
        }
        renderer.StreamInChunk(key, items);
        if (restoredGround is { } area) WorldRuntime.Current?.InvalidateFoliage(area);
    }

    /// <summary>
    /// Evicts a static chunk's batch and gives the ground its members cleared back to foliage.
    /// </summary>
    private void EvictStaticChunk(Vector2I key)
    {
        // The batch is evicted, but its members stay listed in _staticByChunk so the chunk can
        // stream back in.
        _chunks?.EvictChunk(key);
        if (!_staticByChunk.TryGetValue(key, out var members)) return;
        Rect2? restoredGround = null;
        foreach (int id in members)
            if (FoliageClearings.Remove(id) is { } c)
                restoredGround = restoredGround is { } rr ? rr.Merge(c) : c;
        if (restoredGround is { } area) WorldRuntime.Current?.InvalidateFoliage(area);
    }
}
