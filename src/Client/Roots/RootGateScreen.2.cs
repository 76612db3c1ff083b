/*
 * Builds a Godot menu panel for one network node that lists its passages, its Rootwalk
 * destinations, the late-game convergence rows and a shared cache tab. The screen changes no game
 * state itself: each button calls one of the delegates supplied at construction, and the game's
 * response arrives as RootField or Bag events that trigger Refresh. Refresh throws away the whole
 * list and rebuilds it from the current RootField, so rows never update in place. _Ready
 * subscribes to those events and _ExitTree removes the same handlers, so the two lists must be
 * kept in step.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Client.Roots;

/// <summary>
/// The Root Gate Terminal. It shows what is known about the world's other
/// nodes, what each restoration costs, the nodes that are rooted, and the walk
/// between them. The Root Cache is a tab of this panel rather than a station
/// of its own: one store for the whole world, reachable at any awake node.
/// </summary>
public sealed partial class RootGateScreen : MenuScreen
{
    /// <summary>
    /// The node this terminal stands at; edges, destinations, rooted checks and the distances in
    /// Describe are all measured from it.
    /// </summary>
    public required RootNode Node { get; init; }
    public required Action OnClose { get; init; }
    public required Action<RootEdge> OnRestore { get; init; }
    public required Action<RootNode> OnWalk { get; init; }
    /// <summary>
    /// Returns how many of an item id the player carries; it is used for passage costs and the
    /// Resonance Cell check, and 0 means none.
    /// </summary>
    public required Func<string, int> Carrying { get; init; }
    /// <summary>
    /// Asked once per destination row while rows are built, so a change in load only shows after
    /// the next Refresh.
    /// </summary>
    public required Func<bool> TooHeavy { get; init; }

    public required Inventory Bag { get; init; }
    /// <summary>
    /// Both receive (slot, count) from StackRow: the slot is an index into the Bag or the Cache,
    /// and the count is either 1 or the stack size captured when the row was built.
    /// </summary>
    public required Action<int, int> OnDeposit { get; init; }
    public required Action<int, int> OnWithdraw { get; init; }
    /// <summary>Wake the Warden under this node.</summary>
    public required Action OnRoot { get; init; }
    /// <summary>Choose the world's ending at the First Spire.</summary>
    public required Action<RootEnding> OnChoose { get; init; }
    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// False shows passages, true shows the cache; set only by SwitchMode and kept across
    /// refreshes.
    /// </summary>
    bool _cacheMode;
    /// <summary>
    /// Assigned in BuildScreen; Refresh tests it for null so events that arrive before the panel
    /// exists draw nothing.
    /// </summary>
    VBoxContainer _list = null!;
    Label _heading = null!;
    Label _description = null!;

    public override void _Ready()
    {
        base._Ready();
        // With no current RootField nothing is subscribed here; Bag events still call Refresh, but
        // it returns without drawing.
        if (RootField.Current is { } field)
        {
            field.Attuned += OnChanged;
            field.PassageOpened += OnOpened;
            field.CacheChanged += Refresh;
            field.ClearingChanged += Refresh;
            field.NodeRooted += OnRooted;
            field.EndingChanged += OnEnding;
            field.WardenChanged += Refresh;
        }
        // Bag changes alter cache rows, carried counts for costs, and the too-heavy check, so they
        // also rebuild the list.
        Bag.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (RootField.Current is { } field)
        {
            field.Attuned -= OnChanged;
            field.PassageOpened -= OnOpened;
            field.CacheChanged -= Refresh;
            field.ClearingChanged -= Refresh;
            field.NodeRooted -= OnRooted;
            field.EndingChanged -= OnEnding;
            field.WardenChanged -= Refresh;
        }
        Bag.Changed -= Refresh;
    }

    public override void _Input(InputEvent @event)
    {
        // Echo is excluded so holding Esc closes only once; marking the input handled stops other
        // nodes acting on the same press.
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            OnClose();
            GetViewport().SetInputAsHandled();
        }
    }

    protected override void BuildScreen()
    {
        var rail = BuildRail("ROOT GATE", Node.IsDeep ? "TAPROOT VENT // DEEP NODE" : "SPIRE TERMINAL // ATTUNED");
        rail.AddChild(UiKit.Text(
            "A passage joins two awake nodes. Open the ones that are blocked, then step into the Root. " +
            "Once a passage is open the Root carries you between nodes for free, but not heavy cargo.",
            UiKit.Dim, 15));
        rail.AddChild(UiKit.Gap(8));
        var passages = UiKit.Action("Passages  ·  Rootwalk", () => SwitchMode(false));
        // Buttons with focus mode None cannot take keyboard focus, so they respond to clicks only.
        passages.FocusMode = FocusModeEnum.None;
        rail.AddChild(passages);
        var cache = UiKit.Action("Root Cache", () => SwitchMode(true));
        cache.FocusMode = FocusModeEnum.None;
        rail.AddChild(cache);
        // An expanding spacer pushes the Close button to the bottom of the rail.
        rail.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        var close = UiKit.Action("Close  ·  Esc", OnClose);
        close.FocusMode = FocusModeEnum.None;
        rail.AddChild(close);

        // The heading and description labels come back through out parameters so Refresh can
        // rewrite them for each mode.
        var panel = BuildContentPanel(out _heading, out _description);
        _heading.Text = "PASSAGES";
        _description.Text = "Each passage has its own answer: timber and rope, " +
            "torches, a pump's fuel, spliced cable, or a fight.";
        panel.AddChild(_list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _list.AddThemeConstantOverride("separation", 14);
    }

    /// <summary>
    /// Adapters that discard the event arguments, since any of these events simply means a full
    /// rebuild.
    /// </summary>
    void OnChanged(MonolithId id, long peer, bool fresh) => Refresh();
    void OnOpened(long edge, long peer, bool fresh) => Refresh();
    void OnRooted(MonolithId id, long peer, bool fresh) => Refresh();
    void OnEnding(RootEnding ending) => Refresh();

    void SwitchMode(bool cache)
    {
        _cacheMode = cache;
        Refresh();
    }

    public void Refresh()
    {
        // Binds both the current field and its non-null Network; if either is missing, the old
        // rows are left as they are.
        if (_list == null || RootField.Current is not { Network: { } network } roots)
        {
            return;
        }

        // QueueFree deletes at the end of the frame, so old rows are gone before the new ones are
        // shown.
        foreach (Node child in _list.GetChildren())
        {
            child.QueueFree();
        }

        _heading.Text = _cacheMode ? "ROOT CACHE" : "PASSAGES";
        _description.Text = _cacheMode
            ? "One store for the whole world, reachable at any awake node. " +
              "Whatever is put in here is there for everyone."
            : "Each passage has its own answer: timber and rope, torches, a pump's fuel, " +
              "spliced cable, or a fight.";
        if (_cacheMode)
        {
            BuildCacheRows(roots);
            return;
        }

        var edges = new List<RootEdge>();
        // EdgesOf fills the given list with the edges that touch this node.
        network.EdgesOf(Node.Id, edges);
        foreach (var edge in edges)
        {
            // An edge whose far node cannot be found gets no row.
            if (network.TryGetNode(edge.Other(Node.Id), out var other))
            {
                _list.AddChild(PassageRow(roots, edge, other));
            }
        }

        _list.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("ROOTWALK", UiKit.Gold, 18));
        // Linked is given IsOpen and IsAttuned as filters; the count of its result also decides
        // whether this node counts as joined for the Warden.
        var destinations = network.Linked(Node.Id, roots.IsOpen, roots.IsAttuned);
        // A Sever ending hides the destinations even if some exist, though their count is still
        // passed on as joined.
        if (roots.Ending == RootEnding.Sever)
        {
            _list.AddChild(UiKit.Text("The Root is cut. Nothing walks it now.", UiKit.Dim, 15));
        }
        else if (destinations.Count == 0)
        {
            _list.AddChild(UiKit.Text("Nowhere yet. Open a passage to another awake node.", UiKit.Dim, 15));
        }
        else
        {
            foreach (var id in destinations)
            {
                if (network.TryGetNode(id, out var destination))
                {
                    _list.AddChild(WalkRow(destination));
                }
            }
        }

        BuildConvergenceRows(roots, destinations.Count > 0);
    }

    /// <summary>The top of the tree: Wardens, the rooted count, the three endings.</summary>
    void BuildConvergenceRows(RootField roots, bool joined)
    {
        // The section stays hidden until the surge is survived, an ending is chosen or this node
        // is rooted.
        if (roots.Surge != SurgeState.Survived && roots.Ending == RootEnding.None
                                               && !roots.IsRooted(Node.Id))
        {
            return;
        }

        _list.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("DEEP ROOTS", UiKit.Gold, 18));

        // Only one of rooted, warded or the wake offer is shown, and the offer appears only while
        // no ending has been chosen.
        if (roots.IsRooted(Node.Id))
        {
            _list.AddChild(UiKit.Text("ROOTED  ·  the Warden is down, and this ground holds.", UiKit.Gold, 15));
        }
        else if (roots.IsWarded(Node.Id))
        {
            _list.AddChild(UiKit.Text("The Warden is up. Fight it.", UiKit.Bad, 15));
        }
        else if (roots.Ending == RootEnding.None)
        {
            var cell = Carrying("resonance_cell") > 0;
            _list.AddChild(UiKit.Text(
                "A Warden holds the door under this node, with a pack. The more nodes are rooted, " +
                "the larger the pack. Costs 1 Resonance Cell.",
                UiKit.Dim, 14));
            if (!joined)
            {
                _list.AddChild(UiKit.Text("The node must be joined to another by an open passage.", UiKit.Bad, 14));
            }
            else if (!cell)
            {
                _list.AddChild(UiKit.Text("You need a Resonance Cell.", UiKit.Bad, 14));
            }

            var wake = UiKit.Action("Wake the Warden", OnRoot);
            // The button is still shown when disabled, with the reason line above it; waking needs
            // both a joined node and a carried cell.
            wake.Disabled = !joined || !cell;
            wake.FocusMode = FocusModeEnum.None;
            _list.AddChild(wake);
        }

        // Once an ending exists, it is shown and the method stops, so the choice buttons never
        // appear again.
        if (roots.Ending != RootEnding.None)
        {
            _list.AddChild(UiKit.Text($"THE ROOT HAS BEEN CHOSEN  ·  {roots.Ending.ToString().ToUpperInvariant()}",
                UiKit.Gold, 16));
            _list.AddChild(UiKit.Text(EndingLine(roots.Ending), UiKit.Dim, 14));
            return;
        }

        if (!roots.IsAllRooted())
        {
            _list.AddChild(UiKit.Text(
                $"{roots.RootedCount} of {roots.Network?.Nodes.Count ?? 0} nodes rooted. The First Spire waits for all of them.",
                UiKit.Dim, 14));
            return;
        }

        _list.AddChild(UiKit.Gap(6));
        _list.AddChild(UiKit.Text("THE FIRST SPIRE  ·  choose once, for everyone", UiKit.Gold, 16));
        foreach (var ending in new[] { RootEnding.Wake, RootEnding.Hold, RootEnding.Sever })
        {
            // Each button's lambda captures its own choice, so each one passes a different ending
            // to OnChoose.
            var choice = ending;
            _list.AddChild(UiKit.Text(EndingLine(choice), UiKit.Dim, 14));
            var take = UiKit.Action(choice.ToString(), () => OnChoose(choice));
            take.FocusMode = FocusModeEnum.None;
            _list.AddChild(take);
        }
    }

    /// <summary>
    /// The discard arm covers Sever and any other value, None included.
    /// </summary>
    static string EndingLine(RootEnding ending) => ending switch
    {
        RootEnding.Wake => "Wake: the lattice lets its stored minds go. The Fog thins for good; nights are " +
                           "half as hard and Sanity drains half as fast.",
        RootEnding.Hold => "Hold: the Fog is sealed in. Held ground around every node doubles and almost " +
                           "nothing gets through it.",
        _ => "Sever: the Root is cut. No Rootwalk and no held ground, and the nights come harder. The wild world.",
    };

    void BuildCacheRows(RootField roots)
    {
        _list.AddChild(UiKit.Text($"IN THE CACHE  ({roots.Cache.UsedSlots}/{roots.Cache.Size} slots)",
            UiKit.Gold, 18));
        var any = false;
        // Every slot index is walked, not just the filled ones, so the slot passed to OnWithdraw
        // is the real cache index.
        for (var slot = 0; slot < roots.Cache.Size; slot++)
        {
            if (roots.Cache[slot] is not { } stack)
            {
                continue;
            }

            any = true;
            _list.AddChild(StackRow(stack, "Take", slot, OnWithdraw));
        }

        if (!any)
        {
            _list.AddChild(UiKit.Text("Empty.", UiKit.Dim, 15));
        }

        _list.AddChild(UiKit.Gap(10));
        _list.AddChild(UiKit.Text("IN YOUR BAG", UiKit.Gold, 18));
        var any2 = false;
        for (var slot = 0; slot < Bag.Size; slot++)
        {
            if (Bag[slot] is not { } stack)
            {
                continue;
            }

            any2 = true;
            _list.AddChild(StackRow(stack, "Store", slot, OnDeposit));
        }

        if (!any2)
        {
            _list.AddChild(UiKit.Text("Nothing.", UiKit.Dim, 15));
        }
    }

    /// <summary>
    /// With a stack of 5 and verb "Take", the row shows "Take 1" calling act(slot, 1) and "Take
    /// all" calling act(slot, 5); a stack of 1 gets one button labelled just "Take".
    /// </summary>
    static Control StackRow(ItemStack stack, string verb, int slot, Action<int, int> act)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        var name = UiKit.Text(stack.Label, UiKit.Ink);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(name);
        var count = stack.Count;
        if (count > 1)
        {
            var one = UiKit.Action(verb + " 1", () => act(slot, 1));
            one.FocusMode = FocusModeEnum.None;
            row.AddChild(one);
        }

        var all = UiKit.Action(count > 1 ? verb + " all" : verb, () => act(slot, count));
        all.FocusMode = FocusModeEnum.None;
        row.AddChild(all);
        return row;
    }

    Control PassageRow(RootField roots, RootEdge edge, RootNode other)
    {
        var row = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 4);

        var place = Describe(other);
        row.AddChild(UiKit.Text(place, UiKit.Ink, 18));

        // An open passage shows only its state, with no cost lines or action button.
        if (roots.IsOpen(edge.Id))
        {
            var state = roots.IsAttuned(other.Id) ? "OPEN" : "OPEN  ·  the far end is still dormant";
            row.AddChild(UiKit.Text(state, UiKit.Gold, 15));
            return row;
        }

        row.AddChild(UiKit.Text("BLOCKED  ·  " + BlockageName(edge.Blockage), UiKit.Bad, 15));
        var affordable = true;
        // affordable stays true only if every cost is met: needing 4 rope while carrying 3 makes
        // it false and dims that line; an empty cost list leaves it true.
        foreach (var cost in RootNetwork.CostOf(edge))
        {
            var carried = Carrying(cost.ItemId);
            affordable &= carried >= cost.Count;
            row.AddChild(UiKit.Text(
                $"{cost.Count} × {ItemDatabase.Get(cost.ItemId).DisplayName}   (carrying {carried})",
                carried >= cost.Count ? UiKit.Ink : UiKit.Dim, 14));
        }

        // While the nest is being cleared the text turns into a fight prompt; otherwise it shows
        // the expected nest size.
        if (edge.Blockage == Blockage.Infested)
        {
            row.AddChild(UiKit.Text(
                roots.IsClearing(edge.Id) ? "Something is in there. Fight it." :
                    $"About {RootNetwork.NestSize(edge)} of the Unremembered nest in it. No cost, but they will come for you.",
                UiKit.Dim, 14));
        }

        var action = UiKit.Action(Verb(edge.Blockage), () => OnRestore(edge));
        // Disabled while clearing is under way, so a second restore cannot be started for the same
        // edge.
        action.Disabled = !affordable || roots.IsClearing(edge.Id);
        action.FocusMode = FocusModeEnum.None;
        row.AddChild(action);
        return row;
    }

    /// <summary>
    /// Any blockage other than the four named ones is labelled severed.
    /// </summary>
    static string BlockageName(Blockage blockage) => blockage switch
    {
        Blockage.Collapsed => "collapsed",
        Blockage.Dark => "dark",
        Blockage.Flooded => "flooded",
        Blockage.Infested => "infested",
        _ => "severed",
    };

    /// <summary>
    /// Any blockage other than the four named ones falls back to the splice verb.
    /// </summary>
    static string Verb(Blockage blockage) => blockage switch
    {
        Blockage.Collapsed => "Shore up the fall",
        Blockage.Dark => "Light the way",
        Blockage.Flooded => "Pump it out",
        Blockage.Infested => "Wake the nest",
        _ => "Splice the cable",
    };

    Control WalkRow(RootNode destination)
    {
        var row = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 4);
        row.AddChild(UiKit.Text(Describe(destination), UiKit.Ink, 18));
        var heavy = TooHeavy();
        if (heavy)
        {
            row.AddChild(UiKit.Text("You are carrying too much.", UiKit.Bad, 14));
        }

        var go = UiKit.Action("Rootwalk", () => OnWalk(destination));
        go.Disabled = heavy;
        go.FocusMode = FocusModeEnum.None;
        row.AddChild(go);
        return row;
    }

    string Describe(RootNode other)
    {
        // The offset uses world X and Z, ignoring height; the distance is the length divided by
        // 1000 and printed as km.
        var offset = new Vector2(other.Position.X - Node.Position.X, other.Position.Z - Node.Position.Z);
        var distance = offset.Length() / 1000f;
        var points = new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // Atan2(x, -z) gives 0° toward negative Z and 90° toward positive X; PosMod turns negative
        // results such as -90° into 270°. A node 1000 units along +X gives 90°, so 90/45 = 2 gives
        // "east", shown as "1.0 km east".
        var heading = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(offset.X, -offset.Y)), 360f);
        // Rounding maps each 45° sector to its nearest point: 350° gives round(7.78) = 8, and % 8
        // wraps that back to index 0, "north".
        var point = points[(int)Mathf.Round(heading / 45f) % 8];
        return $"{(other.IsDeep ? "Vent" : "Spire")}, {distance:0.0} km {point}";
    }
}
