/*
 * Builds a Godot panel that helps a host make their game reachable from other machines. It offers
 * a setting to open the router port when the world starts, a picker of free UDP ports, and buttons
 * that ask the router to open the port, test it from the internet, and copy an address or a
 * firewall command. The port itself lives outside the card and is read and written only through
 * the two delegates given to the constructor. _Ready builds the controls, then RefreshPorts fills
 * the picker and Refresh writes the manual steps; choosing a port or finishing an open attempt
 * runs Refresh again. The public address learned by OpenNow is reused by Refresh, TestNow and
 * CopyAddress.
 */
using Godot;
using System;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Client.Net;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
namespace Zalteno.Core.Client.Menus;

/// <summary>The in-game port page. It explains requirements in plain language.</summary>
public sealed partial class PortHelpCard : PanelContainer
{
    /// <summary>
    /// Actions read the port through this delegate each time instead of caching it, so they follow
    /// changes made elsewhere.
    /// </summary>
    private readonly Func<int> _getPort;
    private readonly Action<int> _setPort;
    private Label _status = null!;
    private Label _steps = null!;
    private Button _open = null!;
    private Button _test = null!;
    private OptionButton _choices = null!;
    /// <summary>
    /// Ports listed in _choices, in item order, so a selected index maps straight to a port.
    /// </summary>
    private int[] _offered = [];
    /// <summary>
    /// Stays empty until OpenNow stores the router's reply; Refresh and CopyAddress check its
    /// length to pick a fallback text or address.
    /// </summary>
    private string _publicAddress = "";

    public PortHelpCard(Func<int> getPort, Action<int> setPort)
    {
        _getPort = getPort;
        _setPort = setPort;
    }

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", UiKit.GlassPill(.28f));
        var page = new VBoxContainer();
        page.AddThemeConstantOverride("separation", 6);
        AddChild(page);
        var headline = new Label { Text = "LET FRIENDS JOIN" };
        if (UiKit.FontConsole is not null)
            headline.AddThemeFontOverride("font", UiKit.FontConsole);
        headline.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
        headline.AddThemeColorOverride("font_color", UiKit.Gold);
        page.AddChild(headline);
        var automatic = UiKit.Check("Open the port on my router when the world starts (UPnP)", GameSettings.OpenRouterPort);
        automatic.Toggled += on =>
        {
            GameSettings.OpenRouterPort = on;
        };
        page.AddChild(automatic);
        _choices = new OptionButton();
        // The bounds check ignores indexes outside the offered list, such as -1 when nothing is
        // selected; Refresh then rewrites the steps for the new port.
        _choices.ItemSelected += index => { if (index >= 0 && index < _offered.Length) { _setPort(_offered[index]); Refresh(); } };
        page.AddChild(UiKit.GlassRow("Free Ports", _choices));
        // The actions share one row instead of stacking full-width buttons.
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        _open = UiKit.Action("Open port now", OpenNow);
        _open.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actions.AddChild(_open);
        var copy = UiKit.Action("Copy address", CopyAddress);
        copy.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actions.AddChild(copy);
        page.AddChild(actions);
        _test = UiKit.Action("Test from the internet", TestNow);
        page.AddChild(_test);
        _status = UiKit.Text("", UiKit.Ink, 12);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _status.CustomMinimumSize = new Vector2(0, UiKit.Px(18));
        page.AddChild(_status);
        _steps = UiKit.Text("", UiKit.Dim, 12);
        _steps.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        page.AddChild(_steps);
        // The command is built when clicked, so it uses whatever port is current at that moment.
        page.AddChild(UiKit.Action("Copy Windows Firewall command", () => DisplayServer.ClipboardSet(PortForwarding.WindowsFirewallCommand(_getPort()))));
        RefreshPorts();
        Refresh();
    }

    private void RefreshPorts()
    {
        var current = _getPort();
        var candidates = PortForwarding.FreeCandidates().ToList();
        // The current port goes first when it is not among the free ones, so the picker can always
        // show it; for example, candidates [7777, 7778] with current 9000 give [9000, 7777, 7778]
        // and Selected becomes 0.
        if (!candidates.Contains(current)) candidates.Insert(0, current);
        _offered = candidates.ToArray();
        _choices.Clear();
        foreach (var port in _offered) _choices.AddItem($"UDP {port}");
        _choices.Selected = Array.IndexOf(_offered, current);
    }

    private void Refresh()
    {
        var port = _getPort();
        var local = PortForwarding.LocalAddress();
        // Without a known LAN address the steps name it in words instead.
        var where = local.Length > 0 ? local : "this machine's LAN address";
        var right = _publicAddress.Length > 0 ? $"{_publicAddress}:{port}" : "your public address (search \"what is my IP\")";
        _steps.Text =
            $"If \"Open port now\" fails, do it by hand:\n" +
            $"1. Router: forward UDP {port} to {where}.\n" +
            $"2. Windows Firewall: allow UDP {port} in (button below, run it in an admin terminal).\n" +
            $"3. Friends on your network join {where}:{port}; friends elsewhere join {right}.\n" +
            $"On a Linux dedicated server: {PortForwarding.LinuxFirewallCommand(port)} (or {PortForwarding.NftablesCommand(port)}).\n" +
            "If your provider shares one address between customers (CGNAT) or you cannot reach the router, rent a server instead — see Docs/Engine/DedicatedServer.md.";
    }

    private async void OpenNow()
    {
        var port = _getPort();
        // The button stays disabled while the request is pending, which keeps a second request
        // from starting on top of it.
        _open.Disabled = true;
        _status.Text = "Asking the router…";
        var result = await PortForwarding.TryOpenAsync(port);
        // Asynchronous work can finish after this card has been freed.
        if (!GodotObject.IsInstanceValid(this)) return;
        // Keeping the public address lets Refresh put it in step 3 and lets CopyAddress and
        // TestNow use it.
        _publicAddress = result.PublicAddress;
        _status.Text = result.Message;
        ShowStatus();
        _open.Disabled = false;
        Refresh();
    }

    // Checks from the internet whether the public address answers on the chosen port.
    private async void TestNow()
    {
        var port = _getPort();
        _test.Disabled = true;
        _status.Text = "Testing from the internet… (a few seconds)";
        // The waiting text is scrolled into view before the await so it is seen during the test.
        ShowStatus();
        string verdict;
        try
        {
            verdict = await PortForwarding.TestFromInternetAsync(port, _publicAddress);
        }
        catch (Exception ex)
        {
            // A failed test is reported in the status line instead of escaping the async void
            // method.
            verdict = "The test failed: " + ex.Message;
        }
        if (!GodotObject.IsInstanceValid(this)) return;
        _status.Text = verdict;
        ShowStatus();
        _test.Disabled = false;
    }

    // Bring the status label into view inside the enclosing scroll container.
    private void ShowStatus()
    {
        ScrollContainer? page = null;
        // Walks up the ancestors to the nearest ScrollContainer; if there is none, nothing is
        // scrolled.
        for (Node? node = GetParent(); node is not null; node = node.GetParent())
            if (node is ScrollContainer found) { page = found; break; }
        // Deferred so the scroll runs later, after the status text that was just changed.
        page?.CallDeferred(ScrollContainer.MethodName.EnsureControlVisible, _status);
    }

    private void CopyAddress()
    {
        var port = _getPort();
        // The public address is preferred; the LAN address is the fallback, and if both are empty
        // nothing is copied.
        var target = _publicAddress.Length > 0 ? _publicAddress : PortForwarding.LocalAddress();
        if (target.Length == 0) { _status.Text = "No address known yet — press \"Open port now\" first."; return; }
        DisplayServer.ClipboardSet($"{target}:{port}");
        _status.Text = $"Copied {target}:{port}.";
    }
}
