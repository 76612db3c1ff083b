/*
 * Keeps a HUD column of status badges in sync with the player's condition. The constructor builds
 * one StatusBadge per entry of Badges, in array order, and adds each one hidden to a vertical
 * list. From then on _Process polls Vitals, Body and the time-of-day manager five times a second
 * and only toggles each badge's visibility, subtitle and timer. Because no badge is ever moved,
 * each condition keeps the same slot in the column. ActiveMask, Warning and ContentSize are read
 * by other code and are all derived from which badges are currently visible.
 */
namespace Zalteno.Core.Client.Status;

using System;
using Godot;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Sky;

/// <summary>
/// HUD column of live status icons. Badges stack one above another at fixed
/// positions and show or hide while their condition holds.
/// </summary>
public sealed partial class StatusEffectsView : Control
{
    /// <summary>
    /// Used both as the column's anchored width and as ContentSize.X; each badge asks for a minimum
    /// width of 196, so it fits inside this with a little to spare.
    /// </summary>
    public const float Width = 200f;
    /// <summary>
    /// Warmer ink for the soaked badge while a fire is drying it; UpdateTimer applies it to both
    /// the countdown text and the progress fill.
    /// </summary>
    private static readonly Color FireDryTimerInk = new(1f, 0.80f, 0.36f);

    /// <summary>A badge's identity. Readonly record struct so specs compare by value.</summary>
    public readonly record struct BadgeSpec(string Id, string Title, string Sub, Color Accent, UiGlyphs.BadgeIcon Icon);

    #region Demo snapshot (-- --badges)
    // All badges are hidden on a factory-fresh player, so the stacking reads as "empty"
    // in-game. Launching with `-- --badges` — the user args after the separator land in
    // OS's cmdline user args — forces every badge visible for screenshots.
    // No effect on normal launches.
    public static bool ShowAll { get; set; } = OS.GetCmdlineUserArgs().Contains("--badges");
    #endregion

    /// <summary>
    /// Every signalled condition, in a FIXED layout order — adding one never moves
    /// another badge.
    /// </summary>
    public static readonly BadgeSpec[] Badges =
    {
        new("burning",      "BURNING",     "Fire damage",             new(1.00f, 0.42f, 0.12f), UiGlyphs.BadgeIcon.Flame),
        new("overheating",  "OVERHEATING", "Extreme heat",            new(1.00f, 0.65f, 0.20f), UiGlyphs.BadgeIcon.Heat),
        new("freezing",     "FREEZING",    "Cold exposure",           new(0.40f, 0.80f, 1.00f), UiGlyphs.BadgeIcon.Frost),
        new("soaked",       "SOAKED",      "Wet clothes",             new(0.35f, 0.70f, 1.00f), UiGlyphs.BadgeIcon.Rain),
        new("panic",        "PANIC",       "Mind eroding",            new(0.80f, 0.45f, 1.00f), UiGlyphs.BadgeIcon.Panic),
        new("exhausted",    "EXHAUSTED",   "Pace exertion",           new(1.00f, 0.70f, 0.25f), UiGlyphs.BadgeIcon.Exhaust),
        new("rested",       "RESTED",      "Daylight safety",         new(1.00f, 0.88f, 0.40f), UiGlyphs.BadgeIcon.Warmth),
        new("bleeding",     "BLEEDING",    "Losing blood",            new(0.95f, 0.25f, 0.25f), UiGlyphs.BadgeIcon.Blood),
        new("starving",     "STARVING",    "Nothing left to burn",    new(0.90f, 0.55f, 0.22f), UiGlyphs.BadgeIcon.Starving),
        new("parched",      "PARCHED",     "Nothing left to drink",   new(0.35f, 0.72f, 1.00f), UiGlyphs.BadgeIcon.Parched),
        new("hurting",      "IN PAIN",     "Moving badly",            new(0.88f, 0.40f, 0.65f), UiGlyphs.BadgeIcon.Pain),
        new("attuned",      "ATTUNED",     "The monolith steadies you", new(1.00f, 0.72f, 0.28f), UiGlyphs.BadgeIcon.Attuned),
        new("warmed",       "WARMED",      "Protected from cold",     new(1.00f, 0.78f, 0.38f), UiGlyphs.BadgeIcon.Cozy),
        new("overloaded",   "OVERLOADED",  "Slowed // High drain",     new(0.96f, 0.38f, 0.24f), UiGlyphs.BadgeIcon.Overload),
    };

    /// <summary>
    /// Keyed by BadgeSpec.Id and filled in the constructor for every spec, so ActiveMask and
    /// Warning can index it directly. Ids must be unique: with a duplicate, both chips would be
    /// added to the list but only the second could ever be toggled.
    /// </summary>
    readonly Dictionary<string, StatusBadge> _badges = new();
    readonly VBoxContainer _list;
    /// <summary>
    /// Seconds left until the next poll; it starts at 0, so the first _Process call polls at once.
    /// </summary>
    double _pollTimer;

    /// <summary>The player body this list reads.</summary>
    public PlayerController? Body { get; set; }
    /// <summary>
    /// When Vitals is null, every vitals-based condition reads as false, so only ShowAll, rested
    /// (from the time of day) or Body's overload flag can make a badge visible.
    /// </summary>
    public PlayerVitals? Vitals { get; set; }

    /// <summary>Bitmask of currently-visible badges, bit i = Badges[i].</summary>
    public int ActiveMask
    {
        get
        {
            // Bit i mirrors Badges[i]; for example, burning (index 0) plus soaked (index 3) gives
            // 1 + 8 = 9. The 14 badges fit in an int, but a 32nd entry would reach the sign bit.
            int mask = 0;
            for (int i = 0; i < Badges.Length; i++)
                if (_badges[Badges[i].Id].Visible) mask |= 1 << i;
            return mask;
        }
    }

    // True whenever any non-ambient condition is live.
    // Ambient = steady-state mood the player doesn't act on.
    public bool Warning
    {
        get
        {
            // Rested, warmed and attuned are excluded by id, so only the acute badges raise a
            // warning; under ShowAll every badge is visible, so this returns true.
            foreach (var spec in Badges)
                if (!(spec.Id is "rested" or "warmed" or "attuned") && _badges[spec.Id].Visible) return true;
            return false;
        }
    }

    /// <summary>Natural column size for StatusPanel to size + offset against.</summary>
    public Vector2 ContentSize => new(Width, _list.GetCombinedMinimumSize().Y);

    public StatusEffectsView()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = InventoryTheme.ThemeVitals;
        // Placed top-left under the clock/vitals block.
        this.AnchorTopLeft(new Vector2(16, 244), new Vector2(Width, 0));

        _list = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Begin, MouseFilter = MouseFilterEnum.Ignore };
        // Six pixels of vertical gap between stacked chips.
        _list.AddThemeConstantOverride("separation", 6);
        _list.Fill();
        AddChild(_list);

        // Every chip is created once at FIXED order and only show/hides after that.
        // No reposition/reorder → the badges a player learns never shift position.
        foreach (var spec in Badges)
        {
            var badge = new StatusBadge(spec.Title, spec.Sub, spec.Accent, spec.Icon) { Visible = false };
            _badges[spec.Id] = badge;
            _list.AddChild(badge);
        }
    }

    /// <summary>m:ss countdown ("1:23"), h:mm:ss once an hour or more remains.</summary>
    public static string FormatTimer(float seconds)
    {
        // NaN, infinity, zero and negative values all collapse to "0:00".
        if (!float.IsFinite(seconds) || seconds <= 0f) return "0:00";
        // Rounds up, so 0.2 s still reads "0:01" rather than showing zero while the effect is
        // live. For example, 83.4 becomes 84 and gives "1:24"; 3725 gives "1:02:05".
        int total = Mathf.CeilToInt(seconds);
        int hours = total / 3600;
        int min   = total % 3600 / 60;
        int sec   = total % 60;
        if (hours <= 0) return $"{min}:{sec:00}";
        return $"{hours}:{min:00}:{sec:00}";
    }

    public override void _Process(double delta)
    {
        // Counts delta down and skips polling while time remains; leftover negative time is
        // discarded by the reset below, so polls run at most about five times per second whatever
        // the frame rate.
        if ((_pollTimer -= delta) > 0) return;
        _pollTimer = 0.2; // 5 Hz — plenty for vitals

        // Each signalled condition shows its badge independently; every badge is visible on
        // its own, never folded under another.
        bool burning = Vitals?.IsBurning ?? false;
        SetBadgeActive("burning", burning);
        if (_badges.TryGetValue("burning", out var burningBadge))
        {
            if (burning && Vitals != null)
            {
                // While burning and soaked at once, the subtitle changes to signal that the fire
                // is being put out.
                burningBadge.UpdateSub(Vitals.IsSoaked ? "Soaked · Snuffing" : "Fire damage");
                burningBadge.UpdateTimer(Vitals.BurnSecondsRemaining, Vitals.BurnFraction);
            }
            else if (ShowAll)
            {
                burningBadge.UpdateSub("Fire damage");
                // Fixed sample values so that demo screenshots show a filled timer and bar.
                burningBadge.UpdateTimer(6, 0.75f);
            }
            else burningBadge.UpdateTimer(null);
        }
        bool overheating = Vitals?.IsOverheating ?? false;
        SetBadgeActive("overheating", overheating);
        bool soaked = Vitals?.IsSoaked ?? false;
        SetBadgeActive("soaked", soaked);
        if (_badges.TryGetValue("soaked", out var soakedBadge))
        {
            if (soaked && Vitals != null)
            {
                float? soakedRemaining = Vitals.SoakedSecondsRemaining;
                // Drying by fire needs both a finite countdown and fire heat above 0.12; a null
                // countdown means the player is still getting wetter.
                bool drying = soakedRemaining != null && Vitals.FireDryingHeat > 0.12f;
                // Cases are tested in order: in water, then no countdown, then fire, then cab
                // warmth above 0.15, otherwise plain drying.
                string sub = Vitals.IsInWater
                    ? "In water"
                    : soakedRemaining == null
                        ? "Getting wetter"
                        : drying ? "Drying by fire" : Vitals.CabinWarmth > 0.15f ? "Drying in cab" : "Drying";
                // Maps wetness 30..100 onto the bar's 0..1; for example, wetness 65 gives 35/70 =
                // 0.5, and anything at or below 30 shows an empty bar.
                float progress = Mathf.Clamp((Vitals.CurrentWetness - 30f) / 70f, 0f, 1f);
                soakedBadge.UpdateSub(sub);
                soakedBadge.UpdateTimer(soakedRemaining, progress, drying ? FireDryTimerInk : null);
            }
            else if (ShowAll)
            {
                soakedBadge.UpdateSub("Drying by fire");
                soakedBadge.UpdateTimer(42, 0.62f, FireDryTimerInk);
            }
            else soakedBadge.UpdateTimer(null);
        }
        bool freezing = Vitals?.IsFreezing ?? false;
        SetBadgeActive("freezing", freezing);
        // Panic is derived locally from sanity below 35. Exhausted needs both conditions: sprint
        // locked out and stamina below 15.
        bool panic = Vitals != null && Vitals.CurrentSanity < 35f;
        SetBadgeActive("panic", panic);
        bool exhausted = Vitals != null && !Vitals.CanSprint && Vitals.CurrentStamina < 15f;
        SetBadgeActive("exhausted", exhausted);
        // Dawn / morning / afternoon with no acute condition reads as rested.
        bool rested = false;
        var ts = TimeManager.Instance;
        if (ts != null)
            rested = !freezing && !soaked && !panic && !burning && !overheating && ts.CurrentPhase is TimePhase.Morning or TimePhase.Dawn or TimePhase.Afternoon;
        SetBadgeActive("rested", rested);
        bool bleeding = Vitals?.IsBleeding ?? false;
        SetBadgeActive("bleeding", bleeding);
        if (_badges.TryGetValue("bleeding", out var bleedingBadge))
        {
            // Passing null for both arguments when not bleeding hides the countdown and the bar;
            // bleeding amount is read on a 0..100 scale, so 40 fills 0.4 of the bar.
            bleedingBadge.UpdateTimer(bleeding && Vitals != null ? Vitals.BleedingSecondsRemaining : null,
                bleeding && Vitals != null ? Mathf.Clamp(Vitals.CurrentBleeding / 100f, 0f, 1f) : null);
        }

        SetBadgeActive("starving", Vitals?.IsStarving ?? false);
        SetBadgeActive("parched", Vitals?.IsParched ?? false);
        bool hurting = Vitals?.IsInPain ?? false;
        SetBadgeActive("hurting", hurting);
        if (_badges.TryGetValue("hurting", out var hurtingBadge))
            hurtingBadge.UpdateTimer(hurting && Vitals != null ? Vitals.PainSecondsRemaining : null,
                hurting && Vitals != null ? Mathf.Clamp(Vitals.CurrentPain / 100f, 0f, 1f) : null);
        SetBadgeActive("attuned", Vitals?.IsAttuned ?? false);
        bool warmed = Vitals?.IsWarmed ?? false;
        SetBadgeActive("warmed", warmed);
        if (_badges.TryGetValue("warmed", out var warmedBadge))
        {
            if (warmed && Vitals != null)
            {
                float? warmedRemaining = Vitals.WarmedSecondsRemaining;
                // Fire heat above 0.12 takes priority. Otherwise, no countdown means ongoing
                // protection from cold, and a countdown means leftover warmth is fading.
                warmedBadge.UpdateSub(Vitals.FireDryingHeat > 0.12f ? "Warmed by fire"
                    : warmedRemaining == null ? "Protected from cold" : "Lingering warmth");
                // The bar appears only with a countdown, scaling stored fire warmth against 12;
                // for example, 6 gives 0.5, and anything above 12 shows a full bar.
                warmedBadge.UpdateTimer(warmedRemaining, warmedRemaining == null ? null
                    : Mathf.Clamp(Vitals.StoredFireWarmth / 12f, 0f, 1f));
            }
            else warmedBadge.UpdateTimer(null);
        }
        // Either source can set overload; `== true` treats a missing Vitals or Body as not
        // overloaded.
        bool overloaded = Vitals?.IsOverloaded == true || Body?.Overloaded == true;
        SetBadgeActive("overloaded", overloaded);
        // The subtitle is only rewritten while overloaded, so a hidden badge keeps its last text,
        // and under ShowAll alone it keeps the spec's subtitle.
        if (overloaded && _badges.TryGetValue("overloaded", out var overloadedBadge))
        {
            // With no Body the load factor defaults to 1, giving 0%. A load factor of 0.7 gives 30
            // and the text "-30% speed // Exhausting"; anything under 1% falls back to the generic
            // text.
            float percent = (1f - (Body?.LoadFactor ?? 1f)) * 100f;
            overloadedBadge.UpdateSub(percent >= 1f ? $"-{percent:0}% speed // Exhausting" : "Slowed // High drain");
        }
    }

    /// <summary>Show/hide without moving anything — badges live at fixed positions.</summary>
    void SetBadgeActive(string id, bool active)
    {
        // ORed in, so the demo flag can only show badges, never hide them; an unknown id is
        // silently ignored.
        active |= ShowAll; // demo override — see --badges
        if (_badges.TryGetValue(id, out var badge)) badge.Visible = active;
    }

    // Each condition is its own badge and they stack (wet-while-sick shows both
    // SOAKED and FREEZING).

    /// <summary>A small accent-bordered glass chip with a title, a subtitle, and —
    /// for acute conditions — a seconds-remaining readout over a thin
    /// progress bar.</summary>
    private sealed partial class StatusBadge : PanelContainer
    {
        private readonly Color _accent;
        /// <summary>
        /// The accent blended 55% toward white; the timer text returns to this whenever no colour
        /// override is passed.
        /// </summary>
        private readonly Color _defaultTimerColor;
        private readonly UiGlyphs.BadgeIcon _iconType;
        private readonly Label _subLabel;
        private readonly Label _timerLabel;
        private readonly Control _progressTrack;
        private readonly ColorRect _progressFill;
        public void UpdateSub(string sub)
        {
            // Assigns only when the text changed, so a steady subtitle is not rewritten on every
            // poll.
            if (_subLabel.Text != sub) _subLabel.Text = sub;
        }

        /// <summary>Shows the remaining timer + thin progress bar for acute conditions;
        /// pass null for a persistent (ambient) badge to hide both.</summary>
        public void UpdateTimer(float? remainingSeconds, float? progress = null, Color? timerColor = null)
        {
            // The countdown and the bar are controlled independently: a timer can appear without a
            // bar, and the reverse.
            if (remainingSeconds != null)
            {
                float seconds = remainingSeconds.Value;
                string timerText = FormatTimer(seconds);
                if (_timerLabel.Text != timerText) _timerLabel.Text = timerText;
                // The colour is reapplied on every call, so once the fire ink is no longer passed,
                // the timer falls back to its default colour on the next poll.
                _timerLabel.AddThemeColorOverride("font_color", timerColor ?? _defaultTimerColor);
                _timerLabel.Visible = true;
            }
            else _timerLabel.Visible = false;

            if (progress != null)
            {
                float clamped = Mathf.Clamp(progress.Value, 0f, 1f);
                // The fill is anchored inside the track with zero offsets, so its right anchor is
                // its width as a fraction of the track; 0.62 covers 62%.
                _progressFill.AnchorRight = clamped;
                // Without an override, the bar uses the raw accent, while the timer text uses the
                // lightened default colour.
                _progressFill.Color = timerColor ?? _accent;
                _progressTrack.Visible = true;
            }
            else _progressTrack.Visible = false;
        }

        public StatusBadge(string title, string sub, Color accent, UiGlyphs.BadgeIcon iconType)
        {
            _accent = accent;
            _defaultTimerColor = accent.Lerp(Colors.White, 0.55f);
            _iconType = iconType;
            MouseFilter = MouseFilterEnum.Ignore;
            // Fixed minimum size, so chips have the same height whether or not the bar row is
            // shown.
            CustomMinimumSize = new Vector2(196, 38);

            var panel = new HoloBox
            {
                Fill = new Color(0.020f, 0.050f, 0.080f, 0.88f),
                Accent = accent,
                TopGlow = 0.22f,
                CutCorner = HoloBox.Chamfer.TopRight,
                CutSize = 10,
                OpticBrackets = true,
                ContentMarginLeft = 8, ContentMarginRight = 10, ContentMarginTop = 5, ContentMarginBottom = 5,
            };
            AddThemeStyleboxOverride("panel", panel);

            var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            column.AddThemeConstantOverride("separation", 3);
            column.Fill();
            AddChild(column);

            var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 8);
            column.AddChild(row);

            // A 3-pixel-wide accent strip that stretches to the row's full height, at the left
            // edge of the icon-and-text row.
            var topBorder = new ColorRect
            {
                CustomMinimumSize = new Vector2(3, 0),
                Color = accent,
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            row.AddChild(topBorder);

            // The glyph uses the accent blended 25% toward white, a lighter tint than the timer's
            // 55%.
            var icon = new BadgeGlyphControl(accent.Lerp(Colors.White, 0.25f), iconType)
            {
                CustomMinimumSize = new Vector2(22, 22),
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            row.AddChild(icon);

            var textColumn = new VBoxContainer
            {
                MouseFilter  = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            textColumn.AddThemeConstantOverride("separation", 0);
            row.AddChild(textColumn);

            var titleRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            titleRow.AddThemeConstantOverride("separation", 6);
            textColumn.AddChild(titleRow);

            var titleLabel = new Label
            {
                Text         = title,
                MouseFilter  = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ThemeTypeVariation = "StatusTitle",
            };
            // Each font override is applied only when the font is loaded; otherwise the theme's
            // font is used.
            if (UiKit.FontUiBold != null) titleLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
            titleLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
            titleLabel.AddThemeColorOverride("font_color", accent.Lerp(Colors.White, 0.35f));
            titleLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.95f));
            titleLabel.AddThemeConstantOverride("shadow_offset_x", 1);
            titleLabel.AddThemeConstantOverride("shadow_offset_y", 1);
            titleLabel.AddThemeConstantOverride("shadow_outline_size", 2);
            titleRow.AddChild(titleLabel);

            // Shares the title row, right-aligned after the expanding title, and stays hidden
            // until UpdateTimer receives a value.
            _timerLabel = new Label
            {
                Text               = "",
                Visible            = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                MouseFilter        = MouseFilterEnum.Ignore,
                ThemeTypeVariation = "StatusTitle",
            };
            if (UiKit.FontUiBold != null) _timerLabel.AddThemeFontOverride("font", UiKit.FontUiBold);
            _timerLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
            _timerLabel.AddThemeColorOverride("font_color", _defaultTimerColor);
            _timerLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.95f));
            _timerLabel.AddThemeConstantOverride("shadow_offset_x", 1);
            _timerLabel.AddThemeConstantOverride("shadow_offset_y", 1);
            _timerLabel.AddThemeConstantOverride("shadow_outline_size", 2);
            titleRow.AddChild(_timerLabel);

            var subLabel = new Label
            {
                Text         = sub,
                MouseFilter  = MouseFilterEnum.Ignore,
                ThemeTypeVariation = "StatusSub",
            };
            if (UiKit.FontUiMedium != null) subLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
            subLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(12));
            subLabel.AddThemeColorOverride("font_color", new Color(0.90f, 0.95f, 0.98f, 0.95f));
            subLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.95f));
            subLabel.AddThemeConstantOverride("shadow_offset_x", 1);
            subLabel.AddThemeConstantOverride("shadow_offset_y", 1);
            subLabel.AddThemeConstantOverride("shadow_outline_size", 2);
            textColumn.AddChild(subLabel);
            // Kept so that UpdateSub can change the subtitle later; the title label is not kept
            // because it never changes.
            _subLabel = subLabel;

            // A 2-pixel faint track that is hidden until a progress value is given.
            _progressTrack = new ColorRect
            {
                CustomMinimumSize     = new Vector2(0, 2),
                Color                 = new Color(1f, 1f, 1f, 0.12f),
                MouseFilter           = MouseFilterEnum.Ignore,
                Visible               = false,
            };
            // Starts full width (right anchor 1) until the first UpdateTimer call with a progress
            // value sets the fraction.
            _progressFill = new ColorRect
            {
                AnchorLeft = 0f, AnchorTop = 0f, AnchorRight = 1f, AnchorBottom = 1f,
                OffsetLeft = 0, OffsetTop = 0, OffsetRight = 0, OffsetBottom = 0,
                Color = accent,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _progressTrack.AddChild(_progressFill);
            // Added to the outer column rather than the row, so the bar sits beneath the icon,
            // text and strip and spans the chip's content width.
            column.AddChild(_progressTrack);
        }

private sealed partial class BadgeGlyphControl : Control
        {
            private readonly Color _color;
            private readonly UiGlyphs.BadgeIcon _type;

            /// <summary>
            /// Stores the colour and icon type to draw; nothing else is kept.
            /// </summary>
            public BadgeGlyphControl(Color color, UiGlyphs.BadgeIcon type) { _color = color; _type = type; }

            public override void _Draw()
            {
                var size = Size;
                // Skips drawing until layout has given the control a non-zero size.
                if (size.X <= 0 || size.Y <= 0) return;
                // Drawing is delegated to UiGlyphs.Badge, which receives this control, the icon
                // type, the current size and the tint.
                UiGlyphs.Badge(this, _type, size, _color);
            }
        }
    }
}
