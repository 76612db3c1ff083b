/*
 * Builds a scrollable Godot panel listing every registered skill definition, with the player's
 * current progress for each. Display stores the SkillSet and calls Rebuild, which frees the old
 * rows and buckets definitions by trimmed group key, ignoring case. Rebuild then renders the known
 * groups in a fixed order, followed by any other groups. Each group gets a gold-accented header
 * and one row per skill, whose bar, level, XP and effect text come from SkillSet lookups and
 * SkillDatabase level data. Nothing updates by itself: new progress only shows after Display is
 * called again.
 */
using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Client.Skills
{
    /// <summary>
    /// The player's skill list. Each skill is a row with its name, a progress
    /// bar toward the next level, and the level and XP figures. Levels and XP
    /// come straight from the live SkillSet; the bar fills from the current
    /// level to the next. Skills are grouped by their group key (body, melee,
    /// firearms, ...).
    /// </summary>
    public sealed partial class SkillsView : VBoxContainer
    {
        /// <summary>
        /// Inner column inside the scroll container; Rebuild empties and refills it, so only the
        /// rows scroll while the view itself fills its parent.
        /// </summary>
        private readonly VBoxContainer _content;
        /// <summary>
        /// Last set passed to Display; null is allowed, and then every row shows default progress
        /// and zero effects.
        /// </summary>
        private SkillSet? _skills;

        /// <summary>
        /// Lays out the fixed frame once: the view expands in both directions and holds a scroll
        /// container. Horizontal scrolling is disabled, so the rows are fitted to the width and
        /// only scroll vertically.
        /// </summary>
        public SkillsView()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            SizeFlagsVertical = SizeFlags.ExpandFill;
            AddThemeConstantOverride("separation", 10);

            var scroll = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            AddChild(scroll);

            _content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _content.AddThemeConstantOverride("separation", 14);
            scroll.AddChild(_content);
        }

        /// <summary>
        /// Rebuilds every row at once; there is no diffing against what was shown before.
        /// </summary>
        public void Display(SkillSet? skills)
        {
            _skills = skills;
            Rebuild();
        }

        private void Rebuild()
        {
            // QueueFree defers deletion to the end of the frame, so the old rows stay in the tree
            // briefly while the new ones are appended after them.
            foreach (Node child in _content.GetChildren())
                child.QueueFree();

            // Case-insensitive keys merge "Melee" and "melee" into one bucket; the spelling seen
            // first becomes the key that is later shown.
            var grouped = new Dictionary<string, List<SkillDefinition>>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in SkillDatabase.All)
            {
                // A null or blank group falls into "body", and other groups are trimmed so that "
                // melee " joins "melee".
                var group = string.IsNullOrWhiteSpace(def.Group) ? "body" : def.Group.Trim();
                if (!grouped.TryGetValue(group, out var list))
                {
                    list = new List<SkillDefinition>();
                    grouped[group] = list;
                }
                list.Add(def);
            }

            // Only reached when SkillDatabase.All yields no definitions.
            if (grouped.Count == 0)
            {
                _content.AddChild(UiKit.Text("No skill definitions registered.", UiKit.Dim, 14));
                return;
            }

            // Fixed display order for the known groups; any listed group with no definitions is
            // simply skipped.
            var groupOrder = new[] { "body", "melee", "firearms", "gathering", "crafting", "transport" };
            var renderedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tells BuildGroupSection whether to skip the leading gap, so the first section starts
            // flush with the top.
            bool isFirst = true;

            foreach (var g in groupOrder)
            {
                if (grouped.TryGetValue(g, out var skills))
                {
                    renderedGroups.Add(g);
                    BuildGroupSection(g, skills, isFirst);
                    isFirst = false;
                }
            }

            // Second pass: renderedGroups.Add returns false for a group already drawn, so only
            // groups outside the fixed list are appended here, in the dictionary's enumeration
            // order.
            foreach (var (g, skills) in grouped)
            {
                if (renderedGroups.Add(g))
                {
                    BuildGroupSection(g, skills, isFirst);
                    isFirst = false;
                }
            }
        }

        /// <summary>
        /// Adds a gap (except before the first section), a header, then one row per skill in the
        /// order the definitions came from SkillDatabase.All.
        /// </summary>
        private void BuildGroupSection(string groupKey, List<SkillDefinition> skills, bool isFirst)
        {
            if (!isFirst)
                _content.AddChild(UiKit.Gap(6));

            var heading = FormatGroupName(groupKey);
            var sub = FormatGroupSubtitle(groupKey);
            _content.AddChild(BuildSectionHeader(heading, sub));

            foreach (var def in skills)
                _content.AddChild(BuildSkillRow(def, _skills));
        }

        /// <summary>
        /// Header: a 4x16 gold bar beside the title, which uses the bold font when UiKit.FontBold
        /// is set. An optional dimmed subtitle follows, then a 2px gap.
        /// </summary>
        private static Control BuildSectionHeader(string title, string subtitle)
        {
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 2);

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            
            var accent = new ColorRect
            {
                CustomMinimumSize = new Vector2(4, 16),
                Color = UiKit.Gold,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            row.AddChild(accent);

            var label = UiKit.Text(title, UiKit.Gold, 15);
            if (UiKit.FontBold != null)
                label.AddThemeFontOverride("font", UiKit.FontBold);
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(label);
            box.AddChild(row);

            // FormatGroupSubtitle returns empty for unknown groups, so only the known groups get a
            // second line.
            if (!string.IsNullOrEmpty(subtitle))
            {
                var subLabel = UiKit.Text(subtitle, UiKit.Dim * 0.9f, 12);
                box.AddChild(subLabel);
            }

            box.AddChild(UiKit.Gap(2));
            return box;
        }

        /// <summary>
        /// One row per definition, read from skills; when skills is null the progress falls back to
        /// the default value of its type.
        /// </summary>
        private static Control BuildSkillRow(SkillDefinition def, SkillSet? skills)
        {
            var progress = skills?.Get(def.Id) ?? default;
            int max = SkillDatabase.MaxLevel;
            // The bar's range is 0 to 1, so the result of Fraction is shown as a share of that
            // range.
            float fraction = progress.Fraction(max);

            var pill = new PanelContainer();
            pill.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.35f, cornerRadius: 4));
            // Pass on the pill and its children lets mouse events carry on to parent controls, so
            // hovering anywhere on the row can reach the pill's tooltip and the scroll container.
            pill.MouseFilter = Control.MouseFilterEnum.Pass;
            if (!string.IsNullOrEmpty(def.Description))
                pill.TooltipText = def.Description;

            var content = new VBoxContainer();
            content.AddThemeConstantOverride("separation", 6);
            content.MouseFilter = Control.MouseFilterEnum.Pass;

            // Row 1: name, progress bar, level and XP
            var topRow = new HBoxContainer();
            topRow.AddThemeConstantOverride("separation", 14);
            topRow.MouseFilter = Control.MouseFilterEnum.Pass;

            var name = UiKit.Text(def.Name, UiKit.Ink, 15);
            if (UiKit.FontSemiBold != null)
                name.AddThemeFontOverride("font", UiKit.FontSemiBold);
            // The fixed minimum widths (160 for the name, 50 for the level, 75 for XP) keep the
            // columns lined up across rows, while the bar takes the remaining width through
            // ExpandFill.
            name.CustomMinimumSize = new Vector2(160, 0);
            name.VerticalAlignment = VerticalAlignment.Center;
            topRow.AddChild(name);

            var bar = new ProgressBar
            {
                MinValue = 0f,
                MaxValue = 1f,
                Value = fraction,
                ShowPercentage = false,
                CustomMinimumSize = new Vector2(0, 4),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Pass,
            };
            bar.AddThemeStyleboxOverride("background", new StyleBoxFlat
            {
                BgColor = new Color(0.12f, 0.15f, 0.20f, 0.7f),
                CornerRadiusTopLeft = 2,
                CornerRadiusTopRight = 2,
                CornerRadiusBottomRight = 2,
                CornerRadiusBottomLeft = 2,
            });
            bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat
            {
                BgColor = UiKit.Gold,
                CornerRadiusTopLeft = 2,
                CornerRadiusTopRight = 2,
                CornerRadiusBottomRight = 2,
                CornerRadiusBottomLeft = 2,
            });
            topRow.AddChild(bar);

            var level = UiKit.Text($"Lv {progress.Level}", UiKit.Gold, 14);
            if (UiKit.FontBold != null)
                level.AddThemeFontOverride("font", UiKit.FontBold);
            level.CustomMinimumSize = new Vector2(50, 0);
            level.HorizontalAlignment = HorizontalAlignment.Right;
            level.VerticalAlignment = VerticalAlignment.Center;
            topRow.AddChild(level);

            // Both figures are rounded for display, and the target is clamped to at least 1. For
            // example, if XpToNext returns 0.3, it rounds to 0 and is shown as 1. At or above the
            // max level the text reads "MAX" instead.
            var xpIntoLevel = Mathf.RoundToInt(progress.Xp);
            var xpForNextLevel = Mathf.Max(1, Mathf.RoundToInt(SkillDatabase.XpToNext(progress.Level)));
            var xp = UiKit.Text(
                progress.Level >= max ? "MAX" : $"{xpIntoLevel} / {xpForNextLevel}",
                UiKit.Dim, 13);
            xp.CustomMinimumSize = new Vector2(75, 0);
            xp.HorizontalAlignment = HorizontalAlignment.Right;
            xp.VerticalAlignment = VerticalAlignment.Center;
            topRow.AddChild(xp);

            content.AddChild(topRow);

            // Row 2: Effects (e.g. "Sprint speed +10%, Sprint stamina -10%")
            var effectsText = FormatEffects(def, skills);
            if (!string.IsNullOrEmpty(effectsText))
            {
                var effectsLabel = UiKit.Text(effectsText, UiKit.Dim * 0.85f, 12);
                effectsLabel.MouseFilter = Control.MouseFilterEnum.Pass;
                content.AddChild(effectsLabel);
            }

            pill.AddChild(content);
            return pill;
        }

        private static string FormatEffects(SkillDefinition def, SkillSet? skills)
        {
            // No effects means an empty string, so BuildSkillRow adds no effects label.
            if (def.Effects.Count == 0) return string.Empty;

            var parts = new List<string>(def.Effects.Count);
            foreach (var effectKey in def.Effects.Keys)
            {
                // With a null skill set, every effect reads as 0.
                var value = skills?.Effect(def.Id, effectKey) ?? 0f;
                if (effectKey == "queueSlots")
                {
                    // Shows the result of PlayerInventory.CraftQueueFor minus 6; for example, a
                    // result of 8 displays "Craft queue +2".
                    parts.Add($"{FormatEffectName(effectKey)} +{PlayerInventory.CraftQueueFor(value) - 6}");
                }
                else
                {
                    // The value is a fraction turned into a whole percent: 0.1 becomes "+10%" and
                    // -0.1 becomes "-10%", since the minus comes from the number itself. A zero
                    // shows as "0%" with no sign.
                    var pct = Mathf.RoundToInt(value * 100f);
                    var sign = pct > 0 ? "+" : "";
                    parts.Add($"{FormatEffectName(effectKey)} {sign}{pct}%");
                }
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Public mapping from effect keys to display labels; any key not listed is shown as it
        /// stands.
        /// </summary>
        public static string FormatEffectName(string key) => key switch
        {
            "sprintStamina" => "Sprint stamina",
            "sprintSpeed" => "Sprint speed",
            "swimStamina" => "Swim stamina",
            "swimSpeed" => "Swim speed",
            "chopDamage" => "Chop damage",
            "chopStamina" => "Chop stamina",
            "cutDamage" => "Cut damage",
            "damage" => "Damage",
            "attackStamina" => "Attack stamina",
            "recoil" => "Recoil",
            "sway" => "Sway",
            "reloadTime" => "Reload time",
            "jumpStamina" => "Jump stamina",
            "jumpHeight" => "Jump height",
            "crouchSpeed" => "Crouch speed",
            "stealth" => "Noticed",
            "loadPenalty" => "Heavy-pack drain",
            "mineDamage" => "Mining damage",
            "toolWear" => "Pick wear",
            "repairCost" => "Repair cost",
            "pieceHealth" => "Piece health",
            "mealValue" => "Cooked meals",
            "treatment" => "Treatment",
            "fuelBurn" => "Fuel burn",
            "looseGrip" => "Grip on slippery ground",
            "crashDamage" => "Crash damage",
            "steerRate" => "Steering",
            "drawTime" => "Draw time",
            "queueSlots" => "Craft queue",
            _ => key,
        };

        /// <summary>
        /// Known keys get fixed titles, with "firearms" shown as "Ranged". Other keys have their
        /// first character upper-cased, which needs a non-empty string, as Rebuild guarantees by
        /// replacing blank groups with "body".
        /// </summary>
        private static string FormatGroupName(string group) => group.ToLowerInvariant() switch
        {
            "body" => "Body",
            "melee" => "Melee",
            "firearms" => "Ranged",
            "gathering" => "Gathering",
            "crafting" => "Crafting",
            "transport" => "Transport",
            _ => char.ToUpperInvariant(group[0]) + group[1..],
        };

        /// <summary>
        /// Unknown groups get an empty subtitle, which BuildSectionHeader then leaves out.
        /// </summary>
        private static string FormatGroupSubtitle(string group) => group.ToLowerInvariant() switch
        {
            "body" => "Locomotion, physical endurance & aquatic transit",
            "melee" => "Close-quarters physical weaponry & blades",
            "firearms" => "Guns, bows & marksmanship",
            "gathering" => "Resource extraction, timber felling & harvesting",
            "crafting" => "Building, cooking & tending wounds",
            "transport" => "Driving, boats & flying",
            _ => string.Empty,
        };
    }
}
