using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>
/// What each kind of building piece actually is. The same shape list does double duty:
/// displayed meshes with the piece's material, and collision for the world's side - and since
/// both come from one place, what stands where it was aimed stops where it was seen.
/// </summary>
public static class BuildShapes
{
    /// Thickness of each sloping roof sheet.
    private const float RoofSkin = 0.12f;

    /// <summary>Steps in a stair piece up to 2.05 m tall.</summary>
    private const int StairSteps = 8;

    /// <summary>Largest door opening: one person in at a time.</summary>
    private const float DoorWidth = 1f;

    private const float DoorHeight = 1.9f;

    /// <summary>Stakes in a palisade run.</summary>
    private const int PalisadeStakes = 7;

    /// Height of the pointed tip of each stake, at most a quarter of the piece's height.
    private const float PalisadePoint = 0.35f;

    /// <summary>Rise of one tread in a stair piece taller than 2.05 m.</summary>
    public const float HouseRise = 0.18f;
    public const int DoorstepTreads = 10;

    /// <summary>
    /// The mesh and solid versions come from one shaping pass, so the visible parts and the
    /// colliders line up.
    /// </summary>
    public static void Build(Node3D into, BuildKind kind, Vector3 size, Godot.Material material, Node3D solid)
        => Shape(new Body(into, solid, material), kind, size);

    /// <summary>The solid version only: collider boxes of the same shapes at a moved, turned
    /// transform.</summary>
    public static void Colliders(Node3D solid, BuildKind kind, Vector3 size, Transform3D at)
        => Shape(new Body(null, solid, null, at), kind, size);

    /// <summary>Just the boxes a kind is made of, never transformed - the shapes in the
    /// piece's own frame.</summary>
    public static void Boxes(BuildKind kind, Vector3 size, List<(Vector3 size, Transform3D at)> into)
        => Shape(new Body(null, null, null, null, into), kind, size);

    private static void Shape(Body body, BuildKind kind, Vector3 size)
    {
        switch (kind)
        {
            case BuildKind.Roof: Roof(body, size); break;
            case BuildKind.Stairs: Stairs(body, size); break;
            case BuildKind.Doorway:
            case BuildKind.Door: Doorway(body, size); break;
            case BuildKind.Window:
            case BuildKind.WideWindow: Window(body, size, GlazingOf(kind, size)); break;
            case BuildKind.Balcony: Balcony(body, size); break;
            case BuildKind.Gable: Gable(body, size); break;
            case BuildKind.Steps: Steps(body, size); break;
            case BuildKind.Palisade: Palisade(body, size); break;
            // Block, Wall, Foundation, Floor and Pillar are one box sitting on the piece's origin
            // at ground level.
            default: body.Box(size, new Vector3(0, size.Y * 0.5f, 0)); break;
        }
    }

    private static void Roof(Body body, Vector3 size)
    {
        // The half-depth and pitch are each held at 0.05 or more, so a flat or zero-depth roof
        // still gets sheets with a length and angle.
        var half = Mathf.Max(0.05f, size.Z * 0.5f);
        var pitch = Mathf.Max(0.05f, size.Y);
        // Each sheet runs from eave to ridge. With a depth of 2 and a pitch of 1, half is 1, the
        // sheet is about 1.41 long and the angle is 45 degrees.
        var sheet = Mathf.Sqrt(half * half + pitch * pitch);
        var angle = Mathf.Atan2(pitch, half);
        body.Box(new Vector3(size.X, RoofSkin, sheet),
            new Vector3(0f, pitch * 0.5f, -half * 0.5f), -angle);
        body.Box(new Vector3(size.X, RoofSkin, sheet),
            new Vector3(0f, pitch * 0.5f, half * 0.5f), +angle);
    }

    private static void Stairs(Body body, Vector3 size)
    {
        var steps = StepsFor(size);
        // Each step box reaches the ground, which is why stairs are solid underneath. For a 2 m
        // tall piece with 8 steps, the first box is 0.25 high and the last 2.0.
        var depth = size.Z / steps;
        var rise = size.Y / steps;
        for (var step = 0; step < steps; step++)
        {
            var top = rise * (step + 1);
            body.Box(new Vector3(size.X, top, depth),
                new Vector3(0f, top * 0.5f, -size.Z * 0.5f + depth * (step + 0.5f)));
        }
    }

    /// <summary>How many treads a stair piece has: the fixed eight up to 2.05 m, above that
    /// one per HouseRise of height, never fewer than eight.</summary>
    public static int StepsFor(Vector3 size)
        => size.Y > 2.05f ? Mathf.Max(8, Mathf.RoundToInt(size.Y / HouseRise)) : StairSteps;

    public static Vector2 Opening(Vector3 size)
        => new(Mathf.Min(DoorWidth, size.X * 0.7f), Mathf.Min(DoorHeight, size.Y * 0.95f));

    /// <summary>The door leaf's size, a little smaller than the opening, and its hinge point
    /// at the opening's left edge.</summary>
    public static (Vector3 size, Vector3 hinge) Leaf(Vector3 size)
    {
        var opening = Opening(size);
        // The leaf is 2 cm smaller on each side so it clears the frame, and it is no thicker than
        // 0.1 or 60% of the wall.
        var leaf = new Vector3(opening.X - 0.04f, opening.Y - 0.04f, Mathf.Min(0.1f, size.Z * 0.6f));
        return (leaf, new Vector3(-leaf.X * 0.5f, 0f, 0f));
    }

    /// <summary>Where the leaf's centre sits when swung by an angle around its hinge.</summary>
    public static Transform3D LeafTransform(Vector3 size, float angle)
    {
        var (leaf, hinge) = Leaf(size);
        var swing = new Basis(Vector3.Up, angle);
        var centre = new Vector3(leaf.X * 0.5f, leaf.Y * 0.5f, 0f);
        // The hinge sits at the leaf's left edge, and the centre is rotated around it. An angle of
        // zero puts the leaf back in the middle of the opening.
        return new Transform3D(swing, hinge + swing * centre);
    }

    /// How the door opening is cut into the wall: a pillar either side of the opening and a
    /// lintel along the top.
    private static void Doorway(Body body, Vector3 size)
    {
        var opening = Opening(size);
        var wide = opening.X;
        var high = opening.Y;
        // For a 2 m cell, the opening is min(1, 1.4) = 1, which leaves two pillars 0.5 wide.
        var pillar = (size.X - wide) * 0.5f;
        body.Box(new Vector3(pillar, size.Y, size.Z), new Vector3(-(size.X - pillar) * 0.5f, size.Y * 0.5f, 0f));
        body.Box(new Vector3(pillar, size.Y, size.Z), new Vector3((size.X - pillar) * 0.5f, size.Y * 0.5f, 0f));
        body.Box(new Vector3(wide, size.Y - high, size.Z), new Vector3(0f, (size.Y + high) * 0.5f, 0f));
    }

    /// How much of the cell's face the opening takes: its width, the sill height below it and
    /// the opening's height above the sill.
    public static (float opening, float sill, float lintel) WindowOpening(Vector3 size)
    {
        var width = Mathf.Min(0.9f, size.X * 0.6f);
        var sill = Mathf.Min(0.85f, size.Y * 0.45f);
        // The lintel is kept at least 0.15 below the top, so some wall stays above the opening.
        var lintel = Mathf.Min(0.9f, size.Y - sill - 0.15f);
        return (width, sill, lintel);
    }

    /// <summary>The wide window's opening: most of the cell's width, a lower sill and a taller
    /// opening than the plain window.</summary>
    public static (float opening, float sill, float lintel) WideWindowOpening(Vector3 size)
    {
        var sill = Mathf.Min(0.8f, size.Y * 0.4f);
        // For a cell 2 wide and 2.5 tall, the sill is 0.8, the opening is 1.6 wide and the lintel
        // height is min(1.15, 1.62) = 1.15.
        return (size.X * 0.8f, sill, Mathf.Min(1.15f, size.Y - sill - 0.08f));
    }

    /// <summary>Which opening a window piece is cut with.</summary>
    public static (float opening, float sill, float lintel) GlazingOf(BuildKind kind, Vector3 size)
        => kind == BuildKind.WideWindow ? WideWindowOpening(size) : WindowOpening(size);

    /// <summary>A wall with light in it: a piece the size of the cell with an opening cut
    /// into it, so it lines up with the walls that do not have one.</summary>
    private static void Window(Body body, Vector3 size, (float opening, float sill, float lintel) opening)
    {
        var (open, sill, lintel) = opening;
        var pillar = (size.X - open) * 0.5f;
        var top = sill + lintel;
        // The sill and the header span the full width, and only the two side pillars fill between
        // them.
        body.Box(new Vector3(size.X, sill, size.Z), new Vector3(0f, sill * 0.5f, 0f));
        body.Box(new Vector3(size.X, size.Y - top, size.Z), new Vector3(0f, (size.Y + top) * 0.5f, 0f));
        body.Box(new Vector3(pillar, lintel, size.Z), new Vector3(-(size.X - pillar) * 0.5f, sill + lintel * 0.5f, 0f));
        body.Box(new Vector3(pillar, lintel, size.Z), new Vector3((size.X - pillar) * 0.5f, sill + lintel * 0.5f, 0f));
    }

    /// A platform with its edges showing: floor plate, a full-width rail along the far edge,
    /// and slim rails on the two outer sides.
    private static void Balcony(Body body, Vector3 size)
    {
        body.Box(new Vector3(size.X, 0.15f, size.Z), new Vector3(0f, 0.075f, 0f));
        body.Box(new Vector3(size.X, size.Y, 0.1f), new Vector3(0f, size.Y * 0.5f, (size.Z - 0.1f) * 0.5f));
        foreach (var sign in new[] {-1f, 1f})
            body.Box(new Vector3(0.1f, size.Y, size.Z - 0.1f), new Vector3(sign * (size.X - 0.1f) * 0.5f, size.Y * 0.5f, -0.05f));
    }

    /// A gable end: four narrowing stacked sections approximating the pitch.
    private static void Gable(Body body, Vector3 size)
    {
        var band = size.Y / 4f;
        for (var i = 0; i < 4; i++)
        {
            // Each band's width is taken at its own middle height, for example 0.875, 0.625, 0.375
            // and 0.125 of the width from bottom to top.
            var top = size.X * (1f - (i + 0.5f) / 4f);
            body.Box(new Vector3(top, band, size.Z), new Vector3(0f, band * (i + 0.5f), 0f));
        }
    }

    /// A doorstep of ten treads, the full height at the first tread and one rise lower at
    /// each tread after it.
    private static void Steps(Body body, Vector3 size)
    {
        var tread = size.Z / DoorstepTreads;
        var rise = size.Y / DoorstepTreads;
        for (var step = 0; step < DoorstepTreads; step++)
        {
            // The first tread is full height and each later one is one rise lower, so the highest
            // tread is at the -Z end.
            var top = size.Y - rise * step;
            body.Box(new Vector3(size.X, top, tread),
                new Vector3(0f, top * 0.5f, -size.Z * 0.5f + tread * (step + 0.5f)));
        }
    }


    /// <summary>A run of pointed round stakes joined by a rail. The collider is one box for the
    /// whole run, as tall as the stakes without their points.</summary>
    private static void Palisade(Body body, Vector3 size)
    {
        var spacing = size.X / PalisadeStakes;
        var radius = spacing * 0.45f;
        // The point is limited to a quarter of the height, so short palisades still have a pole
        // below it.
        var point = Mathf.Min(PalisadePoint, size.Y * 0.25f);
        var pole = size.Y - point;

        var rail = size.Z * 0.6f;
        for (var i = 0; i < PalisadeStakes; i++)
        {
            var x = -size.X * 0.5f + spacing * (i + 0.5f);
            body.Mesh(new CylinderMesh
            {
                TopRadius = radius, BottomRadius = radius, Height = pole, RadialSegments = 6
            }, new Vector3(x, pole * 0.5f, 0f));
            body.Mesh(new CylinderMesh
            {
                TopRadius = 0f, BottomRadius = radius, Height = point, RadialSegments = 6
            }, new Vector3(x, pole + point * 0.5f, 0f));
        }
        body.Mesh(new BoxMesh { Size = new Vector3(size.X, 0.09f, rail) }, new Vector3(0f, pole * 0.62f, 0f));
        // A single box covers the whole run, so the points and the gaps between stakes are not
        // solid.
        body.Collider(new Vector3(size.X, pole, size.Z), new Vector3(0f, pole * 0.5f, 0f), 0f);
    }

    /// <summary>Displayed and solid versions are built by the same shaper: identical boxes, one
    /// kept visual-only and one collider-only, so what stands there cannot drift from what was
    /// aimed at.</summary>
    private readonly struct Body
    {
        private readonly Node3D _into;
        private readonly Node3D _solid;
        private readonly Godot.Material _material;
        private readonly Transform3D? _placed;
        private readonly List<(Vector3 size, Transform3D at)> _boxes;

        public Body(Node3D into, Node3D solid, Godot.Material material, Transform3D? placed = null,
            List<(Vector3 size, Transform3D at)> boxes = null)
        {
            _into = into;
            _solid = solid;
            _material = material;
            _placed = placed;
            _boxes = boxes;
        }

        public void Box(Vector3 size, Vector3 at, float pitch = 0f)
        {
            Mesh(new BoxMesh { Size = size }, at, pitch);
            Collider(size, at, pitch);
        }

        public void Mesh(Godot.Mesh mesh, Vector3 at, float pitch = 0f)
        {
            if (_into == null)
                return;
            _into.AddChild(new MeshInstance3D
            {
                Name = $"Part{_into.GetChildCount()}",
                Mesh = mesh,
                MaterialOverride = _material,
                Position = at,
                Rotation = new Vector3(pitch, 0f, 0f)
            });
        }

        public void Collider(Vector3 size, Vector3 at, float pitch)
        {
            // The Boxes list records shapes before any placement transform and before clamping, so
            // these are raw local sizes.
            _boxes?.Add((size, new Transform3D(new Basis(Vector3.Right, pitch), at)));
            if (_solid == null)
                return;
            var hull = new CollisionShape3D
            {
                Name = $"Hull{_solid.GetChildCount()}",
                Shape = new BoxShape3D { Size = size.Clamp(Vector3.One * 0.05f, Vector3.One * 8f) },
                Position = at,
                Rotation = new Vector3(pitch, 0f, 0f)
            };
            if (_placed is Transform3D placed)
                hull.Transform = placed * hull.Transform;
            _solid.AddChild(hull);
        }
    }
}
