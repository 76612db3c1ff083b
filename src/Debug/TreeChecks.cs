using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug;

/// <summary>
/// Developer checks for the standing trees: the collider ring agrees with the
/// placement index, a trunk really stops an avatar, and laser sight finds the
/// tree layer.
///
/// Fell cuts a tree down through the server path; Run then also checks how it
/// landed and that cutting it up yields its logs. Persisted checks, in a fresh
/// world, the cut trees and lying trunks a save brought back.
/// </summary>
public static class TreeChecks
{
    private const uint TreeMask = 128u;

    private static TreeId? _felledTree;
    private static int _chopFailures;
    private static int _expectedLogs;
    private static PlayerVitals _crushed;
    private static float _crushHealth;
    private static Vector3 _crushTarget;

    /// <summary>
    /// Whether the felled trunk is left lying instead of being cut up, so a
    /// persistence run can find it restored.
    /// </summary>
    public static bool KeepTrunk { get; set; }

    /// <summary>
    /// Returns the number of failed checks, and counts a world with no trees, trunks or felling
    /// field as one failure so the run cannot pass without testing anything.
    /// </summary>
    public static int Persisted(PlayerController player)
    {
        var failed = 0;
        void CheckP(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) failed++;
        }

        var world = WorldRuntime.Current;
        if (world?.Trees == null || world.Trunks == null || FellField.Current == null)
        {
            GD.PrintErr("CHECK no world or felling field to test persistence in");
            return 1;
        }

        var ledger = FellField.Current.Ledger;
        GD.Print($"CHECK ledger holds {ledger.Count} cut cell(s), {FellField.Current.Fallen.Count} trunk(s) lying, " +
                 $"tiles settled={world.Trees.IsSettled}");
        CheckP("the save brought cut trees back", ledger.Count > 0);

        var stumps = 0;
        var regrowing = 0;
        // Each ledger entry is a cut cell. The first lookup passes no ledger, so it yields the
        // seed's placement even for a cell that was cut.
        foreach (var (packed, _) in ledger.FelledAt)
        {
            var id = TreeId.FromPacked(packed);
            if (!TreeIndex.At(world.Surface, id, 1f, out var at)) continue;

            var from = new Vector2(at.Position.X - player.GlobalPosition.X,
                                   at.Position.Z - player.GlobalPosition.Z).Length();
            // Stumps are judged only a tile short of the draw radius, because a tree at the edge
            // may be out of range of drawing altogether, which would pass for a stump that is not
            // drawn.
            var drawRange = world.Trees.Radius - world.Trees.TileSize;

            // A stump is neither drawn nor solid.
            if (ledger.IsStump(id))
            {
                if (from < drawRange)
                {
                    stumps++;
                    CheckP($"stump {id} ({from:0} m away) is not drawn", !world.Trees.IsDrawn(at.Position));
                }

                // The five metre margin keeps the check clear of the ring's edge, where a trunk
                // may be missing only because it is out of range.
                if (from < world.Trunks.Radius - 5f)
                {
                    CheckP($"stump {id} is not solid", world.Trunks.Find(id) == null);
                }

                continue;
            }

            // A regrowing tree comes back at the scale its regrowth gave it, and
            // is drawn and solid at that size rather than the seed's.
            if (TreeIndex.At(world.Surface, id, 1f, out var grown, ledger))
            {
                regrowing++;
                GD.Print($"CHECK {id} is regrowing: {ledger.GrowthOf(id)} at scale {grown.Scale:0.00} " +
                         $"(the seed's is {at.Scale:0.00})");
                if (from < drawRange)
                {
                    CheckP($"regrowing {id} is drawn", world.Trees.IsDrawn(grown.Position));
                }

                if (from < world.Trunks.Radius - 5f)
                {
                    CheckP($"regrowing {id} is solid at its regrown size, not the seed's",
                        world.Trunks.Find(id) is { } t && Mathf.IsEqualApprox(t.Placement.Scale, grown.Scale));
                }
            }
        }

        GD.Print($"CHECK {stumps} stump(s) within draw range, {regrowing} regrowing");
        CheckP("there was a cut cell near enough to judge", stumps + regrowing > 0);

        // A trunk that was lying when it was last saved is back lying: frozen, on
        // the ground, the way it was left.
        foreach (var tree in FellField.Current.Fallen)
        {
            CheckP($"restored trunk {tree.Id} is frozen where it lay",
                tree.Settled && tree.Freeze);
            CheckP($"restored trunk {tree.Id} lies down rather than standing",
                tree.GlobalTransform.Basis.Y.Dot(Vector3.Up) < 0.6f);
        }

        return failed;
    }

    /// <summary>
    /// Cuts a nearby tree down through the server path, with the player stood
    /// where it falls.
    /// </summary>
    public static void Fell(PlayerController player)
    {
        // Stale results from an earlier fell are cleared, so a failed or skipped fell makes
        // Landing do nothing.
        _felledTree = null;
        _chopFailures = 0;

        var world = WorldRuntime.Current;
        var ring = world?.Trunks;
        if (ring == null)
        {
            GD.Print("CHECK no world to fell a tree in");
            return;
        }

        // The tallest standing tree in the ring, or failing that the nearest one
        // within 160 metres of the player.
        var nearest = ring.TrunkCount > 0
            ? FirstOf(ring).Placement
            : TreeIndex.Nearest(world.Surface, player.GlobalPosition, 160f, FellField.Current?.Ledger);
        if (nearest is not { } tree)
        {
            GD.Print("CHECK no tree within 160 metres of the player to fell");
            return;
        }

        // Felled from two metres to one side of the trunk.
        var from = tree.Position - Vector3.Right * 2f;

        // The player is stood on the ground in the tree's path, two thirds of its
        // height from the stump, so the landing can check it was hurt.
        _crushTarget = tree.Position + Vector3.Right * tree.Height * 0.66f;
        _crushHealth = 0f;
        _crushed = null;
        var vitals = player.GetNodeOrNull<PlayerVitals>("Vitals");
        if (vitals != null)
        {
            var ground = world.HeightAt(_crushTarget.X, _crushTarget.Z);
            // The player stands 0.2 m above the ground height, so it does not start embedded in
            // the terrain.
            player.GlobalPosition = new Vector3(_crushTarget.X, ground + 0.2f, _crushTarget.Z);
            _crushed = vitals;
            _crushHealth = vitals.CurrentHealth;
            GD.Print($"CHECK standing the player {tree.Height * 0.66f:0.0} m from the stump, " +
                     $"in the tree's path, on {vitals.CurrentHealth:0} hp");
        }

        // The chop's failures are held until Run, which adds them to its own count.
        _chopFailures = Chop(Report, world, ring, player.GetWorld3D()?.DirectSpaceState, tree, from);
        return;

        void Report(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
        }
    }

    public static int Run(PlayerController player)
    {
        var failed = 0;
        void Check(string what, bool ok)
        {
            GD.Print($"CHECK {(ok ? "pass" : "FAIL")}  {what}");
            if (!ok) failed++;
        }

        var world = WorldRuntime.Current;
        var ring = world?.Trunks;
        if (world == null || ring == null)
        {
            GD.PrintErr("CHECK no world or no collider ring to test");
            return 1;
        }

        Check("the collider ring has run a pass", ring.IsReady);

        // The tree layer in the player's mask: the player has to be able to run into a trunk.
        Check("the player's mask includes the tree layer", (player.CollisionMask & TreeMask) != 0);

        // The ring stands up what the index says is there, within two trunks: the
        // player may have moved between the pass and this read. Every trunk it
        // stands up stands where the index put it.
        var field = world.Field;
        var at = player.GlobalPosition;
        var felling = FellField.Current;
        var ledger = felling?.Ledger ?? TreeLedger.Empty;
        var expected = 0;
        // This takes each index cell to be five metres across, covering the ring's radius in
        // cells. A 60 m radius gives 12 cells each way, a 25 by 25 block.
        var ring5 = Mathf.CeilToInt(ring.Radius / 5f);
        var next = TreeIndex.CellOf(at.X, at.Z);
        for (var cz = -ring5; cz <= ring5; cz++)
        for (var cx = -ring5; cx <= ring5; cx++)
        {
            var cell = new TreeId(next.Cx + cx, next.Cz + cz);
            // The index is read over the bare field with an empty overlay, and with the ledger so
            // felled cells are skipped, matching what the ring should have stood up.
            if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), cell, 1f, out var p, ledger)) continue;
            // Squared distances are compared, so no square root is needed.
            if (((p.Position.X - at.X) * (p.Position.X - at.X)) +
                ((p.Position.Z - at.Z) * (p.Position.Z - at.Z)) > ring.Radius * ring.Radius)
                continue;

            expected++;
            if (ring.Find(p.Id) is { } standing &&
                new Vector2(standing.Placement.Position.X - p.Position.X,
                            standing.Placement.Position.Z - p.Position.Z).Length() > 0.001f)
            {
                Check($"trunk {p.Id} stands where the index put it", false);
            }
        }

        GD.Print($"CHECK trees: index says {expected} within {ring.Radius:0} m, " +
                 $"ring has {ring.TrunkCount} standing");
        // A slack of two trunks allows for the player crossing a cell boundary between the ring's
        // pass and this read.
        Check("the ring stands up what the index says is in range", Mathf.Abs(ring.TrunkCount - expected) <= 2);

        if (ring.TrunkCount == 0)
        {
            GD.Print("CHECK skipped the physics probes: no trees near the player (this is a meadow, not a failure — rerun somewhere with forest)");
            failed += _chopFailures;
            failed += Landing(Check);
            return failed;
        }

        var trunk = FirstOf(ring);
        var space = player.GetWorld3D()?.DirectSpaceState;
        if (space == null)
        {
            Check("there is a physics space to query", false);
            return failed;
        }

        // Laser sight reaches the tree layer: a ray across the trunk a metre up
        // comes back with that trunk.
        var mid = trunk.Placement.Position + Vector3.Up * 1f;
        var from = mid + Vector3.Right * 3f;
        var to = mid + Vector3.Left * 3f;
        // 128 is a single bit, layer 8 in Godot's 1-based layer numbering. The ray sees nothing
        // but that layer.
        var ray = PhysicsRayQueryParameters3D.Create(from, to, TreeMask);
        var hit = space.IntersectRay(ray);
        Check("a ray on the tree layer hits a standing trunk", hit.Count > 0);
        // A dictionary from IntersectRay is empty when nothing was hit, so "collider" is present
        // only on a hit.
        if (hit.Count > 0 && hit.TryGetValue("collider", out var collider))
        {
            Check("the thing it hit knows which tree it is", collider.AsGodotObject() is TreeTrunk);
        }

        // The player is not a ray: a player-sized capsule moved across a trunk is
        // stopped by it.
        const float pr = 0.3f;
        // A Godot 4 capsule's Height includes both caps. Centred 0.95 m up, its bottom sits 0.06 m
        // above the trunk's base.
        const float ph = 1.78f;
        var shape = new CapsuleShape3D { Radius = pr, Height = ph };
        var capFrom = trunk.Placement.Position + Vector3.Right * 2.5f + Vector3.Up * 0.95f;
        // Five metres from +2.5 m ends 2.5 m past the axis, so the sweep must cross the trunk.
        var capMotion = Vector3.Left * 5f;
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = shape,
            Transform = new Transform3D(Basis.Identity, capFrom),
            Motion = capMotion,
            CollisionMask = TreeMask,
            CollideWithBodies = true,
            Exclude = new Godot.Collections.Array<Rid> { player.GetRid() },
        };
        // CastMotion returns the safe and unsafe fractions. It returns [1, 1] when nothing is hit,
        // so a safe fraction below 1 means contact.
        var fraction = space.CastMotion(query);
        var hits = fraction.Length == 2 && fraction[0] < 1f;
        Check("a player-sized capsule cannot walk through a trunk", hits);
        if (hits)
        {
            // The unsafe fraction is the first point of contact. The gap should be about the
            // trunk's radius plus the capsule's.
            var stop = capFrom + capMotion * fraction[1];
            var gap = new Vector2(stop.X - trunk.Placement.Position.X,
                                  stop.Z - trunk.Placement.Position.Z).Length();
            GD.Print($"CHECK trunk {trunk.Id} stops a body {gap:0.00} m from its axis " +
                     $"(radius {(TreeMaterial.TrunkRadiusOf(trunk.Placement.MeshIndex) * trunk.Placement.Scale):0.00} m " +
                     $"+ the capsule's {pr:0.00} m)");
        }

        // Nothing on the tree layer floats above its canopy: a ray six metres
        // above the top of the trunk comes back empty.
        var above = trunk.Placement.Position + Vector3.Up * (trunk.Placement.Height + 6f);
        // Six metres above the trunk's height, a hit would mean a collider set too tall or placed
        // too high.
        var overhead = PhysicsRayQueryParameters3D.Create(above + Vector3.Right * 3f, above + Vector3.Left * 3f,
            TreeMask);
        Check("nothing on the tree layer floats above the canopy", space.IntersectRay(overhead).Count == 0);

        failed += _chopFailures;
        failed += Landing(Check);
        return failed;
    }

    /// <summary>
    /// The end-to-end part: the felled trunk went over and came to rest, the player
    /// under it took damage from the contact, and cutting it up yields its logs —
    /// with a cut from out of melee range refused on the way.
    /// </summary>
    private static int Landing(Action<string, bool> check)
    {
        // If no tree was felled, there is nothing to judge and nothing is counted as failed.
        if (_felledTree is not { } tree)
        {
            return 0;
        }

        var failed = 0;
        void Check(string what, bool ok)
        {
            check(what, ok);
            if (!ok) failed++;
        }

        var field = FellField.Current;
        var trunk = field?.FallenTrunk(tree);
        if (trunk == null)
        {
            Check($"the trunk felled from {tree} is still in the world", false);
            return failed;
        }

        // Up is the trunk's own axis: its transform rolls the mesh's local +Y onto
        // it, so whatever the basis is reporting is the direction the trunk points.
        var basis = trunk.GlobalTransform.Basis;
        // The clamp keeps Acos defined when rounding pushes the dot product just past ±1.
        var lean = Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(basis.Y.Dot(Vector3.Up), -1f, 1f)));
        GD.Print($"CHECK trunk {tree} leans {lean:0} degrees off upright, " +
                 $"settled={trunk.Settled}, {trunk.GlobalPosition.Y - trunk.Placement.Position.Y:0.00} m " +
                 "above where it stood");
        // More than 60 degrees off upright counts as having gone over.
        Check("the trunk went over rather than standing there", lean > 60f);
        Check("it came to rest and was frozen", trunk.Settled);
        GD.Print($"CHECK it stopped {trunk.SettledAt:0.0} s after it was cut, " +
                 $"limit {FallingTree.StopsWithinSeconds:0} s");
        Check("and it stopped inside its time limit",
              trunk.Settled && trunk.SettledAt <= FallingTree.StopsWithinSeconds + 0.5f);
        Check("and it is frozen as static, not floating", trunk.Freeze);

        // It came down to ground level, not through the ground or off the world.
        var drop = trunk.GlobalPosition.Y - trunk.Placement.Position.Y;
        // The base may sit a little below where it stood, since the trunk rolls and sinks, or ride
        // up on its branches. More than that means it fell through or was thrown.
        Check("its base stayed near the ground it grew from", drop > -1.5f && drop < 2.5f);

        // The player was stood under it and must have taken damage.
        if (_crushed is { } victim && GodotObject.IsInstanceValid(victim))
        {
            GD.Print($"CHECK the player under it: {_crushHealth:0} hp before, {victim.CurrentHealth:0} after");
            // A drop of more than one hit point is needed, so health regeneration or rounding do
            // not count as damage.
            Check("the falling tree hurt whoever was under it", victim.CurrentHealth < _crushHealth - 1f);
        }

        // Cutting it up is the last leg, on the authority only: a cut from out of
        // reach is refused, it takes the blows its health says, the trunk is gone
        // once it is cut up, and that yields the logs. With KeepTrunk the trunk is
        // left lying for a persistence run instead.
        if (!(field?.IsAuthority ?? false)) return failed;

        if (KeepTrunk)
        {
            GD.Print($"CHECK leaving trunk {tree} lying for a persistence run (--treekeep)");
            return failed;
        }

        var logsBefore = CountLogs();
        var healthPerBlow = TreeProfiles.TrunkHealthOf(trunk.Placement.Height);
        // A point fifty metres off the trunk's midpoint, with damage enough for ten trunks, must
        // still be refused.
        var telescoped = trunk.PointAlong(0.5f) + Vector3.Right * 50f;
        Check("a cut from fifty metres away is refused", !(field?.ServerCutTrunk(tree, healthPerBlow * 10f, telescoped) ?? false));
        Check("and the trunk is still lying there", field?.FallenTrunk(tree) != null);

        // Each blow deals 24 damage, so a 100 hp trunk takes 5 blows.
        var blows = Mathf.CeilToInt(healthPerBlow / 24f);
        var made = 0;
        var cut = false;
        // The cap of 32 blows keeps a trunk that never gives from looping forever.
        while (made < 32 && !cut)
        {
            made++;
            cut = field.ServerCutTrunk(tree, 24f, trunk.PointAlong(0.5f));
        }

        GD.Print($"CHECK trunk is {healthPerBlow:0} hp — {made} axe blow(s), expected {blows}");
        Check("the log can be cut up", cut);
        Check("it takes as many blows as its health says", made == blows);
        Check("and the trunk is gone once it is cut up", field?.FallenTrunk(tree) == null);

        var logsAfter = CountLogs();
        GD.Print($"CHECK logs on the ground: {logsBefore} -> {logsAfter}, expected +{_expectedLogs}");
        // The count is compared exactly, so stray logs dropped by anything else at the same time
        // would fail this check.
        Check("cutting it up is what yields the wood", logsAfter - logsBefore == _expectedLogs);
        return failed;
    }

    /// <summary>
    /// The felling chain, driven through the server: a chop from out of reach is
    /// refused, blows from within reach bring the tree down, and every layer the
    /// felling touches is checked. Skipped on a peer that is not the authority.
    /// </summary>
    private static int Chop(
        Action<string, bool> check,
        WorldRuntime world,
        TreeColliders ring,
        PhysicsDirectSpaceState3D space,
        TreePlacement tree,
        Vector3 from)
    {
        var failed = 0;
        void Check(string what, bool ok)
        {
            check(what, ok);
            if (!ok) failed++;
        }

        var field = FellField.Current;
        if (field == null || !field.IsAuthority)
        {
            GD.Print("CHECK skipped the chop: this peer is not the authority");
            return failed;
        }

        var health = TreeProfiles.HealthOf(tree.Height);
        // The log count is fixed here from the standing height. Landing compares against it after
        // the trunk is cut up.
        _expectedLogs = TreeProfiles.LogsFrom(tree.Height);

        // Instance counts are taken before felling, so exactly one tree's removal can be measured.
        var impostorsBefore = world.Trees?.InstanceCount ?? 0;
        var impostorCardsBefore = world.Trees?.Impostors?.InstanceCount ?? 0;
        var logsBefore = CountLogs();

        // Out of melee range the server refuses, whatever it is aimed at.
        Check("a chop from fifty metres away is refused",
            !field.ServerChop(tree.Id, health * 10f, tree.Position + Vector3.Right * 50f));
        Check("and the tree is still standing", !field.IsFelled(tree.Id));

        // Then the real thing: blows from within reach until it comes down.
        var expected = Mathf.CeilToInt(health / 24f);
        var made = 0;
        var felled = false;
        while (made < 32 && !felled)
        {
            made++;
            felled = field.ServerChop(tree.Id, 24f, from);
        }

        GD.Print($"CHECK tree {tree.Id} is {tree.Height:0.0} m, {health:0} hp — {made} axe blow(s), expected {expected}");
        Check("the tree comes down", felled);
        if (felled)
        {
            _felledTree = tree.Id;
        }

        Check("it takes as many blows as its health says", made == expected);

        // Gone from the ordinary cover: the index no longer grows a tree there, the
        // felling field says so, and the ring no longer keeps it standing.
        Check("the felling field says it is felled", field.IsFelled(tree.Id));
        Check("the index no longer grows a tree there", !TreeIndex.At(world.Surface, tree.Id, 1f, out _, field.Ledger));
        Check("its trunk is no longer solid", ring.Find(tree.Id) == null);

        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = new SphereShape3D { Radius = 1f },
            Transform = new Transform3D(Basis.Identity, tree.Position + Vector3.Up * 1f),
            CollisionMask = TreeMask,
            CollideWithBodies = true,
        };
        var live = false;
        // Up to eight overlaps are read, and only this tree's trunk counts. A neighbour's trunk
        // within the sphere is ignored.
        foreach (var hit in space.IntersectShape(query, 8))
        {
            if (hit.TryGetValue("collider", out var obj) &&
                obj.AsGodotObject() is TreeTrunk trunk &&
                trunk.Id == tree.Id)
            {
                live = true;
            }
        }

        Check("its standing trunk is gone from the physics world", !live);

        // The rendering of it left both tiers, and only that one.
        var impostorsAfter = world.Trees?.InstanceCount ?? 0;
        Check("exactly one drawn tree disappeared", impostorsBefore - impostorsAfter == 1);
        if (world.Trees?.Impostors is { } cards)
        {
            Check("and its distant card with it", impostorCardsBefore - cards.InstanceCount == 1);
        }

        // Felling it yields no wood: that comes from cutting up the trunk.
        Check("felling it yields no wood on its own", CountLogs() == logsBefore);

        // The trunk stayed where it grew, facing the way it stood.
        var trunkNode = field.FallenTrunk(tree.Id);
        Check("a falling trunk stands where the tree did", trunkNode != null);
        if (trunkNode == null)
        {
            return failed;
        }

        Check("it starts where the tree stood", trunkNode.GlobalPosition.DistanceTo(tree.Position) < 0.1f);
        Check("and facing the way the tree faced",
            Mathf.Abs(Mathf.AngleDifference(trunkNode.GlobalRotation.Y, tree.Yaw)) < 0.001f);
        GD.Print($"CHECK trunk mass {trunkNode.Mass:0} kg for {tree.Height:0.0} m " +
                 $"x {TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale:0.00} m radius");
        // The bounds are loose: they catch a mass left at its default or scaled far wrong, not an
        // exact figure.
        Check("it weighs what a tree that size weighs", trunkNode.Mass > 100f && trunkNode.Mass < 3000f);
        Check("it is free to fall, not frozen", !trunkNode.Freeze);
        Check("and gravity applies to it", trunkNode.GravityScale > 0f);

        return failed;
    }

    private static int CountLogs()
    {
        // With no drop field, this counts zero logs.
        var total = 0;
        var drops = DropField.Current;
        if (drops != null)
        {
            foreach (var item in drops.Items)
            {
                if (item.Stack.ItemId == "wood_log") total += item.Stack.Count;
            }
        }

        return total;
    }

    /// <summary>
    /// The ring's tallest standing trunk that has not been felled, so the probes
    /// have something vertical to hit; any standing one when there is none.
    /// </summary>
    private static TreeTrunk FirstOf(TreeColliders ring)
    {
        TreeTrunk best = null;
        // Starting at zero means a tree of zero height is never picked by height. The fallback may
        // return a felled trunk, or null when the ring is empty.
        var highest = 0f;
        foreach (var t in ring.Standing)
        {
            if (FellField.Current is { } field && field.IsFelled(t.Placement.Id))
            {
                continue;
            }

            var h = t.Placement.Height;
            if (h > highest)
            {
                highest = h;
                best = t;
            }
        }

        return best ?? ring.Standing.FirstOrDefault();
    }
}
