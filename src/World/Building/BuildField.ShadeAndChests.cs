using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Everything built by hand, one list the whole camp shares. Hosts decide, every peer renders.
/// </summary>
public sealed partial class BuildField : Node
{
    /// <summary>
    /// Shade that trees cast on a panel at <paramref name="panelPos"/>; 1 is full sun.
    /// </summary>
    private static double TreeShadeInWorld(Vector3 panelPos, Vector3 sunDir)
    {
        // With the sun at or under the horizon, or no terrain loaded, trees give no shade.
        if (sunDir.Y <= 0.02f || WorldRuntime.Current?.Surface is not { } surface)
        {
            return 1.0;
        }
        Vector3 sun = sunDir.Normalized();
        // Low sun throws longer shadows, so the search reaches 14 / sun height, capped at
        // SolarTreeShadeReach. The height is floored at 0.15, so the stretch never exceeds about
        // 93 units. At sun.Y 0.5 the stretch is 28 units.
        float reach = Mathf.Min(SolarTreeShadeReach, 14f / Mathf.Max((float)sun.Y, 0.15f));
        float x0 = (float)panelPos.X, z0 = (float)panelPos.Z;
        float x1 = x0 + (float)sun.X * reach, z1 = z0 + (float)sun.Z * reach;
        // The box around the panel-to-sun segment is padded by 5 on each side, so trees beside the
        // line still count.
        TreeId lo = TreeIndex.CellOf(Mathf.Min(x0, x1) - 5f, Mathf.Min(z0, z1) - 5f);
        TreeId hi = TreeIndex.CellOf(Mathf.Max(x0, x1) + 5f, Mathf.Max(z0, z1) + 5f);
        TreeLedger? ledger = FellField.Current?.Ledger;
        // This is one scratch buffer for every TreeIndex.At call, allocated outside the loops.
        Span<float> scratch = stackalloc float[15];
        List<(Vector3 Position, float Scale)> trees = new();
        for (int cz = lo.Cz; cz <= hi.Cz; cz++)
        {
            for (int cx = lo.Cx; cx <= hi.Cx; cx++)
            {
                // Trees at the default stage are not counted.
                if (TreeIndex.At(surface, new TreeId(cx, cz), 1f, scratch, out TreePlacement tree, ledger)
                    && tree.Stage != default)
                {
                    trees.Add((tree.Position, tree.Scale));
                }
            }
        }
        // With no trees, the panel is in full sun and the shade pass is skipped.
        if (trees.Count <= 0)
        {
            return 1.0;
        }
        return TreeShadeOnPanel(panelPos, sun, trees);
    }

    /// <summary>
    /// Pieces solid enough to keep the sun off a panel: walls, roofs and a shut door.
    /// A post or a frame is left out.
    /// </summary>
    private static bool CastsSunShade(BuildRecord piece, BuildKind kind) =>
        kind is BuildKind.Wall or BuildKind.Doorway or BuildKind.Palisade or BuildKind.Window
            or BuildKind.Gable or BuildKind.WideWindow or BuildKind.WallAngle or BuildKind.GateFrame or BuildKind.Arch
        || BuildKinds.IsRoof(kind)
        || (kind == BuildKind.Door && !piece.Open);

    /// <summary>
    /// Where the ray spent its segment part way through this piece (<paramref name="piece"/> in world
    /// space): is any of it inside? Slab test on the piece's own axes, so a tilted wall cuts where it
    /// actually is.
    /// </summary>
    private static bool RayHitsPiece(Vector3 origin, Vector3 dir, BuildRecord piece, Vector3 size,
        float minT, float maxT)
    {
        float dx = (float)(origin.X - piece.Position.X), dy = (float)(origin.Y - piece.Position.Y), dz = (float)(origin.Z - piece.Position.Z);
        float c = float.Cos(piece.Yaw), s = float.Sin(piece.Yaw);

        // Into the piece's own frame (inverse of its yaw about Y).
        float ox = dx * c - dz * s, oy = dy, oz = dx * s + dz * c;
        // The direction gets the same rotation as the offset but no translation.
        float rx = (float)dir.X * c - (float)dir.Z * s, ry = (float)dir.Y, rz = (float)dir.X * s + (float)dir.Z * c;

        // The Y slab runs from 0 to the full height, so a piece's position is its base, not its
        // middle. The half-depth never drops below 0.1, so even the thinnest piece
        // keeps some thickness to hit.
        float hw = (float)size.X * 0.5f, midY = (float)size.Y, side = Mathf.Max((float)size.Z * 0.5f, 0.1f);

        // Each axis narrows [t0, t1]. The ray is inside the box only while all three slabs
        // overlap, which means t1 >= t0 at the end.
        float t0 = minT, t1 = maxT;
        return ClipSlab(ox, rx, -hw, hw, ref t0, ref t1)
            && ClipSlab(oy, ry, 0f, midY, ref t0, ref t1)
            && ClipSlab(oz, rz, -side, side, ref t0, ref t1)
            && t1 >= t0;
    }

    /// <summary>Where the ray spent its segment inside a sphere (<paramref name="center"/> in world space).</summary>
    private static bool RayHitsSphere(Vector3 origin, Vector3 dir, Vector3 center, float radius,
        float minT, float maxT)
    {
        float ox = (float)(origin.X - center.X), oy = (float)(origin.Y - center.Y), oz = (float)(origin.Z - center.Z);
        // This assumes dir is unit length, so the quadratic's leading term is 1 and b is half its
        // linear term. The roots are then t = -b ± sqrt(disc).
        float b = ox * (float)dir.X + oy * (float)dir.Y + oz * (float)dir.Z;
        float disc = b * b - (ox * ox + oy * oy + oz * oz - radius * radius);
        if (disc < 0f)
        {
            return false;
        }
        float sq = Mathf.Sqrt(disc);
        // The hit test asks whether the entry-to-exit span overlaps [minT, maxT]. Example: origin
        // 5 before the centre along dir, radius 1: b = -5, disc = 1, so entry is 4 and exit is 6.
        return -b + sq >= minT && -b - sq <= maxT;
    }

    private static int DayOfYearFor(TimeManager time, long dayIndex)
    {
        if (time.LockedSeason is not null)
        {
            // A locked season overrides the running calendar.
            return time.EffectiveDayOfYear;
        }
        // The day index wraps to 1..DaysPerYear. Max keeps the modulo off zero. With 360 days,
        // index 360 is day 1.
        return 1 + (int)(dayIndex % Mathf.Max(time.DaysPerYear, 1));
    }

    /// <summary>
    /// In a team match a chest opens only for the team that owns it; an unowned chest, or any chest
    /// outside team play, opens for everyone.
    /// </summary>
    public static bool ChestOpensFor(SessionRules rules, int chestTeam, int openerTeam) =>
        !rules.IsPvP || rules.Teams <= 1 || chestTeam <= 0 || chestTeam == openerTeam;

    /// <summary>True when the piece is a container.</summary>
    public bool IsChest(int pieceId) => _records.TryGetValue(pieceId, out BuildRecord piece)
        && StorageSlotsOf(piece.ItemId) > 0;

    public Inventory? ChestContents(int pieceId) =>
        _chests.TryGetValue(pieceId, out Chest chest) ? chest.Items : null;

    /// <summary>
    /// Team 0 is returned when there is no chest, the same as unowned.
    /// </summary>
    public int ChestTeam(int pieceId) => _chests.TryGetValue(pieceId, out Chest chest) ? chest.Team : 0;

    /// <summary>
    /// An unknown item id has no slots, so it is no container.
    /// </summary>
    private static int StorageSlotsOf(string itemId) =>
        ItemDatabase.Has(itemId) ? ItemDatabase.Get(itemId).StorageSlots : 0;

    private void AddChest(int pieceId, ItemDefinition item, long peer)
    {
        if (item.StorageSlots > 0)
        {
            Inventory items = new(item.StorageSlots, "chest")
            {
                Filter = StoreFilterFor(item),
            };
            // Peer 0 means no placer, so the chest gets team 0, which counts as unowned.
            _chests[pieceId] = new Chest(items, peer is not 0 ? Session.Teams.TeamOf(peer) : 0);
        }
    }

    /// <summary>
    /// Build a chest's inventory and pour anything it saved back in. A chest with no save opens empty.
    /// </summary>
    private void RestoreChest(int pieceId, string itemId, StoredChest? stored)
    {
        int slots = StorageSlotsOf(itemId);
        if (slots <= 0)
        {
            return;
        }
        Inventory items = new(slots, "chest")
        {
            Filter = StoreFilterFor(ItemDatabase.Get(itemId)),
        };
        // The chest is registered before its contents are poured in. A chest with no save gets
        // team 0, which opens for everyone.
        _chests[pieceId] = new Chest(items, stored?.Team ?? 0);
        if (stored is null)
        {
            return;
        }
        // Into a scratch inventory first, so a save with more slots than the chest has now still reads whole.
        Inventory saved = new(stored.Items.Count, "saved chest");
        saved.ApplyArray(stored.Items);
        for (int slot = 0; slot < saved.Size; slot++)
        {
            ItemStack? stack = saved[slot];
            if (stack is null)
            {
                continue;
            }
            // An item keeps its saved slot while that slot still exists and is free. Otherwise it
            // goes to the first room. A positive result from Add is treated as a stack that did
            // not fit.
            if (slot < slots && items[slot] is null)
            {
                items[slot] = stack;   // The same slot it came from.
            }
            else if (items.Add(stack) > 0)
            {
                // No room left: say so in the log rather than lose it without a trace.
                GD.PrintErr($"[build] chest {pieceId} has fewer slots than it was saved with; {stack.Label} lost");
            }
        }
    }

    /// <summary>What a chest is carrying and which team owns it, for the save.</summary>
    private StoredChest? StorageOf(int pieceId) => _chests.TryGetValue(pieceId, out Chest chest)
        ? new StoredChest(chest.Team, chest.Items.ToArray())
        : null;

    // === Storage ===
    // A client cannot read a chest it is not holding — its inventory lives on the host and a remote body
    // may not even be here — so the drawer opens with a request, and the authority answers with the
    // contents. While it is open the host repeats itself whenever the contents change, which is every
    // transfer: another player can be at the same chest, and nobody should act on a copy that says four
    // wood when there are two. The drawer closes itself when its chest moves out of reach.

    /// <summary>Open a chest's drawer. It appears with its contents — instantly for the host.</summary>
    public void RequestOpenChest(int pieceId)
    {
        if (IsAuthority)
        {
            ServerOpenChest(Multiplayer.GetUniqueId(), pieceId);
        }
        else
        {
            // Peer 1 is the server in Godot's multiplayer API.
            RpcId(1, MethodName.SubmitOpenChest, pieceId);
        }
    }

    public void RequestCloseChest(int pieceId)
    {
        if (IsAuthority)
        {
            ServerCloseChest(Multiplayer.GetUniqueId(), pieceId);
        }
        else
        {
            RpcId(1, MethodName.SubmitCloseChest, pieceId);
        }
    }

    /// <summary>Host: <paramref name="peer"/> opens chest <paramref name="pieceId"/>. False when it cannot — too far, gone, claimed, or another team's.</summary>
    public bool ServerOpenChest(long peer, int pieceId)
    {
        if (!IsAuthority || !_records.TryGetValue(pieceId, out BuildRecord piece)
            || BagOf(peer) is not { } bag || !Session.Bodies.TryGetValue(peer, out Node3D body))
        {
            return false;
        }
        // A piece with no inventory yet gets an empty one on first open. It stays missing only
        // when its item has no storage slots.
        if (!_chests.TryGetValue(pieceId, out Chest chest))
        {
            RestoreChest(pieceId, piece.ItemId, null);
            if (!_chests.TryGetValue(pieceId, out chest))
            {
                return false;
            }
        }
        // The reach is ChestReach. The still-open check uses the same figure, and
        // the two must change together or a chest could close right after opening.
        if (body.GlobalPosition.DistanceSquaredTo(piece.Position) > ChestReach * ChestReach)
        {
            return false;
        }
        if (ClaimField.Current is { } hold && !hold.CanAct(piece.Position, peer, out _))
        {
            return false;
        }
        if (!ChestOpensFor(Session.Teams.Rules, chest.Team, Session.Teams.TeamOf(peer)))
        {
            bag.TellAboutChest($"This chest belongs to {SessionRules.TeamName(chest.Team)}.");
            return false;
        }
        // Only one drawer is open at a time, and a personal store is shut too. Closing also tells
        // that peer's client.
        if (bag.OpenChestId is not 0 && bag.OpenChestId != pieceId)
        {
            ServerCloseChest(peer, bag.OpenChestId);   // One at a time.
        }
        if (bag.OpenPersonalId is not 0)
        {
            ServerCloseChest(peer, bag.OpenPersonalId);
        }
        chest.Viewers.Add(peer);
        bag.AttachChest(pieceId, chest.Items);
        // The host's own bag was just attached directly, so only a remote peer needs the contents
        // sent.
        if (peer != Multiplayer.GetUniqueId())
        {
            RpcId(peer, MethodName.ChestOpened, pieceId, chest.Items.ToArray());
        }
        return true;
    }

    /// <summary>Host: stop showing chest <paramref name="pieceId"/> to <paramref name="peer"/>.</summary>
    public void ServerCloseChest(long peer, int pieceId)
    {
        if (!IsAuthority)
        {
            return;
        }
        if (IsCampStoreId(pieceId))
        {
            SectionFor(peer, pieceId)?.Viewers.Remove(peer);
        }
        else if (_chests.TryGetValue(pieceId, out Chest chest))
        {
            chest.Viewers.Remove(peer);   // A chest that is gone is gone — the spill already emptied the viewers.
        }
        BagOf(peer)?.ShowNoChest(pieceId);
        // No message goes to a peer whose body is gone.
        if (peer != Multiplayer.GetUniqueId() && Session.Bodies.ContainsKey(peer))
        {
            RpcId(peer, MethodName.ChestClosed, pieceId);
        }
    }

    /// <summary>
    /// Host: true while <paramref name="peer"/> still has the chest open and stands within reach of it.
    /// Otherwise the chest is closed for them and this returns false.
    /// </summary>
    public bool ServerChestStillOpen(long peer, int pieceId)
    {
        if (IsCampStoreId(pieceId)
            ? CampStoreStillOpen(peer, pieceId)
            : _chests.TryGetValue(pieceId, out Chest? chest)
                && chest.Viewers.Contains(peer)
                && _records.TryGetValue(pieceId, out BuildRecord piece)
                && Session.Bodies.TryGetValue(peer, out Node3D body)
                && body.GlobalPosition.DistanceSquaredTo(piece.Position) <= ChestReach * ChestReach)
        {
            return true;
        }
        // Every failed check, including a vanished body or piece, closes the drawer on that peer's
        // side as well.
        ServerCloseChest(peer, pieceId);
        return false;
    }

    /// <summary>The host changed a chest's contents: send them to everyone with it open but <paramref name="editor"/>, who has the new copy.</summary>
    public void ServerChestEdited(int pieceId, long editor = 0L)
    {
        if (IsAuthority && IsCampStoreId(pieceId))
        {
            CampStoreEdited(pieceId, editor);
            return;
        }
        if (!IsAuthority || !_chests.TryGetValue(pieceId, out Chest? chest))
        {
            return;
        }
        // The contents are built once and sent to every viewer.
        Godot.Collections.Array contents = chest.Items.ToArray();
        long host = Multiplayer.GetUniqueId();
        foreach (long viewer in chest.Viewers)
        {
            // The host reads the inventory itself. Peers without a body are skipped.
            if (viewer != host && Session.Bodies.ContainsKey(viewer))
            {
                RpcId(viewer, MethodName.ChestContentsChanged, pieceId, contents);
            }
        }
    }

    /// <summary>Host: an open chest whose player has walked away is put away.</summary>
    private void StepChests(double delta)
    {
        _chestCheckIn -= delta;
        // Chests are checked at most twice a second. The counter resets to 0.5 rather than adding,
        // so leftover time is dropped.
        if (_chestCheckIn > 0.0)
        {
            return;
        }
        _chestCheckIn = ChestCheckInterval;
        StepCampStores();
        foreach ((int pieceId, Chest chest) in _chests)
        {
            if (chest.Viewers.Count is 0)
            {
                continue;
            }
            // Snapshot first: closing removes from the set being walked.
            long[] viewers = [.. chest.Viewers];
            foreach (long viewer in viewers)
            {
                ServerChestStillOpen(viewer, pieceId);
            }
        }
    }

    /// <summary>A chest that is gone has no drawer to be in — its contents spill where it stood.</summary>
    private void SpillChest(int pieceId, Vector3 at)
    {
        // Every peer drops the solar stamp, not only the host.
        _solarStamps.Remove(pieceId);
        // The chest leaves _chests before its viewers are closed. From then on, nothing can open
        // it or look up its contents.
        if (!IsAuthority || !_chests.Remove(pieceId, out Chest? chest))
        {
            return;
        }
        foreach (long viewer in chest.Viewers.ToArray())
        {
            ServerCloseChest(viewer, pieceId);
        }
        // The scatter is seeded by piece id, so the same chest always throws its stacks the same
        // way. Each non-empty slot takes two draws in slot order.
        RandomNumberGenerator rng = new() { Seed = (ulong)pieceId };
        for (int slot = 0; slot < chest.Items.Size; slot++)
        {
            ItemStack? stack = chest.Items[slot];
            if (stack is null)
            {
                continue;
            }
            Vector3 pop = new(rng.RandfRange(-1.0f, 1.0f), 1.5f, rng.RandfRange(-1.0f, 1.0f));
            DropField.Current?.ServerSpawn(stack, at + Vector3.Up * 0.6f, pop, Vector3.Zero);
            chest.Items[slot] = null;
        }
    }

    /// <summary>A player's backpack, found where they stand.</summary>
    private PlayerInventory? BagOf(long peer) =>
        Session.Bodies.TryGetValue(peer, out Node3D body)
            ? body.GetNodeOrNull<PlayerInventory>("Inventory")
            : null;

    /// <summary>My own backpack — the one this machine's drawers sit on.</summary>
    private PlayerInventory? LocalBag =>
        Session.LocalClient?.Body is { } body ? body.GetNodeOrNull<PlayerInventory>("Inventory") : null;

    /// <summary>A client opens a chest; the host answers. Raised by that client, heard here.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitOpenChest(int pieceId)
    {
        if (IsAuthority)
        {
            // The opener is the RPC's sender, so a client can only open chests for itself.
            ServerOpenChest(Multiplayer.GetRemoteSenderId(), pieceId);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCloseChest(int pieceId)
    {
        if (IsAuthority)
        {
            ServerCloseChest(Multiplayer.GetRemoteSenderId(), pieceId);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ChestOpened(int pieceId, Godot.Collections.Array contents)
    {
        // The mode is AnyPeer, so calls that do not come from the host are dropped.
        if (!FromHost()) return;

        LocalBag?.ShowChest(pieceId, contents);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ChestContentsChanged(int pieceId, Godot.Collections.Array contents)
    {
        if (!FromHost()) return;

        PlayerInventory? bag = LocalBag;
        // An update for a drawer already closed or switched is ignored. A piece id of 0 is never a
        // chest.
        if (bag is not null && pieceId is not 0
            && (bag.OpenChestId == pieceId || bag.OpenPersonalId == pieceId))
        {
            bag.ShowChest(pieceId, contents);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ChestClosed(int pieceId)
    {
        if (!FromHost()) return;

        LocalBag?.ShowNoChest(pieceId);
    }
}
