using System;
using System.Linq;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The mesh set shared across every ground-dressing instancer, and the material ladder built on Prop.gdshader.
/// Index is the cache key stored per instance.
///
/// Meshes: the "Ultimate Stylized Nature" clump meshes (Quaternius), the game's own understory meshes, and the procedural
/// meshes of the shore, deadwood, litter, ground cover and seabed builders.
/// </summary>
public static class PropMaterial
{
    
    private const string NatureRoot = "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022/glTF";

    // Texture paths only, loaded lazily by Build() under an exists-guard.
    private const string LeafAtlas = NatureRoot + "/Bush_Leaves.png";
    private const string FlowerAtlas = NatureRoot + "/Flowers.png";
    private const string ShaderPath = "res://Assets/Shaders/Foliage/Prop.gdshader";

    private const string UnderstoryRoot = "res://Assets/Nature/Zalteno/Understory";
    private const string FrondAtlas = NatureRoot + "/PineTree_Leaves.png";
    private const string MushroomAtlas = UnderstoryRoot + "/Mushrooms.png";
    
    /// <summary>Mesh slots, parallel to Sources. Indices are append-only: instances cache them.</summary>
    public static class MeshIndex
    {
        public const int BushSmall = 0;
        public const int Bush = 1;
        public const int BushLarge = 2;
        public const int Flower1 = 3;
        /// <summary>
        /// The flower clumps fill 3 to 7 without their own constants. IsFlower takes the whole
        /// range.
        /// </summary>
        public const int Flower5 = 7;
        /// <summary>
        /// BushSmallBloom to BushLargeBloom must stay contiguous for IsBloomingBush.
        /// </summary>
        public const int BushSmallBloom = 8;
        public const int BushBloom = 9;
        public const int BushLargeBloom = 10;
        public const int FlowerStem1 = 11;
        public const int FlowerStem2 = 12;
        /// <summary>
        /// Fern1 is the boundary in SourcePathOf. Lower clumps load as .gltf from NatureRoot, and
        /// Fern1 to Mushroom2 load as .glb from UnderstoryRoot.
        /// </summary>
        public const int Fern1 = 13;
        public const int Fern2 = 14;
        public const int Mushroom1 = 15;
        public const int Mushroom2 = 16;
        public const int Reed = 17;
        public const int Cattail = 18;
        public const int LilyPad = 19;
        public const int LilyBloom = 20;
        public const int Stump = 21;
        public const int StumpMossy = 22;
        public const int Log = 23;
        public const int LogMossy = 24;
        public const int MossPatch = 25;
        public const int LitterCones = 26;
        public const int LitterTwigs = 27;
        public const int LitterBranch = 28;
        public const int LitterPebbles = 29;
        public const int LitterScree = 30;
        /// <summary>
        /// CoverHeather to CoverIvy must stay in GroundCover.Kind order. CoverKindOf subtracts
        /// CoverHeather to get the Kind.
        /// </summary>
        public const int CoverHeather = 31;
        public const int CoverBilberry = 32;
        public const int CoverLingonberry = 33;
        public const int CoverSorrel = 34;
        public const int CoverClover = 35;
        public const int CoverTussock = 36;
        public const int CoverFern = 37;
        public const int CoverIvy = 38;
        /// <summary>
        /// SeabedEelgrass to SeabedStarfish must stay in SeabedFlora.Kind order. BuildSeabed casts
        /// the offset to a Kind, and _seabed holds one slot per index here (9).
        /// </summary>
        public const int SeabedEelgrass = 39;
        public const int SeabedWrack = 40;
        public const int SeabedKelp = 41;
        public const int SeabedMussels = 42;
        public const int SeabedStones = 43;
        public const int SeabedBrainCoral = 44;
        public const int SeabedBranchCoral = 45;
        public const int SeabedSeaFan = 46;
        public const int SeabedStarfish = 47;
        /// <summary>
        /// The picked berry meshes sit outside the cover range. CoverKindOf maps them back to their
        /// plant's Kind.
        /// </summary>
        public const int CoverBilberryPicked = 48;
        public const int CoverLingonberryPicked = 49;
        public const int LitterNeedles = 50;
        public const int LitterLeaves = 51;

        /// <summary>
        /// Length of Sources and Heights and size of _meshes. All four must grow together when a
        /// mesh is appended. Existing indices never move, because instances cache them.
        /// </summary>
        public const int Count = 52;
    }
    /// <summary>Source names, parallel to MeshIndex.</summary>
    private static readonly string[] Sources =
    {
        "Bush_Small",
        "Bush",
        "Bush_Large",
        "Flower_1_Clump",
        "Flower_2_Clump",
        "Flower_3_Clump",
        "Flower_4_Clump",
        "Flower_5_Clump",
        "Bush_Small_Flowers",
        "Bush_Flowers",
        "Bush_Large_Flowers",
        "Flower_1",
        "Flower_2",
        "Fern_1",
        "Fern_2",
        "Mushroom_1",
        "Mushroom_2",
        "Reed",
        "Cattail",
        "LilyPad",
        "LilyBloom",
        "Stump",
        "StumpMossy",
        "Log",
        "LogMossy",
        "MossPatch",
        "LitterCones",
        "LitterTwigs",
        "LitterBranch",
        "LitterPebbles",
        "LitterScree",
        "CoverHeather",
        "CoverBilberry",
        "CoverLingonberry",
        "CoverSorrel",
        "CoverClover",
        "CoverTussock",
        "CoverFern",
        "CoverIvy",
        "SeabedEelgrass",
        "SeabedWrack",
        "SeabedKelp",
        "SeabedMussels",
        "SeabedStones",
        "SeabedBrainCoral",
        "SeabedBranchCoral",
        "SeabedSeaFan",
        "SeabedStarfish",
        "CoverBilberryPicked",
        "CoverLingonberryPicked",
        "LitterNeedles",
        "LitterLeaves",
    };
    /// <summary>
    /// Authored clump heights (m), parallel to Sources.
    /// </summary>
    private static readonly float[] Heights =
    {
        0.53f, 0.61f, 1.04f, 0.67f, 0.45f, 0.45f, 0.60f, 0.60f, 0.57f, 0.68f, 1.08f, 0.49f, 0.35f,
        0.40f, 0.38f, 0.26f, 0.26f, 1.40f, 1.80f, 0.06f, 0.20f, 0.45f, 0.45f, 0.60f, 0.60f, 0.06f, 0.06f,
        0.03f, 0.12f, 0.05f, 0.20f, 0.30f, 0.30f, 0.12f, 0.08f, 0.12f, 0.50f, 0.40f, 0.10f, 0.85f, 0.45f,
        2.00f, 0.05f, 0.25f, 0.32f, 0.45f, 0.62f, 0.03f, 0.30f, 0.12f, 0.07f, 0.06f,
    };
    /// <summary>
    /// Whether the mesh is a bush: the three plain bushes or their three blooming copies.
    /// </summary>
    public static bool IsBush(int meshIndex) => meshIndex < MeshIndex.Flower1 || IsBloomingBush(meshIndex);

    /// <summary>Whether the mesh is one of the three bushes carrying flowers in their material, as opposed to the plain leaves.</summary>
    private static bool IsBloomingBush(int meshIndex) => meshIndex is >= MeshIndex.BushSmallBloom and <= MeshIndex.BushLargeBloom;

    /// <summary>
    /// Only the two clump ferns. CoverFern (37) is ground cover and uses the cover material.
    /// </summary>
    public static bool IsFern(int meshIndex) => meshIndex is MeshIndex.Fern1 or MeshIndex.Fern2;
    public static bool IsMushroom(int meshIndex) => meshIndex is MeshIndex.Mushroom1 or MeshIndex.Mushroom2;
    public static bool IsFlower(int meshIndex) => meshIndex is >= MeshIndex.Flower1 and <= MeshIndex.Flower5
                                           or MeshIndex.FlowerStem1 or MeshIndex.FlowerStem2;
    public static bool IsForage(int meshIndex) => IsMushroom(meshIndex) || IsFlower(meshIndex);

    /// <summary>Reeds and cattails.</summary>
    public static bool IsReed(int meshIndex) => meshIndex is MeshIndex.Reed or MeshIndex.Cattail;

    /// <summary>Lily pads and blooms.</summary>
    public static bool IsLily(int meshIndex) => meshIndex is MeshIndex.LilyPad or MeshIndex.LilyBloom;

    /// <summary>Deadwood: stumps and fallen logs. The moss patch is a class of its own.</summary>
    public static bool IsDeadwood(int meshIndex) => meshIndex is >= MeshIndex.Stump and <= MeshIndex.LogMossy;
    /// <summary>
    /// Logs also get null from MaterialOf and keep the surface materials Deadwood gives them.
    /// </summary>
    public static bool IsLog(int meshIndex) => meshIndex is MeshIndex.Log or MeshIndex.LogMossy;
    public static bool IsMossPatch(int meshIndex) => meshIndex == MeshIndex.MossPatch;

    /// <summary>Ground litter: cones, twigs, branches, pebbles, scree, needles and leaves.</summary>
    public static bool IsLitter(int meshIndex) => meshIndex is >= MeshIndex.LitterCones and <= MeshIndex.LitterScree
                                               or MeshIndex.LitterNeedles or MeshIndex.LitterLeaves;

    /// <summary>Ground cover, including the picked berry meshes.</summary>
    public static bool IsCover(int meshIndex) => meshIndex is >= MeshIndex.CoverHeather and <= MeshIndex.CoverIvy
                                              or MeshIndex.CoverBilberryPicked or MeshIndex.CoverLingonberryPicked;
    /// <summary>
    /// PickedOf below maps every index except lingonberry to the picked bilberry, so pass it only a
    /// berry this accepts.
    /// </summary>
    public static bool IsCoverBerry(int meshIndex) => meshIndex is MeshIndex.CoverBilberry or MeshIndex.CoverLingonberry;

    /// <summary>The mesh a berry plant swaps to once harvested.</summary>
    public static int PickedOf(int meshIndex) => meshIndex == MeshIndex.CoverLingonberry ? MeshIndex.CoverLingonberryPicked : MeshIndex.CoverBilberryPicked;

    /// <summary>Maps a cover mesh index back to its GroundCover.Kind: the picked-berry meshes live outside the Kind range.</summary>
    public static GroundCover.Kind CoverKindOf(int meshIndex) => meshIndex switch
    {
        MeshIndex.CoverBilberryPicked => GroundCover.Kind.Bilberry,
        MeshIndex.CoverLingonberryPicked => GroundCover.Kind.Lingonberry,
        _ => (GroundCover.Kind)(meshIndex - MeshIndex.CoverHeather),
    };

    /// <summary>The seabed undergrowth: weed, coral, shells and stones.</summary>
    public static bool IsSeabed(int meshIndex) => meshIndex is >= MeshIndex.SeabedEelgrass and <= MeshIndex.SeabedStarfish;

    /// <summary>
    /// No range check. An index outside 0 to Count-1 throws IndexOutOfRangeException.
    /// </summary>
    public static float HeightOf(int meshIndex) => Heights[meshIndex];

    /// <summary>The index of a source name, for layout data that stores names.</summary>
    public static int IndexOf(string source) => Array.IndexOf(Sources, source);

    /// <summary>
    /// Filled lazily by MeshOf and cleared by Reload.
    /// </summary>
    private static readonly Mesh[] _meshes = new Mesh[MeshIndex.Count];

    public static Mesh MeshOf(int meshIndex)
    {
        // The order of the checks matters. The closing ">= Reed" branch only means shore plants
        // (Reed to LilyBloom) because seabed, cover, litter, deadwood and moss are claimed first.
        // A builder that returns null is not cached, so it is asked again on the next call.
        return _meshes[meshIndex] ??= IsSeabed(meshIndex) ? SeabedFlora.MeshOf(meshIndex)
                                    : IsCover(meshIndex) ? GroundCover.MeshOf(meshIndex)
                                    : IsLitter(meshIndex) ? GroundLitter.MeshOf(meshIndex)
                                    : IsDeadwood(meshIndex) || IsMossPatch(meshIndex) ? Deadwood.MeshOf(meshIndex)
                                    : meshIndex >= MeshIndex.Reed ? ShorePlants.MeshOf(meshIndex)
                                    : LoadClump(SourcePathOf(meshIndex));
    }

    /// <summary>The source file of a clump mesh, null for the meshes that are built in code.</summary>
    public static string SourcePathOf(int meshIndex) => IsSeabed(meshIndex) || IsCover(meshIndex) || IsLitter(meshIndex) || IsDeadwood(meshIndex) || IsMossPatch(meshIndex) || meshIndex >= MeshIndex.Reed
        ? null
        : meshIndex < MeshIndex.Fern1 ? $"{NatureRoot}/{Sources[meshIndex]}.gltf" : $"{UnderstoryRoot}/{Sources[meshIndex]}.glb";

    /// <summary>The material for a mesh's instances, null where the mesh keeps its own surface materials. Each material is built once and shared.</summary>
    public static Material MaterialOf(int meshIndex) => IsBloomingBush(meshIndex) || IsLog(meshIndex) ? null
                                      : IsSeabed(meshIndex) ? SeabedMaterial(meshIndex)
                                      : IsCover(meshIndex) ? CoverMaterial(meshIndex)
                                      : IsLitter(meshIndex) ? meshIndex is MeshIndex.LitterBranch or MeshIndex.LitterScree ? LitterLargeMaterial : LitterMaterial
                                      : IsBush(meshIndex) ? BushMaterial
                                        : IsFern(meshIndex) ? FernMaterial
                                        : IsMushroom(meshIndex) ? MushroomMaterial
                                        : IsReed(meshIndex) ? ReedMaterial
                                        : IsLily(meshIndex) ? LilyMaterial
                                        : IsDeadwood(meshIndex) || IsMossPatch(meshIndex) ? DeadwoodMaterial
                                        : FlowerMaterial;

    /// <summary>The far fade end (m) per mesh, the same value its material fades out at.</summary>
    public static float FadeEndOf(int meshIndex) => IsCover(meshIndex) ? 36f : IsLitter(meshIndex) ? meshIndex is MeshIndex.LitterBranch or MeshIndex.LitterScree ? 31f : 26f : IsSeabed(meshIndex) ? 54f
                                              : IsBush(meshIndex) ? 118f
                                                : IsFern(meshIndex) ? 85f
                                                : IsMushroom(meshIndex) ? 55f
                                                : IsReed(meshIndex) ? 110f
                                                : IsLily(meshIndex) ? 90f
                                                : IsDeadwood(meshIndex) || IsMossPatch(meshIndex) ? 115f
                                                : 70f;

    private static ShaderMaterial _bush;
    public static ShaderMaterial BushMaterial
    {
        get
        {
            if (_bush == null)
            {
                // fadeEnd 118 must equal FadeEndOf for bushes. Each material below has the same
                // pairing with FadeEndOf.
                _bush = Bendable(Build(LeafAtlas, heightMeters: 0.90f, fadeStart: 60f, fadeEnd: 118f), response: 1f);
                _bush.SetShaderParameter("mute", 0.6f);
                _bush.SetShaderParameter("season_strength", 1f);
                _bush.SetShaderParameter("sway_amount", 0.22f);
                _bush.SetShaderParameter("cull_back", true);
            }
            return _bush;
        }
    }

    private static ShaderMaterial _flower;
    public static ShaderMaterial FlowerMaterial
    {
        get
        {
            if (_flower == null)
            {
                // fadeEnd 70 matches the FadeEndOf fallback, which covers flower clumps and stems.
                _flower = Bendable(Tread(Build(FlowerAtlas, heightMeters: 0.65f, fadeStart: 34f, fadeEnd: 70f)), response: 0.85f);
                _flower.SetShaderParameter("flower_season", 1f);
            }
            return _flower;
        }
    }

    // The blooming bushes: the bush clumps with their blossom surfaces on the flower atlas.
    private static ShaderMaterial _bloom;
    /// <summary>
    /// Reached only through LoadClump's per-surface assignment. MaterialOf returns null for the
    /// blooming bushes, so their instances keep these surface materials.
    /// </summary>
    private static ShaderMaterial BloomMaterial => _bloom ??= Bendable(Build(FlowerAtlas, heightMeters: 0.90f, fadeStart: 60f, fadeEnd: 118f), response: 1f);

    private static ShaderMaterial _fern;
    private static ShaderMaterial FernMaterial
    {
        get
        {
            if (_fern == null)
            {
                _fern = Bendable(Tread(Build(FrondAtlas, heightMeters: 0.40f, fadeStart: 40f, fadeEnd: 85f)), response: 0.85f);
                _fern.SetShaderParameter("season_strength", 0.8f);
                _fern.SetShaderParameter("sway_amount", 0.18f);
            }
            return _fern;
        }
    }

    // Mushrooms do not sway, but still give way underfoot.
    private static ShaderMaterial _mushroom;
    private static ShaderMaterial MushroomMaterial
    {
        get
        {
            if (_mushroom == null)
            {
                // Tread without Bendable, so SetPlayer refreshes this material but SetBushBends
                // skips it.
                _mushroom = Tread(Build(MushroomAtlas, heightMeters: 0.26f, fadeStart: 26f, fadeEnd: 55f));
                _mushroom.SetShaderParameter("sway_amount", 0f);
            }
            return _mushroom;
        }
    }

    /// <summary>Reeds and cattails of the pond edge: a slow sway and half the seasonal tint.</summary>
    private static ShaderMaterial _reeds;
    private static ShaderMaterial ReedMaterial
    {
        get
        {
            if (_reeds == null)
            {
                // Bendable without Tread, so SetPlayer never touches the reeds.
                _reeds = Bendable(Build(ShorePlants.Palette, heightMeters: 1.40f, fadeStart: 55f, fadeEnd: 110f), response: 1f);
                _reeds.SetShaderParameter("sway_amount", 0.2f);
                _reeds.SetShaderParameter("season_strength", 0.6f);
            }
            return _reeds;
        }
    }

    // Lilies float still and die back with the season.
    private static ShaderMaterial _lilies;
    private static ShaderMaterial LilyMaterial
    {
        get
        {
            if (_lilies == null)
            {
                // Neither bendable nor trodden, so neither per-frame call updates lilies.
                _lilies = Build(ShorePlants.Palette, heightMeters: 0.20f, fadeStart: 45f, fadeEnd: 90f);
                _lilies.SetShaderParameter("sway_amount", 0f);
                _lilies.SetShaderParameter("dies_back", 1f);
            }
            return _lilies;
        }
    }

    /// <summary>Decaying wood: still, and collects the snow.</summary>
    internal static ShaderMaterial DeadwoodMaterial
    {
        get
        {
            if (_deadwood == null)
            {
                _deadwood = Build(Deadwood.Palette, heightMeters: 0.6f, fadeStart: 60f, fadeEnd: 115f);
                _deadwood.SetShaderParameter("sway_amount", 0f);
                _deadwood.SetShaderParameter("settles_snow", true);
            }
            return _deadwood;
        }
    }

    private static ShaderMaterial _deadwood;

    /// <summary>
    /// Feeds the player's position and bend radius to the shader, so the material gives way underfoot.
    /// </summary>
    private static ShaderMaterial Tread(ShaderMaterial material)
    {
        // The values are copied in only when Tread runs. A material keeps up with the player only
        // if SetPlayer re-applies it.
        material.SetShaderParameter(Interned.Name("player_pos"), _playerPos);
        material.SetShaderParameter(Interned.Name("player_radius"), _playerRadius);
        return material;
    }

    /// <summary>Ground litter: no sway, settles and holds the snow.</summary>
    internal static ShaderMaterial LitterMaterial => _litter ??= Litter(12f, 26f);

    /// <summary>The large litter: branches and scree, faded out further away.</summary>
    internal static ShaderMaterial LitterLargeMaterial => _litterLarge ??= Litter(20f, 31f);

    /// <summary>
    /// Litter neither sways nor bends nor gives way underfoot, so neither per-frame call touches
    /// it.
    /// </summary>
    private static ShaderMaterial Litter(float fadeStart, float fadeEnd)
    {
        var material = Build(GroundLitter.Palette, heightMeters: 0.20f, fadeStart: fadeStart, fadeEnd: fadeEnd);
        material.SetShaderParameter("sway_amount", 0.0f);      // ground litter does not sway
        material.SetShaderParameter("settles_snow", true);     // it holds the snow that lands on it
        material.SetShaderParameter("tip_boost", new Color(1, 1, 1));
        return material;
    }

    private static ShaderMaterial _litter;
    private static ShaderMaterial _litterLarge;

    /// <summary>
    /// Ground cover: heath, the berry bushes and the small ground plants, one material per kind, with its own sway and season strength.
    /// </summary>
    internal static ShaderMaterial CoverMaterial(int meshIndex)
    {
        // A picked berry mesh shares its plant's slot and material. The slot's prop_height comes
        // from whichever of the two indices asks first. Worked example: CoverTussock 36 - 31 =
        // slot 5.
        int slot = (int)CoverKindOf(meshIndex);
        return _cover[slot] ??= BuildCover(meshIndex, (GroundCover.Kind)slot);
    }

    private static ShaderMaterial BuildCover(int meshIndex, GroundCover.Kind kind)
    {
        // Only the fern kind uses the frond atlas, and it starts fading 2 m later. Both fade ends
        // are 36, matching FadeEndOf for cover.
        var material = kind == GroundCover.Kind.Fern
            ? Build(FrondAtlas, heightMeters: HeightOf(meshIndex), fadeStart: 24f, fadeEnd: 36f)
            : Build(GroundCover.Palette, heightMeters: HeightOf(meshIndex), fadeStart: 22f, fadeEnd: 36f);
        (float amount, float season) = kind switch
        {
            GroundCover.Kind.Heather => (0.06f, 0.35f),
            GroundCover.Kind.Bilberry => (0.08f, 1f),
            GroundCover.Kind.Lingonberry => (0f, 0f),
            GroundCover.Kind.Sorrel => (0.04f, 0.40f),
            GroundCover.Kind.Clover => (0.05f, 0.30f),
            GroundCover.Kind.Tussock => (0.16f, 0.70f),
            GroundCover.Kind.Ivy => (0.03f, 0.25f),
            _ => (0.14f, 0.8f),                               // the fern
        };
        material.SetShaderParameter("sway_amount", amount);
        material.SetShaderParameter("season_strength", season);
        material.SetShaderParameter("tip_boost", new Color(1.04f, 1.04f, 1.0f));
        // Every cover kind both bends and gives way underfoot.
        return Bendable(Tread(material), response: 0.75f);
    }

    /// <summary>
    /// One slot per GroundCover.Kind, Heather to Ivy (indices 31 to 38).
    /// </summary>
    private static readonly ShaderMaterial[] _cover = new ShaderMaterial[8];

    /// <summary>
    /// The seabed: no wind, the surge amounts instead. Only the plants that move with the surge give way underfoot.
    /// </summary>
    internal static ShaderMaterial SeabedMaterial(int meshIndex)
    {
        // Slot 0 to 8 for SeabedEelgrass (39) to SeabedStarfish (47). Any other index throws
        // IndexOutOfRangeException.
        int slot = meshIndex - MeshIndex.SeabedEelgrass;
        return _seabed[slot] ??= BuildSeabed(meshIndex);
    }

    private static ShaderMaterial BuildSeabed(int meshIndex)
    {
        var kind = (SeabedFlora.Kind)(meshIndex - MeshIndex.SeabedEelgrass);
        var material = Build(SeabedFlora.Palette, heightMeters: HeightOf(meshIndex), fadeStart: 40f, fadeEnd: 54f);
        float surge = kind switch
        {
            SeabedFlora.Kind.Eelgrass => 0.35f,
            SeabedFlora.Kind.Kelp => 0.30f,
            SeabedFlora.Kind.Wrack => 0.25f,
            SeabedFlora.Kind.SeaFan => 0.10f,
            _ => 0f,
        };
        material.SetShaderParameter("sway_amount", 0.0f);
        material.SetShaderParameter("surge", surge);
        material.SetShaderParameter("submerged", true);
        material.SetShaderParameter("tip_boost", new Color(1.05f, 1.05f, 1f));
        // Worked example: kelp at 2.00 m gives a falloff of 3.00 m, and eelgrass at 0.85 m gives
        // 1.85 m.
        material.SetShaderParameter("player_height_falloff", HeightOf(meshIndex) + 1f);   // the plant's whole height, plus a metre
        
        // Only eelgrass, kelp, wrack and sea fan have surge above 0. SetPlayer reads "surge" back
        // to find these same materials.
        if (surge > 0f)
        {
            Tread(material);
        }

        return material;
    }
    // --- Seabed --------------------------------------------------
    private static readonly ShaderMaterial[] _seabed = new ShaderMaterial[9];

    // --- Playable area -------------------------------------------
    public const float PlayerBendRadius = 0.8f;
    private static Vector3 _playerPos;
    private static float _playerRadius;

    /// <summary>
    /// Call every frame with the player's position: refreshes every material that gives way underfoot.
    /// </summary>
    public static void SetPlayer(Vector3 position, float radius)
    {
        _playerPos = position;
        // The radius argument only switches bending on or off. Any positive value becomes
        // PlayerBendRadius, so 2.0 gives 0.8, and zero or less gives 0.
        _playerRadius = radius > 0f ? PlayerBendRadius : 0f;
        // This list, plus the cover and surging seabed loops, must name every material that Tread
        // was applied to. A material left out keeps a stale player position.
        foreach (var material in new[] { _flower, _fern, _mushroom })
        {
            if (material != null)
            {
                Tread(material);
            }
        }

        foreach (var material in _cover)
        {
            if (material != null)
            {
                Tread(material);
            }
        }

        foreach (var material in _seabed)
        {
            if (material != null && (float)material.GetShaderParameter(Interned.Name("surge")) > 0f)
            {
                Tread(material);
            }
        }
    }

    // --- Bush bend -----------------------------------------------
    private static Texture2D _bushBendMap;

    /// <summary>
    /// Streams the bend map and its count to every bendable prop material.
    /// </summary>
    public static void SetBushBends(Texture2D map, int count)
    {
        _bushBendMap = map;
        _bushBendCount = count;
        // These calls mirror the Bendable callers. Mushrooms, lilies, deadwood, litter and seabed
        // are never bendable.
        ApplyBushBend(_bush);
        ApplyBushBend(_bloom);
        ApplyBushBend(_reeds);
        ApplyBushBend(_fern);
        ApplyBushBend(_flower);
        foreach (var material in _cover)
        {
            ApplyBushBend(material);
        }
    }
    /// <summary>
    /// Marks a material as bendable with its bend response, and binds the current bend map.
    /// </summary>
    private static readonly StringName ParamBendResponse = new StringName("bend_response");
    private static readonly StringName ParamBushBendCount = new StringName("bush_bend_count");
    private static readonly StringName ParamBushBendMap = new StringName("bush_bend_map");
    private static int _bushBendCount;
    /// <summary>
    /// Binding the current map here lets a material built after SetBushBends match the ones built
    /// before it.
    /// </summary>
    private static ShaderMaterial Bendable(ShaderMaterial material, float response)
    {
        material.SetShaderParameter(ParamBendResponse, response);
        ApplyBushBend(material);
        
        return material;
    }

    /// <summary>
    /// Binds the bend count and map to a material, nothing when the material is null.
    /// </summary>
    private static void ApplyBushBend(ShaderMaterial material)
    {
        if (material == null)
        {
            return;
        }

        // Sent as a float shader parameter.
        material.SetShaderParameter(ParamBushBendCount, (float)_bushBendCount);
        // With a null map and a count above 0, the earlier map binding is left in place.
        if (_bushBendMap != null)
        {
            material.SetShaderParameter(ParamBushBendMap, _bushBendMap);
        }
        else if (_bushBendCount == 0)
        {
            // No map wired and nothing to show: drop any binding an earlier value left.
            material.SetShaderParameter(ParamBushBendMap, default(Variant));
        }
    }

    // --- Built at load -------------------------------------------
    public static void Reload()
    {
        // Every material rebuilds on next access. The bend map and count are dropped, so
        // SetBushBends has to run again before bends show. The player position is kept, so rebuilt
        // Tread materials start at the last position.
        _litterLarge = _litter = _deadwood = _lilies = _reeds = _mushroom = _fern = _bloom = _flower = _bush = null;
        _bushBendMap = null;
        _bushBendCount = 0;
        Array.Clear(_cover);
        Array.Clear(_seabed);
        ShorePlants.Reload();
        GroundCover.Reload();
        SeabedFlora.Reload();
        Deadwood.Reload();
        GroundLitter.Reload();
        // Dropping the meshes makes clumps reload and pick up the freshly built bush and bloom
        // materials.
        for (int i = 0; i < _meshes.Length; i++)
        {
            _meshes[i] = null;
        }
    }
    /// <summary>
    /// A missing atlas builds the material with no texture rather than failing.
    /// </summary>
    private static ShaderMaterial Build(string atlas, float heightMeters, float fadeStart, float fadeEnd) =>
        Build(ResourceLoader.Exists(atlas) ? ResourceLoader.Load<Texture2D>(atlas, cacheMode: ResourceLoader.CacheMode.Reuse) : null,
            heightMeters, fadeStart, fadeEnd);

    private static ShaderMaterial Build(Texture2D tex, float heightMeters, float fadeStart, float fadeEnd)
    {
        var shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        var material = new ShaderMaterial { Shader = shader };
        // The bare material is still returned so callers can keep setting parameters on it. The
        // error prints once per Build call.
        if (shader == null)
        {
            GD.PrintErr($"PropMaterial: {ShaderPath} could not be loaded.");
            return material;
        }

        material.SetShaderParameter("prop_atlas", tex == null ? default(Variant) : tex);
        material.SetShaderParameter("prop_height", heightMeters);
        material.SetShaderParameter("fade_start", fadeStart);
        material.SetShaderParameter("fade_end", fadeEnd);
        return material;
    }

    private static Mesh LoadClump(string path)
    {
        var scene = ResourceLoader.Load<PackedScene>(path);
        if (scene == null)
        {
            GD.PrintErr($"PropMaterial: {path} missing.");
            // A 0.3 x 0.4 x 0.3 m placeholder box, so the instancers still get a mesh.
            return new BoxMesh { Size = new(0.3f, 0.4f, 0.3f) };
        }

        var instance = scene.Instantiate();
        var mesh = FindMesh(instance, Transform3D.Identity, out var placed);
        // Only the node tree is freed. The mesh resource stays referenced.
        instance.Free();
        if (mesh == null)
        {
            return new BoxMesh { Size = new(0.3f, 0.4f, 0.3f) };
        }

        // The source's own node placement is part of its look: Bake carries it into the geometry rather than dropping it.
        if (!placed.IsEqualApprox(Transform3D.Identity))
        {
            mesh = Bake(mesh, placed);
        }

        // Multi-surface clumps get a material per surface: the bloom material if the surface's material name says flower, else the plain bush material.
        if (mesh.GetSurfaceCount() > 1)
        {
            for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                // A surface with no material, or an unnamed one, gets the plain bush material.
                string surfaceMaterial = (mesh.SurfaceGetMaterial(i)?.ResourceName ?? string.Empty).ToString();
                bool flowering = surfaceMaterial.Contains("Flower", StringComparison.OrdinalIgnoreCase);
                mesh.SurfaceSetMaterial(i, flowering ? BloomMaterial : BushMaterial);
            }
        }

        return mesh;
    }

    private static Mesh FindMesh(Node node, Transform3D parent, out Transform3D placed)
    {
        // The root's own transform is included, so placed is the full path down to the mesh.
        placed = node is Node3D spatial ? parent * spatial.Transform : parent;
        if (node is MeshInstance3D mesh && mesh.Mesh != null)
        {
            return mesh.Mesh;
        }

        foreach (Node child in node.GetChildren())
        {
            // Depth-first. The first MeshInstance3D with a mesh wins, and any later meshes in the
            // scene are ignored.
            var nested = FindMesh(child, placed, out var childPlaced);
            if (nested != null)
            {
                placed = childPlaced;
                return nested;
            }
        }

        return null;
    }

    /// <summary>Bakes a transform into the mesh's buffer arrays. The source's own surface materials ride along per surface.</summary>
    internal static ArrayMesh Bake(Mesh source, Transform3D transform)
    {
        if (source.GetSurfaceCount() == 0)
        {
            // A mesh with no surfaces turns into its box.
            return BoundsOnly(transform * source.GetAabb());
        }

        // The inverse transpose keeps normals perpendicular under non-uniform scale. Normals are
        // renormalized after.
        var normals = transform.Basis.Inverse().Transposed();
        var mesh = new ImporterMesh();
        for (int surface = 0; surface < source.GetSurfaceCount(); surface++)
        {
            using var arrays = source.SurfaceGetArrays(surface);
            var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = transform * vertices[i];
            }

            arrays[(int)Mesh.ArrayType.Vertex] = vertices;
            // Normals are rewritten only when the surface carries them.
            if (arrays[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.PackedVector3Array)
            {
                var reshaded = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
                for (int i = 0; i < reshaded.Length; i++)
                {
                    reshaded[i] = (normals * reshaded[i]).Normalized();
                }

                arrays[(int)Mesh.ArrayType.Normal] = reshaded;
            }

            if (arrays[(int)Mesh.ArrayType.Tangent].VariantType == Variant.Type.PackedFloat32Array)
            {
                var tangents = arrays[(int)Mesh.ArrayType.Tangent].AsFloat32Array();
                // Four floats per tangent. The fourth, the binormal sign, is left as it is, and a
                // short trailing group is skipped.
                for (int i = 0; i + 3 < tangents.Length; i += 4)
                {
                    // Tangents lie in the surface, so they turn by the basis itself, not the
                    // normal matrix.
                    var turned = (transform.Basis * new Vector3(tangents[i], tangents[i + 1], tangents[i + 2])).Normalized();
                    (tangents[i], tangents[i + 1], tangents[i + 2]) = ((float)turned.X, (float)turned.Y, (float)turned.Z);
                }

                arrays[(int)Mesh.ArrayType.Tangent] = tangents;
            }

            // Each source surface keeps its own material.
            mesh.AddSurface(Mesh.PrimitiveType.Triangles, arrays, material: source.SurfaceGetMaterial(surface));
        }

        // LODs with a 60 degree normal merge angle and no bone transforms.
        mesh.GenerateLods(60f, 0f, new Godot.Collections.Array());
        return mesh.GetMesh();
    }
    /// <summary>
    /// What a mesh without surfaces turns into: a box mesh spanning its bounds.
    /// </summary>
    private static ArrayMesh BoundsOnly(Aabb box)
    {
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            vertices[i] = box.GetEndpoint(i);
        }

        // 12 triangles over the 8 corners from GetEndpoint. No normals or UVs are written.
        int[] faces =
        {
            0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1,
            2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3,
        };
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.Index] = faces;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    // A bloom's scale: its brightness shrunk by how far it has gone by.
    public static float FlowerScale(Vector4 seasons, float roll) => FlowerGone(seasons, roll) is var gone && gone >= 1f
        ? 0f
        : (float)(1.0 + 0.12 * seasons.X) * (1f - gone);

    /// <summary>How far a bloom has gone by, 0 to 1, from the seasons and the bloom's own roll.</summary>
    public static float FlowerGone(Vector4 seasons, float roll) => Mathf.Clamp(((float)(seasons.Z * 0.5f + seasons.W) - 0.20f - 0.35f * roll) / 0.25f, 0f, 1f);

    /// <summary>
    /// Worked example: with roll 0 the window on Z is 0.1 to 0.7, and Z = 0.4 gives 0.5 before W is
    /// added. Roll 1 shifts the window to 0.4 to 1.0.
    /// </summary>
    public static float FlowerFade(Vector4 seasons, float roll) => (float)Mathf.Clamp(Mathf.SmoothStep(0.1f + 0.30f * roll, 0.7f + 0.30f * roll, seasons.Z) + seasons.W, 0f, 1f);

    /// <summary>
    /// The same factor FlowerScale multiplies by. X = 1 gives 1.12.
    /// </summary>
    public static float FlowerBrightness(Vector4 seasons) => (float)(1.0 + 0.12 * seasons.X);
}
