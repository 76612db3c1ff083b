using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Persistence;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The checks that need a world generated and a body standing in it.
///
/// Both of the other two check types answer before the world exists: StoneChecks answers from a
/// fresh untouched field and a spawn-point session, and InventoryChecks from no world at all.
/// Neither can ask whether a deposit scattered at runtime but persisted as worked-out is
/// actually gone - that needs both the runtime scatter and the field it folds into, so it waits
/// for <c>--depositcheck</c>, which runs once, after terrain and player streaming are ready and
/// before the phase checks could have broken a deposit in unchecked ways.
/// </summary>
public static class DepositChecks {
    /// <summary>
    /// The investigation printout, for when a new preset needs its spawn found rather than the
    /// arrangement of the one that already had one.
    ///
    /// For each deposit kind, the nearest one to the world's centre found along 72 spokes, with
    /// the --spawnat=X,Z that puts a player beside it. The answer is then confirmed with the
    /// ordinary run, which is this same check from the other end.
    /// </summary>
    public static void Survey(WorldRuntime world) {
        // Best found so far, keyed by deposit kind Id.
        var nearest = new Dictionary<string, (float Metres, Godot.Vector3 At, Zalteno.Core.World.Gen.Frontier.Ring Ring)>();

        // Every kind, every direction: 72 spokes out to the world's radius, sampled every
        // 24 metres, keeping the best so far for each kind.
        var preset = world.Field.Preset;
        // The 72 spokes are 5 degrees apart.
        for (int spoke = 0; spoke < 72; spoke++) {
            float angle = (float)(spoke * Math.PI * 2 / 72);
            // Each step matches the 24 m cell, so it reaches about the next cell along the spoke.
            // Near the centre several steps land in the same cell and ask again.
            for (float distance = 0f; distance < preset.WorldRadius; distance += 24f) {
                // Floor, not truncate: -0.5 cells is cell -1, the same cell math as in Run.
                int cx = Godot.Mathf.FloorToInt(Godot.Mathf.Cos(angle) * distance / 24f);
                int cz = Godot.Mathf.FloorToInt(Godot.Mathf.Sin(angle) * distance / 24f);

                if (!DepositScatter.TryPlace(world.Surface, cx, cz, out var position, out var found, out var ring)) continue;

                // Horizontal distance from the world's origin; height plays no part.
                float metres = (float)new Godot.Vector2(position.X, position.Z).Length();
                // Only a strictly nearer find replaces the best, so a tie keeps the spoke found
                // first.
                if (!nearest.TryGetValue(found.Id, out var best) || metres < best.Metres)
                    nearest[found.Id] = (metres, position, ring);
            }
        }

        foreach (var kind in DepositDatabase.All) {
            if (!nearest.TryGetValue(kind.Id, out var best)) {
                GD.Print($"SURVEY {kind.Id,-9} none found on 72 spokes");
                continue;
            }

            // Three metres off along X, so the spawn lands beside the chunk rather than in it.
            GD.Print($"SURVEY {kind.Id,-9} {best.Metres,6:0} m out, {NameOf(best.Ring)}  "
                + $"--spawnat={best.At.X + 3:0},{best.At.Z:0}");
        }
    }

    /// <summary>0 with everything passing, otherwise the number that failed.</summary>
    public static int Run(PlayerController player) {
        int failed = 0;

        void Assert(string what, bool ok) {
            GD.Print("CHECK " + (ok ? "pass" : "FAIL") + "  " + what);
            if (!ok) failed++;
        }

        var world = WorldRuntime.Current;
        // If any of the three is missing, the run ends with one failure before anything is asked.
        if (world == null || DepositScatter.Current == null || DepositField.Current == null) {
            GD.PrintErr("CHECK no world, scatter or deposit field to mine in");
            return 1;
        }

        // Printout only; it adds nothing to failed.
        Survey(world);

        var scatter = DepositScatter.Current;
        var field = DepositField.Current;

        // The regrow-off world: every cell the ledger remembers has to be gone again by the time
        // a check asks, or remembering worked-out chunks has silently stopped matching which
        // chunks scattered this session.
        var remembered = StoneChecks.Remembered(field.Ledger, cell => StandingAny(scatter, cell),
            cell => DepositScatter.PieceCount(cell));
        // The same count decides below whether an empty neighbourhood is excused.
        Assert($"every worked-out deposit this world remembers ({remembered}) is still gone",
            remembered >= 0);

        // A deposit near the player's own column, standing - scattered in the original draw
        // around the spawn, so this needs neither a walk nor a seed-specific spot.
        var standing = player.GlobalPosition;
        int homeX = Mathf.FloorToInt(standing.X / 24f)
            , homeZ = Mathf.FloorToInt(standing.Z / 24f);

        long cell = 0;
        Godot.Vector3 position = Godot.Vector3.Zero;
        DepositKind kind = null;
        Zalteno.Core.World.Gen.Frontier.Ring ring = Zalteno.Core.World.Gen.Frontier.Ring.StartIsland;
        bool found = false;
        // Rings of cells around the player's own, out to three cells away, nearest ring first.
        for (int radius = 0; radius <= 3 && !found; radius++)
            for (int dz = -radius; dz <= radius && !found; dz++)
                for (int dx = -radius; dx <= radius && !found; dx++) {
                    // Only the outer edge of each square is tried: 1, 8, 16 and 24 cells for
                    // radius 0 to 3, 49 in all.
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != radius) continue;
                    if (!DepositScatter.TryPlace(world.Surface, homeX + dx, homeZ + dz,
                            out position, out kind, out ring)) continue;
                    cell = DepositScatter.CellId(homeX + dx, homeZ + dz);
                    // TryPlace only says a deposit belongs to the cell; its first lump still has
                    // to be standing in the scatter. Later cells overwrite position, kind and ring
                    // until one is found.
                    found = scatter.PositionOf(cell, 0, out _);
                }

        // An empty neighbourhood passes only when the ledger remembers worked-out cells.
        if (!found && remembered > 0) {
            GD.Print("CHECK  (nothing left standing nearby to mine — an earlier run worked it out)");
            return failed;
        }
        Assert($"a deposit is standing near the player ({scatter.ActiveCount} streamed in)", found);
        if (!found) return failed;

        GD.Print($"CHECK found {kind.Name} in {NameOf(ring)} at ({position.X:0.0}, {position.Z:0.0})");

        // Something in the world can actually *hit* it: a shape query on the stone layer has to
        // find one of its pieces and name this cell.
        var query = new PhysicsShapeQueryParameters3D {
            Shape = new SphereShape3D { Radius = 3.5f },
            Transform = new Godot.Transform3D(Godot.Basis.Identity, position + Godot.Vector3.Up * 0.5f),
            CollisionMask = 512u,
            CollideWithBodies = true,
        };

        bool answered = false;
        // Up to 16 contacts; this passes if any of them is a piece of this cell.
        foreach (var hit in player.GetWorld3D().DirectSpaceState.IntersectShape(query, 16))
            if (hit.TryGetValue("collider", out var body) && scatter.PieceOf(body.AsGodotObject(), out var heard, out _))
                answered |= heard == cell;

        Assert("the deposit answers a query on the stone layer, and names its own cell", answered);

        // Break every lump of it the same way the player does, a few blows at a time, since a
        // lump takes more than one, until each reports that it came off. The loop must end on
        // its own: a lump that never broke would turn this check into a hang.
        int pieces = DepositScatter.PieceCount(cell);
        // Counted before any blow, so items already on the ground are not counted as the yield.
        int groundBefore = CountOnGround(field, kind.Item);
        var farBack = position + new Godot.Vector3(1.8f, 0f, 0f);

        // A blow thrown from the far side of the world names deposits it is not next to, so the
        // server has to throw it away rather than spend it on a piece that was never swung at.
        Assert("a blow thrown from forty metres away is refused", !field.ServerStrike(cell, 0, 1000f, position + new Godot.Vector3(40f, 0, 0)));

        // Each blow is 0.4 of a piece's health: two make 0.8 and three make 1.2, well inside the
        // ten-blow cap.
        float one = DepositScatter.HealthOfPiece(kind, pieces) * 0.4f;
        for (int lump = 0; lump < pieces; lump++) {
            // Lump 0 is always swung at; later lumps only while they still stand.
            if (!scatter.PositionOf(cell, lump, out _) && lump > 0) continue;

            // Swung at from beside it, not from the deposit's own column; at most ten blows.
            bool off = false;
            int swings = 0;
            while (!off && swings < 10) {
                swings++;
                off = field.ServerStrike(cell, lump, one, farBack);
            }
            Assert($"lump {lump + 1} of {pieces} came off after {swings} blow(s)", off);
        }

        Assert("the deposit is gone from the scatter once every lump is off it",
            !scatter.PositionOf(cell, 0, out _));

        // Relies on nothing else dropping or picking up this item between the two counts.
        int landed = CountOnGround(field, kind.Item) - groundBefore;
        int expected = DepositScatter.YieldOfPiece(kind, ring, pieces) * pieces;
        Assert($"it left {kind.Item} on the ground ({landed}, expected {expected})",
            landed == expected);

        // And the ledger: breaking it once is not the thing being asked for.
        Assert("a worked-out deposit cannot be broken again", !field.ServerStrike(cell, 0, 1000f, farBack));

        // Persisted: the cell's byte in the world's save is all of them off.
        field.Save();
        // A second ledger over the same file, loaded from disk, so this reads what Save wrote
        // rather than the live ledger's memory.
        var reloaded = new BreakLedger("deposits.json", field.Ledger.RegrowSeconds);
        reloaded.Load(Zalteno.Core.App.UserPaths.World(field.Session.WorldPresetId, field.Session.WorldSeed));
        Assert("the worked-out deposit is in the world's save",
            reloaded.GoneOf(cell, BreakLedger.Now()) == BreakLedger.AllOf(pieces));

        return failed;
    }

    static bool StandingAny(DepositScatter scatter, long cell) {
        // Looks at lumps 0 to 5 only; a lump beyond the sixth does not make a cell count as
        // standing.
        for (int lump = 0; lump < 6; lump++)
            if (scatter.PositionOf(cell, lump, out _)) return true;
        return false;
    }

    static int CountOnGround(DepositField field, string item) {
        int n = 0;
        foreach (var drop in field.Session.Drops.Items)
            if (drop.Stack.ItemId == item) n += drop.Stack.Count;
        return n;
    }
}
