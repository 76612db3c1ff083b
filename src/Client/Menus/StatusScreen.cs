/*
 * Builds the centred status card shown while loading, after an error, or while awaiting
 * acknowledgement. BuildScreen picks the layout from IsError and OnDismiss: a plain loading screen
 * gets a vignette, a lore concept and a looping sweep bar; an error or dismissable screen gets no
 * concept; a set OnDismiss adds an OK button and leaves out the sweep. The concept choice lives in
 * static fields shared by every instance, so loading screens opened within twenty seconds of each
 * other show the same concept. SetMessage can change the message text once BuildScreen has created
 * the label.
 */
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Boot / loading screen with a visible lore concept and a calm indeterminate
/// sweep. When <see cref="IsError"/> is set it becomes an error card; when
/// <see cref="OnDismiss"/> is set it gains an amber OK to acknowledge.
/// </summary>
public sealed partial class StatusScreen : MenuScreen
{
    /// <summary>
    /// LocationTitle becomes the card's subtitle and TipOrLore the body text under the seasonal
    /// tagline.
    /// </summary>
    public record LoadingConcept(string LocationTitle, string TipOrLore);

    private static readonly Color ErrorAccent = new(0.85f, 0.28f, 0.24f, 0.8f);

    /// <summary>
    /// The picker needs at least two entries, since it divides by Length - 1; some titles are
    /// looked up by exact string match against the seasonal calendar's lore title.
    /// </summary>
    private static readonly LoadingConcept[] Concepts =
    [
        new("THE FIRST SPIRE", "“We build to remember who we were. We fight to forget what we are becoming.”"),
        new("THE SANCTUARY PLATEAU", "A rare fifty-meter anchor of stability in a fractured world. Keep campfires burning to hold back the mist."),
        new("THE NORDIC ARCHIPELAGO", "Glaciated granite skerries and boreal fjords. The islands are derived purely from seed—pristine terrain costs zero disk bytes."),
        new("AURORAL IONOSPHERE", "Standing within a monolith's harmonic resonance grants the Attuned status, halting sanity erosion and panic."),
        new("NORTHERN WAVE CASCADES", "FFT ocean waves evolve with synoptic wind speeds. Deep swells break into Jacobian foam along shallow rocky shores."),
        new("DIRECTIONAL TIMBER HARVESTING", "Undercut notches direct falling trunks. A falling Scots pine carries real momentum—clear your escape path before the final chop."),
        new("THE BLACKSMITH HEARTH", "Smelting copper and iron ingots requires a stone hearth and bellows. Advanced tools unlock deep mineral veins in outer frontier rings."),
        new("VISCERAL SURVIVAL COMBAT", "The undead test structural load paths after dark. A two-handed shove staggers attackers and interrupts charging predators."),
        new("VOLUMETRIC WEATHER FRONTS", "Raymarched cumulus cloud decks climb kilometers into the sky, casting dynamic directional shadows across alpine peaks."),
        new("BOREAL WILDLIFE POPULATIONS", "Animal herds roam across 256m range cells. Unobserved populations simulate through closed-form formulas without per-tick CPU load."),
        new("COASTAL EXPEDITIONS", "Restoring the Mule 4 jeep and Lom 8 assault boat requires field scavenging, but unlocks rapid exploration across distant islands."),
        new("THE MIST SIEGE", "Always reinforce the base tier of palisades with stone. If the foundation log splinters, the entire vertical load fails."),
        new("THE YULE BEACON", "In the longest night of the deep northern winter, early survivors lit great bonfires on granite ridges. Monoliths resonate with hearth warmth, holding the mist at bay."),
        new("SAMHAIN VEIL ANOMALY", "Spectral phosphorescence drifts along outer skerry shoals as electromagnetic fields fluctuate. Attuned survivors report hearing faint harmonic whispers from lost memory archives."),
        new("THE VERNAL AWAKENING", "Thawing permafrost releases ancient bio-luminescent spores across the land. Carved rune talismans unearthed in glacier melt hum with restored energy."),
        new("THE MIDNIGHT SUN", "Seventy-two hours of unbroken sun over the Arctic frontier. Firefly populations peak along freshwater bogs as solar radiation supercharges radio transmitters."),
        new("CANOPY SENESCENCE", "Scots pines stand dark and solemn while birch and aspen forests turn to molten gold. Strong offshore gales scatter leaves across survey waters."),
        new("ARCTIC POLAR FRONT", "Sub-zero blizzard fronts sweep across the land from the high Arctic. Frost glazes granite cliffs and ocean waves turn to slush ice."),
        new("FEAST OF LIGHT", "On the darkest night of the northern winter, survivors carry crowns of evergreen and burning beeswax candles through the frost. Warm golden halos push back the freezing gloom, marking an ancient unbroken vigil."),
        new("THE VALBORG PYRES", "Great communal pyres of birch wood are ignited on granite hilltops to burn away winter's remnants and frighten off timber predators. Thermal updrafts carry incandescent embers into the twilight as choirs echo across the fjord."),
        new("THE PERSEID TRANSIT", "Debris from ancient comets collides with the upper ionosphere during warm August nights. Blazing meteors leave ionized emerald and magnesium trails across the midnight sky, temporarily disrupting tactical radio telemetry."),
        new("HÖSTBLÓT EQUINOX", "Day and night stand in fleeting astronomical equilibrium. Granaries are sealed with elderwood tar and the last sheaves of barley are offered at carved monolith markers before the winter darkness falls."),
        new("THE POLAR NIGHT", "Three weeks where the sun never crosses the horizon above the 66th parallel. Under freezing perpetual twilight, atmospheric ice needles (diamond dust) catch the deep violet auroral skyshine in brilliant crystalline refraction.")
    ];

    /// <summary>
    /// Index of the concept last shown, shared by all instances; -1 means none has been picked yet.
    /// </summary>
    private static int _currentConceptIndex = -1;
    /// <summary>
    /// Time.GetTicksMsec value taken when the current concept was picked; it starts the reuse
    /// window.
    /// </summary>
    private static ulong _conceptAssignedAtMs;
    private const ulong ConceptReuseWindowMs = 20000;

    public required string Heading { get; init; }

    public required string Message { get; init; }

    public bool IsError { get; init; }

    public System.Action? OnDismiss { get; init; }

    /// <summary>
    /// Set by BuildScreen; stays null until then, which SetMessage checks.
    /// </summary>
    private Label? _messageLabel;

    protected override float BackdropAlpha => IsError ? 0.95f : 0f;
    protected override bool InstantEntrance => true;

    /// <summary>
    /// Does nothing if the screen is not built yet or the label has been freed, so callers can
    /// update progress text at any time without rebuilding the card.
    /// </summary>
    public void SetMessage(string text)
    {
        if (_messageLabel != null && GodotObject.IsInstanceValid(_messageLabel))
        {
            _messageLabel.Text = text;
        }
    }

    /// <summary>
    /// Returns the cached concept inside the reuse window; otherwise it may take the concept
    /// matching the current menu season, else a random one that differs from the last, and records
    /// the pick time.
    /// </summary>
    private static LoadingConcept GetOrPickConcept()
    {
        var now = Time.GetTicksMsec();
        // Ticks only grow, so the unsigned difference cannot wrap; a pick at 1000 ms is reused
        // until 21000 ms.
        if (_currentConceptIndex >= 0 && now - _conceptAssignedAtMs < ConceptReuseWindowMs)
        {
            return Concepts[_currentConceptIndex];
        }

        var preset = SeasonalCalendar.GetPreset(Zalteno.Core.App.GameSettings.MenuSeason);
        string eventLoreTitle = SeasonalCalendar.GetLoreConceptTitle(preset.Season, preset.Event);

        // A 40% chance to prefer the seasonal concept; if no title matches, control falls through
        // to the random pick.
        if (GD.Randf() < 0.4f)
        {
            for (int i = 0; i < Concepts.Length; i++)
            {
                if (Concepts[i].LocationTitle == eventLoreTitle)
                {
                    _currentConceptIndex = i;
                    _conceptAssignedAtMs = now;
                    return Concepts[i];
                }
            }
        }

        // Adds a random step of 1 to Length - 1 to the last index, so the same concept never comes
        // twice in a row; with 23 entries, index 5 and a remainder of 3 give 9, and index 22 with
        // a remainder of 0 wraps to 0.
        _currentConceptIndex = (_currentConceptIndex + 1 + (int)(GD.Randi() % (uint)(Concepts.Length - 1))) % Concepts.Length;
        _conceptAssignedAtMs = now;
        return Concepts[_currentConceptIndex];
    }

    public override void _Ready()
    {
        base._Ready();
        // Error cards keep the normal cursor, since they are not waiting on work.
        if (!IsError)
        {
            MouseDefaultCursorShape = CursorShape.Wait;
        }
    }

    protected override void BuildScreen()
    {
        LoadingConcept? concept = null;
        // A concept and vignette appear only on a plain loading screen, not on error or
        // acknowledge cards.
        if (!IsError && OnDismiss == null)
        {
            concept = GetOrPickConcept();

            // Background vignette to let user focus on concepts
            var vignette = new ColorRect
            {
                Name = "LoadingVignette",
                Color = new Color(0.02f, 0.03f, 0.05f, 0.4f),
                MouseFilter = MouseFilterEnum.Ignore,
            };
            UiKit.Fill(vignette);
            AddChild(vignette);
        }

        // The wider card leaves room for the lore text.
        var panel = BuildCard(concept != null ? 560 : 480);

        panel.AddChild(UiKit.ScreenTitle(
            Heading.ToUpperInvariant(),
            28,
            null,
            IsError ? new Color(0.5f, 0.05f, 0.05f, 0.5f) : null));

        // Loading screens show the concept title here; the others use a fixed phrase for their
        // state.
        string subtitle = concept != null ? concept.LocationTitle : (IsError ? "PROTOCOL INTERRUPTED" : "PLEASE STAND BY");
        panel.AddChild(UiKit.Tagline(subtitle));

        panel.AddChild(UiKit.AccentLine(260, IsError ? ErrorAccent : null));
        panel.AddChild(UiKit.Gap(4));

        // The field keeps this label so SetMessage can change its text later.
        _messageLabel = UiKit.Text(Message, IsError ? UiKit.Bad : UiKit.Ink, 16);
        if (UiKit.FontUiMedium != null)
        {
            _messageLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
        }

        panel.AddChild(_messageLabel);

        // The OK button calls OnDismiss, and the early return leaves out the sweep and lore, since
        // nothing is loading.
        if (OnDismiss != null)
        {
            panel.AddChild(UiKit.Gap(12));
            panel.AddChild(UiKit.AmberAction("OK", OnDismiss));
            return;
        }

        panel.AddChild(UiKit.Gap(6));
        panel.AddChild(BuildProgressSweep());

        if (concept != null)
        {
            panel.AddChild(UiKit.Gap(10));
            
            var loreScroll = new VBoxContainer();
            loreScroll.AddThemeConstantOverride("separation", 4);

            // The preset is read again from the settings so the gold tagline matches the same
            // MenuSeason the concept was picked for.
            var preset = SeasonalCalendar.GetPreset(Zalteno.Core.App.GameSettings.MenuSeason);
            var header = UiKit.Tagline(preset.StatusTagline);
            header.AddThemeColorOverride("font_color", UiKit.Gold);
            loreScroll.AddChild(header);

            var detailLabel = new Label
            {
                Text = concept.TipOrLore,
                HorizontalAlignment = HorizontalAlignment.Left,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            detailLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.88f, 0.92f, 0.9f));
            detailLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
            if (UiKit.FontLoreItalic != null)
            {
                detailLabel.AddThemeFontOverride("font", UiKit.FontLoreItalic);
            }

            loreScroll.AddChild(detailLabel);
            panel.AddChild(loreScroll);
        }
    }

    /// <summary>
    /// The 2 px track clips its contents, and the tween slides the 110 px gold bar from just past
    /// the left edge to just past the right edge; SetLoops with no count repeats it without end.
    /// </summary>
    private Control BuildProgressSweep()
    {
        var track = new ColorRect
        {
            CustomMinimumSize = new Vector2(0, 2),
            Color = UiKit.BorderSubtle,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };

        var bar = new ColorRect
        {
            Color = UiKit.Gold,
            Size = new Vector2(110, 2),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        track.AddChild(bar);

        // BindNode ties the tween to the track, so the loop stops when the track leaves the tree
        // instead of running on a freed bar.
        var tween = CreateTween().BindNode(track).SetLoops();

        tween.TweenMethod(Callable.From<float>(t =>
        {
            // The width is read on every step because the track's minimum width is 0 and its real
            // width comes from the layout after creation; with a 400 px track, t = 0.5 puts the
            // bar's left edge at 145.
            float width = track.Size.X;
            bar.Position = new Vector2(Mathf.Lerp(-bar.Size.X, width, t), 0);
        }), 0f, 1f, 1.3f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);

        return track;
    }
}
