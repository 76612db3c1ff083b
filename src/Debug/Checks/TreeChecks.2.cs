using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Asserts the forest's two halves agree: the <see cref="TreeField"/> that draws them
/// and the <see cref="TreeColliders"/> ring that collides with them must stand the same trees,
/// from the same arithmetic, or a player walks through something they can see.
/// </summary>
/// <remarks>
/// The second half is the <i>felling</i> test (issues 26–27): axe blows bring the tree
/// down — its standing mesh, its distant card and its trunk all go — and felling it yields no
/// wood on its own. The falling log is checked too: it leans over and comes to rest, frozen,
/// inside its time limit.
/// </remarks>
public static class TreeChecks
{
    // What the felling test left behind, for the check that waits for the log.
    private static TreeId? _felledTree;
    private static int _chopFailures;
    private static int _expectedLogs;
    private static PlayerVitals? _crushed;
    private static float _crushHealth;
    private static Vector3 _crushTarget;

    /// <summary>
    /// Leave a log lying rather than cutting it up, so a relaunch can show it again — `--treekeep`
    /// before a kill, then check persistence after the restart.
    /// </summary>
    public static bool KeepTrunk { get; set; }

    /// <summary>
    /// After a restart: the host reloaded its record, so the trees it cut down should still read
    /// cut down — every cell its ledger names keeps its stump, or is drawn and solid at its regrown
    /// size — and a trunk left lying should come back frozen where it lay.
    /// </summary>
    public static int Persisted(PlayerController player)
    {
        int failed = 0;

        void Check(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) { failed++; }
        }

        WorldRuntime? world = WorldRuntime.Current;
        TreeField? trees = world?.Trees;
        TreeColliders? ring = world?.Trunks;
        FellField? fell = FellField.Current;
        // Persistence cannot be judged without all four, so a missing one counts as a single
        // failure.
        if (world == null || trees == null || ring == null || fell == null)
        {
            GD.PrintErr("CHECK no world or felling field to test persistence in");
            return 1;
        }
        TreeLedger ledger = fell.Ledger;
        GD.Print($"CHECK ledger holds {ledger.Count} cut cell(s), "
            + $"{fell.Fallen.Count} trunk(s) lying, tiles settled={trees.IsSettled}");

        // The property the save exists for: the ledger after a restart is the ledger before it,
        // so the stump drawn and the stump still fellable are the same decision.
        Check("the save brought cut trees back", ledger.Count > 0);

        int stumps = 0;
        int regrowing = 0;
        foreach (var (packed, _) in ledger.FelledAt)
        {
            TreeId id = TreeId.FromPacked(packed);
            // Asked without the ledger, to find where the seed would stand had it never been cut;
            // a cell the index places no tree in is skipped.
            if (!TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, null)) { continue; }
            float dx = tree.Position.X - player.GlobalPosition.X;
            float dz = tree.Position.Z - player.GlobalPosition.Z;
            float distance = new Vector2(dx, dz).Length();

            if (ledger.IsStump(id))
            {
                // Only stumps well inside the draw radius are judged, one tile short of it, so a
                // tile that never loaded does not pass as an undrawn stump.
                if (distance < TreeField.Radius - trees.TileSize)
                {
                    stumps++;
                    Check($"stump {id} ({distance:0} m away) is not drawn", !trees.IsDrawn(tree.Position));
                }
                // 5 m inside the ring's radius, so a trunk right at its edge does not decide the
                // check either way.
                if (distance < ring.Radius - 5f)
                {
                    Check($"stump {id} is not solid", ring.Find(id) == null);
                }
            }
            else if (TreeIndex.At(world.Surface, id, 1f, out TreePlacement grown, ledger))
            {
                // Cut but re-rooted: the seed stands and the ledger overrides its size. Both the
                // drawn mesh and its collider must read the regrown tree, or the
                // player is blocked by the seed the sapling left behind.
                regrowing++;
                GD.Print($"CHECK {id} is regrowing: {ledger.GrowthOf(id)} at scale "
                    + $"{grown.Scale:0.00} (the seed's is {tree.Scale:0.00})");
                if (distance < TreeField.Radius - trees.TileSize)
                {
                    Check($"regrowing {id} is drawn", trees.IsDrawn(grown.Position));
                }
                if (distance < ring.Radius - 5f)
                {
                    Check($"regrowing {id} is solid at its regrown size, not the seed's",
                        ring.Find(id) is { } tr && Mathf.IsEqualApprox(tr.Placement.Scale, grown.Scale));
                }
            }
        }
        GD.Print($"CHECK {stumps} stump(s) within draw range, {regrowing} regrowing");
        // Without a cut cell in range every per-tree check above was skipped, so this makes a run
        // that judged nothing fail.
        Check("there was a cut cell near enough to judge", stumps + regrowing > 0);

        // And a log left lying: restored where it fell and frozen where it lies — not on its feet.
        foreach (FallingTree log in fell.Fallen)
        {
            Check($"restored trunk {log.Id} is frozen where it lay", log.Settled && log.Freeze);
            Check($"restored trunk {log.Id} lies down rather than standing",
                log.GlobalTransform.Basis.Y.Dot(Vector3.Up) < 0.6f);
        }

        return failed;
    }

    /// <summary>
    /// Stand in the tree's path and cut it down with axe blows (issues 26/31).
    /// </summary>
    public static void Fell(PlayerController player)
    {
        // Cleared first so a failed or skipped chop leaves no tree from an earlier run for Landing
        // to inspect.
        _felledTree = null;
        _chopFailures = 0;
        WorldRuntime? world = WorldRuntime.Current;
        TreeColliders? ring = world?.Trunks;
        if (world == null || ring == null) { GD.Print("CHECK no world to fell a tree in"); return; }

        // With trunks in the ring the tallest unfelled one is chosen; otherwise the index is asked
        // for the nearest tree within 160 m, after applying the ledger so a cut cell is passed
        // over.
        TreePlacement? tree = ring.TrunkCount > 0
            ? FirstOf(ring).Placement
            : TreeIndex.Nearest(world.Surface, player.GlobalPosition, 160f, FellField.Current?.Ledger);
        if (tree is not { } pick)
        {
            GD.Print("CHECK no tree within 160 metres of the player to fell");
            return;
        }

        // The blows are struck from two metres to the tree's -X side.
        Vector3 strike = pick.Position - Vector3.Right * 2f;
        // The player stands on the +X side, two thirds of the tree's height out, in its path.
        _crushTarget = pick.Position + Vector3.Right * pick.Height * 0.66f;
        _crushHealth = 0f;
        _crushed = null;
        if (player.GetNodeOrNull<PlayerVitals>("Vitals") is { } vitals)
        {
            float ground = world.HeightAt(_crushTarget.X, _crushTarget.Z);
            // Set 0.2 m above the terrain so the body starts clear of the ground rather than
            // inside it.
            player.GlobalPosition = new Vector3(_crushTarget.X, ground + 0.2f, _crushTarget.Z);
            _crushed = vitals;
            // Health is recorded before any blow, so Landing can compare it with the health after
            // the log has come down.
            _crushHealth = vitals.CurrentHealth;
            GD.Print($"CHECK standing the player {pick.Height * 0.66f:0.0} m from the stump, "
                + $"in the tree's path, on {vitals.CurrentHealth:0} hp");
        }

        void Report(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
        }

        // The failure count is kept in a static field because Run adds it later, in a separate
        // call.
        _chopFailures = Chop(Report, world, ring, player.GetWorld3D()?.DirectSpaceState, pick, strike);
    }

    /// <summary>
    /// Pass/fail, logged (issues 26/27/31):
    ///
    /// (A) The ring's standing trunks are exactly the trees the index says are there, each
    ///     where the index put it, and every solid tree in sight is drawn (issue 26's "agree").
    ///
    /// (B) Physics-geometry probes: a ray on the tree layer hits a trunk; a capsule cannot
    ///     walk through one; and nothing on the tree layer floats above the canopy.
    ///
    /// (C) The chop and the log: the failures of the felling run are added, and the felled
    ///     trunk is checked to have gone over, settled and frozen inside its time limit.
    /// </summary>
    public static int Run(PlayerController player)
    {
        int failed = 0;

        void Check(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) { failed++; }
        }

        WorldRuntime? world = WorldRuntime.Current;
        TreeColliders? ring = world?.Trunks;
        if (world == null || ring == null) { GD.PrintErr("CHECK no world or no collider ring to test"); return 1; }

        Check("the collider ring has run a pass", ring.IsReady);
        // The mask 128u is the tree layer; the player's mask must include it or no trunk could
        // ever stop them.
        Check("the player's mask includes the tree layer",
            (player.CollisionMask & 128u) != 0);

        // ---- (A) the ring against the index ------------------------------------------------
        TerrainField field = world.Field;
        Vector3 centre = player.GlobalPosition;
        TreeLedger ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
        int expected = 0;
        // One cell is taken as 5 m here, so a 60 m ring searches 12 cells each way, a 25 by 25
        // square that covers the whole circle.
        int cells = Mathf.CeilToInt(ring.Radius / 5f);
        TreeId origin = TreeIndex.CellOf(centre.X, centre.Z);
        float radiusSq = ring.Radius * ring.Radius;
        for (int dz = -cells; dz <= cells; dz++)
        {
            for (int dx = -cells; dx <= cells; dx++)
            {
                // A bare overlay is used here, while the drawn-tree loop below uses the world's
                // own surface, so the two sections can disagree where the overlay changes what
                // grows.
                if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), new TreeId(origin.Cx + dx, origin.Cz + dz), 1f, out TreePlacement tree, ledger)) { continue; }
                float offX = tree.Position.X - centre.X;
                float offZ = tree.Position.Z - centre.Z;
                // Compared squared to avoid a square root; a tree whose cell is in the loop's
                // square but which lies past the ring's circular radius is not counted as
                // expected.
                if (offX * offX + offZ * offZ > radiusSq) { continue; }   // standing, but outside the collider's radius
                expected++;
                // It must be the same trunk in the same place — not just a trunk in range.
                if (ring.Find(tree.Id) is { } found
                    && new Vector2(found.Placement.Position.X - tree.Position.X,
                        found.Placement.Position.Z - tree.Position.Z).Length() is var drift && drift > 0.001f)
                {
                    Check($"trunk {tree.Id} stands where the index put it", false);
                }
            }
        }

        // ---- Do the drawn trees stand the trees the index says are there ----
        // issue 26's "agree", asked of what the player *sees* rather than what they meet:
        // every tree the index places within sight must be drawn by its tile.
        if (world.Trees is { } drawn)
        {
            int drawnInSight = 0;
            int undrawn = 0;
            // Only trees at least one and a half tiles inside the draw radius are judged, so a
            // tile at the edge that has not loaded yet is not counted as undrawn; never less than
            // 40 m.
            float beyond = Mathf.Max(40f, TreeField.Radius - drawn.TileSize * 1.5f);
            int weeds = Mathf.CeilToInt(beyond / 5f);
            for (int sz = -weeds; sz <= weeds; sz++)
            {
                for (int sx = -weeds; sx <= weeds; sx++)
                {
                    if (!TreeIndex.At(world.Surface, new TreeId(origin.Cx + sx, origin.Cz + sz), 1f, out TreePlacement tree, ledger)) { continue; }
                    Vector2 o = new(tree.Position.X - centre.X, tree.Position.Z - centre.Z);
                    if (o.Length() > beyond) { continue; }
                    drawnInSight++;
                    Vector2I at = TreeIndex.TileOf(tree.Id, drawn.TileSize);
                    bool draws = false;
                    foreach (TreeTile candidate in drawn.Tiles)
                    {
                        // Only the first tile with a matching coordinate is asked; if no tile
                        // matches, the tree counts as undrawn.
                        if (candidate.Coord == at) { draws = candidate.Draws(tree.Position); break; }
                    }
                    if (!draws)
                    {
                        // A handful of failure lines is enough to name the defect.
                        if (undrawn++ < 8)
                        {
                            GD.Print($"CHECK undrawn: {tree.DisplayName} {tree.Id} mesh {tree.MeshIndex} "
                                + $"scale {tree.Scale:0.00} bare={tree.Bare} at {tree.Position} "
                                + $"tile {at}");
                        }
                    }
                }
            }
            GD.Print($"CHECK trees drawn: {drawnInSight - undrawn} of {drawnInSight} within {beyond:0} m");
            Check("every solid tree in sight is drawn", undrawn == 0);
        }
        GD.Print($"CHECK trees: index says {expected} within {ring.Radius:0} m, "
            + $"ring has {ring.TrunkCount} standing");
        Check("the ring stands up what the index says is in range",
            Mathf.Abs(ring.TrunkCount - expected) <= 2);

        // An empty ring means no tree to probe, so the physics checks are skipped; a tree Fell found
        // in the index still has its chop and landing counted.
        if (ring.TrunkCount == 0)
        {
            GD.Print("CHECK skipped the physics probes: no trees near the player "
                + "(this is a meadow, not a failure — rerun somewhere with forest)");
            failed += _chopFailures;
            failed += Landing(Check);
            return failed;
        }

        // This reads Standing even though the ring has trunks, so FirstOf returns a real trunk
        // here.
        TreeTrunk trunk = FirstOf(ring);
        PhysicsDirectSpaceState3D? space = player.GetWorld3D()?.DirectSpaceState;
        if (space == null) { Check("there is a physics space to query", false); return failed; }

        // ---- (B) a ray on the tree layer actually meets geometry ----
        Vector3 high = trunk.Placement.Position + Vector3.Up * 1f;
        Vector3 from = high + Vector3.Right * 3f;
        Vector3 to = high + Vector3.Left * 3f;
        PhysicsRayQueryParameters3D ray = PhysicsRayQueryParameters3D.Create(from, to, 128u);
        var hit = space.IntersectRay(ray);
        Check("a ray on the tree layer hits a standing trunk", hit.Count > 0);
        if (hit.Count > 0 && hit.TryGetValue("collider", out var collided))
        {
            Check("the thing it hit knows which tree it is",
                collided.AsGodotObject() is TreeTrunk);
        }

        // ---- the player's shape cannot pass through ----
        CapsuleShape3D body = new() { Radius = 0.3f, Height = 1.78f };
        Vector3 farSide = trunk.Placement.Position + Vector3.Right * 2.5f + Vector3.Up * 0.95f;
        Vector3 motion = Vector3.Left * 5f;   // straight through the trunk, at about waist height
        PhysicsShapeQueryParameters3D probe = new()
        {
            Shape = body,
            Transform = new Transform3D(Basis.Identity, farSide),
            Motion = motion,
            CollisionMask = 128u,
            CollideWithBodies = true,
            // Exclude the player themselves, or this reports that a capsule cannot move against a
            // body it is standing in, which says nothing about the trunk.
            Exclude = new Godot.Collections.Array<Rid> { player.GetRid() },
        };
        float[] motionResult = space.CastMotion(probe);
        // CastMotion returns two fractions of the motion, the safe one and the unsafe one; a safe
        // fraction below 1 means the capsule met something before covering the full 5 m.
        bool blocked = motionResult.Length == 2 && motionResult[0] < 1f;
        Check("a player-sized capsule cannot walk through a trunk", blocked);
        if (blocked)
        {
            // The unsafe fraction is the point of first contact, so with a 5 m motion a fraction
            // of 0.4 puts the contact 2 m along, 0.5 m past the trunk's axis towards the start.
            Vector3 contact = farSide + motion * motionResult[1];
            float offAxis = new Vector2(contact.X - trunk.Placement.Position.X,
                contact.Z - trunk.Placement.Position.Z).Length();
            GD.Print($"CHECK trunk {trunk.Id} stops a body {offAxis:0.00} m from its axis "
                + $"(radius {TreeMaterial.TrunkRadiusOf(trunk.Placement.MeshIndex) * trunk.Placement.Scale:0.00} m "
                + "+ the capsule's 0.30 m)");
        }

        // ---- the canopy: nothing on the tree layer above the crowns ---------------
        Vector3 aboveCanopy = trunk.Placement.Position + Vector3.Up * (trunk.Placement.Height + 6f);
        PhysicsRayQueryParameters3D sky = PhysicsRayQueryParameters3D.Create(
            aboveCanopy + Vector3.Right * 3f, aboveCanopy + Vector3.Left * 3f, 128u);
        Check("nothing on the tree layer floats above the canopy", space.IntersectRay(sky).Count == 0);

        // ---- (C) the chop (issues 26/31) -----------
        failed += _chopFailures;

        // ---- the log that falls ----
        failed += Landing(Check);

        return failed;
    }

    private static int Landing(Action<string, bool> check)
    {
        // Without a tree felled by this session's Fell, there is no log to judge and nothing is
        // counted.
        if (_felledTree is not { } id) { return 0; }
        int failed = 0;
        void Check(string what, bool ok)
        {
            check(what, ok);
            if (!ok) { failed++; }
        }

        FallingTree? log = FellField.Current?.FallenTrunk(id);
        if (log == null)
        {
            Check($"the trunk felled from {id} is still in the world", false);
            return failed;
        }

        // The angle between the log's up axis and world up: 0 is standing, 90 is lying flat. The
        // dot product is clamped because rounding can push it just past 1, where Acos returns NaN.
        float lean = Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(
            log.GlobalTransform.Basis.Y.Dot(Vector3.Up), -1f, 1f)));
        float rose = log.GlobalPosition.Y - log.Placement.Position.Y;
        GD.Print($"CHECK trunk {id} leans {lean:0} degrees off upright, "
            + $"settled={log.Settled}, {rose:0.00} m above where it stood");

        // More than 60 degrees off upright counts as having fallen; a log resting against a slope
        // may not reach 90.
        Check("the trunk went over rather than standing there", lean > 60f);

        // What issue 31 asked for: the trunk comes to rest, freezes, and does so in time.
        Check("it came to rest and was frozen", log.Settled);
        GD.Print($"CHECK it stopped {log.SettledAt:0.0} s after it was cut, "
            + $"limit {FallingTree.StopsWithinSeconds:0} s");
        Check("and it stopped inside its time limit",
            log.Settled && log.SettledAt <= FallingTree.StopsWithinSeconds + 0.5f);
        Check("and it is frozen as static, not floating", log.Freeze);

        float sunk = log.GlobalPosition.Y - log.Placement.Position.Y;
        // The log's origin may sit up to 1.5 m below or 2.5 m above where the tree stood, enough
        // for a slope or for lying on its side, but not for falling through the terrain or
        // floating away.
        Check("its base stayed near the ground it grew from", sunk > -1.5f && sunk < 2.5f);

        // The player node may have been freed, for instance on death, so it is checked for
        // validity before its health is read.
        if (_crushed is { } crushed && GodotObject.IsInstanceValid(crushed))
        {
            GD.Print($"CHECK the player under it: {_crushHealth:0} hp before, "
                + $"{crushed.CurrentHealth:0} after");
            // A 1 hp margin keeps small regeneration or rounding from counting as a hit.
            Check("the falling tree hurt whoever was under it", crushed.CurrentHealth < _crushHealth - 1f);
        }

        // The host's half (issue 27): cutting it up yields the wood it would have yielded
        // standing, a strike far away is refused, and once cut up there is no log left to find.
        if (FellField.Current is not { IsAuthority: true } felled) { return failed; }

        // `--treekeep`: leave the trunk lying — the restart run reloads this session's record and wants to find it again.
        if (KeepTrunk)
        {
            GD.Print($"CHECK leaving trunk {id} lying for a persistence run (--treekeep)");
            return failed;
        }

        int logsBefore = CountLogs();
        // Trunk health comes from a different profile than the standing tree's, so the blow count
        // here is worked out anew.
        float health = TreeProfiles.TrunkHealthOf(log.Placement.Height);

        // A cut from far away is refused, here too.
        bool far = felled.ServerCutTrunk(id, health * 10f, log.PointAlong(0.5f) + Vector3.Right * 50f);
        Check("a cut from fifty metres away is refused", !far);
        Check("and the trunk is still lying there", felled.FallenTrunk(id) != null);

        // A log takes as many axe blows as its trunk health says, struck at the middle.
        int expectedBlows = Mathf.CeilToInt(health / 24f);
        int blows = 0;
        bool cut = false;
        while (blows < 32 && !cut)
        {
            blows++;
            cut = felled.ServerCutTrunk(id, 24f, log.PointAlong(0.5f));
        }
        GD.Print($"CHECK trunk is {health:0} hp — {blows} axe blow(s), expected {expectedBlows}");
        Check("the log can be cut up", cut);
        Check("it takes as many blows as its health says", blows == expectedBlows);
        Check("and the trunk is gone once it is cut up", felled.FallenTrunk(id) == null);

        int logsAfter = CountLogs();
        GD.Print($"CHECK logs on the ground: {logsBefore} -> {logsAfter}, expected +{_expectedLogs}");
        // The expected wood comes from the tree's height, stored by Chop, so Landing can only be
        // judged after Fell has run in this session.
        Check("cutting it up is what yields the wood", logsAfter - logsBefore == _expectedLogs);

        return failed;
    }

    /// <summary>
    /// Act the chop from the host's half: axe blows from the strike point bring the tree
    /// down — its standing mesh, its distant card and its trunk all go — and felling it yields
    /// no wood on its own (issues 26/27/31). A chop from 50 m away is refused. Once it is down,
    /// a falling trunk stands where the tree did, facing its way, free to fall under gravity.
    /// On a machine that is not the authority the chop is requested of the host and the
    /// trunk's lean is reported 15 s later.
    /// </summary>
    private static int Chop(Action<string, bool> check, WorldRuntime world, TreeColliders ring, PhysicsDirectSpaceState3D? space, TreePlacement tree, Vector3 from)
    {
        int failed = 0;
        void Check(string what, bool ok)
        {
            check(what, ok);
            if (!ok) { failed++; }
        }

        // On any machine but the authority the request is asked of the host, and the
        // trunk's lean is all this side can report about it.
        FellField? remote = FellField.Current;
        // A client cannot run ServerChop, so it sends a blow large enough to fell any tree in one
        // request and reports 15 s later, when the host's result should have reached it.
        if (remote != null && !remote.IsAuthority)
        {
            remote.RequestChop(tree.Id, 1000000f, from);
            GD.Print($"CHECK asked the host to fell {tree.Id}; reporting its lean in 15 s");
            // The callback captures remote to show whether the felling field was replaced in those
            // 15 s.
            world.GetTree().CreateTimer(15.0).Timeout += () =>
            {
                FellField? f = FellField.Current;
                GD.Print($"CHECK client fell field same={f == remote} fallen={f?.Fallen.Count}");
                FallingTree? fallen = f?.FallenTrunk(tree.Id);
                float leanDeg = fallen != null
                    ? Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(fallen.GlobalTransform.Basis.Y.Dot(Vector3.Up), -1f, 1f)))
                    : -1f;
                GD.Print($"CHECK {(leanDeg >= 60f ? "pass " : "FAIL ")} felled trunk lies down on the client "
                    + $"(lean {leanDeg:0} deg, settled={fallen?.Settled})");
            };
            return failed;
        }

        FellField? fell = FellField.Current;
        if (fell == null || !fell.IsAuthority)
        {
            GD.Print("CHECK skipped the chop: this peer is not the authority");
            return failed;
        }

        // The tree's health, and the logs it should yield when cut up, follow from its height.
        float health = TreeProfiles.HealthOf(tree.Height);
        _expectedLogs = TreeProfiles.LogsFrom(tree.Height);
        int before = world.Trees?.InstanceCount ?? 0;
        int cardsBefore = world.Trees?.Impostors?.InstanceCount ?? 0;
        int logsBefore = CountLogs();

        // A chop from 50 m away is refused.
        bool far = fell.ServerChop(tree.Id, health * 10f, tree.Position + Vector3.Right * 50f);
        Check("a chop from fifty metres away is refused", !far);
        Check("and the tree is still standing", !fell.IsFelled(tree.Id));

        // Each axe blow strikes for 24; the tree takes as many blows as its health says.
        float axe = 24f;
        int expectedBlows = Mathf.CeilToInt(health / axe);
        int blows = 0;
        bool felledNow = false;
        // Capped at 32 blows, so a tree that never falls ends the loop and fails the checks below.
        while (blows < 32 && !felledNow)
        {
            blows++;
            felledNow = fell.ServerChop(tree.Id, axe, from);
        }
        GD.Print($"CHECK tree {tree.Id} is {tree.Height:0.0} m, {health:0} hp — {blows} axe blow(s), expected {expectedBlows}");
        Check("the tree comes down", felledNow);
        // Recorded only on success, so Landing looks for a log only when a tree really came down.
        if (felledNow) { _felledTree = tree.Id; }
        Check("it takes as many blows as its health says", blows == expectedBlows);
        Check("the felling field says it is felled", fell.IsFelled(tree.Id));

        // Once felled, the index, the collider ring and the physics world all lose the tree.
        Check("the index no longer grows a tree there", !TreeIndex.At(world.Surface, tree.Id, 1f, out _, fell.Ledger));
        Check("its trunk is no longer solid", ring.Find(tree.Id) == null);
        PhysicsShapeQueryParameters3D probe = new()
        {
            Shape = new SphereShape3D { Radius = 1f },
            Transform = new Transform3D(Basis.Identity, tree.Position + Vector3.Up),
            CollisionMask = 128u,
            CollideWithBodies = true,
        };
        bool standingGone = false;
        // Up to 8 hits in a 1 m sphere just above the base; only a trunk carrying this tree's id
        // counts, so neighbouring trunks do not fail the check. The space is assumed present here;
        // Fell passes what the player's world gives it.
        foreach (var hit in space!.IntersectShape(probe, 8))
        {
            if (hit.TryGetValue("collider", out var c)
                && c.AsGodotObject() is TreeTrunk t && t.Id == tree.Id)
            {
                standingGone = true;
            }
        }
        Check("its standing trunk is gone from the physics world", !standingGone);

        // Count by what TreeField actually built before and after.
        int after = world.Trees?.InstanceCount ?? 0;
        // Instance counts are taken before the far chop, so exactly one fewer means the felled
        // tree went and nothing else changed.
        Check("exactly one drawn tree disappeared", before - after == 1);

        // ...and the impostor field no longer carries its distant card.
        if (world.Trees?.Impostors is { } cards)
        {
            Check("and its distant card with it", cardsBefore - cards.InstanceCount == 1);
        }

        // ---- the felled tree yields nothing on its own (issue 31): no log yet -------
        Check("felling it yields no wood on its own", CountLogs() == logsBefore);

        // ...and there is a trunk now, standing where the tree stood, falling.
        var log = fell.FallenTrunk(tree.Id);
        Check("a falling trunk stands where the tree did", log != null);
        if (log == null) { return failed; }
        // Within 10 cm, which fits only if the trunk is checked straight after spawning, before it
        // has fallen far.
        Check("it starts where the tree stood", log.GlobalPosition.DistanceTo(tree.Position) < 0.1f);
        Check("and facing the way the tree faced",
            Mathf.Abs(Mathf.AngleDifference(log.GlobalRotation.Y, tree.Yaw)) < 1e-3f);
        GD.Print($"CHECK trunk mass {log.Mass:0} kg for {tree.Height:0.0} m x "
            + $"{TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale:0.00} m radius");
        // The weight bounds are broad sanity limits, not a formula; they reject a zero or runaway
        // mass.
        Check("it weighs what a tree that size weighs", log.Mass > 100f && log.Mass < 3000f);
        Check("it is free to fall, not frozen", !log.Freeze);
        Check("and gravity applies to it", log.GravityScale > 0f);
        return failed;
    }

    /// <summary>
    /// Wood lying on the ground right now — every stack on the drop field, summed. A log
    /// cut up must raise this; nothing else should while a trunk is still lying.
    /// </summary>
    private static int CountLogs()
    {
        int total = 0;
        if (DropField.Current is { } field)
        {
            foreach (DroppedItem item in field.Items)
            {
                // Stack counts are summed, so one drop holding 3 logs counts as 3.
                if (item.Stack.ItemId == "wood_log") { total += item.Stack.Count; }
            }
        }
        return total;
    }

    /// <summary>
    /// The standing trunk worth cutting down: the tallest one the ring knows that is not
    /// already felled, or failing that the first one it stands.
    /// </summary>
    private static TreeTrunk FirstOf(TreeColliders ring)
    {
        TreeTrunk? pick = null;
        float biggest = 0f;
        foreach (TreeTrunk trunk in ring.Standing)
        {
            // A trunk whose tree the felling field already lists as felled is skipped, so the ring
            // lagging behind does not offer it again.
            if (FellField.Current is { } field && field.IsFelled(trunk.Placement.Id)) { continue; }   // already gone here, not yet there
            if (trunk.Placement.Height > biggest)
            {
                biggest = trunk.Placement.Height;
                pick = trunk;
            }
        }
        // If every trunk is felled, or none is taller than zero, the first standing trunk is
        // returned whatever its state; with an empty ring the result is null despite the type.
        return pick ?? ring.Standing.FirstOrDefault()!;
    }
}
