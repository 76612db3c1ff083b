/*
 * Shows a column of condition badges on the left edge of the screen, driven each frame by the
 * player's vitals and the time of day. The constructor builds all nine badges once, hidden, stores
 * them by string id and adds them to a centred vertical list. _Process then recomputes every
 * condition and SetBadgeActive switches the matching badge's visibility. StatusBadge lays out a
 * styled panel holding a drawn glyph and two labels, and BadgeGlyphControl draws one of five
 * vector shapes in the badge's accent colour.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.World;

namespace Zalteno.Core.Client.Status;

// Left-edge vital HUD — each active condition is a badge with a fixed glyph.
// Shown only while affected.
public sealed partial class StatusEffectsView : Control
{
    /// <summary>
    /// Several conditions share one shape and differ only by accent colour: Droplet serves soaked,
    /// bleeding and parched, Exhaust serves exhausted and starving, and Panic serves panic and
    /// pain.
    /// </summary>
    private enum BadgeIconType
    {
        Frost,
        Droplet,
        Panic,
        Exhaust,
        Warmth
    }
    
    private sealed partial class StatusBadge : PanelContainer
    {
        private readonly Color _accent;
        private readonly BadgeIconType _iconType;

        /// <summary>
        /// Builds the node tree panel, row, glyph and a column with a title and a subtitle; every
        /// node created here ignores the mouse.
        /// </summary>
        public StatusBadge(string title, string sub, Color accent, BadgeIconType iconType)
        {
            _accent = accent;
            _iconType = iconType;
            MouseFilter = MouseFilterEnum.Ignore;
            CustomMinimumSize = new Vector2(160, 32);

            // The border keeps the accent's RGB but always uses alpha 0.70, whatever alpha the
            // accent carries.
            var stylebox = InventoryTheme.Box(
                new Color(0.09f, 0.11f, 0.14f, 0.90f),
                new Color(accent.R, accent.G, accent.B, 0.70f),
                1, 4);
            stylebox.ContentMarginLeft = 6;
            stylebox.ContentMarginRight = 8;
            stylebox.ContentMarginTop = 4;
            stylebox.ContentMarginBottom = 4;
            AddThemeStyleboxOverride("panel", stylebox);

            var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 6);
            UiKit.Fill(row);
            AddChild(row);

            var glyph = new BadgeGlyphControl(accent, iconType)
            {
                CustomMinimumSize = new Vector2(20, 20),
                MouseFilter = MouseFilterEnum.Ignore
            };
            row.AddChild(glyph);

            var textCol = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            // A separation of -1 pulls the subtitle one pixel up under the title, so the two
            // labels read as one block.
            textCol.AddThemeConstantOverride("separation", -1);
            row.AddChild(textCol);

            var titleLabel = new Label
            {
                Text = title,
                MouseFilter = MouseFilterEnum.Ignore,
                ThemeTypeVariation = "StatusTitle"
            };
            // The bold font is set only when it has loaded; otherwise the label keeps whatever
            // font the theme gives the StatusTitle variation.
            if (UiKit.FontUiBold != null)
            {
                titleLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
            }
            titleLabel.AddThemeFontSizeOverride("font_size", 16);
            titleLabel.AddThemeColorOverride("font_color", accent);
            textCol.AddChild(titleLabel);

            var subLabel = new Label
            {
                Text = sub,
                MouseFilter = MouseFilterEnum.Ignore,
                ThemeTypeVariation = "StatusSub"
            };
            if (UiKit.FontUiMedium != null)
            {
                subLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
            }
            subLabel.AddThemeFontSizeOverride("font_size", 14);
            subLabel.AddThemeColorOverride("font_color", new Color(0.60f, 0.64f, 0.70f, 1.0f));
            textCol.AddChild(subLabel);
        }

        private sealed partial class BadgeGlyphControl : Control
        {
            private readonly Color _color;
            private readonly BadgeIconType _type;

            public BadgeGlyphControl(Color color, BadgeIconType type)
            {
                _color = color;
                _type = type;
            }

            /// <summary>
            /// All coordinates come from the current Size, so the glyph scales if the row stretches
            /// it past 20x20. Frost draws a vertical line, a horizontal line and two diagonals
            /// inset by 4; at 20x20 the diagonals run from (4,4) to (16,16).
            /// </summary>
            public override void _Draw()
            {
                var size = Size;
                var center = size * 0.5f;

                switch (_type)
                {
                    case BadgeIconType.Frost: 
                        DrawLine(new Vector2(center.X, 2), new Vector2(center.X, size.Y - 2), _color, 1.5f);
                        DrawLine(new Vector2(2, center.Y), new Vector2(size.X - 2, center.Y), _color, 1.5f);
                        DrawLine(new Vector2(4, 4), new Vector2(size.X - 4, size.Y - 4), _color, 1.2f);
                        DrawLine(new Vector2(size.X - 4, 4), new Vector2(4, size.Y - 4), _color, 1.2f);
                        break;
                    case BadgeIconType.Droplet:
                        // At 20x20 the points are (10,2), (5,12), (6,18), (14,18) and (15,12): a
                        // drop with its point at the top.
                        var points = new[]
                        {
                            new Vector2(center.X, 2),
                            new Vector2(center.X - 5, center.Y + 2),
                            new Vector2(center.X - 4, size.Y - 2),
                            new Vector2(center.X + 4, size.Y - 2),
                            new Vector2(center.X + 5, center.Y + 2)
                        };
                        DrawColoredPolygon(points, _color);
                        break;
                    case BadgeIconType.Panic:
                        DrawCircle(center, 5.5f, _color);
                        // The inner disc is painted in a dark colour close to the badge
                        // background, not cleared, so the outer circle reads as a ring.
                        DrawCircle(center, 2.5f, new Color(0.08f, 0.09f, 0.12f, 1.0f));
                        break;
                    case BadgeIconType.Exhaust:
                        // At 20x20 the two strokes meet at (10,15), forming a downward chevron.
                        DrawLine(new Vector2(3, 5), new Vector2(center.X, size.Y - 5), _color, 2.0f);
                        DrawLine(new Vector2(size.X - 3, 5), new Vector2(center.X, size.Y - 5), _color, 2.0f);
                        break;
                    case BadgeIconType.Warmth:
                        // A disc of radius 4 with four 2-pixel rays at the edge midpoints.
                        DrawCircle(center, 4.0f, _color);
                        DrawLine(new Vector2(center.X, 1), new Vector2(center.X, 3), _color, 1.5f);
                        DrawLine(new Vector2(center.X, size.Y - 1), new Vector2(center.X, size.Y - 3), _color, 1.5f);
                        DrawLine(new Vector2(1, center.Y), new Vector2(3, center.Y), _color, 1.5f);
                        DrawLine(new Vector2(size.X - 1, center.Y), new Vector2(size.X - 3, center.Y), _color, 1.5f);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Every badge lives in this list, and the order of the RegisterBadge calls fixes their
    /// top-to-bottom order.
    /// </summary>
    private readonly VBoxContainer _list;

    public PlayerController? Body { get; set; }
    public PlayerVitals? Vitals { get; set; }
    /// <summary>
    /// Keys are the ids used by _Process.
    /// </summary>
    private readonly Dictionary<string, StatusBadge> _badges = new();

    public StatusEffectsView()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = InventoryTheme.ThemeVitals;

        // Left edge, vertically centred; a fixed-size list.
        UiKit.AnchorCenterLeft(this, new Vector2(16, -20), new Vector2(184, 240));

        // Box containers skip hidden children during layout, so the visible badges close up and
        // stay grouped around the vertical middle.
        _list = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _list.AddThemeConstantOverride("separation", 6);
        UiKit.Fill(_list);
        AddChild(_list);
        
        // The first argument is the lookup key, the second and third are display text.
        RegisterBadge("freezing", "FREEZING", "Cold exposure", new Color(0.40f, 0.75f, 0.95f, 1.0f), BadgeIconType.Frost);
        RegisterBadge("soaked", "SOAKED", "Wet clothes", new Color(0.30f, 0.60f, 0.90f, 1.0f), BadgeIconType.Droplet);
        RegisterBadge("panic", "PANIC", "Mind eroding", new Color(0.70f, 0.40f, 0.95f, 1.0f), BadgeIconType.Panic);
        RegisterBadge("exhausted", "EXHAUSTED", "Pace exertion", new Color(0.95f, 0.65f, 0.25f, 1.0f), BadgeIconType.Exhaust);
        RegisterBadge("rested", "RESTED", "Daylight safety", new Color(0.85f, 0.75f, 0.35f, 1.0f), BadgeIconType.Warmth);
        RegisterBadge("bleeding", "BLEEDING", "Losing blood", new Color(0.88f, 0.22f, 0.22f, 1.0f), BadgeIconType.Droplet);
        RegisterBadge("starving", "STARVING", "Nothing left to burn", new Color(0.80f, 0.50f, 0.22f, 1.0f), BadgeIconType.Exhaust);
        RegisterBadge("parched", "PARCHED", "Nothing left to drink", new Color(0.30f, 0.62f, 0.90f, 1.0f), BadgeIconType.Droplet);
        RegisterBadge("hurting", "IN PAIN", "Moving badly", new Color(0.78f, 0.35f, 0.55f, 1.0f), BadgeIconType.Panic);
    }

    private void RegisterBadge(string id, string title, string sub, Color accent, BadgeIconType icon)
    {
        var badge = new StatusBadge(title, sub, accent, icon);
        // Badges start hidden, so nothing shows until the first _Process has evaluated the
        // conditions.
        badge.Visible = false;
        // The indexer overwrites a repeated id, and the earlier badge stays in _list but can no
        // longer be reached.
        _badges[id] = badge;
        _list.AddChild(badge);
    }

    /// <summary>
    /// Polls the state every frame and sets every badge, so a badge follows its condition within
    /// one frame whichever way it changes.
    /// </summary>
    public override void _Process(double delta)
    {
        // Comparing with true turns a null Vitals into false, so a missing Vitals counts as no
        // condition.
        bool isSoaked = Vitals?.IsSoaked == true;
        SetBadgeActive("soaked", isSoaked);

        bool isFreezing = Vitals?.IsFreezing == true;
        SetBadgeActive("freezing", isFreezing);

        // The test is strict: a sanity of 34.9 shows PANIC and 35 does not.
        bool isPanic = Vitals != null && Vitals.CurrentSanity < 35f;
        SetBadgeActive("panic", isPanic);

        // Both parts must hold; a stamina of 10 while CanSprint is still true leaves the badge
        // hidden.
        bool isExhausted = Vitals != null && !Vitals.CanSprint && Vitals.CurrentStamina < 15f;
        SetBadgeActive("exhausted", isExhausted);

        // Rested reuses this frame's freezing, soaked and panic flags, but exhaustion does not
        // block it. It needs a TimeManager and only does not depend on Vitals, so with Vitals null
        // it can show during Dawn, Morning or Afternoon.
        bool rested = false;
        var tm = TimeManager.Instance;
        if (tm != null)
        {
            rested = !isFreezing && !isSoaked && !isPanic && 
                     (tm.CurrentPhase == TimePhase.Morning || tm.CurrentPhase == TimePhase.Dawn || tm.CurrentPhase == TimePhase.Afternoon);
        }
        SetBadgeActive("rested", rested);

        SetBadgeActive("bleeding", Vitals?.IsBleeding == true);
        SetBadgeActive("starving", Vitals?.IsStarving == true);
        SetBadgeActive("parched", Vitals?.IsParched == true);
        SetBadgeActive("hurting", Vitals?.IsInPain == true);
    }

    private void SetBadgeActive(string id, bool active)
    {
        // An id that was never registered is ignored without any error.
        if (_badges.TryGetValue(id, out var badge))
        {
            badge.Visible = active;
        }
    }
}
