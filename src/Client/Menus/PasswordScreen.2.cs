/*
 * Builds the password prompt for a server address and reports what the player does through two
 * callbacks: OnSubmit receives the typed text and OnCancel fires on Cancel or Esc. Build creates
 * the masked field, and _Ready then focuses it, so _Ready relies on Build having already assigned
 * _field. When WasWrong is set, the retry variant shows red accents and the error text.
 */
namespace Zalteno.Core.Client.Menus;

using Godot;
using Zalteno.Core.Client.Widgets;
using static Zalteno.Core.Client.Widgets.UiKit;

/// <summary>
/// Password prompt, shown when the player tries to join a protected server.
/// Pure presentation: the caller decides what happens on submit or cancel.
/// </summary>
public sealed partial class PasswordScreen : MenuScreen
{
    private static readonly Color ErrorAccent = new(0.85f, 0.28f, 0.24f, 0.8f);

    public required string Address { get; init; }

    /// <summary>True on the retry after a rejected password.</summary>
    public bool WasWrong { get; init; }

    public required System.Action<string> OnSubmit { get; init; }
    public required System.Action OnCancel { get; init; }

    private LineEdit _field = null!;

    protected override float BackdropAlpha => 0.85f;

    protected override void Build(VBoxContainer column)
    {
        column.AddChild(ScreenTitle("PASSWORD REQUIRED", 28));
        column.AddChild(Tagline(Address.ToUpperInvariant()));
        // The red accent is passed only on a retry; otherwise null is passed.
        column.AddChild(AccentLine(260, WasWrong ? ErrorAccent : null));
        column.AddChild(Gap(4));
        column.AddChild(Text(
            WasWrong
                ? "Wrong password. Try again."
                : "This server is protected. Enter its password to join.",
            color: WasWrong ? Bad : Ink, size: 16));
        column.AddChild(Gap(6));

        _field = Field("Server password", string.Empty, 160);
        _field.Secret = true;
        // Pressing Enter in the field and clicking Join both go through Submit, so both paths
        // share the empty-text check.
        _field.TextSubmitted += _ => Submit();
        column.AddChild(_field);

        column.AddChild(Gap(6));
        column.AddChild(AmberAction("Join", Submit));
        column.AddChild(Action("Cancel  ·  Esc", OnCancel));
    }

    public override void _Ready()
    {
        base._Ready();
        _field.GrabFocus();   // type straight away
    }

    public override void _Input(InputEvent @event)
    {
        // Echo is excluded, so holding Esc triggers only one cancel per press.
        if (@event is InputEventKey { Pressed: true, Echo: false } key
            && key.Keycode == Key.Escape)
        {
            OnCancel();
            // Marking the event handled stops other nodes from also acting on the same Esc.
            GetViewport().SetInputAsHandled();
        }
    }

    private void Submit()
    {
        // An empty field does nothing: OnSubmit is not called and the screen stays open.
        if (_field.Text.Length > 0) OnSubmit(_field.Text);   // refuse an empty submission
    }
}
