using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Placed building pieces — id-keyed records so the save file can read (and edit) them
/// as readable text. Every peer holds the full record dictionary; <see cref="RefreshVisibility"/>
/// turns on a renderer only inside the local view distance.
/// <para><see cref="BuildField"/> is a thin node over four helpers (architecture.md §10):
/// <see cref="BuildBatchCodec"/> (the batch payload), <see cref="BuildingShelter"/> (cover & room
/// math), <see cref="BuildChunkRenderer"/> (the 16 m shard renderers) and <see cref="StructureSolver"/>
/// (integrity physics — host-authoritative, run only from the <see cref="Rpcs"/> partial).</para>
/// </summary>
public sealed partial class BuildField : Node
{
    /// <summary>Both peers: spawn a dynamic piece's own node now (or return the live one).</summary>
    private BuildPiece? SpawnActiveDynamicPiece(int pieceId, BuildRecord record)
    {
        // A second call for the same id returns the live node, so spawning is idempotent.
        if (_pieces.TryGetValue(pieceId, out BuildPiece? existing))
            return existing;
        if (!ItemDatabase.Has(record.ItemId))
            return null;

        BuildPiece piece = BuildPiece.Create(pieceId, ItemDatabase.Get(record.ItemId),
            record.Position, record.Yaw, record.Health);
        // A door saved open comes back open, silently.
        if (record.Open) piece.SetOpen(open: true, immediate: true);
        // The piece must be in _pieces before FitDoorFrame and RefreshShelterAround run. Both look
        // it up there: the leaf to fit, and the node to take its exposure.
        _pieces[pieceId] = piece;
        AddChild(piece);
        if (record.Paint != 0) piece.SetPaint(record.Paint, record.Yaw);
        ClearGround(pieceId, record);
        FitDoorFrame(pieceId, record);
        RefreshShelterAround(pieceId, record, removed: false);
        return piece;
    }

    /// <summary>
    /// True when a piece sits on or close above the natural ground, so the ground under it is cleared.
    /// </summary>
    public static bool ShouldClearGroundAt(float pieceY, float groundY)
    {
        // The bound is inclusive; a piece exactly ClearGroundMaxHeight above the ground still
        // clears it.
        return pieceY <= groundY + ClearGroundMaxHeight;
    }

    private static bool ShouldClearGround(BuildRecord record)

    {
        WorldRuntime? runtime = WorldRuntime.Current;
        // With no world runtime there is no height to test against, so the ground is always
        // cleared.
        return runtime == null ||
               ShouldClearGroundAt((float)record.Position.Y,
                   runtime.HeightAt((float)record.Position.X, (float)record.Position.Z));
    }

    /// <summary>Both peers: a placed piece's footprint swallows the pines/grass/flowers under it.</summary>
    private static void ClearGround(int pieceId, BuildRecord record)
    {
        if (!ItemDatabase.Has(record.ItemId) || !ShouldClearGround(record))
            return;
        Vector3 size = ItemDatabase.Get(record.ItemId).WorldSize;
        // The fire-pit clears a wider patch than its little box.
        if (record.ItemId == "campfire")
            size = new Vector3(Mathf.Max((float)size.X, 2.8f), size.Y, Mathf.Max((float)size.Z, 2.8f));
        Rect2 rect = FoliageClearings.Add(pieceId, record.Position, size, record.Yaw);
        // The foliage inside the cleared rectangle must be rebuilt, or the plants stay drawn.
        WorldRuntime.Current?.InvalidateFoliage(rect);
    }

    /// <summary>Both peers: a removed (or collapsed) piece lets its ground grow back.</summary>
    private static void RegrowGround(int pieceId)
    {
        if (FoliageClearings.Remove(pieceId) is { } ground)
            WorldRuntime.Current?.InvalidateFoliage(ground);
    }

    // --- networking -------------------------------------------------------

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnPiece(int pieceId, string itemId, Vector3 position, float yaw, float health,
        bool fresh, bool open)
    {
        if (!FromHost() || !ItemDatabase.Has(itemId)) return;
        var record = new BuildRecord(itemId, position, yaw, health, open);
        IndexRecord(pieceId, record);
        // Keeps _nextId past every id the host has used; piece 41 makes it at least 42.
        _nextId = Mathf.Max(_nextId, pieceId + 1);
        RecordsVersion++;
        // Unless a full solve is pending, settle this piece's support from its neighbours.
        // Doors are left out.
        if (!_fullSolveNeeded && !BuildKinds.IsDoor(BuildKinds.Of(ItemDatabase.Get(itemId))))
        {
            _spatial.QueryRadius(position, 6f, _scratchIds);
            float support = StructureSolver.SupportForLocal(_boxes[pieceId], _scratchIds,
                _boxes, _supports, GroundAt);
            StructureSolver.PropagateIncrease(pieceId, support, _spatial, _boxes, _supports);
        }

        // A fresh build is always rendered, even outside the streamed area, so its placement is
        // seen at once.
        if (fresh || ShouldBeStreamedIn(position))
            Place(pieceId, record, fresh);
        // Only a fresh build is announced.
        if (fresh)
            PieceSpawned?.Invoke(itemId, position);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnPiecesBatch(byte[] payload)
    {
        if (!FromHost())
            return;
        // Batch pieces are only indexed here, not rendered.
        var entries = BuildBatchCodec.Unpack(payload);
        if (entries.Count == 0)
            return;
        for (int i = 0; i < entries.Count; i++)
        {
            int pieceId = entries[i].Sequence;
            BuildRecord record = entries[i].Record;
            if (!ItemDatabase.Has(record.ItemId))
                continue;
            IndexRecord(pieceId, record);
            _nextId = Mathf.Max(_nextId, pieceId + 1);
        }
        // Support for the whole batch is left to one full solve rather than per-piece propagation.
        _fullSolveNeeded = true;
        RecordsVersion++;
        _streamedFoci.Clear();
    }

    /// <summary>Both peers: build a piece's renderers — its own node, or its chunk's MultiMesh instance.</summary>
    private void Place(int pieceId, BuildRecord record, bool fresh = false)
    {
        if (!ItemDatabase.Has(record.ItemId))
            return;
        ItemDefinition item = ItemDatabase.Get(record.ItemId);
        bool chunkDirty = false;

        if (IsDynamicPiece(item))
        {
            if (!_pieces.ContainsKey(pieceId))
            {
                BuildPiece piece = BuildPiece.Create(pieceId, item, record.Position, record.Yaw, record.Health);
                // A door saved open streams in open.
                if (record.Open) piece.SetOpen(open: true, immediate: true);
                _pieces[pieceId] = piece;
                AddChild(piece);
                // A repainted piece comes back in its colour.
                if (record.Paint != 0) piece.SetPaint(record.Paint, record.Yaw);
                ClearGround(pieceId, record);
            }
        }
        else
        {
            BuildChunkRenderer chunks = EnsureChunkRenderer();
            if (!chunks.HasPiece(pieceId))
            {
                // Headless runs skip the shelter query and treat every piece as exposed.
                float exposure = LaunchOptions.Headless
                    ? 1f
                    : IsPieceSheltered(pieceId, record) ? 0f : 1f;
                chunks.AddPiece(pieceId, record, exposure);
                ClearGround(pieceId, record);
                chunkDirty = true;
            }
        }

        FitDoorFrame(pieceId, record);
        // A chunk piece added just now already got its exposure in AddPiece, so only its
        // neighbours are re-graded.
        RefreshShelterAround(pieceId, record, removed: false, skipSelf: chunkDirty);
        _nextId = Mathf.Max(_nextId, pieceId + 1);
        if (fresh)
            Sfx.Play(SfxCue.Place, record.Position);
    }

    /// <summary>Sync a door leaf's panel to its frame (pole/lintel), or a frame to the leaf in its gap.</summary>
    private void FitDoorFrame(int pieceId, BuildRecord record)
    {
        if (!ItemDatabase.Has(record.ItemId))
            return;
        BuildKind kind = BuildKinds.Of(ItemDatabase.Get(record.ItemId));
        if (BuildKinds.IsDoor(kind) && _pieces.TryGetValue(pieceId, out BuildPiece? leaf))
        {
            if (DoorwayAt(record.Position, record.Yaw, kind) is { } frameId &&
                _records.TryGetValue(frameId, out BuildRecord frame) && ItemDatabase.Has(frame.ItemId))
            {
                // The leaf takes the frame's depth (WorldSize.Z) so the panel fits the gap.
                leaf.FitDoorFrame((float)ItemDatabase.Get(frame.ItemId).WorldSize.Z);
            }
        }
        else if (BuildKinds.IsDoorway(kind))
        {
            // A frame placed after its door refits the leaf already standing in it.
            if (DoorIn(pieceId) is { } leafId && _pieces.TryGetValue(leafId, out BuildPiece? live))
                live.FitDoorFrame((float)ItemDatabase.Get(record.ItemId).WorldSize.Z);
        }
    }

    /// <summary>Both peers: re-grade the weather shelter of a changed piece and of the pieces below it.</summary>
    private void RefreshShelterAround(int changedId, BuildRecord changed, bool removed, bool skipSelf = false)
    {
        // Headless peers render nothing, so no shelter is graded.
        if (LaunchOptions.Headless) return;
        if (!removed && !skipSelf)
        {
            float exposure = IsPieceSheltered(changedId, changed) ? 0f : 1f;
            SetPieceWeatherExposure(changedId, exposure);
        }
        // A non-cover piece cannot shelter anything, so only its own exposure was updated.
        if (!BuildingShelter.IsCoverPiece(changed.ItemId))
            return; // a small part (chest, door) changes openings, not who is sheltered
        var nearby = new List<int>(24);
        _spatial.QueryRadius(changed.Position, 4.5f, nearby);
        foreach (int pieceId in nearby)
        {
            if (pieceId == changedId || !_records.TryGetValue(pieceId, out BuildRecord record))
                continue;
            // A piece at the same height or above cannot be under this cover.
            if (record.Position.Y >= changed.Position.Y)
                continue; // only pieces below the changed one can be sheltered by it
            float dx = (float)(record.Position.X - changed.Position.X);
            float dz = (float)(record.Position.Z - changed.Position.Z);
            // Only the horizontal 4.5 m circle counts; a piece the query returned but farther out
            // sideways is skipped.
            if (dx * dx + dz * dz > 4.5f * 4.5f)
                continue;
            SetPieceWeatherExposure(pieceId, IsPieceSheltered(pieceId, record)
                ? 0f : 1f);
        }
    }

    /// <summary>Update one piece's weather shelter — a C# node, or its chunk <c>MultiMesh</c> instance.</summary>
    private void SetPieceWeatherExposure(int pieceId, float exposure)
    {
        // A freed node falls through to the chunk path.
        if (_pieces.TryGetValue(pieceId, out BuildPiece? piece) && GodotObject.IsInstanceValid(piece))
        {
            piece.SetWeatherExposure(exposure);
            return;
        }
        // Otherwise it is a chunk-batched piece.
        _chunks?.UpdateExposure(pieceId, exposure);
    }

    /// <summary>Sheltered by nearby placed pieces, or standing inside an intact settlement building.</summary>
    private bool IsPieceSheltered(int pieceId, BuildRecord record)
    {
        var nearby = new List<int>(24);
        _spatial.QueryRadius(record.Position, 4.5f, nearby);
        if (BuildingShelter.IsRecordSheltered(pieceId, record, nearby, _records))
            return true;
        return IsIntactSettlement();
        bool IsIntactSettlement()
        {
            WorldRuntime? runtime = WorldRuntime.Current;
            // Settlement shelter applies only once the civil buildings are ready; before that a
            // piece is sheltered only by placed pieces.
            if (runtime?.Field is not { Civil.BuildingsReady: true })
                return false;
            float px = (float)record.Position.X;
            float py = (float)record.Position.Y;
            float pz = (float)record.Position.Z;
            TownDamageField? damage = TownDamageField.Current;
            foreach (Settlement s in runtime.Field.Civil.Settlements)
            {
                float dx = s.X - px;
                float dz = s.Z - pz;
                // 20 m beyond the settlement radius is still searched, so edge buildings are not
                // missed.
                float r = s.Radius + 20f;
                if (dx * dx + dz * dz > r * r)
                    continue;
                foreach (SettlementBuilding b in runtime.Field.Civil.BuildingsOf(s))
                {
                    // A building part shelters only while not down in the damage field; with no
                    // damage field, every part counts.
                    if (BuildingShelter.IsPointSheltered(b, px, py, pz,
                            part => damage == null || !damage.IsDown(TownDamageField.Key(b.Id, part))))
                        return true;
                }
            }
            return false;
        }
    }

    /// <summary>Was this from our server, not a peer cheating?</summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
    public static bool IsBattery(ItemStack stack) => stack.Definition.Tags.Contains(BatteryTag);

    /// <summary>Charges the batteries in a panel's store, in slot order; whether any took charge.</summary>
    public static bool ChargePanel(Inventory items, double sunHours, double hoursToFull)
    {
        Span<int> slots = stackalloc int[items.Size];
        Span<float> cells = stackalloc float[items.Size];
        int n = BatteryCells(items, slots, cells);
        bool changed = SolarCharging.Charge(cells[..n], sunHours, hoursToFull);
        if (changed) StoreCells(items, slots[..n], cells[..n]);
        return changed;
    }

    /// <summary>Splits a panel's sun between its own batteries and the cabled totem's slots (null = empty
    /// slot); which of the two took charge.</summary>
    public static (bool Panel, bool Totem) ChargePanelAndTotem(Inventory items, float?[] totem,
        double sunHours, double hoursToFull)
    {
        Span<int> slots = stackalloc int[items.Size];
        Span<float> cells = stackalloc float[items.Size];
        int n = BatteryCells(items, slots, cells);
        Span<int> totemSlots = stackalloc int[totem.Length];
        Span<float> totemCells = stackalloc float[totem.Length];
        int m = 0;
        for (int i = 0; i < totem.Length; i++)
            if (totem[i] is float charge) { totemSlots[m] = i; totemCells[m++] = charge; }

        var (panel, toTotem) = SolarCharging.SplitCharge(cells[..n], totemCells[..m], sunHours, hoursToFull);
        if (panel) StoreCells(items, slots[..n], cells[..n]);
        if (toTotem)
            for (int i = 0; i < m; i++) totem[totemSlots[i]] = totemCells[i];
        return (panel, toTotem);
    }

    /// <summary>The store's battery slots and their charges; how many there are.</summary>
    private static int BatteryCells(Inventory items, Span<int> slots, Span<float> cells)
    {
        int n = 0;
        for (int i = 0; i < items.Size; i++)
            if (items[i] is { } stack && IsBattery(stack)) { slots[n] = i; cells[n++] = stack.Condition; }
        return n;
    }

    /// <summary>Writes charged cells back to their batteries, so the store reports the change.</summary>
    private static void StoreCells(Inventory items, ReadOnlySpan<int> slots, ReadOnlySpan<float> cells)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            ItemStack stack = items[slots[i]]!;
            stack.Condition = cells[i];
            items[slots[i]] = stack;
        }
    }

    /// <summary>What a chest's store panel accepts — a solar panel takes batteries only (architecture.md §11.2).</summary>
    public static Func<int, ItemStack, bool>? StoreFilterFor(ItemDefinition? item)
        => item is { IsSolarPanel: true } ? (_, stack) => IsBattery(stack) : null;

    public ItemDefinition? PieceItem(int pieceId)
    {
        if (!_records.TryGetValue(pieceId, out BuildRecord record) || !ItemDatabase.Has(record.ItemId))
            return null;
        return ItemDatabase.Get(record.ItemId);
    }

    /// <summary>The nearest chest whose placed piece is a solar panel — the store target of a panel's own E.</summary>
    public int ServerPanelNear(Vector3 at, float within)
    {
        // Returns 0 when no panel chest is within reach. Ties go to the later chest, since the
        // test is <=.
        int best = 0;
        double bestDist = within;
        foreach (int pieceId in _chests.Keys)
        {
            ItemDefinition? item = PieceItem(pieceId);
            if (item is not { IsSolarPanel: true } || !_records.TryGetValue(pieceId, out BuildRecord record))
                continue;
            double d = record.Position.DistanceTo(at);
            if (d <= bestDist) { best = pieceId; bestDist = d; }
        }
        return best;
    }
    /// <summary>The solar panel record for a piece id, or null. (architecture.md §14)</summary>
    public bool TryGetSolarPanel(int pieceId, out BuildRecord record)
    {
        if (_records.TryGetValue(pieceId, out record))
        {
            var item = PieceItem(pieceId);
            if (item is { IsSolarPanel: true })
                return true;
        }
        // The record is reset even when the id exists but is not a panel.
        record = default;
        return false;
    }

    /// <summary>Nearest panel within reach whose piece id passes <paramref name="filter"/>.</summary>
    public (int Id, float SqDist)? FindNearestSolarPanel(Vector3 at, float within,
        Func<int, bool>? filter = null)
    {
        int best = 0;
        double bestSq = within;
        foreach (KeyValuePair<int, BuildRecord> kv in _records)
        {
            int id = kv.Key;
            BuildRecord rec = kv.Value;
            var item = PieceItem(id);
            if (item is not { IsSolarPanel: true }) continue;
            if (filter != null && !filter(id)) continue;
            double sq = rec.Position.DistanceTo(at);
            if (sq <= bestSq) { best = id; bestSq = sq; }
        }
        // Null when no panel passed the filter in reach.
        if (best <= 0) return null;
        return (best, (float)bestSq);
    }

    /// <summary>Host: one 5-second solar check: each panel charges its batteries by the sunlit time since
    /// its last check, times sky, shade and cloud, with the claim leg and the charging-lamp sync on top.</summary>
    private void StepSolar(double delta)
    {
        _solarIn -= delta;
        if (_solarIn > 0)
            return;
        TimeManager? time = TimeManager.Instance;
        if (time == null)
            return;
        // The countdown restarts only once a TimeManager exists; until then _solarIn stays at or
        // below zero and the check is retried every step.
        _solarIn = SolarStepInterval;
        double now = time.TotalInGameSeconds;
        foreach (KeyValuePair<int, Chest> kv in _chests)
        {
            int pieceId = kv.Key;
            Chest chest = kv.Value;
            var item = PieceItem(pieceId);
            if (item is not { IsSolarPanel: true })
                continue;

            if (!_records.TryGetValue(pieceId, out var record))
                continue;

            // A panel seen for the first time, or whose stamp lies in the future (the clock went
            // back), is only stamped. It earns nothing until the next check, so no negative or
            // huge span is ever credited.
            if (!_solarStamps.TryGetValue(pieceId, out double last) || last > now)
            {
                _solarStamps[pieceId] = now;
                continue;
            }
            // The stamp moves forward before charging, so every span from last to now is credited
            // once only.
            _solarStamps[pieceId] = now;
            var claim = ClaimField.Current?.FindClaimLinkedToPanel(pieceId);

            // Sunlit hours since the panel's last check.
            double credited = SolarCharging.SunHours(last, now,
                day => DayOfYearFor(time, day), time.DaysPerYear);
            // With no sunlit time in the span the panel goes dark and any linked claim is told it
            // is not charging, whatever the shade.
            if (credited <= 0)
            {
                if (claim != null)
                    ClaimField.Current?.ServerApplySolar(claim, false, false);
                ServerSetCharging(pieceId, record, charging: false);
                continue;
            }
            {
                // Open sky above the panel times the wall and tree shade along the sun's path.
                _spatial.QueryRadius(record.Position, SolarWallShadeReach, _solarNearby);
                double sky = SkyOverPanel(pieceId, record, _solarNearby, _records);
                double span = SunSideShadeForSpan(pieceId, record, _solarNearby, _records,
                    last, now, time);
                // A fully shaded panel still earns a tenth. With sky 0.5 and span 0.1 the product
                // is 0.05, which is lifted to 0.1.
                double unshadow = Math.Max(0.1f, sky * span);
                WeatherSample weather =
                    WeatherManager.Instance?.SampleAt((float)record.Position.X, (float)record.Position.Z, (last + now) * 0.5)
                    ?? WeatherSample.Default;
                // For example, 0.5 sunlit hours × 0.8 unshadow × a cloud factor of 0.5 gives 0.2.
                double volts = credited * unshadow
                    * SolarCharging.CloudFactor(weather.CloudCover, weather.CloudOpacity);
                if (claim != null)
                {
                    (bool stored, bool poured) = ChargePanelAndTotem(
                        chest.Items, claim.Batteries, volts, item.SolarHoursToFull);
                    ClaimField.Current?.ServerApplySolar(claim, volts > 0, poured);
                    ServerSetCharging(pieceId, record, stored || poured || volts > 0);
                    // The chest contents are sent again only when something was stored and someone
                    // has the chest open.
                    if (stored && chest.Viewers.Count > 0)
                        ServerChestEdited(pieceId, 0);
                }
                else
                {
                    bool on = ChargePanel(chest.Items, volts, item.SolarHoursToFull);
                    ServerSetCharging(pieceId, record, on);
                    if (on && chest.Viewers.Count > 0)
                        ServerChestEdited(pieceId, 0);
                }
            }
        }
    }
    /// <summary>Both peers: is this panel's green charge lamp lit right now? (false headless / unknown.)</summary>
    public bool ChargeLampLit(int pieceId)
        => _chargeLamps.TryGetValue(pieceId, out MeshInstance3D? lamp) && lamp.Visible;

    /// <summary>Host: set a panel's charging flag, save it, and notify every peer. (architecture.md §14.3)</summary>
    private void ServerSetCharging(int pieceId, BuildRecord record, bool charging)
    {
        // The Open flag doubles as a panel's charging flag. An unchanged state returns early, so
        // the 5-second check sends no RPC and touches no lamp while nothing changes.
        if (record.Open == charging)
            return;
        // The flag is written into the saved record before the lamp and peers are updated, so a
        // save carries the charging state.
        _records[pieceId] = record with { Open = charging };
        SetChargeLamp(pieceId, _records[pieceId]);
        Rpc(MethodName.PanelCharging, pieceId, charging);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PanelCharging(int pieceId, bool charging)
    {
        if (!FromHost())
            return;
        if (_records.TryGetValue(pieceId, out BuildRecord record))
        {
            _records[pieceId] = record with { Open = charging };
            SetChargeLamp(pieceId, _records[pieceId]);
        }
    }

    /// <summary>Both peers: light / dim a panel's charge lamp to match <see cref="BuildRecord.Open"/>.</summary>
    private void SetChargeLamp(int pieceId, BuildRecord record)
    {
        if (LaunchOptions.Headless)
            return;
        // Lamps are created lazily. A panel that has never charged owns no node, and one that
        // stops charging keeps its hidden lamp.
        if (!_chargeLamps.TryGetValue(pieceId, out MeshInstance3D? lamp))
        {
            if (!record.Open)
                return; // a dark panel need not own a bulb
            // One mesh and one material are shared by every lamp.
            _lampMesh ??= new SphereMesh { Radius = 0.014f, Height = 0.028f, RadialSegments = 8, Rings = 4 };
            _lampMaterial ??= new StandardMaterial3D
            {
                AlbedoColor = new Color(0.2f, 1f, 0.35f, 1f),
                EmissionEnabled = true,
                Emission = new Color(0.25f, 1f, 0.4f, 1f),
                EmissionEnergyMultiplier = 3f,
            };
            lamp = new MeshInstance3D
            {
                Name = $"ChargeLamp{pieceId}",
                Mesh = _lampMesh,
                MaterialOverride = _lampMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(lamp);
            _chargeLamps[pieceId] = lamp;
        }

        // A lamp not yet in the tree cannot take a GlobalPosition; it is placed on a later call.
        if (!lamp.IsInsideTree())
            return;
        var basis = new Basis(Vector3.Up, record.Yaw);
        // ChargeLampAt is a panel-local offset, turned by the panel's yaw.
        lamp.GlobalPosition = record.Position + basis * ChargeLampAt;
        lamp.Visible = record.Open;
    }

    private void RemoveChargeLamp(int pieceId)
    {
        if (_chargeLamps.Remove(pieceId, out MeshInstance3D? lamp))
            lamp.QueueFree();
    }


    /// <summary>What fraction of the sky a panel sees — each covered sample point takes away the roofed share.</summary>
    public static double SkyOverPanel(int pieceId, BuildRecord panel, IEnumerable<int> nearby,
        IReadOnlyDictionary<int, BuildRecord> records)
    {
        if (!ItemDatabase.Has(panel.ItemId))
            return 1;
        Vector3 size = ItemDatabase.Get(panel.ItemId).WorldSize;
        // Samples sit at ±35% of the footprint from the centre; a 2 m wide panel is tested at ±0.7
        // m.
        float halfX = (float)size.X * 0.35f;
        float halfZ = (float)size.Z * 0.35f;
        float wc = MathF.Cos(panel.Yaw);
        float ws = MathF.Sin(panel.Yaw);
        float cx = (float)panel.Position.X;
        float cy = (float)panel.Position.Y;
        float cz = (float)panel.Position.Z;
        var covers = new List<BuildingShelter.Cover>();
        foreach (int id in nearby)
        {
            if (id == pieceId || !records.TryGetValue(id, out BuildRecord r))
                continue;
            if (BuildingShelter.CoverOf(r) is { } c)
                covers.Add(c);
        }
        if (covers.Count == 0)
            return 1;
        ReadOnlySpan<(float lx, float lz)> samples =
        [
            (0f, 0f), (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f),
        ];
        int capped = 0;
        foreach ((float lx, float lz) in samples)
        {
            float lx2 = lx * halfX;
            float lz2 = lz * halfZ;
            // Local sample offsets are turned by the panel's yaw into world X/Z.
            float wx = cx + (lx2 * wc + lz2 * ws);
            float wz = cz + (-lx2 * ws + lz2 * wc);
            foreach (var c in covers)
            {
                if (BuildingShelter.Covers(c, wx, cy, wz, 0f))
                {
                    capped++;
                    break;
                }
            }
        }
        // Each covered sample removes an equal share of the roofed loss. With 2 of 5 covered the
        // result is 1 - (1 - RoofedSkyLight) * 0.4, and with all 5 covered it is exactly
        // RoofedSkyLight.
        return 1.0 - (1.0 - RoofedSkyLight) * (capped / (double)samples.Length);
    }

    /// <summary>Wall shade toward this sun, from the shade-casting pieces in <paramref name="nearby"/>.</summary>
    public static double WallShadeOnPanel(int pieceId, BuildRecord panel, IEnumerable<int> nearby,
        IReadOnlyDictionary<int, BuildRecord> records, Vector3 sunDir)
    {
        // A sun at or below 0.02 elevation casts no wall shade, so the factor is 1.
        if (sunDir.Y <= 0.02f || !ItemDatabase.Has(panel.ItemId))
            return 1;
        Vector3 sun = sunDir.Normalized();
        Vector3 size = ItemDatabase.Get(panel.ItemId).WorldSize;
        float halfX = (float)size.X * 0.35f;
        float halfZ = (float)size.Z * 0.35f;
        float wc = MathF.Cos(panel.Yaw);
        float ws = MathF.Sin(panel.Yaw);
        float cx = (float)panel.Position.X;
        // Rays start 0.45 m above the panel base, so the panel's own footing does not block them.
        float cy = (float)panel.Position.Y + 0.45f;
        float cz = (float)panel.Position.Z;
        var walls = new List<(BuildRecord Rec, Vector3 Size)>();
        foreach (int id in nearby)
        {
            if (id == pieceId || !records.TryGetValue(id, out BuildRecord r) || !ItemDatabase.Has(r.ItemId))
                continue;
            ItemDefinition d = ItemDatabase.Get(r.ItemId);
            if (!CastsSunShade(r, BuildKinds.Of(d)))
                continue;
            walls.Add((r, d.WorldSize));
        }
        if (walls.Count == 0)
            return 1;
        ReadOnlySpan<(float lx, float lz)> samples =
        [
            (0f, 0f), (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f),
        ];
        int blocked = 0;
        foreach ((float lx, float lz) in samples)
        {
            float lx2 = lx * halfX;
            float lz2 = lz * halfZ;
            float wx = cx + lx2 * wc + lz2 * ws;
            float wz = cz - lx2 * ws + lz2 * wc;
            var origin = new Vector3(wx, cy, wz);
            foreach ((BuildRecord rec, Vector3 sz) in walls)
            {
                if (RayHitsPiece(origin, sun, rec, sz, 0.15f, SolarWallShadeReach))
                {
                    blocked++;
                    break;
                }
            }
        }
        // Each blocked sample costs 15%, so all five blocked leaves 0.25, and 2 of 5 gives 1 -
        // 0.75 * 0.4 = 0.7.
        return 1.0 - 0.75 * (blocked / (double)samples.Length);
    }

    public static double TreeShadeOnPanel(Vector3 panelPos, Vector3 sunDir,
        IEnumerable<(Vector3 Pos, float Scale)> trees)
    {
        if (sunDir.Y <= 0.02f)
            return 1;
        Vector3 sun = sunDir.Normalized();
        var samplePos = new Vector3(panelPos.X, panelPos.Y + 0.45f, panelPos.Z);
        double g = 1.0;
        foreach ((Vector3 pos, float scale) in trees)
        {
            if (scale <= 0f)
                continue;
            // The canopy is treated as a sphere 4.2 × scale above the trunk base with radius 1.8 ×
            // scale; a scale of 2 puts it 8.4 m up, 3.6 m wide.
            var centre = new Vector3(pos.X, pos.Y + 4.2f * scale, pos.Z);
            float r = 1.8f * scale;
            if (!RayHitsSphere(samplePos, sun, centre, r, 0.1f, SolarTreeShadeReach))
                continue;
            g *= 0.45f;
            // Below 0.02 a further tree changes the result by less than 1.5%, so the loop stops
            // early.
            if (g < 0.02)
                break;
        }
        // Each canopy hit multiplies the light by 0.45, and the result never drops below 0.25.
        // With two trees hit, g = 0.2025 and the factor is 0.25 + 0.75 * 0.2025 ≈ 0.40.
        return 0.25 + 0.75 * g;
    }

    /// <summary>This span's shade factor against the sun's path: a span of up to an hour uses the sun at its
    /// middle; a longer one averages the sunlit samples at 9, 12 and 15 o'clock. Walls and trees both count.</summary>
    private static double SunSideShadeForSpan(int pieceId, BuildRecord panel,
        IEnumerable<int> nearby, IReadOnlyDictionary<int, BuildRecord> records,
        double fromSeconds, double toSeconds, TimeManager time)
    {
        double seconds = toSeconds - fromSeconds;
        double mid = (fromSeconds + toSeconds) * 0.5;
        // The day of year is taken at the span's midpoint.
        long day = (long)Math.Floor(mid / 86400.0);
        int doy = DayOfYearFor(time, day);
        if (seconds <= 3600)
        {
            // The double modulo keeps the hour in 0–24 even when the midpoint is negative; mid =
            // -3600 gives 82800 s, so 23 o'clock, not -1.
            Vector3 sun = SolarCharging.SunDirectionAt((mid % 86400.0
                + 86400.0) % 86400.0 / 3600.0,
                doy, time.DaysPerYear);
            return WallShadeOnPanel(pieceId, panel, nearby, records, sun)
                * TreeShadeInWorld(panel.Position, sun);
        }
        // Spans over an in-game hour use fixed 9, 12 and 15 o'clock samples. Hours with the sun
        // down are left out of the average.
        ReadOnlySpan<double> hours = stackalloc double[] { 9.0, 12.0, 15.0 };
        double sum = 0;
        int lit = 0;
        foreach (double h in hours)
        {
            Vector3 sun = SolarCharging.SunDirectionAt(h, doy, time.DaysPerYear);
            if (sun.Y <= 0.02f)
                continue;
            sum += WallShadeOnPanel(pieceId, panel, nearby, records, sun)
                * TreeShadeInWorld(panel.Position, sun);
            lit++;
        }
        // If none of the three hours is sunlit, the span gets no shade penalty.
        return lit == 0 ? 1 : sum / lit;
    }

}
