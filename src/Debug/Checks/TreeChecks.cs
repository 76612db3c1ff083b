using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.App;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Proves that trees are solid where you can see them, that standing in the
/// wrong place is stopped rather than passed through, and that chopping one
/// down removes every piece of it — with numbers behind each claim.
///
/// <see cref="Fell"/> chops the tallest tree within reach on the authority,
/// <see cref="Run"/> measures the ring, the draw and the landing afterwards,
/// and <see cref="Persisted"/> checks the same world once it has been loaded
/// back from a save.
/// </summary>
public static class TreeChecks
{
    /// <summary>Leave the felled trunk lying for a persistence run instead of cutting it up.</summary>
    public static bool KeepTrunk { get; set; }

    /// <summary>
    /// Run against a world loaded from a save: cut trees stay cut, regrowing
    /// ones are drawn and solid at their regrown size, and trunks left lying
    /// come back frozen where they lay.
    /// </summary>
    public static int Persisted(PlayerController player)
    {
        int failed = 0;
        void Check(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) failed++;
        }

        var world = WorldRuntime.Current;
        var plantation = world?.Trees;
        var ring = world?.Trunks;
        var fell = FellField.Current;
        // A missing world counts as one failure.
        if (world == null || plantation == null || ring == null || fell == null)
        {
            GD.PrintErr("CHECK no world or felling field to test persistence in");
            return 1;
        }

        var ledger = fell.Ledger;
        GD.Print($"CHECK ledger holds {ledger.Count} cut cell(s), {fell.Fallen.Count} trunk(s) lying, " +
                 $"tiles settled={plantation.IsSettled}");
        Check("the save brought cut trees back", ledger.Count > 0);

        int stumps = 0, regrowing = 0;
        foreach (var (packed, _) in ledger.FelledAt)
        {
            var id = TreeId.FromPacked(packed);
            // A null ledger gives the seed tree as generated, before any cut. Cells with no seed
            // tree are skipped.
            if (!TreeIndex.At(world.Surface, id, 1f, out var seed, (TreeLedger?)null)) continue;
            var feet = player.GlobalPosition;
            // Distance is horizontal only, so height differences are ignored.
            float away = (float)new Vector2(seed.Position.X - feet.X, seed.Position.Z - feet.Z).Length();
            if (ledger.IsStump(id))
            {
                // Only trees a full tile inside the draw radius are judged, and only those within
                // 5 m inside the ring for solidity.
                if (away < plantation.Radius - plantation.TileSize)
                {
                    stumps++;
                    Check($"stump {id} ({away:0} m away) is not drawn", !plantation.IsDrawn(seed.Position));
                }
                if (away < ring.Radius - 5f)
                    Check($"stump {id} is not solid", ring.Find(id) is null);
            }
            else if (TreeIndex.At(world.Surface, id, 1f, out var grown, ledger))
            {
                regrowing++;
                GD.Print($"CHECK {id} is regrowing: {ledger.GrowthOf(id)} at scale {grown.Scale:0.00} " +
                         $"(the seed's is {seed.Scale:0.00})");
                if (away < plantation.Radius - plantation.TileSize)
                    Check($"regrowing {id} is drawn", plantation.IsDrawn(grown.Position));
                if (away < ring.Radius - 5f)
                {
                    var body = ring.Find(id);
                    Check($"regrowing {id} is solid at its regrown size, not the seed's",
                          body != null && Mathf.IsEqualApprox(body.Placement.Scale, grown.Scale));
                }
            }
        }
        GD.Print($"CHECK {stumps} stump(s) within draw range, {regrowing} regrowing");
        // This fails when no cut cell lies near the player, since then nothing above was judged.
        Check("there was a cut cell near enough to judge", stumps + regrowing > 0);

        foreach (var trunk in fell.Fallen)
        {
            Check($"restored trunk {trunk.Id} is frozen where it lay", trunk.Settled && trunk.Freeze);
            // A dot under 0.6 allows a lean of about 53 degrees or more, so this is looser than
            // the 60 degrees Landing demands.
            Check($"restored trunk {trunk.Id} lies down rather than standing",
                  trunk.GlobalTransform.Basis.Y.Dot(Vector3.Up) < 0.6f);
        }
        return failed;
    }

    /// <summary>
    /// Fells the tallest standing tree near the player, with the player stood
    /// in its path so the landing can show that it hurts. What fails here is
    /// counted by the <see cref="Run"/> that follows.
    /// </summary>
    public static void Fell(PlayerController player)
    {
        // Both are cleared first so Landing never judges a tree from an earlier run when this run
        // fells nothing.
        _felledTree = null;
        _chopFailures = 0;
        var world = WorldRuntime.Current;
        var ring = world?.Trunks;
        if (world == null || ring == null)
        {
            GD.Print("CHECK no world to fell a tree in");
            return;
        }

        // A trunk already solid in the ring is preferred. Only when the ring is empty does it
        // search the index out to 160 m, with cut cells excluded through the ledger.
        TreePlacement? found = ring.TrunkCount > 0
            ? FirstOf(ring)!.Placement
            : TreeIndex.Nearest(world.Surface, player.GlobalPosition, 160f, FellField.Current?.Ledger);
        if (found is not { } tree)
        {
            GD.Print("CHECK no tree within 160 metres of the player to fell");
            return;
        }

        var from = tree.Position - Vector3.Right * 2f;
        // The blow comes from 2 m on the -X side, and the player goes on the +X side at two thirds
        // of the height. Example: a 24 m tree puts them 16 m from the stump.
        _crushTarget = tree.Position + Vector3.Right * tree.Height * 0.66f;
        _crushHealth = 0f;
        _crushed = null;
        var vitals = player.GetNodeOrNull<PlayerVitals>("Vitals");
        // Without a Vitals child the player is not moved, _crushed stays null, and Landing skips
        // the hurt check.
        if (vitals != null)
        {
            float ground = world.HeightAt((float)_crushTarget.X, (float)_crushTarget.Z);
            // The player is set 0.2 m above the sampled ground so they do not start embedded in
            // it. The casts are needed because vector components are double in this build.
            player.GlobalPosition = new Vector3(_crushTarget.X, ground + 0.2f, _crushTarget.Z);
            _crushed = vitals;
            _crushHealth = vitals.CurrentHealth;
            GD.Print($"CHECK standing the player {tree.Height * 0.66f:0.0} m from the stump, " +
                     $"in the tree's path, on {vitals.CurrentHealth:0} hp");
        }
        _chopFailures = Chop(Report, world, ring, player.GetWorld3D()?.DirectSpaceState!, tree, from);
    }

    static void Report(string what, bool ok)
    {
        GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
    }

    public static int Run(PlayerController player)
    {
        int failed = 0;
        void Check(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) failed++;
        }

        var world = WorldRuntime.Current;
        var ring = world?.Trunks;
        if (world == null || ring == null) { GD.PrintErr("CHECK no world or no collider ring to test"); return 1; }

        Check("the collider ring has run a pass", ring.IsReady);
        Check("the player's mask includes the tree layer", (player.CollisionMask & 128u) != 0);

        var field = world.Field;
        var feet = player.GlobalPosition;
        // Count what the index says is here, independent of physics: if these
        // disagree the ring is not reading the index and everything below is moot.
        // Counted against the ledger too — this runs after the chop, and a stump
        // is not a tree standing in the world.
        var cuts = FellField.Current?.Ledger ?? TreeLedger.Empty;
        int inRing = 0;
        // Example: a 32 m radius gives a span of 7, a 15 by 15 block of cells. The
        // squared-distance test below trims the corners down to the circle.
        int span = Mathf.CeilToInt(ring.Radius / 5f);
        var centre = TreeIndex.CellOf((float)feet.X, (float)feet.Z);
        // Comparing squared lengths avoids a square root per cell.
        float r2 = ring.Radius * ring.Radius;
        for (int dz = -span; dz <= span; dz++)
        for (int dx = -span; dx <= span; dx++)
        {
            if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), new(centre.Cx + dx, centre.Cz + dz), 1f, out var p, cuts)) continue;
            var d = p.Position - feet;
            if (new Vector2(d.X, d.Z).LengthSquared() > r2) continue;
            inRing++;
            var body = ring.Find(p.Id);
            // Only the horizontal offset is compared, and only a mismatch is reported, so matching
            // trunks add nothing to the output.
            if (body != null && new Vector2(body.Placement.Position.X - p.Position.X, body.Placement.Position.Z - p.Position.Z).Length() > 0.001f)
                Check($"trunk {p.Id} stands where the index put it", false);
        }

        // The thing the player is looking at: every solid tree within reach
        // must be drawn, or it shows through and bullets stop where they cannot
        // be seen. Checked against the draw set itself, tile by tile, with each
        // miss named.
        if (world.Trees is { } plantation)
        {
            int inSight = 0, missing = 0;
            // This stays a tile and a half inside the draw radius, with a 40 m floor. Example: a
            // radius of 120 and 32 m tiles give 72 m.
            float reach = Mathf.Max(40f, plantation.Radius - plantation.TileSize * 1.5f);
            int sight = Mathf.CeilToInt(reach / 5f);
            for (int dz = -sight; dz <= sight; dz++)
            for (int dx = -sight; dx <= sight; dx++)
            {
                if (!TreeIndex.At(world.Surface, new(centre.Cx + dx, centre.Cz + dz), 1f, out var p, cuts)) continue;
                if ((new Vector2(p.Position.X - feet.X, p.Position.Z - feet.Z)).Length() > reach) continue;
                inSight++;
                var tile = TreeIndex.TileOf(p.Id, plantation.TileSize);
                bool drawn = false;
                // The first tile with a matching coordinate decides. A tree whose tile is not
                // listed counts as undrawn.
                foreach (var t in plantation.Tiles)
                    if (t.Coord == tile) { drawn = t.Draws(p.Position); break; }
                if (!drawn)
                {
                    // Every miss is counted, but only the first eight are printed.
                    if (missing++ < 8)
                        GD.Print($"CHECK undrawn: {p.DisplayName} {p.Id} mesh {p.MeshIndex} " +
                                 $"scale {p.Scale:0.00} bare={p.Bare} at {p.Position} tile {tile}");
                }
            }
            GD.Print($"CHECK trees drawn: {inSight - missing} of {inSight} within {reach:0} m");
            Check("every solid tree in sight is drawn", missing == 0);
        }

        GD.Print($"CHECK trees: index says {inRing} within {ring.Radius:0} m, " +
                 $"ring has {ring.TrunkCount} standing");

        // Tolerance of two, not zero: a field crossing the player's cell when the
        // ring last planned is off by one until the next pass over it lands.
        Check("the ring stands up what the index says is in range", Mathf.Abs(ring.TrunkCount - inRing) <= 2);

        if (ring.TrunkCount == 0)
        {
            GD.Print("CHECK skipped the physics probes: no trees near the player (this is a meadow, not a failure — rerun somewhere with forest)");
            failed += _chopFailures;
            failed += Landing(Report);
            return failed;
        }
        // The null-forgiving operator relies on TrunkCount being above 0 here.
        var tree = FirstOf(ring)!;

        var space = player.GetWorld3D()?.DirectSpaceState;
        if (space == null) { Check("there is a physics space to query", false); return failed; }

        // The ray runs horizontally 6 m across the axis at 1 m up.
        var at = tree.Placement.Position + Vector3.Up * 1.0f;
        var from = at + Vector3.Right * 3f;
        var to = at + Vector3.Left * 3f;
        var hit = PhysicsRayQueryParameters3D.Create(from, to, 8388736u);
        var rayHit = space.IntersectRay(hit);
        Check("a ray on the tree layer hits a standing trunk", rayHit.Count > 0);
        if (rayHit.Count > 0 && rayHit.TryGetValue("collider", out var c))
            Check("the thing it hit knows which tree it is", c.AsGodotObject() is TreeTrunk);

        // A player-sized capsule aimed into the trunk: walking must be stopped
        // short of the axis instead of passing through it.
        var capsule = new CapsuleShape3D { Radius = 0.3f, Height = 1.78f };
        // Starts 2.5 m right of the axis at 0.95 m up. With a 1.78 m capsule (0.89 m half-height)
        // its base clears the trunk's base by 0.06 m. The 5 m move to the left would carry it 2.5
        // m past the axis if nothing stopped it.
        var start = tree.Placement.Position + Vector3.Right * 2.5f + Vector3.Up * 0.95f;
        var motion = Vector3.Left * 5f;
        var sq = new PhysicsShapeQueryParameters3D
        {
            Shape = capsule,
            Transform = new Transform3D(Basis.Identity, start),
            Motion = motion,
            CollisionMask = 8388736u,
            CollideWithBodies = true,
            Exclude = new Godot.Collections.Array<Rid> { player.GetRid() },
        };
        var safe = space.CastMotion(sq);
        // CastMotion returns two fractions of the motion, safe then unsafe, and both are 1 when
        // nothing is in the way. So a safe fraction under 1 means the capsule was blocked, and the
        // length test guards against an empty result.
        bool stopped = safe.Length == 2 && safe[0] < 1f;
        Check("a player-sized capsule cannot walk through a trunk", stopped);
        if (stopped)
        {
            // This uses the unsafe fraction, so it reads the first overlapping position. Example:
            // safe[1] of 0.3 moves 1.5 m of the 5 m, leaving the capsule centre 1.0 m right of the
            // axis.
            var stopsAt = start + motion * safe[1];
            var miss = new Vector2(stopsAt.X - tree.Placement.Position.X, stopsAt.Z - tree.Placement.Position.Z).Length();
            GD.Print($"CHECK trunk {tree.Id} stops a body {miss:0.00} m from its axis " +
                     $"(radius {TreeMaterial.TrunkRadiusOf(tree.Placement.MeshIndex) * tree.Placement.Scale:0.00} m " +
                     "+ the capsule's 0.30 m)");
        }

        // And nothing is solid above the canopy: a ray straight up must not
        // dock against a trunk's capsule cap however tall the tree is.
        var up = tree.Placement.Position + Vector3.Up * (tree.Placement.Height + 6f);
        var above = PhysicsRayQueryParameters3D.Create(up + Vector3.Right * 3f, up + Vector3.Left * 3f,
                                                       8388736u);
        Check("nothing on the tree layer floats above the canopy", space.IntersectRay(above).Count == 0);

        // The chop itself ran earlier, in Fell; its failures count here.
        failed += _chopFailures;

        // The landing, judged once the tree has settled rather than when it
        // stopped falling: a trunk that lies down over a second is what you saw,
        // and a check run at four frames would read the middle of that as the
        // answer.
        failed += Landing(Report);
        return failed;
    }

    /// <summary>
    /// Measured once the trunk has settled: it must lie down, come to rest
    /// inside its time limit and stay near the ground it grew from. On the
    /// authority it is then cut up into logs.
    /// </summary>
    static int Landing(Action<string, bool> check)
    {
        // There is nothing to judge when no tree was felled, as on a client or after a failed
        // chop, so this adds no failures.
        if (_felledTree is not { } id) return 0;
        int failed = 0;
        void Check(string what, bool ok) { check(what, ok); if (!ok) failed++; }

        var trunk = FellField.Current?.FallenTrunk(id);
        if (trunk == null) { Check($"the trunk felled from {id} is still in the world", false); return failed; }
        var t = trunk.GlobalTransform;
        // The clamp keeps rounding just past ±1 from making Acos return NaN. A lean over 60
        // degrees means the up axis dotted with world up is under 0.5.
        float leanDeg = (float)Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(t.Basis.Y.Dot(Vector3.Up), -1, 1)));
        GD.Print($"CHECK trunk {id} leans {leanDeg:0} degrees off upright, " +
                 $"settled={trunk.Settled}, {trunk.GlobalPosition.Y - trunk.Placement.Position.Y:0.00} m " +
                 "above where it stood");
        Check("the trunk went over rather than standing there", leanDeg > 60f);
        Check("it came to rest and was frozen", trunk.Settled);
        GD.Print($"CHECK it stopped {trunk.SettledAt:0.0} s after it was cut, " +
                 $"limit {FallingTree.StopsWithinSeconds:0} s");
        // There is 0.5 s of grace past the stated limit.
        Check("and it stopped inside its time limit", trunk.Settled && trunk.SettledAt <= FallingTree.StopsWithinSeconds + 0.5f);
        // A trunk that has stopped with gravity still applying to it is
        // resting on nothing, visibly.
        Check("and it is frozen as static, not floating", trunk.Freeze);

        // Its base must not have drifted anywhere. A tree that cannot lean
        // without its root coming up out of the ground is what this guards
        // against.
        float rise = (float)(trunk.GlobalPosition.Y - trunk.Placement.Position.Y);
        // The base may sink up to 1.5 m or rise up to 2.5 m, both bounds exclusive.
        Check("its base stayed near the ground it grew from", rise > -1.5f && rise < 2.5f);

        // Whoever was standing in its path is hurt by it.
        if (_crushed is { } crushed && GodotObject.IsInstanceValid(crushed))
        {
            GD.Print($"CHECK the player under it: {_crushHealth:0} hp before, {crushed.CurrentHealth:0} after");
            // At least 1 hp must be lost to count as hurt.
            Check("the falling tree hurt whoever was under it", crushed.CurrentHealth < _crushHealth - 1f);
        }

        // The cut-up happens where the trunk rests: halfway along it, taken
        // from where it is lying now.
        var fell = FellField.Current;
        // Only the authority cuts up the trunk, and KeepTrunk leaves it lying for Persisted to
        // find after a reload.
        if (fell == null || !fell.IsAuthority) return failed;
        if (KeepTrunk)
        {
            GD.Print($"CHECK leaving trunk {id} lying for a persistence run (--treekeep)");
            return failed;
        }
        // Counted before the refused cut, so any wood that cut wrongly dropped would throw off the
        // total.
        int before = CountLogs();
        float health = TreeProfiles.TrunkHealthOf(trunk.Placement);
        var axis = trunk.PointAlong(0.5f);
        // Ten times the trunk's health, yet it must still be refused because of the 50 m distance
        // alone.
        Check("a cut from fifty metres away is refused",
              !fell.ServerCutTrunk(id, health * 10f, axis + Vector3.Right * 50f, 0L));
        Check("and the trunk is still lying there", fell.FallenTrunk(id) != null);
        // Example: 100 hp takes 5 blows of 24, because four blows only reach 96. The loop stops at
        // 32 blows, so any trunk over 768 hp ends with done still false.
        int expected = Mathf.CeilToInt(health / 24f);
        int blows = 0;
        bool done = false;
        while (blows < 32 && !done)
        {
            blows++;
            // The cut point is re-read on every blow, since the trunk may still shift.
            done = fell.ServerCutTrunk(id, 24f, trunk.PointAlong(0.5f), 0L);
        }
        GD.Print($"CHECK trunk is {health:0} hp — {blows} axe blow(s), expected {expected}");
        Check("the log can be cut up", done);
        Check("it takes as many blows as its health says", blows == expected);
        Check("and the trunk is gone once it is cut up", fell.FallenTrunk(id) == null);
        int after = CountLogs();
        // Asked of what a tree that size now yields, so the check stays true as
        // the tuning moves rather than hardwiring last week's number.
        GD.Print($"CHECK logs on the ground: {before} -> {after}, expected +{_expectedLogs}");
        Check("cutting it up is what yields the wood", after - before == _expectedLogs);
        return failed;
    }

    /// <summary>Set by the authority path: the tree it felled, so the landing can
    /// be watched once it has come to rest.</summary>
    static TreeId? _felledTree;

    /// <summary>Failures from the chop in <see cref="Fell"/>, counted into the run
    /// that follows.</summary>
    static int _chopFailures;

    /// <summary>The player stood in the tree's path, their health before it fell,
    /// and where they were put.</summary>
    static PlayerVitals? _crushed;
    static float _crushHealth;
    static Vector3 _crushTarget;

    /// <summary>The logs a tree of the felled height yields, asked of the same
    /// tuning the drops use — so this check cannot drift from it.</summary>
    static int _expectedLogs;

    /// <summary>
    /// Felling is the authority's, and a client's request is answered over the
    /// wire a moment later — so on a client the report is deferred to see the
    /// host's answer rather than guessing what it did.
    /// </summary>
    static int Chop(Action<string, bool> check, WorldRuntime world, TreeColliders ring,
                    PhysicsDirectSpaceState3D space, TreePlacement tree, Vector3 from)
    {
        int failed = 0;
        void Check(string what, bool ok) { check(what, ok); if (!ok) failed++; }

        // The client path returns 0 at once. Its verdict only arrives 15 s later as printed text,
        // so it is never counted in failed.
        if (FellField.Current is { IsAuthority: false } remote)
        {
            remote.RequestChop(tree.Id, 1e6f, from);
            GD.Print($"CHECK asked the host to fell {tree.Id}; reporting its lean in 15 s");
            world.GetTree().CreateTimer(15.0).Timeout += () =>
            {
                // FellField.Current is read again when the timer fires and compared with the
                // captured one, since it may have changed by then.
                var f = FellField.Current;
                GD.Print($"CHECK client fell field same={ReferenceEquals(f, remote)} fallen={f?.Fallen.Count}");
                var fallen = f?.FallenTrunk(tree.Id);
                // A missing trunk reports a lean of -1, which prints FAIL.
                float lean = fallen == null ? -1f
                    : (float)Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(fallen.GlobalTransform.Basis.Y.Dot(Vector3.Up), -1, 1)));
                GD.Print($"CHECK {(lean >= 60f ? "pass " : "FAIL ")} felled trunk lies down on the client " +
                         $"(lean {lean:0} deg, settled={fallen?.Settled})");
            };
            return failed;
        }
        var fell = FellField.Current;
        if (fell is not { IsAuthority: true })
        {
            GD.Print("CHECK skipped the chop: this peer is not the authority");
            return failed;
        }

        float health = TreeProfiles.HealthOf(tree);
        int logsFrom = TreeProfiles.LogsFrom(tree.Height);
        int treesBefore = world.Trees?.InstanceCount ?? 0;
        int cardsBefore = world.Trees?.Impostors?.InstanceCount ?? 0;
        int logsBefore = CountLogs();
        // This is set before the chop so Landing compares against the yield of the height as
        // felled.
        _expectedLogs = logsFrom;
        Check("a chop from fifty metres away is refused", !fell.ServerChop(tree.Id, health * 10f, tree.Position + Vector3.Right * 50f, 0L));
        Check("and the tree is still standing", !fell.IsFelled(tree.Id));
        // This is the same count as the trunk cut-up: ceil(health / 24), with the 32-blow cap
        // below.
        int expectedBlows = Mathf.CeilToInt(health / 24f);
        int blows = 0;
        bool done = false;
        while (blows < 32 && !done)
        {
            blows++;
            done = fell.ServerChop(tree.Id, 24f, from, 0L);
        }
        GD.Print($"CHECK tree {tree.Id} is {tree.Height:0.0} m, {health:0} hp — {blows} axe blow(s), expected {expectedBlows}");
        Check("the tree comes down", done);
        // Record it so the landing can be watched once the trunk has settled.
        if (done) _felledTree = tree.Id;
        Check("it takes as many blows as its health says", blows == expectedBlows);
        Check("the felling field says it is felled", fell.IsFelled(tree.Id));
        Check("the index no longer grows a tree there", !TreeIndex.At(world.Surface, tree.Id, 1f, out _, fell.Ledger));
        Check("its trunk is no longer solid", ring.Find(tree.Id) is null);

        // Its collider really left the world: ask the space for anything on the
        // tree layer where it stood.
        var gone = new PhysicsShapeQueryParameters3D
        {
            Shape = new SphereShape3D { Radius = 1.0f },
            Transform = new Transform3D(Basis.Identity, tree.Position + Vector3.Up),
            CollisionMask = 8388736u,
            CollideWithBodies = true,
        };
        bool stillSolid = false;
        // At most 8 hits are examined, and only one with this tree's Id counts, so a neighbour
        // overlapping the sphere does not.
        foreach (var hit in space.IntersectShape(gone, 8))
            if (hit.TryGetValue("collider", out var v) && v.AsGodotObject() is TreeTrunk t && t.Id == tree.Id)
                stillSolid = true;
        Check("its standing trunk is gone from the physics world", !stillSolid);

        // And it disappeared wherever it was drawn: both halves of the draw, not
        // just the one the player is standing in.
        int treesAfter = world.Trees?.InstanceCount ?? 0;
        // Exactly one: losing none or several both fail.
        Check("exactly one drawn tree disappeared", treesBefore - treesAfter == 1);
        if (world.Trees?.Impostors is { } cardField)
            Check("and its distant card with it", cardsBefore - cardField.InstanceCount == 1);

        Check("felling it yields no wood on its own", CountLogs() == logsBefore);

        var trunk = fell.FallenTrunk(tree.Id);
        Check("a falling trunk stands where the tree did", trunk is not null);
        if (trunk is null) return failed;
        Check("it starts where the tree stood", trunk.GlobalPosition.DistanceTo(tree.Position) < 0.1);
        // AngleDifference handles the wrap at ±π, so yaws near the seam compare correctly.
        Check("and facing the way the tree faced", Mathf.Abs(Mathf.AngleDifference(trunk.GlobalRotation.Y, tree.Yaw)) < 0.001f);
        GD.Print($"CHECK trunk mass {trunk.Mass:0} kg for {tree.Height:0.0} m " +
                 $"x {TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale:0.00} m radius");
        // Mass must fall strictly between 100 and 3000 kg.
        Check("it weighs what a tree that size weighs", trunk.Mass is > 100 and < 3000);
        Check("it is free to fall, not frozen", !trunk.Freeze);
        Check("and gravity applies to it", trunk.GravityScale > 0.0);
        return failed;
    }

    /// <summary>Logs on the ground: an item's id and count, read back rather
    /// than inferred from what was killed.</summary>
    static int CountLogs()
    {
        int n = 0;
        var drops = DropField.Current;
        if (drops != null)
            foreach (var it in drops.Items)
                if (it.Stack.ItemId == "wood_log") n += it.Stack.Count;
        return n;
    }

    /// <summary>The tallest standing trunk in the ring that has not been felled —
    /// a fallen one is in this registry too, and picking it again would cut a
    /// tree down twice.</summary>
    static TreeTrunk? FirstOf(TreeColliders ring)
    {
        TreeTrunk? best = null;
        float bestH = 0f;
        foreach (var body in ring.Standing)
        {
            var field = FellField.Current;
            if (field != null && field.IsFelled(body.Placement.Id)) continue;
            // A strict comparison from 0 means ties keep the first trunk met.
            if (body.Placement.Height > bestH) { bestH = body.Placement.Height; best = body; }
        }
        return best ?? ring.Standing.FirstOrDefault();
    }
}
