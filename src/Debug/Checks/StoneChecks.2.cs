using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Finds a stone near the player, breaks it through the server's strike, and reports what
/// came out: the chips, the items under it, and whether the save remembers it.
///
/// Prints a pass or FAIL line per property and returns the number that failed.
/// </summary>
public static class StoneChecks
{
	/// <summary>
	/// Returns the number of failed expectations, or 1 when the world, scatter or quarry is
	/// missing.
	/// </summary>
	public static int Run(PlayerController player)
	{
		int failed = 0;
		void Expect(string what, bool ok)
		{
			GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
			if (!ok) failed++;
		}

		WorldRuntime world = WorldRuntime.Current;
		StoneScatter scatter = StoneScatter.Current;
		StoneField field = StoneField.Current;
		if (world == null || scatter == null || field == null) { GD.PrintErr("CHECK no world, scatter or quarry to break stone in"); return 1; }

		// Boulders this world remembers as spent must not be standing.
		int spent = Remembered(field.Ledger,
			standing: cell => scatter.PositionOf(cell, out _),
			piecesOf: cell => StoneScatter.TryPlace(world.Surface, (int)(cell >> 32), (int)(uint)cell, out _, out var pieceTier)
				? StoneScatter.PieceCount(cell, pieceTier) : 0);
		// Any count passes; `Remembered` gives -1 once a spent cell stands again. The ids passed
		// to the callbacks carry the cell's x in the upper 32 bits and z in the lower 32.
		Expect($"every spent boulder this world remembers ({spent}) is still gone", spent >= 0);

		// Walk rings outward from the player until a boulder is standing inside one.
		Vector3 at = player.GlobalPosition;
		// Cells are 10 m square. Flooring keeps negatives in the lower cell: x = -0.5 lands in
		// cell -1.
		int pcx = Mathf.FloorToInt(at.X / 10f);
		int pcz = Mathf.FloorToInt(at.Z / 10f);
		long target = 0;
		Vector3 where = Vector3.Zero;
		StoneScatter.Tier tier = StoneScatter.Tier.Small;
		bool found = false;
		// Square rings up to radius 6, so at most a 13 by 13 block of cells is searched, nearest
		// first.
		for (int r = 0; r <= 6 && !found; r++)
			for (int dz = -r; dz <= r && !found; dz++)
				for (int dx = -r; dx <= r && !found; dx++)
				{
					// Only the ring's border; inner cells were visited by smaller rings.
					if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
					if (!StoneScatter.TryPlace(world.Surface, pcx + dx, pcz + dz, out where, out tier)) continue;
					target = StoneScatter.CellId(pcx + dx, pcz + dz);
					// The seed may place a boulder that has already been broken, so it must also
					// be standing now. Setting found ends all three loops, leaving where and tier
					// for this cell.
					found = scatter.PositionOf(target, out Vector3 _);
				}
		Expect("a boulder is standing somewhere near the player", found);
		if (!found) return failed;
		GD.Print($"CHECK found a {tier} boulder at ({where.X:0.0}, {where.Z:0.0})");

		// A ball at the stone itself, on the stone layer, has to find the boulder's own cell.
		PhysicsShapeQueryParameters3D query = new()
		{
			Shape = new SphereShape3D { Radius = 3f },
			Transform = new Transform3D(Basis.Identity, where + Vector3.Up * 0.5f),
			CollisionMask = 512,
			CollideWithBodies = true,
		};
		bool seen = false;
		// At most eight hits are returned. The pass needs one of them to be the target cell.
		foreach (var hit in player.GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
			if (hit.TryGetValue("collider", out Variant collider)
				&& scatter.PieceOf(collider.AsGodotObject(), out long hitCell, out _))
				seen |= hitCell == target;
		scatter.PositionOf(target, out Vector3 standing);
		GD.Print($"CHECK  (it is standing at {standing}, the seed put it at {where})");
		Expect("the boulder answers a query on the stone layer, and names its own cell", seen);

		// Chips - the same burst the break throws, checked directly so that they
		// are a node in the tree and an emitter that is alight, not a log line.
		int bursts = Bursts(player);
		// `Bursts` counts only direct children of the root, so the count rises by one only if the
		// spawn lands there.
		Zalteno.Core.World.Fx.DebrisFX.Spawn(Zalteno.Core.World.Fx.DebrisFX.Material.Stone, where + Vector3.Up, Vector3.Up, 1f, 1f, Vector3.Zero, 1f);
		Expect("a burst of chips is a node in the tree", Bursts(player) == bursts + 1);
		Expect("and it is actually emitting", Emitting(player));

		// Items under it: the drops on the ground before the pile is broken.
		int stoneBefore = field.Session.Drops.Items.Count;
		int burstsBefore = Bursts(player);
		// 1.6 m from the stone, well inside the reach the 40 m blow is refused for.
		Vector3 swingAt = where + new Vector3(1.6f, 0f, 0f);

		// A pile may be more than one stone: each stone is struck loose by its own blow,
		// and the boulder is only gone when its last one is off.
		int pieces = StoneScatter.PieceCount(target, tier);
		GD.Print($"CHECK  (the pile is {pieces} separate stone(s))");

		// A blow from far outside reach has to be refused.
		bool reached = field.ServerStrike(target, 0, 1000f, where + new Vector3(40f, 0f, 0f));
		Expect("a blow thrown from forty metres away is refused", reached == false);

		int swings = 0;
		bool broken = false;
		// Capped at 60 blows so a stone that never breaks ends as a failure instead of looping
		// forever.
		while (!broken && swings < 60)
		{
			swings++;
			broken = field.ServerStrike(target, 0, 20f, swingAt);
		}
		Expect($"the first stone came off, after {swings} blow(s)", broken);
		// A single stone leaves nothing standing, so this holds only for piles.
		if (pieces > 1)
			Expect("and the rest of the pile is still standing", scatter.PositionOf(target, out _));
		// The remaining pieces come off one after the other, each struck from the same spot.
		for (int piece = 1; piece < pieces; piece++)
		{
			bool off = false;
			for (int swing = 0; swing < 60 && !off; swing++)
				off = field.ServerStrike(target, piece, 20f, swingAt);
			Expect($"stone {piece + 1} of {pieces} came off too", off);
		}
		Expect("the pile is gone from the scatter once every stone is off it",
			scatter.PositionOf(target, out Vector3 _) == false);
		int stoneAfter = field.Session.Drops.Items.Count;
		// Each stone knocked loose drops the per-piece yield of its tier.
		int expected = StoneScatter.YieldOfPiece(tier, pieces) * pieces;
		Expect($"it left stone on the ground ({stoneAfter - stoneBefore} item(s), expected {expected})",
			stoneAfter - stoneBefore == expected);
		Expect("clearing the pile is worth at least what its size promises",
			expected >= StoneScatter.YieldOf(tier));
		Expect("breaking it threw its own burst of chips", Bursts(player) > burstsBefore);
		// Even a blow of 1000 from within reach is refused once the pile is cleared.
		Expect("a cleared pile cannot be broken again while it is rubble",
			field.ServerStrike(target, 0, 1000f, swingAt) == false);

		// And the save.
		field.Save();
		// A fresh ledger read from disk, so the check sees what `Save` wrote rather than what is
		// in memory.
		BreakLedger read = new("boulders.json", field.Ledger.RegrowSeconds);
		read.Load(UserPaths.World(field.Session.WorldPresetId, field.Session.WorldSeed));
		Expect("the broken pile is in the world's save",
			 read.GoneOf(target, BreakLedger.Now()) == BreakLedger.AllOf(pieces));
		return failed;
	}

	/// <summary>
	/// The ledger's half of the check: how many of the spent cells this world
	/// remembers are still spent, or `-1` if one of them is standing again. A cell
	/// counts as spent when every one of its pieces is gone.
	/// </summary>
	public static int Remembered(BreakLedger ledger,
		Func<long, bool> standing, Func<long, int> piecesOf)
	{
		double now = BreakLedger.Now();
		int spent = 0;
		foreach ((long cell, _) in ledger.Entries)
		{
			// Cells that no longer place a boulder give zero pieces and are skipped, as are cells
			// with any piece grown back by now.
			uint all = BreakLedger.AllOf(piecesOf(cell));
			if (ledger.GoneOf(cell, now) != all || all == 0) continue;
			spent++;
			if (standing(cell))
			{
				GD.PrintErr($"CHECK  cell {cell} was spent but is standing again");
				// Stops at the first standing cell; the count up to it is not reported.
				return -1;
			}
		}
		return spent;
	}

	/// <summary>
	/// Only the root's direct children are counted. Bursts placed deeper in the tree are not seen.
	/// </summary>
	private static int Bursts(Node from)
	{
		int n = 0;
		foreach (Node child in from.GetTree().Root.GetChildren())
			if (child is Zalteno.Core.World.Fx.DebrisFX) n++;
		return n;
	}

	/// <summary>
	/// Whether a burst is *emitting*, not merely present.
	/// </summary>
	private static bool Emitting(Node from)
	{
		// Needs a "Chips" emitter that is emitting with a non-zero amount; a burst without one
		// does not count.
		foreach (Node child in from.GetTree().Root.GetChildren())
			if (child is Zalteno.Core.World.Fx.DebrisFX fx
				&& fx.GetNodeOrNull<CpuParticles3D>("Chips") is { Emitting: true, Amount: > 0 })
				return true;
		return false;
	}
}
