/*
 * Defines the shape of one progression objective and a fixed catalog of eighteen of them. Callers
 * reach an objective either through its static field, through the ordered list whose order follows
 * the Roman numerals in the titles, or by its Id string through a case-insensitive lookup. The
 * catalog is built once during static initialization and is never changed afterwards, so every
 * caller shares the same instances.
 */
using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// Each property marked required must be set in the object initializer, or the code does not
/// compile. As a record, two objectives compare equal when all six property values match, not only
/// when they are the same instance.
/// </summary>
public sealed record SurvivalObjective
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required ObjectiveCategory Category { get; init; }
    /// <summary>
    /// Defaults to 1 when an initializer leaves it out. Every catalog entry sets it explicitly, and
    /// only LoreSeeker asks for more than one (3).
    /// </summary>
    public int TargetCount { get; init; } = 1;
    public required string Hint { get; init; }
}

public static class ObjectivesCatalog
{
    /// <summary>
    /// Ids are lowercase with underscores, but lookups ignore case, so "AWAKEN" and "Awaken" both
    /// find this entry. Title, Description and Hint are text shown to the player and play no part
    /// in any lookup.
    /// </summary>
    public static readonly SurvivalObjective Awaken = new()
    {
        Id = "awaken",
        Title = "I. The Waking Breath",
        Description = "Take your first steps beyond the sanctuary plateau and survey the misty wilderness.",
        Category = ObjectiveCategory.Survival,
        TargetCount = 1,
        Hint = "Walk 50 m from where you woke."
    };

    public static readonly SurvivalObjective FlintTools = new()
    {
        Id = "flint_tools",
        Title = "II. Flint & Timber",
        Description = "Knap a Flint Pickaxe to begin breaking stone and ore.",
        Category = ObjectiveCategory.Gathering,
        TargetCount = 1,
        Hint = "Flint nodules sit in pale chalk on beaches, meadows and forests. 3 flint, a log and a rope, crafted in your bag (Tab/C)."
    };

    public static readonly SurvivalObjective BaseHearth = new()
    {
        Id = "base_hearth",
        Title = "III. Anchor the Base",
        Description = "Build a Campfire or put up the first piece of a shelter to claim a base.",
        Category = ObjectiveCategory.Crafting,
        TargetCount = 1,
        Hint = "Campfires provide warmth and prevent sanity decay. Use the hammer menu to place walls."
    };

    public static readonly SurvivalObjective NightEndurance = new()
    {
        Id = "night_endurance",
        Title = "IV. Endure the Dark",
        Description = "Survive a nocturnal horde night cycle and witness the rising dawn.",
        Category = ObjectiveCategory.Defense,
        TargetCount = 1,
        Hint = "The dead emerge when the sun sets. Reinforce your foundation and keep a lit torch or fire."
    };

    public static readonly SurvivalObjective MonolithSanctuary = new()
    {
        Id = "monolith_sanctuary",
        Title = "V. The Spire's Hum",
        Description = "Journey to the foot of a towering Monolith and bathe in its sanity-restoring calm.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 1,
        Hint = "Look towards the high mountain ridges. Spires stand 60 m tall and pulse with an amber seam."
    };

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
        TargetCount = 1,
        Hint = "Copper and coal lie close to home, iron further out. Mine with a pickaxe, smelt ingots, then craft Tier 2/3 tools."
    };

    public static readonly SurvivalObjective MechanizedMobility = new()
    {
        Id = "mechanized_mobility",
        Title = "VIII. Mechanized Reach",
        Description = "Salvage, repair, or board a functional ground or air vehicle (Mule 4 or Wren 6).",
        Category = ObjectiveCategory.Engineering,
        TargetCount = 1,
        Hint = "Scout landmark pads for vehicle crash wrecks. Salvage scrap and turbine parts to rebuild."
    };

    /// <summary>
    /// ColdHearth, SeamWakes and FollowHum together describe one chain: craft a Resonance Cell,
    /// spend one on a first node, then bring another cell to a second node. Only the text links
    /// them; nothing in this catalog enforces the order.
    /// </summary>
    public static readonly SurvivalObjective ColdHearth = new()
    {
        Id = "cold_hearth",
        Title = "IX. A Cold Hearth",
        Description = "Forge a Resonance Cell: copper wound round a clay core, packed with coal dust.",
        Category = ObjectiveCategory.Engineering,
        TargetCount = 1,
        Hint = "Smelt copper ingots, mine coal and clay, then craft the cell at a forge. It hums when carried."
    };

    public static readonly SurvivalObjective SeamWakes = new()
    {
        Id = "seam_wakes",
        Title = "X. The Seam Wakes",
        Description = "Press a Resonance Cell to a dormant monolith and listen to what answers.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 1,
        Hint = "Stand on a spire's plinth and use it. It wants a cell, and in a world of continents the ore of its own land. Its seam will turn cyan."
    };

    public static readonly SurvivalObjective FollowHum = new()
    {
        Id = "follow_hum",
        Title = "XI. Following the Hum",
        Description = "Wake a second node of the network. The first is asking who else is out there.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 1,
        Hint = "Another spire stands on far high ground, or a taproot vent glows on a quiet clearing. Bring a second cell."
    };

    public static readonly SurvivalObjective OpenRoot = new()
    {
        Id = "open_root",
        Title = "XII. Open the Root",
        Description = "Clear a passage between two attuned nodes: shore up a fall, or light a dark tunnel.",
        Category = ObjectiveCategory.Engineering,
        TargetCount = 1,
        Hint = "Use an attuned node's Root Gate: collapsed passages want timber and rope, dark ones torches. In a world of continents, a gate's Warden opens the way over the sea."
    };

    public static readonly SurvivalObjective FirstRootwalk = new()
    {
        Id = "first_rootwalk",
        Title = "XIII. First Rootwalk",
        Description = "Step into the Root at one node and come out at another.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 1,
        Hint = "Travel light: the Root refuses heavy loads and vehicles. Two awake monoliths on one land are already joined."
    };

    public static readonly SurvivalObjective NetworkAnswers = new()
    {
        Id = "network_answers",
        Title = "XIV. The Network Answers",
        Description = "Wake every node and join them all with open passages. The whole network will hum as one.",
        Category = ObjectiveCategory.Engineering,
        TargetCount = 1,
        Hint = "Every monolith awake and reachable from every other. In a world of continents, every gate's Warden slain."
    };

    public static readonly SurvivalObjective HoldTheNight = new()
    {
        Id = "hold_the_night",
        Title = "XV. Hold the Night",
        Description = "Survive the Surge: the night the network is heard, and something answers back.",
        Category = ObjectiveCategory.Defense,
        TargetCount = 1,
        Hint = "Stand near a node with a reinforced base and a lot of light. It comes on the first night after the network is whole."
    };

    public static readonly SurvivalObjective TaprootChamber = new()
    {
        Id = "taproot_chamber",
        Title = "XVI. Taproot Chambers",
        Description = "Wake the Warden under a node and put it down. The ground it guarded will hold.",
        Category = ObjectiveCategory.Defense,
        TargetCount = 1,
        Hint = "Go down from an unlocked monolith's Root Gate. The Warden waits on the deepest level, with a pack."
    };

    public static readonly SurvivalObjective RootRemembers = new()
    {
        Id = "root_remembers",
        Title = "XVII. What the Root Remembers",
        Description = "Root every node of the network. The last Warden to fall has something to say.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 1,
        Hint = "Each Warden is worse than the one before. Rootwalk between nodes, and bring friends."
    };

    /// <summary>
    /// The Id "first_spire" differs from the field name FirstSpireChoice. Get and TryGet work only
    /// on the Id string, so Get("first_spire_choice") returns null.
    /// </summary>
    public static readonly SurvivalObjective FirstSpireChoice = new()
    {
        Id = "first_spire",
        Title = "XVIII. The First Spire",
        Description = "Choose what the Root becomes: wake its sleepers, hold the Fog, or cut it loose.",
        Category = ObjectiveCategory.Exploration,
        TargetCount = 1,
        Hint = "With every node rooted, the Root Gate of any awake node offers the choice. It is made once, for everyone."
    };

    public static readonly IReadOnlyList<SurvivalObjective> All =
    [
        Awaken,
        FlintTools,
        BaseHearth,
        NightEndurance,
        MonolithSanctuary,
        LoreSeeker,
        Metallurgy,
        MechanizedMobility,
        ColdHearth,
        SeamWakes,
        FollowHum,
        OpenRoot,
        FirstRootwalk,
        NetworkAnswers,
        HoldTheNight,
        TaprootChamber,
        RootRemembers,
        FirstSpireChoice
    ];

    /// <summary>
    /// Built with indexer assignments rather than Add, so a repeated Id would silently replace the
    /// earlier entry instead of throwing at startup. Any new objective has to be added by hand both
    /// here and to All, because neither is built from the other.
    /// </summary>
    private static readonly Dictionary<string, SurvivalObjective> ById = new(StringComparer.OrdinalIgnoreCase)
    {
        [Awaken.Id] = Awaken,
        [FlintTools.Id] = FlintTools,
        [BaseHearth.Id] = BaseHearth,
        [NightEndurance.Id] = NightEndurance,
        [MonolithSanctuary.Id] = MonolithSanctuary,
        [LoreSeeker.Id] = LoreSeeker,
        [Metallurgy.Id] = Metallurgy,
        [MechanizedMobility.Id] = MechanizedMobility,
        [ColdHearth.Id] = ColdHearth,
        [SeamWakes.Id] = SeamWakes,
        [FollowHum.Id] = FollowHum,
        [OpenRoot.Id] = OpenRoot,
        [FirstRootwalk.Id] = FirstRootwalk,
        [NetworkAnswers.Id] = NetworkAnswers,
        [HoldTheNight.Id] = HoldTheNight,
        [TaprootChamber.Id] = TaprootChamber,
        [RootRemembers.Id] = RootRemembers,
        [FirstSpireChoice.Id] = FirstSpireChoice
    };

    /// <summary>
    /// Returns false and sets objective to null when no entry has that Id. Because this is a
    /// Dictionary lookup, a null id throws ArgumentNullException instead of returning false.
    /// </summary>
    public static bool TryGet(string id, out SurvivalObjective objective) => ById.TryGetValue(id, out objective);
    /// <summary>
    /// Returns the match or null, using the same comparer as TryGet. For example,
    /// Get("Flint_Tools") finds FlintTools, and Get("flint") returns null, because only whole Ids
    /// match.
    /// </summary>
    public static SurvivalObjective Get(string id) => ById.GetValueOrDefault(id);
}
