/*
 * Builds the session HUD's widgets, places them into layout zones, and registers with the context
 * tracker a rule per widget that maps the current LinkMode to a Presence. It also runs the
 * full-screen menus (inventory, crafting, journal, build or paint, stove, totem, map, emote
 * wheel). Most open methods first close the screens that conflict with them, add the new node,
 * call RefreshGameInput and hide the crosshair. The matching close methods dismiss the node, null
 * its field, show the crosshair again and refresh input. Progression callbacks report attunement
 * and passage counts to JournalStore and write log lines only for fresh events.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Journal;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Client.Status;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Client;

public sealed partial class SessionHud
{
    /// <summary>
    /// Rebuilds the seat-related widgets for the given body, queueing the previous ones for freeing
    /// first so repeated calls leave no duplicates. SeatWeaponView goes directly under the HUD,
    /// while the transit card and exit cue go under Projected and into layout zones.
    /// </summary>
    private void AttachSeatViews(PlayerController body)
    {
        _seatWeapon?.QueueFree();
        _seatWeapon = new SeatWeaponView { Name = "SeatWeapon", Body = body, Layout = _layout };
        AddChild(_seatWeapon);

        // Transit card
        _transit?.QueueFree();
        _transit = new TransitCard { Body = body };
        Projected.AddChild(_transit);
        // _layout and _context may be null; the card is still added to the tree but is then
        // neither positioned nor given a mode rule.
        _layout?.Add(HudLayout.Zone.TopRight, _transit, 10, HudLayout.Sizing.Content);
        // The card's presence is Full only while the link mode is Transit; every other mode gives
        // Hidden.
        _context?.Track(_transit, mode => mode is LinkMode.Transit
            ? Presence.Full : Presence.Hidden, 0.4f, Presence.Hidden);

        _exitCue?.QueueFree();
        _exitCue = new ExitCue { Body = body };
        Projected.AddChild(_exitCue);
        _layout?.Add(HudLayout.Zone.BottomCentre, _exitCue, 5, HudLayout.Sizing.Content);
        // In any seated mode the cue shows only while the seat's vehicle reports LeaveProgress
        // above zero: 0 while sitting gives Hidden, 0.3 gives Full. A null CurrentSeat or Vehicle
        // fails the property pattern and also gives Hidden. The lambda captures the body passed to
        // this call.
        _context?.Track(_exitCue, mode => mode switch
        {
            // Cue only mid-dismount.
            LinkMode.Drive or LinkMode.Helm or LinkMode.Flight or LinkMode.Rider or LinkMode.Gunner
                => body.CurrentSeat?.Vehicle is { LeaveProgress: > 0f }
                    ? Presence.Full : Presence.Hidden,
            LinkMode.Transit => Presence.Full,
            _ => Presence.Hidden,
        }, 0.4f, Presence.Hidden);
    }

    // Testing accessor: action label shown ("" when hidden)
    public string ExitCueShowing => _exitCue is { Visible: true } exitCue ? exitCue.Showing : "";

    /// <summary>
    /// Does nothing until the equipped view exists; BuildEquipped calls this right after creating
    /// it. The view is Full in Field, Shelter, Transit and Rider, and Hidden in the other modes.
    /// </summary>
    private void TrackEquipped()
    {
        if (_equippedView is null)
            return;
        _context?.Track(_equippedView, mode => mode is LinkMode.Field or LinkMode.Shelter or LinkMode.Transit or LinkMode.Rider
            ? Presence.Full : Presence.Hidden, 0.4f, Presence.Full);
    }

    /// <summary>
    /// Positions panels that were built earlier; without a layout nothing is placed, and any panel
    /// field still null is skipped.
    /// </summary>
    private void LayOutPanels()
    {
        if (_layout is null)
            return;
        if (_navVitals is not null)
        {
            _layout.Add(HudLayout.Zone.TopLeft, _navVitals.NavPanel, 0, HudLayout.Sizing.Content);
            _layout.Add(HudLayout.Zone.BottomLeft, _navVitals.VitalsPanel, 0, HudLayout.Sizing.Content);
            // The nav panel is Ambient on foot, Full in the vehicle and seat modes, and Hidden in
            // any other mode such as Transit.
            _context?.Track(_navVitals.NavPanel, mode => mode switch
            {
                LinkMode.Field or LinkMode.Shelter => Presence.Ambient,
                LinkMode.Drive or LinkMode.Helm or LinkMode.Flight or LinkMode.Rider or LinkMode.Gunner => Presence.Full,
                _ => Presence.Hidden,
            }, 0.6f, Presence.Full);

            // This rule ignores the mode and always returns Hidden, so the compact view added to
            // the same BottomLeft zone below is what shows vitals.
            _context?.Track(_navVitals.VitalsPanel, _ => Presence.Hidden, 0.4f, Presence.Full);

            // The compact view is created here, so it exists only when the nav/vitals cluster
            // does.
            _vitalsCompact = new VitalsCompactView();
            Projected.AddChild(_vitalsCompact);
            _layout.Add(HudLayout.Zone.BottomLeft, _vitalsCompact, 0, HudLayout.Sizing.Content);
            // Ambient only when all three conditions hold: the mode counts as seated, it is not
            // Rider, and VitalsUrgent() is false. In Drive with healthy vitals the result is
            // Ambient; in Drive with urgent vitals, or in Rider, it is Full.
            _context?.Track(_vitalsCompact, mode => HudContext.Seated(mode) && mode != LinkMode.Rider && !VitalsUrgent()
                ? Presence.Ambient : Presence.Full, 0.4f, Presence.Hidden);
        }

        if (_statusEffects is { } badges)
        {
            // The extra delegate lets the layout read the badges' current ContentSize whenever it
            // asks, rather than a size captured now.
            _layout.Add(HudLayout.Zone.TopLeft, badges, 10, HudLayout.Sizing.Content, 0f, () => badges.ContentSize);
            // A warning badge, or a badge change within the last 5 seconds measured from
            // _badgeChangedMsec, forces Full in any mode. Otherwise the badges are Ambient on foot
            // or in Transit and Hidden in vehicles.
            _context?.Track(badges, mode =>
                badges.Warning || UsedWithin(_badgeChangedMsec, 5f) ? Presence.Full
                : mode is LinkMode.Field or LinkMode.Shelter or LinkMode.Transit ? Presence.Ambient
                : Presence.Hidden, 0.85f, Presence.Full);
        }

        if (_envBar is not null)
        {
            _layout.Add(HudLayout.Zone.TopRight, _envBar, 0, HudLayout.Sizing.Content);
            // Both named groups give Full, so the env bar drops to Ambient only in modes outside
            // them, such as Transit.
            _context?.Track(_envBar, mode => mode switch
            {
                LinkMode.Field or LinkMode.Shelter => Presence.Full,
                LinkMode.Drive or LinkMode.Helm or LinkMode.Flight or LinkMode.Rider or LinkMode.Gunner => Presence.Full,
                _ => Presence.Ambient,
            }, 0.6f, Presence.Full);
        }
        // Priority 20 places debug info after nav (0) and badges (10) in the TopLeft zone.
        _layout.Add(HudLayout.Zone.TopLeft, _debugInfo, 20, HudLayout.Sizing.Content);
        // The layout receives the log, a delegate it calls to ask whether the log is wanted, and
        // the chat input.
        _layout.SetLog(_log, () => _log.Wanted, _chatInput);

        // The equipped view uses Declared sizing, unlike the other panels here, which use Content.
        if (_equippedView is not null)
            _layout.Add(HudLayout.Zone.BottomRight, _equippedView, 0, HudLayout.Sizing.Declared);
    }

    // Map keys while on the field only, not in a menu, chat, or dead.
    private void ReadMapKeys()
    {
        // Map keys are ignored while the pause menu, chat, inventory or crafting screen is open,
        // or while the local player is dead.
        if (_pause is not null || _chatInput.Visible || _bag is not null || _crafting is not null || LocalDead)
            return;
        // HasAction is checked first so an unbound action name is skipped rather than queried. A
        // map toggle consumes the frame's input and skips zooming.
        if (InputMap.HasAction(Interned.Name(MapAction)) && Input.IsActionJustPressed(Interned.Name(MapAction)))
        {
            ToggleMap();
            return;
        }

        // A factor of exactly 1 means no zoom key is held. An open map takes the zoom in
        // preference to the minimap.
        float factor = MapView.ZoomKeyFactor();
        if (factor == 1f)
            return;
        if (_map is not null)
            _map.ZoomBy(factor);
        else
            Minimap?.ZoomBy(factor);
    }

    /// <summary>
    /// The env bar is built from the cluster's minimap, so the cluster must be created first.
    /// </summary>
    private void BuildNavVitals()
    {
        _navVitals = new NavVitalsCluster
        {
            Name = nameof(NavVitalsCluster), Tiles = Session.Runtime?.MapTiles, Session = Session,
        };
        Projected.AddChild(_navVitals);

        _envBar = new EnvHorizonBar
        {
            Name = nameof(EnvHorizonBar), Minimap = _navVitals.Minimap, Session = Session,
        };
        Projected.AddChild(_envBar);
    }

    // meters, boss bar, teammates, charge, threats, ammo, damage
    private void BuildCreatureVitals()
    {
        // Only the creature vitals view is kept in a field. The rest are added and then not
        // referenced here; some go under the HUD and some under Projected.
        _creatureVitals = new CreatureVitalsView { Name = "CreatureVitals" };
        AddChild(_creatureVitals);
        AddChild(new BossBarView { Name = "BossBar" });
        AddChild(new TeammateVitalsView { Name = "TeammateVitals" });
        Projected.AddChild(new ChargeMeterView { Name = "ChargeMeter" });
        Projected.AddChild(new ThreatIndicatorView { Name = "ThreatIndicator" });
        Projected.AddChild(new AmmoView { Name = "Ammo" });
        AddChild(new DamageNumbersView { Name = "DamageNumbers" });
    }


    // Status badges & screen effects
    private void BuildStatusEffects()
    {
        // Body and Vitals are read from the local client once, at build time, and are null when
        // there is no local client.
        _statusEffects = new StatusEffectsView
        {
            Name = "StatusEffects", Body = Session.LocalClient?.Body, Vitals = Session.LocalClient?.Vitals,
        };
        Projected.AddChild(_statusEffects);
        AddChild(new ScreenEffects());
    }

    private void BuildEquipped()
    {
        // Shares _carried with the bag screen; TrackEquipped registers the view's mode rule
        // immediately.
        _equippedView = new EquippedView { Name = "Equipped", Inventory = _carried };
        Projected.AddChild(_equippedView);
        TrackEquipped();
    }

    /// <summary>
    /// Acts as a toggle: an open map is closed. Without a runtime nothing opens, and the build menu
    /// and journal close before the map is built.
    /// </summary>
    private void ToggleMap()
    {
        if (_map is not null)
        {
            CloseMap();
            return;
        }

        WorldRuntime? runtime = Session.Runtime;
        if (runtime is null)
            return;
        CloseBuildMenu();
        CloseJournal();
        _map = new WorldMapScreen
        {
            Name = "WorldMap",
            Tiles = runtime.MapTiles,
            Field = runtime.Field,
            Session = Session,
            Body = Session.LocalClient?.Body,
            OnClose = CloseMap,
            OnTeleport = TeleportTo,
        };
        AddChild(_map);
        // Raising log and chat to ZIndex 1 draws them above the map; CloseMap lowers them back to
        // 0.
        RaiseChatAboveMap(true);
        RefreshGameInput();
    }

    private void RaiseChatAboveMap(bool raised)
    {
        _log.ZIndex = raised ? 1 : 0;
        _chatInput.ZIndex = raised ? 1 : 0;
    }

    /// <summary>
    /// Coordinates use the invariant culture and format "0", so they are rounded to whole numbers
    /// with no locale separators: (12.6, -3.2) becomes "tp 13 -3".
    /// </summary>
    private void TeleportTo(Vector2 at)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        ProcessCommand(
            "tp " + at.X.ToString("0", culture) + " " + at.Y.ToString("0", culture));
        CloseMap();
    }

    /// <summary>
    /// Safe to call when the map is already shut, because of the null guard; ToggleJournal and
    /// ToggleBuildMenu rely on this.
    /// </summary>
    public void CloseMap()
    {
        if (_map is null)
            return;
        _map.QueueFree();
        _map = null;
        RaiseChatAboveMap(false);
        RefreshGameInput();
    }

    // Page a screen is on; null = all shut.
    private MenuPage? OpenPage => _bag is not null ? MenuPage.Inventory
        : _crafting is not null ? _crafting.ViewMode == CraftingViewMode.Repair ? MenuPage.Repair : MenuPage.Crafting
        : _journal is not null ? MenuPage.Journal : null;

    // False = key not a page key
    private bool ReadPageKey(PlayerInventory? inventory)
    {
        // Page cycling applies only while a page is open: next gives +1, prev gives -1, otherwise
        // 0.
        int step = OpenPage is null ? 0 : JustPressed("menu_page_next") ? 1
            : JustPressed("menu_page_prev") ? -1 : 0;
        // Cycling wins over the direct keys, which are checked in order: inventory, craft,
        // journal. Reload maps to Repair only while some page is open.
        MenuPage? toggled = step != 0 ? TurnPage(OpenPage!.Value, step)
            : JustPressed(ToggleAction) ? MenuPage.Inventory
            : JustPressed(CraftAction) ? MenuPage.Crafting
            : JustPressed(JournalAction) ? MenuPage.Journal
            : OpenPage is not null && JustPressed("reload") ? MenuPage.Repair : null;
        // Returning false tells the caller this frame's key was not a page key.
        if (toggled is not { } target)
            return false;
        // Pressing the key of the page already shown closes all three menu screens.
        if (OpenPage == target)
        {
            CloseBag();
            CloseCrafting();
            CloseJournal();
            return true;
        }

        // While the bag holds keys the switch is swallowed, but the key still counts as handled.
        if (_bag is { HoldsKeys: true })
            return true;
        OpenMenuPage(target, inventory!);
        return true;
    }

    private static bool JustPressed(string action) =>
        InputMap.HasAction(Interned.Name(action)) && Input.IsActionJustPressed(Interned.Name(action));

    // Cycle wraps either way
    internal static MenuPage TurnPage(MenuPage from, int step)
    {
        // The double modulo keeps negative steps in range. With 4 values, from 0 and step -1: -1 %
        // 4 = -1, plus 4 gives 3, and 3 % 4 = 3, the last page. This relies on the enum's values
        // running 0 to count-1.
        int count = Enum.GetValues<MenuPage>().Length;
        return (MenuPage)((((int)from + step) % count + count) % count);
    }

    private void OpenMenuPage(MenuPage page, PlayerInventory inventory)
    {
        // The when guards make Inventory and Journal no-ops if already open. Crafting and Repair
        // switch the mode of an open crafting screen, or open a new one, filtered to "workbench"
        // for Repair.
        switch (page)
        {
            case MenuPage.Inventory when _bag is null:
                ToggleBag(inventory);
                return;
            case MenuPage.Crafting or MenuPage.Repair:
                var mode = page == MenuPage.Repair ? CraftingViewMode.Repair : CraftingViewMode.Craft;
                if (_crafting is not null)
                    _crafting.SetViewMode(mode);
                else
                    ToggleCrafting(inventory, page == MenuPage.Repair ? "workbench" : null, mode);
                return;
            case MenuPage.Journal when _journal is null:
                ToggleJournal();
                return;
        }
    }

    /// <summary>
    /// Acts as a toggle. Opening closes crafting, build menu and journal; the screen's page
    /// callback routes back through OpenMenuPage.
    /// </summary>
    private void ToggleBag(PlayerInventory inventory)
    {
        if (_bag is not null)
        {
            CloseBag();
            return;
        }

        if (_crafting is not null)
            CloseCrafting();
        CloseBuildMenu();
        CloseJournal();
        // Body falls back to the type's default when any link in the local client chain is null.
        _bag = new InventoryScreen
        {
            Name = "Inventory", Inventory = inventory, Body = Session?.LocalClient?.Body?.Body ?? default,
            OnClose = CloseBag, OnOpenPage = page => OpenMenuPage(page, inventory),
        };
        AddChild(_bag);
        RefreshGameInput();
    }

    /// <summary>
    /// The carried cursor is returned and any open chest closed before the screen is dismissed.
    /// </summary>
    public void CloseBag()
    {
        if (_bag is null)
            return;
        _carried?.ReturnCursor();
        _carried?.CloseChest();
        _bag.Dismiss();
        _bag = null;
        RefreshGameInput();
    }

    // An open chest pops the bag up
    private void OnChestChanged()
    {
        // Opens the bag only when a chest has just become open and the bag is not already shown,
        // reusing _carried as the inventory.
        if (_carried is { OpenChest: not null } && _bag is null)
            ToggleBag(_carried);
    }
    /// <summary>
    /// Acts as a toggle. With no local body nothing opens; otherwise bag, crafting, map and journal
    /// are closed first.
    /// </summary>
    private void ToggleBuildMenu(PlayerInventory inventory)
    {
        if (_build is not null)
        {
            CloseBuildMenu();
            return;
        }

        PlayerController? body = Session?.LocalClient?.Body;
        if (body is null)
            return;
        CloseBag();
        CloseCrafting();
        CloseMap();
        CloseJournal();
        // A held paint tool selects the paint menu, otherwise the build menu opens.
        if (body.PaintTool is { } tool)
        {
            // The paint menu opens on the class currently aimed at, or on the default class when
            // there is no aim.
            PaintClass openOn = body.TryGetPaintAim(out PaintAim carried)
                ? carried.Class : default;
            _build = new PaintMenu
            {
                Name = nameof(PaintMenu), Inventory = inventory, SiteOf = () => body.GlobalPosition,
                Choices = body.ActivePaintChoices, Tool = tool, OpenOn = openOn,
                OnClose = CloseBuildMenu,
            };
        }
        else
            _build = new BuildMenu
            {
                Name = nameof(BuildMenu), Inventory = inventory, SiteOf = () => body.GlobalPosition,
                Chosen = body.BuildPlanId, Mode = body.BuildMode,
                OnModeChanged = mode => body.SetBuildMode(mode),
                GridEnabled = body.BuildGridEnabled,
                OnGridChanged = enabled => body.SetBuildGrid(enabled),
                OnPick = id =>
                {
                    // Picking a plan writes it to the body and closes the menu at once.
                    body.BuildPlanId = id;
                    CloseBuildMenu();
                },
                OnClose = CloseBuildMenu,
            };
        AddChild(_build);
        RefreshGameInput();
        // The crosshair stays hidden until CloseBuildMenu calls ShowCrosshair.
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    public void CloseBuildMenu()
    {
        if (_build is null)
            return;
        _build.Dismiss();
        _build = null;
        ShowCrosshair();
        RefreshGameInput();
    }

    /// <summary>
    /// Does nothing if the wheel is already open or there is no local body. Unlike the menus, it
    /// closes no other screens.
    /// </summary>
    private void OpenEmoteWheel()
    {
        if (_emoteWheel is not null)
            return;
        PlayerController? body = Session?.LocalClient?.Body;
        if (body is null)
            return; // no body this frame
        // The blocked state and its reason are captured when the wheel opens and are not updated
        // while it stays open.
        _emoteWheel = new EmoteWheel
        {
            Name = "EmoteWheel",
            Blocked = body.EmoteBlocked,
            BlockedReason = !body.IsBareHanded ? "Hands full" : "Busy",
            OnPick = id =>
            {
                // The wheel is closed before the emote plays, so crosshair and input are restored
                // either way.
                CloseEmoteWheel();
                TryPlayEmoteFromWheel(id);
            },
            OnCancel = CloseEmoteWheel,
        };
        AddChild(_emoteWheel);
        RefreshGameInput();
        // Don't show crosshair while wheel open
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    private void CloseEmoteWheel()
    {
        if (_emoteWheel is null)
            return;
        _emoteWheel.QueueFree();
        _emoteWheel = null;
        ShowCrosshair();
        RefreshGameInput();
    }

    private void TryPlayEmoteFromWheel(int emoteId)
    {
        PlayerController? body = Session?.LocalClient?.Body;
        if (body is null)
            return;
        // On failure the notice repeats the wheel's reasoning: full hands first, otherwise a
        // general refusal.
        bool ok = body.PlayEmote(emoteId);
        if (!ok)
        {
            string reason = !body.IsBareHanded ? "Free your hands to emote."
                : "Cannot emote right now.";
            Notice(reason);
        }
    }

    /// <summary>
    /// Acts as a toggle; stationFilter and initialMode apply only when a new screen is created.
    /// </summary>
    private void ToggleCrafting(PlayerInventory inventory, string? stationFilter = null,
        CraftingViewMode initialMode = CraftingViewMode.Craft)
    {
        if (_crafting is not null)
        {
            CloseCrafting();
            return;
        }

        if (_bag is not null)
            CloseBag();
        CloseBuildMenu();
        CloseJournal();
        _crafting = new CraftingScreen
        {
            Name = "Crafting",
            Inventory = inventory,
            InitialStationFilter = stationFilter,
            InitialMode = initialMode,
            OnClose = CloseCrafting,
            OnOpenPage = page => OpenMenuPage(page, inventory),
        };
        AddChild(_crafting);
        RefreshGameInput();
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    public void CloseCrafting()
    {
        if (_crafting is null)
            return;
        _crafting.Dismiss();
        _crafting = null;
        ShowCrosshair();
        RefreshGameInput();
    }

    /// <summary>
    /// Acts as a toggle. Opening closes bag, crafting, build menu, journal and totem.
    /// </summary>
    public void OpenStove(int buildingId, PlayerInventory inventory)
    {
        if (_stove is not null)
        {
            CloseStove();
            return;
        }

        if (_bag is not null)
            CloseBag();
        CloseCrafting();
        CloseBuildMenu();
        CloseJournal();
        CloseTotem();
        _stove = new StoveScreen
        {
            Name = "Stove", BuildingId = buildingId, Inventory = inventory, OnClose = CloseStove,
        };
        AddChild(_stove);
        RefreshGameInput();
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    public void CloseStove()
    {
        if (_stove is null)
            return;
        _stove.Dismiss();
        _stove = null;
        ShowCrosshair();
        RefreshGameInput();
    }

    /// <summary>
    /// Closes the stove as well, so stove and totem exclude each other in both directions.
    /// </summary>
    public void OpenTotem(int pieceId)
    {
        if (_totem is not null)
        {
            CloseTotem();
            return;
        }

        if (_bag is not null)
            CloseBag();
        CloseCrafting();
        CloseBuildMenu();
        CloseJournal();
        CloseStove();
        _totem = new TotemScreen { Name = "Totem", PieceId = pieceId, OnClose = CloseTotem };
        AddChild(_totem);
        RefreshGameInput();
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    public void CloseTotem()
    {
        if (_totem is null)
            return;
        _totem.Dismiss();
        _totem = null;
        ShowCrosshair();
        RefreshGameInput();
    }

    /// <summary>
    /// Acts as a toggle that also closes the map; initialNoteId applies only to a newly opened
    /// journal.
    /// </summary>
    public void ToggleJournal(string? initialNoteId = null)
    {
        if (_journal is not null)
        {
            CloseJournal();
            return;
        }

        CloseBag();
        CloseCrafting();
        CloseBuildMenu();
        CloseMap();
        _journal = new JournalScreen
        {
            Name = "Journal",
            InitialNoteId = initialNoteId, OnClose = CloseJournal,
            OnOpenPage = page =>
            {
                // Page switches from the journal are ignored unless _carried is still a valid
                // Godot instance.
                if (_carried is not null && GodotObject.IsInstanceValid(_carried))
                {
                    OpenMenuPage(page, _carried);
                }
            },
        };
        AddChild(_journal);
        RefreshGameInput();
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    public void CloseJournal()
    {
        if (_journal is null)
            return;
        _journal.Dismiss();
        _journal = null;
        ShowCrosshair();
        RefreshGameInput();
    }

    private void OnObjectiveCompleted(Zalteno.Core.World.Progression.SurvivalObjective objective)
    {
        // A completed objective writes a gold action line and plays the craft-done cue.
        _log.Append(MessageLogView.Kind.Action, $"Directives Updated: {objective.Title} [COMPLETE]", UiKit.Gold);
        Sfx.PlayFlat(SfxCue.CraftDone, 0f);
    }

    private void OnSpireAttuned(Zalteno.Core.World.Landmarks.MonolithId id, long byPeer, bool fresh)
    {
        // These reports run for every attunement event, fresh or not; only fresh ones reach the
        // log.
        JournalStore.Current.ReportSpireAttuned();
        JournalStore.Current.ReportNetwork(Session.Roots.AttunedCount, Session.Roots.OpenCount);
        JournalStore.Current.ReportFragments(Session.Roots.AttunedCount, PlayerAccount.Current.Id, Session.WorldSeed);

        if (!fresh)
            return;
        // The local peer's own attunement also plays a cue and discovers a journal note; other
        // peers' attunements get only a log line.
        if (byPeer == Zalteno.Core.Net.NetworkService.Instance.LocalPeerId)
        {
            _log.Append(MessageLogView.Kind.Action, "The seam turns cyan. Something under the rock answers.",
                UiKit.Gold);
            Sfx.PlayFlat(SfxCue.CraftDone, 0f);
            JournalStore.Current.DiscoverNote(JournalCatalog.RootEcho.Id);
        }
        else
            _log.Append(MessageLogView.Kind.Action, "A spire has woken somewhere in this world.", UiKit.Gold);
    }

    private void OnPassageOpened(long edge, long byPeer, bool fresh)
    {
        // Mirrors OnSpireAttuned: counts are reported on every event, messages only on fresh ones,
        // and the note only for the local peer.
        JournalStore.Current.ReportNetwork(Session.Roots.AttunedCount, Session.Roots.OpenCount);
        JournalStore.Current.ReportFragments(Session.Roots.AttunedCount, PlayerAccount.Current.Id, Session.WorldSeed);
        if (!fresh)
            return;
        if (byPeer == Zalteno.Core.Net.NetworkService.Instance.LocalPeerId)
        {
            _log.Append(MessageLogView.Kind.Action, "The passage holds. Signal runs down it.", UiKit.Gold);
            Sfx.PlayFlat(SfxCue.CraftDone, 0f);
            JournalStore.Current.DiscoverNote(JournalCatalog.RootEcho2.Id);
        }
        else
            _log.Append(MessageLogView.Kind.Action, "A passage has opened somewhere under the world.", UiKit.Gold);
    }
}
