using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Towns;

/// <summary>The towns' own walls, floors and doors - what the settlements are actually made from.</summary>
/// <remarks>
/// THE TOWN IS ONE MESH. A town lives as one node carrying a mesh for every piece in it, one
/// <see cref="MultiMesh"/> per kind of piece - so the pieces a floor and a roof are made of draw
/// together, and the biggest town draws as a few batches rather than thousands - and is switched
/// as a whole.
///
/// Only a town near the local viewer is pictured; the others near any player carry the colliders
/// alone. A town is raised within <see cref="StreamIn"/> and pulled down beyond <see cref="StreamOut"/>,
/// and which towns are near is only worked out again once someone has actually moved
/// <see cref="RestreamDistance"/>, or the authority's list of bodies has changed.
/// </remarks>
public sealed partial class SettlementStructures : Node3D
{
    /// <summary>The node's name.</summary>
    public const string NodeName = "SettlementStructures";

    /// <summary>From how near a viewer a town is raised.</summary>
    internal const float StreamIn = 550f;

    /// <summary>From how far a town is pulled down again: further than going up, so a town does
    /// not flip between the two when its viewer hovers at the edge.</summary>
    private const float StreamOut = 700f;

    /// <summary>How far a viewer has to move before which towns are near is read again.</summary>
    private const float RestreamDistance = 60f;

    /// <summary>How many queued buildings get their colliders each frame.</summary>
    private const int CollidersPerFrame = 6;

    /// <summary>The scenery's collision layer.</summary>
    private const uint SceneryLayer = 1u;

    /// <summary>The towns' own collision layer.</summary>
    public const uint TownLayer = 1u << 13;

    /// <summary>The door item whose model gives the settlement doors their leaf.</summary>
    private const string DoorItem = "wood_door";

    /// <summary>The house stair, drawn from boxes rather than a model.</summary>
    private const string HouseStairs = "house_stairs";

    /// <summary>What a piece id carries when its building is concrete.</summary>
    private const string ConcreteArt = "@concrete";

    /// <summary>The downed flags, by their town piece key, so a pane ruined before its town was
    /// drawn does not come back whole when it is.</summary>
    private static bool IsDown(long key)
    {
        // With no damage field, every piece counts as standing.
        return TownDamageField.Current?.IsDown(key) ?? false;
    }

    private readonly Dictionary<int, Node3D> _standing = new();
    private readonly Dictionary<int, TownState> _towns = new();
    /// <summary>
    /// Maps a building id to its settlement id. An entry exists only while that town stands, so
    /// changes to pieces in other towns are ignored.
    /// </summary>
    private readonly Dictionary<int, int> _settlementOfBuilding = new();

    // Building a town's colliders all in one frame is costly, so they are queued, and _Process -
    // which only runs once the node has entered the tree - builds a few each frame.
    private readonly Queue<(TownState town, SettlementBuilding building)> _pendingColliders = new();

    /// <summary>
    /// Keyed by item id, with ConcreteArt appended for concrete buildings. A null value records a
    /// model that would not load.
    /// </summary>
    private readonly Dictionary<string, PieceArt?> _art = new();
    private readonly Dictionary<long, SettlementDoor> _doors = new();
    private Node3D? _leafArt;
    private bool _leafArtLoaded;
    /// <summary>
    /// Starts out of reach, so the first frame with a local viewer always restreams.
    /// </summary>
    private Vector3 _lastStreamAt = new(float.MaxValue, float.MaxValue, float.MaxValue);
    private readonly List<Vector3> _players = new();
    /// <summary>
    /// Other players' positions as of the last restream. Movement is measured from these, not from
    /// the last read.
    /// </summary>
    private readonly List<Vector3> _playersStreamedAt = new();
    private double _playersStreamIn;

    /// <summary>The engine's clock, in seconds.</summary>
    private static double Clock => Time.GetTicksMsec() / 1000.0;

    /// <summary>From how near a camera a changed piece has the GI around it redone.</summary>
    private const float GiRefreshRange = 200f;

    /// <summary>How long a change is left alone before the GI is redone, and how rarely it is
    /// redone at all.</summary>
    private const double GiRefreshQuiet = 1.0;
    private const double GiRefreshInterval = 4.0;

    /// <summary>
    /// -1 when no refresh is pending.
    /// </summary>
    private double _giRefreshAt = -1;
    /// <summary>
    /// Negative infinity, so the first request is held back only by the quiet time.
    /// </summary>
    private double _giRefreshedAt = double.NegativeInfinity;

    /// <summary>The environment whose SDFGI was switched off for a refresh, switched back on the
    /// frame after (<see cref="StepGiRefresh"/>).</summary>
    private Godot.Environment? _giOff;
    private int _giWatchFrames;
    private double _giWorstFrame;
    // The worst of the frames BEFORE the refresh, as baseline for what the refresh cost.
    private readonly double[] _recentFrames = new double[10];
    private double _giBaseline;
    private int _recentFrame;

    /// <summary>
    /// Schedules a refresh rather than running one. Example: a change at t=10 with the last refresh
    /// at t=8 gives max(11, 12) = 12. Each further change nearby can only move the time later, so a
    /// burst of damage ends in a single refresh.
    /// </summary>
    private void RequestGiRefresh(Vector3 at)
    {
        // A headless host renders nothing, so there is no GI to redo.
        if (LaunchOptions.Headless)
        {
            return;
        }
        var camera = GetViewport()?.GetCamera3D();
        if (camera is null || camera.GlobalPosition.DistanceSquaredTo(at) > GiRefreshRange * GiRefreshRange)
        {
            return;
        }
        _giRefreshAt = Mathf.Max(Clock + GiRefreshQuiet,
            _giRefreshedAt + GiRefreshInterval);
    }

    private void StepGiRefresh(double delta)
    {
        // Recorded every frame, so the baseline always covers the ten frames just before SDFGI is
        // switched off.
        _recentFrames[_recentFrame++ % _recentFrames.Length] = delta;
        if (_giWatchFrames > 0)
        {
            _giWorstFrame = Mathf.Max(_giWorstFrame, delta);
            if (--_giWatchFrames == 0)
            {
                GD.Print($"[towns] GI redone for changed buildings; worst frame "
                    + $"{_giWorstFrame * 1000.0:0.0} ms (the {_recentFrames.Length} before it: "
                    + $"{_giBaseline * 1000.0:0.0} ms)");
            }
        }
        // SDFGI went off last frame. Switching it back on now is what redoes the GI, and the next
        // ten frames are watched for what that cost.
        if (_giOff is { } environment)
        {
            environment.SdfgiEnabled = true;
            _giOff = null;
            _giWatchFrames = 10;
            _giWorstFrame = 0;
            return;
        }
        // A value of -1 means nothing is pending; otherwise the quiet time is not over yet.
        if (_giRefreshAt < 0 || Clock < _giRefreshAt)
        {
            return;
        }
        _giRefreshAt = -1;
        _giRefreshedAt = Clock;
        // The node is in the 3D world, so this is the world's environment.
        if (GetViewport()?.FindWorld3D()?.Environment is { SdfgiEnabled: true } worldEnvironment)
        {
            // The baseline is taken before the switch, so it excludes the refresh's own frames.
            _giBaseline = _recentFrames.Max();
            worldEnvironment.SdfgiEnabled = false;
            _giOff = worldEnvironment;
        }
    }

    public override void _Ready()
    {
        BuildField.SettlementDoorChanged += OnDoorChanged;
        TownDamageField.PieceChanged += OnPieceChanged;
        // Only a player's machine draws the town proxies.
        if (!LaunchOptions.Headless)
        {
            AddChild(new TownProxies { Name = "TownProxies" });
        }
    }

    /// <summary>Takes a settlement piece's collider down right away, ahead of the host's word.</summary>
    public void PredictDown(long key)
    {
        // Only the collider is taken down here; the art, pane and door wait for PieceChanged.
        // Nothing happens while the building's collider is still queued.
        int building = TownDamageField.BuildingOf(key);
        if (_settlementOfBuilding.TryGetValue(building, out int settlement)
            && _towns.TryGetValue(settlement, out var town)
            && town.Bodies.TryGetValue(building, out var body)
            && GodotObject.IsInstanceValid(body))
        {
            body.SetStanding(TownDamageField.PieceOf(key), false);
        }
    }

    private void OnPieceChanged(long key, bool standing)
    {
        int building = TownDamageField.BuildingOf(key);
        int index = TownDamageField.PieceOf(key);
        if (!_settlementOfBuilding.TryGetValue(building, out int settlement)
            || !_towns.TryGetValue(settlement, out var town)
            || !GodotObject.IsInstanceValid(town.Root))
        {
            return;
        }

        // A changed piece changes the light around it, so the GI near it is redone.
        if (TownDamageField.TryPiece(key, out var ruin, out var placedPiece, out _))
        {
            RequestGiRefresh(new Vector3(placedPiece.X, placedPiece.Y, placedPiece.Z));
        }

        // Only a pictured town has batches; an unpictured one has none.
        if (town.Art.TryGetValue(key, out var batches))
        {
            foreach (var batch in batches)
            {
                batch.Set(key, standing);
            }
        }
        if (town.Bodies.TryGetValue(building, out var body) && GodotObject.IsInstanceValid(body))
        {
            body.SetStanding(index, standing);
        }
        if (town.Glass.TryGetValue(key, out var pane) && GodotObject.IsInstanceValid(pane))
        {
            // The pane's glass stands and falls with its piece.
            pane.SetDeferred(CollisionShape3D.PropertyName.Disabled, !standing);
        }
        // Freeing the pane's owner takes its light with it. A restored pane is relit from the
        // placement kept in Panes.
        if (!standing && town.PaneOwners.Remove(key, out var owner))
        {
            owner.QueueFree();
        }
        else if (standing && town.Panes.TryGetValue(key, out var restored))
        {
            // Back in, the light is too - into the same room it left.
            AddPaneLight(town, key, restored.Pane, restored.Room);
        }

        // A ruined door is taken down; a restored one is hung again in the living town.
        if (!standing && _doors.Remove(key, out var door))
        {
            door.QueueFree();
        }
        else if (standing && body is not null && !_doors.ContainsKey(key))
        {
            // It is the live settlement, with everything a door needs to hang: a doorway piece,
            // an item, and a collider to hang off.
            if (WorldRuntime.Current is WorldRuntime world && building < world.Field.Civil.Buildings.Count)
            {
                var civic = world.Field.Civil.Buildings[building];
                var doorPlacement = civic.Pieces[index];
                if (SettlementDoor.IsDoorway(doorPlacement.Piece)
                    && ItemDatabase.Has(doorPlacement.Piece))
                {
                    HangDoor(town.Root, civic, index, doorPlacement, ItemDatabase.Get(doorPlacement.Piece));
                }
            }
        }
    }

    /// <summary>Every door hung in the standing towns, by its id, so a change repaints its own leaf.</summary>
    public IReadOnlyDictionary<long, SettlementDoor> Doors => _doors;

    private void OnDoorChanged(long id, bool open, bool immediate)
    {
        if (_doors.TryGetValue(id, out var door) && GodotObject.IsInstanceValid(door))
        {
            door.SetOpen(open, immediate);
            // An immediate change is applied without a sound.
            if (!immediate)
            {
                // Heard where the door actually stands.
                Sfx.Play(SfxCue.Place, door.GlobalPosition + Vector3.Up, 0);
            }
        }
    }

    public override void _ExitTree()
    {
        // These are static events. Left subscribed, they would keep calling into this node after
        // it leaves the tree.
        BuildField.SettlementDoorChanged -= OnDoorChanged;
        TownDamageField.PieceChanged -= OnPieceChanged;
        _towns.Clear();
        _settlementOfBuilding.Clear();
        // The leaf was detached from its model and never entered the tree, so nothing else frees
        // it.
        _leafArt?.Free();
        _leafArt = null;
        _doors.Clear();
        foreach (var piece in _art.Values)
        {
            if (piece is not null)
            {
                foreach (var (mesh, _, _) in piece.Parts)
                {
                    mesh.Dispose();
                }
            }
        }
        _art.Clear();
        _pendingColliders.Clear();
    }

    public override void _Process(double delta)
    {
        // The queued colliders and the GI refresh go on whether or not the towns are ready.
        BuildPendingColliders();
        StepGiRefresh(delta);
        if (WorldRuntime.Current is not { Field: { Civil.BuildingsReady: true } } world)
        {
            return;
        }
        // The local viewer counts only while Target is valid and inside the tree.
        var local = Target is not null && GodotObject.IsInstanceValid(Target) && Target.IsInsideTree()
            ? Target.GlobalPosition
            : (Vector3?)null;
        // 60 x 60 is RestreamDistance squared.
        bool restream = local is { } player && player.DistanceSquaredTo(_lastStreamAt) >= 60f * 60f;
        // Every player's town, not just the local one's: on the authority, the other players'
        // bodies count as viewers too. Their list is not walked every frame - it is only read
        // once a second, so a body arriving or moving is picked up within that.
        var session = GameSession.Current;
        if (session is { IsAuthority: true })
        {
            _playersStreamIn -= delta;
            if (_playersStreamIn <= 0)
            {
                _playersStreamIn = PlayersStreamInterval;
                restream |= ReadPlayers(session);
            }
        }

        if (!restream)
        {
            return;
        }
        if (local is { } viewer)
        {
            _lastStreamAt = viewer;
        }
        // The positions are kept as of this restream, and later movement is measured against them.
        _playersStreamedAt.Clear();
        _playersStreamedAt.AddRange(_players);
        Restream(world, local, _players);
    }

    /// <summary>How often the whole server's body list is read (see <see cref="_Process"/>).</summary>
    private const double PlayersStreamInterval = 1.0;

    /// <summary>Reads every live body's position; true when their number changed or one of them
    /// has moved far enough to read which towns are near again.</summary>
    private bool ReadPlayers(GameSession session)
    {
        // Target is left out because it is passed separately as the local viewer.
        _players.Clear();
        foreach (var body in session.Bodies.Values)
        {
            if (body != Target && GodotObject.IsInstanceValid(body) && body.IsInsideTree())
            {
                _players.Add(body.GlobalPosition);
            }
        }
        // A body that joins or leaves changes the count, and that alone forces a restream.
        if (_players.Count != _playersStreamedAt.Count)
        {
            return true;
        }
        for (int index = 0; index < _players.Count; index++)
        {
            if (_players[index].DistanceSquaredTo(_playersStreamedAt[index]) >= 60f * 60f)
            {
                return true;
            }
        }
        return false;
    }

    private void Restream(WorldRuntime world, Vector3? local, List<Vector3> others)
    {
        var civil = world.Field.Civil;
        foreach (var settlement in civil.Settlements)
        {
            // Only the local viewer decides whether a town is pictured; the nearest of all viewers
            // decides whether it stands.
            float distance = local is { } here ? FlatSquared(settlement, here) : float.PositiveInfinity;
            float near = distance;
            foreach (var at in others)
            {
                near = Mathf.Min(near, FlatSquared(settlement, at));
            }
            bool standing = _towns.TryGetValue(settlement.Id, out var town);
            // A town is pictured only for the local viewer, and never on a headless host.
            bool solid = !LaunchOptions.Headless && distance < 550f * 550f;
            // A town goes up inside 550 and comes down only beyond 700; between the two it stays
            // as it is. A town that is already pictured stays pictured while only other players
            // remain near.
            if (standing && (near > StreamOut * StreamOut || solid && !town!.Pictured))
            {
                // Out past the stream-out distance, or near enough now to be pictured when it
                // was raised without: it goes, and is raised again below if it should be.
                PullDown(civil, settlement);
                standing = false;
            }
            // A town pulled down for want of a picture is raised again in the same pass, because
            // its local distance is under StreamIn.
            if (!standing && near < StreamIn * StreamIn)
            {
                var buildings = civil.BuildingsOf(settlement);
                // A settlement with no buildings is never raised and has no entry in _standing or
                // _towns.
                if (buildings.Count > 0)
                {
                    _standing[settlement.Id] = Raise(settlement, buildings, solid);
                }
            }
        }
    }

    private static float FlatSquared(Settlement settlement, Vector3 at)
    {
        // Flat: the height is left out.
        float dx = settlement.X - at.X;
        float dz = settlement.Z - at.Z;
        return dx * dx + dz * dz;
    }

    private void PullDown(SettlementNetwork civil, Settlement settlement)
    {
        var root = _standing[settlement.Id];
        // The doors first, so a later change finds them gone rather than freed.
        foreach (var child in root.GetChildren())
        {
            if (child is SettlementDoor door)
            {
                _doors.Remove(door.DoorId);
            }
        }
        // Colliders still queued for this town are skipped once its root is queued for deletion.
        root.QueueFree();
        _standing.Remove(settlement.Id);
        _towns.Remove(settlement.Id);
        foreach (var building in civil.BuildingsOf(settlement))
        {
            _settlementOfBuilding.Remove(building.Id);
        }
    }

    private Node3D Raise(Settlement settlement, IReadOnlyList<SettlementBuilding> buildings, bool pictured)
    {
        var root = new Node3D { Name = $"Town{settlement.Id}" };
        AddChild(root);
        // Whether the town is pictured is decided once, when it is raised.
        var town = new TownState { Root = root, Pictured = pictured };
        // A town raised without a picture has an empty Art map, and its batches are never built.
        if (!pictured)
        {
            GD.Print($"[towns] {settlement.Name}: {buildings.Count} building(s) made solid for the mobs");
        }
        _towns[settlement.Id] = town;
        foreach (var building in buildings)
        {
            _settlementOfBuilding[building.Id] = settlement.Id;
        }

        // The town is ONE mesh: every piece's art, per kind of piece, drawn as a MultiMesh - so a
        // village is a handful of draw calls, not a node per piece.
        if (pictured)
        {
            // Groups instances by art key and part index, giving one MultiMesh per part of each
            // kind of piece.
            var using_ = new Dictionary<(string, int), List<(Transform3D, Color, long)>>();
            foreach (var building in buildings)
            {
                for (int index = 0; index < building.Pieces.Length; index++)
                {
                    var piece = building.Pieces[index];
                    string artKey = building.Concrete ? piece.Piece + ConcreteArt : piece.Piece;
                    // A piece without art is not drawn, but it still gets its collider below.
                    if (ArtOf(artKey) is not { } art)
                    {
                        continue;
                    }
                    long key = TownDamageField.Key(building.Id, index);
                    var basis = Placement(piece, scaled: true);
                    var paint = PaintOf(piece);
                    for (int part = 0; part < art.Parts.Count; part++)
                    {
                        if (!using_.TryGetValue((artKey, part), out var slots))
                        {
                            slots = [];
                            using_[(artKey, part)] = slots;
                        }
                        // The part's own transform within the piece is applied first, then the
                        // piece's scaled placement.
                        slots.Add((basis * art.Parts[part].Transform, paint, key));
                    }
                }
            }
            foreach (var ((artKey, part), all) in using_)
            {
                // The standing pieces are front, the downed ones behind the visible count: so a
                // piece going down is a single swap and a count bump, and restoring is one back
                // (see Batch.Set).
                var slots = new List<(Transform3D, Color, long)>();
                // Example: with 10 instances and pieces 3 and 7 downed, slots 0 to 7 hold the
                // standing pieces, slots 8 and 9 the downed ones, and visible is 8.
                slots.AddRange(all.Where(piece => !IsDown(piece.Item3)));
                int visible = slots.Count;
                // Godot only accepts a new TransformFormat or UseColors while the instance count
                // is zero, so both come before InstanceCount in this initializer; setting
                // InstanceCount also allocates the slots written below.
                slots.AddRange(all.Where(piece => IsDown(piece.Item3)));

                var multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    Mesh = _art[artKey].Parts[part].Mesh,
                    InstanceCount = slots.Count,
                    VisibleInstanceCount = visible,
                };
                for (int index = 0; index < slots.Count; index++)
                {
                    multimesh.SetInstanceTransform(index, slots[index].Item1);
                    multimesh.SetInstanceColor(index, slots[index].Item2);
                }
                // A baked part neither casts shadows nor takes part in GI.
                bool baked = _art[artKey].Parts[part].Baked;
                var instance = new MultiMeshInstance3D
                {
                    Name = artKey + "_" + part,
                    Multimesh = multimesh,
                    CastShadow = baked
                        ? GeometryInstance3D.ShadowCastingSetting.Off
                        : GeometryInstance3D.ShadowCastingSetting.DoubleSided,
                    GIMode = baked ? GeometryInstance3D.GIModeEnum.Disabled
                        : GeometryInstance3D.GIModeEnum.Static,
                    // The town's own visibility range ends the whole thing.
                    VisibilityRangeEnd = StreamIn,
                    VisibilityRangeEndMargin = RestreamDistance,
                    VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
                    // The houses stand still.
                    PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
                };
                root.AddChild(instance);
                var batch = new Batch { Node = instance, Slots = slots, Visible = visible };
                for (int index = 0; index < slots.Count; index++)
                {
                    // A piece key maps to every batch its piece has a part in, so a change reaches
                    // all of them.
                    batch.SlotOf[slots[index].Item3] = index;
                    if (!town.Art.TryGetValue(slots[index].Item3, out var batches))
                    {
                        batches = [];
                        town.Art[slots[index].Item3] = batches;
                    }
                    batches.Add(batch);
                }
                // The instance now holds the multimesh; only the managed handle is let go.
                multimesh.Dispose();
            }
        }

        // The colliders are queued rather than built here: _Process builds a handful of them a
        // frame, once the node is in the tree.
        foreach (var building in buildings)
        {
            _pendingColliders.Enqueue((town, building));
        }
        return root;
    }

    /// <summary>Builds and registers the queued colliders, a few per frame.</summary>
    private void BuildPendingColliders()
    {
        // An entry dropped for a dead town still uses one of the frame's turns.
        for (int built = 0; built < CollidersPerFrame && _pendingColliders.Count > 0; built++)
        {
            var (town, building) = _pendingColliders.Dequeue();
            if (GodotObject.IsInstanceValid(town.Root) && !town.Root.IsQueuedForDeletion())
            {
                BuildOneCollider(town, building);
            }
        }
    }

    /// <summary>Builds the queued buildings' colliders near a point now, rather than a few a frame.</summary>
    /// <remarks>The others stay queued; those of a town already pulled down are dropped.</remarks>
    public void FlushPendingCollidersNear(Vector3 position, float radius = 120f)
    {
        float range = radius * radius;
        int queued = _pendingColliders.Count;
        // Passes are bounded by the starting count, so a re-queued building is not looked at
        // twice. The ones left over keep their order.
        for (int pass = 0; pass < queued && _pendingColliders.Count > 0; pass++)
        {
            var (town, building) = _pendingColliders.Dequeue();
            if (!GodotObject.IsInstanceValid(town.Root) || town.Root.IsQueuedForDeletion())
            {
                continue;
            }
            float x = building.X - position.X;
            float z = building.Z - position.Z;
            if (x * x + z * z <= range)
            {
                BuildOneCollider(town, building);
            }
            else
            {
                _pendingColliders.Enqueue((town, building));
            }
        }
    }

    /// <summary>A piece's collider: its kind, its size and where it sits.</summary>
    /// <remarks>A roof's is pulled in beneath its art, along its slope.</remarks>
    internal static (BuildKind Kind, Vector3 Size, Transform3D Shape) Solid(PiecePlacement piece, ItemDefinition item)
    {
        var kind = BuildKinds.Of(item);
        var size = item.WorldSize * new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ);
        // The placement is unscaled because the size already carries the scale.
        var shape = Placement(piece, scaled: false);
        if (kind == BuildKind.Roof)
        {
            // Example: ScaleY 1 and ScaleZ 2 give a slope of 0.5. The box loses 0.15 in height and
            // 0.6 in depth, and is raised by 0.15.
            float slope = piece.ScaleY / piece.ScaleZ;
            float inset = 0.3f;
            size = new Vector3(size.X, size.Y - inset * slope, size.Z - inset * 2f);
            shape.Origin += Vector3.Up * (inset * slope);
        }
        return (kind, size, shape);
    }

    /// <summary>A building's own body, with a collider for each of its pieces, its doors and its glass.</summary>
    private void BuildOneCollider(SettlementStructures.TownState town, SettlementBuilding building)
    {
        var body = new TownBody
        {
            Name = "SettlementBuilding" + building.Id,
            BuildingId = building.Id,
            // The towns' own layer and the scenery's.
            CollisionLayer = TownLayer | SceneryLayer,
            CollisionMask = 0u,
        };

        // A piece whose item is unknown gets neither a collider nor a door.
        for (int index = 0; index < building.Pieces.Length; index++)
        {
            var piece = building.Pieces[index];
            if (!ItemDatabase.Has(piece.Piece))
            {
                continue;
            }
            var definition = ItemDatabase.Get(piece.Piece);
            bool down = IsDown(TownDamageField.Key(building.Id, index));
            // A door is hung only in a standing doorway.
            if (SettlementDoor.IsDoorway(piece.Piece) && !down)
            {
                HangDoor(town.Root, building, index, piece, definition);
            }
            var (kind, size, shape) = Solid(piece, definition);
            // Tag records the children BuildShapes adds after this count as the piece's own, which
            // SetStanding later switches.
            int childrenBefore = body.GetChildCount();
            BuildShapes.Colliders(body, kind, size, shape);
            body.Tag(index, childrenBefore);
            // One already down starts the body missing it.
            if (down)
            {
                // The piece is tagged first, so this switch finds its shapes.
                body.SetStanding(index, false);
            }
        }

        // The body enters the tree only once all its shapes are in, then is registered so later
        // changes can reach it.
        town.Root.AddChild(body);
        town.Bodies[building.Id] = body;
        AddGlass(town, building);
    }

    /// <summary>
    /// The glazing's own panes: a thin slab in each window's aperture, grouped a house at a time -
    /// ONE body a building, its pieces' panes under it - so a pane wears the same key its art does
    /// (<see cref="TownDamageField.Key"/>).
    /// </summary>
    private static void AddGlass(SettlementStructures.TownState town, SettlementBuilding building)
    {
        // Created only on the first window, so a building without windows gets no glass body.
        StaticBody3D? glass = null;
        for (int index = 0; index < building.Pieces.Length; index++)
        {
            var piece = building.Pieces[index];
            if (!ItemDatabase.Has(piece.Piece))
            {
                continue;
            }
            var definition = ItemDatabase.Get(piece.Piece);
            var kind = BuildKinds.Of(definition);
            if (!BuildKinds.IsWindow(kind))
            {
                continue;
            }
            // The glass is on its own layer, apart from TownLayer and SceneryLayer.
            glass ??= new StaticBody3D
            {
                Name = "SettlementGlass" + building.Id,
                CollisionLayer = 1u << 12,
                CollisionMask = 0u,
            };
            long key = TownDamageField.Key(building.Id, index);
            bool down = IsDown(key);
            var size = definition.WorldSize
                * new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ);
            var (width, sill, glazing) = BuildShapes.GlazingOf(kind, size);
            // The pane is centred halfway up the glazing, above the sill. Example: a sill of 0.9
            // and glazing of 1.2 put its centre 1.5 above the piece.
            var at = Placement(piece, scaled: false) * new Transform3D(Basis.Identity,
                new Vector3(0, sill + glazing / 2f, 0));
            var shape = new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(width, glazing, size.Z) },
                Transform = at,
                // A pane already down at hang time (a client joining a ruined town) has no glass.
                Disabled = down,
            };
            glass.AddChild(shape);
            town.Glass[key] = shape;
            if (!LaunchOptions.Headless)
            {
                // The room the pane shines into: the building's centre, at the pane's height.
                var room = new Vector3(building.X, at.Origin.Y, building.Z);
                // Recorded even when the pane is down, so a restore can light it again.
                town.Panes[key] = (at, room);
                if (!down)
                {
                    AddPaneLight(town, key, at, room);
                }
            }
        }
        if (glass is not null)
        {
            town.Root.AddChild(glass);
        }
    }

    /// <summary>
    /// The pane's own light, under its own container per pane on the town's root, so taking the
    /// pane down takes its light with it and leaves every other pane's alone.
    /// </summary>
    private static void AddPaneLight(SettlementStructures.TownState town, long key, Transform3D pane, Vector3 room)
    {
        // Guards against a second light for a pane that already has one.
        if (town.PaneOwners.ContainsKey(key))
        {
            return;
        }
        var owner = new Node3D { Name = $"Pane{key:X}" };
        town.Root.AddChild(owner);
        town.PaneOwners[key] = owner;
        WindowLights.AddPane(owner, pane, room);
    }

    /// <summary>Hangs a doorway's door in its town, open or shut as the host has it.</summary>
    private void HangDoor(Node3D town, SettlementBuilding building, int index,
        PiecePlacement piece, ItemDefinition doorway)
    {
        long id = SettlementDoor.Pack(building.Id, index);
        var doorwaySize = doorway.WorldSize
            * new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ);
        // Without the door item, the leaf takes the doorway's size.
        var leafSize = ItemDatabase.Has("wood_door")
            ? ItemDatabase.Get("wood_door").WorldSize : doorwaySize;
        // The door starts in the state BuildField holds, and shut when there is no field.
        var door = SettlementDoor.Create(id, Placement(piece, scaled: false),
            doorwaySize, LeafArt()?.Duplicate() as Node3D, leafSize,
            TownLayer | SceneryLayer, BuildField.Current?.IsSettlementDoorOpen(id) ?? false);
        town.AddChild(door);
        _doors[id] = door;
    }

    /// <summary>The door leaf's own mesh, from the door item's model.</summary>
    private Node3D? LeafArt()
    {
        // The flag is set before loading, so a missing model is reported once and not retried.
        if (_leafArtLoaded)
        {
            return _leafArt;
        }
        _leafArtLoaded = true;
        if (LaunchOptions.Headless || !ItemDatabase.Has("wood_door"))
        {
            return null;
        }
        string path = ItemDatabase.Get("wood_door").ModelPath;
        if (path.Length == 0 || !ResourceLoader.Exists(path)
            || GD.Load<PackedScene>(path)?.Instantiate() is not Node3D model)
        {
            GD.PrintErr("[settlements] no model for 'wood_door'; doors go undrawn.");
            return null;
        }
        BuildingMaterials.Apply(model, bake: true);
        // The leaf is detached first, so it survives model.Free. A model without a Leaf child
        // leaves _leafArt null.
        if (model.FindChild("Leaf", true, false) is Node3D leaf)
        {
            leaf.GetParent()?.RemoveChild(leaf);
            _leafArt = leaf;
        }
        model.Free();
        return _leafArt;
    }

    /// <summary>A piece's world placement from its forward and scale.</summary>
    internal static Transform3D Placement(PiecePlacement piece, bool scaled)
    {
        var forward = new Vector3(piece.ForwardX, 0, piece.ForwardZ);
        // Right is forward turned a quarter about up. Example: forward (0, 0, 1) gives right (1,
        // 0, 0).
        var right = new Vector3(piece.ForwardZ, 0, -piece.ForwardX);
        var basis = scaled
            ? new Basis(right * piece.ScaleX, Vector3.Up * piece.ScaleY, forward * piece.ScaleZ)
            : new Basis(right, Vector3.Up, forward);
        return new Transform3D(basis, new Vector3(piece.X, piece.Y, piece.Z));
    }

    /// <summary>The multiplier that turns the definition's own tint into the piece's paint.</summary>
    private static Color PaintOf(PiecePlacement piece)
    {
        // A Paint of 0 means unpainted.
        if (piece.Paint == 0 || !ItemDatabase.Has(piece.Piece))
        {
            return Colors.White;
        }
        var defined = ItemDatabase.Get(piece.Piece).Tint;
        // Paint holds 0xRRGGBB; shifted up with 0xFF added, it reads as RGBA with full alpha.
        var paint = new Color(piece.Paint << 8 | 0xFF);
        // The 0.05 floor keeps a dark tint from dividing by zero. Example: paint red 0.5 over tint
        // red 0.25 gives a multiplier of 2.
        return new Color(paint.R / Mathf.Max(defined.R, 0.05f), paint.G / Mathf.Max(defined.G, 0.05f),
            paint.B / Mathf.Max(defined.B, 0.05f), 1f);
    }

    /// <summary>A piece's art: each part's mesh and its transform within the piece, with whether it is baked.</summary>
    private sealed record PieceArt(List<(Mesh Mesh, Transform3D Transform, bool Baked)> Parts);

    /// <summary>The part list of a model, walking its own children to the mesh instances under them.</summary>
    internal static void WalkBaking(Node node, Transform3D above,
        List<(Mesh, Transform3D, bool)> into)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is not Node3D three)
            {
                continue;
            }
            var local = above * three.Transform;
            if (three is MeshInstance3D each && each.Mesh is { } mesh)
            {
                // A part counts as baked when its GI mode is Disabled.
                into.Add((mesh, local, each.GIMode ==
                    GeometryInstance3D.GIModeEnum.Disabled));
            }
            // Walks under mesh instances too, carrying the accumulated transform down.
            WalkBaking(three, local, into);
        }
    }

    /// <summary>How high the house stair rises.</summary>
    private const float HouseStairRise = 2.7f;

    /// <summary>The house stair's art: a run of box steps, each a step higher than the one before.</summary>
    private static SettlementStructures.PieceArt HouseStairArt()
    {
        // Each step is a box from the floor to its own top, so the stair is solid beneath.
        int steps = BuildShapes.StepsFor(new Vector3(2, HouseStairRise, 2));
        float riseEach = 2f / steps;
        float reach = 2f / steps;
        // Shaded, so the steps catch the light like the rest of the town.
        var lit = new StandardMaterial3D { AlbedoColor = new Color(0.54f, 0.42f, 0.28f), Roughness = 0.8f };
        var parts = new List<(Mesh, Transform3D, bool)>();
        for (int each = 0; each < steps; each++)
        {
            float top = riseEach * (each + 1);
            var mesh = new BoxMesh { Size = new Vector3(1.9f, top, reach), Material = lit };
            // The steps run from -1 to +1 in depth. Example: 8 steps give a reach of 0.25, with
            // the first centred at -0.875 and the last at 0.875.
            parts.Add((mesh, new Transform3D(Basis.Identity,
                new Vector3(0, top / 2, (-1f + reach / 2 + reach * each)))
                , false));
        }
        return new SettlementStructures.PieceArt(parts);
    }

    private SettlementStructures.PieceArt? ArtOf(string id)
    {
        if (_art.TryGetValue(id, out var cached))
        {
            // A model that failed once fails every look: the miss is cached as a miss.
            return cached;
        }
        // The plain and concrete forms of an item are cached separately.
        bool concrete = id.EndsWith(ConcreteArt, StringComparison.Ordinal);
        string item = concrete ? id[..^ConcreteArt.Length] : id;
        var parts = PartsOf(item);
        if (concrete && parts is not null)
        {
            // The same shape, in concrete: every part that is not baked takes the concrete twin
            // of its mesh.
            parts = [.. parts.Select(part => part.Baked
                ? part : (BuildingMaterials.ConcreteTwin(part.Mesh), part.Transform, part.Baked))];
        }
        // A model with no meshes caches null without logging an error.
        var art = parts is { Count: > 0 } ? new SettlementStructures.PieceArt(parts) : null;
        if (parts is null)
        {
            GD.PrintErr($"[settlements] no model for '{id}'; its buildings go without it.");
        }
        _art[id] = art;
        return art;
    }

    /// <summary>A piece's meshes with where each sits in the whole piece, walked from the model's
    /// own scene; null when its model will not load.</summary>
    internal static List<(Mesh Mesh, Transform3D Transform, bool Baked)>?
        PartsOf(string id)
    {
        if (id == HouseStairs)
        {
            return HouseStairArt().Parts;
        }
        string path = ItemDatabase.Has(id) ? ItemDatabase.Get(id).ModelPath : string.Empty;
        if (path.Length == 0 || !ResourceLoader.Exists(path)
            || GD.Load<PackedScene>(path)?.Instantiate() is not Node3D model)
        {
            return null;
        }
        BuildingMaterials.Apply(model, bake: true);
        var parts = new List<(Mesh, Transform3D, bool)>();
        WalkBaking(model, Transform3D.Identity, parts);
        // The meshes are resources held by the list, so they outlive the freed model.
        model.Free();
        return parts;
    }

    /// <summary>
    /// The local viewer that streaming measures from; null leaves only other players as viewers.
    /// </summary>
    public Node3D? Target { get; set; }

    /// <summary>How many towns are standing at the moment.</summary>
    public int StandingCount => _standing.Count;

    /// <summary>A standing town: its root node and what stands in it, by building and by piece key.</summary>
    private sealed class TownState
    {
        public required Node3D Root;
        public bool Pictured;
        public readonly Dictionary<long, List<Batch>> Art = new();
        public readonly Dictionary<int, TownBody> Bodies = new();
        public readonly Dictionary<long, CollisionShape3D> Glass = new();
        public readonly Dictionary<long, (Transform3D Pane, Vector3 Room)> Panes = new();
        public readonly Dictionary<long, Node3D> PaneOwners = new();
    }

    /// <summary>One kind of piece's part, drawn for a whole town: the standing pieces' slots come
    /// before the visible count, the downed ones after it.</summary>
    private sealed class Batch
    {
        public required MultiMeshInstance3D Node;
        public required List<(Transform3D, Color, long)> Slots;
        public int Visible;
        public readonly Dictionary<long, int> SlotOf = new();

        /// <summary>Moves a piece's slot across the visible count, swapping it with the slot at the edge.</summary>
        public void Set(long key, bool standing)
        {
            // Reads as (slot < Visible) == standing: nothing moves when the piece already sits on
            // the side it is meant to be on, or when its key has no slot in this batch.
            if (!SlotOf.TryGetValue(key, out int slot) || slot < Visible == standing
                || !GodotObject.IsInstanceValid(Node) || Node.Multimesh is not { } multimesh)
            {
                return;
            }
            // The edge is the first downed slot when restoring, or the last standing slot when
            // taking down. Example: with Visible 5, slot 2 going down swaps with slot 4 and
            // Visible becomes 4; slot 7 then restored swaps with slot 4 and Visible is 5 again.
            int edge = standing ? Visible : Visible - 1;
            (Slots[slot], Slots[edge]) = (Slots[edge], Slots[slot]);
            // Both keys are re-mapped after the swap, or the next change to either piece would
            // move the wrong slot.
            SlotOf[Slots[slot].Item3] = slot;
            SlotOf[Slots[edge].Item3] = edge;
            Write(multimesh, slot);
            Write(multimesh, edge);
            Visible += standing ? 1 : -1;
            multimesh.VisibleInstanceCount = Visible;
            // Only this managed handle is let go; the instance still holds the multimesh.
            multimesh.Dispose();
        }

        public void Write(MultiMesh multimesh, int slot)
        {
            multimesh.SetInstanceTransform(slot, Slots[slot].Item1);
            multimesh.SetInstanceColor(slot, Slots[slot].Item2);
        }
    }
}
