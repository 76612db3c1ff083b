using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// A quiet bar at the foot of the menu that shows the latest published
/// version and its release notes, so players know what is new.
/// Driven by the shared <see cref="UpdateChecker"/>; links back to the
/// release page when one is available.
/// </summary>
public sealed partial class UpdateNotice : PanelContainer
{
    // Keep the bar short: show the opening lines of the notes, not the whole thing.
    private const int MaxLines = 7;
    private const int MaxLineChars = 96;

    private readonly Label _title = new();
    private readonly Label _body = new();
    private string _url;

    public override void _Ready()
    {
        var skin = new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.05f, 0.07f, 0.55f),
            BorderColor = UiKit.Dim * 0.45f,
            ContentMarginLeft = 14f,
            ContentMarginRight = 14f,
            ContentMarginTop = 9f,
            ContentMarginBottom = 10f,
        };
        skin.SetBorderWidthAll(1);
        skin.SetCornerRadiusAll(3);
        AddThemeStyleboxOverride("panel", skin);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        AddChild(box);

        Style(_title, 12);
        Style(_body, 11);
        _body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _body.CustomMinimumSize = new Vector2(0f, 0f);

        box.AddChild(_title);
        box.AddChild(_body);

        // The labels ignore the mouse so that clicks reach the bar itself.
        _title.MouseFilter = MouseFilterEnum.Ignore;
        _body.MouseFilter = MouseFilterEnum.Ignore;

        // Centre it along the bottom edge.
        float width = Mathf.Clamp(GetViewportRect().Size.X - 880f, 320f, 560f);
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        AnchorTop = 1f;
        AnchorBottom = 1f;
        OffsetLeft = -width * 0.5f;
        OffsetRight = width * 0.5f;
        // Both vertical offsets sit 26 above the bottom edge and GrowVertical is Begin, so the bar
        // grows upward from that line as its text wraps.
        OffsetBottom = -26f;
        OffsetTop = -26f;
        GrowVertical = GrowDirection.Begin;

        // Subscribing before Refresh ensures a check that finishes afterwards still updates the
        // bar; the handler is removed in _ExitTree so a freed bar is never called.
        UpdateChecker.CheckCompleted += OnChecked;
        Refresh();

        // If checks are on but nothing has been fetched yet, go and look now.
        if (UpdateChecker.IsConsentGiven && UpdateChecker.LastResult == null && !UpdateChecker.IsChecking)
        {
            // The task is discarded on purpose; its result comes back through CheckCompleted.
            _ = UpdateChecker.CheckForUpdatesAsync();
        }
    }

    public override void _ExitTree()
    {
        UpdateChecker.CheckCompleted -= OnChecked;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // With no release page the bar lets clicks through without accepting them.
        if (_url == null) return;
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            OS.ShellOpen(_url);
            // Accepting the click stops it from reaching controls behind the bar.
            AcceptEvent();
        }
    }

    private static void Style(Label label, int size)
    {
        if (UiKit.FontConsole != null)
        {
            label.AddThemeFontOverride("font", UiKit.FontConsole);
        }
        label.AddThemeFontSizeOverride("font_size", UiKit.Px(size));
    }

    private void OnChecked(UpdateCheckResult _)
    {
        Refresh();
    }

    private void Refresh()
    {
        UpdateCheckResult r = UpdateChecker.LastResult;

        // Resets the link, cursor and tooltip first, so a later failed or pending check never
        // keeps a stale clickable link from an earlier success.
        _url = null;
        MouseDefaultCursorShape = CursorShape.Arrow;
        TooltipText = string.Empty;

        // A successful result without a version string falls through to the status messages
        // instead of showing an empty version.
        if (r != null && r.Success && !string.IsNullOrWhiteSpace(r.LatestVersion))
        {
            bool avail = r.IsUpdateAvailable;
            _title.Text = avail
                ? $"NEW VERSION {r.LatestVersion} IS OUT  ·  you have {AppVersion.Version}"
                : AppVersion.IsDev
                    ? $"LATEST RELEASE {r.LatestVersion}  ·  this is a dev build"
                    : $"LATEST VERSION {r.LatestVersion}  ·  you are up to date";
            _title.AddThemeColorOverride("font_color", avail ? UiKit.Gold : UiKit.Ink);

            (string body, string full) summary = Summarise(r.ReleaseNotes);
            string text = summary.body;
            _body.Text = text.Length > 0 ? text : "No notes were published with this release.";
            _body.AddThemeColorOverride("font_color", UiKit.Dim);

            if (!string.IsNullOrWhiteSpace(r.HtmlUrl))
            {
                _url = r.HtmlUrl;
                MouseDefaultCursorShape = CursorShape.PointingHand;
                TooltipText = summary.full.Length > 0
                    ? summary.full + "\n\nClick to open the release page."
                    : "Click to open the release page.";
            }
            return;
        }

        _title.Text = "LATEST CHANGES";
        _title.AddThemeColorOverride("font_color", UiKit.Ink);
        _body.AddThemeColorOverride("font_color", UiKit.Dim);

        if (!UpdateChecker.IsConsentGiven)
        {
            _body.Text = "Update checks are off. Turn on \"Periodically check updates.example for updates\" in Settings to see what is new and when a new version is out.";
        }
        else if (r != null && !r.Success && !r.ConsentRequired)
        {
            _body.Text = "Could not reach updates.example just now.";
        }
        else
        {
            _body.Text = "Checking for updates…";
        }
    }

    // Pull the lines out of the release notes and shorten them to fit.
    // Returns the label text and the unshortened lines (at most 40) for the tooltip.
    private static (string body, string full) Summarise(string notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return (string.Empty, string.Empty);

        var clean = new System.Collections.Generic.List<string>();
        // Splitting on '\n' leaves any '\r' at line ends, and the Trim below removes it.
        foreach (string raw in notes.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // The "Changes since vX" heading just repeats what the bar already says.
            if (line.StartsWith("Changes since", StringComparison.OrdinalIgnoreCase)) continue;
            // A leading "- " becomes "•" followed by the remaining " text", so the space after the
            // bullet is kept; a lone "-" with no space is left as it is.
            clean.Add(line.StartsWith("- ", StringComparison.Ordinal) ? "•" + line[1..] : line);
        }

        var shown = new System.Collections.Generic.List<string>();
        for (int i = 0; i < clean.Count && i < MaxLines; i++)
        {
            string line = clean[i];
            // Cuts at MaxLineChars - 1 so the added ellipsis keeps the line at exactly 96
            // characters; lines of 96 or fewer pass through untouched.
            shown.Add(line.Length > MaxLineChars ? line[..(MaxLineChars - 1)] + "…" : line);
        }
        // With 10 clean lines the label shows 7 of them plus "…and 3 more", so the label never
        // exceeds MaxLines + 1 lines.
        if (clean.Count > MaxLines) shown.Add($"…and {clean.Count - MaxLines} more");

        // The tooltip holds the untrimmed lines but stops at the first 40, so very long notes
        // cannot produce an oversized tooltip.
        string full = string.Join("\n", clean.Count > 40 ? clean.GetRange(0, 40) : clean);
        return (string.Join("\n", shown), full);
    }
}
