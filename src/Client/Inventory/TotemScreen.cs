/*
 * Shows a modal panel for one land claim, looked up by PieceId through ClaimField, with its owner,
 * status, radius, battery slots, solar cable and permitted-player lists. _Ready builds the widget
 * tree once and subscribes Refresh to claim, roster and bag changes; _ExitTree removes those same
 * handlers. Refresh rewrites the text and rebuilds both player lists, and calls RefreshPower,
 * which _Process also runs once a second so the draining charge stays current. _Process closes the
 * screen through OnClose when the claim disappears, the local body is missing or the player walks
 * beyond 6.5 m. Buttons only send requests through ClaimField, and their results show up on a
 * later refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Building;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Inventory;

/// <summary>The Land Totem's client Control: claim status, protection radius, battery slots with
/// live draining charge, solar cable hookup, and the permitted-players roster.</summary>
public sealed partial class TotemScreen : Control
{
    /// <summary>
    /// Key passed to ClaimField for every lookup, boundary toggle and battery, solar or permission
    /// request made by this screen.
    /// </summary>
    public required int PieceId { get; init; }
    /// <summary>
    /// Called by the Close button, by the range check in _Process and by Refresh when the claim can
    /// no longer be found; the screen does not free itself on these paths.
    /// </summary>
    public required Action OnClose { get; init; }

    private Label _ownerLabel = null!;
    private Label _statusLabel = null!;
    private Label _radiusLabel = null!;
    private Label _powerLabel = null!;
    private ProgressBar _powerBar = null!;
    private Label _bagBatteryLabel = null!;
    private Label _solarLabel = null!;
    private Button _solarBtn = null!;
    /// <summary>
    /// Id of the unlinked solar panel found by the last RefreshPower, or 0 when none was found;
    /// OnSolarButtonPressed only connects when it is above 0.
    /// </summary>
    private int _nearbySolarPanelId = 0;
    /// <summary>
    /// Both arrays hold one entry per battery slot, indexed 0 and 1 to match the claim's Slot0 and
    /// Slot1.
    /// </summary>
    private readonly Label[] _slotLabels = new Label[2];
    private readonly Button[] _slotButtons = new Button[2];
    private Button _boundaryBtn = null!;
    private VBoxContainer _permittedList = null!;
    private VBoxContainer _onlineSection = null!;
    private VBoxContainer _onlineList = null!;
    /// <summary>
    /// Countdown timers in seconds: the range check repeats every 0.25 s and the power readout
    /// every 1 s.
    /// </summary>
    private double _rangeCheckIn = 0.25;
    private double _powerRefreshIn = 1.0;
    /// <summary>
    /// Local player's inventory, captured in _Ready so the same instance can be unsubscribed in
    /// _ExitTree and scanned for batteries.
    /// </summary>
    private PlayerInventory? _bag;

    public override void _Ready()
    {
        UiKit.Fill(this);
        // Stop keeps clicks on the screen and its dimmed backdrop from reaching the game world
        // behind it.
        MouseFilter = MouseFilterEnum.Stop;

        var dim = UiKit.Fill(new ColorRect { Color = new Color(0.03f, 0.04f, 0.05f, 0.6f), MouseFilter = MouseFilterEnum.Stop });
        AddChild(dim);

        var center = UiKit.Fill(new CenterContainer());
        AddChild(center);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(500, 0) };
        panel.AddThemeStyleboxOverride("panel", InventoryTheme.Box(InventoryTheme.Panel, InventoryTheme.PanelEdge, 1, 6));
        center.AddChild(panel);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_top", 18);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        panel.AddChild(margin);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        margin.AddChild(col);

        var header = new HBoxContainer();
        col.AddChild(header);
        var title = InventoryTheme.Text("LAND TOTEM", InventoryTheme.Ink, "InventoryTitle");
        title.AddThemeFontSizeOverride("font_size", 18);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        var closeBtn = new Button { Text = "Close" };
        closeBtn.Pressed += () => OnClose();
        header.AddChild(closeBtn);

        _ownerLabel = InventoryTheme.Text("Owner: —", InventoryTheme.Ink);
        _ownerLabel.AddThemeFontSizeOverride("font_size", 14);
        col.AddChild(_ownerLabel);

        _statusLabel = InventoryTheme.Text("", InventoryTheme.Dim);
        _statusLabel.AddThemeFontSizeOverride("font_size", 13);
        col.AddChild(_statusLabel);

        _radiusLabel = InventoryTheme.Text("Protection radius: 30 m", InventoryTheme.Dim);
        _radiusLabel.AddThemeFontSizeOverride("font_size", 12);
        col.AddChild(_radiusLabel);

        var powerHeader = InventoryTheme.Text("POWER & BATTERIES  (7 REAL DAYS PER CELL)", InventoryTheme.Warn);
        powerHeader.AddThemeFontSizeOverride("font_size", 12);
        col.AddChild(powerHeader);

        _powerLabel = InventoryTheme.Text("UNPOWERED", InventoryTheme.Bad);
        _powerLabel.AddThemeFontSizeOverride("font_size", 13);
        col.AddChild(_powerLabel);

        // The maximum is 200 because the bar shows both slots added together, each a charge of 0
        // to 1 scaled by 100; slots at 0.5 and 1.0 fill 150 of 200.
        _powerBar = new ProgressBar
        {
            MinValue = 0, MaxValue = 200,
            ShowPercentage = false, CustomMinimumSize = new Vector2(0, 10)
        };
        col.AddChild(_powerBar);

        for (int i = 0; i < 2; i++)
        {
            // Copy of the loop counter for the lambda below; a C# for-loop variable is shared
            // across iterations, so capturing i would give every button index 2.
            int slotIndex = i;
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);

            var sl = InventoryTheme.Text($"Battery {i + 1}: Empty", InventoryTheme.Dim);
            sl.AddThemeFontSizeOverride("font_size", 13);
            sl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(sl);

            var sb = new Button { Text = "Insert Battery" };
            sb.CustomMinimumSize = new Vector2(120, 28);
            sb.Pressed += () => OnSlotButtonPressed(slotIndex);
            row.AddChild(sb);

            _slotLabels[i] = sl;
            _slotButtons[i] = sb;
            col.AddChild(row);
        }

        _bagBatteryLabel = InventoryTheme.Text("", InventoryTheme.Dim);
        _bagBatteryLabel.AddThemeFontSizeOverride("font_size", 12);
        col.AddChild(_bagBatteryLabel);

        var solarRow = new HBoxContainer();
        solarRow.AddThemeConstantOverride("separation", 8);

        _solarLabel = InventoryTheme.Text("Solar Cable: Not connected", InventoryTheme.Dim);
        _solarLabel.AddThemeFontSizeOverride("font_size", 13);
        _solarLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        solarRow.AddChild(_solarLabel);

        _solarBtn = new Button { Text = "Connect Cable" };
        _solarBtn.CustomMinimumSize = new Vector2(150, 28);
        _solarBtn.Pressed += OnSolarButtonPressed;
        solarRow.AddChild(_solarBtn);

        col.AddChild(solarRow);

        _boundaryBtn = new Button { Text = "Show 30 m Boundary" };
        _boundaryBtn.CustomMinimumSize = new Vector2(0, 30);
        // Refresh runs right after the toggle so the button switches between its Show and Hide
        // text.
        _boundaryBtn.Pressed += () => { ClaimField.Current?.ToggleBoundary(PieceId); Refresh(); };
        col.AddChild(_boundaryBtn);

        var permittedHeader = InventoryTheme.Text("PERMITTED PLAYERS", InventoryTheme.Warn);
        permittedHeader.AddThemeFontSizeOverride("font_size", 12);
        col.AddChild(permittedHeader);

        var permittedScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 96) };
        col.AddChild(permittedScroll);
        _permittedList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _permittedList.AddThemeConstantOverride("separation", 6);
        permittedScroll.AddChild(_permittedList);

        _onlineSection = new VBoxContainer();
        _onlineSection.AddThemeConstantOverride("separation", 8);
        col.AddChild(_onlineSection);

        var onlineHeader = InventoryTheme.Text("ONLINE PLAYERS — CLICK TO PERMIT", InventoryTheme.Warn);
        onlineHeader.AddThemeFontSizeOverride("font_size", 12);
        _onlineSection.AddChild(onlineHeader);

        var onlineScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 96) };
        _onlineSection.AddChild(onlineScroll);
        _onlineList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _onlineList.AddThemeConstantOverride("separation", 6);
        onlineScroll.AddChild(_onlineList);

        // Every subscription made here has a matching removal in _ExitTree; the bag handler is
        // only attached when the local body has an "Inventory" node.
        if (ClaimField.Current is { } field) field.Changed += Refresh;
        if (GameSession.Current is { } session)
        {
            session.RosterChanged += Refresh;
            _bag = session.LocalClient?.Body?.GetNodeOrNull<PlayerInventory>("Inventory");
            if (_bag != null) _bag.Main.Changed += Refresh;
        }
        // First fill; if the claim is already gone, this closes the screen at once.
        Refresh();
    }

    public override void _ExitTree()
    {
        if (ClaimField.Current is { } field) field.Changed -= Refresh;
        if (GameSession.Current is { } session) session.RosterChanged -= Refresh;
        if (_bag != null) _bag.Main.Changed -= Refresh;
    }

    public override void _Process(double delta)
    {
        // Runs only when the 0.25 s timer expires, not every frame.
        _rangeCheckIn -= delta;
        if (_rangeCheckIn <= 0)
        {
            _rangeCheckIn = 0.25;
            var claim = ClaimField.Current?.GetClientClaim(PieceId);
            var body = GameSession.Current?.LocalClient?.Body;
            const float radiusCheck = 6.5f;
            // Compares squared distances to skip a square root: 6.5 squared is 42.25, so a player
            // 7 m away (49) triggers a close. A missing claim or body also closes, and the return
            // skips the power refresh for this frame.
            if (claim == null || body == null || body.GlobalPosition.DistanceSquaredTo(claim.Position) > radiusCheck * radiusCheck)
            {
                OnClose();
                return;
            }
        }

        _powerRefreshIn -= delta;
        if (_powerRefreshIn <= 0)
        {
            _powerRefreshIn = 1.0;
            RefreshPower();
        }
    }

    /// <summary>
    /// Frees the node at the end of the frame without calling OnClose.
    /// </summary>
    public void Dismiss() => QueueFree();

    /// <summary>
    /// Disconnects an attached cable or else connects to the panel remembered by the last
    /// RefreshPower; with no panel found nothing is sent, and that button is also disabled then.
    /// </summary>
    private void OnSolarButtonPressed()
    {
        var claim = ClaimField.Current?.GetClientClaim(PieceId);
        // Requires a claim whose LocalCanAct is true; any other case returns without a request.
        if (claim is not { LocalCanAct: true }) return;

        if (claim.HasSolarCable)
        {
            ClaimField.Current?.RequestDisconnectSolar(PieceId);
        }
        else
        {
            if (_nearbySolarPanelId > 0)
            {
                ClaimField.Current?.RequestConnectSolar(PieceId, _nearbySolarPanelId);
            }
        }
    }

    /// <summary>
    /// Toggles one slot: a filled slot asks to take its battery back, an empty one asks to insert
    /// one. The slot button is hidden when the claim's LocalCanAct is false.
    /// </summary>
    private void OnSlotButtonPressed(int slotIndex)
    {
        var claim = ClaimField.Current?.GetClientClaim(PieceId);
        if (claim is null) return;

        if ((slotIndex == 0 ? claim.Slot0 : claim.Slot1).HasValue)
        {
            ClaimField.Current?.RequestTakeBattery(PieceId, slotIndex);
        }
        else
        {
            ClaimField.Current?.RequestInsertBattery(PieceId, slotIndex);
        }
    }

    /// <summary>
    /// Scans every main-bag slot for battery items; returns (0, 0) when no bag was found.
    /// </summary>
    private (int Charged, int Total) CountBagBatteries()
    {
        if (_bag == null) return (0, 0);
        int charged = 0, total = 0;
        for (int i = 0; i < _bag.Main.Size; i++)
        {
            var s = _bag.Main[i];
            if (s != null && ClaimField.IsBattery(s.ItemId))
            {
                total++;
                // The small threshold treats near-zero float leftovers as empty: a Condition of
                // 0.00005 counts toward total but not toward charged.
                if (s.Condition > 0.0001f) charged++;
            }
        }
        return (charged, total);
    }

    /// <summary>Live power readout: remaining charge, solar cable state, and per-slot battery charge.</summary>
    private void RefreshPower()
    {
        // Leaves the readout unchanged when the claim is gone; Refresh and the range check handle
        // closing.
        var claim = ClaimField.Current?.GetClientClaim(PieceId);
        if (claim == null) return;

        // One time sample gives both slot charges, with null meaning an empty slot, plus remaining
        // powered time and the powered flag.
        var (slot0, slot1, remaining, powered) = claim.SampleNow();

        // Solar power takes precedence over the battery state, so the reserve is shown, or
        // reported as absent, instead of a countdown.
        if (claim.SolarPowered)
        {
            string resText = remaining > 0
                ? $"{ClaimField.FormatDuration(remaining)} battery reserve"
                : "no battery reserve";
            _powerLabel.Text = $"POWERED (SOLAR)  ·  {resText}";
            _powerLabel.AddThemeColorOverride("font_color", InventoryTheme.Good);
        }
        else if (powered)
        {
            _powerLabel.Text = $"POWERED  ·  {ClaimField.FormatDuration(remaining)} remaining";
            _powerLabel.AddThemeColorOverride("font_color", InventoryTheme.Good);
        }
        else
        {
            _powerLabel.Text = $"UNPOWERED  ·  Ward inactive (insert a Battery or connect a Solar Panel)";
            _powerLabel.AddThemeColorOverride("font_color", InventoryTheme.Bad);
        }

        // An empty slot adds 0 to the bar.
        float combined = slot0.GetValueOrDefault() + slot1.GetValueOrDefault();
        _powerBar.Value = combined * 100.0;

        var (charged, total) = CountBagBatteries();
        _bagBatteryLabel.Text = total > 0 ? $"In your bag: {charged} charged / {total} total Battery" : "In your bag: no Batteries (craft at Workbench)";

        // Reset on each pass so a stale panel id is never reused after a cable is attached or the
        // panel is no longer found.
        _nearbySolarPanelId = 0;
        if (claim.HasSolarCable)
        {
            if (claim.SolarPowered)
            {
                _solarLabel.Text = "Solar Cable: Connected (powering ward & splitting charge)";
                _solarLabel.AddThemeColorOverride("font_color", InventoryTheme.Good);
            }
            else
            {
                _solarLabel.Text = "Solar Cable: Connected (waiting for sun)";
                _solarLabel.AddThemeColorOverride("font_color", InventoryTheme.Warn);
            }
            _solarBtn.Text = "Disconnect Cable";
            _solarBtn.Visible = claim.LocalCanAct;
            _solarBtn.Disabled = false;
        }
        else
        {
            _solarLabel.Text = "Solar Cable: Not connected";
            _solarLabel.AddThemeColorOverride("font_color", InventoryTheme.Dim);
            _solarBtn.Visible = claim.LocalCanAct;

            // Searches within 20 m of the totem, skipping panels the client already sees as linked
            // to a claim; the result is a nullable (id, distance) pair.
            var nearest = BuildField.Current?.FindNearestSolarPanel(claim.Position, 20.0f, (id) => !(ClaimField.Current?.IsClientPanelLinked(id) ?? false));
            if (nearest.HasValue)
            {
                var (id, dist) = nearest.Value;
                _nearbySolarPanelId = id;
                _solarBtn.Text = $"Connect Cable ({dist:0.0} m)";
                _solarBtn.Disabled = false;
            }
            else
            {
                // The format "0" prints the 20 m search radius as "20".
                _solarBtn.Text = $"No Solar Panel ({20f:0} m)";
                _solarBtn.Disabled = true;
            }
        }

        var slots = new float?[] { slot0, slot1 };
        for (int i = 0; i < 2; i++)
        {
            float? slotVal = slots[i];
            if (slotVal.HasValue)
            {
                float ch = slotVal.Value;
                int pct = Mathf.RoundToInt(ch * 100f);
                // Same near-zero threshold as the bag count; an empty cell reads as Charging under
                // solar power and as Depleted otherwise.
                if (ch <= 0.0001f)
                {
                    _slotLabels[i].Text = claim.SolarPowered ? $"Battery {i + 1}: Charging (0%)" : $"Battery {i + 1}: Depleted (0%)";
                    _slotLabels[i].AddThemeColorOverride("font_color", claim.SolarPowered ? InventoryTheme.Warn : InventoryTheme.Bad);
                }
                else
                {
                    // Converts the charge fraction into time left at 7 days per full cell: 0.5
                    // gives 0.5 × 7 × 86400 = 302400 s, three and a half days.
                    string dur = ClaimField.FormatDuration(ch * 7.0 * 86400.0);
                    _slotLabels[i].Text = $"Battery {i + 1}: {pct}%  ({dur})";
                    _slotLabels[i].AddThemeColorOverride("font_color", InventoryTheme.Gauge(ch));
                }
                _slotButtons[i].Text = "Remove";
                _slotButtons[i].Visible = claim.LocalCanAct;
                _slotButtons[i].Disabled = false;
            }
            else
            {
                _slotLabels[i].Text = $"Battery {i + 1}: Empty";
                _slotLabels[i].AddThemeColorOverride("font_color", InventoryTheme.Dim);
                _slotButtons[i].Text = "Insert Battery";
                _slotButtons[i].Visible = claim.LocalCanAct;
                // With a cable attached any bag battery can be inserted since it can be recharged;
                // without one a charged battery is needed. Two depleted bag batteries leave the
                // button enabled with a cable and disabled without.
                _slotButtons[i].Disabled = claim.HasSolarCable ? total <= 0 : charged <= 0;
            }
        }
    }

    /// <summary>
    /// Full redraw of the claim text and both player lists, run from the change events, after a
    /// boundary toggle and once at startup; a missing claim closes the screen instead.
    /// </summary>
    private void Refresh()
    {
        var field = ClaimField.Current;
        var claim = field?.GetClientClaim(PieceId);
        if (claim is null) { OnClose(); return; }

        string ownerName = string.IsNullOrEmpty(claim.OwnerName) ? "Unclaimed" : claim.OwnerName;
        _ownerLabel.Text = claim.IsOwner ? $"Owner: {ownerName} (You)" : $"Owner: {ownerName}";
        _radiusLabel.Text = $"Protection radius: {Mathf.RoundToInt(claim.Radius)} m  ·  1 Land Totem per player per continent island";
        if (claim.IsOwner)
        {
            _statusLabel.Text = "Your claim — manage batteries, permissions, or dismantle this totem.";
            _statusLabel.AddThemeColorOverride("font_color", InventoryTheme.Good);
        }
        else if (claim.IsPermitted)
        {
            _statusLabel.Text = "Permitted — you may build, break, open doors, and swap batteries here.";
            _statusLabel.AddThemeColorOverride("font_color", InventoryTheme.Warn);
        }
        else
        {
            // An outsider's message and colour depend on whether the ward is powered right now.
            _statusLabel.Text = claim.IsPoweredNow()
                ? "Outsider — only the owner and permitted players may act inside this radius."
                : "Outsider — totem is unpowered; its ward is currently inactive.";
            _statusLabel.AddThemeColorOverride("font_color", claim.IsPoweredNow() ? InventoryTheme.Bad : InventoryTheme.Dim);
        }

        // Power readout, batteries, and nearby inventory — all live-sampled by RefreshPower.
        RefreshPower();

        bool visible = field?.IsBoundaryVisible(PieceId) ?? false;
        _boundaryBtn.Text = visible ? $"Hide {Mathf.RoundToInt(claim.Radius)} m Boundary" : $"Show {Mathf.RoundToInt(claim.Radius)} m Boundary";

        // Lists are rebuilt from scratch on each refresh instead of being updated row by row.
        ClearChildren(_permittedList);
        if (claim.Permitted.Count == 0)
        {
            var none = InventoryTheme.Text("No other players permitted yet.", InventoryTheme.Dim);
            none.AddThemeFontSizeOverride("font_size", 12);
            _permittedList.AddChild(none);
        }
        else
        {
            // Each entry pairs a slot number with a name; an empty name falls back to "Player #"
            // plus the slot.
            foreach (var (slot, name) in claim.Permitted)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                var nameLabel = InventoryTheme.Text(string.IsNullOrEmpty(name) ? $"Player #{slot}" : name, InventoryTheme.Ink);
                nameLabel.AddThemeFontSizeOverride("font_size", 13);
                nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.AddChild(nameLabel);
                // Only the owner gets Revoke buttons, and each one sends a revoke request for its
                // own slot.
                if (claim.IsOwner)
                {
                    int capturedSlot = slot;
                    var revoke = new Button { Text = "Revoke" };
                    revoke.CustomMinimumSize = new Vector2(84, 28);
                    revoke.Pressed += () => ClaimField.Current?.RequestRevokeSlot(PieceId, capturedSlot);
                    row.AddChild(revoke);
                }
                _permittedList.AddChild(row);
            }
        }

        // The online list for granting permission is shown only to the owner.
        _onlineSection.Visible = claim.IsOwner;
        ClearChildren(_onlineList);
        if (claim.IsOwner && GameSession.Current is { } session)
        {
            long localPeer = Multiplayer.GetUniqueId();
            // Online players are matched to the permitted list by display name, ignoring case, so
            // a permitted "Ana" also hides an online "ana".
            var permittedNames = new HashSet<string>(claim.Permitted.Select(p => p.Item2), StringComparer.OrdinalIgnoreCase);

            int shown = 0;
            foreach (var (peerId, body) in session.Bodies)
            {
                // Skips the local player and bodies without a display name.
                if (peerId == localPeer) continue;
                string name = GameSession.DisplayNameOf(body);
                if (string.IsNullOrEmpty(name) || permittedNames.Contains(name)) continue;

                shown++;
                long capturedPeer = peerId;
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                var nameLabel = InventoryTheme.Text(name, InventoryTheme.Ink);
                nameLabel.AddThemeFontSizeOverride("font_size", 13);
                nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.AddChild(nameLabel);

                var permit = new Button { Text = "Permit" };
                permit.CustomMinimumSize = new Vector2(84, 28);
                // A permit request carries the peer id rather than the name.
                permit.Pressed += () => ClaimField.Current?.RequestPermitPeer(PieceId, capturedPeer);
                row.AddChild(permit);

                _onlineList.AddChild(row);
            }
            // A placeholder row appears when every other online player is already permitted or has
            // no name.
            if (shown == 0)
            {
                var none = InventoryTheme.Text("No other unpermitted players online.", InventoryTheme.Dim);
                none.AddThemeFontSizeOverride("font_size", 12);
                _onlineList.AddChild(none);
            }
        }
    }

    private static void ClearChildren(Node parent)
    {
        // RemoveChild detaches each old row immediately, since QueueFree only deletes it at frame
        // end; without it, old rows would stay beside the rows being added in the same refresh.
        foreach (var child in parent.GetChildren()) { parent.RemoveChild(child); child.QueueFree(); }
    }
}
