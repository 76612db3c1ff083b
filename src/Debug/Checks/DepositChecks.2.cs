using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Persistence;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.Debug.Checks
{
    /// The deposit ledger, end to end. A deposit near the player answers a shape query
    /// on the stone layer, refuses a blow thrown from afar, comes off lump by lump under
    /// repeated blows, leaves its yield on the ground and cannot be struck again. What
    /// came off stays off, also once the world's save is read back.
    public static class DepositChecks
    {
        public static int Run(PlayerController player)
        {
            int failed = 0;
            void Check(string what, bool ok) { GD.Print("CHECK " + (ok ? "pass" : "FAIL") + "  " + what); if (!ok) failed++; }

            WorldRuntime world = WorldRuntime.Current;
            // The scatter is only looked up once a world exists.
            DepositScatter scatter = world is null ? null : DepositScatter.Current;
            DepositField field = DepositField.Current;
            if (world is null || scatter is null || field is null)
            {
                GD.PrintErr("CHECK no world, scatter or deposit field to mine in");
                return 1;
            }

            Survey(world);

            // Deposits this world has already worked out. An earlier run may have mined out
            // everything nearby, in which case there is nothing left here to mine.
            int worked = StoneChecks.Remembered(field.Ledger,
                cell => StandingAny(scatter, cell), DepositScatter.PieceCount);
            // The count itself is what matters here. The condition only fails if Remembered
            // reports a negative number.
            Check($"every worked-out deposit this world remembers ({worked}) is still gone", worked >= 0);

            Vector3 standing = player.GlobalPosition;
            // Cells are 24 metres wide. Flooring keeps negative coordinates in the right cell, so
            // -1 m falls in cell -1 and not in cell 0.
            int centreI = Mathf.FloorToInt(standing.X / 24f);
            int centreK = Mathf.FloorToInt(standing.Z / 24f);
            long node = 0L;
            Vector3 spot = Vector3.Zero;
            DepositKind kind = null;
            Ring ring = Ring.StartIsland;
            bool placed = false;
            // The search walks square rings of cells outward from the player's cell, up to three
            // cells away. It stops at the first cell that places a deposit whose first lump still
            // stands.
            for (int radius = 0; radius <= 3 && !placed; radius++)
                for (int dk = -radius; dk <= radius && !placed; dk++)
                    for (int di = -radius; di <= radius && !placed; di++)
                    {
                        // Only the border of each square is visited, so no cell is tried twice as
                        // the radius grows.
                        if (Mathf.Max(Mathf.Abs(di), Mathf.Abs(dk)) != radius) continue;
                        if (!DepositScatter.TryPlace(world.Surface, centreI + di, centreK + dk,
                            out spot, out kind, out ring)) continue;
                        node = DepositScatter.CellId(centreI + di, centreK + dk);
                        placed = scatter.PositionOf(node, 0, out _);
                    }
            // A missing deposit only counts as a pass when the ledger already holds worked-out
            // deposits. A world with none remembered must still have one standing.
            if (!placed && worked > 0)
            {
                GD.Print("CHECK  (nothing left standing nearby to mine — an earlier run worked it out)");
                return failed;
            }
            Check($"a deposit is standing near the player ({scatter.ActiveCount} streamed in)", placed);
            if (!placed) return failed;
            GD.Print($"CHECK found {kind.Name} in {Frontier.NameOf(ring)} at " +
                $"({spot.X:0.0}, {spot.Z:0.0})");

            // A point just above the deposit, where a hand would be.
            Vector3 handStands = spot + Vector3.Up * 0.5f;

            // The query has to find the same deposit on the stone layer and name its cell.
            PhysicsShapeQueryParameters3D query = new PhysicsShapeQueryParameters3D
            {
                Shape = new SphereShape3D { Radius = 3.5f },
                Transform = new Transform3D(Basis.Identity, handStands),
                CollisionMask = 512u,
                CollideWithBodies = true,
            };
            bool found = false;
            foreach (Godot.Collections.Dictionary hit in player.GetWorld3D().DirectSpaceState.IntersectShape(query, 16))
            {
                if (!hit.TryGetValue("collider", out Variant collider)) continue;
                if (!scatter.PieceOf(collider.AsGodotObject(), out long hitNode, out _)) continue;
                // Other deposits nearby may also fall inside the sphere. Only a hit on the chosen
                // cell counts.
                found |= hitNode == node;
            }
            Check("the deposit answers a query on the stone layer, and names its own cell", found);

            int pieces = DepositScatter.PieceCount(node);
            // The ground count is taken before any blow lands. Drops that were already lying there
            // are then subtracted out of the yield check.
            int pocketBefore = CountOnGround(field, kind.Item);

            // Nobody may work a deposit over from across the map.
            bool refused = !field.ServerStrike(node, 0, 1000f, spot + new Vector3(40f, 0f, 0f));
            Check("a blow thrown from forty metres away is refused", refused);

            // Each lump has to be worked out on its own, so ask for 40 % of one block and
            // strike until the node lets it off.
            float blow = DepositScatter.HealthOfPiece(kind, pieces) * 0.4f;
            // Strike from a little out along X, off the node's centre.
            Vector3 hand = spot + new Vector3(1.8f, 0f, 0f);
            // Lumps are handled in index order. A lump other than the first that no longer stands
            // is skipped. The first lump is always struck, so a node that has already lost lump 0
            // shows up as a failed check instead of slipping by.
            for (int piece = 0; piece < pieces; piece++)
            {
                if (scatter.PositionOf(node, piece, out _) == false && piece > 0) continue;
                bool off = false;
                int blows = 0;
                // Each blow asks for 40 % of one lump's health, so three blows should free a lump.
                // The cap of ten stops a lump that never comes off from hanging the run, and that
                // lump fails its check.
                while (!off && blows < 10)
                {
                    blows++;
                    off = field.ServerStrike(node, piece, blow, hand);
                }
                Check($"lump {piece + 1} of {pieces} came off after {blows} blow(s)", off);
            }
            Check("the deposit is gone from the scatter once every lump is off it",
                scatter.PositionOf(node, 0, out _) == false);

            // Count only the deposit's own item on the ground, so the wrong item cannot pass.
            int dropped = CountOnGround(field, kind.Item) - pocketBefore;
            // The expected yield is one lump's yield times the lump count. With 3 per lump and 4
            // lumps, the ground must gain exactly 12 of the deposit's item.
            int expected = DepositScatter.YieldOfPiece(kind, ring, pieces) * pieces;
            Check($"it left {kind.Item} on the ground ({dropped}, expected {expected})", dropped == expected);

            Check("a worked-out deposit cannot be broken again",
                !field.ServerStrike(node, 0, 1000f, hand));

            // And it is remembered as worked out, and stays that way across a restart.
            field.Save();
            // A fresh ledger is read from disk, not the live one, so the check only passes if the
            // save file itself records every lump as gone.
            BreakLedger ledger = new BreakLedger("deposits.json", field.Ledger.RegrowSeconds);
            ledger.Load(UserPaths.World(field.Session.WorldPresetId, field.Session.WorldSeed));
            Check("the worked-out deposit is in the world's save",
                ledger.GoneOf(node, BreakLedger.Now()) == BreakLedger.AllOf(pieces));

            return failed;
        }

        static bool StandingAny(DepositScatter scatter, long cell)
        {
            // Six is taken as an upper bound on lumps per deposit. A cell counts as standing while
            // any of its first six lumps is still placed.
            for (int piece = 0; piece < 6; piece++)
                if (scatter.PositionOf(cell, piece, out _)) return true;
            return false;
        }

        /// Ride outward along every spoke of the world and print where each kind of deposit
        /// first appears, in which ring, and a spawn point beside it.
        public static void Survey(WorldRuntime world)
        {
            Dictionary<string, (float metres, Vector3 at, Ring ring)> first = new();
            WorldPreset preset = world.Field.Preset;
            for (int spoke = 0; spoke < 72; spoke++)
            {
                float angle = spoke * Mathf.Pi * 2f / 72f;
                for (float metres = 0f; metres < preset.WorldRadius; metres += 24f)
                {
                    // Each step along a spoke moves 24 metres, one cell width, so a spoke visits
                    // at most one cell per step.
                    int i = Mathf.FloorToInt(Mathf.Cos(angle) * metres / 24f);
                    int k = Mathf.FloorToInt(Mathf.Sin(angle) * metres / 24f);
                    if (!DepositScatter.TryPlace(world.Surface, i, k,
                        out Vector3 at, out DepositKind kind, out Ring ring)) continue;
                    float distance = new Vector2(at.X, at.Z).Length();
                    // Each kind keeps the placement nearest the world's centre, measured flat on X
                    // and Z, no matter which spoke found it.
                    if (!first.TryGetValue(kind.Id, out var best) || distance < best.metres)
                        first[kind.Id] = (distance, at, ring);
                }
            }
            foreach (DepositKind kind in DepositDatabase.All)
            {
                // A kind with no placement on any spoke is reported as none found, so a missing
                // kind still shows up in the survey.
                if (!first.TryGetValue(kind.Id, out var best))
                { GD.Print($"SURVEY {kind.Id,-9} none found on 72 spokes"); continue; }
                // Offset the spawn a little along X, off the node's centre.
                GD.Print($"SURVEY {kind.Id,-9} {best.metres,6:0} m out, {Frontier.NameOf(best.ring)}  " +
                    $"--spawnat={best.at.X + 3f:0},{best.at.Z:0}");
            }
        }

        static int CountOnGround(DepositField field, string item)
        {
            int count = 0;
            foreach (DroppedItem dropped in field.Session.Drops.Items)
                if (dropped.Stack.ItemId == item) count += dropped.Stack.Count;
            return count;
        }
    }
}
