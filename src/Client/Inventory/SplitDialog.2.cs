namespace Zalteno.Core.Client.Inventory;

using Godot;
using Zalteno.Core.Items;

// Asks how many to take off a stack. While it is open, Escape and Enter are answered
// here before anything else in the tree sees them.
public sealed partial class SplitDialog : Control {
    public required ItemStack Stack { get; init; }
    public required Action<int> OnConfirm { get; init; }
    public required Action OnCancel { get; init; }

    // Seeds the slider; zero or less starts it at half the stack.
    public int Initial { get; init; }

    Label _reading;
    HSlider _slider;

    public override void _Ready() {
        UiKit.Fill(this);
        Theme = InventoryTheme.ThemeInventory;
        // Stops mouse input here so the inventory below cannot be clicked while the dialog is
        // open.
        MouseFilter = MouseFilterEnum.Stop;

        // Dims the inventory hard enough that the dialog is the only thing in view.
        var dim = UiKit.Fill(new ColorRect { Color = new Color(0.03f, 0.04f, 0.05f, 0.55f) });
        dim.MouseFilter = MouseFilterEnum.Stop;
        // A press anywhere on the dimmed area outside the panel backs out, the same as Cancel.
        dim.GuiInput += @event => { if (@event is InputEventMouseButton { Pressed: true }) OnCancel(); };
        AddChild(dim);

        var center = UiKit.Fill(new CenterContainer());
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);

        // The inventory theme is the whole look - PanelContainer's default boxes are grey.
        var panel = InventoryTheme.Frame();
        center.AddChild(panel);

        var column = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0) };
        column.AddThemeConstantOverride("separation", 10);
        panel.AddChild(column);

        column.AddChild(InventoryTheme.Text("Split " + Stack.Definition.DisplayName, InventoryTheme.Ink, "InventoryTitle"));
        _reading = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryReadout");
        if (UiKit.FontHud != null) _reading.AddThemeFontOverride("font", UiKit.FontHud);
        _reading.AddThemeFontSizeOverride("font_size", 17);
        _reading.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(_reading);

        // `−`/`+` turn one at a time.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var down = new Button { Text = "−", CustomMinimumSize = new Vector2(36, 30) };
        down.Pressed += () => Nudge(-1);
        row.AddChild(down);

        // The range is 1 to Count - 1, so a split always leaves at least one behind; a stack of
        // one still gets a max of 1, so the slider stays valid.
        _slider = new HSlider {
            MinValue = 1,
            MaxValue = Mathf.Max(1, Stack.Count - 1),
            Step = 1,
            Value = Mathf.Clamp(Initial > 0 ? Initial : Stack.Count / 2, 1, Mathf.Max(1, Stack.Count - 1)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 30),
        };
        _slider.ValueChanged += _ => Refresh();
        row.AddChild(_slider);

        var up = new Button { Text = "+", CustomMinimumSize = new Vector2(36, 30) };
        up.Pressed += () => Nudge(1);
        row.AddChild(up);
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

        column.AddChild(InventoryTheme.Text("Enter takes it, Esc backs out.", InventoryTheme.Faint, "InventoryHint"));

        // Fills the readout once, since setting Value in the initializer ran before the handler
        // was attached.
        Refresh();
        // Takes focus so keyboard input is aimed at the dialog.
        GrabFocus();
    }

    // Handled in `_Input` and marked as handled, so the view underneath never sees the
    // Escape or Enter that closes the dialog.
    public override void _Input(InputEvent @event) {
        // Echo is skipped so holding Enter or Escape down acts only once.
        if (@event is not InputEventKey { Pressed: true, Echo: false } key) return;
        switch (key.Keycode) {
        case Key.Escape:
            OnCancel();
            GetViewport().SetInputAsHandled();
            break;
        case Key.Enter or Key.KpEnter:
            Confirm();
            GetViewport().SetInputAsHandled();
            break;
        }
    }

    /// <summary>
    /// Clamps before assigning so the buttons stop at the ends rather than relying on the slider to
    /// reject values.
    /// </summary>
    void Nudge(int by) => _slider.Value = Mathf.Clamp((int)_slider.Value + by, (int)_slider.MinValue, (int)_slider.MaxValue);
    void Confirm() => OnConfirm((int)_slider.Value);

    void Refresh() {
        int take = (int)_slider.Value;
        // Reads the slider again on every change, so take plus leave always equals the stack
        // count.
        _reading.Text = $"take {take}   ·   leave {Stack.Count - take}";
    }
}
