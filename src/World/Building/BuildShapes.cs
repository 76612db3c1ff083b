using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Turns one <see cref="BuildKind"/> into the meshes and collision boxes that make it up.
/// </summary>
public static class BuildShapes
{
    /// <summary>The thickness of a roof slab.</summary>
    private const float RoofSkin = 0.12f;
    private const int StairSteps = 8;
    /// <summary>The widest and tallest a doorway's opening gets.</summary>
    private const float DoorWidth = 1.0f;
    private const float DoorHeight = 1.9f;
    private const int PalisadeStakes = 7;
    /// <summary>The tallest a stake's point gets.</summary>
    private const float PalisadePoint = 0.35f;

    /// <summary>
    /// The climb per step once a flight is taller than a storey; see StepsFor.
    /// </summary>
    public const float HouseRise = 0.18f;
    /// <summary>How many treads a doorstep has.</summary>
    public const int DoorstepTreads = 10;

    /// <summary>
    /// Builds the meshes under <paramref name="into"/> and the collision boxes under <paramref name="solid"/>.
    /// </summary>
    public static void Build(Node3D into, BuildKind kind, Vector3 size, Material material, Node3D solid)
    {
        Shape(new Body(into, solid, material), kind, size);
    }

    /// <summary>
    /// Its collision boxes alone, moved by <paramref name="at"/>.
    /// </summary>
    public static void Colliders(Node3D solid, BuildKind kind, Vector3 size, Transform3D at)
    {
        // The placement moves only the hulls. With no mesh parent, only collision shapes are
        // added.
        Shape(new Body(null, solid, null, at), kind, size);
    }

    /// <summary>
    /// Its collision boxes as sizes and local transforms.
    /// </summary>
    public static void Boxes(BuildKind kind, Vector3 size, List<(Vector3 World, Transform3D Local)> into)
    {
        // Each recorded box keeps its unclamped size and its piece-local transform. Clamping and
        // placement apply only to the collision shapes added under a solid.
        Shape(new Body(null, null, null, null, into), kind, size);
    }

    private static void Shape(in Body body, BuildKind kind, Vector3 size)
    {
        switch (kind)
        {
            case BuildKind.Roof:
            case BuildKind.RoofRidge:
                Roof(body, size);
                break;
            case BuildKind.RoofSlope:
            case BuildKind.RoofOverhang:
                RoofSlope(body, size);
                break;
            case BuildKind.RoofOCorner:
                RoofOCorner(body, size);
                break;
            case BuildKind.RoofICorner:
                RoofICorner(body, size);
                break;
            case BuildKind.RoofFlat:
                body.Box(size, new Vector3(0.0f, size.Y * 0.5f, 0.0f));
                break;
            case BuildKind.RoofCrest:
                RoofCrest(body, size);
                break;
            case BuildKind.WallAngle:
                WallAngle(body, size);
                break;
            case BuildKind.BeamAngle:
                BeamAngle(body, size);
                break;
            case BuildKind.CrossBrace:
                CrossBrace(body, size);
                break;
            case BuildKind.Railing:
                Railing(body, size);
                break;
            case BuildKind.GateFrame:
                GateFrame(body, size);
                break;
            case BuildKind.Arch:
                Arch(body, size);
                break;
            case BuildKind.Stairs:
                Stairs(body, size);
                break;
            case BuildKind.Doorway:
                Doorway(body, size);
                break;
            case BuildKind.Palisade:
                Palisade(body, size);
                break;
            case BuildKind.Window:
            case BuildKind.WideWindow:
                Window(body, size, GlazingOf(kind, size));
                break;
            case BuildKind.Balcony:
                Balcony(body, size);
                break;
            case BuildKind.Gable:
                Gable(body, size);
                break;
            case BuildKind.Steps:
                Steps(body, size);
                break;
            case BuildKind.Door:
            // These add no meshes or boxes here. Without this case they would fall to the default
            // solid block. Their leaves come from Leaf and GateLeaf.
            case BuildKind.DoubleGate:
                break;
            default:
                // Any other kind becomes one solid block standing on y = 0.
                body.Box(size, new Vector3(0.0f, size.Y * 0.5f, 0.0f));
                break;
        }
    }

    /// <summary>
    /// The two sides of a gable, two thin boxes meeting at the ridge. <i>Size.Z</i> is the span across the ridge.
    /// </summary>
    private static void Roof(in Body body, Vector3 size)
    {
        // Sizes below 0.05 are raised so the slab length and pitch stay defined. For Z = 4 and Y =
        // 1.5: half = 2, length = 2.5, and pitch is about 36.9°.
        float half = (float)Mathf.Max(0.05f, size.Z * 0.5f);
        float rise = (float)Mathf.Max(0.05f, size.Y);
        float length = Mathf.Sqrt(half * half + rise * rise);
        float pitch = Mathf.Atan2(rise, half);

        // The -Z slab gets -pitch and the +Z slab gets +pitch, so each one's inner end rises to
        // meet the other at the ridge above z = 0.
        body.Box(new Vector3(size.X, RoofSkin, length), new Vector3(0.0f, rise * 0.5f, -half * 0.5f), -pitch);
        body.Box(new Vector3(size.X, RoofSkin, length), new Vector3(0.0f, rise * 0.5f, half * 0.5f), pitch);
    }

    /// <summary>
    /// One side only - a single slab pitched from its rise over its run.
    /// </summary>
    private static void RoofSlope(in Body body, Vector3 size)
    {
        float run = (float)Mathf.Max(0.05f, size.Z);
        float rise = (float)Mathf.Max(0.05f, size.Y);
        float length = Mathf.Sqrt(run * run + rise * rise);
        float pitch = Mathf.Atan2(rise, run);

        // With -pitch the slab is low at -Z and high at +Z.
        body.Box(new Vector3(size.X, RoofSkin, length), new Vector3(0.0f, rise * 0.5f, 0.0f), -pitch);
    }

    /// <summary>
    /// An outer corner: three slabs stacked one above the other, each smaller than the one below.
    /// </summary>
    private static void RoofOCorner(in Body body, Vector3 size)
    {
        const int Slabs = 3;
        float width = (float)size.X;
        float depth = (float)size.Z;
        float stackHeight = (float)size.Y / Slabs;

        for (int i = 0; i < Slabs; i++)
        {
            // ring is 1, 2/3 and 1/3. Positive offsets push every smaller slab towards the +X,+Z
            // corner. For width 3, the slabs are 3, 2 and 1 wide, offset by 0, 0.5 and 1.
            float ring = 1f - i / (float)Slabs;
            float stackWidth = width * ring;
            float stackDepth = depth * ring;
            float offsetX = (width - stackWidth) * 0.5f;
            float offsetZ = (depth - stackDepth) * 0.5f;
            float yaw = stackHeight * i + 0.06f;

            body.Box(new Vector3(stackWidth, RoofSkin, stackDepth), new Vector3(offsetX, yaw, offsetZ));
        }
    }

    /// <summary>
    /// An inner corner: two slopes set at right angles to each other, and a cap tile where they meet.
    /// </summary>
    private static void RoofICorner(in Body body, Vector3 size)
    {
        float width = Mathf.Max(0.05f, (float)size.X);
        float rise = Mathf.Max(0.05f, (float)size.Y);
        float depth = Mathf.Max(0.05f, (float)size.Z);
        float halfSlopeX = (float)Math.Sqrt(depth * depth + rise * rise);
        float pitchX = Mathf.Atan2(rise, depth);

        // This slab spans from -0.5 to +0.05 of the width, so it overlaps the middle slightly.
        body.Box(new Vector3(width * 0.55f, RoofSkin, halfSlopeX),
            new Vector3(-width * 0.225f, rise * 0.5f, 0.0f), -pitchX);

        float halfSlopeZ = (float)Math.Sqrt(width * width + rise * rise);
        float pitchZ = Mathf.Atan2(rise, width);

        // Rotating about +Z lifts the +X end, so this slope climbs along X where the first one
        // climbs along Z.
        body.BoxOriented(new Vector3(halfSlopeZ, RoofSkin, depth * 0.55f),
            new Vector3(0.0f, rise * 0.5f, -depth * 0.225f), new Basis(Vector3.Back, pitchZ));

        // The cap fills the +X,+Z quarter, 0.06 below the rise.
        body.Box(new Vector3(width * 0.5f, RoofSkin, depth * 0.5f),
            new Vector3(width * 0.25f, rise - 0.06f, depth * 0.25f));
    }

    /// <summary>
    /// A raised block along the middle of the piece, a little more than half its length and half its height.
    /// </summary>
    private static void RoofCrest(in Body body, Vector3 size)
    {
        float width = (float)size.X;
        float height = (float)size.Y;
        float depth = (float)size.Z;

        body.Box(new Vector3(width * 0.55f, height * 0.5f, depth), new Vector3(0.0f, height * 0.65f, 0.0f));
    }

    /// <summary>A wall cut at an angle, built as four boxes that narrow towards the top.</summary>
    private static void WallAngle(in Body body, Vector3 size)
    {
        const int Steps = 4;
        float stepHeight = (float)size.Y / Steps;

        for (int i = 0; i < Steps; i++)
        {
            // Widths are 0.875, 0.625, 0.375 and 0.125 of X. The offset keeps every box flush with
            // the +X edge, so the wall slopes down towards -X.
            float width = (float)(size.X * (1f - (i + 0.5f) / Steps));
            float offsetX = (float)((size.X - width) * 0.5);

            body.Box(new Vector3(width, stepHeight, size.Z), new Vector3(offsetX, stepHeight * (i + 0.5f), 0.0f));
        }
    }

    /// <summary>
    /// A single beam pitched from its rise over its depth.
    /// </summary>
    private static void BeamAngle(in Body body, Vector3 size)
    {
        float depth = Mathf.Max(0.05f, (float)size.Z);
        float rise = Mathf.Max(0.05f, (float)size.Y);
        // The beam has a square cross-section and is never thinner than 0.08.
        float girder = Mathf.Max(0.08f, (float)size.X);
        float length = Mathf.Sqrt(depth * depth + rise * rise);
        float pitch = Mathf.Atan2(rise, depth);

        body.Box(new Vector3(girder, girder, length), new Vector3(0.0f, rise * 0.5f, 0.0f), -pitch);
    }

    /// <summary>
    /// Two diagonals and two straight pieces - the top rail and a bottom one. X is width, Y is height, Z is thickness.
    /// </summary>
    private static void CrossBrace(in Body body, Vector3 size)
    {
        float width = (float)size.X;
        float height = (float)size.Y;
        float thickness = (float)size.Z;
        float rail = 0.14f;
        float span = Mathf.Sqrt(width * width + height * height);
        float pitch = Mathf.Atan2(height, width);

        // The diagonals are 0.85 of the thickness, so they sit inside the rails' depth.
        body.BoxOriented(new Vector3(span, rail, thickness * 0.85f),
            new Vector3(0.0f, height * 0.5f, 0.0f), new Basis(Vector3.Back, pitch));
        body.BoxOriented(new Vector3(span, rail, thickness * 0.85f),
            new Vector3(0.0f, height * 0.5f, 0.0f), new Basis(Vector3.Back, -pitch));

        body.Box(new Vector3(width, rail, thickness), new Vector3(0.0f, rail * 0.5f, 0.0f));
        body.Box(new Vector3(width, rail, thickness), new Vector3(0.0f, height - rail * 0.5f, 0.0f));
    }

    /// <summary>
    /// A top rail and a bottom rail between two posts, so a piece of it at a deck's edge reads as a handrail
    /// instead of a thin wall.
    /// </summary>
    private static void Railing(in Body body, Vector3 size)
    {
        float width = (float)size.X;
        float height = (float)size.Y;
        float thickness = (float)size.Z;
        float rail = 0.1f;

        body.Box(new Vector3(width, rail, thickness), new Vector3(0.0f, height - rail * 0.5f, 0.0f));
        // The bottom rail is 0.8 of the thickness, set back within the posts.
        body.Box(new Vector3(width, rail, thickness * 0.8f), new Vector3(0.0f, rail * 0.5f, 0.0f));
        // The posts sit flush with the ±X edges, with the rails running between them.
        body.Box(new Vector3(rail, height, thickness), new Vector3(-(width - rail) * 0.5f, height * 0.5f, 0.0f));
        body.Box(new Vector3(rail, height, thickness), new Vector3((width - rail) * 0.5f, height * 0.5f, 0.0f));
    }

    /// <summary>
    /// The opening under a gate frame - wider than a door's but not so wide it stops reading as a wall with a hole in
    /// it.
    /// </summary>
    public static Vector2 GateOpening(Vector3 size)
    {
        return new Vector2(Mathf.Min(3.0f, size.X * 0.78f), Mathf.Min(2.6f, size.Y * 0.88f));
    }

    /// <summary>
    /// Half of the gate itself - a leaf is half an opening wide, hinged at the opening's outer edge on its side.
    /// </summary>
    public static (Vector3 Size, Vector3 Hinge) GateLeaf(Vector3 size, bool left)
    {
        Vector2 opening = GateOpening(size);
        // Each leaf is 0.03 narrower than half the opening and 0.04 shorter, so a closed pair
        // leaves a little play. For size (4, 3, 0.2) the opening is (3.0, 2.6) and each leaf is
        // (1.47, 2.56, 0.11).
        Vector3 leaf = new Vector3(opening.X * 0.5f - 0.03f, opening.Y - 0.04f, Mathf.Min(0.12f, size.Z * 0.55f));
        float side = (float)(left ? -opening.X * 0.5f : opening.X * 0.5f);

        return (leaf, new Vector3(side, 0.0f, 0.0f));
    }

    /// <summary>A gate leaf's transform swung by <paramref name="angle"/> radians - around the gate's own Y axis, about its outer edge.</summary>
    public static Transform3D GateLeafTransform(Vector3 size, float angle, bool left)
    {
        var (leaf, hinge) = GateLeaf(size, left);
        // The angle is mirrored per side so a positive angle swings both leaves towards -Z. With a
        // = 90°, the left leaf's free edge goes from +X to -Z around its hinge, and the right
        // leaf's goes from -X to -Z.
        float turn = left ? angle : -angle;
        Basis swing = new Basis(Vector3.Up, turn);
        float outward = left ? 1.0f : -1.0f;
        Vector3 pivot = new Vector3(outward * leaf.X * 0.5f, leaf.Y * 0.5f, 0.0f);

        // The pivot runs from the hinge to the leaf's centre, and it is rotated with the leaf.
        // That keeps the outer edge fixed on the hinge while the centre swings around it. At angle
        // 0 the leaf sits flat in the opening with its bottom on y = 0.
        return new Transform3D(swing, hinge + swing * pivot);
    }

    /// <summary>
    /// The frame of a gate, with nothing to shut - two posts and a lintel around the opening the leaves swing in.
    /// </summary>
    private static void GateFrame(in Body body, Vector3 size)
    {
        Vector2 opening = GateOpening(size);
        float width = (float)opening.X;
        float height = (float)opening.Y;
        // The jambs fill exactly the width left either side of the opening. The lintel fills from
        // the opening's top to the full height.
        float jamb = (float)((size.X - width) * 0.5);

        body.Box(new Vector3(jamb, size.Y, size.Z), new Vector3(-(size.X - jamb) * 0.5f, size.Y * 0.5f, 0.0f));
        body.Box(new Vector3(jamb, size.Y, size.Z), new Vector3((size.X - jamb) * 0.5f, size.Y * 0.5f, 0.0f));
        body.Box(new Vector3(width, size.Y - height, size.Z),
            new Vector3(0.0f, (size.Y + height) * 0.5f, 0.0f));
    }

    /// <summary>
    /// Two posts and a lintel, with a small block in each upper corner, so something can pass through it.
    /// </summary>
    private static void Arch(in Body body, Vector3 size)
    {
        float width = (float)size.X;
        float height = (float)size.Y;
        float depth = (float)size.Z;
        float jamb = Mathf.Min(0.32f, width * 0.22f);
        // The lintel is 0.12 of the height, capped at 0.15. For width 2 and height 2.5: jamb 0.32,
        // lintel 0.15, inner width 1.36, and each cap 0.22.
        float lintel = Mathf.Min(0.15f, height * 0.12f);

        body.Box(new Vector3(jamb, height, depth),
            new Vector3(-(width - jamb) * 0.5f, height * 0.5f, 0.0f));
        body.Box(new Vector3(jamb, height, depth),
            new Vector3((width - jamb) * 0.5f, height * 0.5f, 0.0f));
        body.Box(new Vector3(width - 2.0f * jamb, lintel, depth),
            new Vector3(0.0f, height - lintel * 0.5f, 0.0f));

        float cap = Mathf.Min(0.22f, (width - 2.0f * jamb) * 0.18f);

        foreach (float side in new[] { -1.0f, 1.0f })
        {
            body.Box(new Vector3(cap, cap, depth),
                new Vector3(side * ((width - 2.0f * jamb) * 0.5f - cap * 0.5f), height - lintel - cap * 0.5f, 0.0f));
        }
    }

    /// <summary>
    /// A flight of steps - it rises in <i>Size.Y</i> and runs along <i>Size.Z</i>, so the lowest step is nearest -Z.
    /// Each step is one box from the ground up to its tread.
    /// </summary>
    private static void Stairs(in Body body, Vector3 size)
    {
        int steps = StepsFor(size);
        float run = (float)(size.Z / steps);
        float rise = (float)(size.Y / steps);

        for (int i = 0; i < steps; i++)
        {
            // Each step is solid from the ground up to rise × (i + 1), so the box nearest +Z
            // reaches the full height.
            float top = rise * (i + 1);

            body.Box(new Vector3(size.X, top, run),
                new Vector3(0.0f, top * 0.5f, -size.Z * 0.5f + run * (i + 0.5f)));
        }
    }

    /// <summary><see cref="StairSteps"/> steps, or one per <see cref="HouseRise"/> of climb once the flight is taller than a storey.</summary>
    public static int StepsFor(Vector3 size)
    {
        // Flights up to 2.05 tall always get StairSteps. A taller one gets one step per HouseRise,
        // and never fewer than StairSteps. For example, Y = 3.0 gives round(3.0 / 0.18 = 16.67) =
        // 17 steps, and Y = 2.0 gives 8.
        return size.Y > 2.05f ? Mathf.Max(StairSteps, Mathf.RoundToInt(size.Y / HouseRise)) : StairSteps;
    }

    /// <summary>
    /// The opening under a doorway's lintel, no wider than <see cref="DoorWidth"/> and no taller than <see cref="DoorHeight"/>.
    /// </summary>
    public static Vector2 Opening(Vector3 size)
    {
        return new Vector2(Mathf.Min(DoorWidth, size.X * 0.7f), Mathf.Min(DoorHeight, size.Y * 0.95f));
    }

    /// <summary>
    /// The door itself - nearly the size of the opening, hinged at its left edge.
    /// </summary>
    public static (Vector3 Size, Vector3 Hinge) Leaf(Vector3 size)
    {
        Vector2 opening = Opening(size);
        Vector3 leaf = new Vector3(opening.X - 0.04f, opening.Y - 0.04f, Mathf.Min(0.10f, size.Z * 0.6f));

        return (leaf, new Vector3(-leaf.X * 0.5f, 0.0f, 0.0f));
    }

    /// <summary>A door leaf's transform at <paramref name="angle"/> radians - around the doorway's own Y axis, about its hinged edge.</summary>
    public static Transform3D LeafTransform(Vector3 size, float angle)
    {
        var (leaf, hinge) = Leaf(size);
        Basis swing = new Basis(Vector3.Up, angle);
        Vector3 pivot = new Vector3(leaf.X * 0.5f, leaf.Y * 0.5f, 0.0f);

        // The hinge is at -leaf.X/2 and the pivot adds +leaf.X/2, so at angle 0 the leaf is
        // centred in the doorway. A positive angle swings its free edge towards -Z about the left
        // edge.
        return new Transform3D(swing, hinge + swing * pivot);
    }

    /// <summary>The opening of a window from the size of the piece holding one.</summary>
    public static (float Width, float Sill, float Height) WindowOpening(Vector3 size)
    {
        float width = (float)Mathf.Min(0.9f, size.X * 0.6f);
        float sill = (float)Mathf.Min(0.85f, size.Y * 0.45f);
        // 0.15 is kept above the opening for the header. For size (1.5, 2.4): width 0.9, sill
        // 0.85, height 0.9, top 1.75.
        float height = (float)Mathf.Min(0.9f, size.Y - sill - 0.15f);

        return (width, sill, height);
    }

    /// <summary>A wider window, most of the piece's width, mostly glass above a low sill.</summary>
    public static (float Width, float Sill, float Height) WideWindowOpening(Vector3 size)
    {
        float sill = (float)Mathf.Min(0.8f, size.Y * 0.4f);

        return ((float)(size.X * 0.8f), sill, (float)Mathf.Min(1.15f, size.Y - sill - 0.08f));
    }

    public static (float Width, float Sill, float Height) GlazingOf(BuildKind kind, Vector3 size)
    {
        return kind == BuildKind.WideWindow ? WideWindowOpening(size) : WindowOpening(size);
    }

    private static void Window(in Body body, Vector3 size, (float Width, float Sill, float Height) window)
    {
        float width = window.Width;
        float height = window.Height;
        float sill = window.Sill;
        float jamb = (float)((size.X - width) * 0.5);
        float top = sill + height;

        // The sill and header span the full width, so the jambs only need to cover the opening's
        // height.
        body.Box(new Vector3(size.X, sill, size.Z), new Vector3(0.0f, sill * 0.5f, 0.0f));
        body.Box(new Vector3(size.X, size.Y - top, size.Z), new Vector3(0.0f, (size.Y + top) * 0.5f, 0.0f));
        body.Box(new Vector3(jamb, height, size.Z), new Vector3(-(size.X - jamb) * 0.5f, sill + height * 0.5f, 0.0f));
        body.Box(new Vector3(jamb, height, size.Z), new Vector3((size.X - jamb) * 0.5f, sill + height * 0.5f, 0.0f));
    }

    /// <summary>
    /// A floor with a wall along its back and a rail down each side.
    /// </summary>
    private static void Balcony(in Body body, Vector3 size)
    {
        const float FloorThickness = 0.15f;
        const float RailThickness = 0.1f;

        body.Box(new Vector3(size.X, FloorThickness, size.Z), new Vector3(0.0f, FloorThickness * 0.5f, 0.0f));
        // The back wall sits at +Z. The side rails are one rail thickness shorter and shifted
        // towards -Z, so they end at its inner face without overlapping.
        body.Box(new Vector3(size.X, size.Y, RailThickness), new Vector3(0.0f, size.Y * 0.5f, (size.Z - RailThickness) * 0.5f));

        foreach (float side in new[] { -1.0f, 1.0f })
        {
            body.Box(new Vector3(RailThickness, size.Y, size.Z - RailThickness),
                new Vector3(side * (size.X - RailThickness) * 0.5f, size.Y * 0.5f, -RailThickness * 0.5f));
        }
    }

    /// <summary>A gable end: four boxes stacked and narrowing towards the top.</summary>
    private static void Gable(in Body body, Vector3 size)
    {
        const int Steps = 4;
        float stepHeight = (float)size.Y / Steps;

        for (int i = 0; i < Steps; i++)
        {
            // The widths match WallAngle's, but each box is centred, so both sides step in evenly.
            float width = (float)(size.X * (1f - (i + 0.5f) / Steps));

            body.Box(new Vector3(width, stepHeight, size.Z), new Vector3(0.0f, stepHeight * (i + 0.5f), 0.0f));
        }
    }

    /// <summary>A doorstep - <see cref="DoorstepTreads"/> treads stepping down from the full height at -Z towards +Z.</summary>
    private static void Steps(in Body body, Vector3 size)
    {
        const int Steps = DoorstepTreads;
        float run = (float)(size.Z / Steps);
        float rise = (float)(size.Y / Steps);

        for (int i = 0; i < Steps; i++)
        {
            // Step 0 at -Z stands the full height. Each step towards +Z is one rise lower, and the
            // last is one rise tall.
            float top = (float)(size.Y - rise * i);

            body.Box(new Vector3(size.X, top, run), new Vector3(0.0f, top * 0.5f, -size.Z * 0.5f + run * (i + 0.5f)));
        }
    }

    private static void Doorway(in Body body, Vector3 size)
    {
        Vector2 opening = Opening(size);
        float width = (float)opening.X;
        float height = (float)opening.Y;
        float jamb = (float)((size.X - width) * 0.5);

        body.Box(new Vector3(jamb, size.Y, size.Z), new Vector3(-(size.X - jamb) * 0.5f, size.Y * 0.5f, 0.0f));
        body.Box(new Vector3(jamb, size.Y, size.Z), new Vector3((size.X - jamb) * 0.5f, size.Y * 0.5f, 0.0f));
        body.Box(new Vector3(width, size.Y - height, size.Z), new Vector3(0.0f, (size.Y + height) * 0.5f, 0.0f));
    }

    private static void Palisade(in Body body, Vector3 size)
    {
        float spacing = (float)(size.X / PalisadeStakes);
        // Stakes are spaced X / 7 apart with radius 0.45 of a spacing, which leaves a gap of 0.1
        // spacing between neighbours. For X = 3.5 the spacing is 0.5 and the radius 0.225.
        float radius = spacing * 0.45f;
        // The point is a quarter of the height, capped at PalisadePoint.
        float point = (float)Mathf.Min(PalisadePoint, size.Y * 0.25f);
        float stakeHeight = (float)(size.Y - point);

        for (int i = 0; i < PalisadeStakes; i++)
        {
            float x = (float)(-size.X * 0.5 + spacing * (i + 0.5f));

            body.Mesh(new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = stakeHeight, RadialSegments = 6 },
                new Vector3(x, stakeHeight * 0.5f, 0.0f));
            body.Mesh(new CylinderMesh { TopRadius = 0.0f, BottomRadius = radius, Height = point, RadialSegments = 6 },
                new Vector3(x, stakeHeight + point * 0.5f, 0.0f));
        }

        body.Mesh(new BoxMesh { Size = new Vector3(size.X, 0.09f, size.Z * 0.6f) },
            new Vector3(0.0f, stakeHeight * 0.62f, 0.0f));
        // A single hull covers the whole row up to the stake height. The points and the cross bar
        // have no collision of their own.
        body.Collider(new Vector3(size.X, stakeHeight, size.Z), new Vector3(0.0f, stakeHeight * 0.5f, 0.0f), 0.0f);
    }

    /// <summary>Where a body is being collected - a scene tree, a collider parent, or the raw boxes it was built from.</summary>
    private readonly struct Body
    {
        private readonly Node3D? _into;
        private readonly Node3D? _solid;
        private readonly Material? _material;
        private readonly Transform3D? _placed;
        private readonly List<(Vector3 World, Transform3D Local)>? _boxes;

        public Body(Node3D? into, Node3D? solid, Material? material, Transform3D? placed = null,
            List<(Vector3 World, Transform3D Local)>? boxes = null)
        {
            _into = into;
            _solid = solid;
            _material = material;
            _placed = placed;
            _boxes = boxes;
        }

        public void Box(Vector3 size, Vector3 at, float pitch = 0.0f)
        {
            Mesh(new BoxMesh { Size = size }, at, pitch);
            Collider(size, at, pitch);
        }

        /// <summary>A box with any rotation rather than only a pitch.</summary>
        public void BoxOriented(Vector3 size, Vector3 at, Basis basis)
        {
            if (_into is not null)
            {
                _into.AddChild(new MeshInstance3D
                {
                    Name = $"Part{_into.GetChildCount()}",
                    Mesh = new BoxMesh { Size = size },
                    MaterialOverride = _material,
                    Transform = new Transform3D(basis, at)
                });
            }

            _boxes?.Add((size, new Transform3D(basis, at)));

            if (_solid is null)
            {
                return;
            }

            var hull = new CollisionShape3D
            {
                Name = $"Hull{_solid.GetChildCount()}",
                Shape = new BoxShape3D { Size = size.Clamp(Vector3.One * 0.05f, Vector3.One * 8.0f) },
                Transform = new Transform3D(basis, at)
            };

            if (_placed is Transform3D origin)
            {
                // The placement applies after the hull's own local transform, so every box is
                // positioned in piece space first and then moved as a whole.
                hull.Transform = origin * hull.Transform;
            }

            _solid.AddChild(hull);
        }

        /// <summary>Only the mesh, with no collision box.</summary>
        public void Mesh(Mesh mesh, Vector3 at, float pitch = 0.0f)
        {
            if (_into is null)
            {
                return;
            }

            _into.AddChild(new MeshInstance3D
            {
                Name = $"Part{_into.GetChildCount()}",
                Mesh = mesh,
                MaterialOverride = _material,
                Position = at,
                Rotation = new Vector3(pitch, 0.0f, 0.0f)
            });
        }

        /// <summary>Only the collision box, for a body whose meshes are made separately.</summary>
        public void Collider(Vector3 size, Vector3 at, float pitch)
        {
            // The pitch is recorded as a rotation about X, the same axis the mesh and hull
            // Rotation use.
            _boxes?.Add((size, new Transform3D(new Basis(Vector3.Right, pitch), at)));

            if (_solid is null)
            {
                return;
            }

            var hull = new CollisionShape3D
            {
                Name = $"Hull{_solid.GetChildCount()}",
                Shape = new BoxShape3D { Size = size.Clamp(Vector3.One * 0.05f, Vector3.One * 8.0f) },
                Position = at,
                Rotation = new Vector3(pitch, 0.0f, 0.0f)
            };

            if (_placed is Transform3D origin)
            {
                hull.Transform = origin * hull.Transform;
            }

            _solid.AddChild(hull);
        }
    }
}
