/*
 * Builds the menu screen shown at a root node. It has two modes: Passages/Rootwalk and the shared
 * Root Cache, switched from the left rail. The screen holds no game state of its own; every action
 * goes out through the required callbacks. Each view is rebuilt from `RootField.Current` whenever
 * that ledger or the player's bag raises a change event. `Refresh` clears the single content list
 * and rebuilds it. Chain worlds take their own path through `BuildChainScreen`. Every other world
 * lists passage rows, then Rootwalk, convergence and contract sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Roots;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Client.Roots;

/// <summary>
/// The screen on a live root node: its Root Cache and the passages from it.
/// </summary>
public sealed partial class RootGateScreen : MenuScreen
{
    public required RootNode Node { get; init; }
    public required Action OnClose { get; init; }
    public required Action<RootEdge> OnRestore { get; init; }
    public required Action<RootNode> OnWalk { get; init; }
    /// <summary>
    /// Returns how many of the given item id the player carries. Cost rows and the Resonance Cell
    /// check compare this against the amount needed.
    /// </summary>
    public required Func<string, int> Carrying { get; init; }
    /// <summary>True when the player carries too much to walk the Root.</summary>
    public required Func<bool> TooHeavy { get; init; }
    /// <summary>
    /// The player's bag. Its `Changed` event triggers a full `Refresh`, and `BuildCacheRows` lists
    /// its slots under "IN YOUR BAG".
    /// </summary>
    public required Items.Inventory Bag { get; init; }
    /// <summary>
    /// Called with (bag slot, count) to move items from the bag into the cache.
    /// </summary>
    public required Action<int, int> OnDeposit { get; init; }
    /// <summary>
    /// Called with (cache slot, count) to move items from the cache into the bag.
    /// </summary>
    public required Action<int, int> OnWithdraw { get; init; }
    /// <summary>
    /// Serves two buttons: the chain unlock button and the "Unlock the dungeon" button.
    /// </summary>
    public required Action OnRoot { get; init; }
    public required Action OnDescend { get; init; }
    public required Action<RootEnding> OnChoose { get; init; }
    public required Action OnContract { get; init; }

    /// <summary>
    /// Only passed on to the Rootwalk map view; the screen itself never reads it.
    /// </summary>
    public GameSession? Session
    {
        get;
        init;
    }

    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// False shows passages and Rootwalk; true shows the cache. `SwitchMode` sets it, and `Refresh`
    /// branches on it.
    /// </summary>
    private bool _cacheMode;
    /// <summary>
    /// The one container that every section is rebuilt into. It stays null until `BuildScreen`
    /// creates it, and `Refresh` returns early while it is null.
    /// </summary>
    private VBoxContainer? _list;
    private Label? _heading;
    private Label? _description;

    /// <summary>
    /// Hooks every ledger event that can change what is shown, then draws once. If no `RootField`
    /// exists, only bag changes trigger a redraw.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        var roots = RootField.Current;
        if (roots != null)
        {
            roots.Attuned += OnChanged;
            roots.PassageOpened += OnOpened;
            roots.CacheChanged += Refresh;
            roots.ClearingChanged += Refresh;
            roots.NodeRooted += OnRooted;
            roots.EndingChanged += OnEnding;
            roots.UnlockChanged += Refresh;
            roots.ContractsChanged += Refresh;
        }

        // The bag is watched separately from the ledger so that carried counts, cost colours and
        // the weight check update as items move.
        Bag.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// Removes exactly the handlers added in `_Ready`, so the ledger and the bag stop calling into
    /// a screen that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        var roots = RootField.Current;
        if (roots != null)
        {
            roots.Attuned -= OnChanged;
            roots.PassageOpened -= OnOpened;
            roots.CacheChanged -= Refresh;
            roots.ClearingChanged -= Refresh;
            roots.NodeRooted -= OnRooted;
            roots.EndingChanged -= OnEnding;
            roots.UnlockChanged -= Refresh;
            roots.ContractsChanged -= Refresh;
        }

        Bag.Changed -= Refresh;
    }

    /// <summary>
    /// A back input closes the screen and is marked handled, so nothing further down the input
    /// chain also treats it as back.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            OnClose();
            GetViewport()
                .SetInputAsHandled();
        }
    }

    /// <summary>
    /// Builds the fixed frame: a rail with two tab buttons, a spacer and Close, and a content panel
    /// whose heading, description and list `Refresh` fills later.
    /// </summary>
    protected override void BuildScreen()
    {
        var roots = RootField.Current;
        // There are three possible kickers. A chain node that is neither unlocked nor rooted
        // counts as dormant. Otherwise a deep node is a vent and any other node a spire. This uses
        // the same dormant test as `Refresh`.
        string kicker = roots is { IsChain: true } && !roots.IsUnlocked(Node.Id) && !roots.IsRooted(Node.Id)
            ? "MONOLITH // DORMANT"
            : Node.IsDeep ? "TAPROOT VENT // DEEP NODE" : "SPIRE TERMINAL // ATTUNED";
        var rail = BuildRail("ROOT GATE", kicker, 38);
        rail.AddChild(UiKit.Text(
            "A passage joins two awake nodes. Open the ones that are blocked, then step into the Root. " +
            "Once a passage is open the Root carries you between nodes for free, but not heavy cargo.",
            UiKit.Dim, 15));
        rail.AddChild(UiKit.Gap(8));
        var passagesTab = UiKit.Action("Passages  ·  Rootwalk", () => SwitchMode(false));
        // The rail buttons take no focus, so pad and keyboard focus stays in the content. Every
        // action button built below does the same.
        passagesTab.FocusMode = Control.FocusModeEnum.None;
        rail.AddChild(passagesTab);
        var cacheTab = UiKit.Action("Root Cache", () => SwitchMode(true));
        cacheTab.FocusMode = Control.FocusModeEnum.None;
        rail.AddChild(cacheTab);
        // An expanding empty control pushes the Close button to the bottom of the rail.
        rail.AddChild(new Control
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        });
        var closeButton = UiKit.Action("Close  ·  Esc", OnClose);
        closeButton.FocusMode = Control.FocusModeEnum.None;
        rail.AddChild(closeButton);

        // The out parameters fill `_heading` and `_description`. These starting texts match the
        // non-dormant passages view, and `Refresh` overwrites them.
        var panel = BuildContentPanel(out _heading!, out _description!);
        _heading.Text = "PASSAGES";
        _description.Text = "Each passage has its own answer: timber and rope, torches, a pump's fuel, spliced cable, or a fight.";

        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 14);
        panel.AddChild(_list);
    }

    /// <summary>
    /// These handlers adapt ledger events to `Refresh` and ignore their arguments. The whole list
    /// is rebuilt no matter which node, edge or peer changed.
    /// </summary>
    private void OnChanged(MonolithId id, long peer, bool fresh) => Refresh();

    private void OnOpened(long edge, long peer, bool fresh) => Refresh();
    private void OnRooted(MonolithId id, long peer, bool fresh) => Refresh();
    private void OnEnding(RootEnding ending) => Refresh();

    private void SwitchMode(bool cache)
    {
        _cacheMode = cache;
        Refresh();
    }

    /// <summary>Rebuilds the list. Every action reads straight off the ledger, so
    /// whatever just changed is what shows here.</summary>
    public void Refresh()
    {
        if (_list == null)
        {
            return;
        }

        var roots = RootField.Current;
        var network = roots?.Network;
        if (roots == null || network == null)
        {
            return;
        }

        // `QueueFree` defers deletion to the end of the frame. A row whose button caused this
        // refresh is therefore not freed while its own callback is still running.
        foreach (var child in _list.GetChildren())
        {
            child.QueueFree();
        }

        if (_cacheMode)
        {
            _heading!.Text = "ROOT CACHE";
            _description!.Text =
                "One store for the whole world, reachable at any awake node. " +
                "Whatever is put in here is there for everyone.";
            BuildCacheRows(roots);
            return;
        }

        // Dormant applies only on chains. On other worlds the heading is always "PASSAGES".
        bool dormant = roots.IsChain && !roots.IsUnlocked(Node.Id) && !roots.IsRooted(Node.Id);
        _heading!.Text = dormant ? "Dormant monolith" : "PASSAGES";
        _description!.Text = dormant
            ? "Pay its unlock cost to wake it and open the chamber below."
            : "Each passage has its own answer: timber and rope, torches, a pump's fuel, spliced cable, or a fight.";

        if (roots.IsChain)
        {
            BuildChainScreen(roots, network);
            return;
        }

        // Standard layout: one row per edge whose far node is in the network, then Rootwalk to the
        // nodes reachable through open passages, then Deep Roots and the contract board.
        var edges = new List<RootEdge>();
        network.EdgesOf(Node.Id, edges);
        foreach (var edge in edges)
        {
            if (!network.TryGetNode(edge.Other(Node.Id), out var other))
            {
                continue;
            }

            _list.AddChild(PassageRow(roots, edge, other));
        }

        // `linked` holds the node ids that `network.Linked` returns, given the ledger's open-edge
        // and attuned-node tests. A non-empty result counts as being joined to another node, which
        // the dungeon unlock requires.
        var linked = network.Linked(Node.Id, roots.IsOpen, roots.IsAttuned);
        AddRootwalkSection(roots, network, linked, "Nowhere yet. Open a passage to another awake node.");
        BuildConvergenceRows(roots, linked.Count > 0);
        BuildContractRows(roots);
    }

    /// <summary>
    /// A node on a continent chain: its unlock cost while dormant, its passages
    /// and Rootwalk, and the chamber below once it is awake.
    /// </summary>
    private void BuildChainScreen(RootField roots, RootNetwork network)
    {
        // A dormant node shows its unlock costs first. The passage rows and the Rootwalk section
        // follow either way.
        bool dormant = !roots.IsUnlocked(Node.Id) && !roots.IsRooted(Node.Id);
        if (dormant)
        {
            _list!.AddChild(UiKit.Text("Dormant monolith", UiKit.Gold, 18));
            _list.AddChild(UiKit.Text("Unlock the chamber", UiKit.Ink, 16));
            var cost = roots.UnlockCost(Node.Id);
            // `payable` starts false when the cost list is empty, so a node with no listed cost
            // keeps Unlock disabled. After that, each line must be covered: carrying 3 of 5 timber
            // turns that line red and disables the button.
            bool payable = cost.Count > 0;
            foreach (var line in cost)
            {
                // Unknown item ids fall back to the raw id instead of a display name.
                string name = ItemDatabase.Has(line.Item) ? ItemDatabase.Get(line.Item).DisplayName : line.Item;
                int carrying = Carrying(line.Item);
                int needed = line.Count;
                payable &= carrying >= needed;
                var color = carrying >= needed ? InventoryTheme.Good : UiKit.Bad;
                _list.AddChild(UiKit.Text($"{name}  {carrying} / {needed}", color, 15));
            }

            var unlock = UiKit.Action("Unlock (pays the list, opens the chamber)", OnRoot);
            unlock.Disabled = !payable;
            unlock.FocusMode = Control.FocusModeEnum.None;
            _list.AddChild(unlock);
            // The text depends on whether this node owns a sea passage: slaying its Warden either
            // opens the way onward or only guards loot.
            string guard = network.TryPassageOf(Node.Id, out _)
                ? "Slaying the chamber's Warden opens the passage onward."
                : "Optional: its Warden guards loot, not a passage.";
            _list.AddChild(UiKit.Text(guard, UiKit.Dim, 14));
            _list.AddChild(UiKit.Gap(6));
        }

        var edges = new List<RootEdge>();
        network.EdgesOf(Node.Id, edges);
        foreach (var edge in edges)
        {
            if (!network.TryGetNode(edge.Other(Node.Id), out var other))
            {
                continue;
            }

            _list!.AddChild(PassageRow(roots, edge, other));
        }

        var linked = network.Linked(Node.Id, roots.IsOpen, roots.IsAttuned);
        AddRootwalkSection(
            roots,
            network,
            linked,
            "Nowhere yet. Wake another monolith on this continent, or slay a gate's Warden to open the way over the sea.");
        // Every awake chain node, unlocked or rooted, gets the descend button. Only rooted nodes
        // also show "Rooted" and, when they own a passage, its destination continent.
        if (!dormant)
        {
            _list!.AddChild(UiKit.Gap(6));
            if (roots.IsRooted(Node.Id))
            {
                _list.AddChild(UiKit.Text("Rooted", UiKit.Gold, 16));
                if (network.TryPassageOf(Node.Id, out var through))
                {
                    _list.AddChild(UiKit.Text("OPEN · to " + ContinentName(through.ToContinent), UiKit.Gold, 15));
                }
            }

            var descend = UiKit.Action("Go down to the chamber", OnDescend);
            descend.FocusMode = Control.FocusModeEnum.None;
            _list.AddChild(descend);
        }

        // Chain nodes show the ending rows directly once awake. They skip the eligibility gate
        // that `BuildConvergenceRows` applies on other worlds.
        if (!dormant)
        {
            _list!.AddChild(UiKit.Gap(6));
            _list.AddChild(UiKit.Text("CONVERGENCE", UiKit.Gold, 18));
            BuildEndingRows(roots);
        }

        // The contract board is added on chain nodes whether dormant or not. It shows only when
        // the ledger has an offer here.
        BuildContractRows(roots);
    }

    /// <summary>
    /// The Deep Contract board: what this node asks of whoever holds it, and what
    /// it pays into every link. Hidden while the ledger has none for here.
    /// </summary>
    private void BuildContractRows(RootField roots)
    {
        // A missing offer hides the whole board, heading included.
        if (roots.OfferAt(Node.Id) is not { } offer)
        {
            return;
        }

        _list!.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("DEEP CONTRACT", UiKit.Gold, 18));
        // Joins the reward stacks into one line, such as "2 × Rope, 1 × Torch". It falls back to
        // the raw item id when the database lacks the item.
        string reward = string.Join(", ", offer.Reward.Select(
            r => $"{r.Count} × {(ItemDatabase.Has(r.ItemId) ? ItemDatabase.Get(r.ItemId).DisplayName : r.ItemId)}"));
        int round = roots.ContractRoundOf(Node.Id);
        string ask = offer.Kind == ContractKind.DefendSurge
            ? $"A surge is coming. Hold the ground round this spire for {offer.Target} seconds."
            : $"The passage has filled again. Kill all {offer.Target} of the Unremembered in it.";
        _list.AddChild(UiKit.Text(ask, UiKit.Dim, 15));
        _list.AddChild(UiKit.Text($"Pays everyone who holds the ground: {reward}.   Done here so far: {round}", UiKit.Dim, 14));
        // The meaning of first and second depends on kind. For DefendSurge, first is the seconds left to
        // hold. Otherwise, first is the count still alive out of second.
        if (roots.ContractActiveAt(Node.Id, out var kind, out var first, out var second))
        {
            string line = kind == ContractKind.DefendSurge
                ? $"UNDER WAY  ·  {first} s to hold"
                : $"UNDER WAY  ·  {first} of {second} still alive";
            _list.AddChild(UiKit.Text(line, UiKit.Gold, 15));
            return;
        }

        var button = UiKit.Action("Take the contract", OnContract);
        button.FocusMode = Control.FocusModeEnum.None;
        _list.AddChild(button);
    }

    /// <summary>
    /// The Deep Roots section, shown once the surge is survived, an ending has been
    /// chosen, or this node is unlocked or rooted. Unlocking the dungeon under a node
    /// costs a Resonance Cell and needs an open passage to another node.
    /// </summary>
    private void BuildConvergenceRows(RootField roots, bool joined)
    {
        // Any one of these makes the section appear. Until then the screen says nothing about
        // dungeons or endings.
        bool eligible = roots.Surge == SurgeState.Survived
                        || roots.Ending != RootEnding.None
                        || roots.IsRooted(Node.Id)
                        || roots.IsUnlocked(Node.Id);
        if (!eligible)
        {
            return;
        }

        _list!.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("DEEP ROOTS", UiKit.Gold, 18));
        // Only one branch is shown. Rooted beats unlocked, and both offer the descent. The unlock
        // offer appears only while no ending is chosen; after that, a node that is neither rooted
        // nor unlocked shows just the ending rows.
        if (roots.IsRooted(Node.Id))
        {
            _list.AddChild(UiKit.Text("ROOTED  ·  the Warden is down, and this ground holds.", UiKit.Gold, 15));
            _list.AddChild(UiKit.Text("The dungeon below stays open. It is quiet now, but things still wander into it.", UiKit.Dim, 14));
            var descend = UiKit.Action("Go down to the dungeon", OnDescend);
            descend.FocusMode = Control.FocusModeEnum.None;
            _list.AddChild(descend);
        }
        else if (roots.IsUnlocked(Node.Id))
        {
            _list.AddChild(UiKit.Text("UNLOCKED  ·  the dungeon under this node is open, and will stay open. The Warden sleeps at its far end; the stairs by the entrance bring you back.", UiKit.Bad, 15));
            var descend = UiKit.Action("Go down to the dungeon", OnDescend);
            descend.FocusMode = Control.FocusModeEnum.None;
            _list.AddChild(descend);
        }
        else if (roots.Ending == RootEnding.None)
        {
            // The item id is hard-coded. Any count above zero is enough, matching the stated cost
            // of one Resonance Cell.
            bool carrying = Carrying("resonance_cell") > 0;
            _list.AddChild(UiKit.Text(
                "A Warden sleeps at the end of a dungeon under this node, behind guards. " +
                "Unlocking it opens the way for good. The more nodes are rooted, the larger the pack. " +
                "Costs 1 Resonance Cell.",
                UiKit.Dim,
                14));
            // The missing passage is reported before the missing cell, so at most one reason
            // shows. The button stays disabled if either condition fails.
            if (!joined)
            {
                _list.AddChild(UiKit.Text("The node must be joined to another by an open passage.", UiKit.Bad, 14));
            }
            else if (!carrying)
            {
                _list.AddChild(UiKit.Text("You need a Resonance Cell.", UiKit.Bad, 14));
            }

            var unlock = UiKit.Action("Unlock the dungeon", OnRoot);
            unlock.Disabled = !joined || !carrying;
            unlock.FocusMode = Control.FocusModeEnum.None;
            _list.AddChild(unlock);
        }

        // Ending rows follow every branch, including when nothing above was added.
        BuildEndingRows(roots);
    }

    /// <summary>
    /// The ending: the one already chosen, how many nodes are still to be rooted,
    /// or the choice itself once every node is rooted.
    /// </summary>
    private void BuildEndingRows(RootField roots)
    {
        // There are three states in order. A chosen ending is final and is only described. Before
        // all nodes are rooted, progress is shown. Only once every node is rooted do the three
        // choice buttons appear.
        if (roots.Ending != RootEnding.None)
        {
            _list!.AddChild(UiKit.Text(
                $"THE ROOT HAS BEEN CHOSEN  ·  {roots.Ending.ToString().ToUpperInvariant()}",
                UiKit.Gold,
                16));
            _list.AddChild(UiKit.Text(EndingLine(roots.Ending), UiKit.Dim, 14));
            return;
        }

        if (!roots.IsAllRooted())
        {
            // A missing network counts as zero nodes, which gives a line such as "3 of 0 nodes
            // rooted" instead of an exception.
            _list!.AddChild(UiKit.Text(
                $"{roots.RootedCount} of {roots.Network?.Nodes.Count ?? 0} nodes rooted. The First Spire waits for all of them.",
                UiKit.Dim,
                14));
            return;
        }

        _list!.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("THE FIRST SPIRE  ·  choose once, for everyone", UiKit.Gold, 16));
        // The C# foreach variable is fresh on each pass, so each button's lambda sends its own
        // ending to `OnChoose`.
        foreach (var choice in new[] { RootEnding.Wake, RootEnding.Hold, RootEnding.Sever })
        {
            _list.AddChild(UiKit.Text(EndingLine(choice), UiKit.Dim, 14));
            var button = UiKit.Action(choice.ToString(), () => OnChoose(choice));
            button.FocusMode = Control.FocusModeEnum.None;
            _list.AddChild(button);
        }
    }

    /// <summary>
    /// The default arm covers Sever and any other value, including `None`.
    /// </summary>
    private static string EndingLine(RootEnding ending) => ending switch
    {
        RootEnding.Wake => "Wake: the lattice lets its stored minds go. The Fog thins for good; nights are half as hard and Sanity drains half as fast.",
        RootEnding.Hold => "Hold: the Fog is sealed in. Held ground around every node doubles and almost nothing gets through it.",
        _ => "Sever: the Root is cut. No Rootwalk and no held ground, and the nights come harder. The wild world.",
    };

    /// <summary>
    /// Walks every slot index, not just the filled ones, and passes the real slot number to each
    /// row. Callbacks then address the right slot even when empty slots sit in between.
    /// </summary>
    private void BuildCacheRows(RootField roots)
    {
        _list!.AddChild(UiKit.Text($"IN THE CACHE  ({roots.Cache.UsedSlots}/{roots.Cache.Size} slots)", UiKit.Gold, 18));
        bool any = false;
        for (int i = 0; i < roots.Cache.Size; i++)
        {
            var stack = roots.Cache[i];
            if (stack == null)
            {
                continue;
            }

            any = true;
            _list.AddChild(StackRow(stack, "Take", i, OnWithdraw));
        }

        if (!any)
        {
            _list.AddChild(UiKit.Text("Empty.", UiKit.Dim, 15));
        }

        _list.AddChild(UiKit.Gap(10));
        _list.AddChild(UiKit.Text("IN YOUR BAG", UiKit.Gold, 18));
        // The bag section uses the same pattern as the cache, with its own empty flag and
        // `OnDeposit`.
        bool any2 = false;
        for (int i = 0; i < Bag.Size; i++)
        {
            var stack = Bag[i];
            if (stack == null)
            {
                continue;
            }

            any2 = true;
            _list.AddChild(StackRow(stack, "Store", i, OnDeposit));
        }

        if (!any2)
        {
            _list.AddChild(UiKit.Text("Nothing.", UiKit.Dim, 15));
        }
    }

    /// <summary>A stack with a move button for the whole of it (and one for a single item).</summary>
    private static Control StackRow(ItemStack stack, string verb, int slot, Action<int, int> act)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        var label = UiKit.Text(stack.Label, UiKit.Ink, 16);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        int all = stack.Count;
        if (all > 1)
        {
            var one = UiKit.Action(verb + " 1", () => act(slot, 1));
            one.FocusMode = Control.FocusModeEnum.None;
            row.AddChild(one);
        }

        var full = UiKit.Action(all > 1 ? verb + " all" : verb, () => act(slot, all));
        full.FocusMode = Control.FocusModeEnum.None;
        row.AddChild(full);
        return row;
    }

    /// <summary>
    /// Checks run in order: open edges show status only, and sealed passage edges show the Warden
    /// condition. On chains, other blocked edges show only their description. Elsewhere, the
    /// blockage, its item costs and a restore button are added.
    /// </summary>
    private Control PassageRow(RootField roots, RootEdge edge, RootNode other)
    {
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 4);

        string kind = Describe(other);
        column.AddChild(UiKit.Text(kind, UiKit.Ink, 18));

        if (roots.IsOpen(edge.Id))
        {
            string status;
            // On a chain, an open passage edge that leads to this node's own landing is labelled
            // with the continent it crosses to. Other open edges note whether the far end is
            // attuned.
            if (roots.IsChain && edge.Blockage == Blockage.Passage
                              && roots.Network is { } net
                              && net.TryPassageOf(Node.Id, out var through)
                              && through.Landing == other.Id)
            {
                status = "OPEN · to " + ContinentName(through.ToContinent);
            }
            else
            {
                status = roots.IsAttuned(other.Id) ? "OPEN" : "OPEN  ·  the far end is still dormant";
            }

            column.AddChild(UiKit.Text(status, UiKit.Gold, 15));
            return column;
        }

        if (edge.Blockage == Blockage.Passage)
        {
            column.AddChild(UiKit.Text("SEALED  ·  opens when this node's Warden is slain", UiKit.Bad, 15));
            return column;
        }

        if (roots.IsChain)
        {
            return column;
        }

        column.AddChild(UiKit.Text("BLOCKED  ·  " + BlockageName(edge.Blockage), UiKit.Bad, 15));
        // `payable` starts true, so a blockage whose cost list is empty can be restored for free,
        // as the infested text says. Every listed cost must be covered.
        bool payable = true;
        foreach (var cost in RootNetwork.CostOf(edge))
        {
            int have = Carrying(cost.ItemId);
            payable &= have >= cost.Count;
            string name = ItemDatabase.Get(cost.ItemId).DisplayName;
            column.AddChild(UiKit.Text($"{cost.Count} × {name}   (carrying {have})", have >= cost.Count ? UiKit.Ink : UiKit.Dim, 14));
        }

        // An infested edge shows either the fight in progress or the rough nest size taken from
        // `RootNetwork.NestSize`.
        if (edge.Blockage == Blockage.Infested)
        {
            column.AddChild(UiKit.Text(
                roots.IsClearing(edge.Id)
                    ? "Something is in there. Fight it."
                    : $"About {RootNetwork.NestSize(edge)} of the Unremembered nest in it. No cost, but they will come for you.",
                UiKit.Dim,
                14));
        }

        var button = UiKit.Action(Verb(edge.Blockage), () => OnRestore(edge));
        // The button stays disabled while a clearing is under way on this edge, so the same nest
        // cannot be woken twice.
        button.Disabled = !payable || roots.IsClearing(edge.Id);
        button.FocusMode = Control.FocusModeEnum.None;
        column.AddChild(button);
        return column;
    }

    /// <summary>
    /// Any blockage value not listed here reads as "severed", and `Verb` maps the same values to
    /// "Splice the cable".
    /// </summary>
    private static string BlockageName(Blockage blockage) => blockage switch
    {
        Blockage.Collapsed => "collapsed",
        Blockage.Dark => "dark",
        Blockage.Flooded => "flooded",
        Blockage.Infested => "infested",
        Blockage.Passage => "sealed",
        _ => "severed",
    };

    private static string Verb(Blockage blockage) => blockage switch
    {
        Blockage.Collapsed => "Shore up the fall",
        Blockage.Dark => "Light the way",
        Blockage.Flooded => "Pump it out",
        Blockage.Infested => "Wake the nest",
        Blockage.Passage => "Unseal",
        _ => "Splice the cable",
    };

    /// <summary>The destinations section: a scaled world map plus one walk row per node.</summary>
    private void AddRootwalkSection(
        RootField roots,
        RootNetwork network,
        List<MonolithId> linked,
        string emptyText)
    {
        _list!.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("ROOTWALK", UiKit.Gold, 18));
        var map = new RootwalkMapView
        {
            Name = "RootwalkMap",
            CustomMinimumSize = new Vector2(0, 340),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Tiles = WorldRuntime.Current?.MapTiles,
            Session = Session,
            Origin = Node,
            Network = network,
            Roots = roots,
            Reachable = linked,
            DescribeNode = Describe,
            TooHeavy = TooHeavy,
            OnWalk = OnWalk,
        };
        _list.AddChild(map);
        // Sever stops the section after the map, whatever `linked` holds.
        if (roots.Ending == RootEnding.Sever)
        {
            _list.AddChild(UiKit.Text("The Root is cut. Nothing walks it now.", UiKit.Dim, 15));
            return;
        }

        if (linked.Count == 0)
        {
            _list.AddChild(UiKit.Text(emptyText, UiKit.Dim, 15));
            return;
        }

        // Ids that the network no longer resolves are skipped without comment.
        foreach (var id in linked)
        {
            if (network.TryGetNode(id, out var destination))
            {
                _list.AddChild(WalkRow(destination));
            }
        }
    }

    private Control WalkRow(RootNode destination)
    {
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 4);
        column.AddChild(UiKit.Text(Describe(destination), UiKit.Ink, 18));
        // The weight check runs when the row is built. Bag changes trigger a `Refresh`, which
        // re-reads it. Each row shows a warning and disables its button while the player is
        // overloaded.
        bool overBurden = TooHeavy();
        if (overBurden)
        {
            column.AddChild(UiKit.Text("You are carrying too much.", UiKit.Bad, 14));
        }

        var button = UiKit.Action("Rootwalk", () => OnWalk(destination));
        button.Disabled = overBurden;
        button.FocusMode = Control.FocusModeEnum.None;
        column.AddChild(button);
        return column;
    }

    /// <summary>
    /// What is out there, in the terms the player has: Spire and Vent rather than
    /// "node", a rough distance in kilometres, and a compass bearing.
    /// </summary>
    private string Describe(RootNode other)
    {
        var delta = new Vector2(
            other.Position.X - Node.Position.X,
            other.Position.Z - Node.Position.Z);
        float kilometres = (float)(delta.Length() / 1000.0);
        string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // `PosMod` brings the negative angles from `Atan2` into the range 0–360, so the array
        // index is never negative.
        float bearing = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(delta.X, -delta.Y)), 360.0);
        string heading = points[(int)Mathf.Round(bearing / 45f) % 8];
        string route = "";
        // A node that owns a passage is described by that passage; the landing note is used only
        // when there is no passage.
        if (RootField.Current?.Network is { } net)
        {
            if (net.TryPassageOf(other.Id, out var passage))
            {
                route = " (passage to " + ContinentName(passage.ToContinent) + ")";
            }
            else if (net.IsLanding(other.Id, out var arrival))
            {
                route = " (landing on " + ContinentName(arrival.ToContinent) + ")";
            }
        }

        // This produces text such as "Vent, 2.4 km north-east (passage to …)".
        return $"{(other.IsDeep ? "Vent" : "Spire")}, {kilometres:0.0} km {heading}{route}";
    }

    /// <summary>
    /// A continent's name: from the continents table when it is loaded,
    /// otherwise the id tidied up.
    /// </summary>
    private static string ContinentName(string continentId)
    {
        // The name comes from the continents layout when it is loaded and has a non-empty name.
        // Otherwise the id is shown with its first letter upper-cased, so "ash" becomes "Ash". An
        // empty id is returned unchanged.
        var found = WorldRuntime.Current?.Field.Continents?.Layout.Find(continentId);
        if (found != null && !string.IsNullOrEmpty(found.Name))
        {
            return found.Name;
        }

        return continentId.Length > 0
            ? char.ToUpperInvariant(continentId[0]) + continentId[1..]
            : continentId;
    }
}
