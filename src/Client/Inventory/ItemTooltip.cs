/*
 * Builds and positions a floating Godot panel that describes an item stack: its name, category,
 * description, stat rows, condition, effects, tags and input hints, with an optional column
 * comparing it to a worn stack. Present rebuilds the content through Build, moves the anchor and
 * starts a fade-in. Track only moves the anchor, and Dismiss only starts the fade-out. Each frame,
 * _Process moves the alpha toward the target, hides the panel once it has faded out, and keeps it
 * beside the pointer inside the viewport. Build sends every row through Stat, while Measure,
 * Change and Delta decide which rows and comparison cells appear.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World.Claims;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The tooltip that tells a player what they are carrying, what wearing it buys them, and
/// how it stands against what they already wear.
///
/// Information rather than advice: the comparison column shows a plus or a minus, coloured
/// by whether the change is for the better.
/// </summary>
public sealed partial class ItemTooltip : PanelContainer
{
    /// <summary>Room between the pointer and the panel, so the tip never covers what it reads.</summary>
    private const int PointerGap = 18;

    /// <summary>
    /// Minimum width of the body and of the description label, so wrapped text and stat rows line
    /// up at the same width.
    /// </summary>
    private const int Width = 300;
    /// <summary>
    /// Seconds for a full fade. _Process moves alpha by delta / FadeTime, so at 60 fps (delta ≈
    /// 0.0167) each frame moves about 0.185 and a full fade takes about six frames.
    /// </summary>
    private const float FadeTime = 0.09f;

    /// <summary>
    /// Assigned in _Ready, so Present, which calls Build, must only run after the node is ready.
    /// </summary>
    private VBoxContainer _body = null!;

    /// <summary>
    /// Panels track the pointer — Godot's own tooltip does not, and a player sweeping the
    /// grid had a readout that sat still while the cursor left it behind.
    /// </summary>
    private Vector2 _anchor;

    /// <summary>
    /// The fade target: true fades in, false fades out. Visible stays true until the fade-out
    /// reaches zero, so the two differ during the fade.
    /// </summary>
    private bool _shown;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Starts hidden. Present makes it visible at alpha 0 so the first frame fades in rather
        // than popping.
        Visible = false;
        Theme = InventoryTheme.ThemeTooltip;

        _body = new VBoxContainer { CustomMinimumSize = new Vector2(Width, 0), MouseFilter = MouseFilterEnum.Ignore };

        // Every Label the panel rehomes has to leave the pointer alone too, or the tooltip
        // swallows the click that belonged to the slot underneath it.
        _body.ChildEnteredTree += IgnorePointer;

        _body.AddThemeConstantOverride("separation", 4);
        AddChild(_body);
    }

    /// <summary>
    /// Fades the panel toward shown or hidden and keeps it beside the pointer, inside the viewport.
    /// </summary>
    public override void _Process(double delta)
    {
        // A hidden panel does no work. Only Present sets Visible back to true.
        if (!Visible)
        {
            return;
        }

        float goal = _shown ? 1f : 0f;
        float alpha = Mathf.MoveToward(Modulate.A, goal, (float)delta / FadeTime);
        Modulate = new Color(1f, 1f, 1f, alpha);

        // Once fully faded out the panel hides and skips placement, so _Process goes idle until
        // the next Present.
        if (!_shown && alpha <= 0f)
        {
            Visible = false;
            return;
        }

        // ResetSize sets Size back to the combined minimum, so the panel shrinks after a rebuild
        // with fewer rows instead of keeping its old size.
        if (Size != GetCombinedMinimumSize())
        {
            ResetSize();
        }

        var viewport = GetViewportRect().Size;
        float x = _anchor.X + PointerGap;
        float y = _anchor.Y + PointerGap;
        // Example: anchor (900, 500), viewport 1024×600, size 300×200. x = 918 overflows, so the
        // panel flips left of the pointer to 900 − 300 − 18 = 582. y = 518 overflows, so it is
        // pinned 8 px above the bottom at 392.
        if (x + Size.X > viewport.X)
        {
            x = _anchor.X - Size.X - PointerGap;
        }

        if (y + Size.Y > viewport.Y)
        {
            y = viewport.Y - Size.Y - 8;
        }

        // Clamping to 8 keeps the top-left corner on screen even when the panel is larger than the
        // room left of or above the pointer.
        Position = new Vector2(Mathf.Max(8, x), Mathf.Max(8, y));
    }

    /// <summary>
    /// Fills the panel and places it. <paramref name="worn"/> adds a delta column when
    /// <paramref name="compare"/> is set.
    /// </summary>
    public void Present(ItemStack stack, Vector2 pointer, ItemStack? worn = null, bool compare = false)
    {
        _anchor = pointer;
        // With compare set, worn becomes the comparison target. Without it, a worn stack only
        // makes the hint offer "Hold Shift to compare".
        Build(stack, compare ? worn : null, comparable: worn != null && !compare);

        // Only a hidden panel restarts from alpha 0. A panel that is mid-fade-out turns around
        // from its current alpha.
        if (!Visible)
        {
            Modulate = new Color(1f, 1f, 1f, 0f);
            Visible = true;
        }

        _shown = true;
    }

    // ── layout ────────────────────────────────────────────────────────────────

    private static void IgnorePointer(Node node)
    {
        if (node is Control control)
        {
            control.MouseFilter = MouseFilterEnum.Ignore;
        }

        // Stat fills a row with its labels before adding the row to _body, so ChildEnteredTree
        // fires only for the row. The recursion is what reaches the labels inside it.
        foreach (var child in node.GetChildren())
        {
            IgnorePointer(child);
        }
    }

    /// <summary>Same panel, new pointer — nothing rebuilds while a reader is sweeping the grid.</summary>
    public void Track(Vector2 pointer) => _anchor = pointer;

    /// <summary>
    /// Clears only the target. _Process does the fade and hides the panel at zero.
    /// </summary>
    public void Dismiss() => _shown = false;

    private void Build(ItemStack stack, ItemStack? worn, bool comparable)
    {
        foreach (var child in _body.GetChildren())
        {
            // Removing before QueueFree takes the old rows out of layout at once, so the next size
            // check sees only the new content.
            _body.RemoveChild(child);
            child.QueueFree();
        }

        var def = stack.Definition;

        var name = InventoryTheme.Text(def.DisplayName, def.RarityColour, "TooltipTitle");
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _body.AddChild(name);

        // Common items show just the category. Other rarities append the rarity name.
        var kind = def.Rarity == ItemRarity.Common ? def.CategoryLabel : $"{def.CategoryLabel} · {def.Rarity}";
        _body.AddChild(InventoryTheme.Text(kind, InventoryTheme.Faint, "TooltipSub"));

        // A broken worn item contributes no stats, so Measure compares against 0. Weight still
        // reads worn?.Definition directly, broken or not.
        var theirs = worn is { IsBroken: false } ? worn.Definition : null;
        if (worn != null)
        {
            var vs = worn.IsBroken ? $"vs. {worn.Definition.DisplayName} (broken)" : $"vs. {worn.Definition.DisplayName}";
            var versus = InventoryTheme.Text(vs, worn.Definition.RarityColour, "TooltipSub");
            versus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _body.AddChild(versus);
        }

        if (def.Description.Length > 0)
        {
            _body.AddChild(new HSeparator());
            var lore = InventoryTheme.Text(def.Description, InventoryTheme.Dim, "TooltipDescription");
            if (UiKit.FontLore != null)
            {
                lore.AddThemeFontOverride("font", UiKit.FontLore);
            }

            lore.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            lore.CustomMinimumSize = new Vector2(Width, 0);
            _body.AddChild(lore);
        }

        _body.AddChild(new HSeparator());

        if (def.Stackable)
        {
            Stat("Stack", $"{stack.Count} / {def.MaxStack}");
        }

        // A stack of more than one shows both per-item and total weight. The delta compares
        // single-item weights, and lower counts as better.
        Stat("Weight", stack.Count > 1 ? $"{def.Weight:0.##} kg each · {stack.Weight:0.##} kg total" : $"{def.Weight:0.##} kg",
            delta: Delta(def.Weight, worn?.Definition.Weight, v => $"{v:+0.##;-0.##} kg", higherIsBetter: false));

        // True for any worn stack, broken included. A broken one therefore shows every row of this
        // item against zero.
        var comparing = worn != null;
        Measure("Damage", def.Damage, theirs?.Damage, comparing, v => $"{v:0.#}", d => $"{d:+0.#;-0.#}", InventoryTheme.Warn);
        Measure("Armour", def.Armour, theirs?.Armour, comparing, v => $"{v:0.#}", d => $"{d:+0.#;-0.#}", InventoryTheme.Good);
        Measure("Warmth", def.Warmth, theirs?.Warmth, comparing, v => $"+{v:0.#} °C", d => $"{d:+0.#;-0.#} °C", InventoryTheme.Good);
        Measure("Fire Resist", def.FireResistance, theirs?.FireResistance, comparing, v => $"{v:0.#}", d => $"{d:+0.#;-0.#}", InventoryTheme.Good);

        Measure("Capacity", def.ExtraSlots, theirs?.ExtraSlots, comparing, v => $"+{v:0} slots", d => $"{d:+0;-0}", InventoryTheme.Good);
        Measure("Carries", def.CarryKg, theirs?.CarryKg, comparing, v => $"+{v:0.#} kg", d => $"{d:+0.#;-0.#} kg", InventoryTheme.Good);

        if (def.IsEquipment)
        {
            Stat("Worn on", EquipmentLayout.Caption(def.Slot));
        }

        if (def.Firearm is { Slots: { Count: > 0 } } firearm)
        {
            foreach (var slot in firearm.Slots)
            {
                var mod = stack.ModIn(slot);
                // An empty mod id shows a dash. Otherwise the id is looked up for its display
                // name.
                Stat(Caption(slot), mod.Length > 0 ? ItemDatabase.Get(mod).DisplayName : "—",
                    mod.Length > 0 ? InventoryTheme.Good : null);
            }
        }

        // a watch reads as empty sockets until someone names what they mean —
        // expandable, and what sits in each one is the whole build
        if (def.Watch is { } watch)
        {
            Stat("Model Tier", watch.TierName);
            Stat("Expansion", $"{watch.Slots} sockets");
            // Sockets are read under the keys mod1 to modN, one-based.
            for (int i = 0; i < watch.Slots; i++)
            {
                var mod = stack.ModIn($"mod{i + 1}");
                Stat($"Socket {i + 1}", mod.Length > 0 ? ItemDatabase.Get(mod).DisplayName : "Empty",
                    mod.Length > 0 ? InventoryTheme.Good : InventoryTheme.Dim);
            }
        }

        if (def.WatchModule is { } module)
        {
            Stat("Module Type", module.Kind.ToString());
            Stat("Sensor Range", $"{module.Range:0} m");
        }

        if (def.Attachment is { } attachment)
        {
            Stat("Fits", Caption(attachment.Slot));
            Change("Recoil", attachment.Recoil);
            Change("Spread", attachment.AimSpread);
            Change("Noise", attachment.Loudness);
            // Sights with zoom at or below 1.01 show no zoom row.
            if (attachment.Sight is { Zoom: > 1.01f } sight)
            {
                Stat("Zoom", $"{sight.Zoom:0.#}x");
            }
        }

        if (stack.TracksCondition)
        {
            if (def.Tags.Contains("battery"))
            {
                // Anything at or below 0.0001 counts as depleted, so float leftovers near zero
                // never show a tiny charge.
                if (stack.Condition <= 0.0001f)
                {
                    Stat("Charge", "DEPLETED (0%)", InventoryTheme.Bad);
                }
                else
                {
                    // Condition runs 0 to 1 and is scaled by 604800 seconds: 0.5 passes 302400
                    // seconds to FormatDuration.
                    double seconds = stack.Condition * 604800d;
                    Stat("Charge",
                        $"{stack.Condition * 100f:0}%  ({ClaimField.FormatDuration(seconds)})",
                        InventoryTheme.Gauge(stack.Condition));
                }
            }
            else if (def.Tags.Contains("paint"))
            {
                Stat(def.IsWallpaperRoll ? "Paper left" : "Paint left",
                    PaintLeft(stack.Condition, def.Uses),
                    stack.Condition <= 0.0001f ? InventoryTheme.Bad : InventoryTheme.Gauge(stack.Condition));
            }
            else if (stack.IsBroken)
            {
                Stat("Condition", "BROKEN (0%)", InventoryTheme.Bad);
            }
            else
            {
                float mine = stack.Condition * 100f;
                // The condition delta appears only when the worn stack also tracks condition.
                // Higher is better.
                Stat("Condition", $"{mine:0}%", InventoryTheme.Gauge(stack.Condition),
                    delta: worn is { TracksCondition: true } ? Delta(mine, worn.Condition * 100f, d => $"{d:+0;-0}%", higherIsBetter: true) : null);
            }
        }

        foreach (var (stat, amount) in PlayerVitals.Resolve(def.Effects))
        {
            // Positive and zero amounts are coloured Good, negative ones Bad.
            Stat(stat, $"{amount:+0;-0}", amount >= 0 ? InventoryTheme.Good : InventoryTheme.Bad);
        }

        if (def.Tags.Count > 0)
        {
            _body.AddChild(InventoryTheme.Text(string.Join(" · ", def.Tags), InventoryTheme.Faint, "TooltipTag"));
        }

        _body.AddChild(new HSeparator());
        _body.AddChild(InventoryTheme.Text(HintFor(stack, comparable), InventoryTheme.Faint, "TooltipHint"));
    }

    /// <summary>One measured line, muted when there is no value and a comparison to show.</summary>
    private void Measure(string label, float mine, float? theirs, bool comparing, System.Func<float, string> value,
        System.Func<float, string> change, Color colour)
    {
        // The row is skipped when this item has no value and there is nothing to compare against.
        // Example: mine 0 with a worn item giving 5 shows a faint "—" and a Bad −5. Mine 0 with no
        // comparison shows nothing.
        if (mine <= 0f && !(comparing && theirs > 0f))
        {
            return;
        }

        Stat(label, mine > 0f ? value(mine) : "—", mine > 0f ? colour : InventoryTheme.Faint,
            delta: comparing ? Delta(mine, theirs.GetValueOrDefault(), change) : null);
    }

    /// <summary>The comparison column — colour where a higher number is the better one.</summary>
    private static (string Text, Color Colour)? Delta(float mine, float? theirs, System.Func<float, string> format,
        bool higherIsBetter = true)
    {
        // Without a value to compare against there is no column at all, which differs from "=".
        if (theirs is not { } other)
        {
            return null;
        }

        float d = mine - other;
        // Differences under 0.005 show "=" so rounding noise does not read as a change.
        if (Mathf.Abs(d) < 0.005f)
        {
            return ("=", InventoryTheme.Faint);
        }

        // Example: weight 2 against 3 gives d = −1. With higherIsBetter false, the comparison
        // (false == false) is true, so "-1 kg" is coloured Good.
        bool better = (d > 0f) == higherIsBetter;
        return (format(d), better ? InventoryTheme.Good : InventoryTheme.Bad);
    }

    /// <summary>
    /// What is left in a tin is what the player came to know — "3%" says the can exists, this
    /// says whether one more wall will take it or it is finished.
    /// </summary>
    public static string PaintLeft(float condition, int coversSquareMetres)
    {
        if (condition <= 0.0001f)
        {
            return "EMPTY";
        }

        // Example: condition 0.25 and 40 uses gives "25%  (about 10 m²)". The uses count is read
        // as square metres covered.
        return $"{condition * 100f:0}%  (about {condition * coversSquareMetres:0} m²)";
    }

    /// <summary>
    /// Upper-cases only the first character. An empty slot name is returned unchanged.
    /// </summary>
    private static string Caption(string slot) =>
        slot.Length == 0 ? slot : char.ToUpperInvariant(slot[0]) + slot[1..];

    private void Change(string label, float multiplier)
    {
        // A multiplier within 0.005 of 1 changes nothing and gets no row. 0.85 shows "-15%" in
        // Good, because for these stats lower is better.
        if (Mathf.Abs(multiplier - 1f) <= 0.005f)
        {
            return;
        }

        Stat(label, $"{(multiplier - 1f) * 100f:+0;-0}%", multiplier < 1f ? InventoryTheme.Good : InventoryTheme.Bad);
    }

    private void Stat(string label, string value, Color? colour = null, (string Text, Color Colour)? delta = null)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);

        var caption = InventoryTheme.Text(label, InventoryTheme.Faint, "TooltipStat");
        // The caption expands to fill the row, pushing the value and any delta to the right edge.
        caption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var magnitude = InventoryTheme.Text(value, colour ?? InventoryTheme.Ink, "TooltipStat");
        magnitude.HorizontalAlignment = HorizontalAlignment.Right;

        row.AddChild(caption);
        row.AddChild(magnitude);

        if (delta.HasValue)
        {
            var (text, change) = delta.Value;
            var column = InventoryTheme.Text(text, change, "TooltipStat");
            column.HorizontalAlignment = HorizontalAlignment.Right;
            // A fixed 64 px delta column keeps the comparison values aligned across rows.
            column.CustomMinimumSize = new Vector2(64, 0);
            row.AddChild(column);
        }

        _body.AddChild(row);
    }

    private static string HintFor(ItemStack stack, bool comparable)
    {
        var def = stack.Definition;
        var parts = new List<string>();

        if (comparable)
        {
            parts.Add("Hold Shift to compare");
        }

        if (stack.IsBroken)
        {
            parts.Add("Broken — repair at workbench");
        }
        else if (stack.CanRepair)
        {
            parts.Add("Damaged — repairable at workbench");
        }

        if (def.IsEquipment)
        {
            parts.Add("Double-click to wear");
        }
        else if (def.IsConsumable)
        {
            parts.Add("Double-click to use");
        }

        if (def.Stackable && stack.Count > 1)
        {
            parts.Add("Ctrl-click takes half");
        }

        parts.Add("Shift-click moves it");

        parts.Add("Right-click for options");

        // Only the first three hints survive, in the order added. Example: a comparable, broken
        // piece of equipment fills all three, dropping the Shift-click and Right-click hints.
        return string.Join("   ", parts.Take(3));
    }
}
