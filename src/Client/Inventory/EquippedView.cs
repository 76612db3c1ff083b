/*
 * Builds a bottom-right HUD panel in code that shows the selected inventory stack, an optional
 * extra row for ammo or a tool mode, and a carry-load bar. Each frame `_Process` resizes the panel
 * and samples the selection, count, condition, total weight and the two derived row strings. It
 * calls `Refresh` only when one of these has moved past a small tolerance. `Refresh` then rewrites
 * every label, the icon and both bars from the inventory, and assigning `Inventory` refreshes at
 * once. `AmmoText` and `MiningModeText` feed both the change check and the extra row. Two nested
 * controls draw their bars from a `Fraction` value that is set before a redraw is queued.
 */
using System.ComponentModel;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Always-on "EQUIPPED" panel shown in the bottom-right corner of the HUD.
/// Displays the currently held item's name, item icon, condition,
/// and a carry-weight bar so the player always knows what they have equipped.
/// </summary>
public sealed partial class EquippedView : Control
{
    /// <summary>
    /// Assigning stores the reference and refreshes at once, so the panel updates without waiting
    /// for the per-frame change check; null puts the panel back into its "Empty"/"Unarmed"
    /// placeholder state.
    /// </summary>
    public PlayerInventory Inventory
    {
        get => _inventory;
        set
        {
            _inventory = value;
            Refresh();
        }
    }

    /// <summary>
    /// Minimum panel size. `_Process` adds `AmmoRowHeight` while the extra row is visible and then
    /// takes the larger of this and the panel's own minimum size.
    /// </summary>
    private const float BaseHeight = 168f;
    private const float BaseWidth = 180f;
    /// <summary>
    /// Offsets from the bottom-right corner used by `FitToContent`; the top edge is placed at
    /// `BottomEdge` minus the height, so a 168-high panel starts at -184.
    /// </summary>
    private const float RightEdge = -20f;
    private const float AmmoRowHeight = 22f;
    private const float BottomEdge = -16f;
    private readonly Label _itemNameLabel;
    private readonly Label _itemMetaLabel;
    private readonly TextureRect _iconRect;
    private readonly ConditionBar _conditionBar;
    private readonly Label _weightValueLabel;
    private readonly WeightTrack _weightTrack;
    private readonly HBoxContainer _ammoRow;
    private readonly Label _ammoTitleLabel;
    private readonly Label _ammoValueLabel;
    private readonly PanelContainer _panel;
    /// <summary>
    /// Last size handed to `AnchorBottomRight`, so `FitToContent` can skip re-anchoring when
    /// nothing changed; it starts as the zero vector, so the constructor's first call always
    /// applies.
    /// </summary>
    private Vector2 _fitted;
    private PlayerInventory _inventory;
    /// <summary>
    /// Snapshot of what the last frame-triggered refresh saw. For an empty hand the sampled count
    /// is 0, which differs from the -1 start value, so the first frame with a valid inventory
    /// always refreshes.
    /// </summary>
    private string _lastItemId;
    private int _lastSelected = -1;
    private int _lastCount = -1;
    private float _lastCondition = -1f;
    private float _lastWeight = -1f;
    private string _lastAmmo = string.Empty;
    private string _lastMiningMode = string.Empty;

    public EquippedView()
    {
        // Every node in the tree is set to ignore the mouse, so the HUD lets clicks pass through
        // to whatever is underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = InventoryTheme.ThemeInventory;
        // Anchors at base size immediately, so the control has a placement before the first
        // `_Process` runs.
        FitToContent(new Vector2(BaseWidth, BaseHeight));

        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        panel.Fill();
        // Kept so `_Process` can read the panel's combined minimum size every frame.
        _panel = panel;
        // Telemetry readout: a chamfered holo slab.
        HoloBox panelChrome = HoloStyle.OcularPanel(HoloBox.Chamfer.TopLeft);
        panelChrome.ContentMarginLeft = 10f;
        panelChrome.ContentMarginRight = 10f;
        panel.AddThemeStyleboxOverride("panel", panelChrome);
        AddChild(panel);

        // Despite its name this is a vertical stack. It holds the header, the content row, the
        // ammo row, the divider, the weight row and the weight track, in that order and 6 px
        // apart.
        var margin = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("separation", 6);
        margin.Fill();
        panel.AddChild(margin);

        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.AddChild(header);

        var headerLabel = new Label
        {
            Text = "EQUIPPED",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedHeader"
        };
        // Font overrides are applied only when the font loaded; otherwise the theme font stays in
        // effect.
        if (UiKit.FontUiBold != null)
            headerLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        headerLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
        headerLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        header.AddChild(headerLabel);

        // Expanding spacer that pushes the player label to the right edge of the header.
        header.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });

        var playerLabel = new Label
        {
            Text = "TAC // SEC-R",
            MouseFilter = MouseFilterEnum.Ignore
        };
        if (UiKit.FontUiBold != null)
            playerLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        playerLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(10));
        playerLabel.AddThemeColorOverride("font_color", HoloStyle.Edge);
        header.AddChild(playerLabel);

        // Icon box on the left; the name, meta and condition stack on the right takes the
        // remaining width.
        var content = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);

        var iconPanel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(38, 38),
            MouseFilter = MouseFilterEnum.Ignore
        };
        HoloBox iconChrome = HoloStyle.Inset();
        iconPanel.AddThemeStyleboxOverride("panel", iconChrome);
        content.AddChild(iconPanel);

        // `KeepAspectCentered` with `IgnoreSize` scales a texture of any size into the 30x30 slot
        // without letting it enlarge the box.
        _iconRect = new TextureRect
        {
            CustomMinimumSize = new Vector2(30, 30),
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = MouseFilterEnum.Ignore
        };
        var iconCenter = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        iconCenter.Fill();
        iconCenter.AddChild(_iconRect);
        iconPanel.AddChild(iconCenter);

        var stack = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        stack.AddThemeConstantOverride("separation", 2);
        content.AddChild(stack);

        // `ClipText` keeps long item names from raising the panel's minimum width, which
        // `_Process` would otherwise turn into a wider panel.
        _itemNameLabel = new Label
        {
            Text = "Empty",
            MouseFilter = MouseFilterEnum.Ignore,
            ClipText = true,
            ThemeTypeVariation = "EquippedName"
        };
        if (UiKit.FontUiBold != null)
            _itemNameLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _itemNameLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(17));
        _itemNameLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        stack.AddChild(_itemNameLabel);

        _itemMetaLabel = new Label
        {
            Text = "Unarmed",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedMeta"
        };
        if (UiKit.FontUiMedium != null)
            _itemMetaLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
        _itemMetaLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(15));
        // `Refresh` removes this colour override in every branch except BROKEN, so this tint lasts
        // only until the first refresh.
        _itemMetaLabel.AddThemeColorOverride("font_color", new Color(0.66f, 0.78f, 0.8f, 1f));
        stack.AddChild(_itemMetaLabel);

        // Stays hidden until a stack whose `MaxStack` is 1 or less is selected.
        _conditionBar = new ConditionBar
        {
            CustomMinimumSize = new Vector2(0, 4),
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        stack.AddChild(_conditionBar);

        // Hidden until `ShowAmmo` receives non-empty text; its visibility also decides the panel's
        // height in `_Process`.
        _ammoRow = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        margin.AddChild(_ammoRow);

        _ammoTitleLabel = new Label
        {
            Text = "AMMO",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedHeader"
        };
        if (UiKit.FontUiBold != null)
            _ammoTitleLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _ammoTitleLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(15));
        _ammoTitleLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        _ammoRow.AddChild(_ammoTitleLabel);

        _ammoRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });

        _ammoValueLabel = new Label
        {
            Text = "--  |  0",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            ThemeTypeVariation = "EquippedMeta"
        };
        // The bold face is set first, and the numeric face replaces it when loaded, because a
        // second override under the same name wins.
        if (UiKit.FontUiBold != null)
            _ammoValueLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        // Ammo is the one number here that moves under the player's hand, so it
        // sits on the numeric face.
        if (HoloStyle.FontNumeric != null)
            _ammoValueLabel.AddThemeFontOverride("font", HoloStyle.FontNumeric);
        _ammoValueLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(17));
        _ammoValueLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        HoloStyle.Halo(_ammoValueLabel);
        _ammoRow.AddChild(_ammoValueLabel);

        var divider = new ColorRect
        {
            CustomMinimumSize = new Vector2(0, 1),
            Color = HoloStyle.Edge,
            MouseFilter = MouseFilterEnum.Ignore
        };
        margin.AddChild(divider);

        var weightRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.AddChild(weightRow);

        var weightLabel = new Label
        {
            Text = "LOAD",
            MouseFilter = MouseFilterEnum.Ignore,
            ThemeTypeVariation = "EquippedHeader"
        };
        if (UiKit.FontUiBold != null)
            weightLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        weightLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(15));
        weightLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        weightRow.AddChild(weightLabel);

        var rowSpacer = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        weightRow.AddChild(rowSpacer);

        // Placeholder text that matches what `Refresh` writes when there is no valid inventory.
        _weightValueLabel = new Label
        {
            Text = "0.0 / 25 kg",
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            ThemeTypeVariation = "EquippedMeta"
        };
        if (UiKit.FontUiBold != null)
            _weightValueLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
        _weightValueLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(16));
        _weightValueLabel.AddThemeColorOverride("font_color", UiKit.Ink);
        weightRow.AddChild(_weightValueLabel);

        _weightTrack = new WeightTrack
        {
            CustomMinimumSize = new Vector2(0, 6),
            MouseFilter = MouseFilterEnum.Ignore
        };
        margin.AddChild(_weightTrack);
    }

    public override void _Process(double delta)
    {
        // The panel grows a row when ammo is showing, so the fit-to-content
        // size is reapplied every frame rather than set once.
        float height = _ammoRow.Visible ? BaseHeight + AmmoRowHeight : BaseHeight;
        // The component-wise `Max` with the ceiled minimum size lets content larger than the base
        // size win. This runs before the inventory check, so the panel is resized even with no
        // inventory.
        FitToContent(new Vector2(BaseWidth, height).Max(_panel.GetCombinedMinimumSize().Ceil()));

        // A reference to a freed inventory is treated like none, and no sampling or refresh
        // happens.
        if (_inventory == null || !GodotObject.IsInstanceValid(_inventory))
            return;

        ItemStack selectedStack = _inventory.SelectedStack;
        int selected = _inventory.Selected;
        // A null selection samples as a null id, a count of zero and a condition of zero.
        string itemId = selectedStack?.ItemId;
        int count = selectedStack?.Count ?? 0;
        float condition = selectedStack?.Condition ?? 0f;
        float weight = _inventory.TotalWeight;
        // The derived strings take part in the comparison, so changes that leave the stack alone
        // still trigger a refresh. Examples are a new fire mode, a new reserve count, a build or
        // mining mode switch, or a moved paint aim.
        string ammo = AmmoText(selectedStack);
        string miningMode = MiningModeText(selectedStack);

        // The tolerances filter small drift, and because the cache only updates on a refresh,
        // drift accumulates. For example, condition going 0.500 → 0.506 does not refresh, but the
        // next step to 0.512 differs by 0.012 from the stored 0.500 and does.
        bool dirty = selected != _lastSelected
            || itemId != _lastItemId
            || count != _lastCount
            || Mathf.Abs(condition - _lastCondition) > 0.01f
            || Mathf.Abs(weight - _lastWeight) > 0.05f
            || ammo != _lastAmmo
            || miningMode != _lastMiningMode;

        if (dirty)
        {
            // The cache is stored before `Refresh`, which re-reads the inventory itself rather
            // than using these values.
            _lastSelected = selected;
            _lastItemId = itemId;
            _lastCount = count;
            _lastCondition = condition;
            _lastWeight = weight;
            _lastAmmo = ammo;
            _lastMiningMode = miningMode;
            Refresh();
        }
    }

    /// <summary>
    /// `loaded / capacity | reserve` while a gun is in the hand (`--` when the
    /// loaded count is unknown), plus the fire mode for guns with several; empty
    /// for anything that is not a firearm at all (so the row hides).
    /// </summary>
    private string AmmoText(ItemStack stack)
    {
        // An empty result hides the row, or lets the mode text take it.
        if (_inventory == null || stack == null || stack.IsEmpty) return string.Empty;
        FirearmSpec firearm = stack.Definition.Firearm;
        if (firearm == null) return string.Empty;

        // With `Loaded` 7, `Capacity` 30 and 45 rounds of the ammo item in the inventory, the text
        // is "7 / 30  |  45".
        string loaded = stack.Loaded == -1 ? "--" : stack.Loaded.ToString();
        string text = $"{loaded} / {firearm.Capacity}  |  {_inventory.CountOf(firearm.AmmoItem)}";
        // The fire mode is appended only for guns with more than one mode and only when the
        // inventory's parent is a `PlayerController`.
        if (firearm.Modes.Length > 1 && _inventory.GetParent() is PlayerController body)
            text += "  |  " + body.CurrentFireMode.ToString().ToUpperInvariant();

        return text;
    }

    /// <summary>
    /// Hammer angle, snap point and grid; the paint aim for paint tools; fuel in
    /// the can; the strike hint for matches; or the mining mode. Empty for tools
    /// without a mode.
    /// </summary>
    private string MiningModeText(ItemStack stack)
    {
        // Every tool line needs the inventory's parent to be a `PlayerController`; without one
        // this always returns empty.
        if (_inventory == null || stack == null || stack.IsEmpty
            || _inventory.GetParent() is not PlayerController body)
            return string.Empty;

        // The branches are tried in order: hammer, paint tool, fuel can, matches, then a "mining"
        // tag. The first match wins.
        if (stack.Definition.IsHammer)
        {
            string angle = body.BuildMode == BuildMode.Simple ? "SIMPLE 45°" : "ADV 22.5°";
            // With no plan id, or one the item database does not know, the hammer only shows
            // repair plus the angle.
            if (body.BuildPlanId.Length == 0 || !ItemDatabase.Has(body.BuildPlanId))
                return $"REPAIR · {angle}  [B]";

            // The static free-place modifier overrides the snap point. Otherwise the label comes
            // from the plan's definition and the current snap index.
            string point = PlayerController.BuildFreePlaceModifier
                ? "FREE"
                : BuildSnap.SnapPointLabel(ItemDatabase.Get(body.BuildPlanId), body.BuildSnapPointIndex);
            string grid = body.BuildGridEnabled ? "GRID" : "NO GRID";
            return $"{angle} [B] · {point} [R] · {grid} [H]";
        }

        if (stack.Definition.IsPaintTool)
            return PaintModeText(body);

        if (stack.ItemId == "fuel_can")
        {
            // Condition is read as the fill fraction of a 20 L can, so 0.5 shows "10 / 20 L",
            // rounded to whole litres.
            float liters = stack.Condition * 20f;
            return $"{liters:0} / {20f:0} L  HOLD TO POUR";
        }

        if (stack.ItemId == "matches")
            return "CLICK TO STRIKE";

        // Scans the definition's tags for the literal "mining"; the first hit returns the player's
        // mining mode.
        foreach (string tag in stack.Definition.Tags)
        {
            if (tag == "mining")
                return body.MiningMode.ToString().ToUpperInvariant() + "  [B]";
        }

        return string.Empty;
    }

    /// Colour in hand → what is under the aim, what LMB strips/applies, net m².
    private static string PaintModeText(PlayerController body)
    {
        // Without a paint aim, only a prompt is shown, naming wallpaper or colours depending on
        // the roller in hand.
        if (!body.TryGetPaintAim(out PaintAim aim))
            return body.HoldingWallpaperRoller ? "WALLPAPER [RMB]" : "COLOURS [RMB]";
        if (aim.Material == PaintMaterial.None)
            return "TAKES NO PAINT";

        // Two-faced surface classes name the specific slot; others name the whole class.
        string surface = PaintSurface.IsTwoFaced(aim.Class)
            ? PaintSurface.SlotName(aim.Class, aim.Slot)
            : PaintSurface.ClassName(aim.Class);
        string material = PaintSurface.MaterialName(aim.Material);

        // Colour ids the catalog does not resolve read as "Bare".
        string now = PaintCatalog.At(aim.Current)?.Name ?? "Bare";
        int? pick = body.PaintChoiceFor(aim.Class, aim.Material, aim.Slot);
        // A null pick means no choice was made. The 0 arm is matched before the general `int` arm,
        // so 0 always means strip or scrape and never reaches the catalog.
        string then = pick switch
        {
            0 => body.HoldingWallpaperRoller ? "strip bare" : "scrape bare",
            int id => PaintCatalog.At(id)?.Name ?? "?",
            _ => body.HoldingWallpaperRoller ? "no wallpaper [RMB]" : "no colour [RMB]"
        };

        // Area is shown only for a real change: a positive pick that differs from the current
        // colour. Pick 5 over current 3 might add " · 12.5 m²", with at most one decimal.
        string area = pick is int colour && colour > 0 && colour != aim.Current
            ? $" · {PaintSurface.FaceArea(aim.Item):0.#} m²"
            : string.Empty;

        // Only the main text is upper-cased; the area is appended afterwards, so "m²" keeps its
        // lower case.
        return $"{surface} · {material}: {now} → {then}".ToUpperInvariant() + area;
    }

    /// <summary>
    /// Bottom-right anchored at all times (20 px in from the right, 16 px up from
    /// the bottom); the panel grows upward as its height changes.
    /// </summary>
    private void FitToContent(Vector2 size)
    {
        // Skips re-anchoring when the size is approximately unchanged, which is the usual case
        // since `_Process` calls this every frame.
        if (size.IsEqualApprox(_fitted))
            return;
        _fitted = size;
        // The top offset moves with the height, so a 190-high panel is placed at -206 and its
        // bottom stays 16 px up while it grows upward.
        this.AnchorBottomRight(new Vector2(RightEdge, BottomEdge - size.Y), size);
    }

    private void Refresh()
    {
        // Placeholder state when there is no inventory or it has been freed. The extra row is
        // hidden here too.
        if (_inventory == null || !GodotObject.IsInstanceValid(_inventory))
        {
            _itemNameLabel.Text = "Empty";
            _itemMetaLabel.Text = "Unarmed";
            _itemMetaLabel.RemoveThemeColorOverride("font_color");
            _iconRect.Texture = null;
            _conditionBar.Visible = false;
            _weightValueLabel.Text = "0.0 / 25 kg";
            _weightTrack.Fraction = 0f;
            _weightTrack.Overloaded = false;
            ShowAmmo(string.Empty);
            return;
        }

        ItemStack stack = _inventory.SelectedStack;

        // Ammo text takes precedence over mode text for the extra row.
        string ammo = AmmoText(stack);
        string miningMode = MiningModeText(stack);
        if (ammo.Length > 0)
        {
            _ammoTitleLabel.Text = "AMMO";
            // The ammo value turns the warning colour when the selected stack is a firearm with
            // zero rounds loaded.
            ShowAmmo(ammo, empty: stack is ItemStack { Definition.Firearm: not null } firearm
                          && firearm.RoundsLoaded == 0);
        }
        else if (miningMode.Length > 0)
        {
            // The title follows the same item ids that `MiningModeText` special-cases; every other
            // mode reads "MODE".
            _ammoTitleLabel.Text = stack?.ItemId == "fuel_can" ? "FUEL"
                                  : stack?.ItemId == "matches" ? "IGNITE"
                                  : "MODE";
            ShowAmmo(miningMode);
        }
        else
        {
            ShowAmmo(string.Empty);
        }

        if (stack != null && !stack.IsEmpty)
        {
            _itemNameLabel.Text = stack.Definition.DisplayName;
            _iconRect.Texture = ItemIcons.For(stack.Definition);

            // Stackable items show count and stack weight instead of a condition bar, for example
            // "x12  (3.6 kg)".
            if (stack.Definition.MaxStack > 1)
            {
                _itemMetaLabel.Text = $"x{stack.Count}  ({stack.Weight:F1} kg)";
                _itemMetaLabel.RemoveThemeColorOverride("font_color");
                _conditionBar.Visible = false;
            }
            else
            {
                _conditionBar.Visible = true;
                // Condition is passed as a fraction; `ConditionBar` clamps it to 0..1 when
                // drawing.
                _conditionBar.Fraction = stack.Condition;
                _conditionBar.IsBroken = stack.IsBroken;

                if (stack.IsBroken)
                {
                    _itemMetaLabel.Text = "BROKEN";
                    _itemMetaLabel.AddThemeColorOverride("font_color", InventoryTheme.Bad);
                }
                else
                {
                    if (stack.ItemId == "fuel_can")
                    {
                        float liters = stack.Condition * 20f;
                        // One decimal of litres: a condition of 0.37 reads "7.4 / 20 L fuel".
                        _itemMetaLabel.Text = $"{liters:0.#} / {20f:0} L fuel";
                        _itemMetaLabel.RemoveThemeColorOverride("font_color");
                    }
                    else if (stack.Definition.Tags.Contains("paint"))
                    {
                        // Roll stock (m²), not a wear percentage.
                        float full = Mathf.Max(1, stack.Definition.Uses);
                        // `Uses` is floored at 1 so the total is never zero. A condition of 0.25
                        // with 40 uses reads "10 / 40 m² paint".
                        _itemMetaLabel.Text = $"{stack.Condition * full:0} / {full:0} m² {(stack.Definition.IsWallpaperRoll ? "paper" : "paint")}";
                        _itemMetaLabel.RemoveThemeColorOverride("font_color");
                    }
                    else
                    {
                        // Rounded to the nearest whole percent, so 0.876 reads "88% condition".
                        int pct = Mathf.RoundToInt(stack.Condition * 100f);
                        _itemMetaLabel.Text = $"{pct}% condition";
                        _itemMetaLabel.RemoveThemeColorOverride("font_color");
                    }
                }
            }
        }
        else
        {
            _itemNameLabel.Text = "Empty Hand";
            _itemMetaLabel.Text = "Unarmed";
            _itemMetaLabel.RemoveThemeColorOverride("font_color");
            _iconRect.Texture = null;
            _conditionBar.Visible = false;
        }

        float totalWeight = _inventory.TotalWeight;
        float limit = _inventory.CarryLimit;
        // The zero-limit guard avoids dividing by zero. 18.4 kg over a 25 kg limit gives 0.736,
        // and values above 1 are clamped by the track when drawing.
        float fraction = limit > 0f ? totalWeight / limit : 0f;

        _weightValueLabel.Text = $"{totalWeight:F1} / {limit:F0} kg";
        _weightTrack.Fraction = fraction;
        _weightTrack.Overloaded = _inventory.Overloaded;
        _weightValueLabel.AddThemeColorOverride(
            "font_color", _inventory.Overloaded ? InventoryTheme.Bad : UiKit.Ink);

        // Both bars draw only in `_Draw`, and their properties are plain auto-properties, so a
        // redraw must be queued for new values to show.
        _conditionBar.QueueRedraw();
        _weightTrack.QueueRedraw();
    }

    /// <summary>
    /// Hiding leaves the old text in the label; the colour is updated only when the row is shown.
    /// </summary>
    private void ShowAmmo(string text, bool empty = false)
    {
        bool show = text.Length > 0;
        if (show)
        {
            _ammoValueLabel.Text = text;
            _ammoValueLabel.AddThemeColorOverride("font_color",
                empty ? InventoryTheme.Bad : UiKit.Ink);
        }
        _ammoRow.Visible = show;
    }

    private sealed partial class ConditionBar : Control
    {
        /// <summary>
        /// Starts full, so a freshly shown bar reads as undamaged until `Refresh` sets it.
        /// </summary>
        public float Fraction { get; set; } = 1f;
        public bool IsBroken { get; set; }

        public override void _Draw()
        {
            Vector2 size = Size;
            // Nothing is drawn until layout gives the control a real size.
            if (size.X <= 0 || size.Y <= 0)
                return;

            DrawRect(new Rect2(Vector2.Zero, size), HoloStyle.GlassDeep);

            // A broken item overrides `Fraction` entirely.
            if (IsBroken)
            {
                // Broken fills the whole bar in the warning colour.
                DrawRect(new Rect2(1, 1, size.X - 2,
                    size.Y - 2), InventoryTheme.Bad);
                return;
            }

            // The fill sits inside a 1 px inset: at width 100 and fraction 0.5 it is 49 px wide.
            // The gauge colour is picked from the unclamped `Fraction`.
            float fill = (size.X - 2) * Mathf.Clamp(Fraction, 0f, 1f);
            Color color = InventoryTheme.Gauge(Fraction);
            DrawRect(new Rect2(1, 1, fill, size.Y - 2),
                color);
        }
    }

    private sealed partial class WeightTrack : Control
    {
        /// <summary>
        /// Load over carry limit; it can exceed 1 when overloaded.
        /// </summary>
        public float Fraction { get; set; }
        public bool Overloaded { get; set; }

        public override void _Draw()
        {
            Vector2 size = Size;
            if (size.X <= 0 || size.Y <= 0)
                return;

            DrawRect(new Rect2(Vector2.Zero, size), HoloStyle.GlassDeep);

            // Clamping makes an overload draw a full-width bar, for example a fraction of 1.2
            // fills it completely.
            float fraction = Mathf.Clamp(Fraction, 0f, 1f);
            float fill = (size.X - 2) * fraction;
            // Carry load reads inverted on the gauge: a light load maps high, a
            // full one halfway down, and going over the limit turns the bar red.
            Color color = Overloaded ? InventoryTheme.Bad : InventoryTheme.Gauge(1f - Fraction * 0.5f);
            // A fraction of 0.4 fills 40% of the inner width, coloured as gauge value 0.8.
            DrawRect(new Rect2(1, 1, fill, size.Y - 2), color);
        }
    }
}
