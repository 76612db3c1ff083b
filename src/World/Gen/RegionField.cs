using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalteno.Core.World.Gen;

/// Where in the realm each island ends up. Each ring deals its islands a kind
/// from that ring's deck, in an order shifted by the seed. A few guarantees
/// afterwards make sure that certain kinds always appear somewhere.
public sealed class RegionField
{
    /// How far a region's presence reaches past the edge of its island, as a
    /// multiple of the island's radius.
    private const float Reach = 1.6f;

    /// The largest part of the world radius at which an island may still take
    /// a guaranteed kind.
    private const float UsableFraction = 0.8f;
    private readonly Site[] _sites;

    /// Summed weight past which a cell counts as fully inside the regions that
    /// reach it.
    private const float FullStrengthWeight = 0.06f;

    /// The border between neighbouring kinds is warped by fbm noise, on a
    /// generated continent only.
    private const float BorderWarpAmplitude = 1100f;
    private const float BorderWarpFrequency = 0.00028f;
    /// <summary>
    /// A zero value here turns the warp off in Border.
    /// </summary>
    private readonly float _borderWarp;
    private readonly int _borderSeed;

    /// Number of region kinds.
    private const int KindCount = 9;

    public RegionField(WorldSeed seed, WorldPreset preset, IslandField islands)
    {
        // Separate derived seeds let the border warp change without reshuffling the deal.
        var dealSeed = seed.Derive("regions.deal");
        _borderSeed = seed.Derive("regions.borders");

        // Only a generated continent gets a wavering border; a chain or a
        // drawn layout keeps plain boundaries.
        _borderWarp = preset.Shape == WorldPreset.LandShape.Continent
            && preset.Layout == null
            ? BorderWarpAmplitude : 0f;

        if (preset.Layout is { } layout)
        {
            // A hand drawn world decides its regions too: each drawn continent
            // becomes a site with its own drawn kind and ring.
            _sites = layout.Continents.Select(c =>
                new Site(c.X, c.Z, c.MeanRadius, c.Region, (Frontier.Ring)c.Ring)).ToArray();
            // A drawn layout skips both the deal and the guarantees, so its drawn kinds stand as
            // given.
            return;
        }

        // The enumeration radius includes islands centred up to one maximum island radius past the
        // world radius.
        var islandList = new List<IslandField.Island>(islands.Enumerate(preset.WorldRadius + preset.IslandRadiusMax));

        var kinds = new RegionKind[islandList.Count];
        var rings = new Frontier.Ring[islandList.Count];
        // An island past UsableFraction of the world radius is never chosen by
        // a guarantee.
        var usable = new bool[islandList.Count];
        // Comparing squared distances avoids a square root. A world radius of 10000 gives 8000,
        // which squares to 64,000,000.
        var usableSq = preset.WorldRadius * UsableFraction;
        usableSq *= usableSq;
        for (var i = 0; i < islandList.Count; i++)
        {
            rings[i] = Frontier.RingAt(preset, islandList[i].X, islandList[i].Z);
            var reach = islandList[i].X * islandList[i].X + islandList[i].Z * islandList[i].Z;
            usable[i] = reach <= usableSq;
        }

        Deal(islandList, rings, kinds, Frontier.Ring.NearIsles, preset.NearDeck ?? NearDeck, dealSeed);
        Deal(islandList, rings, kinds, Frontier.Ring.FarIsles, preset.FarDeck ?? FarDeck, dealSeed);
        Deal(islandList, rings, kinds, Frontier.Ring.OuterReaches, preset.OuterDeck ?? OuterDeck, dealSeed);

        // The heartland ring is always heartland.
        for (var i = 0; i < islandList.Count; i++)
        {
            // Deal never touches this ring, so its islands are set here.
            if (rings[i] == Frontier.Ring.StartIsland) kinds[i] = RegionKind.Heartland;
        }

        // Every seed meets the downs (or savanna) in the near isles, using the
        // nearest free island, and ashlands further out, using the farthest.
        Guarantee(islandList, usable, rings, kinds, Frontier.Ring.NearIsles, Frontier.Ring.NearIsles,
            [RegionKind.Downs, RegionKind.Savanna], RegionKind.Downs, []);
        Guarantee(islandList, usable, rings, kinds, Frontier.Ring.FarIsles, Frontier.Ring.OuterReaches,
            [RegionKind.Ashlands], RegionKind.Ashlands, [], farthest: true);

        // The outer rings keep some cold: unless pinewood or frostlands is
        // already there, the northmost free island becomes frostlands, and
        // ashlands stays what it is.
        Guarantee(islandList, usable, rings, kinds, Frontier.Ring.FarIsles, Frontier.Ring.OuterReaches,
            [RegionKind.Pinewood, RegionKind.Frostlands], RegionKind.Frostlands, [RegionKind.Ashlands], northmost: true);

        _sites = new Site[islandList.Count];
        for (var i = 0; i < islandList.Count; i++)
        {
            _sites[i] = new Site(islandList[i].X, islandList[i].Z, islandList[i].Radius, kinds[i], rings[i]);
        }
    }

    public IReadOnlyList<Site> Sites => _sites;

    /// Climate under (x, z), blended from every island that reaches here,
    /// each weighted by its falloff, and how full the cell sits inside: 1 once
    /// the summed weight reaches FullStrengthWeight, 0 where no region holds
    /// the ground.
    public RegionClimate Blend(float x, float z, out float strength)
    {
        Border(ref x, ref z);

        float weight = 0;
        float temperature = 0;
        float moisture = 0;
        float variety = 0;
        float cooling = 0;

        foreach (var site in _sites)
        {
            var w = Weight(site, x, z);
            if (w <= 0) continue;

            var climate = Regions.Climate(site.Kind);

            weight += w;
            temperature += climate.Temperature * w;
            moisture += climate.Moisture * w;
            variety += climate.Variety * w;
            cooling += climate.Cooling * w;
        }

        if (weight <= 0)
        {
            strength = 0;
            return new RegionClimate(0, 0.5f, 1, 1);
        }

        var blended = 1 / weight;
        // The summed weight can far exceed 1 near a centre. Below the threshold, strength is
        // linear, so a weight of 0.03 gives 0.5.
        strength = weight >= FullStrengthWeight ? 1 : weight / FullStrengthWeight;
        return new RegionClimate(temperature * blended, moisture * blended,
            variety * blended, cooling * blended);
    }

    /// Which region's presence holds strongest at (x, z): the kind backed by
    /// the most weight, and that weight's share of the total. (x, z) is warped
    /// the same way Blend does it, so climate and kind agree.
    public bool KindAt(float x, float z, out RegionKind kind, out float share)
    {
        Border(ref x, ref z);

        Span<float> byKind = stackalloc float[KindCount];
        // Stackalloc memory is not guaranteed to be zeroed when locals init is skipped.
        byKind.Clear();

        float total = 0;

        foreach (var site in _sites)
        {
            var w = Weight(site, x, z);
            if (w <= 0) continue;

            // Every RegionKind value must lie below KindCount, or this index goes out of range.
            byKind[(int)site.Kind] += w;
            total += w;
        }

        // When nothing reaches the point, the result is false, with Heartland and a share of 0.
        kind = RegionKind.Heartland;
        share = 0;
        if (total <= 0) return false;

        int best = 0;
        for (int i = 1; i < KindCount; i++)
            if (byKind[i] > byKind[best]) best = i;

        kind = (RegionKind)best;
        share = byKind[best] / total;
        return true;
    }

    /// Moves (x, z) by the border warp. Blend and KindAt share it, so the
    /// climate of a cell and the kind that names it still agree.
    private void Border(ref float x, ref float z)
    {
        if (_borderWarp > 0)
            TerrainNoise.Warp(_borderSeed, ref x, ref z, _borderWarp, BorderWarpFrequency, 3);
    }

    // A quartic falloff from the site's centre that reaches zero at Reach
    // times its radius.
    private static float Weight(in Site site, float x, float z)
    {
        var dx = x - site.X;
        var dz = z - site.Z;

        var reach = site.Radius * Reach;
        var d2 = dx * dx + dz * dz;
        var reachSq = reach * reach;
        // Past the reach t turns negative and its fourth power would be positive again, so this
        // early exit is what makes the falloff end at the rim. It also skips the square root for
        // far sites.
        if (d2 >= reachSq) return 0;

        var d = float.Sqrt(d2);
        var t = Reach - d / site.Radius;
        var t2 = t * t;
        // A site gives 1.6^4 ≈ 6.55 at its centre, 0.6^4 ≈ 0.13 at its island's edge, and 0 at 1.6
        // radii.
        return t2 * t2;
    }

    // Deals the ring's islands, sorted by Z then X, across the deck, shifted
    // by an offset derived from the seed and the ring.
    private static void Deal(List<IslandField.Island> islands, Frontier.Ring[] rings, RegionKind[] kinds, Frontier.Ring ring, RegionKind[] deck, int seed)
    {
        var members = new List<int>();
        for (int i = 0; i < islands.Count; i++) if (rings[i] == ring) members.Add(i);
        if (members.Count == 0) return;

        // The deck keeps the ring's look in its proportions; which islands go
        // in which slots is the seed's.
        members.Sort((a, b) =>
        {
            var byZ = islands[a].Z.CompareTo(islands[b].Z);
            return byZ != 0 ? byZ : islands[a].X.CompareTo(islands[b].X);
        });
        // All rings share the deal seed, so hashing in the ring gives each ring its own shift.
        var offset = WorldSeed.ToUnit(WorldSeed.Hash(seed, (int)ring, 0));
        for (int j = 0; j < members.Count; j++)
        {
            // Each island takes the slot at its spread-out position. For example, 4 members,
            // offset 0.5 and a 6-card deck give 0.75, 2.25, 3.75 and 5.25, so slots 0, 2, 3 and 5.
            // A kind listed twice in a deck fills about twice the share.
            var slot = (int)((j + offset) / members.Count * deck.Length);
            // The clamp keeps the slot inside the deck even if the offset reaches 1.
            kinds[members[j]] = deck[Math.Clamp(slot, 0, deck.Length - 1)];
        }
    }

    // Unless an island in the ring range already holds one of `any`, turns
    // one usable island whose kind is not in `keep` into `become`. Islands
    // past the usable radius are never chosen.
    private static void Guarantee(List<IslandField.Island> islands, bool[] usable, Frontier.Ring[] rings, RegionKind[] kinds, Frontier.Ring from, Frontier.Ring to, RegionKind[] any, RegionKind become, RegionKind[] keep, bool farthest = false, bool northmost = false)
    {
        // The chosen island is the farthest out, the northmost, or otherwise
        // the nearest in.
        int candidate = -1;
        var far = float.NegativeInfinity;

        for (int j = 0; j < islands.Count; j++)
        {
            if (!usable[j] || rings[j] < from || rings[j] > to) continue;
            // The search stops at the first usable island in range already holding a wanted kind.
            // An unusable island with that kind does not count.
            if (Array.IndexOf(any, kinds[j]) >= 0) return;
            if (Array.IndexOf(keep, kinds[j]) >= 0) continue;

            var reach = islands[j].X * islands[j].X + islands[j].Z * islands[j].Z;
            // Squared distances rank the same as distances. The northmost island is the one with
            // the smallest Z.
            var score = farthest ? reach : northmost ? -islands[j].Z : -reach;
            if (score > far) { far = score; candidate = j; }
        }

        if (candidate >= 0) kinds[candidate] = become;
    }

    // The decks each ring deals from unless the preset names its own.
    private static readonly RegionKind[] NearDeck =
    [
        RegionKind.Pinewood, RegionKind.Wildwood, RegionKind.Fenland,
        RegionKind.Downs, RegionKind.Downs, RegionKind.Savanna,
    ];

    private static readonly RegionKind[] FarDeck =
    [
        RegionKind.Frostlands, RegionKind.Pinewood, RegionKind.Wildwood, RegionKind.Fenland,
        RegionKind.Downs, RegionKind.Savanna, RegionKind.Dunes,
    ];

    private static readonly RegionKind[] OuterDeck =
    [
        RegionKind.Frostlands, RegionKind.Pinewood, RegionKind.Ashlands,
        RegionKind.Wildwood, RegionKind.Dunes, RegionKind.Ashlands,
    ];

    public readonly record struct Site(float X, float Z, float Radius, RegionKind Kind, Frontier.Ring Ring);
}
