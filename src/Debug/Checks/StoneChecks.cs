#if DEBUG
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;
using static Zalteno.Core.World.StoneScatter;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The stone scatter, end to end: a boulder standing near the player, its
/// collider on the stone layer, the mining burst, breaking it a stone at a
/// time and the ore it leaves behind, and the world save remembering it broken.
/// </summary>
public static class StoneChecks
{
    public static int Run(PlayerController player)
    {
        int failed = 0;
        WorldRuntime world = WorldRuntime.Current;
        StoneScatter scatter = null;
        StoneField field = null;
        void Ok(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok)
                failed++;
        }
        bool BoulderStanding(long cell) => scatter.PositionOf(cell, out _);
        int BoulderPieces(long cell) =>
            TryPlace(world.Surface, (int)(cell >> 32), (int)(uint)cell, out _, out Tier t)
                ? PieceCount(cell, t) : 0;
        if (world == null || (scatter = StoneScatter.Current) == null ||
            (field = StoneField.Current) == null)
        {
            GD.PrintErr("CHECK no world, scatter or quarry to break stone in");
            return 1;
        }
        int remembered = Remembered(field.Ledger, BoulderStanding, BoulderPieces);
        Ok($"every spent boulder this world remembers ({remembered}) is still gone", remembered >= 0);

        Vector3 p = player.GlobalPosition;
        int cx0 = Mathf.FloorToInt(p.X / 10.0);
        int cz0 = Mathf.FloorToInt(p.Z / 10.0);
        long cell = 0;
        Vector3 at = Vector3.Zero;
        Tier tier = Tier.Small;
        bool found = false;
        // look outward ring by ring for a cell with a boulder standing in it
        for (int ring = 0; ring <= 6 && !found; ring++)
        for (int dz = -ring; dz <= ring && !found; dz++)
        for (int dx = -ring; dx <= ring && !found; dx++)
        {
            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring)
                continue;
            if (!TryPlace(world.Surface, cx0 + dx, cz0 + dz, out at, out tier))
                continue;
            cell = CellId(cx0 + dx, cz0 + dz);
            found = scatter.PositionOf(cell, out _);
        }

        Ok("a boulder is standing somewhere near the player", found);
        if (!found)
            return failed;
        GD.Print($"CHECK found a {tier} boulder at ({at.X:0.0}, {at.Z:0.0})");

        // its collider is on the stone layer and names its own cell, so a
        // physics query can find it.
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = new SphereShape3D { Radius = 3f },
            Transform = new Transform3D(Basis.Identity, at + Vector3.Up * 0.5f),
            CollisionMask = 512,
            CollideWithBodies = true,
        };
        bool hit = false;
        foreach (Godot.Collections.Dictionary row in player.GetWorld3D().DirectSpaceState
            .IntersectShape(query, 8))
        {
            if (row.TryGetValue("collider", out Variant collider) &&
                scatter.PieceOf(collider.AsGodotObject(), out long c2, out _))
                hit |= c2 == cell;
        }
        scatter.PositionOf(cell, out Vector3 settled);
        GD.Print($"CHECK  (it is standing at {settled}, the seed put it at {at})");
        Ok("the boulder answers a query on the stone layer, and names its own cell", hit);

        // the mining burst: one node in the tree, emitting.
        int before = Bursts(player);
        DebrisFX.Spawn(DebrisFX.Material.Stone, at + Vector3.Up, Vector3.Up, 1f, 1f, Vector3.Zero, 1f);
        Ok("a burst of chips is a node in the tree", Bursts(player) == before + 1);
        Ok("and it is actually emitting", Emitting(player));

        // breaking it a stone at a time: its ore lands on the ground and the
        // pile leaves the scatter.
        int ore = field.Session.Drops.Items.Count;
        int bursted = Bursts(player);
        Vector3 strike = at + new Vector3(1.6f, 0f, 0f);
        int pieces = PieceCount(cell, tier);
        GD.Print($"CHECK  (the pile is {pieces} separate stone(s))");
        bool forged = field.ServerStrike(cell, 0, 1000f, at + new Vector3(40, 0, 0));
        Ok("a blow thrown from forty metres away is refused", !forged);

        bool cracked = false;
        int blows = 0;
        while (!cracked && blows < 60)
        {
            blows++;
            cracked = field.ServerStrike(cell, 0, 20f, strike);
        }
        Ok($"the first stone came off, after {blows} blow(s)", cracked);
        if (pieces > 1)
            Ok("and the rest of the pile is still standing", scatter.PositionOf(cell, out _));
        for (int i = 1; i < pieces; i++)
        {
            bool more = false;
            for (int t = 0; t < 60 && !more; t++)
                more = field.ServerStrike(cell, i, 20f, strike);
            Ok($"stone {i + 1} of {pieces} came off too", more);
        }
        Ok("the pile is gone from the scatter once every stone is off it", !scatter.PositionOf(cell, out _));

        int after = field.Session.Drops.Items.Count;
        int yield = YieldOfPiece(tier, pieces) * pieces;
        Ok($"it left stone on the ground ({after - ore} item(s), expected {yield})", after - ore == yield);
        Ok("clearing the pile is worth at least what its size promises", yield >= YieldOf(tier));
        Ok("breaking it threw its own burst of chips", Bursts(player) > bursted);

        Ok("a cleared pile cannot be broken again while it is rubble",
            !field.ServerStrike(cell, 0, 1000f, strike));

        field.Save();
        BreakLedger fresh = new("boulders.json", field.Ledger.RegrowSeconds);
        fresh.Load(UserPaths.World(field.Session.WorldPresetId, field.Session.WorldSeed));
        Ok("the broken pile is in the world's save",
            fresh.GoneOf(cell, BreakLedger.Now()) == BreakLedger.AllOf(pieces));
        return failed;
    }

    /// <summary>Every boulder the world's save remembers as broken is still
    /// gone from the scatter — one whose every stone is off. One whose stone
    /// is still out is not judged. Returns the number checked, or -1 at the
    /// first spent one found still standing.</summary>
    public static int Remembered(BreakLedger ledger, Func<long, bool> standing,
        Func<long, int> piecesOf)
    {
        double now = BreakLedger.Now();
        int checked_ = 0;
        foreach ((long cell, _) in ledger.Entries)
        {
            uint spent = BreakLedger.AllOf(piecesOf(cell));
            if (ledger.GoneOf(cell, now) != spent || spent == 0)
                continue; // one still being mined, one with nothing known of it
            checked_++;
            if (standing(cell))
            {
                GD.PrintErr($"CHECK  cell {cell} was spent but is standing again");
                return -1;
            }
        }
        return checked_;
    }

    static int Bursts(Node from)
    {
        int count = 0;
        foreach (Node child in from.GetTree().Root.GetChildren(false))
        {
            if (child is DebrisFX)
                count++;
        }
        return count;
    }

    static bool Emitting(Node from)
    {
        foreach (Node child in from.GetTree().Root.GetChildren(false))
        {
            if (child is DebrisFX fx && fx.GetNodeOrNull<CpuParticles3D>("Chips") is { } chips
                && chips.Emitting && chips.Amount > 0)
                return true;
        }
        return false;
    }
}
#endif
