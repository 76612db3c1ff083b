/*
 * Builds a modal status card in one of three forms: an error box, a notice with an OK button, or a
 * loading card with a looping progress sweep and a lore entry. BuildScreen picks the form from
 * IsError and OnDismiss. Only the loading form, with no error and no dismiss callback, calls
 * GetOrPickConcept. That method keeps its choice in static fields shared by every instance, so
 * loading screens opened within twenty seconds of each other repeat the same entry. _Ready
 * switches the cursor to busy for any non-error screen.
 */
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Modal status report card with optional loading lore or a dismiss button.
/// </summary>
public sealed partial class StatusScreen : MenuScreen
{
    /// <summary>
    /// Accent colour for the underline beneath the tagline, used only in the error state.
    /// </summary>
    private static readonly Color ErrorAccent = new(0.85f, 0.28f, 0.24f, 0.8f);

    /// <summary>
    /// Titles here are compared by exact string equality with SeasonalCalendar.GetLoreConceptTitle,
    /// so a title edited here no longer gets the seasonal preference. The array must keep at least
    /// two entries, because the random pick divides by Length - 1.
    /// </summary>
    private static readonly LoadingConcept[] Concepts = new[]
    {
        new LoadingConcept("THE FIRST SPIRE", "“We build to remember who we were. We fight to forget what we are becoming.”"),
        new LoadingConcept("THE SANCTUARY PLATEAU", "A rare fifty-meter anchor of stability in a fractured world. Keep campfires burning to hold back the mist."),
        new LoadingConcept("THE NORDIC ARCHIPELAGO", "Glaciated granite skerries and boreal fjords. The islands are derived purely from seed—pristine terrain costs zero disk bytes."),
        new LoadingConcept("AURORAL IONOSPHERE", "Standing within a monolith's harmonic resonance grants the Attuned status, halting sanity erosion and panic."),
        new LoadingConcept("NORTHERN WAVE CASCADES", "FFT ocean waves evolve with synoptic wind speeds. Deep swells break into Jacobian foam along shallow rocky shores."),
        new LoadingConcept("DIRECTIONAL TIMBER HARVESTING", "Undercut notches direct falling trunks. A falling Scots pine carries real momentum—clear your escape path before the final chop."),
        new LoadingConcept("THE BLACKSMITH HEARTH", "Smelting copper and iron ingots requires a stone hearth and bellows. Advanced tools unlock deep mineral veins in outer frontier rings."),
        new LoadingConcept("VISCERAL SURVIVAL COMBAT", "The undead test structural load paths after dark. A two-handed shove staggers attackers and interrupts charging predators."),
        new LoadingConcept("VOLUMETRIC WEATHER FRONTS", "Raymarched cumulus cloud decks climb kilometers into the sky, casting dynamic directional shadows across alpine peaks."),
        new LoadingConcept("BOREAL WILDLIFE POPULATIONS", "Animal herds roam across 256m range cells. Unobserved populations simulate through closed-form formulas without per-tick CPU load."),
        new LoadingConcept("COASTAL EXPEDITIONS", "Restoring the Mule 4 jeep and Lom 8 assault boat requires field scavenging, but unlocks rapid exploration across distant islands."),
        new LoadingConcept("THE MIST SIEGE", "Always reinforce the base tier of palisades with stone. If the foundation log splinters, the entire vertical load fails."),
        new LoadingConcept("THE YULE BEACON", "In the longest night of the deep northern winter, early survivors lit great bonfires on granite ridges. Monoliths resonate with hearth warmth, holding the mist at bay."),
        new LoadingConcept("SAMHAIN VEIL ANOMALY", "Spectral phosphorescence drifts along outer skerry shoals as electromagnetic fields fluctuate. Attuned survivors report hearing faint harmonic whispers from lost memory archives."),
        new LoadingConcept("THE VERNAL AWAKENING", "Thawing permafrost releases ancient bio-luminescent spores across the land. Carved rune talismans unearthed in glacier melt hum with restored energy."),
        new LoadingConcept("THE MIDNIGHT SUN", "Seventy-two hours of unbroken sun over the Arctic frontier. Firefly populations peak along freshwater bogs as solar radiation supercharges radio transmitters."),
        new LoadingConcept("CANOPY SENESCENCE", "Scots pines stand dark and solemn while birch and aspen forests turn to molten gold. Strong offshore gales scatter leaves across survey waters."),
        new LoadingConcept("ARCTIC POLAR FRONT", "Sub-zero blizzard fronts sweep across the land from the high Arctic. Frost glazes granite cliffs and ocean waves turn to slush ice."),
        new LoadingConcept("FEAST OF LIGHT", "On the darkest night of the northern winter, survivors carry crowns of evergreen and burning beeswax candles through the frost. Warm golden halos push back the freezing gloom, marking an ancient unbroken vigil."),
        new LoadingConcept("THE VALBORG PYRES", "Great communal pyres of birch wood are ignited on granite hilltops to burn away winter's remnants and frighten off timber predators. Thermal updrafts carry incandescent embers into the twilight as choirs echo across the fjord."),
        new LoadingConcept("THE PERSEID TRANSIT", "Debris from ancient comets collides with the upper ionosphere during warm August nights. Blazing meteors leave ionized emerald and magnesium trails across the midnight sky, temporarily disrupting tactical radio telemetry."),
        new LoadingConcept("HÖSTBLÓT EQUINOX", "Day and night stand in fleeting astronomical equilibrium. Granaries are sealed with elderwood tar and the last sheaves of barley are offered at carved monolith markers before the winter darkness falls."),
        new LoadingConcept("THE POLAR NIGHT", "Three weeks where the sun never crosses the horizon above the 66th parallel. Under freezing perpetual twilight, atmospheric ice needles (diamond dust) catch the deep violet auroral skyshine in brilliant crystalline refraction.")
    };

    /// <summary>
    /// -1 means no entry has been chosen yet; being static, the choice outlives individual screens.
    /// </summary>
    private static int _currentConceptIndex = -1;
    /// <summary>
    /// Engine tick count, in milliseconds, taken when the current entry was chosen; the reuse
    /// window is measured from it.
    /// </summary>
    private static ulong _conceptAssignedAtMs;
    private const ulong ConceptReuseWindowMs = 20000UL;

    /// <summary>Picks a loading concept and keeps it for 20 seconds; with a 40% chance it prefers the current season's concept, otherwise it advances to a different random entry.</summary>
    /// <returns>The selected lore or survivor tip entry.</returns>
    private static LoadingConcept GetOrPickConcept()
    {
        var now = Time.GetTicksMsec();
        // The cached entry is reused while fewer than 20000 ms have passed since it was assigned;
        // for example, a second loading screen 5 s later shows the same lore.
        if (_currentConceptIndex >= 0 && (now - _conceptAssignedAtMs) < ConceptReuseWindowMs)
            return Concepts[_currentConceptIndex];

        // The season comes from the menu season setting, not the current date, so the preferred
        // title follows that setting.
        var season = SeasonalCalendar.GetPreset(GameSettings.MenuSeason);
        string seasonConcept = SeasonalCalendar.GetLoreConceptTitle(season.Season, season.Event);

        // With roughly 40% probability the seasonal entry is tried first; the other 60% goes
        // straight to the random pick below.
        if (GD.Randf() < 0.4f)
        {
            // Linear search by title; if no entry matches the seasonal title, control falls
            // through to the random pick.
            for (int i = 0; i < Concepts.Length; i++)
            {
                if (Concepts[i].LocationTitle == seasonConcept)
                {
                    _currentConceptIndex = i;
                    _conceptAssignedAtMs = now;
                    return Concepts[i];
                }
            }
        }

        // The offset is 1 to Length-1, so the result always differs from the current index. With
        // 23 entries, current 5 and Randi()%22 = 21, the result is (5+1+21)%23 = 4. When nothing
        // was chosen yet (-1), the result is 0..Length-2, so the first pick is never the last
        // entry.
        int nextIdx = (_currentConceptIndex + 1 + (int)(GD.Randi() % (Concepts.Length - 1))) % Concepts.Length;
        _currentConceptIndex = nextIdx;
        _conceptAssignedAtMs = now;
        return Concepts[nextIdx];
    }

    public required string Heading { get; init; }
    public required string Message { get; init; }
    public bool IsError { get; init; }
    public Action? OnDismiss { get; init; }

    /// <summary>
    /// Only error screens get a near-opaque backdrop; loading and notice screens leave what is
    /// behind them visible.
    /// </summary>
    protected override float BackdropAlpha => IsError ? 0.95f : 0f;
    protected override bool InstantEntrance => true;

    /// <summary>
    /// Initializes the screen and shows a busy cursor while not in error state.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        // The busy cursor signals ongoing work, so it is skipped when the screen reports an error.
        if (!IsError)
            MouseDefaultCursorShape = CursorShape.Busy;
    }

    /// <summary>
    /// Constructs game loading dialogs or error boxes, including dynamic progress spinners.
    /// </summary>
    protected override void BuildScreen()
    {
        LoadingConcept? loadingConcept = null;

        // Lore and the darkening vignette are reserved for plain loading screens; errors and
        // dismissable notices get neither.
        if (!IsError && OnDismiss == null)
        {
            loadingConcept = GetOrPickConcept();

            var vignette = new ColorRect
            {
                Name = "LoadingVignette",
                Color = new Color(0.02f, 0.03f, 0.05f, 0.40f),
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            UiKit.Fill(vignette);
            AddChild(vignette);
        }

        // The card is widened to 560 to make room for the lore paragraph; otherwise it is 480.
        var panel = BuildCard(loadingConcept != null ? 560 : 480);
        panel.AddChild(UiKit.ScreenTitle(Heading.ToUpperInvariant(), 28, null,
            IsError ? new Color(0.5f, 0.05f, 0.05f, 0.5f) : null));

        // An error always shows "PROTOCOL INTERRUPTED"; a non-error notice with OnDismiss has no
        // concept and falls back to "PLEASE STAND BY".
        string tagline = !IsError
            ? loadingConcept?.LocationTitle ?? "PLEASE STAND BY"
            : "PROTOCOL INTERRUPTED";

        panel.AddChild(UiKit.Tagline(tagline));
        panel.AddChild(UiKit.AccentLine(width: 260f, color: IsError ? ErrorAccent : null));

        panel.AddChild(UiKit.Gap(4));

        var messageLabel = UiKit.Text(Message, IsError ? UiKit.Bad : UiKit.Ink, size: 16);
        // The medium UI font is applied only when it has been loaded; otherwise the label keeps
        // its theme font.
        if (UiKit.FontUiMedium != null)
            messageLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
        panel.AddChild(messageLabel);

        // A dismiss callback turns the card into a notice: it adds the OK button and returns
        // before the progress sweep and lore are built.
        if (OnDismiss != null)
        {
            panel.AddChild(UiKit.Gap(12));
            panel.AddChild(UiKit.AmberAction("OK", OnDismiss));
            return;
        }

        panel.AddChild(UiKit.Gap(6));
        // Reached by every screen without OnDismiss, so an error screen with no dismiss callback
        // also shows the animated sweep.
        panel.AddChild(BuildProgressSweep());

        // Non-null only on the plain loading path, so errors never show lore here.
        if (loadingConcept != null)
        {
            panel.AddChild(UiKit.Gap(10));

            var conceptContainer = new VBoxContainer();
            conceptContainer.AddThemeConstantOverride("separation", 4);

            // The preset is looked up again here to get its status tagline, which is drawn in gold
            // above the lore text.
            string seasonTag = SeasonalCalendar.GetPreset(GameSettings.MenuSeason).StatusTagline;
            var tagLabel = UiKit.Tagline(seasonTag);
            tagLabel.AddThemeColorOverride("font_color", UiKit.Gold);
            conceptContainer.AddChild(tagLabel);

            // Left-aligned, word-wrapped text lets long lore entries flow inside the fixed card
            // width.
            var loreLabel = new Label
            {
                Text = loadingConcept.TipOrLore,
                HorizontalAlignment = HorizontalAlignment.Left,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            loreLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.88f, 0.92f, 0.90f));
            loreLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
            if (UiKit.FontLoreItalic != null)
                loreLabel.AddThemeFontOverride("font", UiKit.FontLoreItalic);

            conceptContainer.AddChild(loreLabel);
            panel.AddChild(conceptContainer);
        }
    }

    /// <summary>
    /// Creates an endlessly looping progress sweep bar animated by a tween.
    /// </summary>
    /// <returns>The track control containing the sweeping bar.</returns>
    private Control BuildProgressSweep()
    {
        // A 2-pixel track that clips its children, so the bar is hidden whenever it sits beyond
        // either edge.
        var track = new ColorRect
        {
            CustomMinimumSize = new Vector2(0f, 2f),
            Color = UiKit.BorderSubtle,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };

        // The bar is a fixed 110 pixels wide and is moved only by position; its size never
        // changes.
        var bar = new ColorRect
        {
            Color = UiKit.Gold,
            Size = new Vector2(110f, 2f),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        track.AddChild(bar);

        // SetLoops(0) repeats the tween forever; BindNode ties it to the track, so it stops with
        // that node rather than running on after the track leaves the tree.
        var tween = CreateTween().BindNode(track).SetLoops(0);
        tween.TweenMethod(Callable.From((float t) =>
        {
            // The width is read on every step, so the sweep adapts if the card resizes after
            // layout.
            var trackWidth = track.Size.X;
            // t runs 0 to 1 over 1.3 s. With a 480-pixel track, x goes from -110 (fully hidden
            // left) through 185 at t = 0.5 to 480 (fully hidden right).
            bar.Position = new Vector2(Mathf.Lerp(-bar.Size.X, trackWidth, t), 0f);
        }), 0f, 1f, 1.30f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);

        return track;
    }

    /// <summary>
    /// A loading screen entry pairing a title with lore text or a gameplay tip.
    /// </summary>
    /// <param name="LocationTitle">The title of the habitat, seasonal theme, or gameplay context.</param>
    /// <param name="TipOrLore">The descriptive lore text or actionable survivor tactic.</param>
    public record LoadingConcept(string LocationTitle, string TipOrLore);
}
