/*
 * Shows the installed version, the latest known release and the last check time, with a status
 * section below them and controls for consent and manual checks. BuildScreen builds the static
 * card once. RebuildContent redraws only the contents of _dynamicBox, and it runs whenever the
 * check state or consent changes. PerformCheck sets the _checking flag, disables CHECK NOW, shows
 * a progress sweep and starts UpdateChecker's check. OnCheckCompleted receives the result through
 * the static CheckCompleted event, then clears the flag and redraws.
 */
using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Dedicated Software Updates panel with Opt-In consent checkbox and settings controls.
/// </summary>
public sealed partial class UpdateScreen : MenuScreen
{
    /// <summary>
    /// Bound directly to the BACK button; the screen never closes itself, so the owner must supply
    /// this.
    /// </summary>
    public required Action OnClose { get; init; }

    protected override float BackdropAlpha => 0.35f;
    protected override float BackdropBlurLod => 2.5f;

    /// <summary>
    /// Container for everything that depends on check state; RebuildContent empties and refills it,
    /// while the rest of the card is built once.
    /// </summary>
    private VBoxContainer _dynamicBox = null!;
    private Button _checkBtn = null!;
    private CheckBox _autoCheck = null!;
    /// <summary>
    /// True from PerformCheck until the deferred completion handler runs; it blocks overlapping
    /// checks and makes RebuildContent show the progress view instead of a result.
    /// </summary>
    private bool _checking;

    public override void _Ready()
    {
        base._Ready();
        // UpdateChecker's event is static, so it holds a reference to this screen until _ExitTree
        // removes the handler.
        UpdateChecker.CheckCompleted += OnCheckCompleted;
        
        // Trigger check on open
        if (UpdateChecker.IsConsentGiven && UpdateChecker.LastResult == null)
            PerformCheck(false);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        UpdateChecker.CheckCompleted -= OnCheckCompleted;
    }

    protected override void BuildScreen()
    {
        // The card receives all sections in order: title, the dynamic box, settings, then the
        // action row.
        var card = BuildCard(520);

        card.AddChild(UiKit.ScreenTitle("SOFTWARE UPDATES", 28, align: HorizontalAlignment.Left));
        card.AddChild(UiKit.Tagline("RELEASE CHECK // GIT.UPDATES.EXAMPLE", align: HorizontalAlignment.Left));
        card.AddChild(UiKit.AccentLine(240, null));

        card.AddChild(UiKit.Gap(6));

        // Must exist before RebuildContent runs, because RebuildContent starts by clearing this
        // box's children.
        _dynamicBox = new VBoxContainer();
        _dynamicBox.AddThemeConstantOverride("separation", 10);
        card.AddChild(_dynamicBox);

        RebuildContent();

        card.AddChild(UiKit.Gap(6));

        // settings
        var setPanel = new PanelContainer();
        setPanel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.25f, 6));

        var setBox = new VBoxContainer();
        setBox.AddThemeConstantOverride("separation", 4);

        // The initial state comes from GameSettings.CheckForUpdates. Toggling stores consent and
        // redraws, so the "checks are disabled" help text appears or disappears right away.
        _autoCheck = UiKit.Check("Automatically check for updates", GameSettings.CheckForUpdates);
        _autoCheck.Toggled += (on) =>
        {
            UpdateChecker.SetConsent(on);
            RebuildContent();
        };
        setBox.AddChild(_autoCheck);

        var infoLbl = UiKit.Text("Zalteno only contacts zalteno.updates.example to fetch version tags with your permission.", UiKit.Dim * 0.85f, 12);
        infoLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        setBox.AddChild(infoLbl);

        setPanel.AddChild(setBox);
        card.AddChild(setPanel);

        card.AddChild(UiKit.Gap(8));

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 10);

        // A manual check passes true and ignores whether consent is given; PerformCheck still
        // refuses while a check is running.
        _checkBtn = UiKit.AmberAction("CHECK NOW", () =>
        {
            PerformCheck(true);
        });
        _checkBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actions.AddChild(_checkBtn);

        var backBtn = UiKit.Action("BACK", OnClose);
        backBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actions.AddChild(backBtn);

        card.AddChild(actions);
    }

    private void RebuildContent()
    {
        // Old children are queued for deletion rather than freed at once, so no node is freed
        // while it might still be in use this frame.
        foreach (var child in _dynamicBox.GetChildren())
            child.QueueFree();

        var infoPanel = new PanelContainer();
        infoPanel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.3f, 6));

        var metaBox = new VBoxContainer();
        metaBox.AddThemeConstantOverride("separation", 6);

        var installed = AppVersion.Version;
        // Falls back in order: the last live result, then the saved LatestKnownVersion, then a
        // dash. A result whose LatestVersion is null also falls through to the saved value.
        var latest = UpdateChecker.LastResult?.LatestVersion ?? (string.IsNullOrEmpty(GameSettings.LatestKnownVersion) ? "—" : GameSettings.LatestKnownVersion);
        
        var lastCheckStr = "Never";
        // RoundtripKind keeps a stored UTC marker, so ToLocalTime converts it correctly. A missing
        // or unparsable stamp leaves the text "Never", and "g" gives the culture's short date plus
        // short time.
        if (!string.IsNullOrEmpty(GameSettings.LastUpdateCheckUtc)
            && DateTime.TryParse(GameSettings.LastUpdateCheckUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d))
        {
            var local = d.ToLocalTime();
            lastCheckStr = local.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }

        metaBox.AddChild(BuildMetaRow("Installed Version", installed, UiKit.Ink));
        // The latest version turns gold only when UpdateChecker reports an update; otherwise it
        // stays dim.
        metaBox.AddChild(BuildMetaRow("Latest Release", latest, UpdateChecker.HasUpdate(out _) ? UiKit.Gold : UiKit.Dim));
        metaBox.AddChild(BuildMetaRow("Last Checked", lastCheckStr, UiKit.Dim));

        infoPanel.AddChild(metaBox);
        _dynamicBox.AddChild(infoPanel);

        // While a check runs, only the metadata and the sweep are shown; the early return skips
        // any stale result panel.
        if (_checking)
        {
            var checkingBox = new VBoxContainer();
            checkingBox.AddThemeConstantOverride("separation", 6);
            checkingBox.AddChild(UiKit.Text("Contacting zalteno.updates.example...", UiKit.Ink, 14));
            checkingBox.AddChild(BuildProgressSweep());
            _dynamicBox.AddChild(checkingBox);
            return;
        }

        var result = UpdateChecker.LastResult;
        // With no result, help text appears only when consent is off; with consent on and no
        // result, nothing is added below the metadata.
        if (result == null)
        {
            if (!UpdateChecker.IsConsentGiven)
            {
                var helpLbl = UiKit.Text("Automatic update checks are disabled. Click 'CHECK NOW' to check zalteno.updates.example, or enable automatic checking below.", UiKit.Dim, 13);
                helpLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                _dynamicBox.AddChild(helpLbl);
            }
            return;
        }

        // The branches are checked in order: update, success, error. A failed result with an empty
        // ErrorMessage adds nothing.
        if (result.IsUpdateAvailable)
        {
            var updatePanel = new PanelContainer();
            updatePanel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.4f, 8));

            var updateVBox = new VBoxContainer();
            updateVBox.AddThemeConstantOverride("separation", 6);

            var header = UiKit.Text($"NEW VERSION AVAILABLE: {result.LatestVersion}", UiKit.Gold, 15);
            if (UiKit.FontUiMedium != null)
                header.AddThemeFontOverride("font", UiKit.FontUiMedium);
            updateVBox.AddChild(header);

            if (result.PublishedAt.HasValue)
                updateVBox.AddChild(UiKit.Text($"Published: {result.PublishedAt.Value.ToLocalTime():yyyy-MM-dd}", UiKit.Dim, 12));

            if (!string.IsNullOrEmpty(result.MatchedAssetName))
            {
                // Bytes are converted to binary megabytes: 52,428,800 / 1,048,576 gives " (50.0
                // MB)". A null size omits the suffix.
                var assetSize = result.MatchedAssetSize.HasValue ? $" ({result.MatchedAssetSize.Value / (1024.0 * 1024.0):0.0} MB)" : string.Empty;
                updateVBox.AddChild(UiKit.Text($"Download: {result.MatchedAssetName}{assetSize}", UiKit.Dim, 12));
            }

            var rowBtns = new HBoxContainer();
            rowBtns.AddThemeConstantOverride("separation", 8);

            if (!string.IsNullOrEmpty(result.HtmlUrl))
            {
                // The lambda captures this result object, so the button keeps opening the URL it
                // was built with until the next rebuild replaces it.
                var openBtn = UiKit.Action("Open Release Page", () => OS.ShellOpen(result.HtmlUrl));
                openBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                rowBtns.AddChild(openBtn);
            }

            if (!string.IsNullOrEmpty(result.MatchedAssetUrl))
            {
                var dlBtn = UiKit.AmberAction("Download Build", () => OS.ShellOpen(result.MatchedAssetUrl));
                dlBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                rowBtns.AddChild(dlBtn);
            }

            updateVBox.AddChild(rowBtns);
            updatePanel.AddChild(updateVBox);
            _dynamicBox.AddChild(updatePanel);
        }
        else if (result.Success)
        {
            var upToDatePanel = new PanelContainer();
            upToDatePanel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.2f, 6));
            var msg = UiKit.Text($"You are running the latest version ({AppVersion.Version}).", new Color(0.4f, 0.85f, 0.5f), 14);
            msg.HorizontalAlignment = HorizontalAlignment.Center;
            upToDatePanel.AddChild(msg);
            _dynamicBox.AddChild(upToDatePanel);
        }
        else if (!string.IsNullOrEmpty(result.ErrorMessage))
        {
            var errPanel = new PanelContainer();
            errPanel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.2f, 6));
            var errLbl = UiKit.Text($"Check failed: {result.ErrorMessage}", UiKit.Bad, 13);
            errLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            errPanel.AddChild(errLbl);
            _dynamicBox.AddChild(errPanel);
        }
    }

    /// <summary>
    /// The label expands to fill the row, pushing the right-aligned value to the far edge; neither
    /// label wraps.
    /// </summary>
    private static HBoxContainer BuildMetaRow(string label, string value, Color valueColor)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 16);

        var l = UiKit.Text(label, UiKit.Dim, 14);
        l.AutowrapMode = TextServer.AutowrapMode.Off;
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var v = UiKit.Text(value, valueColor, 14);
        v.AutowrapMode = TextServer.AutowrapMode.Off;
        v.HorizontalAlignment = HorizontalAlignment.Right;
        if (UiKit.FontConsole != null) v.AddThemeFontOverride("font", UiKit.FontConsole);

        row.AddChild(l);
        row.AddChild(v);
        return row;
    }

    private ColorRect BuildProgressSweep()
    {
        // The two-pixel track clips its contents, so the 90-pixel bar is hidden while it lies
        // outside the track.
        var track = new ColorRect { CustomMinimumSize = new Vector2(0, 2), Color = UiKit.BorderSubtle, ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        var bar = new ColorRect { Color = UiKit.Gold, Size = new Vector2(90, 2), MouseFilter = Control.MouseFilterEnum.Ignore };
        track.AddChild(bar);

        // SetLoops(0) repeats the tween endlessly. BindNode ties the tween to the track, so it
        // ends when RebuildContent frees the track.
        var tw = CreateTween().BindNode(track).SetLoops(0);
        tw.TweenMethod(Callable.From<float>(t =>
        {
            float w = track.Size.X;
            // The track width is read on every step, so resizing still works. With a 400-pixel
            // track, t=0 puts the bar at -90 (fully hidden), t=0.5 at 155 and t=1 at 400 (just
            // past the right edge).
            bar.Position = new Vector2(Mathf.Lerp(-bar.Size.X, w, t), 0);
        }), 0f, 1f, 1.3f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);

        return track;
    }

    private void PerformCheck(bool manual)
    {
        // Guards against a second check from the button or from _Ready while one is in flight.
        if (_checking) return;
        _checking = true;
        _checkBtn.Disabled = true;
        RebuildContent();
        // The call is not awaited; completion comes back through the CheckCompleted event handled
        // by OnCheckCompleted.
        UpdateChecker.CheckForUpdatesAsync(manual);
    }

    private void OnCheckCompleted(UpdateCheckResult result)
    {
        // Deferring runs the UI update at idle time on the main loop, whatever context raised the
        // event.
        Callable.From(() =>
        {
            // The flag is cleared even if the screen has left the tree; the button and content are
            // touched only while the screen is still inside it.
            _checking = false;
            if (IsInsideTree())
            {
                _checkBtn.Disabled = false;
                RebuildContent();
            }
        }).CallDeferred();
    }
}
