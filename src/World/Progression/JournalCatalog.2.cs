/*
 * Defines an immutable journal note record and a fixed catalog of fourteen notes, each a static
 * readonly instance built with an object initializer. The notes are gathered twice: into a private
 * case-insensitive dictionary keyed by Id for lookup, and into an ordered read-only list for
 * enumeration. TryGet checks that dictionary first and falls back to NameFragments.All, so ids
 * defined here take precedence over any same id there. Get wraps TryGet and turns a miss into
 * null. Static field initializers run in textual order, so the notes must be declared before the
 * two collections that read them.
 */
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Progression
{
    /// <summary>
    /// Every property is required and init-only, so each object initializer below must set all
    /// eight or the code will not compile, and no property can be reassigned after construction.
    /// Being a record, two notes compare equal when all eight property values are equal.
    /// </summary>
    public sealed record JournalNote
    {
        /// <summary>
        /// Serves as the dictionary key in ById, where it is matched case-insensitively, so two
        /// notes whose ids differ only in letter case would land on the same key.
        /// </summary>
        public required string Id { get; init; }
        public required string Title { get; init; }
        public required string Subtitle { get; init; }
        /// <summary>
        /// Among the catalog entries below, four values appear: Protocol, FieldNote, Survival and
        /// Anomaly.
        /// </summary>
        public required NoteCategory Category { get; init; }
        public required string Quote { get; init; }
        /// <summary>
        /// Body text with line breaks embedded as \n and paragraphs separated by \n\n; bullets and
        /// numbering in the entries are literal characters inside the string.
        /// </summary>
        public required string Content { get; init; }
        public required string LocationHint { get; init; }
        /// <summary>
        /// Typed landmark kind from the Features namespace; LocationHint is only prose, and nothing
        /// here ties the two together, so editing one leaves the other unchanged.
        /// </summary>
        public required LandmarkKind LandmarkPreference { get; init; }
    }

    /// <summary>
    /// Holds no state that changes after type initialization: every field is static readonly and
    /// assigned by its initializer, and the dictionary is private, so callers reach it only through
    /// TryGet and Get.
    /// </summary>
    public static class JournalCatalog
    {
        /// <summary>
        /// One of two Protocol notes, both preferring Outpost. Content is built from concatenated
        /// string literals; since every operand is a constant, the compiler folds them into a
        /// single string, so the + form has no run-time cost.
        /// </summary>
        public static readonly JournalNote ProtocolInit = new()
        {
            Id = "protocol_init",
            Title = "Fragment 01: The Cold Protocol",
            Subtitle = "System Diagnostic // Core Boot Telemetry",
            Category = NoteCategory.Protocol,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“WARNING: Memory corruption detected. Entering the Fog.”",
            Content = "[SYSTEM BOOT SEQUENCE INITIATED]\n" +
                      "> Loading environment parameters... SUCCESS\n" +
                      "> Establishing structural physics... JOLT ACTIVE\n" +
                      "> Initializing weather patterns... HOST AUTHORITATIVE\n" +
                      "> Spawning vital metrics: [Health: 100%] [Stamina: 100%] [Sanity: CRITICAL]\n" +
                      "> WARNING: Memory corruption detected.\n" +
                      "> WARNING: Entering the Fog.\n\n" +
                      "Before the memories faded, there was only the cold text of the protocol. The North is vast, procedural, and bounded by grey mist. Hold to the high ground.",
            LocationHint = "Recovered from high ridge outpost ruins and monolith pads."
        };

        /// <summary>
        /// Lookups use the Id string, not the field name; because ById ignores case, both
        /// "awakening" and "Awakening" resolve to this note.
        /// </summary>
        public static readonly JournalNote Awakening = new()
        {
            Id = "awakening",
            Title = "Fragment 02: The Awakening",
            Subtitle = "Field Notebook // Ash & Canvas",
            Category = NoteCategory.FieldNote,
            LandmarkPreference = LandmarkKind.Clearing,
            Quote = "“My mind was a fog of vain memories—faint, dissipating echoes of a life I could no longer grasp.”",
            Content = "The air was thick and tasted of ash when I first opened my eyes. I was lying by a small canvas tent that I didn't remember pitching, shivering against the damp earth. I pulled my heavy jacket tighter, running a thumb over a stiff, embroidered patch sewn onto the shoulder: ZALTENO.\n\nIn the distant mountains, breaking through the atmospheric haze, stood a massive, pulsating black monolith. A low, rhythmic humming resonated in my chest, and then, as suddenly as I noticed it, the sound ceased.",
            LocationHint = "Left near coastal clearings and pioneer tent sites."
        };

        /// <summary>
        /// Prefers Outpost like most entries: of the fourteen notes, ten prefer Outpost, two
        /// Clearing (Awakening and SanctuaryPlateau) and two Settlement (RhythmOfSurvival and
        /// ArchitectLedger).
        /// </summary>
        public static readonly JournalNote FirstSpire = new()
        {
            Id = "first_spire",
            Title = "Fragment 03: The Silent Sentinel",
            Subtitle = "Inscribed Fragment // The First Spire",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“We build to remember who we were. We fight to forget what we are becoming.”",
            Content = "Towering sixty metres above the terrain, the black stone slab stands silent against the sky. Its tapered silhouette breaks the skyline for leagues. An amber seam pulses softly along its flanks—breathing in four-second intervals, steady like an artificial lung.\n\nAt the foot of the plinth, the fog parts. The constant pressure in the skull subsides. Here, sanity steadily returns even while darkness cloaks the valley below. Whatever built these sentinels left them as anchors of stability.",
            LocationHint = "Inscribed into the stepped stone plinth of a Monolith Spire."
        };

        /// <summary>
        /// The numbered biome list exists only as text: each item ends in \n and the list closes
        /// with \n\n before the final paragraph.
        /// </summary>
        public static readonly JournalNote SanctuaryPlateau = new()
        {
            Id = "sanctuary_plateau",
            Title = "Fragment 04: The Sanctuary Plateau",
            Subtitle = "Survey Log // Frontier Cartography",
            Category = NoteCategory.FieldNote,
            LandmarkPreference = LandmarkKind.Clearing,
            Quote = "“A perfect fifty-metre radius of safety. Everything beyond was swallowed by the rolling mist.”",
            Content = "The world materializes out of the fog only when daring to step forward, pulling distinct biomes from the ether:\n" +
                      "1. The Coastal Boundaries: Sandy shores dropping endlessly into a clipmap ocean.\n" +
                      "2. The Deep Forests: Dense pines where visibility drops to zero.\n" +
                      "3. The Frozen Peaks: Hostile blizzards that drain stamina in seconds.\n\n" +
                      "The quadtree terrain generates deterministically from the seed. Beyond the frontier lies copper, iron, and deep obsidian deposits.",
            LocationHint = "Found at high-elevation clearing pads overlooking valleys."
        };

        /// <summary>
        /// First of the two Survival notes, both preferring Settlement; the three bullet lines are
        /// separate literals each ending in \n, joined into one string.
        /// </summary>
        public static readonly JournalNote RhythmOfSurvival = new()
        {
            Id = "rhythm_of_survival",
            Title = "Fragment 05: The Rhythm of Survival",
            Subtitle = "Operative Manual // Vitals & Integrity",
            Category = NoteCategory.Survival,
            LandmarkPreference = LandmarkKind.Settlement,
            Quote = "“Daylight is a brief window of frantic labor.”",
            Content = "Survival depends on three delicate vitals:\n" +
                      "• Health: Physical attacks, falling, extreme cold. Restored by cooked nourishment.\n" +
                      "• Stamina: Sprinting, swinging tools, carrying heavy loads. Restored by pacing exertion.\n" +
                      "• Sanity: Darkness, fog exposure, proximity to horrors. Restored by firelight, shelter, and spires.\n\n" +
                      "Structural mechanics are unforgiving: calculate load-bearing physics. A roof without proper support beams collapses under its own weight.",
            LocationHint = "Recovered from abandoned settlement workshops and houses."
        };

        /// <summary>
        /// Two paragraphs: the \n\n at the end of the first literal is the only break, so the
        /// second literal starts a new paragraph directly.
        /// </summary>
        public static readonly JournalNote ArchitectLedger = new()
        {
            Id = "architect_ledger",
            Title = "Fragment 06: The Architect's Ledger",
            Subtitle = "Structural Notes // Palisade Reinforcement",
            Category = NoteCategory.Survival,
            LandmarkPreference = LandmarkKind.Settlement,
            Quote = "“Always reinforce the base tier of palisades with stone. The undead strike at the foundation.”",
            Content = "When the sun dips below the horizon, the host-authoritative weather turns violent. Storms roll in, and mist creeps up the hillsides. From within that mist come shambling undead hordes.\n\n" +
                      "The undead throw themselves against timber palisades. Wood groans under the assault. If the bottom log splinters, the entire vertical load fails. Anchor your perimeter on stone foundations and maintain a clear firing arc.",
            LocationHint = "Found in fortified settlement ruins and scrap yards."
        };

        /// <summary>
        /// Category is Anomaly even though it sits among the Fragment-titled notes, so Category
        /// alone does not separate the Fragment series from the Echo series.
        /// </summary>
        public static readonly JournalNote SanityErosion = new()
        {
            Id = "sanity_erosion",
            Title = "Fragment 07: The Erosion of the Mind",
            Subtitle = "Medical Log // The Panic Threshold",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“When I wander too far from the firelight, the world subtly unravels.”",
            Content = "More dangerous than the undead is the toll this place takes on the mind. Prolonged exposure to darkness and the edges of the fog corrodes rational thought.\n\n" +
                      "Symptoms of Sanity Depletion:\n" +
                      "• Auditory hallucinations: whispers in the wind, phantom footsteps.\n" +
                      "• Visual desaturation: the world loses its color, fading into sickly greys.\n" +
                      "• The Panic State: rapid heartbeat deafening all other sounds.\n\n" +
                      "Through the storm, faint campfires glow in the distance. Up to sixteen survivors trapped in this world.",
            LocationHint = "Recovered from outpost watchtowers and ruined campsites."
        };

        /// <summary>
        /// Last of the eight Fragment-titled notes; in All it comes immediately before the six Echo
        /// notes, keeping the two series contiguous.
        /// </summary>
        public static readonly JournalNote HorizonSignal = new()
        {
            Id = "horizon_signal",
            Title = "Fragment 08: The Horizon Signal",
            Subtitle = "Expedition Dispatch // The Outer Frontier",
            Category = NoteCategory.Protocol,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“The story of the Zalteno Protocol is simply how long we can hold back the mist.”",
            Content = "There is no clear end to this nightmare, no scripted escape. The story of the Zalteno Protocol is simply how long we can hold back the mist, and how much of our minds we can keep intact before the wilderness reclaims us.\n\n" +
                      "The North extends outward across concentric frontiers. Vehicle wrecks—Mule 4 jeeps and Wren 6 helicopters—can be restored with salvaged turbine parts. Keep moving. Maintain the flame.",
            LocationHint = "Discovered at vehicle crash sites and high outpost lookouts."
        };

        /// <summary>
        /// The field is named RootEcho but its Id is "root_echo_1", so the Echo ids run root_echo_1
        /// to root_echo_6 while the fields run RootEcho, RootEcho2 to RootEcho6; callers must look
        /// up by the id string.
        /// </summary>
        public static readonly JournalNote RootEcho = new()
        {
            Id = "root_echo_1",
            Title = "Echo 01: The Root Beneath",
            Subtitle = "Resonance Return // Spire Terminal, First Handshake",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“It was never a monument. It was a socket, and something has just been plugged into it.”",
            Content = "The seam went cold, then cyan. Not a colour I would have chosen for a machine that had been breathing amber for as long as I have been awake.\n\n" +
                      "Under my boots the ground answered. Not a tremor: a pressure, as when a hand is laid flat on a chest. Something long and branching runs beneath this ridge, and the spire is only the end of it that reaches the air.\n\n" +
                      "> HANDSHAKE ... PARTIAL\n" +
                      "> TERMINAL 1 OF ?: ONLINE\n" +
                      "> ROUTE TABLE: EMPTY\n" +
                      "> NEIGHBOURS: NONE ANSWERING\n\n" +
                      "It is asking who else is out there. I have no answer for it yet.",
            LocationHint = "Returned by a monolith when it is first attuned with a Resonance Cell."
        };

        /// <summary>
        /// Second Echo note; all six Echo notes share Category Anomaly and LandmarkPreference
        /// Outpost, so only Id, Title and text tell them apart.
        /// </summary>
        public static readonly JournalNote RootEcho2 = new()
        {
            Id = "root_echo_2",
            Title = "Echo 02: The Route Table",
            Subtitle = "Resonance Return // Passage Restored",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“It was not a tunnel. It was a nerve, and I have just taught it to carry signal again.”",
            Content = "The prop timbers took the weight and the dark gave way. Down here the walls are not stone the way the surface is stone: they are veined, quartz threaded through something that was once alive and is still, in a way I do not like, warm.\n\n" +
                      "> ROUTE TABLE: 1 ENTRY\n" +
                      "> LINK: STABLE\n" +
                      "> LATENCY: PERCEPTIBLE\n" +
                      "> NOTE: TRAVERSAL COSTS THE TRAVELLER\n\n" +
                      "Whatever this carries, it takes a little of the carrier with it. I think that is the memory. I think that is what the Fog has been made of.",
            LocationHint = "Returned when a passage between two nodes is first opened."
        };

        /// <summary>
        /// Third Echo note; its status lines are plain text in Content, each ending in \n, with
        /// \n\n before the closing paragraph.
        /// </summary>
        public static readonly JournalNote RootEcho3 = new()
        {
            Id = "root_echo_3",
            Title = "Echo 03: The Answer",
            Subtitle = "Resonance Return // Network Whole",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“A thing that has been calling into the dark for a very long time is owed a reply, and a reply is a kind of promise.”",
            Content = "They came down off the ridges all night, the whole grey congregation of them, and they did not want us. They wanted the light. They stood in rows at the edge of the held ground with their faces turned up to the seams, like people at a window.\n\n" +
                      "> NETWORK: COHERENT\n" +
                      "> TERMINALS: ALL ANSWERING\n" +
                      "> INDEX: 0.4% RESTORED\n" +
                      "> ORIGIN NODE: NOT LOCATED\n\n" +
                      "At dawn they simply stopped, and some of them sat down. I have not stopped thinking about that. Whatever they were, they were waiting to be remembered, and all we did was turn the lights on.",
            LocationHint = "Returned when the network's Surge night is survived."
        };

        /// <summary>
        /// Fourth Echo note, with a three-paragraph lead-in before its status block; the \n\n
        /// breaks are what separate the paragraphs.
        /// </summary>
        public static readonly JournalNote RootEcho4 = new()
        {
            Id = "root_echo_4",
            Title = "Echo 04: The Warden",
            Subtitle = "Resonance Return // Taproot Chamber",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“It was not guarding the Root from us. It was holding the door shut from the inside.”",
            Content = "It rose out of the ground the way a thought rises, slowly and then all at once. Bigger than the others, and slower, and it did not run. It stood between me and the plinth and it let me hit it.\n\n" +
                      "When it fell the seam went from cyan to something nearer white, and the ground under the node went still in a way I can only call settled.\n\n" +
                      "> NODE: ROOTED\n" +
                      "> KEYSTONE: SEATED\n" +
                      "> HELD GROUND: EXTENDED\n" +
                      "> CUSTODIAN: RELEASED\n\n" +
                      "It had a face, once. I think it was the first one who stayed behind to keep the others from coming up.",
            LocationHint = "Returned when the first Warden falls and a node is rooted."
        };

        /// <summary>
        /// Fifth Echo note; like the others it is reachable by its id through TryGet and listed in
        /// All.
        /// </summary>
        public static readonly JournalNote RootEcho5 = new()
        {
            Id = "root_echo_5",
            Title = "Echo 05: What the Root Remembers",
            Subtitle = "Resonance Return // Every Terminal Rooted",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“A project does not ask the stored whether they wished to be kept.”",
            Content = "All of them are held now, and in the quiet the network finally says its own name. Not Zalteno. That was the patch on the jacket, the employer's mark. The name is a long string of what I take to be people.\n\n" +
                      "> INDEX: 31% RESTORED\n" +
                      "> LATTICE: COHERENT\n" +
                      "> HOST CLASS: SURVIVOR (RE-INSTANTIATED)\n" +
                      "> ORIGIN NODE: LOCATED\n\n" +
                      "Survivor. Re-instantiated. It means us. The tent I do not remember pitching, the fog behind my eyes: we were not lucky to wake. We were run. The origin node is the First Spire, and it is asking us to choose what comes next.",
            LocationHint = "Returned when the last Warden falls and every node is rooted."
        };

        /// <summary>
        /// Last Echo note and the final entry in All, so enumerating All ends here.
        /// </summary>
        public static readonly JournalNote RootEcho6 = new()
        {
            Id = "root_echo_6",
            Title = "Echo 06: The First Spire",
            Subtitle = "Resonance Return // Convergence",
            Category = NoteCategory.Anomaly,
            LandmarkPreference = LandmarkKind.Outpost,
            Quote = "“I do not know if I am the one who remembers, or the one remembered. I chose anyway.”",
            Content = "It was never a lever. It was a question, put gently, by something that has had a very long time to think about how to ask.\n\n" +
                      "> CONVERGENCE: DECIDED\n" +
                      "> AUTHORITY: ALL SURVIVORS\n" +
                      "> REVERSIBLE: NO\n" +
                      "> THIS IS NOT THE END OF THE WORLD\n\n" +
                      "Whatever I chose, the sun came up. The wind went on across the water. I am still here, and so are you, and perhaps that is the answer the Root was asking for.",
            LocationHint = "Returned when the Convergence is chosen."
        };

        /// <summary>
        /// Keyed by each note's own Id, so changing an Id changes its lookup key. OrdinalIgnoreCase
        /// makes TryGet("ROOT_ECHO_3") return RootEcho3. Entries are added through the indexer, so
        /// a repeated id would silently replace the earlier note instead of throwing. This
        /// initializer must stay below the note fields: placed above them it would read null and
        /// fail when the type initializes.
        /// </summary>
        private static readonly Dictionary<string, JournalNote> ById = new(System.StringComparer.OrdinalIgnoreCase)
        {
            [ProtocolInit.Id] = ProtocolInit,
            [Awakening.Id] = Awakening,
            [FirstSpire.Id] = FirstSpire,
            [SanctuaryPlateau.Id] = SanctuaryPlateau,
            [RhythmOfSurvival.Id] = RhythmOfSurvival,
            [ArchitectLedger.Id] = ArchitectLedger,
            [SanityErosion.Id] = SanityErosion,
            [HorizonSignal.Id] = HorizonSignal,
            [RootEcho.Id] = RootEcho,
            [RootEcho2.Id] = RootEcho2,
            [RootEcho3.Id] = RootEcho3,
            [RootEcho4.Id] = RootEcho4,
            [RootEcho5.Id] = RootEcho5,
            [RootEcho6.Id] = RootEcho6
        };

        /// <summary>
        /// Fixes enumeration order independently of the dictionary; neither collection is built
        /// from the other, so a new note must be added to both ById and All, or it will be findable
        /// but not listed, or listed but not findable here.
        /// </summary>
        public static readonly IReadOnlyList<JournalNote> All =
        [
            ProtocolInit, Awakening, FirstSpire, SanctuaryPlateau,
            RhythmOfSurvival, ArchitectLedger, SanityErosion, HorizonSignal,
            RootEcho, RootEcho2, RootEcho3, RootEcho4, RootEcho5, RootEcho6
        ];

        /// <summary>
        /// Returns true when either ById or NameFragments.All knows the id, with note set to the
        /// match. A null id makes Dictionary.TryGetValue throw ArgumentNullException rather than
        /// return false.
        /// </summary>
        public static bool TryGet(string id, out JournalNote note)
        {
            // The || short-circuits: NameFragments.All is asked only after ById misses, so an id
            // present in both resolves to the catalog note. On a ById miss, note is set to null
            // and then overwritten by the second lookup's result.
            return ById.TryGetValue(id, out note) || NameFragments.All.TryGetValue(id, out note);
        }

        /// <summary>
        /// Null-returning form of TryGet: Get("awakening") returns Awakening, while Get on an id
        /// neither source knows returns null, so callers must check the result; a null id still
        /// throws, as in TryGet.
        /// </summary>
        public static JournalNote Get(string id)
        {
            return TryGet(id, out JournalNote note) ? note : null;
        }
    }
}
