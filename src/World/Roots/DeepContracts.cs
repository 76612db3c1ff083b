/*
 * Builds deep-contract offers as pure functions of world seed, monument and round, using tuning
 * read once from a JSON file. Offer hashes those three values into a contract Id, seeds a Random
 * from that Id, then draws the kind and, for Clear, which edge's nest to clear. The round, capped
 * by the data, scales both the target and the reward. The tuning is loaded lazily behind a lock
 * and can be swapped by Reload; a missing or unreadable file falls back to
 * DeepContractData.Default.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// Global deep-contract tuning and the deterministic offers. Every peer derives the SAME offer from
/// (world seed, monument, round), and the reward scales with the round. Content lives in
/// res://Data/DeepContracts.json; edit it, no rebuild.
/// </summary>
public static class DeepContracts
{
    public const string Path = "res://Data/DeepContracts.json";

    /// <summary>
    /// Guards only the first load and Reload; later reads of Data take no lock.
    /// </summary>
    private static readonly object DataLock = new();
    private static DeepContractData _data;

    public static DeepContractData Data
    {
        get
        {
            // Double-checked: the unlocked null test skips the lock once data exists, and ??=
            // inside the lock stops two threads from both loading.
            if (_data == null)
            {
                lock (DataLock)
                {
                    _data ??= Load();
                }
            }

            return _data;
        }
    }

    public static int ExpiresAfterSeconds => Data.ExpiresAfterSeconds;

    /// <summary>Whether a contract is offered: always on a chain, otherwise only after an ending.</summary>
    public static bool Available(RootEnding ending, bool chain = false) =>
        chain || ending is RootEnding.Wake or RootEnding.Hold or RootEnding.Sever;

    public static DeepContract Offer(long worldSeed, RootNetwork network, MonolithId node, int round)
        => Offer(worldSeed, network, node, round, Data);

    /// <summary>Test-friendly offer; callers should use <see cref="Offer(long, RootNetwork, MonolithId, int)"/> in production.</summary>
    public static DeepContract Offer(long worldSeed, RootNetwork network, MonolithId node, int round,
        DeepContractData data)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(data);

        // The Id depends only on seed, node and round, so the offer for one monument changes only
        // when the round does.
        long id = HashContractId(worldSeed, node.Packed, round);
        // The mask keeps 31 bits, so the cast to int is never negative.
        var rng = new Random((int)(Mix64((ulong)(id ^ 5931051882340308050L)) & 0x7FFFFFFFUL));

        // Availability: a monument with edges draws Clear or Surge by the data's weights.
        // A nestless monument has nothing to clear, so Surge is certain.
        var edges = new List<RootEdge>();
        // The order of edges returned here decides which nest rng.Next(edges.Count) selects below,
        // and kind is drawn before the edge; changing either order changes every offer.
        network.EdgesOf(node, edges);
        ContractKind kind;
        if (edges.Count == 0)
        {
            kind = ContractKind.DefendSurge;
        }
        else
        {
            int totalWeight = Math.Max(1, data.ClearWeight + data.SurgeWeight);
            // With weights 1 and 1 the total is 2, so a draw of 0 gives Clear and 1 gives Surge;
            // if both weights are 0 the total is clamped to 1, the draw is 0, 0 < 0 fails, and
            // Surge follows.
            kind = rng.Next(totalWeight) < data.ClearWeight ? ContractKind.ClearPassage : ContractKind.DefendSurge;
        }

        // Scale with the round, capped by the data.
        int scaledRound = Math.Max(0, Math.Min(round, data.MaxRoundScale));
        long edgeId = 0L;
        int target;

        if (kind == ContractKind.ClearPassage)
        {
            int idx = rng.Next(edges.Count);
            RootEdge edge = edges[idx];
            edgeId = edge.Id;
            int nest = RootNetwork.NestSize(edge);
            // A nest of 6 at scaledRound 2 gives 6 × 1.5 = 9 mobs, then clamped to at least 3 and
            // at most MaxMobs.
            float mult = 1f + 0.25f * scaledRound;
            target = (int)MathF.Round(nest * mult);
            target = Math.Clamp(target, 3, data.MaxMobs);
        }
        else
        {
            // DefendSurge: seconds to hold the line.
            target = data.SurgeSecondsBase + data.SurgeSecondsPerRound * scaledRound;
            // With the defaults, 60 + 15 × 2 = 90 seconds at round 2; the bounds 60..300 hold
            // whatever the file says.
            target = Math.Clamp(target, 60, 300);
        }

        IReadOnlyList<RootCost> rewardBase = kind == ContractKind.ClearPassage ? data.ClearRewards : data.SurgeRewards;
        var reward = new List<RootCost>(rewardBase.Count);
        // Small round premium, bounded by the round cap — the reward never snowballs.
        float premium = 1f + 0.2f * scaledRound;
        foreach (RootCost cost in rewardBase)
        {
            // A count of 3 at scaledRound 2 becomes round(3 × 1.4 = 4.2) = 4; MathF.Round rounds
            // halves to even, and every reward keeps at least 1.
            int n = Math.Max(1, (int)MathF.Round(cost.Count * premium));
            reward.Add(new RootCost(cost.ItemId, n));
        }

        return new DeepContract(id, node, round, kind, target, edgeId, reward);
    }

    public static long HashContractId(long worldSeed, long nodePacked, int round)
    {
        // splitmix64-style fold of (seed, node, round).
        ulong h = Mix64((ulong)(worldSeed ^ 6215329561266308163L));
        // Each input is multiplied by an odd constant and folded through Mix64 in turn, so seed,
        // node and round each affect all output bits.
        h = Mix64(h ^ unchecked((ulong)nodePacked * 0x9E3779B97F4A7C15UL));
        h = Mix64(h ^ ((uint)round * 0xBF58476D1CE4E5B9UL));
        long packed = unchecked((long)h);
        // A hash of 0 is mapped to 1, so an Id is never 0.
        return packed == 0 ? 1L : packed;
    }

    /// <summary>
    /// Finalizer of the splitmix64 generator: alternating xor-shifts and multiplies spread each
    /// input bit over the whole word.
    /// </summary>
    private static ulong Mix64(ulong x)
    {
        x ^= x >> 30;
        x *= 0xBF58476D1CE4E5B9UL;
        x ^= x >> 27;
        x *= 0x94D049BB133111EBUL;
        x ^= x >> 31;
        return x;
    }

    public static DeepContractData Load()
    {
        try
        {
            if (FileAccess.FileExists(Path))
            {
                // Malformed JSON or a value GetInt32 cannot read throws inside Parse and is caught
                // below, giving Default.
                return Parse(FileAccess.GetFileAsString(Path));
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"[DeepContracts] Failed to load {Path}: {e.Message}");
        }

        return DeepContractData.Default;
    }

    public static DeepContractData Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // Absent keys take these defaults: 1800 seconds to expire, equal weights, round cap 10, 16
        // mobs, 60 + 15 seconds per round.
        int expires = root.TryGetProperty("expires_after_seconds", out JsonElement ex) ? ex.GetInt32() : 30 * 60;
        int clearW = root.TryGetProperty("clear_weight", out JsonElement cw) ? cw.GetInt32() : 1;
        int surgeW = root.TryGetProperty("surge_weight", out JsonElement sw) ? sw.GetInt32() : 1;
        int maxRound = root.TryGetProperty("max_round_scale", out JsonElement mr) ? mr.GetInt32() : 10;
        int maxMobs = root.TryGetProperty("max_mobs", out JsonElement mm) ? mm.GetInt32() : 16;
        int sbase = root.TryGetProperty("surge_seconds_base", out JsonElement sb) ? sb.GetInt32() : 60;
        int sperr = root.TryGetProperty("surge_seconds_per_round", out JsonElement sp) ? sp.GetInt32() : 15;

        var clearRew = new List<RootCost>();
        var surgeRew = new List<RootCost>();
        if (root.TryGetProperty("rewards", out JsonElement rw))
        {
            ReadRewards(rw, "clear_passage", clearRew);
            // The PascalCase key is read only when the snake_case key gave no entries, so the two
            // are never merged.
            if (clearRew.Count == 0) ReadRewards(rw, "ClearPassage", clearRew);
            ReadRewards(rw, "defend_surge", surgeRew);
            if (surgeRew.Count == 0) ReadRewards(rw, "DefendSurge", surgeRew);
        }

        // Only the reward lists fall back to Default when empty; the numeric fields are stored as
        // read.
        var data = new DeepContractData
        {
            ExpiresAfterSeconds = expires,
            ClearWeight = clearW,
            SurgeWeight = surgeW,
            MaxRoundScale = maxRound,
            MaxMobs = maxMobs,
            SurgeSecondsBase = sbase,
            SurgeSecondsPerRound = sperr,
            ClearRewards = clearRew.Count > 0 ? clearRew : DeepContractData.Default.ClearRewards,
            SurgeRewards = surgeRew.Count > 0 ? surgeRew : DeepContractData.Default.SurgeRewards,
        };
        return data;
    }

    private static void ReadRewards(JsonElement parent, string key, List<RootCost> into)
    {
        if (!parent.TryGetProperty(key, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement item in arr.EnumerateArray())
        {
            // Each array element becomes one RootCost: "item" is preferred over "item_id", a
            // missing id stays "", and a missing count is 1.
            string itemId = "";
            if (item.TryGetProperty("item", out JsonElement it)) itemId = it.GetString() ?? "";
            else if (item.TryGetProperty("item_id", out JsonElement it2)) itemId = it2.GetString() ?? "";
            int count = item.TryGetProperty("count", out JsonElement c) ? c.GetInt32() : 1;
            into.Add(new RootCost(itemId, count));
        }
    }

    public static void Reload()
    {
        lock (DataLock)
        {
            // Offers made after this use the new tuning; contracts already built keep the values
            // they were made with.
            _data = Load();
        }
    }
}
