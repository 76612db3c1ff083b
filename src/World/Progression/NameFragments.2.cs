using System;
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// The Architect's four-part signature, reassembled from what the world gives
/// back. Score 3.7 asked "Who are you?" fourteen times, at the end, and then
/// stopped — the game never said the answer was somewhere to look.
///
/// Each slot has four variants, and the variant a player gets is keyed to
/// their account id (the same identity that so far says nothing). Two
/// players' fragments therefore differ; one player's own fragment does not
/// move as the world is reloaded.
///
/// The three earlier lines are each pinned to a kind of landmark, so that
/// "three times awake" is something a player does rather than something
/// three rooms hoped to stumble into.
/// </summary>
public static class NameFragments {
    public const int Slots    = 3;
    public const int Variants = 4;

    /// <summary>
    /// Built on the first read of All and kept for the life of the process.
    /// </summary>
    private static Dictionary<string, JournalNote>? _built;

    /// <summary>
    /// slot is 0 to 2 and variant 0 to 3. Any other pair names no entry in All.
    /// </summary>
    public static string IdOf(int slot, int variant) => $"fragment_{slot}_{variant}";

    /// <summary>
    /// Which variant this player has for a slot. Keyed to the account id and
    /// the world seed, so logging in again restores the same one.
    ///
    /// FNV-1a rather than <see cref="HashCode.Combine"/>, because the
    /// framework hash is randomised per process and this must survive a
    /// restart.
    /// </summary>
    public static int VariantFor(string account, int worldSeed, int slot) {
        // An empty account skips the loop, leaving the result keyed to the world seed and slot
        // alone.
        uint h = 2166136261u;
        foreach (char c in account) h = (h ^ c) * 16777619u;
        // A negative seed is reinterpreted bit for bit as uint, so it still hashes the same on
        // every run.
        h = (h ^ (uint)worldSeed) * 16777619u;
        // slot + 1 keeps slot 0 from XORing in a zero.
        h = (h ^ (uint)(slot + 1)) * 16777619u;
        // Folds high bits down before the modulo, since % 4 keeps only the lowest two bits.
        h ^= h >> 15;
        // h is unsigned, so the result is always 0 to 3.
        return (int)(h % Variants);
    }

    public static string NoteFor(string account, int worldSeed, int slot)
        => IdOf(slot, VariantFor(account, worldSeed, slot));

    public static IReadOnlyDictionary<string, JournalNote> All => _built ??= BuildAll();

    // ── §4: The Name Fragment that completes the answer ──────────────────

    /// <summary>
    /// The fourth line of the Architect's signature. Score 4.9 ended on "Who
    /// are you?" with nothing to answer it with: the three Name Fragments say
    /// where the name was taken from, and not one of them names what a player
    /// becomes when they choose one of the three Termination Protocols.
    ///
    /// Keyed to the same account and world as the other three, so the same
    /// player gets the same line back every time they log in, and a second
    /// save file reloads the Continuum rather than starting it blind.
    /// </summary>
    public static string FinalIdOf(int ending, int regret)
        => $"fragment_final_{ending}_{regret}";

    /// <summary>
    /// The note held by a player who has finished a run with this ending.
    /// <paramref name="ending"/> is 1 Reclaim / 2 Secure / 3 Sever. Zero or
    /// anything else is not a finished run, and owes no note.
    /// </summary>
    public static string? FinalNoteFor(string account, int worldSeed, int ending) {
        if (ending < 1 || ending > 3) return null;
        // Reuses the slot 2 variant, so the closer echoes the regret this player already read.
        // Variant 0's unanswered call returns as RegretClosers[0].
        return FinalIdOf(ending, VariantFor(account, worldSeed, 2));
    }

    /// <summary>
    /// Three endings times four variants make twelve closing notes. ending is 1-based, so the name
    /// and body arrays are read at e - 1.
    /// </summary>
    private static void AddFinals(Dictionary<string, JournalNote> all) {
        for (int e = 1; e <= 3; e++) {
            for (int r = 0; r < Variants; r++) {
                string id = FinalIdOf(e, r);
                all[id] = new JournalNote {
                    Id = id, Title = "Fragment 4: Your Name",
                    Subtitle = "Name Fragment // " + EndingNames[e - 1],
                    Category = NoteCategory.FieldNote,
                    Quote = "“It is not the answer that matters. It is that I remember the question.”",
                    Content = EndingBodies[e - 1] + "\n\n" + RegretClosers[r]
                            + "\n\n> NAME: RESTORED\n> WHETHER IT WAS EVER MINE: UNDECIDED",
                    LocationHint = "Returned when the Convergence is chosen.",
                    LandmarkPreference = LandmarkKind.Outpost,
                };
            }
        }
    }

    private static Dictionary<string, JournalNote> BuildAll() {
        // Lookups ignore case, so ids differing only in case find the same note.
        var all = new Dictionary<string, JournalNote>(StringComparer.OrdinalIgnoreCase);
        // Twelve fragment notes, added before the twelve finals for 24 entries in all. The ordinal
        // suffix below covers only three slots.
        for (int s = 0; s < Slots; s++) {
            for (int v = 0; v < Variants; v++) {
                string id = IdOf(s, v);
                all[id] = new JournalNote {
                    Id = id, Title = $"Fragment {s + 1}: {Titles[s]}",
                    Subtitle = Subtitles[s],
                    Category = NoteCategory.FieldNote,
                    Quote = Quotes[s][v],
                    Content = Bodies[s][v] + "\n\n> NAME: INCOMPLETE\n> RESTORE: PARTIAL",
                    LocationHint = $"Returned the {s + 1}{(s switch { 0 => "st", 1 => "nd", _ => "rd" })} time a node wakes in a world you are in.",
                    LandmarkPreference = LandmarkKind.Outpost,
                };
            }
        }
        // Final ids carry a "final" segment, so they never overwrite a slot fragment.
        AddFinals(all);
        return all;
    }

    // ── Content ──────────────────────────────────────────────────────────

    private static readonly string[] Titles = { "A Trade", "A Name", "A Regret" };
    /// <summary>
    /// Indexed by slot. Titles, Subtitles, Quotes and Bodies each need Slots entries, and each
    /// inner array needs Variants entries.
    /// </summary>
    private static readonly string[] Subtitles = {
        "Name Fragment // What the hands remember",
        "Name Fragment // Who is waiting",
        "Name Fragment // What was left undone",
    };

    private static readonly string[][] Quotes = {
        new[] {
            "“My hands know a job my head has lost.”",
            "“I knew the weight of this tool before I knew my name.”",
            "“Someone once paid me to be careful.”",
            "“I was good at something, once, and it was not this.”",
        },
        new[] {
            "“There is a name on the tip of my tongue, and it is not mine.”",
            "“Someone set a second place at a table.”",
            "“A voice that says my name wrong, and I miss it.”",
            "“I am sure I was somebody's problem.”",
        },
        new[] {
            "“There was a thing I meant to say.”",
            "“I left a door unlocked on purpose.”",
            "“I was going to go back.”",
            "“I said it was fine, and it was not.”",
        },
    };

    /// <summary>
    /// Bodies[2][v] and RegretClosers[v] must stay in the same order, because the closing note
    /// pairs them by variant.
    /// </summary>
    private static readonly string[][] Bodies = {
        new[] { // 1 — Wake. Where a body can still perform skills.
            "The seam hummed and my hands moved on their own: a rope pulled hitch "
            + "by hitch, a knot I have never been taught. A deckhand, I think. "
            + "Someone who was cold a great deal of the time and did not mind.",

            "I laid my palm on the plinth and felt for a fault the way a smith "
            + "feels for a flaw in steel. A foundry, then. The smell of it came "
            + "back whole: scale and coal and wet leather.",

            "The numbers came up unasked: loads, margins, tolerances. I was a "
            + "surveyor, or an engineer, someone who checked the thing others "
            + "trusted. It is why I do not trust the ground here.",

            "I know how to set a bone. I know the order to do it in and what to "
            + "say while I do. I was a medic, or close to it, and I do not know "
            + "how many I lost.",
        },
        new[] { // 2 — Hold. Where there is no one left to be.
            "A child's voice, no name with it. Just the way it said \"look\" "
            + "about everything. I do not know whether I had a child, or was "
            + "one, or only knew one very well.",

            "A partner. A kitchen. A habit of leaving the radio on. I cannot "
            + "find the face, but I know which side of the bed was theirs.",

            "A brother, older, who always went first. I think he went first "
            + "here, too. I think that is why I am the one who woke.",

            "A rival, closer to me than any friend. We argued every day for "
            + "years. I would give a great deal to hear the argument again.",
        },
        new[] { // 3 — Sever. Where a life is left unfinished.
            "There was a call I let ring out. I remember the exact length of "
            + "the silence afterward. It is the first thing the Root gives back, "
            + "and it gives it back every night.",

            "I left before the end of something. I told myself it was not mine "
            + "to finish. The Root does not agree with me.",

            "I signed something without reading it. I do not know what it was. "
            + "I have a feeling about the shape of the pen.",

            "I was asked to stay, and I said I would be right back. This is not "
            + "what right back looks like.",
        },
    };

    private static readonly string[] EndingNames = { "Wake", "Hold", "Sever" };

    /// <summary>
    /// Index 0 is ending 1, matching the e - 1 lookup in AddFinals.
    /// </summary>
    private static readonly string[] EndingBodies = {
        "The lattice let go, and the minds it had kept went up like breath on "
        + "a cold morning. I stood in it and did not try to hold on to any of "
        + "them.",

        "The Root closed round the Fog like a hand round a flame. Nothing got "
        + "out, and nothing I loved was lost to it. I stood there until my "
        + "legs stopped shaking.",

        "I cut it. The hum stopped, and the quiet that came after was the "
        + "largest thing I have ever heard. Whatever was stored there is the "
        + "world's now, to do with as it likes.",
    };

    /// <summary>
    /// Order follows Bodies[2]: the call, the unfinished thing, the signature, "right back".
    /// </summary>
    private static readonly string[] RegretClosers = {
        "I thought of the call I let ring out, and this time I answered it.",
        "I thought of what I left unfinished, and finished it, the only way I could.",
        "I thought of the thing I signed without reading. I have read this one.",
        "I thought of \"right back\". I am not back. But I am somewhere, and "
        + "that will have to do.",
    };
}
