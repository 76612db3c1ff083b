/*
 * Builds a small heads-up panel for the inventory's selected stack and keeps it current: name and
 * icon, either a count-and-weight line or a condition percentage with a bar, an ammo row for
 * firearms, and total carried weight against the carry limit. The constructor builds the node tree
 * once and keeps references to the parts that change. Each frame, _Process reads the inventory,
 * compares a snapshot with the cached _last* values, and calls Refresh only when something moved
 * past its tolerance. Setting Inventory refreshes at once. Refresh pushes values into the labels
 * and the two nested drawing controls, and ShowAmmo grows or shrinks the panel when the ammo row
 * appears or disappears.
 */
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Small equipped item widget anchored to the bottom-right corner: shows the
/// selected item, its ammo when it is a firearm, and the carried weight.
/// </summary>
public sealed partial class EquippedView : Control
{
    /// <summary>
    /// Panel height without the ammo row; ShowAmmo adds AmmoRowHeight when the row is shown, giving
    /// 190.
    /// </summary>
    const float BaseHeight = 168f;
    const float AmmoRowHeight = 22f;
    const float BottomEdge = -16f;

    readonly Label _itemNameLabel;
    readonly Label _itemMetaLabel;
    readonly TextureRect _iconRect;
    readonly ConditionBar _conditionBar;
    readonly Label _weightValueLabel;
    readonly WeightTrack _weightTrack;
    readonly HBoxContainer _ammoRow;
    readonly Label _ammoValueLabel;
    /// <summary>
    /// Null until assigned; Refresh and _Process also treat a freed Godot object as absent by
    /// checking IsInstanceValid.
    /// </summary>
    PlayerInventory? _inventory;
    /// <summary>
    /// Part of the change-detection snapshot that _Process compares against, together with the
    /// _last* fields below.
    /// </summary>
    string? _lastItemId;

    public PlayerInventory? Inventory
    {
        get => _inventory;
        set
        {
            // Refresh runs immediately, but the _last* snapshot is not updated here, so the next
            // _Process may refresh once more if the live values differ from the snapshot.
            _inventory = value;
            Refresh();
        }
    }

    /// <summary>
    /// These start at -1 so the first comparison in _Process counts as a change unless the live
    /// values also happen to be -1.
    /// </summary>
    int _lastSelected = -1;
    int _lastCount = -1;
    float _lastCondition = -1f;
    float _lastWeight = -1f;
    string _lastAmmo = string.Empty;

    public EquippedView()
    {
        // Ignore lets mouse events pass through to whatever lies under the panel; every control
        // created in this constructor is set the same way.
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = InventoryTheme.ThemeInventory;
        // Sized before any children exist, so the panel starts at the height without the ammo row,
        // matching that row's hidden initial state.
        SetPanelHeight(BaseHeight);

        var root = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        root.Fill();
        var panelStyle = InventoryTheme.Box(
            new Color(0.08f, 0.09f, 0.11f, 0.88f),
            new Color(0.24f, 0.27f, 0.32f, 0.70f), 1, 4);
        panelStyle.ContentMarginLeft = 10f;
        panelStyle.ContentMarginRight = 10f;
        panelStyle.ContentMarginTop = 8f;
        panelStyle.ContentMarginBottom = 8f;
        root.AddThemeStyleboxOverride("panel", panelStyle);
        AddChild(root);

        var vbox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        vbox.AddThemeConstantOverride("separation", 6);
        vbox.Fill();
        root.AddChild(vbox);

        var header = new Label
        {
            Text = "EQUIPPED",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedHeader",
        };
        // The bold font is applied only when it is loaded; otherwise the label keeps the theme's
        // font.
        if (UiKit.FontUiBold != null) header.AddThemeFontOverride("font", UiKit.FontUiBold);
        header.AddThemeFontSizeOverride("font_size", 15);
        header.AddThemeColorOverride("font_color", new Color(0.58f, 0.62f, 0.68f));
        vbox.AddChild(header);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        vbox.AddChild(row);

        var iconFrame = new PanelContainer
        {
            CustomMinimumSize = new Vector2(38, 38),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        iconFrame.AddThemeStyleboxOverride("panel", InventoryTheme.Box(
            new Color(0.12f, 0.14f, 0.17f, 0.95f),
            new Color(0.22f, 0.25f, 0.30f, 0.85f), 1, 4));
        row.AddChild(iconFrame);
        _iconRect = new TextureRect
        {
            CustomMinimumSize = new Vector2(30, 30),
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var iconCenter = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        iconCenter.Fill();
        iconCenter.AddChild(_iconRect);
        iconFrame.AddChild(iconCenter);

        var textCol = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        textCol.AddThemeConstantOverride("separation", 2);
        row.AddChild(textCol);

        _itemNameLabel = new Label
        {
            Text = "Empty",
            MouseFilter = MouseFilterEnum.Ignore,
            ClipText = true,
            ThemeTypeVariation = "EquippedName",
        };
        if (UiKit.FontUiBold != null) _itemNameLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _itemNameLabel.AddThemeFontSizeOverride("font_size", 17);
        _itemNameLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        textCol.AddChild(_itemNameLabel);

        _itemMetaLabel = new Label
        {
            Text = "Unarmed",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedMeta",
        };
        if (UiKit.FontUiMedium != null) _itemMetaLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
        _itemMetaLabel.AddThemeFontSizeOverride("font_size", 15);
        _itemMetaLabel.AddThemeColorOverride("font_color", new Color(0.65f, 0.69f, 0.75f));
        textCol.AddChild(_itemMetaLabel);

        // Hidden until Refresh finds a stack whose MaxStack is 1 or less.
        _conditionBar = new ConditionBar
        {
            CustomMinimumSize = new Vector2(0, 4),
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        textCol.AddChild(_conditionBar);

        // Hidden at start; ShowAmmo toggles it and resizes the panel to match.
        _ammoRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        vbox.AddChild(_ammoRow);

        var ammoHeader = new Label
        {
            Text = "AMMO",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedHeader",
        };
        if (UiKit.FontUiBold != null) ammoHeader.AddThemeFontOverride("font", UiKit.FontUiBold);
        ammoHeader.AddThemeFontSizeOverride("font_size", 15);
        ammoHeader.AddThemeColorOverride("font_color", new Color(0.58f, 0.62f, 0.68f));
        _ammoRow.AddChild(ammoHeader);
        // This expanding spacer pushes the value label to the right edge of the row.
        _ammoRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        _ammoValueLabel = new Label
        {
            Text = "--  |  0",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            ThemeTypeVariation = "EquippedMeta",
        };
        if (UiKit.FontUiBold != null) _ammoValueLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _ammoValueLabel.AddThemeFontSizeOverride("font_size", 17);
        _ammoValueLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        _ammoRow.AddChild(_ammoValueLabel);

        vbox.AddChild(new ColorRect
        {
            CustomMinimumSize = new Vector2(0, 1),
            Color = new Color(0.20f, 0.23f, 0.28f, 0.70f),
            MouseFilter = MouseFilterEnum.Ignore,
        });

        var weightRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        vbox.AddChild(weightRow);
        var weightHeader = new Label
        {
            Text = "WEIGHT",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedHeader",
        };
        if (UiKit.FontUiBold != null) weightHeader.AddThemeFontOverride("font", UiKit.FontUiBold);
        weightHeader.AddThemeFontSizeOverride("font_size", 15);
        weightHeader.AddThemeColorOverride("font_color", new Color(0.58f, 0.62f, 0.68f));
        weightRow.AddChild(weightHeader);
        weightRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // The initial text matches what Refresh writes when there is no inventory.
        _weightValueLabel = new Label
        {
            Text = "0.0 / 25 kg",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            ThemeTypeVariation = "EquippedMeta",
        };
        if (UiKit.FontUiBold != null) _weightValueLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _weightValueLabel.AddThemeFontSizeOverride("font_size", 16);
        _weightValueLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        weightRow.AddChild(_weightValueLabel);

        _weightTrack = new WeightTrack
        {
            CustomMinimumSize = new Vector2(0, 6),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        vbox.AddChild(_weightTrack);
    }

    public override void _Process(double delta)
    {
        // Skips the frame when no inventory is set or it has been freed; the widget keeps whatever
        // it last showed.
        if (_inventory == null || !GodotObject.IsInstanceValid(_inventory)) return;
        var stack = _inventory.SelectedStack;
        int selected = _inventory.Selected;
        string? id = stack?.ItemId;
        int count = stack?.Count ?? 0;
        float cond = stack?.Condition ?? 0f;
        float weight = _inventory.TotalWeight;
        // Computed every frame because the carried-ammo count depends on the whole inventory, not
        // only the selected stack, so picking up rounds changes it without changing the selection.
        string ammo = AmmoText(stack);
        // Condition changes under 0.01 and weight changes under 0.05 kg are ignored, so small
        // drifts do not rebuild the text. For example, weight moving from 12.30 to 12.34 does not
        // refresh, but 12.30 to 12.36 does.
        if (selected != _lastSelected || id != _lastItemId || count != _lastCount
            || Mathf.Abs(cond - _lastCondition) > 0.01f
            || Mathf.Abs(weight - _lastWeight) > 0.05f
            || ammo != _lastAmmo)
        {
            _lastSelected = selected;
            _lastItemId = id;
            _lastCount = count;
            _lastCondition = cond;
            _lastWeight = weight;
            _lastAmmo = ammo;
            Refresh();
        }
    }

    /// <summary>
    /// Returns an empty string when there is no inventory, the stack is missing or empty, or the
    /// item is not a firearm; ShowAmmo treats an empty string as "hide the row". Example: 7 loaded,
    /// capacity 12 and 30 of the ammo item carried gives "7 / 12  |  30". A Loaded of -1 shows "--"
    /// in place of the first number.
    /// </summary>
    string AmmoText(ItemStack? stack)
    {
        if (_inventory == null || stack == null || stack.IsEmpty) return string.Empty;
        var spec = stack.Definition.Firearm;
        if (spec == null) return string.Empty;
        string loaded = stack.Loaded == -1 ? "--" : stack.Loaded.ToString();
        return $"{loaded} / {spec.Capacity}  |  {_inventory.CountOf(spec.AmmoItem)}";
    }

    /// <summary>
    /// Position and size are passed together: width 180, 20 in from the right, and a vertical
    /// offset of BottomEdge - height. That gives -184 for 168 and -206 for 190, so the offset moves
    /// by exactly as much as the height changes.
    /// </summary>
    void SetPanelHeight(float height) =>
        this.AnchorBottomRight(new Vector2(-20, BottomEdge - height), new Vector2(180, height));

    void Refresh()
    {
        // Resets every display element to the constructor's initial text and state, and hides the
        // ammo row.
        if (_inventory == null || !GodotObject.IsInstanceValid(_inventory))
        {
            _itemNameLabel.Text = "Empty";
            _itemMetaLabel.Text = "Unarmed";
            _iconRect.Texture = null;
            _conditionBar.Visible = false;
            _weightValueLabel.Text = "0.0 / 25 kg";
            _weightTrack.Fraction = 0f;
            _weightTrack.Overloaded = false;
            ShowAmmo(string.Empty, false);
            return;
        }
        var stack = _inventory.SelectedStack;
        string ammo = AmmoText(stack);
        // The ammo text is drawn in the Bad colour when the selected firearm has zero
        // RoundsLoaded.
        ShowAmmo(ammo, stack != null && stack.Definition.Firearm != null && stack.RoundsLoaded == 0);

        if (stack != null && !stack.IsEmpty)
        {
            _itemNameLabel.Text = stack.Definition.DisplayName;
            _iconRect.Texture = ItemIcons.For(stack.Definition);
            // Stackable items show how many are carried; single items show
            // their condition.
            if (stack.Definition.MaxStack > 1)
            {
                // A stack with Count 3 and Weight 1.5 shows "x3  (1.5 kg)"; F1 keeps one decimal
                // place.
                _itemMetaLabel.Text = $"x{stack.Count}  ({stack.Weight:F1} kg)";
                _conditionBar.Visible = false;
            }
            else
            {
                _conditionBar.Visible = true;
                _conditionBar.Fraction = stack.Condition;
                // Condition is a 0–1 fraction here: 0.876 rounds to 88 and shows "88% condition".
                int pct = Mathf.RoundToInt(stack.Condition * 100);
                _itemMetaLabel.Text = $"{pct}% condition";
            }
        }
        else
        {
            _itemNameLabel.Text = "Empty Hand";
            _itemMetaLabel.Text = "Unarmed";
            _iconRect.Texture = null;
            _conditionBar.Visible = false;
        }

        float current = _inventory.TotalWeight;
        float limit = _inventory.CarryLimit;
        // A limit of 0 or below gives a fraction of 0 instead of dividing. Example: 12.34 of 25
        // shows "12.3 / 25 kg" with a fraction of about 0.49. The fraction can exceed 1, and
        // WeightTrack clamps it for the fill width.
        float fraction = limit > 0f ? current / limit : 0f;
        _weightValueLabel.Text = $"{current:F1} / {limit:F0} kg";
        _weightTrack.Fraction = fraction;
        // Overloaded is read from the inventory itself, not derived here from current and limit.
        _weightTrack.Overloaded = _inventory.Overloaded;
        // Highlighted when over the carry limit.
        _weightValueLabel.AddThemeColorOverride("font_color",
            _inventory.Overloaded ? InventoryTheme.Bad : UiKit.Ink);
        // Fraction and Overloaded are plain properties that do not redraw on their own, so a
        // redraw is requested so that _Draw picks up the new values.
        _conditionBar.QueueRedraw();
        _weightTrack.QueueRedraw();
    }

    void ShowAmmo(string text, bool empty)
    {
        // Empty text means the row is hidden; the label keeps its last text while hidden.
        bool show = text.Length > 0;
        if (show)
        {
            _ammoValueLabel.Text = text;
            _ammoValueLabel.AddThemeColorOverride("font_color",
                empty ? InventoryTheme.Bad : UiKit.Ink);
        }
        // The panel is resized only when visibility actually changes, not on every refresh.
        if (show != _ammoRow.Visible)
        {
            _ammoRow.Visible = show;
            SetPanelHeight(show ? BaseHeight + AmmoRowHeight : BaseHeight);
        }
    }

    /// <summary>Thin condition gauge: dark track with a coloured fill.</summary>
    sealed partial class ConditionBar : Control
    {
        /// <summary>
        /// Defaults to 1, a full bar; the fill width clamps it to 0–1.
        /// </summary>
        public float Fraction { get; set; } = 1f;

        public override void _Draw()
        {
            var size = Size;
            // Skips drawing while the control has no area, for example before layout gives it a
            // size.
            if (size.X <= 0f || size.Y <= 0f)
            {
                return;
            }
            DrawRect(new Rect2(Vector2.Zero, size), new Color(0.12f, 0.14f, 0.16f, 0.9f));
            // The fill is inset by 1 pixel on each side: at a width of 100 and Fraction 0.5 it is
            // 49 pixels wide.
            float fillWidth = (size.X - 2f) * Mathf.Clamp(Fraction, 0f, 1f);
            var color = InventoryTheme.Gauge(Fraction);
            DrawRect(new Rect2(1f, 1f, fillWidth, size.Y - 2f), color);
        }
    }

    /// <summary>Reads the carried load at a glance: the current fraction of the
    /// carry limit fills left-to-right, re-coloured when overloaded.</summary>
    sealed partial class WeightTrack : Control
    {
        /// <summary>
        /// Set by Refresh to current weight divided by carry limit, so it can be above 1.
        /// </summary>
        public float Fraction { get; set; }
        public bool Overloaded { get; set; }

        public override void _Draw()
        {
            var size = Size;
            if (size.X <= 0f || size.Y <= 0f)
            {
                return;
            }
            DrawRect(new Rect2(Vector2.Zero, size), new Color(0.10f, 0.12f, 0.14f, 0.95f));
            // A second, unfilled rectangle with a line width of 1 draws the outline over the
            // background.
            DrawRect(new Rect2(Vector2.Zero, size), new Color(0.22f, 0.25f, 0.30f, 0.75f), false, 1f);
            float fraction = Mathf.Clamp(Fraction, 0f, 1f);
            float fillWidth = (size.X - 2f) * fraction;
            // When overloaded the fill uses Bad; otherwise it uses Gauge of 1 - Fraction * 0.5, so
            // an empty load maps to 1.0, a full limit to 0.5, and a fraction of 0.4 to 0.8.
            var color = Overloaded ? InventoryTheme.Bad : InventoryTheme.Gauge(1f - Fraction * 0.5f);
            DrawRect(new Rect2(1f, 1f, fillWidth, size.Y - 2f), color);
        }
    }
}
