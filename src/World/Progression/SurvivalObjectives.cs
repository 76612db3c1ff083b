/*
 * Defines the survival progression as eighteen milestone records, each built once as a static
 * read-only instance of an init-only record. The catalog offers them two ways. All keeps them in
 * the order they are listed, and a private dictionary keyed by Id serves lookups through TryGet
 * and Get, ignoring letter case. Both collections are filled by static initializers, which run top
 * to bottom, so they must stay below every objective field they name.
 */
using System.Collections.Generic;
using System;

namespace Zalteno.Core.World.Progression;

/// <summary>Defines a single milestone goal for the survival experience with title, description, type, and hints.</summary>
public sealed record SurvivalObjective
{
    /// <summary>
    /// Key for catalog lookup, matched with ordinal, case-insensitive comparison, so "Awaken" and
    /// "awaken" find the same objective. Every entry needs a distinct Id, because the dictionary
    /// initializer keeps only the last entry for a repeated key.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Categories repeat across objectives (Exploration is used seven times), so Category groups
    /// milestones but does not identify one.
    /// </summary>
    public required ObjectiveCategory Category { get; init; }
    /// <summary>
    /// How many times the goal must be met. It defaults to 1, and only LoreSeeker raises it, to 3.
    /// </summary>
    public int TargetCount { get; init; } = 1;
    public required string Hint { get; init; }
}

/// <summary>Static catalog containing all sequential milestone objectives for the survival progression.</summary>
public static class ObjectivesCatalog
{
    public static readonly SurvivalObjective Awaken = new()
    {
        Id = "awaken",
        Title = "I. The Waking Breath",
        Description = "Take your first steps beyond the sanctuary plateau and survey the misty wilderness.",
        Category = ObjectiveCategory.Survival,
        Hint = "Move outside the 50 m starting clearing to initialize world streaming."
    };

    public static readonly SurvivalObjective FlintTools = new()
    {
        Id = "flint_tools",
        Title = "II. Flint & Timber",
        Description = "Craft or carry a Flint Axe or Pickaxe to begin harvesting wood and stone strata.",
        Category = ObjectiveCategory.Gathering,
        Hint = "Gather wood from fallen saplings and loose flint to craft basic tools in your bag (Tab/C)."
    };

    public static readonly SurvivalObjective BaseHearth = new()
    {
        Id = "base_hearth",
        Title = "III. Anchor the Base",
        Description = "Construct a Campfire or place a wooden foundation piece to claim a base perimeter.",
        Category = ObjectiveCategory.Crafting,
        Hint = "Campfires provide warmth and prevent sanity decay. Use the hammer menu to place walls."
    };

    public static readonly SurvivalObjective NightEndurance = new()
    {
        Id = "night_endurance",
        Title = "IV. Endure the Dark",
        Description = "Survive a nocturnal horde night cycle and witness the rising dawn.",
        Category = ObjectiveCategory.Defense,
        Hint = "The dead emerge when the sun sets. Reinforce your foundation and keep a lit torch or fire."
    };

    public static readonly SurvivalObjective MonolithSanctuary = new()
    {
        Id = "monolith_sanctuary",
        Title = "V. The Spire's Hum",
        Description = "Journey to the foot of a towering Monolith and bathe in its sanity-restoring calm.",
        Category = ObjectiveCategory.Exploration,
        Hint = "Look towards the high mountain ridges. Spires stand 60 m tall and pulse with an amber seam."
    };

    /// <summary>
    /// The TargetCount of 3 and the "at least 3" in the Description are separate values, so
    /// changing one means changing the other to keep them in agreement.
    /// </summary>
    public static readonly SurvivalObjective LoreSeeker = new()
    {
        Id = "lore_seeker",
        Title = "VI. Lore of the Fallen",
        Description = "Recover at least 3 lost journal fragments from landmark pads across the North.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 3,
        Hint = "Inspect ancient monolith plinths, settlement workshops, and outpost clearings."
    };

    public static readonly SurvivalObjective Metallurgy = new()
    {
        Id = "metallurgy",
        Title = "VII. Bronze & Iron",
        Description = "Erect a Forge station and smelt copper or iron ingots from mined ore and coal.",
        Category = ObjectiveCategory.Engineering,
        Hint = "Mine copper and coal deposits with a pickaxe. Smelt ingots to craft Tier 2/3 tools."
    };

    public static readonly SurvivalObjective MechanizedMobility = new()
    {
        Id = "mechanized_mobility",
        Title = "VIII. Mechanized Reach",
        Description = "Salvage, repair, or board a functional ground or air vehicle (Mule 4 or Wren 6).",
        Category = ObjectiveCategory.Engineering,
        Hint = "Scout landmark pads for vehicle crash wrecks. Salvage scrap and turbine parts to rebuild."
    };

    public static readonly SurvivalObjective ColdHearth = new()
    {
        Id = "cold_hearth",
        Title = "IX. A Cold Hearth",
        Description = "Forge a Resonance Cell: copper wound round a clay core, packed with coal dust.",
        Category = ObjectiveCategory.Engineering,
        Hint = "Smelt copper ingots, mine coal and clay, then craft the cell at a forge. It hums when carried."
    };

    public static readonly SurvivalObjective SeamWakes = new()
    {
        Id = "seam_wakes",
        Title = "X. The Seam Wakes",
        Description = "Press a Resonance Cell to a dormant monolith and listen to what answers.",
        Category = ObjectiveCategory.Exploration,
        Hint = "Stand on the stepped plinth of a spire with a cell in your bag and use it. Its seam will turn cyan."
    };

    public static readonly SurvivalObjective FollowHum = new()
    {
        Id = "follow_hum",
        Title = "XI. Following the Hum",
        Description = "Wake a second node of the network. The first is asking who else is out there.",
        Category = ObjectiveCategory.Exploration,
        Hint = "Another spire stands on far high ground, or a taproot vent glows on a quiet clearing. Bring a second cell."
    };

    public static readonly SurvivalObjective OpenRoot = new()
    {
        Id = "open_root",
        Title = "XII. Open the Root",
        Description = "Clear a passage between two attuned nodes: shore up a fall, or light a dark tunnel.",
        Category = ObjectiveCategory.Engineering,
        Hint = "Use an attuned node's Root Gate. Collapsed passages want timber and rope; dark ones want torches."
    };

    public static readonly SurvivalObjective FirstRootwalk = new()
    {
        Id = "first_rootwalk",
        Title = "XIII. First Rootwalk",
        Description = "Step into the Root at one node and come out at another.",
        Category = ObjectiveCategory.Exploration,
        Hint = "Travel light, with a cell in the bag and a steady mind. The Root takes Sanity, not cargo."
    };

    public static readonly SurvivalObjective NetworkAnswers = new()
    {
        Id = "network_answers",
        Title = "XIV. The Network Answers",
        Description = "Wake every node and join them all with open passages. The whole network will hum as one.",
        Category = ObjectiveCategory.Engineering,
        Hint = "Check the passages at each Root Gate. Every spire and vent must be awake and reachable from every other."
    };

    public static readonly SurvivalObjective HoldTheNight = new()
    {
        Id = "hold_the_night",
        Title = "XV. Hold the Night",
        Description = "Survive the Surge: the night the network is heard, and something answers back.",
        Category = ObjectiveCategory.Defense,
        Hint = "Stand near a node with a reinforced base and a lot of light. It comes on the first night after the network is whole."
    };

    public static readonly SurvivalObjective TaprootChamber = new()
    {
        Id = "taproot_chamber",
        Title = "XVI. Taproot Chambers",
        Description = "Wake the Warden under a node and put it down. The ground it guarded will hold.",
        Category = ObjectiveCategory.Defense,
        Hint = "After the Surge, use an awake node's Root Gate. It costs a cell, and the Warden brings a pack."
    };

    public static readonly SurvivalObjective RootRemembers = new()
    {
        Id = "root_remembers",
        Title = "XVII. What the Root Remembers",
        Description = "Root every node of the network. The last Warden to fall has something to say.",
        Category = ObjectiveCategory.Exploration,
        Hint = "Each Warden is worse than the one before. Rootwalk between nodes, and bring friends."
    };

    /// <summary>
    /// Its Id is "first_spire" rather than a form of the field name FirstSpireChoice, so TryGet and
    /// Get must be given that string to find it.
    /// </summary>
    public static readonly SurvivalObjective FirstSpireChoice = new()
    {
        Id = "first_spire",
        Title = "XVIII. The First Spire",
        Description = "Choose what the Root becomes: wake its sleepers, hold the Fog, or cut it loose.",
        Category = ObjectiveCategory.Exploration,
        Hint = "With every node rooted, the Root Gate of any awake node offers the choice. It is made once, for everyone."
    };

    /// <summary>
    /// Holds every objective in listing order. Because static initializers run in textual order,
    /// this must stay after all eighteen fields above. If it were moved above them, it would
    /// capture null entries in place of the objectives.
    /// </summary>
    public static readonly IReadOnlyList<SurvivalObjective> All =
    [
        Awaken, FlintTools, BaseHearth, NightEndurance, MonolithSanctuary, LoreSeeker,
        Metallurgy, MechanizedMobility, ColdHearth, SeamWakes, FollowHum, OpenRoot,
        FirstRootwalk, NetworkAnswers, HoldTheNight
        , TaprootChamber, RootRemembers, FirstSpireChoice
    ];

    /// <summary>
    /// Filled with indexer assignments, so a repeated Id would quietly replace the earlier entry
    /// instead of throwing, as Add would. Neither collection is derived from the other. A new
    /// objective must be added both here and to All, or it will be listed but not findable, or
    /// findable but not listed.
    /// </summary>
    private static readonly Dictionary<string, SurvivalObjective> ById =
        new(StringComparer.OrdinalIgnoreCase) { [Awaken.Id] = Awaken, [FlintTools.Id] = FlintTools, [BaseHearth.Id] = BaseHearth, [NightEndurance.Id] = NightEndurance, [MonolithSanctuary.Id] = MonolithSanctuary, [LoreSeeker.Id] = LoreSeeker, [Metallurgy.Id] = Metallurgy, [MechanizedMobility.Id] = MechanizedMobility, [ColdHearth.Id] = ColdHearth, [SeamWakes.Id] = SeamWakes, [FollowHum.Id] = FollowHum, [OpenRoot.Id] = OpenRoot, [FirstRootwalk.Id] = FirstRootwalk, [NetworkAnswers.Id] = NetworkAnswers, [HoldTheNight.Id] = HoldTheNight, [TaprootChamber.Id] = TaprootChamber, [RootRemembers.Id] = RootRemembers, [FirstSpireChoice.Id] = FirstSpireChoice };

    /// <summary>
    /// On a miss it returns false and leaves objective null despite the non-nullable type, so
    /// callers should read objective only when the result is true. A null id throws
    /// ArgumentNullException from the dictionary.
    /// </summary>
    public static bool TryGet(string id, out SurvivalObjective objective) => ById.TryGetValue(id, out objective!);

    /// <summary>
    /// An unknown id yields null rather than an exception, and the ! keeps the compiler from
    /// warning about it. Callers that cannot be sure the id exists should use TryGet instead. A
    /// null id throws ArgumentNullException, just as in TryGet.
    /// </summary>
    public static SurvivalObjective Get(string id) => ById.GetValueOrDefault(id)!;
}
