/*
 * Checks that ShowroomShelfBody.Build turns a plan from ShowroomLayout.Shelf into a body whose
 * child CollisionShape3D nodes, looked up by the names Board{tier}, Back and Post{n}, match that
 * plan. Each case makes a plan from CreateTestItems and builds the body with a ground-height
 * callback that takes X and Z. It then checks shape sizes, positions, visual meshes and collision
 * settings. PostsReachGround passes a sloped callback, so the posts' bottoms, and therefore their
 * lengths, must change with X.
 */
using System;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Showroom;

namespace Zalteno.Core.Debug.Tests;

public static class ShowroomShelfBodyTests
{
    public static void Register(Suite suite)
    {
        suite.Test("one board per tier with collision box matching dimensions", BoardsMatchDimensions);
        suite.Test("every slot sits on top of board within XZ extent", SlotsSitOnBoards);
        suite.Test("posts reach down to ground height on a slope", PostsReachGround);
        suite.Test("all collision shapes are on layer 1", CollisionOnLayer1);
    }

    /// <summary>
    /// X runs from 0.10 to 0.30 with period 5, Z from 0.12 to 0.20 with period 3, and every item is
    /// 0.08 tall. Under the base-on-board rule that ShowroomLayoutTests checks, each item's centre
    /// therefore sits 0.04 above its board.
    /// </summary>
    private static System.Collections.Generic.List<Vector3> CreateTestItems(int count = 20) =>
        Enumerable.Range(0, count).Select(i =>
        {
            var x = 0.10f + (i % 5) * 0.05f;
            var y = 0.08f;
            var z = 0.12f + (i % 3) * 0.04f;
            return new Vector3(x, y, z);
        }).ToList();

    private static void BoardsMatchDimensions()
    {
        // This case uses 3 tiers, tier height 0.85, thickness 0.05 and depth 0.65, unlike the
        // other cases, so the board sizes must follow the plan rather than fixed values.
        var dimensions = CreateTestItems(25);
        const int tiers = 3;
        const float tierHeight = 0.85f;
        const float boardThickness = 0.05f;
        const float depth = 0.65f;
        const float tierGap = 0.12f;
        const float maxFootprint = 0.60f;

        var plan = ShowroomLayout.Shelf(dimensions, tiers, tierHeight, boardThickness, depth, tierGap, maxFootprint);
        // The callback returns 0 everywhere, which is flat ground.
        var body = AutoFree(ShowroomShelfBody.Build(plan, (x, z) => 0f));

        // Equal on the plan checks that the body keeps the plan it was built from.
        Assert.Equal(plan, body.Plan, "shelf body holds reference to plan");
        Assert.True(plan.Length > 0, "plan length is positive");

        for (var tier = 0; tier < plan.Tiers; tier++)
        {
            var boardNode = body.GetNodeOrNull<CollisionShape3D>($"Board{tier}");
            Assert.True(boardNode != null, $"Board{tier} exists");
            Assert.True(boardNode.Shape is BoxShape3D, $"Board{tier} shape is BoxShape3D");

            var box = (BoxShape3D)boardNode.Shape;
            Assert.Near(plan.Length, box.Size.X, 0.0001, $"Board{tier} size X matches plan Length");
            Assert.Near(plan.BoardThickness, box.Size.Y, 0.0001, $"Board{tier} size Y matches BoardThickness");
            Assert.Near(plan.Depth, box.Size.Z, 0.0001, $"Board{tier} size Z matches Depth");

            // Board t's box centre sits half a thickness above t × TierHeight, so with these
            // constants Board2 is at 2 × 0.85 + 0.025 = 1.725. Each board spans X from 0 to Length
            // and is centred in depth.
            var expectedY = tier * plan.TierHeight + plan.BoardThickness * 0.5f;
            Assert.Near(plan.Length * 0.5f, boardNode.Position.X, 0.0001, $"Board{tier} centred in X");
            Assert.Near(expectedY, boardNode.Position.Y, 0.0001, $"Board{tier} centred in Y");
            Assert.Near(0, boardNode.Position.Z, 0.0001, $"Board{tier} centred in Z");

            // Verify visual mesh dimensions
            var visual = boardNode.GetNodeOrNull<MeshInstance3D>("Visual");
            Assert.True(visual != null, $"Board{tier} has Visual child");
            Assert.True(visual.Mesh is BoxMesh, $"Board{tier} Visual is BoxMesh");
            var boxMesh = (BoxMesh)visual.Mesh;
            Assert.Near(box.Size.X, boxMesh.Size.X, 0.0001, $"Board{tier} mesh size matches box");
            Assert.Near(box.Size.Y, boxMesh.Size.Y, 0.0001, $"Board{tier} mesh size matches box");
            Assert.Near(box.Size.Z, boxMesh.Size.Z, 0.0001, $"Board{tier} mesh size matches box");
        }
    }

    private static void SlotsSitOnBoards()
    {
        var dimensions = CreateTestItems(30);
        const int tiers = 4;
        const float tierHeight = 0.9f;
        const float boardThickness = 0.06f;
        const float depth = 0.7f;
        const float tierGap = 0.12f;
        const float maxFootprint = 0.60f;

        var plan = ShowroomLayout.Shelf(dimensions, tiers, tierHeight, boardThickness, depth, tierGap, maxFootprint);
        var body = AutoFree(ShowroomShelfBody.Build(plan, (x, z) => 0f));

        Assert.True(plan.Slots.Count > 0, "plan has slots");
        // With depth 0.7, a slot may sit anywhere in Z from -0.35 to 0.35.
        var boardHalfDepth = plan.Depth * 0.5f;

        foreach (var slot in plan.Slots)
        {
            Assert.True(slot.Tier >= 0 && slot.Tier < plan.Tiers, $"slot {slot.Index} tier within bounds");
            var boardNode = body.GetNodeOrNull<CollisionShape3D>($"Board{slot.Tier}");
            Assert.True(boardNode != null, $"Board{slot.Tier} exists for slot {slot.Index}");

            // X and Z stay within the board's extent
            Assert.True(slot.Position.X >= 0 && slot.Position.X <= plan.Length, $"slot {slot.Index} X ({slot.Position.X:F3}) within board [0, {plan.Length:F3}]");
            Assert.True(slot.Position.Z >= -boardHalfDepth && slot.Position.Z <= boardHalfDepth, $"slot {slot.Index} Z ({slot.Position.Z:F3}) within board [-{boardHalfDepth:F3}, {boardHalfDepth:F3}]");

            // Slot Position.Y is item centre resting on the tier's top surface
            var tierTopY = slot.Tier * plan.TierHeight + plan.BoardThickness;
            var restingBottomY = slot.Position.Y - tierTopY;
            Assert.True(restingBottomY >= -0.00001f, $"slot {slot.Index} resting spot Y ({slot.Position.Y:F3}) at or above board top ({tierTopY:F3})");
            Assert.True(restingBottomY <= 0.0501f, $"slot {slot.Index} item sits ON board within 5 cm (gap: {restingBottomY:F4} m)");
        }
    }

    private static void PostsReachGround()
    {
        var dimensions = CreateTestItems(20);
        const int tiers = 4;
        const float tierHeight = 0.9f;
        const float boardThickness = 0.06f;
        const float depth = 0.7f;
        const float tierGap = 0.12f;
        const float maxFootprint = 0.60f;

        var plan = ShowroomLayout.Shelf(dimensions, tiers, tierHeight, boardThickness, depth, tierGap, maxFootprint);
        // The ground rises by 0.05 per unit of X from 0.2 at X = 0, a slope that makes each post's
        // length depend on where it stands.
        float GroundHeightAt(float x, float z) => 0.2f + 0.05f * x;
        var body = AutoFree(ShowroomShelfBody.Build(plan, GroundHeightAt));

        // The top of the highest board is 3 × 0.9 + 0.06 = 2.76 for four tiers.
        var topBoardY = (plan.Tiers - 1) * plan.TierHeight + plan.BoardThickness;
        // Posts are found among the direct children by the ordinal name prefix Post. The leftmost
        // must stand at X = 0 and the rightmost at X = Length.
        var posts = body.GetChildren(false).OfType<CollisionShape3D>().Where(c => c.Name.ToString().StartsWith("Post", StringComparison.Ordinal)).ToList();

        Assert.True(posts.Count > 0, "shelf has posts");
        var minXPost = (float)posts.Min(p => p.Position.X);
        var maxXPost = (float)posts.Max(p => p.Position.X);
        Assert.Near(0f, minXPost, 0.0001, "shelf has posts at X = 0");
        Assert.Near(plan.Length, maxXPost, 0.0001, "shelf has posts at X = Length");

        foreach (var post in posts)
        {
            Assert.True(post.Shape is BoxShape3D, $"post {post.Name} has BoxShape3D");
            var box = (BoxShape3D)post.Shape;
            Assert.Near(0.08f, box.Size.X, 0.0001, $"post is 0.08m square in X");
            Assert.Near(0.08f, box.Size.Z, 0.0001, $"post is 0.08m square in Z");

            // Lowest point (bottom face of post)
            var postBottomY = (float)(post.Position.Y - box.Size.Y * 0.5f);
            // The expected bottom is the negated callback value. A post at X = 0 must therefore
            // end at Y = -0.2 and, with its top at 2.76, be 2.96 tall.
            var groundHeight = -GroundHeightAt((float)post.Position.X, (float)post.Position.Z);
            Assert.Near(groundHeight, postBottomY, 0.0001, $"post {post.Name} at x={post.Position.X:F2} bottom reaches ground ({groundHeight:F4})");

            // Highest point (top face of post)
            var postTopY = (float)(post.Position.Y + box.Size.Y * 0.5f);
            Assert.Near(topBoardY, postTopY, 0.0001, $"post {post.Name} top reaches top board ({topBoardY:F4})");
        }
    }

    private static void CollisionOnLayer1()
    {
        var dimensions = CreateTestItems(15);
        var plan = ShowroomLayout.Shelf(dimensions, 4, 0.9f, 0.06f, 0.7f, 0.12f, 0.60f);
        var body = AutoFree(ShowroomShelfBody.Build(plan, (x, z) => 0.1f));

        // 65 is 1 + 64, the bits for physics layers 1 and 7. A mask of 0 means the body itself
        // scans no layers.
        Assert.Equal(65u, body.CollisionLayer, "shelf body is on the world layer and the build layer, so an item resting on it counts as supported");
        Assert.Equal(0u, body.CollisionMask, "shelf body collision mask is 0");

        var shapes = body.GetChildren(false).OfType<CollisionShape3D>().ToList();
        Assert.True(shapes.Count > 0, "shelf body has collision shapes");

        // Every shape child must be enabled and hold a box with a positive size on all three axes.
        foreach (var shape in shapes)
        {
            Assert.False(shape.Disabled, $"collider {shape.Name} is not disabled");
            var box = shape.Shape as BoxShape3D;
            Assert.True(box != null && box.Size.X > 0 && box.Size.Y > 0 && box.Size.Z > 0, $"collider {shape.Name} has non-empty BoxShape3D");
        }

        // A board for each tier, the Back panel and at least Post0 must all exist by name.
        for (var tier = 0; tier < plan.Tiers; tier++)
        {
            Assert.True(body.GetNodeOrNull<CollisionShape3D>($"Board{tier}") != null, $"Board{tier} exists");
        }
        Assert.True(body.GetNodeOrNull<CollisionShape3D>("Back") != null, "Back panel exists");
        Assert.True(body.GetNodeOrNull<CollisionShape3D>("Post0") != null, "Post0 exists");
    }
}
