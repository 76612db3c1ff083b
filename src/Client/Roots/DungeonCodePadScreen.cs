/*
 * A modal keypad screen for entering a digit code that unseals a dungeon vault, with the code and
 * clues chosen by world seed and slot. Digits come from the keyboard through _Input or from the
 * on-screen keypad, and both paths go through AppendDigit, DeleteDigit or ClearEntry, which edit
 * _entry and call RefreshEntry to redraw the slots and toggle the submit button. SubmitEntry
 * scores a full entry with DungeonCodeLock.EvaluateGuess, keeps the newest results and redraws the
 * feedback rows. A solved guess locks all further editing, reports the code through OnSubmitCode
 * and then calls OnClose. The entry methods depend on the labels, styles and button that
 * BuildScreen creates.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.App;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Client.Roots;

public sealed partial class DungeonCodePadScreen : MenuScreen
{
    /// <summary>
    /// Base accent color; BuildScreen blends the boss theme's secondary color 55% toward it to get
    /// _accent.
    /// </summary>
    private static readonly Color AlienCyan = new(0.24f, 0.96f, 0.86f, 1.0f);
    /// <summary>
    /// Feedback color for a digit in the right position; once solved it also recolors every entry
    /// slot.
    /// </summary>
    private static readonly Color ExactCol = new(0.22f, 0.98f, 0.72f, 1.0f);
    private static readonly Color MisplacedCol = new(0.98f, 0.76f, 0.24f, 1.0f);
    private static readonly Color AbsentCol = new(0.45f, 0.49f, 0.56f, 1.0f);
    private static readonly Color SealedCol = new(0.95f, 0.30f, 0.24f, 1.0f);

    /// <summary>
    /// Cap on stored guess results; a sixth wrong guess pushes out the oldest row.
    /// </summary>
    private const int MaxHistory = 5;

    /// <summary>
    /// Together with Slot, selects the boss archetype, the recorded clues and the secret code.
    /// </summary>
    public required int WorldSeed { get; init; }

    public required int Slot { get; init; }

    /// <summary>
    /// Called on back input, on the Close button, and right after a correct code is reported.
    /// </summary>
    public required Action OnClose { get; init; }

    /// <summary>
    /// Receives the entered code only after it scored as solved, and before OnClose runs.
    /// </summary>
    public required Action<string> OnSubmitCode { get; init; }

    protected override float BackdropAlpha => 0.42f;

    protected override float BackdropBlurLod => 2.2f;

    private Label _statusLabel = null!;

    private VBoxContainer _historyBox = null!;

    /// <summary>
    /// Digits typed so far; AppendDigit keeps it at most CodeLength long.
    /// </summary>
    private readonly List<char> _entry = new(DungeonCodeLock.CodeLength);

    /// <summary>
    /// Newest result first, so rows render from latest to oldest.
    /// </summary>
    private readonly List<DungeonCodeLock.GuessResult> _history = new();

    /// <summary>
    /// One label and one style per code position, filled in BuildScreen and recolored in place by
    /// RefreshEntry.
    /// </summary>
    private readonly Label[] _digitLabels = new Label[DungeonCodeLock.CodeLength];

    private readonly StyleBoxFlat[] _digitStyles = new StyleBoxFlat[DungeonCodeLock.CodeLength];

    private Button _submitButton = null!;

    private Color _accent = AlienCyan;

    /// <summary>
    /// Once true, digit entry, editing and submitting all stop; closing still works.
    /// </summary>
    private bool _solved;

    public override void _Input(InputEvent @event)
    {
        // Back is checked before the solved and key-type filters, so the screen can always be
        // closed.
        if (MenuPad.IsBack(@event))
        {
            OnClose();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only fresh presses count; key-repeat echoes are dropped so holding a digit adds it once.
        if (_solved || @event is not InputEventKey key || !key.Pressed || key.Echo)
            return;
        // Top-row and numpad digits map by offset from their zero key, e.g. Kp7 minus Kp0 is 7,
        // giving '7'; other keys yield null.
        char? digitFromKey = key.Keycode switch
        {
            >= Key.Key0 and <= Key.Key9 => (char)('0' + (key.Keycode - Key.Key0)),
            >= Key.Kp0 and <= Key.Kp9 => (char)('0' + (key.Keycode - Key.Kp0)),
            _ => null,
        };
        if (digitFromKey is char digit)
        {
            AppendDigit(digit);
            // Marking the event handled keeps it from reaching other nodes after it has been used
            // here.
            GetViewport().SetInputAsHandled();
            return;
        }
        if (key.Keycode == Key.Backspace)
        {
            DeleteDigit();
            GetViewport().SetInputAsHandled();
            return;
        }
        // SubmitEntry ignores an incomplete entry, so Enter is harmless before all digits are
        // typed.
        if (key.Keycode is Key.Enter or Key.KpEnter)
        {
            SubmitEntry();
            GetViewport().SetInputAsHandled();
        }
    }

    protected override void BuildScreen()
    {
        // The archetype picks both the theme used for the accent and the boss title shown in the
        // subtitle.
        var archetype = BossSpecs.ArchetypeFor(WorldSeed, Slot);
        var theme = BossSpecs.ThemeOf(archetype);
        _accent = theme.Secondary.Lerp(AlienCyan, 0.55f);

        // Ignoring the mouse on this full-screen container stops it catching clicks itself; the
        // card's buttons still receive them.
        var dim = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        dim.Fill();
        AddChild(dim);

        var card = new PanelContainer { CustomMinimumSize = new Vector2(460, 0) };
        var cardStyle = UiKit.FrostedPanel(0.78f, 10);
        cardStyle.BorderColor = new Color(_accent.R, _accent.G, _accent.B, 0.55f);
        cardStyle.SetBorderWidthAll(2);
        cardStyle.ContentMarginLeft = 26f;
        cardStyle.ContentMarginRight = 26f;
        cardStyle.ContentMarginTop = 22f;
        cardStyle.ContentMarginBottom = 22f;
        card.AddThemeStyleboxOverride("panel", cardStyle);
        dim.AddChild(card);

        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 12);
        card.AddChild(stack);

        var title = UiKit.ScreenTitle("VAULT CIPHER", 28, _accent, align: HorizontalAlignment.Left);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(title);

        var sub = UiKit.Tagline("TAPROOT SEAL // " + BossSpecs.TitleOf(archetype).ToUpperInvariant(), UiKit.Dim,
            HorizontalAlignment.Center);
        stack.AddChild(sub);

        var rule = new CenterContainer();
        rule.AddChild(UiKit.AccentLine(260f, new Color(_accent.R, _accent.G, _accent.B, 0.65f)));
        stack.AddChild(rule);

        stack.AddChild(BuildClueStrip());

        var digitRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        digitRow.AddThemeConstantOverride("separation", 12);
        stack.AddChild(digitRow);

        // Each slot's style is kept in _digitStyles so RefreshEntry can recolor its border without
        // rebuilding the panel.
        for (int i = 0; i < DungeonCodeLock.CodeLength; i++)
        {
            var slotPanel = new PanelContainer { CustomMinimumSize = new Vector2(78, 76) };
            var slotStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.04f, 0.07f, 0.10f, 0.92f),
                BorderColor = new Color(_accent.R, _accent.G, _accent.B, 0.55f),
                CornerRadiusTopLeft = 6,
                CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6,
                CornerRadiusBottomRight = 6
            };
            slotStyle.SetBorderWidthAll(2);
            slotPanel.AddThemeStyleboxOverride("panel", slotStyle);
            _digitStyles[i] = slotStyle;

            var inner = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            inner.AddThemeConstantOverride("separation", 2);
            slotPanel.AddChild(inner);

            var roman = UiKit.Text(DungeonCodeLock.RomanOf(i), UiKit.Dim, 12);
            roman.HorizontalAlignment = HorizontalAlignment.Center;
            inner.AddChild(roman);

            // The dash matches the text RefreshEntry shows for an unfilled slot.
            var digit = new Label
            {
                Text = "—",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            digit.AddThemeFontOverride("font", UiKit.FontOxanium);
            digit.AddThemeFontSizeOverride("font_size", UiKit.Px(32));
            digit.AddThemeColorOverride("font_color", _accent);
            inner.AddChild(digit);
            _digitLabels[i] = digit;

            digitRow.AddChild(slotPanel);
        }

        _statusLabel = UiKit.Text("ENTER 4-DIGIT SEAL CODE", SealedCol, 14);
        _statusLabel.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(_statusLabel);

        var keypad = new GridContainer { Columns = 3, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        keypad.AddThemeConstantOverride("h_separation", 10);
        keypad.AddThemeConstantOverride("v_separation", 8);
        stack.AddChild(keypad);

        // With three columns, 1 to 9 fill three rows and CLR, 0 and backspace form the bottom row;
        // digit is declared inside the loop so each lambda captures its own value.
        for (int n = 1; n <= 9; n++)
        {
            char digit = (char)('0' + n);
            var caption = digit.ToString();
            keypad.AddChild(MakeKeyButton(caption, () => AppendDigit(digit)));
        }

        keypad.AddChild(MakeKeyButton("CLR", ClearEntry, dim: true));
        keypad.AddChild(MakeKeyButton("0", () => AppendDigit('0')));
        keypad.AddChild(MakeKeyButton("⌫", DeleteDigit, dim: true));

        var actionRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        actionRow.AddThemeConstantOverride("separation", 12);
        stack.AddChild(actionRow);

        _submitButton = UiKit.AmberAction("Engage Seal  ·  Enter", SubmitEntry);
        // No focus mode keeps keyboard focus off the button, leaving Enter to _Input; it starts
        // disabled until a full code is entered.
        _submitButton.FocusMode = Control.FocusModeEnum.None;
        _submitButton.Disabled = true;
        actionRow.AddChild(_submitButton);

        var backButton = UiKit.Action("Close  ·  Esc", OnClose);
        backButton.FocusMode = Control.FocusModeEnum.None;
        actionRow.AddChild(backButton);

        // Stays empty until the first submission fills it through RebuildHistory.
        _historyBox = new VBoxContainer();
        _historyBox.AddThemeConstantOverride("separation", 4);
        stack.AddChild(_historyBox);

        var legend = UiKit.Text("GREEN: right slot   ·   AMBER: wrong slot   ·   GREY: not in code",
            UiKit.Dim, 12);
        legend.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(legend);
    }

    private Control BuildClueStrip()
    {
        // Each position holds a char when its clue is recorded and null otherwise; found counts
        // the known ones.
        var clues = DungeonCodeLock.DiscoveredClues(WorldSeed, Slot);
        var parts = new List<string>(DungeonCodeLock.CodeLength);
        int found = 0;
        for (int i = 0; i < DungeonCodeLock.CodeLength; i++)
        {
            if (clues[i] is char known)
            {
                found++;
                parts.Add(DungeonCodeLock.RomanOf(i) + ": " + known);
            }
            else
                parts.Add(DungeonCodeLock.RomanOf(i) + ": ?");
        }

        var panel = new PanelContainer();
        var style = UiKit.GlassPill(0.45f, 6);
        style.ContentMarginLeft = 12f;
        style.ContentMarginRight = 12f;
        style.ContentMarginTop = 6f;
        style.ContentMarginBottom = 6f;
        panel.AddThemeStyleboxOverride("panel", style);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 2);
        panel.AddChild(vbox);

        // With two known positions the hint reads "RECORDED TABLET CLUES (2/…)" with CodeLength as
        // the total; it turns ExactCol only when every position is known.
        var hint = UiKit.Text(found > 0
            ? $"RECORDED TABLET CLUES ({found}/{DungeonCodeLock.CodeLength})"
            : "EXPLORE CHAMBERS & ALCOVES FOR CIPHER TABLETS, OR DEDUCE BELOW",
            found == DungeonCodeLock.CodeLength ? ExactCol : UiKit.Dim, 12);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        vbox.AddChild(hint);

        // Known and unknown positions are joined with wide spacing into one line, e.g. a known 7
        // shows as its numeral label then ": 7", an unknown as ": ?".
        var list = UiKit.Text(string.Join("     ", parts), found > 0 ? AlienCyan : UiKit.Dim, 16);
        list.AddThemeFontOverride("font", UiKit.FontOxanium);
        list.HorizontalAlignment = HorizontalAlignment.Center;
        vbox.AddChild(list);
        return panel;
    }

    /// <summary>
    /// The dim variant, used for CLR and backspace, gets a smaller font, dimmer text and a fainter
    /// border.
    /// </summary>
    private Button MakeKeyButton(string caption, Action onClick, bool dim = false)
    {
        var button = new Button { Text = caption };
        button.CustomMinimumSize = new Vector2(102, 46);
        button.FocusMode = Control.FocusModeEnum.None;
        button.AddThemeFontOverride("font", UiKit.FontOxanium);
        button.AddThemeFontSizeOverride("font_size", UiKit.Px(dim ? 16 : 20));
        button.AddThemeColorOverride("font_color", dim ? UiKit.Dim : UiKit.Ink);
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.09f, 0.13f, 0.9f),
            BorderColor = new Color(_accent.R, _accent.G, _accent.B, dim ? 0.25f : 0.48f),
            CornerRadiusTopLeft = 5,
            CornerRadiusTopRight = 5,
            CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5
        };
        normal.SetBorderWidthAll(1);
        // Hover is copied from normal and pressed from hover, so each state keeps the corner radii
        // and border width and only changes colors.
        var hover = (StyleBoxFlat)normal.Duplicate(false);
        hover.BgColor = new Color(0.11f, 0.18f, 0.23f, 0.96f);
        hover.BorderColor = _accent;
        var pressed = (StyleBoxFlat)hover.Duplicate(false);
        pressed.BgColor = new Color(0.16f, 0.28f, 0.32f, 0.98f);
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.Pressed += onClick;
        return button;
    }

    private void AppendDigit(char digit)
    {
        // Extra digits beyond the code length are ignored rather than replacing existing ones.
        if (_solved || _entry.Count >= DungeonCodeLock.CodeLength)
            return;
        _entry.Add(digit);
        Sfx.PlayFlat(SfxCue.UiClick, -4f);
        RefreshEntry();
    }

    private void DeleteDigit()
    {
        if (_solved || _entry.Count == 0)
            return;
        // Removes only the last digit, like a backspace.
        _entry.RemoveAt(_entry.Count - 1);
        Sfx.PlayFlat(SfxCue.UiClick, -8f);
        RefreshEntry();
    }

    private void ClearEntry()
    {
        if (_solved || _entry.Count == 0)
            return;
        // Clearing an already empty entry returns early, so no click sound plays.
        _entry.Clear();
        Sfx.PlayFlat(SfxCue.UiClick, -8f);
        RefreshEntry();
    }

    /// <summary>
    /// Redraws every slot from _entry: filled slots show their digit in the accent, empty ones a
    /// dash with a faint border, and a solved screen shows all slots in ExactCol.
    /// </summary>
    private void RefreshEntry()
    {
        for (int i = 0; i < DungeonCodeLock.CodeLength; i++)
        {
            bool filled = i < _entry.Count;
            _digitLabels[i].Text = filled ? _entry[i].ToString() : "—";
            _digitLabels[i].AddThemeColorOverride("font_color", _solved ? ExactCol : (filled ? _accent : UiKit.Dim));
            _digitStyles[i].BorderColor = _solved
                ? ExactCol
                : (filled ? _accent : new Color(_accent.R, _accent.G, _accent.B, 0.35f));
        }

        // Submit is enabled only when the entry is exactly full and the code is not yet solved.
        _submitButton.Disabled = _solved || _entry.Count != DungeonCodeLock.CodeLength;
    }

    private void SubmitEntry()
    {
        if (_solved || _entry.Count != DungeonCodeLock.CodeLength)
            return;
        string guess = new string(_entry.ToArray());
        // The secret is recomputed from seed and slot on each submit rather than stored on the
        // screen.
        string secret = DungeonCodeLock.CodeFor(WorldSeed, Slot);
        var result = DungeonCodeLock.EvaluateGuess(secret, guess);
        // Newest goes to the front and the tail is trimmed, so with five stored a new result
        // briefly makes six and the oldest is dropped.
        _history.Insert(0, result);
        if (_history.Count > MaxHistory)
            _history.RemoveAt(_history.Count - 1);
        RebuildHistory();

        if (result.Solved)
        {
            // _solved is set before RefreshEntry so the slots turn green and the submit button
            // disables.
            _solved = true;
            _statusLabel.Text = "CIPHER ACCEPTED — VAULT UNSEALING";
            _statusLabel.AddThemeColorOverride("font_color", ExactCol);
            RefreshEntry();
            Sfx.PlayFlat(SfxCue.CraftDone, 0f);
            // The code is reported before the screen asks to close.
            OnSubmitCode(guess);
            OnClose();
        }
        else
        {
            Sfx.PlayFlat(SfxCue.DryFire, -3f);
            _statusLabel.Text = "CIPHER MISMATCH — ANALYZE FEEDBACK BELOW";
            _statusLabel.AddThemeColorOverride("font_color", SealedCol);
            // A wrong guess clears the entry for the next attempt; its feedback stays in the
            // history rows.
            _entry.Clear();
            RefreshEntry();
        }
    }

    private void RebuildHistory()
    {
        // QueueFree defers deletion to the end of the frame, so old rows are removed after the new
        // ones are added.
        foreach (Node child in _historyBox.GetChildren())
            child.QueueFree();
        foreach (var result in _history)
        {
            var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            row.AddThemeConstantOverride("separation", 10);
            for (int i = 0; i < DungeonCodeLock.CodeLength; i++)
            {
                var hint = result.Hints[i];
                // Exact maps to green with a filled dot, Misplaced to amber with a half dot, and
                // every other hint to grey with a small dot.
                var color = hint == DungeonCodeLock.DigitHint.Exact ? ExactCol
                    : hint == DungeonCodeLock.DigitHint.Misplaced ? MisplacedCol
                    : AbsentCol;
                string glyph = hint == DungeonCodeLock.DigitHint.Exact ? "●"
                    : hint == DungeonCodeLock.DigitHint.Misplaced ? "◐"
                    : "·";
                var cell = new PanelContainer { CustomMinimumSize = new Vector2(56, 30) };
                var cellStyle = new StyleBoxFlat
                {
                    BgColor = new Color(color.R * 0.16f, color.G * 0.16f, color.B * 0.16f, 0.85f),
                    BorderColor = new Color(color.R, color.G, color.B, 0.72f),
                    CornerRadiusTopLeft = 4,
                    CornerRadiusTopRight = 4,
                    CornerRadiusBottomLeft = 4,
                    CornerRadiusBottomRight = 4
                };
                cellStyle.SetBorderWidthAll(1);
                cell.AddThemeStyleboxOverride("panel", cellStyle);
                var label = new Label
                {
                    Text = $"{result.Guess[i]} {glyph}",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.AddThemeFontOverride("font", UiKit.FontOxanium);
                label.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
                label.AddThemeColorOverride("font_color", color);
                cell.AddChild(label);
                row.AddChild(cell);
            }
            _historyBox.AddChild(row);
        }
    }
}
