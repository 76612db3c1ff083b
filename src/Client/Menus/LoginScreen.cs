/*
 * A Godot menu screen that signs the player in through a browser flow or a device-code flow, then
 * shows the account and its survivor count from the master server. Build picks the starting stage
 * from PlayerLogin, and Render rebuilds the whole column from the current stage, error and account
 * line after every state change. Each async flow begins with Restart, which cancels the previous
 * flow's token so that a late result from an abandoned attempt is dropped. Back and Esc first
 * cancel a sign-in in progress, and leave the screen only from the signed-out or signed-in stage.
 */
using System;
using System.Threading;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Signs the player in to their account.
/// Two ways in, one account: the browser flow, and a short code for
/// anyone with no desktop to run it on.
/// </summary>
public sealed partial class LoginScreen : MenuScreen
{
    protected override float BackdropAlpha => 0.85f;

    private VBoxContainer _column = null!;
    private Stage _stage = Stage.SignedOut;
    private string _error = string.Empty;
    private string _browserUrl = string.Empty;
    private string _accountLine = string.Empty;
    /// <summary>
    /// One source shared by whichever async flow is current; Restart cancels and replaces it, so
    /// only the latest flow's token stays uncancelled.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Stays null until StartDeviceAsync returns a code, and Render shows "Getting a code..."
    /// meanwhile.
    /// </summary>
    private DeviceSignIn? _device;

    public required Action OnBack { get; init; }

    private enum Stage { SignedOut, Browser, Device, SignedIn }

    protected override void Build(VBoxContainer column)
    {
        _column = column;
        _stage = PlayerLogin.SignedIn ? Stage.SignedIn : Stage.SignedOut;
        Render();

        // Ask the server list about the account so the screen can say whether a survivor waits on
        // the official servers for it, and so an expired session shows up as expired.
        if (_stage == Stage.SignedIn)
            CheckAccount();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Cancelling here makes pending flows see a cancelled token after their awaits, so they
        // skip rendering on a node that has left the tree.
        _cancel?.Cancel();
    }

    public override void _Input(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            Back();
            GetViewport().SetInputAsHandled();
        }
    }

    private void Render()
    {
        // Removing each child at once keeps the old widgets out of the column, because QueueFree
        // only frees them at the end of the frame.
        foreach (Node child in _column.GetChildren())
        {
            _column.RemoveChild(child);
            child.QueueFree();
        }

        _column.AddChild(UiKit.ScreenTitle("ACCOUNT"));
        _column.AddChild(UiKit.Tagline(_stage == Stage.SignedIn ? "SIGNED IN" : "SIGN IN TO PLAY ONLINE"));
        _column.AddChild(UiKit.AccentLine(width: 260));
        _column.AddChild(UiKit.Gap(4));

        switch (_stage)
        {
            case Stage.SignedOut:
                _column.AddChild(UiKit.Text(
                    "Your account keeps your survivors on the official servers. "
                    + "Sign in, or register, on the Zalteno sign-in page in your browser.", UiKit.Ink, 16));
                _column.AddChild(UiKit.Gap(6));
                _column.AddChild(UiKit.AmberAction("Sign in with browser", StartBrowser));
                _column.AddChild(UiKit.Action("Sign in with a code instead", StartDevice));
                break;

            case Stage.Browser:
                _column.AddChild(UiKit.Text("Finish signing in in the browser window that opened.", UiKit.Ink, 16));
                _column.AddChild(UiKit.Text("New account? Open the confirmation email we sent and click its link; this screen waits.", null, 14));
                _column.AddChild(UiKit.Gap(6));
                // _browserUrl is filled in by the callback passed in StartBrowser, so it stays
                // empty until the sign-in flow reports its URL.
                _column.AddChild(UiKit.Action("Open the sign-in page again", () => OS.ShellOpen(_browserUrl)));
                _column.AddChild(UiKit.Action("Use a code instead", StartDevice));
                break;

            case Stage.Device:
                if (_device != null)
                {
                    _column.AddChild(UiKit.Text("On any phone or computer, open", UiKit.Ink, 16));
                    _column.AddChild(UiKit.Text(_device.VerificationUri, UiKit.Gold, 15));
                    _column.AddChild(UiKit.Text("and enter the code", UiKit.Ink, 16));
                    Label code = UiKit.ScreenTitle(_device.UserCode, 40, UiKit.Gold);
                    code.HorizontalAlignment = HorizontalAlignment.Center;
                    _column.AddChild(code);
                    _column.AddChild(UiKit.Text(
                        "Waiting for you to approve it. If the page says the code is invalid right after "
                        + "you register, ignore that: confirm your email and this screen carries on.", null, 14));
                    _column.AddChild(UiKit.Gap(6));
                    _column.AddChild(UiKit.AmberAction("Open the page here", () => OS.ShellOpen(DeviceLink())));
                    _column.AddChild(UiKit.Action("Copy the link", () => DisplayServer.ClipboardSet(DeviceLink())));
                }
                else
                    _column.AddChild(UiKit.Text("Getting a code...", UiKit.Ink, 16));
                break;

            case Stage.SignedIn:
                _column.AddChild(UiKit.Text("Signed in as " + PlayerLogin.Username, UiKit.Ink, 18));
                if (_accountLine.Length > 0)
                    _column.AddChild(UiKit.Text(_accountLine, null, 14));
                _column.AddChild(UiKit.Gap(6));
                _column.AddChild(UiKit.Action("Manage account (browser)", () => OS.ShellOpen(AuthClient.AccountPageUrl)));
                _column.AddChild(UiKit.DangerAction("Sign out", SignOut));
                break;
        }

        if (_error.Length > 0)
        {
            _column.AddChild(UiKit.Gap(4));
            _column.AddChild(UiKit.Text(_error, UiKit.Bad, 15));
        }

        _column.AddChild(UiKit.Gap(6));
        _column.AddChild(UiKit.Action(_stage == Stage.Browser || _stage == Stage.Device ? "Cancel  ·  Esc" : "Back  ·  Esc", Back));
    }

    /// <summary>
    /// Prefers VerificationUriComplete when it is non-empty and falls back to the plain
    /// VerificationUri. It returns an empty string before any code has arrived.
    /// </summary>
    private string DeviceLink() => _device == null
        ? string.Empty
        : (_device.VerificationUriComplete.Length > 0 ? _device.VerificationUriComplete : _device.VerificationUri);

    /// <summary>
    /// Callers keep the returned token and check it after each await. Clearing _error here means
    /// the next Render shows no message left over from an earlier attempt.
    /// </summary>
    private CancellationToken Restart()
    {
        _cancel?.Cancel();
        _cancel = new CancellationTokenSource();
        _error = string.Empty;
        return _cancel.Token;
    }

    private async void StartBrowser()
    {
        CancellationToken cancel = Restart();
        _stage = Stage.Browser;
        Render();

        try
        {
            (AuthTokens? tokens, string error) = await AuthClient.SignInWithBrowserAsync(
                url => { _browserUrl = url; OS.ShellOpen(url); }, cancel);
            // Finish checks the token itself, so an attempt that was cancelled but still returned
            // normally is ignored.
            Finish(tokens, error, cancel);
        }
        catch (OperationCanceledException) { }
    }

    private async void StartDevice()
    {
        CancellationToken cancel = Restart();
        _device = null;
        _stage = Stage.Device;
        Render();

        try
        {
            (DeviceSignIn? code, string error) = await AuthClient.StartDeviceAsync(cancel);
            // This check comes before _device is touched, so a code fetched for a cancelled
            // attempt is never shown.
            if (cancel.IsCancellationRequested || !IsInstanceValid(this))
                return;
            if (code == null)
            {
                // With no code, Finish receives null tokens, goes back to the signed-out stage and
                // shows the error.
                Finish(null, error, cancel);
                return;
            }

            _device = code;
            Render();

            (AuthTokens? tokens, error) = await AuthClient.PollDeviceAsync(code, cancel);
            Finish(tokens, error, cancel);
        }
        catch (OperationCanceledException) { }
    }

    private void Finish(AuthTokens? tokens, string error, CancellationToken cancel)
    {
        // Shared guard for both flows: results for a replaced token or a freed node are dropped
        // without touching state.
        if (cancel.IsCancellationRequested || !IsInstanceValid(this))
            return;

        if (tokens != null)
        {
            PlayerLogin.Accept(tokens);
            _stage = Stage.SignedIn;
            _error = string.Empty;
            Render();
            // CheckAccount calls Restart, so the finished sign-in's token is replaced by one for
            // the account check.
            CheckAccount();
            // The browser has the window after we open it; take the keyboard back.
            GetWindow().GrabFocus();
        }
        else
        {
            _stage = Stage.SignedOut;
            _error = error;
            Render();
        }
    }

    private async void CheckAccount()
    {
        CancellationToken cancel = Restart();
        // Shown while the two requests below run; neither request is given the token, so
        // cancellation is only checked after both return.
        _accountLine = "Checking the account with the server list...";
        Render();

        (string accessToken, string error) = await PlayerLogin.AccessTokenAsync();
        // An empty access token skips the server request, and the error from AccessTokenAsync is
        // what gets shown.
        if (accessToken.Length > 0)
        {
            (_, int count, error) = await MasterServer.GetAccountAsync(accessToken);
            // The line changes only on success. A count of 1 gives the singular wording, while 0
            // or 3 give "0 survivors" or "3 survivors".
            if (error.Length == 0)
                _accountLine = count == 1
                    ? "Account ready. 1 survivor kept on the official servers."
                    : $"Account ready. {count} survivors kept on the official servers.";
        }

        if (cancel.IsCancellationRequested || !IsInstanceValid(this))
            return;

        // SignedIn is read again after the awaits, so a session that the token call ended sends
        // the screen back to signed out.
        if (!PlayerLogin.SignedIn)
        {
            _stage = Stage.SignedOut;
            _accountLine = string.Empty;
        }
        else if (error.Length > 0)
            _accountLine = string.Empty;

        // Assigned in every branch, so a successful check clears any earlier message and a failed
        // one replaces it.
        _error = error;
        Render();
    }

    private async void SignOut()
    {
        // Restart cancels a pending account check so that its result cannot redraw the signed-in
        // stage. The screen updates before the sign-out call is awaited.
        Restart();
        _stage = Stage.SignedOut;
        _accountLine = string.Empty;
        Render();
        await PlayerLogin.SignOutAsync();
    }

    private void Back()
    {
        // During a sign-in, Back only cancels the attempt and returns to the signed-out stage,
        // leaving the screen open.
        if (_stage == Stage.Browser || _stage == Stage.Device)
        {
            Restart();
            _stage = Stage.SignedOut;
            Render();
            return;
        }

        // Cancels any pending account check before handing control to OnBack.
        _cancel?.Cancel();
        OnBack();
    }
}
