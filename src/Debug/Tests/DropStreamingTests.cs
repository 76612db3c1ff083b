using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Bots;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Drop streaming and culling. A settled drop runs no physics scripts, its
/// buoyancy included, small drops are drawn only as far as they can be seen,
/// drops of one kind share materials, and protected stock stays out of the cap.
/// </summary>
public static class DropStreamingTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a settled drop runs no physics scripts, buoyancy included; an awakened one does again", SettledDropIsIdle);
        suite.Test("a drop settled before it enters the tree starts idle", PreSettledDropStartsIdle);
        suite.Test("draw range is 300x the largest side, 24 m to the stream-in radius", DrawRangeFollowsSize);
        suite.Test("a small drop's meshes carry its draw range; a large one's carry none", SmallDropMeshesAreRanged);
        suite.Test("two drops of one kind share their materials", DropsShareMaterials);
        suite.Test("stream-in radius is whole on foot and 60% by 30 m/s", StreamRadiusThinsWithSpeed);
        suite.Test("a cockpit screen view does not process until it is read", CockpitScreenStartsIdle);
        suite.Test("protected stock is never culled and does not count against the drop cap", ProtectedStockOutsideCap);
    }

    /// <summary>
    /// The first buoyant item that is not boxed — the suite asserts on what it
    /// does rather than hard-coding which item that is.
    /// </summary>
    private static ItemDefinition Buoyant()
    {
        // First throws if nothing qualifies, so the item database must hold at least one buoyant
        // item that is not boxed.
        return ItemDatabase.All.First(i => i.IsBuoyant && !DroppedItem.IsBoxed(i));
    }

    /// <summary>
    /// Settled, a drop is <see cref="DroppedItem.Simulating"/> false, and its
    /// buoyancy child does no physics processing. Awakened, both run again.
    /// Neither is frame-counted; the engine's switch is inspected.
    /// </summary>
    private static void SettledDropIsIdle()
    {
        Node host = SelfTest.Host;
        // With no scene host the test returns without asserting anything and still counts as
        // passed.
        if (host is null)
        {
            return;
        }

        ItemDefinition definition = Buoyant();
        DroppedItem drop = DroppedItem.Create(9101, new ItemStack(
            definition.Id, 1, condition: 1f, loaded: -1, mode: FireMode.Single, mods: null));
        host.AddChild(drop);
        try
        {
            Node buoyancy = drop.GetNodeOrNull("Buoyancy");
            SelfTest.Assert.True(buoyancy is not null, definition.Id + " is buoyant and has a Buoyancy child");
            SelfTest.Assert.True(drop.Simulating, "a drop in flight runs its physics scripts");
            SelfTest.Assert.True(buoyancy.IsPhysicsProcessing(), "and its buoyancy does");

            drop.SettleAt(new Vector3(0f, 5f, 0f), Vector3.Zero);
            SelfTest.Assert.False(drop.Simulating, "settled, it runs none");
            SelfTest.Assert.False(buoyancy.IsPhysicsProcessing(), "nor does its buoyancy");

            drop.Awaken();
            SelfTest.Assert.True(drop.Simulating, "awakened, it runs them again");
            SelfTest.Assert.True(buoyancy.IsPhysicsProcessing(), "buoyancy too");
        }
        finally
        {
            drop.QueueFree();
        }
    }

    /// <summary>
    /// A drop settled before it is ever added to the scene — the path a streamed
    /// drop takes — starts idle, although the engine switches processing on
    /// when a node enters the tree.
    /// </summary>
    private static void PreSettledDropStartsIdle()
    {
        Node host = SelfTest.Host;
        if (host is null)
        {
            return;
        }

        ItemDefinition definition = Buoyant();
        DroppedItem drop = DroppedItem.Create(9102, new ItemStack(
            definition.Id, 1, condition: 1f, loaded: -1, mode: FireMode.Single, mods: null));
        // The order is the point of this test. Settling before AddChild is the streamed path;
        // moving AddChild first would only repeat SettledDropIsIdle.
        drop.SettleAt(new Vector3(0f, 5f, 0f), Vector3.Zero);
        host.AddChild(drop);
        try
        {
            SelfTest.Assert.False(drop.Simulating, "the engine's own switch-on at ready is undone");
            SelfTest.Assert.False(drop.GetNode("Buoyancy").IsPhysicsProcessing(), "for the buoyancy too");
        }
        finally
        {
            drop.QueueFree();
        }
    }

    /// <summary>
    /// 300 x the largest side, clamped between 24 m and the 70 m stream-in
    /// radius: <see cref="DroppedItem.DrawRange"/>.
    /// </summary>
    private static void DrawRangeFollowsSize()
    {
        foreach (ItemDefinition definition in ItemDatabase.All)
        {
            Vector3 size = DroppedItem.BodySize(definition);
            float largest = Mathf.Max(size.X, Mathf.Max(size.Y, size.Z));
            // Worked numbers: a largest side of 0.05 m gives 15, raised to 24. A side of 0.16 m
            // gives 48. A side of 0.3 m gives 90, capped at 70.
            SelfTest.Assert.Near(Mathf.Clamp(largest * 300f, 24f, 70f), DroppedItem.DrawRange(definition),
                0.001f, $"{definition.Id} ({largest:0.00} m)");
        }

        ItemDefinition boxed = ItemDatabase.All.First(i => DroppedItem.IsBoxed(i));
        // A range of 48 m puts the boxed item's largest side at 0.16 m.
        SelfTest.Assert.Near(48f, DroppedItem.DrawRange(boxed), 0.01f, "a box of rounds is drawn to 48 m");
        // Both sides of 70 m are asserted so that the next test can find both a small item and a
        // large one.
        SelfTest.Assert.True(ItemDatabase.All.Any(i => DroppedItem.DrawRange(i) >= 70f), "some items keep the whole range");
        SelfTest.Assert.True(ItemDatabase.All.Any(i => DroppedItem.DrawRange(i) < 70f), "and some do not");
    }

    /// <summary>
    /// Every mesh a small drop draws ends at its own <see cref="DroppedItem.DrawRange"/>;
    /// a drop that keeps the whole range carries no end of its own and stops at the
    /// renderer's cull alone.
    /// </summary>
    private static void SmallDropMeshesAreRanged()
    {
        ItemDefinition small = ItemDatabase.All.First(i => DroppedItem.DrawRange(i) < 70f);
        ItemDefinition large = ItemDatabase.All.First(i => DroppedItem.DrawRange(i) >= 70f);

        DroppedItem onTheGround = SelfTest.AutoFree(DroppedItem.Create(9103, new ItemStack(
            small.Id, 1, condition: 1f, loaded: -1, mode: FireMode.Single, mods: null)));
        DroppedItem inAir = SelfTest.AutoFree(DroppedItem.Create(9104, new ItemStack(
            large.Id, 1, condition: 1f, loaded: -1, mode: FireMode.Single, mods: null)));

        List<GeometryInstance3D> drawn = new();
        // With owned: false the search also returns nodes that have no owner set, such as meshes
        // built in code; with true those would be skipped.
        drawn.AddRange(onTheGround.FindChildren("*", nameof(GeometryInstance3D), recursive: true, owned: false)
            .Cast<GeometryInstance3D>());
        GeometryInstance3D[] meshes = drawn.ToArray();
        List<GeometryInstance3D> held = new();
        held.AddRange(inAir.FindChildren("*", nameof(GeometryInstance3D), recursive: true, owned: false)
            .Cast<GeometryInstance3D>());
        GeometryInstance3D[] heldMeshes = held.ToArray();
        // Without this check, an empty array would let the loops below pass without asserting
        // anything.
        SelfTest.Assert.True(meshes.Length != 0 && heldMeshes.Length != 0, "both drops have something to draw");

        foreach (GeometryInstance3D mesh in meshes)
        {
            SelfTest.Assert.Near(DroppedItem.DrawRange(small), mesh.VisibilityRangeEnd, 0.001f,
                $"{small.Id}: {mesh.Name} ends at its draw range");
        }

        foreach (GeometryInstance3D mesh in heldMeshes)
        {
            // In Godot a VisibilityRangeEnd of 0 means there is no end distance.
            SelfTest.Assert.Equal(0f, mesh.VisibilityRangeEnd,
                $"{large.Id}: {mesh.Name} has no range of its own");
        }
    }

    /// <summary>
    /// A thousand-odd drops must not mean a thousand-odd materials: two drops of
    /// one kind share theirs.
    /// </summary>
    private static void DropsShareMaterials()
    {
        ItemDefinition boxed = ItemDatabase.All.First(i => DroppedItem.IsBoxed(i));
        DroppedItem first = SelfTest.AutoFree(DroppedItem.Create(9105, new ItemStack(
            boxed.Id, 1, condition: 1f, loaded: -1, mode: FireMode.Single, mods: null)));
        // The stack counts differ (1 and 5), and the materials must still be shared.
        DroppedItem second = SelfTest.AutoFree(DroppedItem.Create(9106, new ItemStack(
            boxed.Id, 5, condition: 1f, loaded: -1, mode: FireMode.Single, mods: null)));

        SelfTest.Assert.True(Material(first, "Box") is not null, "the box has a material");
        // ReferenceEquals requires the same instance; two equal but separate materials fail.
        SelfTest.Assert.True(ReferenceEquals(Material(first, "Box"), Material(second, "Box")),
            "two boxes share one cardboard");
        SelfTest.Assert.True(ReferenceEquals(Material(first, "Rounds"), Material(second, "Rounds")),
            "and one brass");
    }

    /// <summary>
    /// The whole 70 m stream-in radius standing and running at 8 m/s, 60% of it
    /// from 30 m/s on, and never growing with speed.
    /// </summary>
    private static void StreamRadiusThinsWithSpeed()
    {
        SelfTest.Assert.Equal(70f, DropField.StreamInRadiusAt(0f), "standing");
        SelfTest.Assert.Equal(70f, DropField.StreamInRadiusAt(8f), "running");
        // 42 is 60% of 70.
        SelfTest.Assert.Near(42f, DropField.StreamInRadiusAt(30f), 0.01f, "30 m/s");
        SelfTest.Assert.Near(42f, DropField.StreamInRadiusAt(80f), 0.01f, "and no less beyond");

        // Starting at MaxValue lets the first sample pass. After that, each radius must be no
        // larger than the one before it.
        float previous = float.MaxValue;
        for (float speed = 0f; speed <= 40f; speed += 1f)
        {
            float radius = DropField.StreamInRadiusAt(speed);
            SelfTest.Assert.True(radius <= previous, $"never grows with speed ({speed} m/s)");
            previous = radius;
        }
    }

    /// <summary>
    /// <c>CockpitScreenView</c> redraws on its own, which is right only while
    /// someone reads it: added to the tree with nobody at the wheel, it does not
    /// process.
    /// </summary>
    private static void CockpitScreenStartsIdle()
    {
        Node host = SelfTest.Host;
        if (host is null)
        {
            return;
        }

        // A null Vehicle means nobody is at the wheel, which is the state under test.
        CockpitScreenView view = new()
        {
            Vehicle = null,
            ScreenRole = CockpitScreenView.Role.Flight,
        };
        host.AddChild(view);
        try
        {
            SelfTest.Assert.False(view.IsProcessing(), "nobody is reading it yet, so it does not redraw every frame");
        }
        finally
        {
            view.QueueFree();
        }
    }

    /// <summary>
    /// Records inside a protected area are never culled and do not count against
    /// the drop cap: with one free slot among the loose drops nothing goes, at the
    /// cap exactly one loose drop goes and never a protected one. A record of a
    /// kind is found anywhere in the protected area, not only near a given spot.
    /// </summary>
    private static void ProtectedStockOutsideCap()
    {
        DropField drops = SelfTest.AutoFree(new DropField { Session = null, AuthorityForTests = true });
        // Aabb takes a corner and a size, so the area spans 1000 to 1020 in x and z and -5 to 5 in
        // y. The rails at (1005, 0, 1005) lie inside it.
        Aabb railsInTheBase = new(new Vector3(1000f, -5f, 1000f), new Vector3(20f, 10f, 20f));
        drops.ProtectedAreas = new[] { railsInTheBase };
        List<int> rails = new();
        // This seeds 360 protected records, then 399 loose ones along the x axis. The messages put
        // the loose cap at 400, so one slot is still free.
        for (int i = 0; i < 360; i++)
        {
            rails.Add(drops.SeedRecordForTests("wood_log", 1,
                new Vector3(1005f, 0f, 1005f)));
        }
        for (int i = 0; i < 399; i++)
        {
            drops.SeedRecordForTests("wood_log", 1, new Vector3(i, 0f, 0f));
        }

        // The total is 759 records: 360 protected plus 399 loose.
        int before = drops.TotalCount;
        drops.CullOldest();
        SelfTest.Assert.Equal(before, drops.TotalCount,
            "one free slot left among the loose drops: nothing culled, however much stock there is");

        // The 400th loose record reaches the cap, and one cull brings the total back to 759.
        drops.SeedRecordForTests("wood_log", 1, new Vector3(-50f, 0f, 0f));
        drops.CullOldest();
        SelfTest.Assert.Equal(before, drops.TotalCount,
            "at the cap, exactly one loose drop goes");
        SelfTest.Assert.True(rails.All(id => drops.RecordCountForTests(id) == 1), "and never a protected one");

        int post = drops.SeedRecordForTests("wood_post_4m", 1,
            new Vector3(1018f, 0f, 1002f));
        // (1018, 0, 1002) lies inside the area, so a search over the whole area finds the post.
        SelfTest.Assert.True(drops.RefreshRecordIn("wood_post_4m", railsInTheBase, 0d),
            "a toppled post anywhere in the grid is present");
        // From (1015, 2, 1005) the post is about 4.7 m away, far outside the 0.45 m radius.
        SelfTest.Assert.False(drops.RefreshRecordNear("wood_post_4m",
            new Vector3(1015f, 2f, 1005f), 0.45f, 0d),
            "though it is far from its slot");
        SelfTest.Assert.False(drops.RefreshRecordIn("wood_wall", railsInTheBase, 0d),
            "a kind with none in the grid is missing");

        // This leaves the field with no post and no protected areas for whatever runs after.
        drops.ServerRemove(post);
        drops.ProtectedAreas = System.Array.Empty<Aabb>();
    }

    // ---- helpers ----

    /// <summary>
    /// The material override of the named mesh under a drop, or null.
    /// </summary>
    internal static Material Material(DroppedItem drop, string name)
        => (drop.FindChild(name, recursive: true, owned: false) as GeometryInstance3D)?.MaterialOverride;
}
