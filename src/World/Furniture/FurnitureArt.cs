using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// The drawn and solid half of the furniture. It turns <see cref="FurniturePlacement"/> records into
/// Godot nodes: a node per piece holding its primitives, one <see cref="FurnitureBody"/> for collision,
/// and a <see cref="FurnitureCompartment"/> per door or drawer. Pieces share boxes and materials by size
/// and colour, so a building's dozens of pieces do not each allocate their own. <see cref="Release"/>
/// frees them.
/// </summary>
public static class FurnitureArt
{
    /// <summary>
    /// Keyed by the colour packed to 8 bits per channel, so colours closer than 1/255 share one
    /// material.
    /// </summary>
    private static readonly Dictionary<int, StandardMaterial3D> Materials = [];
    /// <summary>
    /// Keyed by size in millimetres. A mesh keeps the exact size of the first request that made it.
    /// </summary>
    private static readonly Dictionary<Vector3, BoxMesh> Boxes = [];

    private static readonly Color[] Woods =
    {
        new(0.42f, 0.28f, 0.17f),
        new(0.56f, 0.40f, 0.25f),
        new(0.30f, 0.20f, 0.13f),
        new(0.66f, 0.52f, 0.36f),
    };

    private static readonly Color[] Paints =
    {
        new(0.78f, 0.74f, 0.64f),
        new(0.40f, 0.50f, 0.42f),
        new(0.38f, 0.45f, 0.55f),
        new(0.62f, 0.33f, 0.27f),
    };

    private static readonly Color[] Fabrics =
    {
        new(0.62f, 0.60f, 0.55f),
        new(0.45f, 0.20f, 0.18f),
        new(0.24f, 0.32f, 0.45f),
        new(0.40f, 0.44f, 0.30f),
    };

    private static readonly Color Knob = new(0.20f, 0.18f, 0.16f);

    /// <summary>Frees the pool. Call after the buildings holding the furniture are freed.</summary>
    public static void Release()
    {
        // Every pooled resource may be shared by many pieces. Disposing while any piece still
        // shows one leaves that piece pointing at a freed resource.
        foreach (StandardMaterial3D material in Materials.Values)
        {
            material.Dispose();
        }

        foreach (BoxMesh box in Boxes.Values)
        {
            box.Dispose();
        }

        // Emptied after disposing, so the next Build makes fresh resources rather than handing out
        // disposed ones.
        Materials.Clear();
        Boxes.Clear();
    }

    /// <summary>The word a compartment's label shows. A drawer is always a drawer. A door is named after
    /// its piece: wardrobe, nightstand, or cupboard for the rest.</summary>
    public static string NounOf(FurnitureKind kind, CompartmentMotion motion)
    {
        return motion == CompartmentMotion.Drawer ? "Drawer" : kind switch
        {
            FurnitureKind.Wardrobe => "Wardrobe",
            FurnitureKind.Nightstand => "Nightstand",
            _ => "Cupboard",
        };
    }

    /// <summary>
    /// One piece as a node at its placement. Wood keys off the building, so one house's furniture
    /// matches. Paint and fabric key off the piece.
    /// </summary>
    /// <param name="draw">When off, only the colliders and the compartments are built.</param>
    public static Node3D Build(int buildingId, FurniturePlacement piece, bool draw,
        Func<long, bool> isOpen, List<FurnitureCompartment> compartments)
    {
        // Local +z is the piece's front and +x its right. Forward (0,0,1) gives right (1,0,0) and
        // an identity basis. The head of a bed and the back of a chair lie at -z.
        Vector3 forward = new(piece.ForwardX, 0f, piece.ForwardZ);
        Vector3 right = new(piece.ForwardZ, 0f, -piece.ForwardX);
        Node3D node = new()
        {
            Name = $"Furniture{piece.Index}",
            Transform = new Transform3D(new Basis(right, Vector3.Up, forward), new Vector3(piece.X, piece.Y, piece.Z)),
        };
        // Multiplication binds before ^. The int product may wrap, and the cast keeps its bits.
        // Building 1, piece 0 gives seed 7919 and paint 7919 % 4 = 3.
        uint seed = (uint)(buildingId * 7919 ^ piece.Index * 104729);
        // The cast keeps a negative id from giving a negative index: -1 becomes 4294967295, and
        // 4294967295 % 4 = 3.
        Color wood = Woods[(int)((uint)buildingId % Woods.Length)];
        Color paint = Paints[(int)(seed % Paints.Length)];
        // Shifting by 3 lets fabric read different bits from paint, so the two don't move in step.
        Color fabric = Fabrics[(int)((seed >> 3) % Fabrics.Length)];
        // Only bookshelves and counters can be painted, and only when seed bits 5 and 6
        // are both zero, one in four. Every other piece takes the building's wood.
        Color painted = piece.Kind is FurnitureKind.Bookshelf or FurnitureKind.Counter && (seed >> 5 & 3) == 0 ? paint : wood;
        (float wide, float height, float deep) = SettlementFurnishing.SizeOf(piece.Kind);
        long key = FurnitureField.PieceKey(buildingId, piece.Index);

        // The piece's own body, which walking and the look ray collide with.
        FurnitureBody body3D = piece.Kind switch
        {
            FurnitureKind.Bed => new FurnitureBed { Name = "Body", CollisionLayer = FurnitureBody.FurnitureLayer | 1u, CollisionMask = 0, PieceKey = key, BedId = FurnitureBed.IdOf(buildingId, piece) },
            FurnitureKind.Chair => new FurnitureChair { Name = "Body", CollisionLayer = FurnitureBody.FurnitureLayer | 1u, CollisionMask = 0, PieceKey = key, ChairId = FurnitureChair.IdOf(buildingId, piece) },
            _ => new FurnitureBody { Name = "Body", CollisionLayer = FurnitureBody.FurnitureLayer | 1u, CollisionMask = 0, PieceKey = key },
        };

        // One box at its centre in the parent's space. Nothing is added when the piece is not drawn.
        void Box(Node3D parent, Vector3 size, Vector3 centre, Color colour)
        {
            // With drawing off, no mesh or material is requested, so the pools don't grow. The
            // colliders and compartments are still built.
            if (!draw)
            {
                return;
            }
            // The mesh and material are shared. Changing one here changes every piece of that size
            // or colour.
            parent.AddChild(new MeshInstance3D { Mesh = BoxOf(size), MaterialOverride = MaterialOf(colour), Position = centre });
        }

        void Solid(Vector3 size, Vector3 centre)
        {
            // Collision shapes are made per piece and are not pooled.
            body3D.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Position = centre });
        }

        // The body is on layer 1 as well as the furniture bit, so queries that mask layer 1 find
        // it, such as the chair's room test with mask 65. Its own mask is 0.
        node.AddChild(body3D);
        switch (piece.Kind)
        {
            case FurnitureKind.Bed:
                // A frame, a mattress, a blanket over the foot end, a pillow, a headboard and a
                // footboard. The head is at -depth/2 along z and the foot at +depth/2.
                Box(node, new Vector3(wide - 0.04f, 0.28f, deep - 0.04f), new Vector3(0f, 0.20f, 0f), wood);
                // Mattress top = 0.42 + 0.16/2 = 0.50, which matches FurnitureBed.MattressTop. The
                // frame below spans 0.06 to 0.34.
                Box(node, new Vector3(wide - 0.08f, 0.16f, deep - 0.12f), new Vector3(0f, 0.22f + 0.20f, 0.02f), new Color(0.86f, 0.85f, 0.80f));
                Box(node, new Vector3(wide - 0.06f, 0.06f, deep * 0.58f), new Vector3(0f, 0.52f, deep * 0.17f), fabric);
                Box(node, new Vector3(wide * 0.70f, 0.10f, 0.32f), new Vector3(0f, 0.54f, -deep * 0.5f + 0.26f), new Color(0.92f, 0.91f, 0.88f));
                Box(node, new Vector3(wide, 0.25f + 0.70f, 0.06f), new Vector3(0f, 0.475f, -deep * 0.5f + 0.03f), wood);
                Box(node, new Vector3(wide, 0.58f, 0.05f), new Vector3(0f, 0.29f, deep * 0.5f - 0.025f), wood);
                // One 0.55 m box over the whole footprint. The headboard above it has no
                // collision.
                Solid(new Vector3(wide, 0.55f, deep), new Vector3(0f, 0.55f / 2f, 0f));
                break;
            case FurnitureKind.Table:
                // Top, then four legs set 6cm in from each corner. The legs reach up to the underside
                // of the top.
                Box(node, new Vector3(wide, 0.05f, deep), new Vector3(0, height - 0.025f, 0), wood);
                // Leg centres sit 6 cm in. With 6 cm legs, the outer faces sit 3 cm inside the
                // top's edge.
                foreach ((float x, float z) in Corners(wide / 2f - 0.06f, deep / 2f - 0.06f))
                {
                    Box(node, new Vector3(0.06f, height - 0.05f, 0.06f), new Vector3(x, (height - 0.05f) / 2f, z), wood);
                }
                Solid(new Vector3(wide, height, deep), new Vector3(0, height / 2f, 0));
                break;
            case FurnitureKind.Chair:
                // A seat at 45cm on four legs, and a back.
                Box(node, new Vector3(wide, 0.04f, deep), new Vector3(0, 0.45f, 0), wood);
                foreach ((float x, float z) in Corners(wide / 2f - 0.03f, deep / 2f - 0.03f))
                {
                    Box(node, new Vector3(0.04f, 0.4f + 0.03f, 0.04f), new Vector3(x, (0.4f + 0.03f) / 2f, z), wood);
                }
                // The back sits at -z and spans 0.475 to 0.925. The collider below stops at the
                // seat top, so the back is not solid.
                Box(node, new Vector3(wide, 0.4f + 0.05f, 0.04f), new Vector3(0, 0.5f + 0.4f / 2f, -deep / 2f + 0.02f), wood);
                Solid(new Vector3(wide, 0.47f, deep), new Vector3(0f, 0.47f / 2f, 0f));
                break;
            case FurnitureKind.Bookshelf:
                // Two uprights, a back and five shelves, with books standing in the gaps.
                Box(node, new Vector3(0.03f, height, deep), new Vector3(-wide / 2f + 0.015f, height / 2f, 0f), wood);
                Box(node, new Vector3(0.03f, height, deep), new Vector3(wide / 2f - 0.015f, height / 2f, 0f), wood);
                Box(node, new Vector3(wide - 0.06f, height, 0.02f), new Vector3(0f, height / 2f, -deep / 2f + 0.01f), wood);
                for (int band = 0; band < 5; band++)
                {
                    // Shelves sit at 0.04, 0.46, 0.88, 1.30 and 1.72. The top shelf gets no books
                    // above it.
                    float shelfY = 0.04f + band * 0.42f;
                    Box(node, new Vector3(wide - 0.06f, 0.03f, deep - 0.02f), new Vector3(0f, shelfY, 0.01f), wood);
                    if (band == 4)
                    {
                        break;
                    }
                    // Books in the space above this shelf. Thickness and height are hashed, and colour
                    // comes from the fabric pool. One book in eight is left off entirely.
                    float spineZ = -wide / 2f + 0.05f;
                    // Books start left of centre and keep coming while the next spine starts
                    // before wide/2 - 0.12. A skipped book still takes up its width.
                    for (int book = 0; spineZ < wide / 2f - 0.12f; book++)
                    {
                        uint h = seed ^ (uint)(band * 31 + book * 7);
                        // Multiplying by 2654435761 (Knuth's multiplicative hash) spreads the
                        // small per-book differences into the high bits read below.
                        h *= 2654435761u;
                        // Thickness is 0.04 to 0.115 and height 0.24 to 0.36. The tallest book
                        // fits the 0.39 gap between shelves.
                        float thick = 0.04f + (h >> 28) * 0.005f;
                        float high = 0.24f + (h >> 20 & 15) * 0.008f;
                        if ((h >> 12 & 7) != 0)
                        {
                            Box(node, new Vector3(thick, high, deep * 0.7f), new Vector3(spineZ + thick / 2f, shelfY + 0.015f + high / 2f, 0f), Fabrics[(int)((h >> 4) % Fabrics.Length)].Darkened(0.2f));
                        }
                        spineZ += thick + 0.005f;
                    }
                }
                Solid(new Vector3(wide, height, deep), new Vector3(0f, height / 2f, 0f));
                break;
            default:
                // One carcass for the pieces that differ only in size and compartments. A counter
                // also gets a top.
                float counterTop = piece.Kind == FurnitureKind.Counter ? 0.04f : 0f;
                // The carcass leaves the front 3 cm for the compartment faces, which end flush
                // with the footprint's front.
                Box(node, new Vector3(wide, height - counterTop, deep - 0.03f), new Vector3(0, (height - counterTop) / 2f, -0.015f), painted);
                if (counterTop > 0f)
                {
                    // The top overhangs by 2 cm each side and 1 cm front and back.
                    Box(node, new Vector3(wide + 0.04f, counterTop, deep + 0.02f), new Vector3(0f, height - counterTop / 2f, 0f), new Color(0.5f, 0.48f, 0.45f));
                }
                Box(node, new Vector3(wide - 0.04f, 0.05f, 0.02f), new Vector3(0f, 0.035f, deep / 2f - 0.03f), painted.Darkened(0.35f));
                Solid(new Vector3(wide, height, deep - 0.03f), new Vector3(0, height / 2f, -0.015f));
                break;
        }

        Compartment[] stores = SettlementFurnishing.CompartmentsOf(piece.Kind);
        for (int slot = 0; slot < stores.Length; slot++)
        {
            Compartment store = stores[slot];
            // Uses the same packing as FurnitureBed.IdOf and FurnitureChair.IdOf, which both use
            // slot 0.
            long compartmentKey = SettlementFurnishing.Pack(buildingId, piece.Index, slot);
            // The moving half, built in its own frame so the compartment can slide or swing it as a
            // whole.
            Node3D face = new() { Name = "Moving" };
            Color tone = painted.Lightened(0.06f);
            // One centimetre smaller than the slot, leaving a 5 mm gap all round.
            Box(face, new Vector3(store.Width - 0.01f, store.Height - 0.01f, 0.025f), Vector3.Zero, tone);
            if (store.Motion == CompartmentMotion.Drawer)
            {
                // An open-topped box behind the front: a floor, two sides and a back, then the knob.
                float depth = deep * 0.8f;
                float width = store.Width - 0.06f;
                float along = store.Height * 0.75f;
                float floorTop = -store.Height / 2f + 0.02f;
                Box(face, new Vector3(width, 0.015f, depth), new Vector3(0, floorTop, -depth / 2f), wood.Lightened(0.15f));
                Box(face, new Vector3(0.015f, along, depth), new Vector3(-width / 2f, floorTop + along / 2f, -depth / 2f), wood.Lightened(0.15f));
                Box(face, new Vector3(0.015f, along, depth), new Vector3(width / 2f, floorTop + along / 2f, -depth / 2f), wood.Lightened(0.15f));
                Box(face, new Vector3(width, along, 0.015f), new Vector3(0, floorTop + along / 2f, -depth), wood.Lightened(0.15f));
                // Knob width is capped: a 0.5 m front gets 0.12, a 0.3 m front 0.09. It sits proud
                // of the 0.025 m front.
                Box(face, new Vector3(Mathf.Min(0.12f, store.Width * 0.3f), 0.025f, 0.025f), new Vector3(0f, 0f, 0.025f), Knob);
            }
            else
            {
                // A door. Its knob sits near one edge, and the way the door hangs picks the side.
                float leaf = store.Motion == CompartmentMotion.DoorLeft ? 1f : -1f;
                Box(face, new Vector3(0.02f, Mathf.Min(0.14f, store.Height * 0.3f), 0.025f), new Vector3(leaf * (store.Width / 2f - 0.05f), 0f, 0.025f), Knob);
            }
            FurnitureCompartment comp = FurnitureCompartment.Create(compartmentKey, store, NounOf(piece.Kind, store.Motion),
                new Vector3(store.X, store.Y, deep / 2f - 0.0125f), deep, face, isOpen(compartmentKey));
            node.AddChild(comp);
            compartments.Add(comp);
        }

        return node;
    }

    private static (float X, float Z)[] Corners(float x, float z)
    {
        return [(-x, -z), (x, -z), (-x, z), (x, z)];
    }

    // Pieces that share a size share geometry. A building's dozens of pieces would otherwise allocate
    // their own. Sizes are rounded to the millimetre.
    private static BoxMesh BoxOf(Vector3 size)
    {
        // For example, (0.06, 0.35, 0.06) keys as (60, 350, 60).
        Vector3 key = (size * 1000f).Round();
        return Boxes.TryGetValue(key, out BoxMesh? box) ? box : Boxes[key] = new BoxMesh { Size = size };
    }

    private static StandardMaterial3D MaterialOf(Color c)
    {
        int key = (int)c.ToRgba32();
        return Materials.TryGetValue(key, out StandardMaterial3D? m)
            ? m : Materials[key] = new StandardMaterial3D { AlbedoColor = c, Roughness = 0.8f };
    }
}
