using System;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Quick Join — one row for either <c>address[:port]</c> or an invite code. The
/// shape decides: anything with a <c>:</c> or a <c>.</c> is treated as an
/// address, otherwise the text is tried as an invite code. An invite is resolved
/// through the master server each time rather than reused from a stored address.
/// </summary>
public sealed partial class QuickJoinScreen : MenuScreen
{
    public string InitialTarget { get; init; } = string.Empty;
    public string InitialPassword { get; init; } = string.Empty;

    protected override float BackdropAlpha => 0.65f;
    protected override float BackdropBlurLod => 1.75f;
    protected override int PanelWidth => 480;

    public required Func<CharacterProfile> GetCharacter { get; init; }
    /// <summary>
    /// The exact string the player typed is passed through as well as the
    /// resolved address, so a failed join can say what was actually typed rather
    /// than what it turned out to be.
    /// </summary>
    public required Action<SessionRequest, string> OnJoin { get; init; }
    public required Action OnCancel { get; init; }

    private LineEdit _target = null!;
    private LineEdit _password = null!;
    private Label _status = null!;
    private Button _connect = null!;
    private bool _busy;

    protected override void Build(VBoxContainer column)
    {
        column.AddChild(UiKit.ScreenTitle("QUICK JOIN"));
        column.AddChild(UiKit.Tagline("ADDRESS[:PORT] OR INVITE CODE"));
        column.AddChild(UiKit.AccentLine());
        column.AddChild(UiKit.Gap(4));

        column.AddChild(UiKit.Text("IP / hostname[:port] or invite code", UiKit.Dim, 14));
        _target = UiKit.Field("127.0.0.1:7777 or K7M-2QP", InitialTarget);
        _target.TextSubmitted += _ => Submit();
        column.AddChild(_target);

        column.AddChild(UiKit.Gap(4));
        column.AddChild(UiKit.Text("Password (optional)", UiKit.Dim, 14));
        _password = UiKit.Field("Server password", InitialPassword);
        _password.Secret = true;
        _password.TextSubmitted += _ => Submit();
        column.AddChild(_password);

        _status = UiKit.Text(string.Empty, UiKit.Dim, 14);
        _status.Visible = false;
        column.AddChild(_status);

        column.AddChild(UiKit.Gap(6));
        _connect = UiKit.AmberAction("Join", Submit);
        column.AddChild(_connect);

        column.AddChild(UiKit.Action("Cancel", OnCancel));
    }

    public override void _Ready()
    {
        base._Ready();
        PadBack = OnCancel;
        _target.GrabFocus();
        // Selecting the prefilled target lets typing replace it in one go.
        _target.SelectAll();
    }

    public override void _Input(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            // The event is marked handled before cancelling, so the same back press does not also
            // reach whatever screen is shown next.
            GetViewport().SetInputAsHandled();
            OnCancel();
        }
    }

    // ------------------------------------------------------------------
    // Parsing
    // ------------------------------------------------------------------

    public readonly record struct ParsedTarget(TargetKind Kind, string Value, int Port, string Error);

    public enum TargetKind { Invalid, Direct, Invite }

    /// <summary>
    /// <c>host:port</c> / <c>[v6]:port</c> map straight to a direct connect.
    /// Anything else is judged by shape: text that normalises to an invite code
    /// is an invite, and whatever is left is a bare address that rides the
    /// default port — <c>localhost</c> should not need <c>:27015</c> on the end.
    /// </summary>
    public static ParsedTarget ParseTarget(string raw)
    {
        string text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
            return new ParsedTarget(TargetKind.Invalid, string.Empty, 0, "Enter an IP, hostname[:port], or invite code.");

        // Addresses carry a dot or port colon; an invite code never has either.
        if (text.Contains(':') || text.Contains('.'))
        {
            if (text.Any(char.IsWhiteSpace))
                return new ParsedTarget(TargetKind.Invalid, string.Empty, 0, "Address cannot contain spaces.");

            // Exactly one colon means host:port, and a leading '[' means a bracketed IPv6 address.
            // An unbracketed IPv6 literal such as "::1" has several colons, so it skips port
            // parsing and becomes a direct address on 27015.
            bool hasPort = text.Count(c => c == ':') == 1 || text.StartsWith('[');
            if (hasPort)
            {
                if (MasterServer.TrySplitAddress(text, out string host, out int port))
                    return new ParsedTarget(TargetKind.Direct, host, port, string.Empty);

                // A bracketed address without a port.
                if (text.StartsWith('[') && text.EndsWith(']') && text.Length > 2)
                    return new ParsedTarget(TargetKind.Direct, text[1..^1], NetProtocol.DefaultPort, string.Empty);

                return new ParsedTarget(TargetKind.Invalid, string.Empty, 0,
                    "Port must be a number between 1 and 65535.");
            }

            return new ParsedTarget(TargetKind.Direct, text, NetProtocol.DefaultPort, string.Empty);
        }

        // No colon or dot — an invite, unless that makes no sense either.
        if (text.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == ' '))
        {
            string invite = MasterServer.NormaliseInviteCode(text);
            if (invite.Length > 0)
                return new ParsedTarget(TargetKind.Invite, invite, 0, string.Empty);
        }

        // Text with spaces that did not normalise to an invite is neither a code nor a hostname.
        if (text.Any(char.IsWhiteSpace))
            return new ParsedTarget(TargetKind.Invalid, string.Empty, 0, "Address cannot contain spaces.");

        // A bare hostname.
        return new ParsedTarget(TargetKind.Direct, text, NetProtocol.DefaultPort, string.Empty);
    }

    private async void Submit()
    {
        // Enter in either field and the Join button all call Submit. While an invite lookup is
        // pending, this guard stops a second lookup or join from starting.
        if (_busy) return;
        ParsedTarget parsed = ParseTarget(_target.Text);
        if (parsed.Kind == TargetKind.Invalid)
        {
            SetStatus(parsed.Error, bad: true);
            return;
        }

        if (parsed.Kind == TargetKind.Invite)
        {
            SetBusy(true, "Looking up " + parsed.Value + "…");
            // The invite is resolved through the master server.
            (ServerAddress? resolved, string resolveError) = await MasterServer.ResolveInviteAsync(parsed.Value);
            // The screen may have been freed or removed from the tree during the lookup. Touching
            // its controls after that would fail, so it returns without resetting the busy state.
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;

            // Clearing the busy state keeps the fields editable, so a failed lookup can be
            // retried. It does not clear the status line.
            SetBusy(false);
            if (resolved is not { } resolvedAddress)
            {
                // A code that is no longer listed gets a plainer message.
                SetStatus(resolveError.Contains("no longer listed")
                    ? "No server is using " + parsed.Value + " right now."
                    : resolveError, bad: true);
                return;
            }

            // For invites, the normalised code is passed as the typed target, not the raw field
            // text.
            Complete(resolvedAddress.Host, resolvedAddress.Port, parsed.Value, resolvedAddress.Name);
            return;
        }

        // Only direct targets are saved. Invite codes are resolved again on every join.
        GameSettings.LastJoinAddress = parsed.Value;
        GameSettings.HostPort = parsed.Port;
        GameSettings.Save();
        Complete(parsed.Value, parsed.Port, _target.Text.Trim());
    }

    private void Complete(string address, int port, string rawTarget, string name = "")
    {
        var request = new SessionRequest
        {
            Role = SessionRole.Join,
            Address = address,
            ServerName = name,
            Port = port,
            Password = _password.Text,
            LocalCharacter = GetCharacter()
        };
        OnJoin(request, rawTarget);
    }

    private void SetBusy(bool busy, string message = "")
    {
        _busy = busy;
        _connect.Disabled = busy;
        _target.Editable = !busy;
        _password.Editable = !busy;
        // An empty message leaves the current status as it is.
        if (message.Length > 0) SetStatus(message, false);
    }

    private void SetStatus(string message, bool bad)
    {
        _status.Text = message;
        _status.AddThemeColorOverride("font_color", bad ? UiKit.Bad : UiKit.Dim);
        // An empty message hides the label rather than leaving a blank row.
        _status.Visible = message.Length > 0;
    }
}
