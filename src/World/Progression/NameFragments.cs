/*
 * Builds a lazily cached catalogue of journal notes and picks, per account and world, which
 * variant of each note that account gets. VariantFor hashes the account name, world seed and slot
 * into a variant index. NoteFor and FinalNoteFor turn that index into an id string. All holds
 * notes stored under ids in the same formats (IdOf and FinalIdOf), so a returned id can be looked
 * up there. The final note reuses the variant hashed for the third slot as its regret, so the
 * closing line matches the regret that account was shown.
 */
using System;
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// NAME FRAGMENTS.
///
/// Memory notes that differ per account. Each beat has a fixed number of
/// variants, and the variant an account sees is hashed from the account name,
/// the world seed and the beat. One node and two accounts give two different
/// sentences. Nothing about the pick is stored, because it is recomputed from
/// those inputs each time.
/// </summary>
public static class NameFragments
{
    /// <summary>
    /// Number of beats; Titles, Subtitles, Quotes and Bodies are indexed by slot and each holds
    /// exactly this many entries.
    /// </summary>
    public const int Slots = 3;
    /// <summary>
    /// Every inner Quotes and Bodies array holds this many entries, and VariantFor returns a value
    /// from 0 to Variants - 1.
    /// </summary>
    public const int Variants = 4;

    private static readonly string[] Titles = {"A Trade", "A Name", "A Regret"};
    private static readonly string[] Subtitles =
    {
        "Name Fragment // What the hands remember",
        "Name Fragment // Who is waiting",
        "Name Fragment // What was left undone",
    };

    /// <summary>
    /// Indexed as Quotes[slot][variant].
    /// </summary>
    private static readonly string[][] Quotes =
    {
        new[] // Beat 1 "A Trade"
        {
            "“My hands know a job my head has lost.”",
            "“I knew the weight of this tool before I knew my name.”",
            "“Someone once paid me to be careful.”",
            "“I was good at something, once, and it was not this.”",
        },
        new[] // Beat 2 "A Name"
        {
            "“There is a name on the tip of my tongue, and it is not mine.”",
            "“Someone set a second place at a table.”",
            "“A voice that says my name wrong, and I miss it.”",
            "“I am sure I was somebody's problem.”",
        },
        new[] // Beat 3 "A Regret"
        {
            "“There was a thing I meant to say.”",
            "“I left a door unlocked on purpose.”",
            "“I was going to go back.”",
            "“I said it was fine, and it was not.”",
        },
    };

    /// <summary>
    /// Same shape as Quotes. The third row's variants line up by index with RegretClosers: the
    /// unanswered call, the unfinished thing, the unread signature, then "right back".
    /// </summary>
    private static readonly string[][] Bodies =
    {
        new[]
        {
            "The seam hummed and my hands moved on their own: a rope pulled hitch by hitch, a knot I have never been taught. A deckhand, I think. Someone who was cold a great deal of the time and did not mind.",
            "I laid my palm on the plinth and felt for a fault the way a smith feels for a flaw in steel. A foundry, then. The smell of it came back whole: scale and coal and wet leather.",
            "The numbers came up unasked: loads, margins, tolerances. I was a surveyor, or an engineer, someone who checked the thing others trusted. It is why I do not trust the ground here.",
            "I know how to set a bone. I know the order to do it in and what to say while I do. I was a medic, or close to it, and I do not know how many I lost.",
        },
        new[]
        {
            "A child's voice, no name with it. Just the way it said \"look\" about everything. I do not know whether I had a child, or was one, or only knew one very well.",
            "A partner. A kitchen. A habit of leaving the radio on. I cannot find the face, but I know which side of the bed was theirs.",
            "A brother, older, who always went first. I think he went first here, too. I think that is why I am the one who woke.",
            "A rival, closer to me than any friend. We argued every day for years. I would give a great deal to hear the argument again.",
        },
        new[]
        {
            "There was a call I let ring out. I remember the exact length of the silence afterward. It is the first thing the Root gives back, and it gives it back every night.",
            "I left before the end of something. I told myself it was not mine to finish. The Root does not agree with me.",
            "I signed something without reading it. I do not know what it was. I have a feeling about the shape of the pen.",
            "I was asked to stay, and I said I would be right back. This is not what right back looks like.",
        },
    };

    /// <summary>
    /// Indexed by ending - 1, so endings run from 1 to 3.
    /// </summary>
    private static readonly string[] EndingNames = {"Wake", "Hold", "Sever"};
    private static readonly string[] EndingBodies =
    {
        "The lattice let go, and the minds it had kept went up like breath on a cold morning. I stood in it and did not try to hold on to any of them.",
        "The Root closed round the Fog like a hand round a flame. Nothing got out, and nothing I loved was lost to it. I stood there until my legs stopped shaking.",
        "I cut it. The hum stopped, and the quiet that came after was the largest thing I have ever heard. Whatever was stored there is the world's now, to do with as it likes.",
    };

    // One closing line per regret, appended to the ending's body.
    private static readonly string[] RegretClosers =
    {
        "I thought of the call I let ring out, and this time I answered it.",
        "I thought of what I left unfinished, and finished it, the only way I could.",
        "I thought of the thing I signed without reading. I have read this one.",
        "I thought of \"right back\". I am not back. But I am somewhere, and that will have to do.",
    };

    /// <summary>
    /// Returns the same variant for the same inputs, so nothing needs saving. An empty account
    /// skips the character loop and hashes only the seed and slot.
    /// </summary>
    public static int VariantFor(string account, int worldSeed, int slot)
    {
        // FNV-1a over the account, then the world seed, then the slot.
        uint h = 2166136261;
        // Mixes each UTF-16 character in turn and is case-sensitive, so "Ana" and "ana" can get
        // different variants.
        foreach (char c in account)
            unchecked { h = (h ^ c) * 16777619; }
        unchecked
        {
            // A negative seed keeps its bit pattern when cast, so -1 is mixed in as 0xFFFFFFFF.
            h = (h ^ (uint)worldSeed) * 16777619;
            h = (h ^ (uint)(slot + 1)) * 16777619;
            // Folds the high bits into the low ones, because the modulo by 4 below would otherwise
            // see only the lowest two bits.
            h ^= h >> 15;
        }
        // The modulo is done on the unsigned value, so the result stays within 0 to 3 even when
        // the top bit of h is set.
        return (int)(h % (uint)Variants);
    }

    /// <summary>
    /// The slot is not range-checked; a slot outside 0 to 2 produces an id that All does not
    /// contain.
    /// </summary>
    public static string NoteFor(string account, int worldSeed, int slot)
        => IdOf(slot, VariantFor(account, worldSeed, slot));

    // ENDING SLATE: one note per ending and regret.
    public static string FinalIdOf(int ending, int regret) => $"fragment_final_{ending}_{regret}";

    /// <summary>
    /// Returns null for any ending outside 1 to 3. The regret index is the variant hashed for slot
    /// 2, so it matches the "A Regret" body this account received.
    /// </summary>
    public static string FinalNoteFor(string account, int worldSeed, int ending)
        => ending is < 1 or > 3 ? null : FinalIdOf(ending, VariantFor(account, worldSeed, 2));

    /// <summary>
    /// Adds 3 endings times 4 regrets, which is 12 final notes, into the dictionary built by
    /// BuildAll.
    /// </summary>
    private static void AddFinals(Dictionary<string, JournalNote> all)
    {
        // Starts at 1 to match the ending numbers FinalNoteFor accepts; the arrays are indexed
        // with e - 1.
        for (int e = 1; e <= 3; e++)
        for (int r = 0; r < 4; r++)
        {
            var id = FinalIdOf(e, r);
            // The indexer overwrites an existing key instead of throwing on a duplicate.
            all[id] = new JournalNote
            {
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

    public static string IdOf(int slot, int variant) => $"fragment_{slot}_{variant}";

    private static Dictionary<string, JournalNote> _built;
    /// <summary>
    /// The dictionary is built on first access and the same instance is returned after that.
    /// </summary>
    public static IReadOnlyDictionary<string, JournalNote> All => _built ??= BuildAll();

    private static Dictionary<string, JournalNote> BuildAll()
    {
        // Ids are matched without regard to case, so "Fragment_0_1" finds fragment_0_1.
        var all = new Dictionary<string, JournalNote>(StringComparer.OrdinalIgnoreCase);
        // Produces 3 times 4 notes, with ids fragment_0_0 through fragment_2_3. The ordinal suffix
        // in LocationHint covers only s = 0, 1 and 2, giving st, nd and rd.
        for (int s = 0; s < Slots; s++)
        for (int v = 0; v < Variants; v++)
        {
            var id = IdOf(s, v);
            all[id] = new JournalNote
            {
                Id = id,
                Title = $"Fragment {s + 1}: {Titles[s]}",
                Subtitle = Subtitles[s],
                Category = NoteCategory.FieldNote,
                Quote = Quotes[s][v],
                Content = Bodies[s][v] + "\n\n> NAME: INCOMPLETE\n> RESTORE: PARTIAL",
                LocationHint =
                    $"Returned the {s + 1}{(s == 0 ? "st" : s == 1 ? "nd" : "rd")} time a node wakes in a world you are in.",
                LandmarkPreference = LandmarkKind.Outpost,
            };
        }
        // The finals are added after the fragments, which gives 24 entries in total.
        AddFinals(all);
        return all;
    }
}
