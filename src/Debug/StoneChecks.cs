using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.World;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug;

/// <summary>
/// Stone-breaking checks, run on the host.
///
/// Finds a standing boulder close to the player, asks whether it really is standing where its
/// cell says, calls <c>ServerStrike</c> once from outside its reach and then enough times from
/// inside it, and checks that it is gone, that something fell out of it, and that a burst of
/// chips is actually in the tree. Prints <c>CHECK pass|FAIL</c> lines, like the others.
/// </summary>
public static class StoneChecks
{
    public static int Run(PlayerController player)
    {
        // Counts failed checks; Run returns it, so 0 means every check passed.
        int failed = 0;
        void Check(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) failed++;
        }
        var world = WorldRuntime.Current;
        var scatter = StoneScatter.Current;
        var quarry = StoneField.Current;
        if (world == null || scatter == null || quarry == null)
        {
            GD.PrintErr("CHECK no world, scatter or quarry to break stone in");
            return 1;
        }

        Vector3 at = player.GlobalPosition;
        // Cells are ten units wide; FloorToInt keeps negative coordinates in the right cell, so x
        // = -0.5 gives cx = -1, not 0.
        int cx = Mathf.FloorToInt(at.X / 10f), cz = Mathf.FloorToInt(at.Z / 10f);
        long id = 0; Vector3 where = Vector3.Zero; var tier = StoneScatter.Tier.Small;
        bool found = false;
        // Walks square rings outward from the player's cell, up to six cells away, stopping at the
        // first standing boulder; ring 0 is the player's own cell.
        for (int ring = 0; ring <= 6 && !found; ring++)
            for (int dz = -ring; dz <= ring && !found; dz++)
                for (int dx = -ring; dx <= ring && !found; dx++)
                {
                    // Keeps only cells on the current ring's border, because the inner cells were
                    // already tried on earlier rings.
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring) continue;
                    if (!StoneScatter.TryPlace(world.Surface, cx + dx, cz + dz, out var p, out var t)) continue;
                    id = StoneScatter.CellId(cx + dx, cz + dz);
                    // TryPlace says only that the seed puts a boulder here; PositionOf failing
                    // means it has already been broken and is rubble.
                    if (!scatter.PositionOf(id, out _)) continue;   // already rubble
                    where = p; tier = t; found = true;
                }
        Check("a boulder is standing somewhere near the player", found);
        if (!found) return failed;
        GD.Print($"CHECK found a {tier} boulder at ({where.X:0.0}, {where.Z:0.0})");

        // Ask with a sphere on the stone layer around the boulder, rather than with a ray.
        var shape = new PhysicsShapeQueryParameters3D
        {
            Shape = new SphereShape3D { Radius = 3f },
            Transform = new Transform3D(Basis.Identity, where + Vector3.Up * 0.5f),
            CollisionMask = 512u,
            CollideWithBodies = true,
        };
        bool sensed = false;
        foreach (var hit in player.GetWorld3D().DirectSpaceState.IntersectShape(shape, 8))
            if (hit.TryGetValue("collider", out var col) && scatter.CellOf(col.AsGodotObject(), out long c))
                sensed |= c == id;
        // Printed beside the seeded position so a gap between where the boulder stands and where
        // the seed put it shows in the log.
        scatter.PositionOf(id, out Vector3 standing);
        GD.Print($"CHECK  (it is standing at {standing}, the seed put it at {where})");
        Check("the boulder answers a query on the stone layer, and names its own cell", sensed);

        // Spawn a burst of chips directly and check that it lands in the tree.
        int before = Bursts(player);
        // The material and strength are arbitrary here; only the node that appears in the tree is
        // checked.
        DebrisFX.Spawn(DebrisFX.Material.Wood, where + Vector3.Up, Vector3.Up, 1f);
        Check("a burst of chips is a node in the tree", Bursts(player) == before + 1);
        Check("and it is actually emitting", Emitting(player));

        // Swing from just beside the boulder.
        int dropsBefore = quarry.Session.Drops.Items.Count;
        // Taken after the direct spawn above, so that burst does not count as one thrown by the
        // break.
        int burstsBefore = Bursts(player);
        Vector3 swingFromAt = where + new Vector3(1.6f, 0, 0);

        // Sent from forty metres out with damage 1000, so a refusal can only come from the
        // distance rule, never from too little damage.
        bool far = quarry.ServerStrike(id, 1000f, where + new Vector3(40f, 0, 0));
        Check("a blow thrown from forty metres away is refused", !far);

        bool broke = false; int swings = 0;
        // Capped at sixty blows so a boulder that never breaks ends the loop as a failed check
        // instead of hanging.
        while (!broke && swings < 60)
        {
            swings++;
            broke = quarry.ServerStrike(id, 20f, swingFromAt);
        }
        Check($"the boulder broke, after {swings} blow(s)", broke);
        Check("a small boulder is a swing or two and a large one is a job",
              tier == StoneScatter.Tier.Small ? swings <= 2 : swings > 2);
        Check("it is gone from the scatter", !scatter.PositionOf(id, out _));
        int fell = quarry.Session.Drops.Items.Count - dropsBefore;
        Check($"it left stone on the ground ({fell} item(s), expected {StoneScatter.YieldOf(tier)})",
              fell == StoneScatter.YieldOf(tier));
        Check("breaking it threw its own burst of chips", Bursts(player) > burstsBefore);

        // A broken boulder cannot be broken again while it is still rubble.
        Check("a broken boulder cannot be broken again while it is rubble",
              !quarry.ServerStrike(id, 1000f, swingFromAt));

        return failed;
    }

    /// <summary>
    /// Counts only direct children of the root, so a burst parented anywhere else is not seen.
    /// </summary>
    private static int Bursts(Node from)
    {
        int n = 0;
        foreach (Node child in from.GetTree().Root.GetChildren(false)) if (child is DebrisFX) n++;
        return n;
    }

    /// <summary>Is one of them throwing chips right now, or did it just leave its CpuParticles3D idle.</summary>
    private static bool Emitting(Node from)
    {
        foreach (Node child in from.GetTree().Root.GetChildren(false))
            if (child is DebrisFX burst && burst.GetNodeOrNull<CpuParticles3D>("Chips") is { } chips)
                if (chips.Emitting && chips.Amount > 0) return true;
        return false;
    }
}
