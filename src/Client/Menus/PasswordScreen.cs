using Godot;
using System;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Asked at join time for a server that needs a password. Cancel keeps the player in the browser;
/// Join hands the typed password back. The caller decides what a wrong one looks like next time.
/// </summary>
public sealed partial class PasswordScreen : MenuScreen
{
    public required string Server { get; init; }
    /// <summary>
    /// Set by the caller after a rejected try; switches the accent line and message to error
    /// colours.
    /// </summary>
    public bool WasWrong { get; init; }
    public required Action<string> OnSubmit { get; init; }
    public required Action OnCancel { get; init; }

    static readonly Color ErrorAccent = new(0.85f, 0.28f, 0.24f, 0.8f);

    LineEdit? _field;

    protected override float BackdropAlpha => 0.85f;

    protected override void Build(VBoxContainer column)
    {
        column.AddChild(UiKit.ScreenTitle("PASSWORD REQUIRED"));
        if (Server.Length > 0) column.AddChild(UiKit.Tagline(Server.ToUpperInvariant()));
        column.AddChild(UiKit.AccentLine(260, WasWrong ? ErrorAccent : null));
        column.AddChild(UiKit.Gap(4));
        column.AddChild(UiKit.Text(
            WasWrong ? "Wrong password. Try again." : "This server is protected. Enter its password to join.",
            WasWrong ? UiKit.Bad : UiKit.Ink));
        column.AddChild(UiKit.Gap(6));

        _field = UiKit.Field("Server password", "", 160);
        _field.Secret = true;
        // Enter in the field submits the same way as the Join button.
        _field.TextSubmitted += _ => Submit();
        column.AddChild(_field);
        column.AddChild(UiKit.Gap(6));
        column.AddChild(UiKit.AmberAction("Join", Submit));
        column.AddChild(UiKit.Action("Cancel  ·  Esc", OnCancel));
    }

    public override void _Ready()
    {
        base._Ready();
        _field!.GrabFocus();
    }

    public override void _Input(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            OnCancel();
            // Marked handled so the back press stops here after cancelling.
            GetViewport().SetInputAsHandled();
        }
    }

    void Submit()
    {
        // An empty field is never handed back; Join and Enter then do nothing.
        if (_field!.Text.Length > 0) OnSubmit(_field.Text);
    }
}
