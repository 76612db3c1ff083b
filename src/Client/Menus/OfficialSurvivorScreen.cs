using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Asked at join time when an official server is joined under a profile that is not one of this
/// account's. The server expects one of the account's official survivors; this lets the player
/// pick one, or create another, then join.
/// </summary>
public sealed partial class OfficialSurvivorScreen : MenuScreen
{
    public required string Server { get; init; }

    /// <summary>The profile that was tried and refused (not this account's).</summary>
    public required CharacterProfile Tried { get; init; }

    public required IReadOnlyList<CharacterProfile> Choices { get; init; }
    public required Action<CharacterProfile> OnPick { get; init; }
    public required Action OnCreate { get; init; }
    public required Action OnCancel { get; init; }

    Button? _first;

    protected override float BackdropAlpha => 0.85f;

    protected override void Build(VBoxContainer column)
    {
        column.AddChild(UiKit.ScreenTitle("OFFICIAL SURVIVOR NEEDED"));
        // The server name line is left out when Server is empty.
        if (Server.Length > 0) column.AddChild(UiKit.Tagline(Server.ToUpperInvariant()));
        column.AddChild(UiKit.AccentLine(260));
        column.AddChild(UiKit.Gap(4));

        // Tried.IsOfficial means the profile is on some account, just not the signed-in one;
        // otherwise it is local-only.
        string why = Tried.IsOfficial
            ? $"{Tried.Name} belongs to another account than the one signed in."
            : $"{Tried.Name} is a local survivor, kept on this computer.";
        // With no choices, the text points only to creating one, since no pick buttons follow.
        string rest = Choices.Count > 0
            ? "Official servers take only survivors on your account. Choose one, or create a new one."
            : "Official servers take only survivors on your account, and it has none yet. Create one to join.";
        Label message = UiKit.Text(why + "\n" + rest, UiKit.Ink);
        message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        message.CustomMinimumSize = new Vector2(420, 0);
        column.AddChild(message);
        column.AddChild(UiKit.Gap(6));

        foreach (CharacterProfile profile in Choices)
        {
            var picked = profile;
            Button pick = UiKit.AmberAction($"🛡\uFE0F {profile.Name}  ·  {profile.Body}", () => OnPick(picked));
            column.AddChild(pick);
            // Focus target is the first survivor button, or Create when Choices is empty, so a pad
            // or keyboard can act without a pointer.
            _first ??= pick;
        }
        Button create = UiKit.Action("Create a new official survivor", OnCreate);
        column.AddChild(create);
        _first ??= create;
        column.AddChild(UiKit.Action("Cancel  ·  Esc", OnCancel));
    }

    public override void _Ready()
    {
        base._Ready();
        _first?.GrabFocus();
    }

    public override void _Input(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            OnCancel();
            // Marked handled so the back press does not also reach other nodes after cancelling.
            GetViewport().SetInputAsHandled();
        }
    }
}
