/*
 * Reads the player's equipped wrist item and, when it is a watch, reports which installed modules
 * it carries and what lies near the player: other players, hordes and animals as heartbeat pings,
 * and ore deposit cells as ore pings. Every distance is measured on the horizontal plane, with
 * world Z stored in the Vector2 Y component. Range checks compare squared distances, and a square
 * root is taken only for each kept hit. The scans read shared runtime singletons; the session,
 * animal field, world runtime and deposit field are each skipped when absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// What the worn watch can feel out — data behind the watch faces: heartbeats (players, hordes,
/// animals) and unclaimed ore deposits within range, each with the colour the UI shows.
/// </summary>
public static class WatchSensors
{
    /// <summary>
    /// Enemy, Zombie and Predator are the kinds HeartbeatPing.IsHostile treats as hostile; Ally and
    /// Animal are not.
    /// </summary>
    public enum HeartbeatKind : byte { Ally, Enemy, Zombie, Predator, Animal }

    /// <summary>Heartbeat ping colour for each kind.</summary>
    public static Color HeartbeatColour(HeartbeatKind kind) => kind switch
    {
        HeartbeatKind.Enemy     => new Color(1.00f, 0.20f, 0.22f, 0.95f),
        HeartbeatKind.Zombie    => new Color(0.82f, 0.28f, 0.96f, 0.95f),
        HeartbeatKind.Predator  => new Color(1.00f, 0.62f, 0.16f, 0.92f),
        HeartbeatKind.Ally      => new Color(0.35f, 0.80f, 1.00f, 0.90f),
        _                       => new Color(0.35f, 0.95f, 0.45f, 0.90f), // Animal
    };

    /// <summary>The watch equipped on the WRIST, or null.</summary>
    public static ItemStack GetActiveWatch(PlayerController player)
    {
        // A null or already-freed player returns null before the node tree is touched.
        if (player is not { } || !GodotObject.IsInstanceValid(player)) return null;
        var inv = player.GetNodeOrNull<PlayerInventory>("Inventory");
        if (inv is null) return null;
        int wrist = EquipmentLayout.IndexOf(EquipSlot.Wrist);
        // A negative index means the layout has no wrist slot; the upper bound guards against an
        // equipment container smaller than the layout.
        if (wrist < 0 || wrist >= inv.Equipment.Size) return null;
        var stack = inv.Equipment[wrist];
        // Only a stack whose definition carries a Watch spec counts, so an empty slot and a
        // non-watch item both give null.
        return stack?.Definition is { Watch: not null } ? stack : null;
    }

    /// <summary>True when a watch is worn and a module of the given kind is installed in one of its slots.</summary>
    public static bool HasModule(PlayerController player, WatchModuleKind kind, out WatchModuleSpec moduleSpec,
        out WatchSpec watchSpec)
    {
        // Both out values are cleared first so they are defined on every false return; watchSpec
        // stays filled when a watch is worn but lacks the module.
        moduleSpec = null;
        watchSpec = null;
        var stack = GetActiveWatch(player);
        if (stack?.Definition.Watch is not { } spec) return false;
        watchSpec = spec;
        for (int i = 0; i < spec.Slots; i++)
        {
            // Slot keys are one-based: a watch with 3 slots is checked at "mod1", "mod2" and
            // "mod3", and the first module of the wanted kind wins.
            string id = stack.ModIn($"mod{i + 1}");
            if (id.Length <= 0 || !ItemDatabase.Has(id)) continue;
            var m = ItemDatabase.Get(id).WatchModule;
            if (m is not null && m.Kind == kind) { moduleSpec = m; return true; }
        }
        return false;
    }

    public readonly record struct HeartbeatPing(Vector2 WorldPos, float Distance, HeartbeatKind Kind, string Label)
    {
        public bool IsHostile => Kind is HeartbeatKind.Enemy or HeartbeatKind.Zombie or HeartbeatKind.Predator;
    }

    /// <summary>Everything within <paramref name="range"/> that has a vital sign, classified for the colour code.</summary>
    public static List<HeartbeatPing> ScanHeartbeats(PlayerController player, float range)
    {
        var results = new List<HeartbeatPing>();
        var me = new Vector2(player.GlobalPosition.X, player.GlobalPosition.Z);
        float rangeSq = range * range;

        if (GameSession.Current is { } session)
        {
            // Hostility comes from the team field; with no team field every other player is
            // reported as an ally.
            long meId = NetworkService.Instance.LocalPeerId;
            var teams = TeamField.Current;
            // Dead player bodies are skipped.
            foreach (var (peerId, body) in session.Bodies)
            {
                // The local player's own body is never pinged.
                if (body == player || !GodotObject.IsInstanceValid(body)) continue;
                // Only PlayerController bodies can be filtered as dead; other body types always
                // pass this check.
                if (body is PlayerController { IsDead: true }) continue;
                var pos = new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z);
                float dsq = (float)me.DistanceSquaredTo(pos);
                if (dsq > rangeSq) continue;
                bool hostile = teams is not null && !teams.SameTeam(meId, peerId);
                // Enemies are labelled only "Enemy", while allies show their display name.
                results.Add(new HeartbeatPing(pos, Mathf.Sqrt(dsq),
                    hostile ? HeartbeatKind.Enemy : HeartbeatKind.Ally,
                    hostile ? "Enemy" : GameSession.DisplayNameOf(body)));
            }
        }

        if (HordeWalkers.Live.Count > 0)
        {
            foreach (var h in HordeWalkers.Live)
            {
                // Each non-empty horde gives one ping at its group position, whatever its Count.
                if (h.Count <= 0) continue;
                float dsq = (float)me.DistanceSquaredTo(h.Position);
                if (dsq <= rangeSq)
                    results.Add(new HeartbeatPing(h.Position, Mathf.Sqrt(dsq), HeartbeatKind.Zombie, "Zombie"));
            }
        }

        if (AnimalField.Current is { } animals)
            CollectAnimalHeartbeats(me, rangeSq, animals.GetChildren(), results);

        return results;
    }

    /// <summary>
    /// Classifier over a candidate node list. Dead / freed / record-less nodes are skipped
    /// rather than pinged at a ghost position.
    /// </summary>
    internal static void CollectAnimalHeartbeats(Vector2 me, float rangeSq, IEnumerable<Godot.Node> nodes,
        List<HeartbeatPing> results)
    {
        foreach (Godot.Node node in nodes)
        {
            // Children that are not Animal nodes are ignored, and an animal without a live record
            // or species is never pinged.
            if (node is not Animal a) continue;
            AnimalRecord rec = a.Record;
            if (rec == null || rec.IsDead) continue;
            AnimalSpecies sp = rec.Species;
            if (sp == null) continue;
            if (!GodotObject.IsInstanceValid(a)) continue;
            var pos = new Vector2(a.GlobalPosition.X, a.GlobalPosition.Z);
            float dsq = (float)me.DistanceSquaredTo(pos);
            if (dsq > rangeSq) continue;
            HeartbeatKind kind = HeartbeatKind.Animal;
            // A species id of "zombie", in any letter case, ranks before temperament, so a zombie
            // never shows as a predator; any other aggressive species is a Predator and the rest
            // are Animal.
            if (string.Equals(sp.Id, "zombie", StringComparison.OrdinalIgnoreCase)) kind = HeartbeatKind.Zombie;
            else if (sp.Temperament == Temperament.Aggressive) kind = HeartbeatKind.Predator;
            results.Add(new HeartbeatPing(pos, Mathf.Sqrt(dsq), kind, sp.DisplayName));
        }
    }

    public readonly record struct OrePing(Vector2 WorldPos, float Distance, string OreId, string Label, Color Colour);

    /// <summary>Deposits in range that are not yet fully gathered.</summary>
    public static List<OrePing> ScanOres(PlayerController player, float range)
    {
        var results = new List<OrePing>();
        if (WorldRuntime.Current is not { } rt) return results;
        var surface = rt.Surface;
        var me = new Vector2(player.GlobalPosition.X, player.GlobalPosition.Z);
        float rangeSq = range * range;

        // Swept CELL COORDINATES over the surrounding region (24-unit scatter cells).
        int sweep = Mathf.CeilToInt(range / 24f);
        // The sweep covers a square of 24-unit cells around the player's cell: for range 50, sweep
        // is ceil(50/24) = 3, so 7 × 7 = 49 cells are tried. At X = -5 the base cell is
        // floor(-5/24) = -1.
        int baseX = Mathf.FloorToInt(me.X / 24d);
        int baseZ = Mathf.FloorToInt(me.Y / 24d);
        for (int i = -sweep; i <= sweep; i++)
            for (int j = -sweep; j <= sweep; j++)
            {
                int cx = baseX + i, cz = baseZ + j;
                // TryPlace decides whether a cell holds a deposit and where it sits; cells without
                // one are skipped, so each cell yields at most one ping.
                if (!DepositScatter.TryPlace(surface, cx, cz, out var pos, out var kind, out _)) continue;
                var wp = new Vector2(pos.X, pos.Z);
                float dsq = (float)me.DistanceSquaredTo(wp);
                if (dsq > rangeSq) continue;
                long cell = DepositScatter.CellId(cx, cz);
                // A cell stays sensed until every one of its pieces is gone.
                var field = DepositField.Current;
                if (field is not null)
                {
                    // Pieces gone are read from the break ledger at the current time. A cell is
                    // dropped only once that count reaches its piece count, and a cell reporting
                    // zero pieces is never dropped. With no deposit field, every placed deposit in
                    // range is reported.
                    uint gone = field.Ledger.GoneOf(cell, BreakLedger.Now());
                    int pieces = DepositScatter.PieceCount(cell);
                    if (gone >= pieces && pieces > 0) continue;
                }
                results.Add(new OrePing(wp, Mathf.Sqrt(dsq), kind.Id, kind.Name, OreColour(kind.Id)));
            }
        return results;
    }

    /// <summary>
    /// Copper and iron match both their bare and "_ore" ids; any other id falls back to the gold
    /// colour.
    /// </summary>
    public static Color OreColour(string oreId) => oreId switch
    {
        "copper" or "copper_ore" => new Color(0.85f, 0.52f, 0.28f, 1f),
        "iron" or "iron_ore"     => new Color(0.78f, 0.82f, 0.88f, 1f),
        "coal"                   => new Color(0.25f, 0.25f, 0.28f, 1f),
        "clay"                   => new Color(0.72f, 0.44f, 0.35f, 1f),
        "obsidian"               => new Color(0.42f, 0.28f, 0.58f, 1f),
        "flint"                  => new Color(0.60f, 0.62f, 0.55f, 1f),
        _                        => new Color(0.95f, 0.80f, 0.30f, 1f),
    };
}
