/*
 * A modal Godot control that lets the player choose how many items to take from a stack. `_Ready`
 * builds the whole tree once: a full-screen dim layer, a centred panel with a title, a readout, a
 * slider flanked by `-`/`+` buttons, and Cancel/Take buttons. The slider holds the chosen amount.
 * The buttons nudge it, its ValueChanged refreshes the readout, and Confirm reads it whenever
 * Take, Enter or pad A fires. `Stack`, `OnConfirm` and `OnCancel` must be set at construction
 * because `_Ready` reads them.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The "how many of this?" dialog - a dim over the whole screen and a small
/// centred panel. A slider with `-`/`+` either side picks the amount to take.
/// </summary>
public sealed partial class SplitDialog : Control
{
    /// <summary>
    /// Only read here, for its count and display name. The dialog never changes the stack itself.
    /// </summary>
    public required ItemStack Stack { get; init; }

    /// <summary>
    /// Called with how many were asked for, always within the slider's range.
    /// </summary>
    public required System.Action<int> OnConfirm { get; init; }
    public required System.Action OnCancel { get; init; }

    /// <summary>Where the slider opens. Clamped into range; zero or less opens
    /// at half the stack.</summary>
    public int Initial { get; init; }

    /// <summary>
    /// Both are assigned in `_Ready`, so `Refresh`, `Nudge` and `Confirm` depend on `_Ready` having
    /// run first.
    /// </summary>
    private Label _reading = null!;
    private HSlider _slider = null!;

    public override void _Ready()
    {
        this.Fill();
        Theme = InventoryTheme.ThemeInventory;

        // The dimmed backdrop covers the whole screen - clicking outside the
        // box is a cancel.
        MouseFilter = MouseFilterEnum.Stop;
        var dim = new ColorRect { Color = new Color(0.03f, 0.04f, 0.05f, 0.55f) }.Fill();
        // Any mouse press that lands on the dim layer, rather than on the panel above it, calls
        // `OnCancel`.
        dim.MouseFilter = MouseFilterEnum.Stop;
        dim.GuiInput += @event =>
        {
            if (@event is InputEventMouseButton { Pressed: true })
                OnCancel();
        };
        AddChild(dim);

        var center = new CenterContainer().Fill();
        // The container fills the screen. Ignoring the mouse lets clicks on its empty area fall
        // through to the dim layer and cancel, while clicks on the panel stay inside the box.
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);
        var panel = InventoryTheme.Frame(16);
        center.AddChild(panel);

        var column = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0) };
        column.AddThemeConstantOverride("separation", 10);
        panel.AddChild(column);

        column.AddChild(InventoryTheme.Text($"Split {Stack.Definition.DisplayName}", InventoryTheme.Ink, "InventoryTitle"));

        _reading = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryReadout");
        if (UiKit.FontHud != null)
            _reading.AddThemeFontOverride("font", UiKit.FontHud);
        _reading.AddThemeFontSizeOverride("font_size", UiKit.Px(17));
        _reading.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(_reading);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var minus = new Button { Text = "−", CustomMinimumSize = new Vector2(36, 30) };
        minus.Pressed += () => Nudge(-1);
        row.AddChild(minus);

        // The range is 1 to count−1, so at least one item stays behind when the count is two or
        // more. For a count of 10 the range is 1..9 and the slider opens at 5, and an Initial of
        // 12 clamps to 9. For a count of 1 both bounds are 1, giving "take 1, leave 0".
        _slider = new HSlider
        {
            MinValue = 1, MaxValue = Mathf.Max(1, Stack.Count - 1), Step = 1,
            Value = Mathf.Clamp(Initial > 0 ? Initial : Stack.Count / 2, 1, Mathf.Max(1, Stack.Count - 1)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 30),
        };
        _slider.ValueChanged += _ => Refresh();
        row.AddChild(_slider);

        var plus = new Button { Text = "+", CustomMinimumSize = new Vector2(36, 30) };
        plus.Pressed += () => Nudge(1);
        row.AddChild(plus);
        column.AddChild(row);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        var cancel = InventoryTheme.Action("Cancel", OnCancel, 34);
        cancel.Alignment = HorizontalAlignment.Center;
        cancel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actions.AddChild(cancel);
        var take = InventoryTheme.Action("Take", Confirm, 34);
        take.Alignment = HorizontalAlignment.Center;
        take.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actions.AddChild(take);
        column.AddChild(actions);

        column.AddChild(InventoryTheme.Text("Enter or A takes it, Esc or B backs out.", InventoryTheme.Faint, "InventoryHint"));

        // The initializer sets Value before ValueChanged is subscribed, so without this call the
        // readout would stay empty until the first change.
        Refresh();
        _slider.GrabFocus();
    }

    public override void _Input(InputEvent @event)
    {
        // Pad A / B mirror Enter / Esc. A on a focused button is left to the
        // button itself.
        if (App.MenuPad.IsPad(@event, JoyButton.B)) { OnCancel(); GetViewport().SetInputAsHandled(); return; }
        if (App.MenuPad.IsPad(@event, JoyButton.A))
        {
            // A button with focus handles A itself. Returning here keeps a press on Cancel from
            // also confirming.
            if (GetViewport().GuiGetFocusOwner() is BaseButton) return;
            Confirm(); GetViewport().SetInputAsHandled(); return;
        }

        // Ignoring echoes keeps a held Enter or Esc from firing more than once.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key) return;
        switch (key.Keycode)
        {
            case Key.Escape: OnCancel(); GetViewport().SetInputAsHandled(); return;
            case Key.Enter or Key.KpEnter: Confirm(); GetViewport().SetInputAsHandled(); return;
        }
    }

    private void Nudge(int by)
    {
        // Setting Value raises ValueChanged, which refreshes the readout. At the maximum of 9, a
        // `+` press clamps back to 9.
        _slider.Value = Mathf.Clamp((int)_slider.Value + by, (int)_slider.MinValue, (int)_slider.MaxValue);
    }

    private void Confirm() => OnConfirm((int)_slider.Value);

    private void Refresh()
    {
        int taken = (int)_slider.Value;
        // With a count of 10 and a slider value of 3, this shows "take 3 · leave 7".
        _reading.Text = $"take {taken}   ·   leave {Stack.Count - taken}";
    }
}
