using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Items;

/// <summary>
/// Everything a player is carrying and wearing: a bag of eighteen slots (nine of
/// which are the hotbar), the worn equipment, and the stack being dragged
/// on the inventory screen.
///
/// <para>This is the server-authoritative half of the inventory. The screen on a
/// client sends <see cref="SubmitOp"/> RPCs; the server applies them, resynchronises
/// the bag, and recalculates the bag's capacity.</para>
///
/// <para>It hangs off the same peer as everything else a player owns: a child
/// of the <see cref="PlayerController"/> named <see cref="NodeName"/>.</para>
/// </summary>
[GlobalClass]
public sealed partial class PlayerInventory : Node
{
    /// <summary>What every client looks a player's inventory up by.</summary>
    public const string NodeName = "Inventory";
    /// <summary>The strip along the bottom of the screen, and hotbar keys 1–9.</summary>
    public const int HotbarSlots = 9;
    /// <summary>The bag before anything with pockets is worn.</summary>
    public const int BaseSlots = 18;
    /// <summary>The bag's width.</summary>
    public const int Columns = 9;
    /// <summary>
    /// Kilograms that can be carried before worn gear adds to the limit.
    /// </summary>
    public const float BaseCarryLimit = 25f;
    /// <summary>Things that can be made at once, before anyone learns to do better.</summary>
    public const int BaseCraftQueue = 6;
    /// <summary>The crafting skill effect that grows the queue above <see cref="BaseCraftQueue"/>.</summary>
    public const string QueueSlotsEffect = "queueSlots";

    /// <summary>This inventory belongs to a bot rather than a human.
    /// No client holds the peer, so its bag is never synced to anyone.</summary>
    public bool IsBot => OwnerPeerId < 0;

    /// <summary>The chest the owning player has open, or null.
    /// Whatever they do with it is validated against this list, not the host's view of their peer.</summary>
    public Inventory? OpenChest { get; private set; }

    /// <summary>The open chest's id on the build field — how the host attributes the edits.</summary>
    public int OpenChestId { get; private set; }

    /// <summary>The owning player's own personal store, or
    /// null — set from the host's answer, like <see cref="OpenChest"/>.
    /// A chest and a personal store can be open together: two windows.</summary>
    public Inventory? OpenPersonal { get; private set; }

    /// <summary>The open personal store's id on the build field.</summary>
    public int OpenPersonalId { get; private set; }

    /// <summary>Whether any store window is open — the keys that close
    /// things treat an open personal store like an open chest.</summary>
    public bool AnyStoreOpen => OpenChest != null || OpenPersonal != null;

    /// <summary>Fires when the open chest's window should appear or refresh.
    /// The screen is a client's business; this only says the server answered.</summary>
    public event Action? ChestChanged;

    /// <summary>
    /// Which operations may touch a store: only moving, splitting and
    /// quick-moving. Anything that does not touch a store is allowed.
    /// </summary>
    public static bool ChestAllows(InventoryOp op, SlotRef from, SlotRef to)
    {
        if (!from.Area.IsStore() && !to.Area.IsStore())
            return true;
        return op is InventoryOp.Move or InventoryOp.Split or InventoryOp.QuickMove;
    }

    /// <summary>Whether a piece id names a personal store rather than a chest.</summary>
    private static bool IsPersonalId(int id)
        => BuildField.IsPersonalStoreId(id);

    /// <summary>The id of the store a slot area reads — 0 when none is
    /// open.</summary>
    public int StoreIdOf(SlotArea area)
    {
        return area switch
        {
            SlotArea.Chest => OpenChestId,
            SlotArea.PersonalStore => OpenPersonalId,
            _ => 0,
        };
    }

    /// <summary>The one or two stores an operation reads or writes — the
    /// source, and the destination when it is a different one. A quick-move
    /// from outside a store lands in the open chest.</summary>
    private (int, int) StoresTouched(InventoryOp op, SlotRef from, SlotRef to)
    {
        int source = StoreIdOf(from.Area);
        int dest = StoreIdOf(to.Area);
        if (op == InventoryOp.QuickMove && !from.Area.IsStore() && OpenChest != null)
            dest = OpenChestId;
        // The same store on both ends is reported once, so an edit inside one chest is attributed
        // once. Moving inside a chest gives (chest, 0); a quick-move from the bag gives (0,
        // chest).
        return dest != source ? (source, dest) : (source, 0);
    }

    /// <summary>
    /// Closing the window tells the host, too, so the lid comes down for
    /// everyone else. Both windows at once.
    /// </summary>
    public void CloseChest()
    {
        // The ids are copied into an array first, so clearing a window inside the loop does not
        // change what is visited.
        foreach (int id in new[] { OpenChestId, OpenPersonalId })
        {
            if (id == 0)
                continue;
            BuildField.Current?.RequestCloseChest(id);
            if (!IsServer)
                ShowNoChest(id);
        }
    }

    /// <summary>The host answered a request to open one of our stores.</summary>
    internal void AttachChest(int pieceId, Inventory chest)
    {
        if (IsPersonalId(pieceId))
        {
            OpenPersonal = chest;
            OpenPersonalId = pieceId;
        }
        else
        {
            OpenChest = chest;
            OpenChestId = pieceId;
        }
        ChestChanged?.Invoke();
    }

    /// <summary>The host is showing a store's contents. A store that is
    /// not the one open gets a new window.</summary>
    internal void ShowChest(int pieceId, Godot.Collections.Array contents)
    {
        bool personal = IsPersonalId(pieceId);
        Inventory? target = personal ? OpenPersonal : OpenChest;
        // A new window opens when none is open or when a different store's id arrives. It is sized
        // to the contents sent.
        bool opened = target == null
                      || (personal ? OpenPersonalId : OpenChestId) != pieceId;
        if (opened)
        {
            target = new Inventory(contents.Count,
                personal ? "personal store" : "chest")
            {
                Filter = personal
                    ? null
                    : BuildField.StoreFilterFor(
                        BuildField.Current?.PieceItem(pieceId)),
            };
            if (personal)
            {
                OpenPersonal = target;
                OpenPersonalId = pieceId;
            }
            else
            {
                OpenChest = target;
                OpenChestId = pieceId;
            }
        }
        target.ApplyArray(contents);
        if (opened)
            ChestChanged?.Invoke();
    }

    /// <summary>The host is closing a store. Its window goes; closing one
    /// that is not open does nothing.</summary>
    internal void ShowNoChest(int pieceId)
    {
        // The personal store is checked first. An id of 0 never closes it.
        if (pieceId != 0 && OpenPersonalId == pieceId && OpenPersonal != null)
        {
            OpenPersonal = null;
            OpenPersonalId = 0;
            ChestChanged?.Invoke();
            return;
        }

        if (OpenChestId != pieceId || OpenChest == null)
            return;
        OpenChest = null;
        OpenChestId = 0;
        ChestChanged?.Invoke();
    }

    /// <summary>A line about a store for the owning player's screen.</summary>
    internal void TellAboutChest(string text) => Tell(text);

    /// <summary>A store's contents changed on the host — tell the build field,
    /// so the edit is attributed and saved.</summary>
    private void ChestEdited(int storeId)
    {
        // Only the host records edits, and an id of 0 means no store was involved.
        if (IsServer && storeId != 0)
            BuildField.Current?.ServerChestEdited(storeId, OwnerPeerId);
    }

    /// <summary>
    /// Quick-move through an open store: out of a store into the bag (past the
    /// hotbar first), or from the bag or cursor into the open chest. Null when
    /// no chest is involved, so the equipment rule applies instead.
    /// </summary>
    private bool? QuickMoveChest(SlotRef from, ItemStack stack, Inventory source)
    {
        // A store area with no store open reads as the empty NoChest and falls through. Out of a
        // store, the bag past the hotbar is tried first, then the whole bag.
        if (from.Area.IsStore() && Container(from.Area).Size > 0)
            return Deposit(source, from.Index, stack, Main,
                       HotbarSlots, Main.Size) || Deposit(
                       source, from.Index, stack, Main, 0, Main.Size);

        Inventory? chest = OpenChest;
        if (chest == null
            || from.Area is not (SlotArea.Main or SlotArea.Cursor))
            return null;
        return Deposit(source, from.Index, stack, chest, 0, chest.Size);
    }

    /// <summary>
    /// Maximum crafts the bench accepts at once: the base plus what the
    /// crafting skill's queue effect adds, at most 64 more.
    /// </summary>
    public static int CraftQueueFor(float queueSlots)
        => BaseCraftQueue + Math.Clamp(Mathf.FloorToInt(queueSlots + 0.0001f),
               0, 64);

    /// <summary>The most crafts at once anyone could reach — the skill's
    /// effect at its cap.</summary>
    public static int CraftQueueCeiling
    {
        get
        {
            SkillDefinition? def = SkillDatabase.Get("crafting");
            return CraftQueueFor(def != null
                && def.Effects.TryGetValue(QueueSlotsEffect, out float slots)
                    ? slots : 0f);
        }
    }

    /// <summary>
    /// How many crafts the bench accepts from this player at once, right now:
    /// the host's skill table on the host, the local skill book on a client.
    /// </summary>
    public int CraftQueueLimit
    {
        get
        {
            // The host uses its own skill table for this player. A client uses its local skill
            // book.
            float slots = IsServer
                ? SkillField.Current?.HostEffect(OwnerPeerId, "crafting",
                                                 QueueSlotsEffect) ?? 0f
                : SkillBook.Effect("crafting", QueueSlotsEffect);
            return CraftQueueFor(slots);
        }
    }

    /// <summary>
    /// The bag, of <see cref="BaseSlots"/> slots until you wear something with
    /// pockets in it.
    /// </summary>
    public Inventory Main { get; } = new(BaseSlots, "main");

    /// <summary>The worn equipment, one slot per entry of the equipment layout.</summary>
    public Inventory Equipment { get; } =
        new(EquipmentLayout.Order.Length, "equipment");

    /// <summary>
    /// The single slot under the cursor while a drag is in progress. Server-side
    /// so a cancelled drag can be put back; the client keeps its own mirror.
    /// </summary>
    public Inventory Cursor { get; } = new(1, "cursor");

    public event Action? Changed;
    public event Action? SelectionChanged;

    /// <summary>A line of feedback for this player only: a pull abandoned for want of room, a craft not
    /// started. Never a broadcast and never a sync reason, so it lands where it is caused and nowhere else.</summary>
    public event Action<string>? Notice;

    /// <summary>Shows a line in this player's log.</summary>
    public void SendNotice(string text) => Notice?.Invoke(text);

    /// <summary>
    /// Everything this player has on the bench, in start order. The host writes
    /// it; every peer reads its own through <see cref="Crafting"/>.
    /// </summary>
    private readonly List<CraftJob> _crafting = new();
    public IReadOnlyList<CraftJob> Crafting => _crafting;

    /// <summary>
    /// Raised whenever <see cref="Crafting"/> changed — on the host, and on the
    /// owning client when the host's queue arrives.
    /// </summary>
    public event Action? CraftingChanged;

    /// <summary>The body this inventory belongs to.</summary>
    public PlayerController Body
    {
        get
        {
            // This is resolved lazily, so the body can be read before _Ready has run.
            if (_body != null)
                return _body;
            if (GetParent() is not PlayerController p)
                throw new InvalidOperationException("PlayerInventory must be a child of a PlayerController.");
            return _body = p;
        }
    }

    private PlayerController? _body;
    private NetworkService? _net;

    /// <summary>
    /// Whose inventory this is: the peer the body belongs to, or the host's
    /// while there is no body yet.
    /// </summary>
    public long OwnerPeerId => _body?.PeerId ?? 1;

    /// <summary>The server end, and the only one holding anything it did not say so itself.</summary>
    public bool IsServer => _net?.IsAuthority ?? true;

    /// <summary>
    /// This client's own inventory. Sending an operation from anyone else's
    /// would move our items in response to their drags.
    /// </summary>
    public bool IsOwner => !IsBot && (_net == null || OwnerPeerId == _net.LocalPeerId);

    /// <summary>
    /// Whether the server has put this player's bag in place yet. Until it has,
    /// the bag on this machine is whatever Main was built with: every slot None,
    /// and not a claim to nakedness.
    /// </summary>
    public bool HasState { get; private set; }

    /// <summary>
    /// Whether drawing a player's hands from their own inventory is right here:
    /// offline, or this peer's own bag.
    /// </summary>
    private bool DrawsHand => _net == null || !_net.IsOnline || IsOwner;

    /// <summary>The selected hotbar slot, 0–8.</summary>
    public int Selected
    {
        get => _selected;
        set
        {
            // The index wraps, so scrolling past either end comes round: -1 becomes 8, and 9
            // becomes 0.
            int next = Mathf.PosMod(value, HotbarSlots);
            if (next == _selected)
                return;
            _selected = next;
            // A PlayerInventory can be set before _Ready; remember the body
            // once it is there.
            _body ??= GetParent() as PlayerController;
            // Another player's hand is drawn from elsewhere while online, not from this inventory.
            if (DrawsHand)
                _body?.UpdateHeldWeapon(HandStack);
            SelectionChanged?.Invoke();
        }
    }

    private int _selected;

    /// <summary>The item in hand: the selected hotbar stack, unless the hands
    /// are stowed or the player is parachuting.</summary>
    public ItemStack? HandStack => _body is { HandsStowed: true } or { IsParachuting: true }
        ? null : SelectedStack;

    /// <summary>The item in the selected hotbar slot, or null.</summary>
    public ItemStack? SelectedStack => Main[_selected];

    /// <summary>
    /// Put the hand back to what the selected slot says.
    /// </summary>
    internal void RefreshHand()
    {
        if (DrawsHand)
            _body?.UpdateHeldWeapon(HandStack);
    }

    /// <summary>
    /// The bag's size right now: the base, plus whatever the worn gear adds.
    /// Applied by <see cref="RefreshCapacity"/>.
    /// </summary>
    public int Capacity => BaseSlots + Equipment.WornTotals().ExtraSlots;

    public float ArmourTotal => Equipment.WornTotals().Armour;

    public float WarmthTotal => Equipment.WornTotals().Warmth;

    public float FireResistanceTotal => Equipment.WornTotals().FireResistance;

    /// <summary>Everything carried: bag, worn equipment, and the dragged stack.</summary>
    public float TotalWeight => Main.TotalWeight + Equipment.TotalWeight + Cursor.TotalWeight;

    /// <summary>What can be carried before the player is overloaded; worn gear can raise it.</summary>
    public float CarryLimit => BaseCarryLimit + Equipment.WornCarryKg();

    /// <summary>
    /// Being at exactly the limit does not count as overloaded.
    /// </summary>
    public bool Overloaded => TotalWeight > CarryLimit;

    /// <summary>
    /// Millisecond of the last shot, for the rate cap.
    /// </summary>
    private ulong _lastShotMs;

    /// <summary>Rounds fired, against which reported spent cartridges are metered.</summary>
    private readonly SpentRounds _spent = new();
    private readonly RandomNumberGenerator _spentRng = new();

    public override void _Ready()
    {
        if (GetParent() is not PlayerController body)
        {
            GD.PrintErr("PlayerInventory must be a child of a PlayerController.");
            return;
        }
        _body = body;
        _net = NetworkService.Instance;

        // A stack fits a worn slot only when its equipment slot matches that position in the
        // layout. Indices outside the layout are refused.
        Equipment.Filter = (index, stack) =>
            index >= 0 && index < EquipmentLayout.Order.Length
            && stack.Definition.Slot == EquipmentLayout.Order[index];

        Main.Changed += RaiseChanged;
        // The hand and the worn look follow the bag and the equipment, and only on the peers that
        // draw them.
        Main.Changed += () => { if (DrawsHand) _body?.UpdateHeldWeapon(HandStack); };
        Equipment.Changed += RaiseChanged;
        Equipment.Changed += () => { if (DrawsHand) _body?.Dress(WornItemIds); };
        Cursor.Changed += RaiseChanged;

        if (DrawsHand)
        {
            _body.UpdateHeldWeapon(HandStack);

            // A player already wearing something when they spawn would otherwise
            // stay undressed until they changed something.
            _body.Dress(WornItemIds);
        }
    }

    /// <summary>Whichever structure a slot belongs to.</summary>
    public Inventory Container(SlotArea area) => area switch
    {
        SlotArea.Equipment => Equipment,
        SlotArea.Cursor => Cursor,
        SlotArea.Chest => OpenChest ?? NoChest,
        SlotArea.PersonalStore => OpenPersonal ?? NoChest,
        _ => Main,
    };

    public ItemStack? At(SlotRef slot) => Container(slot.Area)[slot.Index];

    /// <summary>Hotbar slot by number, 0–8; null out of range.</summary>
    public ItemStack? Hotbar(int index)
        => index is >= 0 and < HotbarSlots ? Main[index] : null;

    /// <summary>What is being carried and worn — by the bot as much as anyone.</summary>
    public int CountOf(string itemId) => Main.CountOf(itemId) + Equipment.CountOf(itemId);

    /// <summary>
    /// The definition ids of everything this player is wearing — what every
    /// client renders the body wearing.
    /// </summary>
    public IEnumerable<string> WornItemIds
        => System.Linq.Enumerable.Select(Equipment.Stacks, s => s.ItemId);

    public ItemStack? Worn(EquipSlot slot) => Equipment[EquipmentLayout.IndexOf(slot)];

    /// <summary>Carry out an operation: applied directly on the server; on the
    /// owning client predicted and sent to the server.</summary>
    public void Perform(InventoryOp op, SlotRef from, SlotRef to = default, int amount = 0)
    {
        // Eating or drinking what does no good is refused up front, with a
        // line saying why.
        if (op == InventoryOp.Use && WastedUse(from))
            return;

        // Only moves, splits and quick-moves may touch a store.
        if (!ChestAllows(op, from, to))
            return;

        // The stores are worked out from the slot references, then both are marked edited only if
        // the operation succeeded.
        if (IsServer)
        {
            var (src, dst) = StoresTouched(op, from, to);
            if (ApplyOp(op, from, to, amount, authoritative: true))
            {
                PushSync();
                ChestEdited(src);
                ChestEdited(dst);
            }
            return;
        }

        if (!IsOwner)
            return;

        // The prediction runs first so the screen answers at once. The host's sync corrects it
        // afterwards.
        ApplyOp(op, from, to, amount, authoritative: false);   // prediction
        // Reliable: a dropped click would leave the two bags out of step for good.
        RpcId(1, MethodName.SubmitOp, (int)op, (int)from.Area, from.Index,
              (int)to.Area, to.Index, amount);
    }

    /// <summary>
    /// Client: ask the host to move this dropped item into our bag. The claim is
    /// resolved where the drop lives.
    /// </summary>
    public void RequestPickup(int dropId)
    {
        _body.NotifyPickup();
        if (IsServer)
            ServerPickup(dropId);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitPickup, dropId);
    }

    /// <summary>
    /// Client: ask the host to take this piece down for its materials. The
    /// refund is decided where the piece lives.
    /// </summary>
    public void RequestDismantle(int pieceId)
    {
        if (IsServer)
            ServerDismantle(pieceId);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitDismantle, pieceId);
    }

    /// <summary>
    /// Client: ask the host to set a recipe going. The server still gets to
    /// refuse it (a bench out of reach, materials gone, a full queue).
    /// </summary>
    public void RequestCraft(string recipeId)
    {
        if (IsServer)
            ServerCraft(recipeId);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitCraft, recipeId);
    }

    /// <summary>How close a patient must stand to be treated.</summary>
    public const float TreatReach = 2.5f;
    /// <summary>Allowance on top of <see cref="TreatReach"/> for the two peers' positions lagging.</summary>
    private const float TreatReachSlack = 1f;

    /// <summary>
    /// How many treatments of other players have been given.
    /// </summary>
    public static int TreatmentsDone { get; private set; }

    /// <summary>
    /// Client: ask the host to treat a player with the item in this slot. The
    /// medicine, the patient's vitals and the range are all judged on the host.
    /// </summary>
    public void RequestTreat(int index, long patientPeerId)
    {
        if (IsServer)
            ServerTreat(index, patientPeerId);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitTreat, index, patientPeerId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitTreat(int index, long patientPeerId)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerTreat(index, patientPeerId);
    }

    /// <summary>
    /// Host: treat another living player in reach with the medicine in this bag
    /// slot. Both players are told; the healer's first aid counts it.
    /// </summary>
    public bool ServerTreat(int index, long patientPeerId)
    {
        if (!IsServer || index < 0 || index >= Main.Size)
            return false;
        ItemStack? stack = Main[index];
        if (stack == null || stack.IsEmpty)
            return false;

        ItemDefinition medicine = stack.Definition;
        if (!PlayerVitals.IsMedicine(medicine))
        {
            Tell(medicine.DisplayName + " cannot be used on someone else.");
            return false;
        }

        PlayerSession? patient = null;
        // The patient is matched by peer id among the host's sessions. With no session, the list
        // is empty and nothing is found.
        foreach (PlayerSession session in NetworkSession?.Host?.Players ?? Array.Empty<PlayerSession>())
        {
            if (session.PeerId == patientPeerId)
            {
                patient = session;
                break;
            }
        }

        // Never oneself, and only a living patient.
        if (patientPeerId == OwnerPeerId
            || patient?.Body3D is not PlayerController patientBody
            || !IsInstanceValid(patientBody) || patientBody.IsDead)
            return false;
        var vitals = patientBody.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals == null || vitals.IsDead)
            return false;

        // A patient may stand up to 3.5 m away: the reach plus the allowance for lag.
        if (_body.IsDead
            || _body.GlobalPosition.DistanceTo(patientBody.GlobalPosition) > TreatReach + TreatReachSlack)
        {
            Tell("Too far from " + patient.DisplayName + " to treat them.");
            return false;
        }
        if (!vitals.CanConsume(medicine))
        {
            Tell(patient.DisplayName + " has no need of " + medicine.DisplayName + " right now.");
            return false;
        }

        // This is asked before the treatment, because once the need is met the answer would
        // change.
        bool treats = vitals.WouldTreat(medicine);
        if (!vitals.ServerTreat(medicine))
            return false;

        stack.Count--;
        Main.NotifyChanged();
        RefreshCapacity(true);
        PushSync();
        // First aid is counted only when the medicine treated something, and never for a bot.
        if (treats && !IsBot)
            SkillField.Current?.Grant(OwnerPeerId, "first_aid", "treat", 1f);
        // This is static, so it counts treatments given by every inventory on this machine.
        TreatmentsDone++;

        string healer = HealerName();
        Tell($"Treated {patient.DisplayName} with {medicine.DisplayName}.");
        patientBody.GetNodeOrNull<PlayerInventory>(Interned.Path(NodeName))
            ?.Tell(healer + " treated you with " + medicine.DisplayName + ".");
        GD.Print($"[inventory] {healer} treated {patient.DisplayName} with {medicine.Id}");
        return true;
    }

    /// <summary>This player's display name, as the patient is told it.</summary>
    private string HealerName()
    {
        foreach (PlayerSession session in NetworkSession?.Host?.Players ?? Array.Empty<PlayerSession>())
        {
            if (session.PeerId == OwnerPeerId)
                return session.DisplayName;
        }
        return "Someone";
    }

    /// <summary>
    /// Counts the first job in the queue down: on the host for real, on the
    /// owning client as a local mirror. A finished job goes into the bag, or at
    /// the player's feet when there is no room.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_crafting.Count == 0)
            return;
        CraftJob c = _crafting[0];
        if (!IsServer)
        {
            if (IsOwner && !c.Stalled)    // the mirrored bench counts down locally
                c.Remaining = Mathf.Max(0.05f,
                                        c.Remaining - (float)delta);
            return;
        }
        // recipe may have gone (resync across versions): drop, not crash on Output
        var recipe = RecipeDatabase.Get(c.RecipeId);
        if (recipe == null)
        {
            GD.PrintErr($"PlayerInventory: queued recipe '{c.RecipeId}' no longer exists; dropping it.");
            _crafting.RemoveAt(0);             // slot 0 is the active one
            PushCrafting();
            return;
        }

        // The bench must still be in reach. A job walked away from is not lost —
        // it waits for the return — but it does not move either.
        bool stalled = recipe.NeedsStation && !StationInReach(recipe.StationId);
        // The queue is pushed only when the stall state changes, not every frame.
        if (stalled != c.Stalled)
        {
            c.Stalled = stalled;
            if (stalled)
            {
                Tell($"Too far from the {recipe.StationName}; {recipe.DisplayName} is waiting.");
            }
            PushCrafting();
        }

        if (stalled)
            return;

        c.Remaining -= (float)delta;
        if (c.Remaining > 0f)
        {
            return;
        }

        _crafting.RemoveAt(0);
        var made = new ItemStack(recipe.Output.ItemId, recipe.Output.Count);
        // Main.Add consumes from `made`. Whatever is left over did not fit.
        Main.Add(made);
        if (!made.IsEmpty)
        {
            Throw(made);   // no room: it goes out at your feet rather than being lost
        }
        Tell($"Crafted {recipe.DisplayName}.");
        Stats.OfficialStatsField.Current?.Crafted(OwnerPeerId);

        // Cooked food made at a fire counts for cooking instead of crafting.
        bool countedAsCooking = false;
        // Food cooked at a campfire earns cooking experience for each item made, and no crafting
        // experience.
        if (recipe.StationId == "campfire")
        {
            ItemDefinition? cooked = ItemDatabase.Get(recipe.Output.ItemId);
            if (cooked != null && PlayerVitals.IsCookedFood(cooked))
            {
                SkillField.Current?.Grant(OwnerPeerId, "cooking",
                                          "cook", recipe.Output.Count);
                countedAsCooking = true;
            }
        }
        if (!countedAsCooking)
        {
            SkillField.Current?.Grant(OwnerPeerId, "crafting", "craft", 1f);
            // Time is credited in minutes: a 90 s job earns 1.5.
            SkillField.Current?.Grant(OwnerPeerId, "crafting", "craftMinute",
                                      c.TotalSeconds / 60f);
        }
        CueOwner(Sfx.CraftCue(recipe.StationId), crafted: true);
        PushSync();
        PushCrafting();
    }

    /// <summary>Client: ask to stop making the job at this queue index. Its materials come back in full.</summary>
    public void RequestCancelCraft(int index)
    {
        if (IsServer)
            ServerCancelCraft(index);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitCancelCraft, index);
    }

    /// <summary>Put whatever is on the cursor back: into the bag if there is room.</summary>
    public void ReturnCursor()
    {
        if (Cursor[0] != null)
            Perform(InventoryOp.QuickMove, SlotRef.Cursor);
    }

    // ------------------------------------------------------------------
    // Server-side operations
    // ------------------------------------------------------------------

    /// <summary>
    /// Applies one operation. Authoritative on the host; on the owning client a
    /// prediction, which says nothing and drops nothing on the ground.
    /// </summary>
    private bool ApplyOp(InventoryOp op, SlotRef from, SlotRef to, int amount, bool authoritative)
    {
        // RefreshCapacity always returns true, so a chained call leaves the result as the
        // operation's own.
        return op switch
        {
            InventoryOp.Move => MoveStack(from, to, amount) && RefreshCapacity(authoritative),
            InventoryOp.Split => SplitToCursor(from, amount),
            InventoryOp.QuickMove => QuickMove(from) && RefreshCapacity(authoritative),
            InventoryOp.Use => UseSlot(from, authoritative) && RefreshCapacity(authoritative),
            InventoryOp.Drop => DropSlot(from, amount, authoritative),
            InventoryOp.Sort => SortStorage(),
            InventoryOp.Fire => FireSlot(from, authoritative),
            InventoryOp.Wear => WearSlot(from),
            InventoryOp.WearWorn => WearWorn(),
            InventoryOp.Reload => ReloadSlot(from, authoritative),
            InventoryOp.Repair => RepairSlot(from, authoritative),
            InventoryOp.RepairAll => RepairAll(authoritative),
            InventoryOp.DebugRepair => DebugRepair(from, authoritative),
            InventoryOp.DebugRestock => DebugRestock(from, authoritative) && RefreshCapacity(authoritative),
            InventoryOp.SetFireMode => SetFireMode(from, (FireMode)amount),
            InventoryOp.Attach => AttachMod(from, to, authoritative) && RefreshCapacity(authoritative),
            InventoryOp.Detach => DetachMod(from, amount, authoritative) && RefreshCapacity(authoritative),
            _ => false,
        };
    }

    /// <summary>
    /// Fits the module at <paramref name="from"/> onto the watch or firearm at
    /// <paramref name="to"/>. A module already in that place comes off: into the
    /// freed slot when it fits there, else into the bag.
    /// </summary>
    private bool AttachMod(SlotRef from, SlotRef to, bool authoritative)
    {
        if (from == to || At(from) is not { } module || At(to) is not { } host)
            return false;

        // A watch takes a module in its first free slot, or swaps out the first.
        var watch = host.Definition.Watch;
        if (watch != null && module.Definition.WatchModule != null)
        {
            string slot = "mod1";
            // The first empty modN slot is used. When every slot is full, mod1 is swapped out.
            for (int i = 0; i < watch.Slots; i++)
            {
                string candidate = $"mod{i + 1}";
                if (host.ModIn(candidate).Length == 0)
                {
                    slot = candidate;
                    break;
                }
            }
            string old = host.ModIn(slot);
            Inventory source = Container(from.Area);
            // With a single module, the slot it leaves is the first home for the module coming
            // off, so the bag is checked only when part of the stack stays behind.
            if (old.Length > 0 && module.Count > 1 && Main.RoomFor(new ItemStack(old, 1)) < 1)
            {
                if (authoritative)
                    Tell("No room in the bag for the module coming off.");
                return false;
            }
            module.Count--;
            if (module.IsEmpty)
                source[from.Index] = null;
            host.Mods = WatchMods.With(host.Mods, slot, module.ItemId);
            if (old.Length > 0)
            {
                if (source[from.Index] == null && source.Accepts(from.Index, new ItemStack(old, 1)))
                    source[from.Index] = new ItemStack(old, 1);
                else
                    Main.Add(new ItemStack(old, 1));
            }
            source.NotifyChanged();
            Container(to.Area).NotifyChanged();
            return true;
        }

        var attachment = module.Definition.Attachment;
        if (attachment == null || host.Definition.Firearm == null)
            return false;
        if (!attachment.FitsOn(host.Definition))
        {
            if (authoritative)
                Tell(module.Definition.DisplayName + " does not fit the " + host.Definition.DisplayName + ".");
            return false;
        }

        string previous = host.ModIn(attachment.Slot);
        Inventory from​Container = Container(from.Area);
        if (previous.Length > 0 && module.Count > 1 && Main.RoomFor(new ItemStack(previous, 1)) < 1)
        {
            if (authoritative)
                Tell("No room in the bag for the module coming off.");
            return false;
        }
        module.Count--;
        if (module.IsEmpty)
            from​Container[from.Index] = null;
        host.Mods = WeaponMods.With(host.Mods, attachment.Slot, module.ItemId);
        if (previous.Length > 0)
        {
            if (from​Container[from.Index] == null && from​Container.Accepts(from.Index, new ItemStack(previous, 1)))
                from​Container[from.Index] = new ItemStack(previous, 1);
            else
                Main.Add(new ItemStack(previous, 1));
        }
        from​Container.NotifyChanged();
        Container(to.Area).NotifyChanged();
        return true;
    }

    /// <summary>
    /// Takes the module in place <paramref name="slotIndex"/> off the watch or
    /// firearm at <paramref name="from"/> and puts it in the bag.
    /// </summary>
    private bool DetachMod(SlotRef from, int slotIndex, bool authoritative)
    {
        var stack = At(from);
        if (stack == null)
            return false;

        var watch = stack.Definition.Watch;
        if (watch != null)
        {
            if (slotIndex < 0 || slotIndex >= watch.Slots)
                return false;
            // Places are numbered from 1: index 0 is "mod1".
            string slot = $"mod{slotIndex + 1}";
            string moduleId = stack.ModIn(slot);
            if (moduleId.Length == 0)
                return false;
            var module = new ItemStack(moduleId, 1);
            if (Main.RoomFor(module) < 1)
            {
                if (authoritative)
                    Tell("No room in the bag for it.");
                return false;
            }
            // An empty id clears the place.
            stack.Mods = WatchMods.With(stack.Mods, slot, string.Empty);
            Main.Add(module);
            Container(from.Area).NotifyChanged();
            return true;
        }

        var firearm = stack.Firearm;
        if (firearm == null || slotIndex < 0 || slotIndex >= firearm.Slots.Count)
            return false;
        string place = firearm.Slots[slotIndex];
        string attachedId = stack.ModIn(place);
        if (attachedId.Length == 0)
            return false;
        var attached = new ItemStack(attachedId, 1);
        if (Main.RoomFor(attached) < 1)
        {
            if (authoritative)
                Tell("No room in the bag for it.");
            return false;
        }
        stack.Mods = WeaponMods.With(stack.Mods, place, string.Empty);
        Main.Add(attached);
        Container(from.Area).NotifyChanged();
        return true;
    }

    // ------------------------------------------------------------------
    // Cheats — gated, so they can sit next to the machinery above harmlessly
    // ------------------------------------------------------------------

    /// <summary>The refit's default ammunition floor.</summary>
    public const int DebugRefitRounds = 200;

    /// <summary>
    /// Debug repair and restock are free in a debug build.
    /// </summary>
    public static bool DebugCheatsAllowed => OS.IsDebugBuild();

    /// <summary>
    /// Whether debug repair and restock may run: always in a debug build and
    /// for a client's own prediction; otherwise the host allows only its
    /// operators.
    /// </summary>
    private bool CheatsAllowed(bool authoritative)
    {
        // A client's prediction is always let through. The host's refusal is the one that counts.
        if (DebugCheatsAllowed || !authoritative)
            return true;
        var host = NetworkSession?.Host;
        return host != null
            && host.TryGetPlayer(OwnerPeerId, out var player)
            && host.IsOperator(player);
    }

    /// <summary>
    /// The host's dev tool: one sequence that fixes everything this bag has
    /// wrong. Every worn and carried item mended, every firearm topped up,
    /// and the ammunition carried for every firearm brought to at least
    /// <paramref name="minRounds"/>. Returns what it did, for the chat confirmation.
    /// </summary>
    public string ServerDebugRefit(int minRounds = DebugRefitRounds)
    {
        if (!IsServer)
            return "Only the host can refit a player.";

        int mended = 0, loaded = 0;
        // Ammunition shared by several firearms is topped up once. The ordinal sort keeps the
        // summary in a fixed order.
        var ammo = new SortedSet<string>(StringComparer.Ordinal);
        foreach (Inventory inv in new[] { Main, Equipment, Cursor })
        {
            bool changed = false;
            foreach (ItemStack slot in inv.Stacks)
            {
                if (slot.CanRepair)
                {
                    slot.Condition = 1f;
                    mended++;
                    changed = true;
                }
                FirearmSpec? gun = slot.Definition.Firearm;
                if (gun != null)
                {
                    if (gun.AmmoItem.Length > 0)
                        ammo.Add(gun.AmmoItem);
                    if (slot.Loaded < gun.Capacity)
                    {
                        slot.Loaded = gun.Capacity;
                        loaded++;
                        changed = true;
                    }
                }
            }
            if (changed)
                inv.NotifyChanged();
        }

        var topped = new List<string>();
        foreach (string item in ammo)
        {
            // Only what is missing is given: 140 rounds carried against a floor of 200 gives 60
            // more.
            int owed = minRounds - CountOf(item);
            if (owed <= 0 || !ItemDatabase.Has(item))
                continue;
            ServerGive(new ItemStack(item, owed));
            topped.Add($"{owed} {ItemDatabase.Get(item).DisplayName}");
        }

        RefreshCapacity(true);
        PushSync();

        string summary = $"mended {mended}, loaded {loaded}";
        if (topped.Count > 0)
            summary += ", gave " + string.Join(", ", topped);
        else if (ammo.Count > 0)
            summary += ", ammunition already topped up";
        Tell($"[debug] Refit: {summary}.");
        // The returned line names the body for whoever ran the refit. The player sees the line
        // above.
        return $"Refit {Body.Name}: {summary}.";
    }

    /// <summary>
    /// Whether debug restock has anything to add to this stack — something
    /// below its ceiling, or a firearm with rounds left to chamber.
    /// </summary>
    public static bool CanDebugRestock(ItemStack stack)
    {
        // A non-stackable firearm qualifies only when its magazine has room left.
        if (stack.Definition.Stackable && stack.Count < stack.Definition.MaxStack)
            return true;
        FirearmSpec? spec = stack.Definition.Firearm;
        return spec != null && stack.Loaded < spec.Capacity;
    }

    /// <summary>
    /// Mends a single item to full condition.
    /// </summary>
    private bool DebugRepair(SlotRef from, bool authoritative)
    {
        if (!CheatsAllowed(authoritative))
        {
            if (authoritative)
                Tell("[debug] Refused: this server only lets operators use debug repair.");
            return false;
        }
        var stack = At(from);
        if (stack == null || !stack.CanRepair)
            return false;

        stack.Condition = 1f;
        if (authoritative)
        {
            Container(from.Area).NotifyChanged();
            Tell($"[debug] Repaired {stack.Definition.DisplayName}.");
        }
        return true;
    }

    /// <summary>
    /// Restocks a single item: a stackable's count to its ceiling, and a
    /// firearm's magazine to full.
    /// </summary>
    private bool DebugRestock(SlotRef from, bool authoritative)
    {
        if (!CheatsAllowed(authoritative))
        {
            if (authoritative)
                Tell("[debug] Refused: this server only lets operators use debug restock.");
            return false;
        }
        var stack = At(from);
        if (stack == null || !CanDebugRestock(stack))
            return false;

        if (stack.Definition.Stackable)
            stack.Count = stack.Definition.MaxStack;
        FirearmSpec? spec = stack.Definition.Firearm;
        if (spec != null)
            stack.Loaded = spec.Capacity;

        if (authoritative)
        {
            Container(from.Area).NotifyChanged();
            Tell($"[debug] Restocked {stack.Definition.DisplayName}.");
        }
        return true;
    }

    private bool WearSlot(SlotRef from)
    {
        var stack = At(from);
        if (stack == null || !stack.TracksCondition || stack.Definition.Uses <= 0 || stack.IsBroken)
            return false;

        bool broke = stack.UseOnce();
        Container(from.Area).NotifyChanged();
        if (broke)
            Notice?.Invoke("Your " + stack.Definition.DisplayName + " breaks.");
        return true;
    }

    /// <summary>
    /// Wears every worn piece of armour that tracks its condition by one use at
    /// once. One notice per piece that breaks.
    /// </summary>
    private bool WearWorn()
    {
        // Only worn armour that tracks condition and is not already broken is counted. When none
        // qualifies, this returns false and nothing is synced.
        var breaking = new List<ItemStack>();
        bool anyTracked = false;
        for (int i = 0; i < Equipment.Size; i++)
        {
            var stack = Equipment[i];
            if (stack == null || stack.Definition.Armour <= 0f || !stack.TracksCondition
                || stack.Definition.Uses <= 0 || stack.IsBroken)
                continue;
            anyTracked = true;
            if (stack.UseOnce())
                breaking.Add(stack);
        }
        if (!anyTracked)
            return false;

        Equipment.NotifyChanged();
        foreach (var stack in breaking)
            Notice?.Invoke("Your " + stack.Definition.DisplayName + " falls apart.");
        return true;
    }

    /// <summary>
    /// Counts repairs for the statistics: the host's own player's local tally,
    /// and everyone's official stats.
    /// </summary>
    private void CountRepairs(int count)
    {
        // only the host's own player has a local tracker
        if (OwnerPeerId == 1)
            for (int i = 0; i < count; i++)
                Stats.CharacterStatsTracker.Current?.RecordItemRepaired();
        Stats.OfficialStatsField.Current?.Repaired(OwnerPeerId, count);
    }

    private bool RepairSlot(SlotRef from, bool authoritative)
    {
        var stack = At(from);
        if (stack == null || !stack.CanRepair)
            return false;

        if (!StationInReach("workbench"))
        {
            Tell("Needs a " + ItemDatabase.StationName("workbench") + " nearby to repair.");
            return false;
        }

        var costs = RepairSystem.GetCost(stack);
        if (!RepairSystem.CanAfford(stack, CountOf))
        {
            Tell($"Not enough materials to repair {stack.Definition.DisplayName}.");
            return false;
        }

        // The prediction reports success but leaves condition and materials untouched. The host's
        // sync is what shows the item mended.
        if (authoritative)
        {
            foreach (var ing in costs)
                Main.Remove(ing.ItemId, ing.Count);
            stack.Condition = 1f;
            Container(from.Area).NotifyChanged();
            Tell($"Repaired {stack.Definition.DisplayName}.");
            CountRepairs(1);
            CueOwner(SfxCue.CraftWorkbench);
        }
        return true;
    }

    private bool RepairAll(bool authoritative)
    {
        if (!StationInReach("workbench"))
        {
            Tell("Needs a " + ItemDatabase.StationName("workbench") + " nearby to repair.");
            return false;
        }

        var repairable = RepairSystem.GetAllRepairable(this);
        if (repairable.Count == 0)
        {
            Tell("All gear is already in pristine condition.");
            return false;
        }

        int repairedCount = 0;
        foreach (var (slotRef, stack) in repairable)
        {
            // On the host, each item is priced against what is left after the items before it were
            // paid for. A prediction removes nothing, so it can count more repairs than the host
            // allows.
            if (RepairSystem.CanAfford(stack, CountOf))
            {
                if (authoritative)
                {
                    foreach (var ing in RepairSystem.GetCost(stack))
                        Main.Remove(ing.ItemId, ing.Count);
                    stack.Condition = 1f;
                    Container(slotRef.Area).NotifyChanged();
                }
                repairedCount++;
            }
        }

        if (repairedCount == 0)
        {
            Tell("Not enough materials to repair any gear.");
            return false;
        }

        if (authoritative)
        {
            Tell($"Repaired {repairedCount} item{(repairedCount > 1 ? "s" : "")}.");
            CountRepairs(repairedCount);
            CueOwner(SfxCue.CraftWorkbench);
        }
        return true;
    }

    private bool FireSlot(SlotRef from, bool authoritative)
    {
        var stack = At(from);
        if (stack?.Definition.Firearm is not { } spec || stack.RoundsLoaded <= 0)
            return false;

        if (authoritative)
        {
            // No faster than half the weapon's interval; the host's check is
            // the one that matters.
            ulong now = Time.GetTicksMsec();
            // The first shot after spawning is never refused, because nothing has been fired yet.
            // After that, shots must be at least half the weapon's interval apart: a 0.1 s
            // interval allows one every 50 ms.
            if (_lastShotMs != 0
                && now - _lastShotMs < (ulong)(spec.FireInterval * 500f))
                return false;
            _lastShotMs = now;
            // Each host-side shot is recorded, so the cartridges a client reports later can be
            // checked against it.
            _spent.Shot(spec.AmmoItem, spec.Range, spec.Recover, _spentRng.Randf(), now);
        }

        stack.Loaded--;
        Container(from.Area).NotifyChanged();
        return true;
    }

    private bool SetFireMode(SlotRef from, FireMode mode)
    {
        var stack = At(from);
        // The mode must be one this firearm offers. Choosing the current mode again is no change
        // and sends nothing.
        if (stack?.Definition.Firearm is not { } spec
            || Array.IndexOf(spec.Modes, mode) < 0 || stack.Mode == mode)
            return false;

        stack.Mode = mode;
        Container(from.Area).NotifyChanged();
        return true;
    }

    /// <summary>
    /// Why this firearm can't be reloaded right now, or the empty string. The one place that
    /// asks, so the screen's button and <see cref="ReloadSlot"/> cannot disagree, and so a
    /// refusal can be said rather than only leaving the button dimmed.
    /// </summary>
    public string ReloadBlocker(ItemStack? stack)
    {
        if (stack?.Definition.Firearm is not { } spec)
            return "Nothing to reload.";

        // -1 rounds loaded: no magazine is in.
        bool fits = spec.UsesMagazine && stack.Loaded == -1;
        if (fits && Main.CountOf(spec.MagazineItem) <= 0)
            return "No " + ItemDatabase.Get(spec.MagazineItem).DisplayName + ".";
        if (stack.RoundsLoaded >= spec.Capacity)
            return "Already full.";
        // With no magazine in but one in the bag, a lack of rounds does not block: the magazine
        // goes in on its own.
        if (Main.CountOf(spec.AmmoItem) <= 0 && !fits)
            return "No " + ItemDatabase.Get(spec.AmmoItem).DisplayName + ".";
        return "";
    }

    private bool ReloadSlot(SlotRef from, bool authoritative)
    {
        var stack = At(from);
        if (stack?.Definition.Firearm is not { } spec)
            return false;

        string blocker = ReloadBlocker(stack);
        if (blocker.Length > 0)
        {
            if (authoritative)
                Tell(blocker);
            return false;
        }

        // A magazine weapon with no magazine in takes one from the bag first;
        // then it is filled with rounds as far as the bag allows.
        if (spec.UsesMagazine && stack.Loaded == -1)
        {
            // Remove reports how many it took, so a magazine gone since the check refuses the
            // reload.
            if (Main.Remove(spec.MagazineItem, 1) < 1)
                return false;
            stack.Loaded = 0;
        }

        // Reloading fills only as far as the bag allows. With capacity 30, 12 loaded and 10 rounds
        // carried, it ends at 22.
        int need = spec.Capacity - stack.RoundsLoaded;
        stack.Loaded = stack.RoundsLoaded + Main.Remove(spec.AmmoItem, need);
        Container(from.Area).NotifyChanged();
        return true;
    }

    /// <summary>
    /// Moves <paramref name="amount"/> (all when 0) from one slot to another:
    /// into an empty slot, onto a matching stack, or — whole stacks only — by
    /// swapping places.
    /// </summary>
    private bool MoveStack(SlotRef from, SlotRef to, int amount)
    {
        if (from == to || At(from) is not { } stack)
            return false;

        Inventory source = Container(from.Area);
        Inventory target = Container(to.Area);
        if (!target.IsValid(to.Index) || !target.Accepts(to.Index, stack))
            return false;

        amount = amount <= 0 ? stack.Count : Mathf.Min(amount, stack.Count);
        ItemStack? there = target[to.Index];
        if (there == null)
        {
            if (amount >= stack.Count)
            {
                // A whole stack moves by reference into the new slot. Only a partial move creates
                // a new stack.
                source[from.Index] = null;
                target[to.Index] = stack;
            }
            else
            {
                target[to.Index] = stack.Take(amount);
                source.NotifyChanged();
            }
            return true;
        }

        if (there.CanStackWith(stack))
        {
            // Only as much as the target has room for is lifted. Whatever the target's Absorb
            // turns down is added back to the source stack, so no items are created or lost.
            ItemStack? moved = stack.Take(Mathf.Min(amount, there.SpaceLeft));
            if (moved == null)
                return false;
            there.Absorb(moved);
            if (!moved.IsEmpty)
                stack.Count += moved.Count;
            source.NotifyChanged();
            target.NotifyChanged();
            return true;
        }

        // A swap needs the whole stack and a source slot that accepts what comes back. This keeps,
        // for example, a helmet from being swapped into a boot slot.
        if (amount < stack.Count || !source.Accepts(from.Index, there))
            return false;
        source[from.Index] = there;
        target[to.Index] = stack;
        return true;
    }

    /// <summary>
    /// Lifts part of a stack onto the cursor: half when no amount is given.
    /// </summary>
    private bool SplitToCursor(SlotRef from, int amount)
    {
        var stack = At(from);
        if (stack == null || stack.Count < 2 || !stack.Definition.Stackable)
            return false;

        // With no amount given, half is taken, rounded down: 7 lifts 3 and leaves 4. A stack of 1
        // cannot be split, which the check above prevents.
        amount = amount <= 0 ? stack.Count / 2 : Mathf.Clamp(amount, 1, stack.Count);
        ItemStack? held = Cursor[0];
        if (held != null && !held.CanStackWith(stack))
            return false;

        ItemStack? split = stack.Take(amount);
        if (split == null)
            return false;
        if (held == null)
        {
            Cursor[0] = split;
        }
        else
        {
            held.Absorb(split);
            // Any part of the split that the held stack could not absorb goes back where it came
            // from.
            stack.Count += split.Count;
            Cursor.NotifyChanged();
        }
        Container(from.Area).NotifyChanged();
        return true;
    }

    /// <summary>
    /// Shift-click: through an open store; off the body into the bag; onto the
    /// body when its slot is free; otherwise between the hotbar and the rest of
    /// the bag.
    /// </summary>
    private bool QuickMove(SlotRef from)
    {
        var stack = At(from);
        if (stack == null)
            return false;

        Inventory source = Container(from.Area);
        if (QuickMoveChest(from, stack, source) is bool moved)
            return moved;

        if (from.Area == SlotArea.Equipment)
            return Deposit(source, from.Index, stack, Main, 0, Main.Size);

        // A quick-move onto the body happens only when the matching worn slot is empty. It never
        // swaps with what is already worn.
        int slot = EquipmentLayout.IndexOf(stack.Definition.Slot);
        if (slot >= 0 && Equipment[slot] == null)
            return Deposit(source, from.Index, stack, Equipment, slot, slot + 1);

        // From the hotbar, a quick-move sends items into the rest of the bag only.
        if (from.Area == SlotArea.Main && from.Index < HotbarSlots)
            return Deposit(source, from.Index, stack, Main, HotbarSlots, Main.Size);

        // From the rest of the bag, the hotbar is tried first; from the cursor, any slot. Both
        // fall back to the whole bag.
        return Deposit(source, from.Index, stack, Main, 0,
                   from.Area == SlotArea.Cursor ? Main.Size : HotbarSlots)
               || Deposit(source, from.Index, stack, Main, 0, Main.Size);
    }

    /// <summary>
    /// Adds as much of the stack as fits into slots [from, to) of the target;
    /// empties the source slot when all of it went. False when nothing moved.
    /// </summary>
    private static bool Deposit(Inventory source, int index, ItemStack stack,
                                Inventory target, int from, int to)
    {
        // Target.Add consumes from the stack itself, so the count before and after is the only
        // record of what moved.
        int before = stack.Count;
        target.Add(stack, from, to);
        if (stack.Count == before)
            return false;
        if (stack.IsEmpty)
            source[index] = null;
        else
            source.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Whether using this consumable would do nothing for its owner right now.
    /// Says why, and keeps the item.
    /// </summary>
    private bool WastedUse(SlotRef from)
    {
        // Only the owner asks this, so the refusal is said where the player is. Using worn gear
        // takes it off, so worn gear is never a wasted use.
        if (!IsOwner || At(from) is not { } stack || from.Area == SlotArea.Equipment)
            return false;

        ItemDefinition item = stack.Definition;
        if (!item.IsConsumable || item.Effects.Count == 0)
            return false;
        var vitals = _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals == null || vitals.CanConsume(item))
            return false;

        Notice?.Invoke(vitals.IsAtConsumableCapacity && PlayerVitals.IsFoodOrDrink(item)
            ? "Can't consume more right now; still digesting."
            : "No need for " + item.DisplayName + " right now.");
        return true;
    }

    /// <summary>
    /// Uses an item: takes off what is worn, puts on what can be worn, and
    /// consumes a consumable.
    /// </summary>
    private bool UseSlot(SlotRef from, bool authoritative)
    {
        var stack = At(from);
        if (stack == null)
            return false;

        ItemDefinition item = stack.Definition;
        // Using something that is worn takes it off.
        if (from.Area == SlotArea.Equipment)
            return QuickMove(from);

        if (item.IsEquipment)
        {
            int slot = EquipmentLayout.IndexOf(item.Slot);
            // The whole stack goes to its worn slot, swapping with whatever is already there.
            return slot >= 0 && MoveStack(from, SlotRef.Equipment(slot), stack.Count);
        }

        if (!item.IsConsumable)
        {
            if (authoritative)
                Tell(item.DisplayName + " cannot be used yet.");
            return false;
        }

        // Asked before consuming: whether this use treats anything.
        PlayerVitals? hostVitals = authoritative
            ? _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"))
            : null;
        bool treats = hostVitals?.WouldTreat(item) ?? false;

        if (IsOwner && _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals")) is { } vitals)
        {
            if (!vitals.CanConsume(item))
            {
                if (authoritative)
                    Tell(vitals.IsAtConsumableCapacity && PlayerVitals.IsFoodOrDrink(item)
                        ? "Can't consume more right now; still digesting."
                        : PlayerVitals.IsFoodOrDrink(item)
                            ? "Too full for " + item.DisplayName + " right now."
                            : "No need for " + item.DisplayName + " right now.");
                return false;
            }
            vitals.Consume(item);
        }

        stack.Count--;
        Container(from.Area).NotifyChanged();

        if (authoritative && SkillField.Current is { } skills)
        {
            if (treats)
                skills.Grant(OwnerPeerId, "first_aid", "treat", 1f);
            if (PlayerVitals.IsCookedFood(item))
                skills.Grant(OwnerPeerId, "cooking", "eatCooked", 1f);
        }

        if (authoritative)
        {
            var effects = PlayerVitals.Resolve(item.Effects);
            string detail = effects.Count > 0
                ? " (" + string.Join(", ", effects.Select(e => $"{e.Item1} {e.Item2:+0;-0}")) + ")"
                : "";
            Tell("Used " + item.DisplayName + detail + ".");
        }
        return true;
    }

    /// <summary>
    /// Drops <paramref name="amount"/> (all when 0) at the player's feet.
    /// </summary>
    private bool DropSlot(SlotRef from, int amount, bool authoritative)
    {
        var stack = At(from);
        if (stack == null)
            return false;

        amount = amount <= 0 ? stack.Count : Mathf.Min(amount, stack.Count);
        ItemStack? dropped = stack.Take(amount);
        if (dropped == null)
            return false;

        Container(from.Area).NotifyChanged();
        if (authoritative)
        {
            Throw(dropped);
            Tell("Dropped " + dropped.Label + ".");
        }
        return true;
    }

    /// <summary>
    /// Puts the bag past the hotbar in order; the hotbar stays as it is.
    /// </summary>
    private bool SortStorage()
    {
        // The sort starts at HotbarSlots, so the hotbar keeps its order.
        Main.Sort(HotbarSlots, Main.Size);
        return true;
    }

    /// <summary>
    /// An empty stand-in for a store area with no store open.
    /// </summary>
    private static readonly Inventory NoChest = new(0, "no chest");

    /// <summary>
    /// Applies a capacity change: growing leaves the new slots empty; shrinking
    /// re-stacks the now-homeless items where they fit, and on the host drops
    /// the rest at the player's feet. Always true, so it can chain after an
    /// operation.
    /// </summary>
    internal bool RefreshCapacity(bool authoritative)
    {
        int wanted = Capacity;
        if (wanted == Main.Size)
            return true;

        foreach (ItemStack overflow in Main.Resize(wanted))
        {
            // Re-stacks onto earlier slots where the item is already present;
            // anything still left over really is homeless.
            Main.Add(overflow, 0, int.MaxValue);
            if (!overflow.IsEmpty)
            {
                if (authoritative)
                {
                    Throw(overflow);
                    Tell($"No room for {overflow.Label} — dropped it.");
                }
            }
        }
        return true;
    }

    private void Throw(ItemStack stack)
    {
        // Without a drop field, there is nowhere to put the item. This is logged, and the item is
        // gone.
        if (DropField.Current is not { } field)
        {
            GD.PrintErr("PlayerInventory: no DropField in this session; the item is lost.");
            return;
        }
        field.ServerThrow(stack, _body.GlobalPosition, _body.ModelYaw);
    }

    private void ServerPickup(int dropId)
    {
        var field = DropField.Current;
        if (field?.Find(dropId) is not { } drop || _body == null)
            return;

        // Only as much as the bag has room for is taken from the drop. The rest of the drop stays
        // on the ground.
        int room = Main.RoomFor(drop.Stack);
        if (room <= 0)
        {
            Tell("No room for that.");
            return;
        }
        int want = Mathf.Min(room, drop.Stack.Count);
        var taken = field.ServerTake(dropId, _body.GlobalPosition, want);
        if (taken == null)
            return;
        // taking has begun: one bend-over, however the rest of this goes
        _body.NotifyPickup();
        // The label is taken before Main.Add, which empties the stack it is given.
        string label = taken.Label;
        Main.Add(taken);
        // If the bag fills between the room check and the add, the leftover is thrown back rather
        // than lost.
        if (!taken.IsEmpty)
            field.ServerThrow(taken, _body.GlobalPosition, _body.ModelYaw);

        // A buildable piece that was just picked up is turned straight back into its materials.
        UnpackBuildingPieces();

        Tell($"Picked up {label}.");
        CueOwner(Sfx.PickupCue(taken.Definition));   // what thud you feel depends on what you took
        PushSync();
    }

    /// <summary>
    /// Gives the player a stack, and says where it went; what does not fit goes
    /// at their feet. Buildable pieces are refused.
    /// </summary>
    public bool ServerGive(ItemStack stack)
    {
        if (!IsServer || stack.IsEmpty || stack.Definition.IsBuildable)
            return false;
        // The label is taken before Main.Add consumes the stack.
        string label = stack.Label;
        Main.Add(stack);
        if (!stack.IsEmpty)
            Throw(stack);   // no room: it goes out at their feet
        Tell($"Received {label}.");
        PushSync();
        return true;
    }

    public bool ServerTake(IReadOnlyList<(string ItemId, int Count)> costs)
    {
        if (!IsServer)
            return false;

        // Count before removing: nothing is taken unless all of it is there.
        foreach (var (itemId, count) in costs)
            if (Main.CountOf(itemId) < count)
                return false;

        foreach (var (itemId, count) in costs)
            Main.Remove(itemId, count);
        PushSync();
        return true;
    }

    public ItemStack? ServerTakeSlot(int slot, int count)
    {
        if (!IsServer)
            return null;
        ItemStack? held = Main[slot];
        if (held == null)
            return null;
        ItemStack? taken = held.Take(count);
        if (taken == null)
            return null;
        Main[slot] = held;
        PushSync();
        return taken;
    }

    /// <summary>
    /// Puts as much of the stack into the bag as the carry limit allows.
    /// Returns how much was added; the rest stays in <paramref name="stack"/>.
    /// </summary>
    public int AddWithoutOverloading(ItemStack stack)
    {
        if (stack.IsEmpty || Overloaded)
            return 0;

        float weight = stack.Definition.Weight;
        int take = stack.Count;
        if (weight > 0f)
        {
            float room = CarryLimit - TotalWeight;
            // The epsilon lets an exact fit through despite float error. With 6 kg of room and 2
            // kg items, (6.0001 / 2) floors to 3, not 2. When there is no room at all, nothing is
            // taken.
            take = room <= 0f ? 0 : Mathf.Min(stack.Count,
                Mathf.FloorToInt((room + 0.0001f) / weight));
        }
        if (take <= 0)
            return 0;
        // When the whole stack is within the weight allowance, it goes in directly. The return
        // value is what the bag actually held room for, which may be less than the allowance.
        if (take >= stack.Count)
        {
            int before = stack.Count;
            Main.Add(stack);
            return before - stack.Count;
        }

        ItemStack? part = stack.Take(take);
        if (part == null)
            return 0;
        int added = part.Count;
        Main.Add(part);
        int addedNow = added - part.Count;
        // Whatever the bag would not hold goes back onto the caller's stack, so the caller sees
        // exactly what was left.
        if (!part.IsEmpty)
            stack.Count += part.Count;
        return addedNow;
    }

    /// <summary>
    /// Host-only: hands out a dismantle's refunds — into the bag as far as the
    /// carry limit allows, the rest dropped at the piece. Reports the labels of
    /// both, for the chat line.
    /// </summary>
    public void ServerDistributeDismantleRefund(
        IReadOnlyList<ItemStack> refunds,
        Vector3 piecePosition,
        DropField? drops,
        out List<string> inBagLabels,
        out List<string> droppedLabels)
    {
        inBagLabels = new();
        droppedLabels = new();
        if (!IsServer)
            return;

        // Drops start 0.4 m above the piece's origin rather than at it.
        Vector3 dropAt = piecePosition + Vector3.Up * 0.4f;
        int radialIndex = 0;
        foreach (ItemStack refund in refunds)
        {
            if (refund.IsEmpty)
                continue;
            int taken = AddWithoutOverloading(refund);
            if (taken > 0)
                inBagLabels.Add(new ItemStack(refund.ItemId, taken).Label);
            if (refund.IsEmpty)
                continue;
            droppedLabels.Add(refund.Label);
            if (drops != null)
            {
                // Fan the drop out so piled refunds do not z-fight at one point.
                float angle = radialIndex++ * 2.39996f;
                var vel = new Vector3(Mathf.Cos(angle) * 0.7f, 1.0f, Mathf.Sin(angle) * 0.7f);
                drops.ServerSpawn(refund, dropAt, vel, Vector3.Zero);
            }
        }
    }

    private void ServerDismantle(int pieceId)
    {
        if (!IsServer)
            return;
        var field = BuildField.Current;
        if (field == null || _body == null || !_body.HoldingHammer)
            return;
        // within six metres of the piece
        if (!field.TryGetRecord(pieceId, out var record)
            || _body.GlobalPosition.DistanceSquaredTo(record.Position) > 36f)
            return;

        string? itemId = field.ServerDismantlePiece(pieceId, OwnerPeerId);
        if (itemId == null)
            return;

        string itemName = ItemDatabase.Has(itemId)
            ? ItemDatabase.Get(itemId).DisplayName
            : "piece";
        var refunds = new List<ItemStack>();
        float effort = SkillField.Current?.HostFactor(OwnerPeerId, "construction",
                                                      "buildCost") ?? 1f;
        var recipe = BuildPlans.For(itemId);
        if (recipe != null)
        {
            foreach (var ingredient in recipe.Ingredients)
            {
                // Each ingredient's refund is worked out from 0.9 of its cost, with the builder's
                // skill factor applied.
                int back = BuildField.RefundCount(ingredient.Count,
                    0.9f, null, effort);
                if (back > 0 && ItemDatabase.Has(ingredient.ItemId))
                    refunds.Add(new ItemStack(ingredient.ItemId, back));
            }
        }

        ServerDistributeDismantleRefund(
            refunds,
            record.Position,
            DropField.Current,
            out var inBag,
            out var dropped);

        string outcome = (inBag.Count, dropped.Count) switch
        {
            (0, 0) => $"Took down the {itemName}.",
            (_, 0) => $"Took down the {itemName}: got back {string.Join(", ", inBag)}.",
            (0, _) => $"Took down the {itemName}: dropped {string.Join(", ", dropped)} (carry limit).",
            _ => $"Took down the {itemName}: got back {string.Join(", ", inBag)}; dropped {string.Join(", ", dropped)}.",
        };
        Tell(outcome);
        PushSync();
    }

    /// <summary>
    /// Client: a cartridge of <paramref name="ammo"/> left this barrel at
    /// <paramref name="at"/>; the host puts the spent round on the ground there.
    /// </summary>
    public void ReportSpent(string ammo, Vector3 at)
    {
        if (IsServer)
            ServerSpent(ammo, at);
        else if (IsOwner)
        {
            RpcId(1, MethodName.SubmitSpent, ammo, at);
        }
    }

    /// <summary>
    /// Client → host: the cartridge this shooter just fired, and where. The
    /// position comes from the client unchecked; <see cref="SpentRounds"/>
    /// meters what it will accept against the rounds actually fired.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitSpent(string ammo, Vector3 at)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerSpent(ammo, at);
    }

    private void ServerSpent(string ammo, Vector3 at)
    {
        if (!IsServer || _body == null)
            return;
        var field = DropField.Current;
        if (field == null)
            return;
        // A NaN or infinite position is refused before it reaches distance checks or spawning.
        if (!at.IsFinite())
            return;

        // Cartridges are accepted only as rounds actually fired allow, weighed by how far the spot
        // is from the body.
        if (!_spent.Take(ammo, _body.GlobalPosition.DistanceTo(at), Time.GetTicksMsec()))
            return;

        field.ServerSpawn(new ItemStack(ammo, 1), at, Vector3.Zero, Vector3.Zero);
    }

    // ------------------------------------------------------------------
    // Building
    // ------------------------------------------------------------------

    /// <summary>
    /// What the local player last asked the host to place, and when.
    /// </summary>
    public (Vector3 Place, ulong AtMs)? LastBuildRequest { get; private set; }

    /// <summary>
    /// Client → host: ask to put this blueprint down here. Every check is the
    /// host's, against this inventory's own body.
    /// </summary>
    public void RequestBuild(string blueprintId, Vector3 position, float yaw)
    {
        LastBuildRequest = (position, Time.GetTicksMsec());
        if (IsServer)
            ServerBuild(blueprintId, position, yaw);
        else if (IsOwner)
        {
            RpcId(1, MethodName.SubmitBuild, blueprintId, position, yaw);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitBuild(string blueprintId, Vector3 position, float yaw)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerBuild(blueprintId, position, yaw);
    }

    /// <summary>One ingredient of a planned build: its whole cost, and how much of
    /// it the bag and the ground pay, with the ground drops that may be used.</summary>
    public readonly record struct BuildSpend(string ItemId, int TotalCost, int FromBag,
                                             int FromGround, List<int>? GroundDropIds);

    /// <summary>
    /// Plans a build's payment before any is taken: every ingredient's cost
    /// (after the builder's thrift) from the bag first, and any shortfall from
    /// drops on the ground within reach of the builder. False, with nothing
    /// planned, when even the ground can't cover it.
    /// </summary>
    public bool TryPlanBuildSpend(RecipeDefinition plan, float thrift, DropField? drops,
                                          Vector3? builderPosition, PhysicsDirectSpaceState3D? space, Rid excludeRid,
                                          out List<BuildSpend> spend)
    {
        // The same item twice in one recipe is summed before it is priced.
        var combined = new List<(string ItemId, int Total)>(plan.Ingredients.Count);
        // An item listed twice in one recipe is priced as one total, so the bag is not counted
        // twice for it. An ingredient whose cost comes out at 0 or below is left out altogether.
        foreach (var ingredient in plan.Ingredients)
        {
            int cost = BuildField.BuildCost(ingredient.Count, thrift);
            if (cost <= 0)
                continue;
            int at = combined.FindIndex(entry => entry.ItemId == ingredient.ItemId);
            if (at >= 0)
                combined[at] = (ingredient.ItemId, combined[at].Total + cost);
            else
                combined.Add((ingredient.ItemId, cost));
        }

        spend = new List<BuildSpend>(combined.Count);
        foreach (var (itemId, totalCost) in combined)
        {
            // The bag pays first, up to the full cost; only the rest is looked for on the ground
            // within 8 m.
            int fromBag = Mathf.Min(Main.CountOf(itemId), totalCost);
            int shortfall = totalCost - fromBag;
            if (shortfall <= 0)
            {
                spend.Add(new BuildSpend(itemId, totalCost, fromBag, 0, null));
                continue;
            }

            // No drop field, or no position to search from, means the
            // shortfall can never be covered from the ground.
            if (drops == null || builderPosition is not { } origin)
            {
                // On refusal the plan is emptied, so a caller never acts on half a plan.
                spend.Clear();
                return false;
            }

            var eligible = drops.FindAccessibleNear(itemId, origin, 8f, out int available,
                space, excludeRid);
            if (available < shortfall)
            {
                spend.Clear();
                return false;
            }
            spend.Add(new BuildSpend(itemId, totalCost, fromBag, shortfall, eligible));
        }
        return true;
    }

    /// <summary>
    /// Takes the planned cost: from the bag first, and from the planned ground
    /// drops for whatever the bag no longer covers. <paramref name="buildTarget"/>
    /// is where the piece went up.
    /// </summary>
    public void ServerApplyBuildSpend(IReadOnlyList<BuildSpend> spend,
                                              DropField? drops, Vector3? buildTarget = null)
    {
        if (!IsServer)
            return;

        foreach (var s in spend)
        {
            // The bag is read again at payment time. Anything that has left it since planning is
            // made up from the ground drops in the plan.
            int fromBag = Main.Remove(s.ItemId, s.TotalCost);
            int shortfall = s.TotalCost - fromBag;

            // guaranteed by TryPlanBuildSpend: ground always covers its own shortfall
            if (shortfall > 0 && drops != null && s.GroundDropIds != null)
                drops.ServerConsumeFromIds(s.GroundDropIds, shortfall, buildTarget);
        }
    }

    private void ServerBuild(string blueprintId, Vector3 position, float yaw)
    {
        if (!IsServer)
            return;
        var blueprint = BuildPlans.For(blueprintId);
        var field = BuildField.Current;
        if (blueprint == null || field == null)
            return;

        if (blueprint.NeedsStation && !field.HasStation(position, blueprint.StationId, true))
        {
            Tell($"A {blueprint.DisplayName} has to be built near a {blueprint.StationName}.");
            return;
        }
        float effort = Stats.Skills.SkillField.Current?.HostFactor(
            OwnerPeerId, "construction", "buildCost") ?? 1f;

        var drops = DropField.Current;
        // Ground drops are searched from the builder's body, when it is still there.
        bool validBody = IsInstanceValid(_body);
        Vector3? builderPosition = validBody ? _body.GlobalPosition : null;
        PhysicsDirectSpaceState3D? space = validBody && _body.IsInsideTree()
            ? _body.GetWorld3D()?.DirectSpaceState
            : null;
        // The builder's own body is left out of the ground search.
        Rid excludeRid = validBody ? _body.GetRid() : default;
        if (!TryPlanBuildSpend(blueprint, effort, drops, builderPosition, space,
                               excludeRid, out var spend))
        {
            Tell($"Not enough materials for a {blueprint.DisplayName}.");
            return;
        }

        // A placement of 0 or less means it was refused. The plan has taken nothing yet at that
        // point, so nothing needs to be returned.
        var placement = field.ServerPlace(blueprint.Output.ItemId, position, yaw,
            OwnerPeerId, out var check);
        if (placement <= 0)
        {
            var item = ItemDatabase.Has(blueprint.Output.ItemId) ? ItemDatabase.Get(blueprint.Output.ItemId) : null;
            string why = BuildField.PlacementReason(check, item);
            if (why.Length > 0)
                Tell($"{blueprint.DisplayName}: {why}.");
            return;
        }

        // Paid only once the piece stands; ground drops are consumed towards
        // the middle of the placed piece.
        var placed = ItemDatabase.Get(blueprint.Output.ItemId);
        // Ground drops are pulled to half the piece's height, but at least 0.35 m up. A piece 2 m
        // tall draws them to 1 m above where it stands.
        var grab = position + Vector3.Up * Mathf.Max(0.35f, (float)placed.WorldSize.Y / 2f);
        ServerApplyBuildSpend(spend, drops, buildTarget: grab);
        PushSync();

        // A piece tagged as a respawn point binds the builder's respawn to it.
        if (ItemDatabase.Get(blueprint.Output.ItemId).Tags.Contains("respawn")
            && field.TryGetRecord(placement, out var anchored)
            && (NetworkSession?.Host?.BindRespawn(OwnerPeerId, anchored.Position) ?? false))
        {
            Tell($"You will wake at this {blueprint.DisplayName} if you die.");
            ServerTellRespawn(anchored.Position);
        }
    }

    /// <summary>
    /// Client → host: ask to mend the build piece pointed at with the hammer.
    /// </summary>
    public void RequestRepair(int pieceId)
    {
        if (IsServer)
            ServerRepair(pieceId);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitRepair, pieceId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitRepair(int pieceId)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerRepair(pieceId);
    }

    private void ServerRepair(int pieceId)
    {
        if (!IsServer || BuildField.Current is not { } field)
            return;

        if (!field.TryGetRecord(pieceId, out var record) || _body == null
            || _body.GlobalPosition.DistanceSquaredTo(record.Position) > 36f)
            return;

        var blueprint = ItemDatabase.Has(record.ItemId) ? ItemDatabase.Get(record.ItemId) : null;
        string itemName = blueprint?.DisplayName ?? "piece";
        // A piece with no definition is treated as having 100 health at most. A definition never
        // gives less than 1.
        float maxHp = blueprint != null ? Mathf.Max(1f, blueprint.Durability) : 100f;
        if (record.Health >= maxHp)
        {
            Tell($"That {itemName} is not damaged.");
            return;
        }

        if (!field.HasStation(record.Position, "workbench", true))
        {
            Tell($"Mending a {itemName} needs a {ItemDatabase.StationName("workbench")} nearby.");
            return;
        }

        if (field.ServerRepairPiece(pieceId, OwnerPeerId))
            Tell($"{itemName} mended.");
    }

    /// <summary>
    /// Client → host: bind this player's respawn to the respawn piece at this
    /// position. Every check is the host's, against this inventory's own body.
    /// </summary>
    public void RequestBindRespawn(Vector3 piecePosition)
    {
        if (IsServer)
            ServerBindRespawn(piecePosition);
        else if (IsOwner)
            RpcId(1, MethodName.SubmitBindRespawn, piecePosition);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitBindRespawn(Vector3 piecePosition)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerBindRespawn(piecePosition);
    }

    private void ServerBindRespawn(Vector3 piecePosition)
    {
        if (_body == null) return;
        BuildPiece? piece = BuildField.Current
            ?.RespawnPieceNear(piecePosition, 1f);
        // The piece must lie within 1 m of the given spot and within 8.5 m of the body.
        if (piece == null || piece.Position.DistanceTo(_body.GlobalPosition) > 8.5f)
            return;
        // Distance only: anyone's respawn piece may be bound to.
        if (NetworkSession?.Host?.BindRespawn(OwnerPeerId, piece.Position) ?? false)
        {
            Tell($"You will wake at this {ItemDatabase.Get(piece.ItemId).DisplayName} if you die.");
            ServerTellRespawn(piece.Position);
        }
    }

    /// <summary>Where this player wakes after dying, or null when no respawn
    /// point is bound.</summary>
    public Vector3? RespawnPoint { get; private set; }

    /// <summary>Host → this player's own client: the respawn point now bound,
    /// or none.</summary>
    public void ServerTellRespawn(Vector3? point)
    {
        if (!IsServer || IsBot)
            return;
        RespawnPoint = point;
        // The host's own player already holds the point set above, so there is no call to itself.
        if (OwnerPeerId != 1 && _net.IsOnline)
            RpcId(OwnerPeerId, MethodName.ReceiveRespawn, point.HasValue, point ?? Vector3.Zero);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveRespawn(bool bound, Vector3 point)
    {
        // Only the host may set where this player wakes.
        if (Multiplayer.GetRemoteSenderId() == 1)
            RespawnPoint = bound ? point : null;
    }

    /// <summary>A message to this player's screen, sent from the host. A bot's
    /// are silent.</summary>
    public void Notify(string text) => Tell(text);

    /// <summary>A message to this machine's own screen, without going through the host.</summary>
    public void NotifyHere(string text) => Notice?.Invoke(text);

    private static GameSession? NetworkSession => GameSession.Current;

    /// <summary>Whether the bench for this recipe is close enough to use. With no
    /// body, only a recipe that needs no station is in reach.</summary>
    public bool StationInReach(string stationId)
    {
        // With no body, only a recipe with an empty station id counts as in reach.
        if (_body == null)
            return stationId.Length == 0;
        return BuildField.StationInReach(_body.GlobalPosition, stationId, false);
    }

    /// <summary>
    /// Host: start the job. Every question the client's own check asked is asked
    /// again here, and a refusal is told rather than left to a dimmed button.
    /// </summary>
    private void ServerCraft(string recipeId)
    {
        if (!IsServer)
            return;

        RecipeDefinition? recipe = RecipeDatabase.Get(recipeId);
        if (recipe == null)
            return;

        // The job count is checked against the live limit from the skill, on the host.
        if (_crafting.Count >= CraftQueueLimit)
        {
            Tell($"Already making {_crafting.Count} things; a better crafter can queue more.");
            return;
        }
        if (recipe.NeedsStation && !StationInReach(recipe.StationId))
        {
            Tell($"{recipe.DisplayName} needs a {recipe.StationName} nearby.");
            return;
        }
        // A blueprint can only be laid: handing one back in without its plan
        // would make it a way to build without the materials.
        if (BuildPlans.IsBlueprint(recipe))
            return;

        if (!recipe.IsCraftable(Main.CountOf))
        {
            Tell($"Not enough materials for {recipe.DisplayName}.");
            return;
        }

        foreach (var ingredient in recipe.Ingredients)
            Main.Remove(ingredient.ItemId, ingredient.Count);

        // A new job starts with its full time left and is not stalled.
        _crafting.Add(new CraftJob { RecipeId = recipe.Id,
                                          TotalSeconds = recipe.CraftSeconds, Remaining = recipe.CraftSeconds });
        // More than one job means this one waits behind others.
        Tell(_crafting.Count > 1
            ? $"{recipe.DisplayName} queued."
            : $"Working on {recipe.DisplayName}...");
        PushSync();
        PushCrafting();
    }

    private void ServerCancelCraft(int index)
    {
        if (!IsServer || index is < 0 || index >= _crafting.Count)
            return;
        CraftJob cancelled = _crafting[index];
        // The index is checked above. Any job can be cancelled, whether it is running or waiting.
        _crafting.RemoveAt(index);
        var recipe = RecipeDatabase.Get(cancelled.RecipeId);
        if (recipe != null)
            Refund(recipe);
        Tell($"Stopped making {cancelled.DisplayName}.");
        PushSync();
        PushCrafting();
    }

    /// <summary>
    /// Returns spent materials to the bag, or at the player's feet if there is no
    /// room — they went in deliberately, so losing them would be unkind.
    /// </summary>
    private void Refund(RecipeDefinition recipe)
    {
        foreach (var ingredient in recipe.Ingredients)
        {
            if (!ItemDatabase.Has(ingredient.ItemId))
                continue;
            var stack = new ItemStack(ingredient.ItemId, ingredient.Count);
            Main.Add(stack);
            if (!stack.IsEmpty)
                Throw(stack);
        }
    }

    /// <summary>
    /// A buildable piece never stays in the bag: one found there is turned back
    /// into its materials, and what does not fit goes at the player's feet.
    /// </summary>
    private void UnpackBuildingPieces()
    {
        var unpacked = new List<ItemStack>();
        // Each piece becomes its plan's ingredients times the stack count: three walls of four
        // planks give twelve planks. A piece with no plan is cleared and gives nothing back.
        for (int i = 0; i < Main.Size; i++)
        {
            var stack = Main[i];
            if (stack == null || stack.IsEmpty || !stack.Definition.IsBuildable)
                continue;
            var plan = BuildPlans.For(stack.ItemId);
            if (plan != null)
            {
                foreach (var ingredient in plan.Ingredients)
                    unpacked.Add(new ItemStack(ingredient.ItemId, ingredient.Count * stack.Count));
            }
            Main[i] = null;
        }

        // The materials are added only after the scan, so they cannot land in a slot the scan has
        // not reached yet.
        foreach (var stack in unpacked)
        {
            Main.Add(stack);
            if (!stack.IsEmpty)
                Throw(stack);
        }
    }

    /// <summary>
    /// Empties the bag, the equipment and the cursor.
    /// </summary>
    public void ServerClear()
    {
        if (!IsServer)
            return;
        // Marked as held even though emptied: an empty bag set by the host is a real state.
        HasState = true;
        Main.Clear();
        Equipment.Clear();
        Cursor.Clear();
        // Non-authoritative, because nothing is left to drop once everything is cleared.
        RefreshCapacity(authoritative: false);
    }

    /// <summary>
    /// Grants a fresh player the starting kit read from <paramref name="path"/>
    /// (the default kit when null): what can be worn is put on, the rest goes in
    /// the bag. Buildable pieces are never handed out.
    /// </summary>
    public void ServerGrantStartingKit(string? path = null)
    {
        path ??= StartingKit.DefaultPath;
        if (!IsServer)
            return;
        // Marked as held before the kit is read, so a kit that fails to load still counts as the
        // host's state.
        HasState = true;

        var kit = StartingKit.Read(path);
        if (kit == null)
        {
            GD.PrintErr("PlayerInventory: skipping the starting kit.");
            return;
        }

        var granted = new List<string>();
        var worn = new HashSet<EquipSlot>();
        foreach (var (itemId, count) in kit)
        {
            var stack = new ItemStack(itemId, count);
            if (stack.Definition.IsBuildable)
                continue;
            int slot = EquipmentLayout.IndexOf(stack.Definition.Slot);
            // What can be worn is put on; the rest goes to the bag.
            if (StartingKit.IsWorn(stack.Definition, worn) && Equipment[slot] == null)
            {
                Equipment[slot] = stack;
                // Capacity is refreshed after each worn piece, so pockets are there for the kit's
                // later bag items.
                RefreshCapacity(authoritative: false);
            }
            else
            {
                Main.Add(stack);
            }
            granted.Add($"{itemId}×{count}");
        }

        GD.Print($"[items] starting kit ({path.GetFile()}) for peer {OwnerPeerId}: {string.Join(", ", granted)}");
        PushSync();
    }

    /// <summary>
    /// Bag from a save. Equipment first, so the bag's capacity is right before
    /// the things in it are read. Absent sections are padded to the slots we have.
    /// </summary>
    public void ServerRestore(Godot.Collections.Dictionary bag)
    {
        if (!IsServer)
            return;
        HasState = true;

        // Equipment is applied first so that pocket slots count towards the bag's size before the
        // bag's contents are laid into it.
        Equipment.ApplyArray(ArrayOf(bag, "equipment", Equipment.Size));
        Main.ApplyArray(ArrayOf(bag, "main", Main.Size));
        Cursor.Clear();

        if (bag.TryGetValue("selected", out Variant sel))
            Selected = Mathf.Clamp((int)sel.AsDouble(), 0, HotbarSlots - 1);

        // A save made with a different equipment layout is fitted to the current
        // one; an empty wrist gets its watch.
        var orphan = Equipment.Size == EquipmentLayout.Order.Length
            ? new List<ItemStack>()
            : Equipment.Resize(EquipmentLayout.Order.Length);
        int wrist = EquipmentLayout.IndexOf(EquipSlot.Wrist);
        if (wrist >= 0 && Equipment[wrist] == null
            && ItemDatabase.Has("watch_link_mk1"))
            Equipment[wrist] = new ItemStack("watch_link_mk1", 1);

        if (bag.TryGetValue("cursor", out Variant cur) && cur.VariantType == Variant.Type.Array)
            foreach (var v in cur.AsGodotArray())
                if (ItemStack.FromVariant(v) is { } s)
                {
                    // A saved cursor is emptied into the bag. What does not fit stays on the
                    // cursor, so it is saved again rather than dropped.
                    Main.Add(s);
                    if (!s.IsEmpty)
                        Cursor[0] = s;     // no room: it stays on the cursor, saved next time
                }

        // Authoritative here, so anything the final capacity cannot hold is dropped at the
        // player's feet.
        RefreshCapacity(authoritative: true);
        RestoreCrafting(bag);
        UnpackBuildingPieces();

        // What no longer fits the equipment goes into the bag, or at the feet.
        foreach (var overflow in orphan)
        {
            Main.Add(overflow);
            if (!overflow.IsEmpty)
                Throw(overflow);
        }

        GD.Print($"[items] restored bag for peer {OwnerPeerId}: {Main.UsedSlots}/{Main.Size} slots, "
                         + $"{Equipment.Stacks.Count()} worn, {_crafting.Count} crafting");
        PushSync();
        PushCrafting();
    }

    /// <summary>
    /// Every craft in flight as the save wants it: the recipe and how much of
    /// it is left — progress survives a quit exactly as recorded.
    /// </summary>
    public Godot.Collections.Array SaveCrafting()
    {
        // A save keeps two fields per job. The total time is taken from the recipe again on
        // restore.
        var jobs = new Godot.Collections.Array();
        foreach (var c in _crafting)
            jobs.Add(new Godot.Collections.Array { c.RecipeId, c.Remaining });
        return jobs;
    }

    private void RestoreCrafting(Godot.Collections.Dictionary bag)
    {
        _crafting.Clear();
        if (!bag.TryGetValue("crafting", out Variant c) || c.VariantType != Variant.Type.Array)
            return;
        foreach (var v in c.AsGodotArray())
        {
            if (v.VariantType != Variant.Type.Array)
                continue;
            var pair = v.AsGodotArray();
            if (pair is { Count: >= 2 })
            {
                string recipeId = pair[0].AsString();
                var recipe = RecipeDatabase.Get(recipeId);
                if (recipe == null)
                    { GD.PrintErr("[items] saved craft '" + recipeId + "' has no recipe in this build; dropped."); }
                else if (_crafting.Count >= CraftQueueCeiling)
                    Refund(recipe);    // beyond any queue: its materials come back
                else
                    _crafting.Add(new CraftJob { RecipeId = recipeId,
                        TotalSeconds = recipe.CraftSeconds,
                        Remaining = Mathf.Clamp((float)pair[1].AsDouble(), 0f, recipe.CraftSeconds) });
            }
        }
    }

    /// <summary>The most slots a saved section is read for.</summary>
    private const int MaxRestoredSlots = 256;

    /// <summary>
    /// A section of a saved bag, cut to <see cref="MaxRestoredSlots"/>; a missing
    /// section is <paramref name="size"/> empty slots.
    /// </summary>
    private static Godot.Collections.Array ArrayOf(Godot.Collections.Dictionary bag, string key, int size)
    {
        if (bag.TryGetValue(key, out Variant v) && v.VariantType == Variant.Type.Array)
        {
            var saved = v.AsGodotArray();
            // At most 256 slots are read from any saved section, however long it is.
            return saved.Count > MaxRestoredSlots ? saved.Slice(0, MaxRestoredSlots) : saved;
        }

        var empty = new Godot.Collections.Array();
        for (int i = 0; i < size; i++)
            empty.Add(0);
        return empty;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitOp(int op, int fromArea, int fromIndex, int toArea, int toIndex, int amount)
    {
        if (!IsServer || Multiplayer.GetRemoteSenderId() != OwnerPeerId)
            return;
        // The RPC carries raw ints. An undefined op or area is dropped before any cast can reach
        // the switch or an area lookup.
        if (!Enum.IsDefined(typeof(InventoryOp), op)
            || !Enum.IsDefined(typeof(SlotArea), fromArea)
            || !Enum.IsDefined(typeof(SlotArea), toArea))
            return;
        var from = new SlotRef((SlotArea)fromArea, fromIndex);
        var to = new SlotRef((SlotArea)toArea, toIndex);
        // A store the host no longer has open for this player is not touched;
        // the client is resynchronised either way.
        var (src, dst) = StoresTouched((InventoryOp)op, from, to);
        // The store ids come from the host's own view of which windows are open. An edit to a
        // store the host has already closed for this player is refused, even when the client still
        // shows it open.
        bool allowed = ChestAllows((InventoryOp)op, from, to)
            && StillOpen(src) && StillOpen(dst);
        if (allowed)
            ApplyOp((InventoryOp)op, from, to, Mathf.Clamp(amount, 0, 999),
                authoritative: true);
        // The bag is pushed back even when the operation was refused, so the client's prediction
        // of it is overwritten by the host's result.
        PushSync();
        ChestEdited(src);
        ChestEdited(dst);
    }

    /// <summary>Whether a store an operation names is still open for this
    /// player on the host; no store at all always is.</summary>
    private bool StillOpen(int storeId)
        => storeId == 0 || (BuildField.Current?.ServerChestStillOpen(
               OwnerPeerId, storeId) ?? false);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPickup(int dropId)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerPickup(dropId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDismantle(int pieceId)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerDismantle(pieceId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCraft(string recipeId)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerCraft(recipeId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCancelCraft(int index)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerCancelCraft(index);
    }

    /// <summary>Pushes the server's crafting state to its client, which has no other
    /// reason to hear from the sync at all — on change only, or a dropped packet could
    /// leave two copies quietly disagreeing about how long a thing has left.</summary>
    private void PushCrafting()
    {
        CraftingChanged?.Invoke();

        // The event fires on the host for its own screen. The RPC goes only to a remote, human
        // owner while online.
        if (!IsServer || IsBot || OwnerPeerId == 1 || !_net.IsOnline)
            return;
        var jobs = new Godot.Collections.Array();
        foreach (var c in _crafting)
            jobs.Add(new Godot.Collections.Array { c.RecipeId, c.Remaining, c.TotalSeconds, c.Stalled });
        RpcId(OwnerPeerId, MethodName.SyncCrafting, jobs);
    }

    /// <summary>Client: the host's crafting queue for this player.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SyncCrafting(Godot.Collections.Array jobs)
    {
        // Only the host may replace this queue.
        if (Multiplayer.GetRemoteSenderId() != 1)
            return;
        _crafting.Clear();
        foreach (var v in jobs)
            if (v.VariantType == Variant.Type.Array)
            {
                var pair = v.AsGodotArray();
                // The live sync sends four fields per job (recipe, remaining, total, stalled),
                // unlike the two of a save. Shorter entries are skipped.
                if (pair is { Count: >= 4 })
                    _crafting.Add(new CraftJob { RecipeId = pair[0].AsString(),
                        TotalSeconds = (float)pair[2].AsDouble(),
                        Remaining = (float)pair[1].AsDouble(),
                        Stalled = pair[3].AsBool() });
            }
        CraftingChanged?.Invoke();
    }

    /// <summary>Server: tell the owning client what its bag now holds.</summary>
    public void PushSync()
    {
        if (!IsServer)
            return;
        Changed?.Invoke();

        // A bot, the host's own player and an offline session all read the bag directly, so
        // nothing is sent.
        if (IsBot || OwnerPeerId == 1 || !_net.IsOnline)
            return;
        RpcId(OwnerPeerId, MethodName.SyncState, Main.ToArray(),
              Equipment.ToArray(), Cursor.ToArray());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SyncState(Godot.Collections.Array main, Godot.Collections.Array equipment,
                           Godot.Collections.Array cursor)
    {
        if (Multiplayer.GetRemoteSenderId() != 1)
            return;
        // The first sync from the host is what makes the local bag more than its blank starting
        // slots.
        HasState = true;
        Main.ApplyArray(main);
        Equipment.ApplyArray(equipment);
        Cursor.ApplyArray(cursor);
    }

    /// <summary>
    /// Server → owner: one line for their screen. Only the host is listened to.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ShowNotice(string text)
    {
        if (Multiplayer.GetRemoteSenderId() == 1)
            Notice?.Invoke(text);
    }

    private void Tell(string text)
    {
        if (!IsServer || IsBot)
            return;
        // Peer 1 is the host's own player, who hears the line locally instead of through an RPC.
        if (OwnerPeerId == 1)
        {
            Notice?.Invoke(text);   // the host's own player
            return;
        }
        if (_net.IsOnline)
            RpcId(OwnerPeerId, MethodName.ShowNotice, text);
    }

    /// <summary>
    /// The owner's ears for things done on their behalf. Same shape as
    /// <see cref="Tell"/>: a bot hears nothing, the host's own player hears it
    /// here, anyone else through <see cref="PlayCue"/>. A finished craft's cue also
    /// counts towards the player's crafted tally.
    /// </summary>
    private void CueOwner(SfxCue cue, bool crafted = false)
    {
        if (!IsServer || IsBot)
            return;
        if (OwnerPeerId == 1)
        {
            Sfx.PlayFlat(cue);
            // A finished craft adds to the host's own player's crafted tally; a repair's cue does not.
            if (crafted)
                Stats.CharacterStatsTracker.Current?.RecordCrafted();   // the host's own player's tally
            return;
        }
        if (_net.IsOnline)
            RpcId(OwnerPeerId, MethodName.PlayCue, (int)cue, crafted);
    }

    /// <summary>Server → owner: one sound, for the same ears a line is. Reliable and
    /// sender-checked like <see cref="ShowNotice"/>.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PlayCue(int cue, bool crafted)
    {
        // Only the host is listened to, and a cue number outside the enum is ignored.
        if (Multiplayer.GetRemoteSenderId() == 1 && Enum.IsDefined(typeof(SfxCue), cue))
        {
            Sfx.PlayFlat((SfxCue)cue);
            if (crafted)
                Stats.CharacterStatsTracker.Current?.RecordCrafted();
        }
    }

    /// <summary>
    /// Passes a change to any part of the inventory on as the inventory's own.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Client → host: ask to put paint on this piece, on one side or the
    /// other. Everything about whether it may be done is settled where the
    /// claim and the paint pot both live.
    /// </summary>
    public void RequestPaint(int pieceId, PaintSide side, int paintIndex)
    {
        if (IsServer)
            ServerPaint(pieceId, (int)side, paintIndex);
        else if (IsOwner)
        {
            RpcId(1, MethodName.SubmitPaint, pieceId, (int)side, paintIndex);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPaint(int pieceId, int side, int paintIndex)
    {
        if (IsServer && Multiplayer.GetRemoteSenderId() == OwnerPeerId)
            ServerPaint(pieceId, side, paintIndex);
    }

    /// <summary>What <paramref name="bag"/> holds in paint of this pot — whole cans, plus
    /// what is left in one part-way through, as a count of cans.</summary>
    public static float PaintInBag(Inventory bag, string potItemId)
    {
        float total = 0f;
        for (int i = 0; i < bag.Size; i++)
        {
            var stack = bag[i];
            if (stack != null && !stack.IsEmpty && stack.ItemId == potItemId)
                total += PotLeft(stack);
        }
        return total;
    }

    /// <summary>What is lying about the ground in paint of this pot, and which drops it is.</summary>
    public static float PaintOnGround(DropField? drops, string potItemId, Vector3 site,
        PhysicsDirectSpaceState3D? space, Rid excludeRid, out List<int> dropIds)
    {
        // Ground paint is looked for within 8 m of the site. The ids are listed for the plan to
        // draw from.
        dropIds = drops?.FindAccessibleNear(potItemId, site, 8f, out _,
                      space, excludeRid) ?? new();
        float total = 0f;
        foreach (int id in dropIds)
            total += drops!.ConditionOf(id);
        return total;
    }

    /// <summary>How much is in a pot or a roll: its condition when it tracks
    /// one, else its count of whole cans.</summary>
    private static float PotLeft(ItemStack stack)
        => stack.TracksCondition ? stack.Condition : stack.Count;

    private void ServerPaint(int pieceId, int sideValue, int paintIndex)
    {
        if (!IsServer || BuildField.Current is not { } field || _body == null)
            return;

        // what is in the hand must be a paint tool
        var hand = HandStack;
        if (hand == null || hand.IsEmpty || !hand.Definition.IsPaintTool)
            return;

        // a known piece, within six metres
        if (!field.TryGetRecord(pieceId, out var record)
            || !ItemDatabase.Has(record.ItemId)
            || _body.GlobalPosition.DistanceSquaredTo(record.Position) > 36f)
            return;

        // The claim check comes before any pot is looked at.
        if (ClaimField.Current is { } claims
            && !claims.CanAct(record.Position, OwnerPeerId, out _, true))
            return;

        var piece = ItemDatabase.Get(record.ItemId);
        var material = PaintSurface.MaterialOf(piece);
        if (material == PaintMaterial.None)
        {
            Tell($"A {piece.DisplayName} takes no paint.");
            return;
        }

        // one face for a frame or a roof, whichever side it claims
        var side = sideValue == (int)PaintSide.Back
            ? PaintSide.Back : PaintSide.Front;
        if (!PaintSurface.IsTwoFaced(PaintSurface.ClassOf(piece)))
            side = PaintSide.Front;

        // 0 means no paint
        if (PaintSurface.On(record.Paint, side) == paintIndex)
            return;
        if (paintIndex == 0)
        {
            field.ServerPaintPiece(pieceId, side, 0, 0L);
            return;
        }

        var entry = PaintCatalog.At(paintIndex);
        if (entry == null)
            return;
        if (!entry.Suits(material))
        {
            Tell(entry.Name + " does not take to "
                + PaintSurface.MaterialName(material).ToLowerInvariant() + ".");
            return;
        }
        if (!entry.LaidBy(hand.Definition))
            return;
        var cls = PaintSurface.ClassOf(piece);
        if (!entry.SuitsFace(cls))
        {
            Tell(entry.Name + " does not go on "
                + PaintSurface.ClassName(cls).ToLowerInvariant() + ".");
            return;
        }

        var dropField = DropField.Current;
        var space = _body.IsInsideTree() ? _body.GetWorld3D()?.DirectSpaceState : null;
        float area = PaintSurface.FaceArea(piece);
        // Need is in pots: a 6 m² face with paint covering 4 m² per pot needs 1.5 pots.
        if (!TryPlanPotDraw(entry.PotItemId, area / entry.PotCovers, dropField,
                _body.GlobalPosition, space, _body.GetRid(), out var plan))
        {
            Tell($"Not enough {entry.Name} at hand: a coat here takes {area:0.#} m².");
            return;
        }

        // Paint is taken out of the pots only once the piece has accepted the coat.
        if (field.ServerPaintPiece(pieceId, side, paintIndex, 0L))
            DrawPaint(plan, dropField, entry);
    }

    /// <summary>Below this, a pot or roll counts as empty.</summary>
    public const float EmptyPot = 0.001f;

    /// <summary>A draw from a pot at hand — a bag slot (<c>DropId</c> -1), or a
    /// pot lying on the ground (<c>Slot</c> -1) — and how much it gives.</summary>
    private readonly record struct PotDraw(int Slot, int DropId, float Take);

    /// <summary>
    /// What one coat claims against the pots at hand, before anything is taken:
    /// from the bag first, then from the ground, the emptiest pot first each
    /// time. False when all of it together is not enough.
    /// </summary>
    private bool TryPlanPotDraw(string potItemId, float need, DropField? drops,
                                Vector3 origin, PhysicsDirectSpaceState3D? space,
                                Rid excludeRid, out List<PotDraw> plan)
    {
        plan = new();
        var slots = new List<(int Slot, float Left)>();
        for (int i = 0; i < Main.Size; i++)
        {
            var stack = Main[i];
            if (stack != null && !stack.IsEmpty && stack.ItemId == potItemId)
                slots.Add((i, PotLeft(stack)));
        }
        // The emptiest pots go first, so part-used ones are finished before full ones are opened.
        slots.Sort((a, b) => a.Left.CompareTo(b.Left));

        float left = need;
        foreach (var (slot, got) in slots)
        {
            if (left <= 0f)
                break;
            float take = Mathf.Min(got, left);
            plan.Add(new PotDraw { Slot = slot, DropId = -1, Take = take });
            left -= take;
        }

        // a pot at one's feet serves as well as one in the bag
        if (left > EmptyPot && drops != null)
        {
            PaintOnGround(drops, potItemId, origin, space, excludeRid, out var ground);
            var picks = new List<(int DropId, float Left)>();
            foreach (int id in ground)
                picks.Add((id, drops.ConditionOf(id)));
            picks.Sort((a, b) => a.Left.CompareTo(b.Left));
            foreach (var (dropId, got) in picks)
            {
                if (left <= 0f)
                    break;
                float take = Mathf.Min(got, left);
                plan.Add(new PotDraw { Slot = -1, DropId = dropId, Take = take });
                left -= take;
            }
        }
        // A shortfall within EmptyPot counts as covered, so float error cannot refuse a coat that
        // just fits.
        return left <= EmptyPot;
    }

    /// <summary>Empties what the plan says it emptied, out of the bag and off
    /// the ground alike, and leaves a pot with something left in it be.</summary>
    private void DrawPaint(List<PotDraw> plan, DropField? drops, PaintDef paint)
    {
        bool bagTouched = false;
        foreach (var d in plan)
        {
            if (d.Slot >= 0)
            {
                var stack = Main[d.Slot];
                // A slot emptied or changed since planning is skipped.
                if (stack == null || stack.IsEmpty)
                    continue;
                float left = PotLeft(stack) - d.Take;
                // A pot at 0.4 giving 0.4 drops below the threshold and leaves its slot. Anything
                // above the threshold is kept, with what remains in it.
                if (left <= EmptyPot)
                {
                    Main[d.Slot] = null;
                    Tell(paint.IsPattern
                        ? "A roll of " + paint.Name + " is used up."
                        : "A pot of " + paint.Name + " is empty.");
                }
                else if (stack.TracksCondition)
                    stack.Condition = left;
                else
                {
                    stack.Count -= Mathf.CeilToInt(d.Take - EmptyPot);
                    if (stack.IsEmpty)
                        Main[d.Slot] = null;
                }
                bagTouched = true;
            }
            else if (drops != null)
            {
                float left = drops.ConditionOf(d.DropId) - d.Take;
                if (left <= EmptyPot)
                    drops.ServerRemove(d.DropId);
                else
                    drops.ServerSetCondition(d.DropId, left);
            }
        }
        if (bagTouched)
        {
            Main.NotifyChanged();
            PushSync();
        }
    }
}
