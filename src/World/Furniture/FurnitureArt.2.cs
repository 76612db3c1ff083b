/*
 * Builds the Godot node tree for one placed piece of furniture. A root node is turned to the
 * piece's forward axis. Under it sit a collision body (a bed body for beds), boxes shaped for the
 * kind, and one compartment node per drawer or door, which is also added to the caller's list.
 * Colours come from the building id and piece index, so a rebuild looks the same. Box meshes and
 * materials are cached in static dictionaries that every built piece shares until Release empties
 * them.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Furniture;

public static class FurnitureArt
{
    /// <summary>Releases the shared GPU resources. Call once the scene is
    /// being torn down; they are rebuilt on demand.</summary>
    public static void Release()
    {
        // The dictionaries are cleared after disposal so that the next BoxOf or MaterialOf call
        // makes new resources instead of returning disposed ones.
        foreach (StandardMaterial3D material in Materials.Values)
            material.Dispose();
        foreach (BoxMesh box in Boxes.Values)
            box.Dispose();
        Materials.Clear();
        Boxes.Clear();
    }

    /// <summary>
    /// A drawer is named by its motion, whatever the piece. Among the others, any kind except
    /// Wardrobe and Nightstand, Counter included, is called a cupboard. For example, a Wardrobe
    /// compartment with DrawerOut gives "Drawer".
    /// </summary>
    public static string NounOf(FurnitureKind kind, CompartmentMotion motion)
    {
        if (motion == CompartmentMotion.DrawerOut)
            return "Drawer";
        return kind switch
        {
            FurnitureKind.Wardrobe => "Wardrobe",
            FurnitureKind.Nightstand => "Nightstand",
            _ => "Cupboard",
        };
    }

    /// <summary>Builds one piece of furniture rotated to its forward axis in its own
    /// frame. When <paramref name="draw"/> is false the meshes are skipped and only the
    /// blocking collision boxes remain.</summary>
    public static Node3D Build(
        int buildingId, FurniturePlacement piece, bool draw,
        System.Func<long, bool> isOpen, List<FurnitureCompartment> compartments)
    {
        Vector3 forward = new(piece.ForwardX, 0, piece.ForwardZ);
        // Right is forward turned a quarter in the ground plane: forward (0,0,1) gives right
        // (1,0,0). The basis columns map local +Z to forward, so local +Z is the piece's front
        // throughout Build.
        Vector3 right = new(piece.ForwardZ, 0, -piece.ForwardX);
        Node3D item = new()
        {
            Name = $"Furniture{piece.Index}",
            Transform = new Transform3D(new Basis(right, Vector3.Up, forward),
                new Vector3(piece.X, piece.Y, piece.Z)),
        };

        // Building id and piece index are mixed with multipliers, and overflow wraps because of
        // unchecked. Wood depends only on the building, so a building's pieces share one wood,
        // while paint and fabric vary per piece.
        uint seed = unchecked((uint)(buildingId * 7919 ^ piece.Index * 104729));
        Color wood = Woods[unchecked((uint)buildingId) % Woods.Length];
        Color paint = Paints[seed % Paints.Length];
        Color fabric = Fabrics[(seed >> 3) % Fabrics.Length];
        // Only cupboards, wardrobes and counters can be painted, and only when bits 5 and 6 of the
        // seed are both zero, which is one seed in four.
        Color body = piece.Kind is FurnitureKind.Cupboard or FurnitureKind.Wardrobe or FurnitureKind.Counter
            && (seed >> 5 & 3) == 0 ? paint : wood;
        var (width, height, depth) = SettlementFurnishing.SizeOf(piece.Kind);

        // A bed gets the place-to-rest body so it is a valid lie-down target; everything
        // else gets the plain blocking body. Both are on the furniture layer.
        long pieceKey = FurnitureField.PieceKey(buildingId, piece.Index);
        // The mask is 0, so the body detects nothing itself and only blocks others on layer 1 and
        // the furniture layer.
        FurnitureBody body3D = piece.Kind == FurnitureKind.Bed
            ? new FurnitureBed { Name = "Body", CollisionLayer = FurnitureBody.FurnitureLayer | 1u, CollisionMask = 0, PieceKey = pieceKey,
                BedId = FurnitureBed.IdOf(buildingId, piece) }
            : new FurnitureBody { Name = "Body", CollisionLayer = FurnitureBody.FurnitureLayer | 1u, CollisionMask = 0, PieceKey = pieceKey };

        // With draw false this does nothing, but Solid still runs, so hidden pieces keep their
        // collision.
        void Box(Node3D parent, Vector3 size, Vector3 centre, Color colour)
        {
            if (!draw)
                return;
            parent.AddChild(new MeshInstance3D
            {
                Mesh = BoxOf(size),
                MaterialOverride = MaterialOf(colour),
                Position = centre,
            });
        }

        // Each call adds a new shape to the single body, whatever draw is.
        void Solid(Vector3 size, Vector3 centre)
        {
            body3D.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = size },
                Position = centre,
            });
        }

        item.AddChild(body3D);

        // Each case adds its visual boxes and exactly one solid box. Layouts use width, height and
        // depth from SizeOf.
        switch (piece.Kind)
        {
            case FurnitureKind.Bed:
                // Frame, mattress, blanket and pillow follow. The pillow and tall headboard sit at
                // -Z and the low footboard at +Z, so the foot faces forward. The solid box is 0.55
                // high, below the headboard.
                Box(item, new Vector3(width - 0.04f, 0.28f, depth - 0.04f), new Vector3(0, 0.2f, 0), wood);
                Box(item, new Vector3(width - 0.08f, 0.16f, depth - 0.12f), new Vector3(0, 0.42f, 0.02f),
                    new Color(0.86f, 0.85f, 0.8f));
                Box(item, new Vector3(width - 0.06f, 0.06f, depth * 0.58f), new Vector3(0, 0.52f, depth * 0.17f), fabric);
                Box(item, new Vector3(width * 0.7f, 0.1f, 0.32f), new Vector3(0, 0.54f, -depth * 0.5f + 0.26f),
                    new Color(0.92f, 0.91f, 0.88f));
                Box(item, new Vector3(width, 0.95f, 0.06f), new Vector3(0, 0.475f, -depth * 0.5f + 0.03f), wood);
                Box(item, new Vector3(width, 0.58f, 0.05f), new Vector3(0, 0.29f, depth * 0.5f - 0.025f), wood);
                Solid(new Vector3(width, 0.55f, depth), new Vector3(0, 0.275f, 0));
                break;

            case FurnitureKind.Table:
                Box(item, new Vector3(width, 0.05f, depth), new Vector3(0, height - 0.025f, 0), wood);
                // Legs are inset 6 cm from each edge and stop under the 5 cm top.
                foreach ((float x, float z) in Corners(width * 0.5f - 0.06f, depth * 0.5f - 0.06f))
                    Box(item, new Vector3(0.06f, height - 0.05f, 0.06f), new Vector3(x, (height - 0.05f) * 0.5f, z), wood);
                Solid(new Vector3(width, height, depth), new Vector3(0, height * 0.5f, 0));
                break;

            case FurnitureKind.Chair:
                Box(item, new Vector3(width, 0.04f, depth), new Vector3(0, 0.45f, 0), wood);
                foreach ((float x, float z) in Corners(width * 0.5f - 0.03f, depth * 0.5f - 0.03f))
                    Box(item, new Vector3(0.04f, 0.43f, 0.04f), new Vector3(x, 0.215f, z), wood);
                Box(item, new Vector3(width, 0.45f, 0.04f), new Vector3(0, 0.7f, -depth * 0.5f + 0.02f), wood);
                Solid(new Vector3(width, 0.47f, depth), new Vector3(0, 0.235f, 0));
                break;

            case FurnitureKind.Bookshelf:
                Box(item, new Vector3(0.03f, height, depth), new Vector3(-width * 0.5f + 0.015f, height * 0.5f, 0), wood);
                Box(item, new Vector3(0.03f, height, depth), new Vector3(width * 0.5f - 0.015f, height * 0.5f, 0), wood);
                Box(item, new Vector3(width - 0.06f, height, 0.02f), new Vector3(0, height * 0.5f, -depth * 0.5f + 0.01f), wood);
                // Boards sit at y = 0.04, 0.46, 0.88, 1.30 and 1.72. The top board gets no books.
                for (int shelf = 0; shelf < 5; shelf++)
                {
                    float y = 0.04f + shelf * 0.42f;
                    Box(item, new Vector3(width - 0.06f, 0.03f, depth - 0.02f), new Vector3(0, y, 0.01f), wood);
                    if (shelf == 4)
                        break;
                    float left = -width * 0.5f + 0.05f;
                    int book = 0;
                    // Books are added left to right until less than 12 cm of shelf is left.
                    while (left < width * 0.5f - 0.12f)
                    {
                        uint h = seed ^ unchecked((uint)(shelf * 31 + book * 7));
                        // The hash depends on the seed, the shelf and the book index, so each
                        // piece always gets the same books.
                        h = unchecked(h * 2654435761u);
                        // Four hash bits set the width from 0.04 to 0.115 and four more set the
                        // height from 0.24 to 0.36.
                        float bookWidth = 0.04f + (h >> 28) * 0.005f;
                        float bookHeight = 0.24f + ((h >> 20) & 0xF) * 0.008f;
                        // When bits 12 to 14 are all zero, one case in eight, the book is left
                        // out. The slot still advances, which leaves a gap.
                        if ((h >> 12 & 7) != 0)
                            Box(item, new Vector3(bookWidth, bookHeight, depth * 0.7f),
                                new Vector3(left + bookWidth * 0.5f, y + 0.015f + bookHeight * 0.5f, 0),
                                Fabrics[(int)((h >> 4) % Fabrics.Length)].Darkened(0.2f));
                        left += bookWidth + 0.005f;
                        book++;
                    }
                }
                Solid(new Vector3(width, height, depth), new Vector3(0, height * 0.5f, 0));
                break;

            // Cupboards, wardrobes, nightstands, counters and any other kind share one carcass. It
            // is 3 cm shallower and set 1.5 cm back, leaving the front strip for compartment
            // fronts.
            default:
                // A counter gets a 4 cm grey top that overhangs 2 cm on each side and 1 cm front
                // and back.
                float lift = piece.Kind == FurnitureKind.Counter ? 0.04f : 0f;
                Box(item, new Vector3(width, height - lift, depth - 0.03f),
                    new Vector3(0, (height - lift) * 0.5f, -0.015f), body);
                if (lift > 0)
                    Box(item, new Vector3(width + 0.04f, lift, depth + 0.02f), new Vector3(0, height - lift * 0.5f, 0),
                        new Color(0.5f, 0.48f, 0.45f));
                // A darker plinth strip runs along the bottom of the front.
                Box(item, new Vector3(width - 0.04f, 0.05f, 0.02f), new Vector3(0, 0.035f, depth * 0.5f - 0.03f),
                    body.Darkened(0.35f));
                Solid(new Vector3(width, height, depth - 0.03f), new Vector3(0, height * 0.5f, -0.015f));
                break;
        }

        Compartment[] pieceCompartments = SettlementFurnishing.CompartmentsOf(piece.Kind);
        for (int index = 0; index < pieceCompartments.Length; index++)
        {
            Compartment compartment = pieceCompartments[index];
            // The key packs building, piece and compartment index. It is used for the initial open
            // state and for the compartment node.
            long key = SettlementFurnishing.Pack(buildingId, piece.Index, index);

            // The moving part, built around the compartment's own origin.
            Node3D moving = new() { Name = "Moving" };
            // Fronts are a little lighter than the body so they stand out.
            Color colour = body.Lightened(0.06f);
            // The front panel is 1 cm smaller than its opening and centred on the moving origin.
            Box(moving, new Vector3(compartment.Width - 0.01f, compartment.Height - 0.01f, 0.025f),
                Vector3.Zero, colour);

            if (compartment.Motion == CompartmentMotion.DrawerOut)
            {
                // Sides, back and bottom of the tray, and a knob.
                float travel = depth * 0.8f;
                float inner = compartment.Width - 0.06f;
                float trayHeight = compartment.Height * 0.75f;
                float bottom = -compartment.Height * 0.5f + 0.02f;
                Box(moving, new Vector3(inner, 0.015f, travel), new Vector3(0, bottom, -travel * 0.5f), wood.Lightened(0.15f));
                Box(moving, new Vector3(0.015f, trayHeight, travel), new Vector3(-inner * 0.5f, bottom + trayHeight * 0.5f, -travel * 0.5f), wood.Lightened(0.15f));
                Box(moving, new Vector3(0.015f, trayHeight, travel), new Vector3(inner * 0.5f, bottom + trayHeight * 0.5f, -travel * 0.5f), wood.Lightened(0.15f));
                Box(moving, new Vector3(inner, trayHeight, 0.015f), new Vector3(0, bottom + trayHeight * 0.5f, -travel), wood.Lightened(0.15f));
                // The knob sits in front of the panel and is at most 12 cm wide.
                Box(moving, new Vector3(Mathf.Min(0.12f, compartment.Width * 0.3f), 0.025f, 0.025f),
                    new Vector3(0, 0, 0.025f), Knob);
            }
            else
            {
                // For DoorLeft the knob goes at +X, otherwise at -X, 5 cm in from that edge.
                float side = compartment.Motion == CompartmentMotion.DoorLeft ? 1f : -1f;
                Box(moving, new Vector3(0.02f, Mathf.Min(0.14f, compartment.Height * 0.3f), 0.025f),
                    new Vector3(side * (compartment.Width * 0.5f - 0.05f), 0, 0.025f), Knob);
            }

            // The front is placed at z = depth/2 - 0.0125, half the 2.5 cm panel thickness, so its
            // outer face is flush with the piece's front. isOpen(key) sets whether it starts open.
            FurnitureCompartment part = FurnitureCompartment.Create(key, compartment,
                NounOf(piece.Kind, compartment.Motion),
                new Vector3(compartment.X, compartment.Y, depth * 0.5f - 0.0125f),
                depth, moving, isOpen(key));
            item.AddChild(part);
            compartments.Add(part);
        }

        return item;
    }

    /// <summary>
    /// The four sign combinations of the half-extents, one per corner.
    /// </summary>
    private static (float x, float z)[] Corners(float x, float z) =>
        [(-x, -z), (x, -z), (-x, z), (x, z)];

    private static readonly Dictionary<int, StandardMaterial3D> Materials = new();
    private static readonly Dictionary<Vector3, BoxMesh> Boxes = new();

    private static BoxMesh BoxOf(Vector3 size)
    {
        // Sizes rounded to the millimetre form the key, so float noise does not make duplicate
        // meshes. The first size seen for a key is the one built.
        Vector3 key = (size * 1000).Round();
        if (!Boxes.TryGetValue(key, out BoxMesh mesh))
        {
            mesh = new BoxMesh { Size = size };
            Boxes[key] = mesh;
        }
        return mesh;
    }

    private static StandardMaterial3D MaterialOf(Color c)
    {
        // Colours that give the same RGBA bytes share one material.
        int key = (int)c.ToRgba32();
        if (!Materials.TryGetValue(key, out StandardMaterial3D material))
        {
            material = new StandardMaterial3D { AlbedoColor = c, Roughness = 0.8f };
            Materials[key] = material;
        }
        return material;
    }

    /// <summary>
    /// Indexed by building id, so one building uses one wood.
    /// </summary>
    private static readonly Color[] Woods =
    [
        new(0.42f, 0.28f, 0.17f), new(0.56f, 0.40f, 0.25f),
        new(0.30f, 0.20f, 0.13f), new(0.66f, 0.52f, 0.36f),
    ];

    private static readonly Color[] Paints =
    [
        new(0.78f, 0.74f, 0.64f), new(0.40f, 0.50f, 0.42f),
        new(0.38f, 0.45f, 0.55f), new(0.62f, 0.33f, 0.27f),
    ];

    private static readonly Color[] Fabrics =
    [
        new(0.62f, 0.60f, 0.55f), new(0.45f, 0.20f, 0.18f),
        new(0.24f, 0.32f, 0.45f), new(0.40f, 0.44f, 0.30f),
    ];

    private static readonly Color Knob = new(0.2f, 0.18f, 0.16f);
}
