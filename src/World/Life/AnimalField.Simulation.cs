using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Weather;
using ZaltenoSky = Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

// The living half of the field: what the brains read of the scene (the habitat), how they are
// ticked, how damage and death and spawns reach a record, and how the bodies of the host are shown
// to the peers that stand near them.
public sealed partial class AnimalField
{
    /// <summary>An animal died: its display name, where, and the peer that killed it (0 for none).</summary>
    public static event Action<string, Vector3, long> MobKilled;

    // ---- the wire's small pieces ------------------------------------------------------------------

    private static short QuantiseYaw(float yaw)
        => (short)Mathf.RoundToInt(Mathf.Wrap(yaw, -Mathf.Pi, Mathf.Pi) / Mathf.Pi * 32767f);

    private static float RestoreYaw(short quantised) => quantised / 32767f * Mathf.Pi;

    /// <summary>A target as a kind byte (0 none, 1 player, 2 creature) and its number.</summary>
    public static void EncodeTarget(Quarry target, out byte kind, out long value)
    {
        if (target.IsPlayer) { kind = 1; value = target.Peer; }
        else if (target.IsAnimal) { kind = 2; value = target.Animal; }
        else { kind = 0; value = 0; }
    }

    /// <summary>The inverse of <see cref="EncodeTarget"/>.</summary>
    public static Quarry DecodeTarget(byte kind, long value) => kind switch
    {
        1 => Quarry.Player(value),
        2 => new Quarry(0, (int)value),
        _ => Quarry.None,
    };

    private float FlatSquaredToPeer(long peer, Vector3 at)
    {
        int i = _playerPeers.IndexOf(peer);
        return i < 0 || i >= _players.Count ? float.MaxValue : FlatSquared(_players[i], at);
    }

    private void OnPeerLeft(long peer) => _views.Remove(peer);

    // ---- the habitat ------------------------------------------------------------------------------

    public float Height(float x, float z) => Session.Runtime?.HeightAt(x, z) ?? 0f;

    /// <summary>Whether nothing solid stands on the straight line between two points.</summary>
    public bool CanReach(Vector3 from, Vector3 target)
    {
        var space = GetViewport()?.World3D?.DirectSpaceState;
        return space == null || !Rays.Cast(space, from, target, DrowsyBlockMask, default(Rid), false).Collided;
    }

    /// <summary>Whether a place is under a built roof.</summary>
    public bool IsSheltered(Vector3 position) => Session.Buildings?.IsPointRoofed(position + Vector3.Up * 0.5f) ?? false;

    public Ambience AmbientAt(Vector3 position) => _ambient;

    public bool IsDaytime(Vector3 position) => _ambient.Daylight >= 0.5f;

    public float Menace => NightMenace.Now();

    public IReadOnlyList<SoundEvent> Sounds => _sounds;

    public void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy)
    {
        _sounds.Add(new SoundEvent(++_soundSerial, position, radius, kind, about,
            madeBy?.Id.Packed ?? -1, madeBy?.Species));
        _soundTimes.Add(Time.GetTicksMsec());
    }

    // Sounds are kept in the order they were made, so the expired ones are always the oldest.
    private void ExpireSounds()
    {
        ulong now = Time.GetTicksMsec();
        int gone = 0;
        while (gone < _soundTimes.Count && now - _soundTimes[gone] > SoundLifetime * 1000.0) gone++;
        if (gone == 0) return;
        _sounds.RemoveRange(0, gone);
        _soundTimes.RemoveRange(0, gone);
    }

    // The light from the clock, the wind, rain and fog from the weather.
    private void SampleAmbience()
    {
        var time = ZaltenoSky.TimeManager.Instance;
        float hour = time == null ? 12f : time.Hour + time.Minute / 60f;
        var weather = WeatherManager.Instance;
        float angle = Mathf.DegToRad(weather?.WindAngleDegrees ?? 0f);
        float wind = weather?.WindEffectiveSpeed ?? 0f;
        _ambient = new Ambience(Senses.DaylightAt(hour), new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * wind,
            weather?.LiveRainIntensity ?? 0f, weather?.LiveFogginess ?? 0f);
    }

    public void Gather(AnimalRecord record, float radius, List<Presence> into)
    {
        float reach = radius * radius;
        foreach (var presence in _presences)
            if (FlatSquared(presence.Position, record.Position) <= reach) into.Add(presence);
        // Players in range are always added; animals only when the brain notices them.
        foreach (var other in _animals.Values)
            if (FlatSquared(other.Position, record.Position) <= reach && AnimalBrain.Notices(record, other))
                into.Add(Senses.AnimalPresence(other, other.Desired));
    }

    public bool Locate(Quarry who, out Presence presence)
    {
        if (who.IsPlayer)
        {
            foreach (var p in _presences)
            {
                if (p.Who != who) continue;
                presence = p;
                return true;
            }
        }
        else if (who.IsAnimal && _animals.TryGetValue(who.Animal, out var animal) && !animal.IsDead)
        {
            presence = Senses.AnimalPresence(animal, animal.Desired);
            return true;
        }
        presence = default;
        return false;
    }

    // Herds are rolled inside one cell, so a herd's mates are all in that cell's list.
    private List<AnimalRecord> CellOf(AnimalRecord record)
        => _cells.TryGetValue(CellKey(record.Id.CellX, record.Id.CellZ), out var list) ? list : null;

    public Vector3 HerdCentre(AnimalRecord record)
    {
        if (record.Herd <= 0 || CellOf(record) is not { } cell) return record.Home;
        Vector3 sum = Vector3.Zero;
        int count = 0;
        foreach (var mate in cell)
        {
            if (mate.Herd != record.Herd || mate.IsDead) continue;
            sum += mate.Position;
            count++;
        }
        return count == 0 ? record.Home : sum / count;
    }

    /// <summary>The push of <see cref="Crowding"/> away from the animals of its cell, at most unit length.</summary>
    public Vector3 Separation(AnimalRecord record)
    {
        Vector3 push = Vector3.Zero;
        if (CellOf(record) is { } cell) Crowding.Accumulate(record, cell, ref push);
        return push.LengthSquared() > 1f ? push.Normalized() : push;
    }

    public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit)
    {
        if (record.Herd <= 0 || CellOf(record) is not { } cell) return;
        foreach (var mate in cell.ToArray())
            if (!ReferenceEquals(mate, record) && mate.Herd == record.Herd && !mate.IsDead) visit(mate);
    }

    /// <summary>An attack that lands when the target is within reach: a player is hit through the
    /// same path the bosses use, an animal through <see cref="ServerDamage"/>.</summary>
    public bool Strike(AnimalRecord record, Quarry target)
    {
        if (record.IsDead || !Locate(target, out var presence)) return false;
        float reach = record.Species.AttackRange + record.Species.BodyRadius;
        if (FlatSquared(presence.Position, record.Position) > reach * reach
            || Mathf.Abs(presence.Position.Y - record.Position.Y) > 2.5f) return false;
        float mass = target.IsAnimal && _animals.TryGetValue(target.Animal, out var prey) ? prey.Species.Mass : Knockback.ReferenceMass;
        Vector3 facing = new(-Mathf.Sin(record.Yaw), 0f, -Mathf.Cos(record.Yaw));
        Vector3 shove = Knockback.Impulse(record.Position, presence.Position,
            Knockback.Speed(record.AttackKnockback, 1f, mass), facing);
        if (target.Peer < 0)
        {
            // A bot's body is simulated here: it takes the blow directly.
            if (Session.Bodies.TryGetValue(target.Peer, out var node) && node is PlayerController bot && !bot.IsDead)
            {
                bot.Vitals?.TakeHit(record.Damage, record.Species.DisplayName);
                bot.ApplyKnockback(shove.LimitLength(15f));
            }
        }
        else if (target.IsPlayer)
            DeliverBossHit(record, target.Peer, record.Damage, shove, record.Species.DisplayName);
        else
            ServerDamage(new AnimalId(target.Animal), record.Damage, Quarry.Creature(record.Id), shove, HitZone.Body);
        MakeSound(record.Position, 25f, SoundKind.Combat, target, record);
        return true;
    }

    // ---- simulation -------------------------------------------------------------------------------

    // Bodies think every tick; bodiless animals near a player think in turns, each about once a
    // DrowsyInterval, and walk as data over the ground.
    private void TickDrowsy(double delta)
    {
        float dt = (float)delta;
        for (int i = _activeRecords.Count - 1; i >= 0; i--)
        {
            var animal = _activeRecords[i];
            if (!animal.IsActive) { _activeRecords.RemoveAt(i); continue; }
            Think(animal, dt);
        }

        if (_drowsyDirty)
        {
            _drowsy.Clear();
            foreach (var animal in _animals.Values)
                if (!animal.IsActive && !animal.IsDead) _drowsy.Add(animal);
            _drowsyDirty = false;
            _drowsyCursor = 0;
        }
        if (_drowsy.Count == 0) return;
        var space = GetViewport()?.World3D?.DirectSpaceState;
        float step = (float)DrowsyInterval;
        int share = Mathf.CeilToInt(_drowsy.Count * (float)(delta / DrowsyInterval));
        for (int n = 0; n < share; n++)
        {
            if (_drowsyCursor >= _drowsy.Count) _drowsyCursor = 0;
            var animal = _drowsy[_drowsyCursor++];
            if (animal.IsActive || animal.IsDead || animal.NearestPlayer > SimulateRadius) continue;
            Think(animal, step);
            Vector3 move = animal.Desired * step;
            move.Y = 0f;
            if (move.LengthSquared() > 1e-6f)
            {
                Vector3 to = Unblocked(space, animal.Position, move, animal.Species.BodyRadius);
                to.Y = Height((float)to.X, (float)to.Z);
                animal.Speed = (float)(new Vector2((float)(to.X - animal.Position.X), (float)(to.Z - animal.Position.Z)).Length() / step);
                animal.Yaw = (float)Mathf.Atan2(-move.X, -move.Z);
                animal.Position = to;
            }
            else animal.Speed = 0f;
            animal.TickedAtMs = Time.GetTicksMsec();
        }
    }

    private void Think(AnimalRecord animal, float delta)
    {
        if (animal.IsBurning)
        {
            animal.BurnRemaining = Mathf.Max(0f, animal.BurnRemaining - delta);
            ServerDamage(animal.Id, AnimalBurnDps * delta, Quarry.None, Vector3.Zero, HitZone.Body);
        }
        if (!BossBrain.Tick(animal, this, delta, _tick))
            AnimalBrain.Tick(animal, this, delta, _tick);
    }

    /// <summary>
    /// How far a bodiless animal gets along <paramref name="step"/> from <paramref name="from"/>:
    /// a sphere of <paramref name="radius"/>, carried at knee height so low things are stepped over,
    /// stops at walls and slides along them. Other animals are no wall.
    /// </summary>
    public static Vector3 Unblocked(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 step, float radius)
    {
        if (space == null || step.LengthSquared() < 1e-8f) return from + step;
        Vector3 lift = Vector3.Up * (radius + DrowsyKnee);
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = new SphereShape3D { Radius = radius },
            Transform = new Transform3D(Basis.Identity, from + lift),
            Motion = step,
            CollisionMask = DrowsyBlockMask,
        };
        float[] free = space.CastMotion(query);
        if (free[0] >= 1f) return from + step;
        Vector3 moved = from + step * free[0];
        query.Transform = new Transform3D(Basis.Identity, moved + lift + step * (free[1] - free[0]));
        query.Motion = Vector3.Zero;
        var rest = space.GetRestInfo(query);
        if (rest.Count == 0 || !rest.ContainsKey("normal")) return moved;
        Vector3 normal = rest["normal"].AsVector3();
        normal.Y = 0f;
        if (normal.LengthSquared() < 1e-6f) return moved;
        normal = normal.Normalized();
        Vector3 left = step * (1f - free[0]);
        left -= normal * left.Dot(normal);
        query.Transform = new Transform3D(Basis.Identity, moved + lift);
        query.Motion = left;
        return moved + left * space.CastMotion(query)[0];
    }

    // Corpses lie for CorpseSeconds, then leave the world; the kill stays in the store.
    private void SweepCorpses()
    {
        ulong now = Time.GetTicksMsec();
        List<AnimalRecord> gone = null;
        foreach (var animal in _animals.Values)
            if (animal.IsDead && now > animal.DiedAtMs && now - animal.DiedAtMs > CorpseSeconds * 1000.0)
                (gone ??= []).Add(animal);
        if (gone == null) return;
        foreach (var animal in gone) Forget(animal);
    }

    // Out of the registry and its cell, and no longer shown.
    private void Forget(AnimalRecord animal)
    {
        Deactivate(animal);
        _animals.Remove(animal.Id.Packed);
        CellOf(animal)?.Remove(animal);
        if (animal.IsScripted) _store?.ForgetScripted(animal.Id);
        _drowsyDirty = true;
    }

    // ---- bodies -----------------------------------------------------------------------------------

    private void Deactivate(AnimalRecord animal)
    {
        var body = animal.Body;
        if (body == null) return;
        if (GodotObject.IsInstanceValid(body))
        {
            if (body.IsInsideTree()) animal.Position = body.GlobalPosition;
            body.QueueFree();
        }
        animal.Body = null;
        ActiveCount = Math.Max(0, ActiveCount - 1);
        _activeRecords.Remove(animal);
        _drowsyDirty = true;
        _interestDirty = true;
        foreach (var (peer, view) in _views)
            if (view.Remove(animal.Id.Packed)) RpcId(peer, MethodName.ReplicaGone, animal.Id.Packed);
    }

    /// <summary>A body comes up out of the ground the first time it is built, when its kind rises.</summary>
    private static void BeginRise(AnimalRecord animal)
    {
        if (animal.HasRisen) return;
        animal.HasRisen = true;
        animal.RiseLeft = animal.Species.RiseSeconds;
    }

    /// <summary>A place under a roof is moved out from under it, in the nearest of eight directions.</summary>
    private Vector3 OutOfBuildings(Vector3 at, float radius)
    {
        if (Session.Buildings is not { } buildings || !buildings.IsPointRoofed(at + Vector3.Up * 0.5f)) return at;
        for (float reach = radius + 1f; reach <= 16f; reach += 1f)
        {
            for (int i = 0; i < 8; i++)
            {
                float angle = Mathf.Tau * i / 8f;
                Vector3 spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
                if (!buildings.IsPointRoofed(spot + Vector3.Up * 0.5f)) return spot;
            }
        }
        return at;
    }

    /// <summary>The nearest animal within <paramref name="maxRange"/>, or null.</summary>
    public AnimalRecord Nearest(Vector3 from, float maxRange, bool aliveOnly = false)
    {
        AnimalRecord best = null;
        float bestDistance = maxRange * maxRange;
        foreach (var animal in _animals.Values)
        {
            if (aliveOnly && animal.IsDead) continue;
            float distance = (float)animal.Position.DistanceSquaredTo(from);
            if (distance > bestDistance) continue;
            bestDistance = distance;
            best = animal;
        }
        return best;
    }

    /// <summary>Whether this record is still one the field keeps.</summary>
    public bool Holds(AnimalRecord record)
        => record != null && _animals.TryGetValue(record.Id.Packed, out var held) && ReferenceEquals(held, record);

    // ---- the host's hand: spawn, despawn, damage, fire ---------------------------------------------

    public bool ServerSpawn(string species, Vector3 at, float yaw = 0f) => ServerSpawn(species, at, yaw, out _);

    /// <summary>
    /// Puts a new animal of <paramref name="species"/> at a place, kept in the save with the cell's
    /// scripted animals. A rising one comes up out of the ground when its body is built.
    /// </summary>
    public bool ServerSpawn(string species, Vector3 at, float yaw, out AnimalRecord record, float toughness = 1f,
        WardenArchetype archetype = WardenArchetype.None, int bossTier = 0, bool rise = false)
    {
        record = null;
        if (!IsAuthority || Session.Runtime == null || !AnimalDatabase.Has(species)) return false;
        if (!_started) Begin();
        var (cellX, cellZ) = RangeCells.At((float)at.X, (float)at.Z);
        long key = CellKey(cellX, cellZ);
        if (!_cells.ContainsKey(key)) RealiseCell(cellX, cellZ);
        int index = AnimalRecord.ScriptedIndexBase;
        while (index <= 255 && _animals.ContainsKey(AnimalId.Make(cellX, cellZ, index).Packed)) index++;
        if (index > 255) return false;
        record = new AnimalRecord
        {
            Id = AnimalId.Make(cellX, cellZ, index), Species = AnimalDatabase.Get(species), Home = at, Herd = -1,
            Position = at, Yaw = yaw, Goal = at, Toughness = AnimalRecord.ClampToughness(toughness),
            BossArchetype = archetype, BossTier = bossTier, HasRisen = !rise, TickedAtMs = Time.GetTicksMsec(),
        };
        record.Health = record.MaxHealth;
        _animals[record.Id.Packed] = record;
        _cells[key].Add(record);
        _scriptedSpawns++;
        _drowsyDirty = true;
        _sortIn = 0;
        return true;
    }

    /// <summary>Takes an animal out of the world without a death.</summary>
    public void ServerDespawn(AnimalRecord record)
    {
        if (record == null || !Holds(record)) return;
        Forget(record);
    }

    /// <summary>Sets an animal alight for up to <see cref="MaxAnimalBurnSeconds"/>.</summary>
    public void ServerIgnite(AnimalId id, float duration)
    {
        if (!IsAuthority || !_animals.TryGetValue(id.Packed, out var animal) || animal.IsDead) return;
        animal.BurnRemaining = Mathf.Max(animal.BurnRemaining, Mathf.Min(duration, MaxAnimalBurnSeconds));
    }

    /// <summary>
    /// The host's damage: scaled by the zone struck, shoves the animal and tells its brain who
    /// hurt it. Answers whether this blow killed it.
    /// </summary>
    public bool ServerDamage(AnimalId id, float amount, Quarry from, Vector3 knockback = default, HitZone zone = HitZone.Body)
    {
        if (!IsAuthority || !_animals.TryGetValue(id.Packed, out var animal) || animal.IsDead) return false;
        animal.Health -= HitZones.Apply(amount, zone);
        if (knockback.LengthSquared() > 1e-4f) animal.Shove(knockback);
        if (animal.Health > 0f)
        {
            if (!from.IsNone)
                AnimalBrain.OnDamaged(animal, this, from, Locate(from, out var source) ? source.Position : animal.Position - knockback);
            return false;
        }
        Kill(animal, from, knockback);
        return true;
    }

    private void Kill(AnimalRecord animal, Quarry by, Vector3 knockback)
    {
        animal.Health = 0f;
        animal.State = AnimalState.Dead;
        animal.Speed = 0f;
        animal.Desired = Vector3.Zero;
        animal.DiedAtMs = Time.GetTicksMsec();
        animal.BurnRemaining = 0f;
        RecordDeathImpact(animal, animal.Position - knockback, knockback);
        _store?.RecordKill(animal.Id, animal.Species.Id, Today());
        if (animal.IsBoss) SpillBossDrops(animal);
        else SpillDrops(animal);
        long killer = by.IsPlayer ? by.Peer : 0L;
        MakeSound(animal.Position, 30f, SoundKind.Death, Quarry.Creature(animal.Id), animal);
        RpcToViewers(animal.Id.Packed, MethodName.AnimalKilled, animal.Id.Packed, animal.DeathImpactPoint, animal.DeathImpactVelocity, killer);
        CrowdKilled(animal);
        MobKilled?.Invoke(animal.Species.DisplayName, animal.Position, killer);
        _interestDirty = true;
    }

    // The species' drop table, each entry a count between its least and most, at the body.
    private void SpillDrops(AnimalRecord animal)
    {
        if (Session.Drops is not { } drops) return;
        var rng = new RandomNumberGenerator { Seed = (ulong)(uint)animal.Id.Packed };
        foreach (var drop in animal.Species.Drops)
        {
            int count = rng.RandiRange(drop.Min, Math.Max(drop.Min, drop.Max));
            if (count <= 0 || !ItemDatabase.Has(drop.ItemId)) continue;
            drops.ServerSpawn(new ItemStack(drop.ItemId, count), animal.Position + Vector3.Up * 0.45f, Vector3.Zero, Vector3.Zero);
        }
    }

    // ---- showing the host's bodies to the peers near them -------------------------------------------

    private void RpcToViewers(int packed, StringName method, params Variant[] args)
    {
        foreach (var (peer, view) in _views)
            if (view.ContainsKey(packed)) RpcId(peer, method, args);
    }

    /// <summary>A peer that has just joined: shown its bodies on the next pass, and the acid pools now.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        _views.Remove(peerId);
        _interestDirty = true;
        SendExistingAcidPoolsTo(peerId);
    }

    // Each remote peer is shown the bodies within 140 m of it and stops being shown those past
    // ReleaseRadius or without a body.
    private void SyncInterest()
    {
        _interestDirty = false;
        if (!NetworkService.Instance.IsOnline) return;
        foreach (long peer in _playerPeers)
        {
            if (peer <= 1) continue;
            if (!_views.TryGetValue(peer, out var view)) _views[peer] = view = new Dictionary<int, bool>();
            foreach (var animal in _activeRecords)
                if (!view.ContainsKey(animal.Id.Packed) && FlatSquaredToPeer(peer, animal.Position) <= 19600f)
                    ShowTo(peer, view, animal);
            _scratchIds.Clear();
            foreach (int id in view.Keys)
                if (!_animals.TryGetValue(id, out var shown) || !shown.IsActive
                    || FlatSquaredToPeer(peer, shown.Position) > ReleaseRadius * ReleaseRadius)
                    _scratchIds.Add(id);
            foreach (int id in _scratchIds)
            {
                view.Remove(id);
                RpcId(peer, MethodName.ReplicaGone, id);
            }
        }
        _scratchPeers.Clear();
        foreach (long peer in _views.Keys)
            if (!_playerPeers.Contains(peer)) _scratchPeers.Add(peer);
        foreach (long peer in _scratchPeers) _views.Remove(peer);
    }

    private void ShowTo(long peer, Dictionary<int, bool> view, AnimalRecord animal)
    {
        view[animal.Id.Packed] = true;
        RpcId(peer, MethodName.ReplicaShown, animal.Id.Packed, animal.Species.Id, animal.Position, animal.Yaw,
            (int)animal.State, animal.Health, animal.Toughness, (int)animal.BossArchetype, animal.BossTier);
    }

    // Every tenth of a second each remote peer gets the state of the bodies it is shown.
    private void Broadcast(float delta)
    {
        _sendIn -= delta;
        if (_sendIn > 0f) return;
        _sendIn = 1f / StateSendRate;
        if (_interestDirty) SyncInterest();
        if (!NetworkService.Instance.IsOnline) return;
        foreach (var (peer, view) in _views)
        {
            if (view.Count == 0) continue;
            int size = view.Count * PackedSize;
            if (_packBuffer.Length < size) Array.Resize(ref _packBuffer, Math.Max(size, _packBuffer.Length * 2));
            int n = 0;
            foreach (int id in view.Keys)
            {
                if (!_animals.TryGetValue(id, out var animal)) continue;
                WriteState(_packBuffer.AsSpan(n * PackedSize, PackedSize), animal);
                n++;
            }
            if (n > 0) RpcId(peer, MethodName.AnimalStates, _packBuffer.AsSpan(0, n * PackedSize).ToArray());
        }
        _sendTick++;
    }

    // One body's state, little-endian: packed id, position, yaw, state, speed in eighths of a metre,
    // awareness in 255ths, target kind and number, and the boss's phase and move in one byte.
    private static void WriteState(Span<byte> into, AnimalRecord animal)
    {
        Vector3 at = animal.Body is { } body && GodotObject.IsInstanceValid(body) && body.IsInsideTree()
            ? body.GlobalPosition : animal.Position;
        BinaryPrimitives.WriteInt32LittleEndian(into, animal.Id.Packed);
        BinaryPrimitives.WriteSingleLittleEndian(into[4..], (float)at.X);
        BinaryPrimitives.WriteSingleLittleEndian(into[8..], (float)at.Y);
        BinaryPrimitives.WriteSingleLittleEndian(into[12..], (float)at.Z);
        BinaryPrimitives.WriteInt16LittleEndian(into[16..], QuantiseYaw(animal.Yaw));
        into[18] = (byte)animal.State;
        into[19] = (byte)Mathf.Clamp(Mathf.RoundToInt(animal.Speed * 8f), 0, 255);
        into[20] = (byte)Mathf.Clamp(Mathf.RoundToInt(animal.Awareness * 255f), 0, 255);
        EncodeTarget(animal.Target, out byte kind, out long value);
        into[21] = kind;
        BinaryPrimitives.WriteInt32LittleEndian(into[22..], (int)value);
        into[26] = (byte)((Mathf.Clamp(animal.BossPhase, 0, 15) << 4) | ((int)animal.BossMove & 15));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReplicaShown(int packed, string species, Vector3 at, float yaw, int state, float health,
        float toughness, int archetype, int bossTier)
    {
        if (!FromHost() || !AnimalDatabase.Has(species)) return;
        if (!_animals.TryGetValue(packed, out var animal))
        {
            _animals[packed] = animal = new AnimalRecord
            {
                Id = new AnimalId(packed), Species = AnimalDatabase.Get(species), Home = at, Herd = 0, Goal = at,
                Toughness = AnimalRecord.ClampToughness(toughness), BossArchetype = (WardenArchetype)(byte)archetype,
                BossTier = bossTier, HasRisen = true,
            };
        }
        animal.Position = at;
        animal.Yaw = yaw;
        animal.State = (AnimalState)state;
        animal.Health = health;
        animal.TickedAtMs = Time.GetTicksMsec();
        if (animal.IsActive) return;
        var body = Animal.Create(animal, false);
        animal.Body = body;
        AddChild(body);
        StreamFade.In(body);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReplicaGone(int packed)
    {
        if (!FromHost() || !_animals.TryGetValue(packed, out var animal)) return;
        if (animal.Body is { } body && GodotObject.IsInstanceValid(body)) body.QueueFree();
        animal.Body = null;
        _animals.Remove(packed);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void AnimalStates(byte[] packed)
    {
        if (!FromHost() || packed.Length % PackedSize != 0) return;
        for (int at = 0; at < packed.Length; at += PackedSize)
        {
            ReadOnlySpan<byte> entry = packed.AsSpan(at, PackedSize);
            int id = BinaryPrimitives.ReadInt32LittleEndian(entry);
            if (!_animals.TryGetValue(id, out var animal)) continue;
            var position = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(entry[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(entry[8..]), BinaryPrimitives.ReadSingleLittleEndian(entry[12..]));
            float yaw = RestoreYaw(BinaryPrimitives.ReadInt16LittleEndian(entry[16..]));
            var state = (AnimalState)entry[18];
            float speed = entry[19] / 8f;
            float awareness = entry[20] / 255f;
            Quarry target = DecodeTarget(entry[21], BinaryPrimitives.ReadInt32LittleEndian(entry[22..]));
            int phase = entry[26] >> 4;
            var move = (BossAction)(entry[26] & 15);
            if (!animal.IsDead)
            {
                animal.Position = position;
                animal.Yaw = yaw;
                animal.State = state;
                animal.Speed = speed;
                animal.Awareness = awareness;
                animal.Target = target;
                animal.BossPhase = phase;
                animal.BossMove = move;
            }
            animal.TickedAtMs = Time.GetTicksMsec();
            if (animal.Body is { } body && GodotObject.IsInstanceValid(body))
                body.ReceiveState(position, yaw, state, speed, awareness, target, phase, move);
        }
    }
}
