using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// The built dungeons: one room node per slot and floor, made on first need from the seeded
/// <see cref="DungeonLayout"/> at <see cref="TaprootChamber.Centre"/>. A room is its hull - a
/// floor over the open cells, a ceiling at <see cref="TaprootChamber.Height"/> over rooms and
/// <see cref="TaprootChamber.LowHeight"/> over corridors, walls up to it around them - one
/// collider over the hull, its dressing and wells, and the doors and code pads of
/// <see cref="DungeonDoors"/>.
/// </summary>
public sealed partial class TaprootChambers : Node3D
{
    private readonly Dictionary<(int Slot, int Floor), Node3D> _rooms = new();

    /// <summary>The root field the dungeons belong to.</summary>
    public RootField Field { get; init; }

    /// <summary>The slots and floors built so far.</summary>
    public IReadOnlyCollection<(int Slot, int Floor)> Built => _rooms.Keys;

    /// <summary>Whether the room of this slot and floor has been built.</summary>
    public bool Has(int slot, int floor) => _rooms.ContainsKey((slot, floor));

    /// <summary>Builds the room of a node's slot and floor, if the network knows the node.</summary>
    public void EnsureFor(MonolithId node, int floor)
    {
        if (WorldRuntime.Current is not { } world || Field?.Network is not { } network) return;
        int slot = network.SlotOf(node);
        if (slot >= 0) Ensure(slot, world, floor);
    }

    /// <summary>Builds the room of a slot and floor unless it stands already, and returns it.</summary>
    public Node3D Ensure(int slot, WorldRuntime world, int floor)
    {
        if (slot < 0 || floor < 0) return null;
        if (_rooms.TryGetValue((slot, floor), out var built)) return built;
        var layout = DungeonLayout.For(world.Seed, slot, floor);
        var centre = TaprootChamber.Centre(world.ChamberDistrictX, slot, floor);
        bool unlocked = Field?.IsBossDoorUnlockedSlot(slot) ?? false;
        var room = Build(slot, centre, layout, floor > 0, unlocked);
        AddChild(room);
        _rooms[(slot, floor)] = room;
        RefreshBossExits();
        return room;
    }

    /// <summary>Keeps the built Return Gates in step with the field's rooted nodes.</summary>
    public override void _Ready()
    {
        if (Field is null) return;
        // Rooting a node is its Warden falling; a reset unroots it and says so through UnlockChanged.
        Field.NodeRooted += (_, _, _) => RefreshBossExits();
        Field.UnlockChanged += RefreshBossExits;
    }

    /// <summary>Lights or seals the Return Gate of every built floor by whether its node is rooted.</summary>
    private void RefreshBossExits()
    {
        if (Field?.Network is not { } network) return;
        foreach (var ((slot, _), room) in _rooms)
            if (slot < network.Nodes.Count)
                RefreshBossExitState(room, Field.IsRooted(network.Nodes[slot].Id));
    }

    /// <summary>
    /// One floor of a dungeon, outside the scene tree, centred on <paramref name="origin"/>: the hull
    /// and its collider, the corridor dressing, the wells (up where <paramref name="hasStairsUp"/>,
    /// down on a middle floor, the Return Gate on the bottom one, dim until
    /// <see cref="RefreshBossExitState"/>), and the doors and clues.
    /// </summary>
    public static Node3D Build(int slot, Vector3 origin, DungeonLayout layout, bool hasStairsUp, bool bossDoorUnlocked)
    {
        var theme = BossSpecs.ThemeOf(BossSpecs.ArchetypeFor(layout.WorldSeedValue, slot));
        var plating = new StandardMaterial3D { AlbedoColor = new Color(0.16f, 0.17f, 0.19f), Roughness = 0.8f };
        var primary = new StandardMaterial3D { AlbedoColor = theme.Primary };
        var secondary = new StandardMaterial3D { AlbedoColor = theme.Secondary };

        var room = new Node3D { Name = $"Chamber_{slot}_{layout.Floor}", Position = origin };
        var mesh = ShellMesh(layout);
        mesh.SurfaceSetMaterial(0, plating);
        room.AddChild(new MeshInstance3D { Name = "Hull", Mesh = mesh });
        var body = new StaticBody3D { Name = "Collision" };
        body.AddChild(new CollisionShape3D
        {
            Shape = new ConcavePolygonShape3D { Data = mesh.GetFaces(), BackfaceCollision = true },
        });
        room.AddChild(body);

        Dress(room, layout, plating, theme);
        if (hasStairsUp)
            Well(room, "Ascent", layout.Stairs, layout.StairsDirection, plating, DungeonDoors.UnlockedGlowColor);
        if (layout.HasStairsDown)
            Well(room, "Descent", layout.StairsDown, layout.StairsDownDirection, plating, theme.Glow);
        if (layout.HasBossExit)
        {
            var exit = Well(room, "BossExit", layout.BossExit, layout.BossExitDirection, plating, DungeonDoors.LockedGlowColor);
            room.AddChild(new MeshInstance3D
            {
                Name = "BossExitRing",
                Mesh = new TorusMesh { InnerRadius = 1.7f, OuterRadius = 2f },
                MaterialOverride = DungeonDoors.GlowMat(theme.Glow, 1.5f),
                Position = exit + new Vector3(0f, 0.05f, 0f),
            });
            room.AddChild(new MeshInstance3D
            {
                Name = "BossExitBeacon",
                Mesh = new CylinderMesh { TopRadius = 0.35f, BottomRadius = 0.35f, Height = 8f },
                MaterialOverride = DungeonDoors.GlowMat(DungeonDoors.UnlockedGlowColor, 3f),
                Position = exit + new Vector3(0f, 4f, 0f),
            });
            RefreshBossExitState(room, warden: false);
        }

        DungeonDoors.BuildForLevel(room, slot, layout, plating, primary, secondary, theme, bossDoorUnlocked);
        return room;
    }

    /// <summary>
    /// The Return Gate of a built floor: its beacon shown and its light bright cyan once the
    /// <paramref name="warden"/> has fallen, hidden and dim crimson while it lives. A floor without
    /// a gate is left as it is.
    /// </summary>
    public static void RefreshBossExitState(Node3D room, bool warden)
    {
        if (room.GetNodeOrNull<MeshInstance3D>("BossExitBeacon") is { } beacon)
            beacon.Visible = warden;
        if (room.GetNodeOrNull<OmniLight3D>("BossExitLight") is { } light)
        {
            light.LightColor = warden ? DungeonDoors.UnlockedGlowColor : DungeonDoors.LockedGlowColor;
            light.LightEnergy = warden ? 3.2f : 0.9f;
        }
    }

    /// <summary>
    /// A well's pad, arch and light, named <paramref name="name"/> + Pad, Arch and Light, on the
    /// chamber-local point <paramref name="at"/> with the arch across <paramref name="direction"/>.
    /// Returns the pad's centre on the floor.
    /// </summary>
    private static Vector3 Well(Node3D room, string name, Vector2 at, Vector2 direction, Material plating, Color glow)
    {
        var centre = new Vector3(at.X, 0f, at.Y);
        room.AddChild(new MeshInstance3D
        {
            Name = name + "Pad",
            Mesh = new CylinderMesh { TopRadius = 1.6f, BottomRadius = 1.6f, Height = 0.08f },
            MaterialOverride = DungeonDoors.GlowMat(glow, 0.8f),
            Position = centre + new Vector3(0f, 0.04f, 0f),
        });
        var arch = RibMesh();
        arch.SurfaceSetMaterial(0, plating);
        room.AddChild(new MeshInstance3D
        {
            Name = name + "Arch",
            Mesh = arch,
            Position = centre,
            Basis = new Basis(Vector3.Up, Mathf.Atan2(direction.X, direction.Y)),
        });
        room.AddChild(new OmniLight3D
        {
            Name = name + "Light",
            LightColor = glow,
            LightEnergy = 1.2f,
            OmniRange = 9f,
            Position = centre + new Vector3(0f, 3f, 0f),
        });
        return centre;
    }

    /// <summary>
    /// The corridor and chamber dressing: amber and cyan floor strips down each hall, a lintel over
    /// each doorway, warning chevrons and a light at the boss room's gate, beams under each
    /// chamber's vault, and a ring on the boss room's floor.
    /// </summary>
    private static void Dress(Node3D room, DungeonLayout layout, Material plating, BossTheme theme)
    {
        var amber = new List<Transform3D>();
        var cyan = new List<Transform3D>();
        var lintels = new List<Transform3D>();
        var chevrons = new List<Transform3D>();
        for (int li = 0; li < layout.Corridors.Count; li++)
        {
            var hall = layout.Corridors[li];
            for (int s = 0; s + 1 < hall.Length; s++)
            {
                var mid = (hall[s] + hall[s + 1]) * 0.5f;
                if (!layout.IsOpen(mid.X, mid.Y) || layout.IsRoomCell(DungeonLayout.CellOf(mid.X), DungeonLayout.CellOf(mid.Y))) continue;
                var along = (hall[s + 1] - hall[s]).Normalized();
                var side = new Vector2(-along.Y, along.X) * 1.7f;
                var basis = new Basis(Vector3.Up, Mathf.Atan2(along.X, along.Y));
                if (layout.IsOpen(mid.X + side.X, mid.Y + side.Y))
                    amber.Add(new Transform3D(basis, new Vector3(mid.X + side.X, 0.02f, mid.Y + side.Y)));
                if (layout.IsOpen(mid.X - side.X, mid.Y - side.Y))
                    cyan.Add(new Transform3D(basis, new Vector3(mid.X - side.X, 0.02f, mid.Y - side.Y)));
            }
            var (a, b) = layout.Links[li];
            foreach (var (end, step, roomIndex) in new[] { (0, 1, a), (hall.Length - 1, -1, b) })
            {
                // The doorway is the first waypoint out of the room's cells, walking in from its end.
                int i = end;
                while (i >= 0 && i < hall.Length && layout.IsRoomCell(DungeonLayout.CellOf(hall[i].X), DungeonLayout.CellOf(hall[i].Y))) i += step;
                if (i < 0 || i >= hall.Length || i == end) continue;
                var door = hall[i];
                var outward = (hall[i] - hall[i - step]).Normalized();
                var basis = new Basis(Vector3.Up, Mathf.Atan2(outward.X, outward.Y));
                lintels.Add(new Transform3D(basis, new Vector3(door.X, TaprootChamber.LowHeight - 0.25f, door.Y)));
                if (roomIndex != layout.BossIndex) continue;
                // Three chevrons down the hall, each two bars pointing into the boss room.
                for (int c = 1; c <= 3; c++)
                {
                    var at = door + outward * (1.2f * c);
                    foreach (float lean in new[] { 0.6f, -0.6f })
                    {
                        var bar = new Basis(Vector3.Up, Mathf.Atan2(outward.X, outward.Y) + lean);
                        var offset = new Vector2(-outward.Y, outward.X) * (lean > 0f ? 0.45f : -0.45f);
                        chevrons.Add(new Transform3D(bar, new Vector3(at.X + offset.X, 0.03f, at.Y + offset.Y)));
                    }
                }
                if (room.GetNodeOrNull("BossGateLight") is null)
                    room.AddChild(new OmniLight3D
                    {
                        Name = "BossGateLight",
                        LightColor = theme.Light,
                        LightEnergy = 1.6f,
                        OmniRange = 10f,
                        Position = new Vector3(door.X, 4f, door.Y),
                    });
            }
        }
        room.AddChild(Instances("AmberStrips", new BoxMesh { Size = new Vector3(0.14f, 0.03f, 2f) }, amber, DungeonDoors.GlowMat(new Color(1f, 0.62f, 0.16f), 1.2f)));
        room.AddChild(Instances("CyanStrips", new BoxMesh { Size = new Vector3(0.14f, 0.03f, 2f) }, cyan, DungeonDoors.GlowMat(new Color(0.2f, 0.85f, 0.95f), 1.2f)));
        room.AddChild(Instances("BulkheadLintels", new BoxMesh { Size = new Vector3(DungeonLayout.CorridorHalfWidth * 2f + 0.6f, 0.5f, 0.6f) }, lintels, plating));
        room.AddChild(Instances("BossGateChevrons", new BoxMesh { Size = new Vector3(0.18f, 0.03f, 1.1f) }, chevrons, DungeonDoors.GlowMat(theme.Glow, 1.4f)));

        var beams = new List<Transform3D>();
        foreach (var chamber in layout.Rooms)
        {
            if (chamber.Kind is DungeonRoomKind.Alcove) continue;
            for (int k = -1; k <= 1; k++)
                beams.Add(new Transform3D(Basis.FromScale(new Vector3(chamber.Radius * 2.4f, 1f, 1f)),
                    new Vector3(chamber.Centre.X, TaprootChamber.Height - 0.35f, chamber.Centre.Y + k * chamber.Radius * 0.5f)));
            if (chamber.Kind is DungeonRoomKind.Boss)
            {
                float ring = chamber.Radius * 0.78f;
                room.AddChild(new MeshInstance3D
                {
                    Name = $"Room{chamber.Index}OuterRing",
                    Mesh = new TorusMesh { InnerRadius = ring - 0.35f, OuterRadius = ring },
                    MaterialOverride = DungeonDoors.GlowMat(theme.Primary, 0.9f),
                    Position = new Vector3(chamber.Centre.X, 0.02f, chamber.Centre.Y),
                });
            }
        }
        // A beam is stretched across its chamber and a little past; the rock hides what passes the walls.
        room.AddChild(Instances("VaultBeams", new BoxMesh { Size = new Vector3(1f, 0.5f, 0.6f) }, beams, plating));
    }

    /// <summary>One multimesh of <paramref name="mesh"/> at each of <paramref name="places"/>.</summary>
    private static MultiMeshInstance3D Instances(string name, Mesh mesh, List<Transform3D> places, Material material)
    {
        var multi = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = places.Count };
        for (int i = 0; i < places.Count; i++) multi.SetInstanceTransform(i, places[i]);
        return new MultiMeshInstance3D { Name = name, Multimesh = multi, MaterialOverride = material };
    }

    /// <summary>Sets the vault door of every built floor of a slot locked or unlocked.</summary>
    public void RefreshBossDoor(int slot, bool unlocked, bool playEffects)
    {
        foreach (var ((roomSlot, _), room) in _rooms)
            if (roomSlot == slot)
                DungeonDoors.RefreshBossDoorState(room, unlocked, playEffects);
    }

    /// <summary>
    /// A room's hull, local to its centre, as one surface: a floor quad over each open cell, a
    /// ceiling above it, and a wall up to that ceiling on each side an open cell shares with a
    /// closed one. Every face looks into the open ground.
    /// </summary>
    public static ArrayMesh ShellMesh(DungeonLayout layout)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        const float floor = 0f;
        float c = DungeonLayout.Cell;
        for (int iz = 0; iz < DungeonLayout.Size; iz++)
        {
            for (int ix = 0; ix < DungeonLayout.Size; ix++)
            {
                if (!layout.IsOpenCell(ix, iz)) continue;
                float ceiling = layout.IsRoomCell(ix, iz) ? TaprootChamber.Height : TaprootChamber.LowHeight;
                float x0 = DungeonLayout.CentreOf(ix) - c * 0.5f, x1 = x0 + c;
                float z0 = DungeonLayout.CentreOf(iz) - c * 0.5f, z1 = z0 + c;
                Quad(vertices, normals, new(x0, floor, z0), new(x1, floor, z0), new(x1, floor, z1), new(x0, floor, z1), Vector3.Up);
                Quad(vertices, normals, new(x0, ceiling, z0), new(x0, ceiling, z1), new(x1, ceiling, z1), new(x1, ceiling, z0), Vector3.Down);
                if (!layout.IsOpenCell(ix - 1, iz))
                    Quad(vertices, normals, new(x0, floor, z0), new(x0, floor, z1), new(x0, ceiling, z1), new(x0, ceiling, z0), Vector3.Right);
                if (!layout.IsOpenCell(ix + 1, iz))
                    Quad(vertices, normals, new(x1, floor, z1), new(x1, floor, z0), new(x1, ceiling, z0), new(x1, ceiling, z1), Vector3.Left);
                if (!layout.IsOpenCell(ix, iz - 1))
                    Quad(vertices, normals, new(x1, floor, z0), new(x0, floor, z0), new(x0, ceiling, z0), new(x1, ceiling, z0), Vector3.Back);
                if (!layout.IsOpenCell(ix, iz + 1))
                    Quad(vertices, normals, new(x0, floor, z1), new(x1, floor, z1), new(x1, ceiling, z1), new(x0, ceiling, z1), Vector3.Forward);
            }
        }
        return Surface(vertices, normals);
    }

    /// <summary>
    /// A rib arch across a corridor, local to its foot line: two posts up the walls at
    /// ±<see cref="RibSpan"/> and a round arch between them, a square bar
    /// 2 × <see cref="RibHalfThickness"/> thick, all under the corridor's ceiling.
    /// </summary>
    public static ArrayMesh RibMesh()
    {
        // The bar's centre line in the arch's plane: up one post, over the arch, down the other.
        var line = new List<Vector2> { new(RibSpan, 0f) };
        for (int i = 0; i <= RibSegments; i++)
        {
            float angle = Mathf.Pi * i / RibSegments;
            line.Add(new Vector2(RibSpan * Mathf.Cos(angle), RibSpring + RibSpan * Mathf.Sin(angle)));
        }
        line.Add(new Vector2(-RibSpan, 0f));

        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        for (int i = 0; i + 1 < line.Count; i++)
        {
            Vector2 a = line[i], b = line[i + 1];
            // Each end is offset across the line as it runs at that end, so the bar's faces meet.
            Vector2 na = Across(line, i), nb = Across(line, i + 1);
            float t = RibHalfThickness;
            Vector3 A(Vector2 n, float s, float z, Vector2 p) => new(p.X + n.X * s, p.Y + n.Y * s, z);
            var across = new Vector3((na + nb).X, (na + nb).Y, 0f).Normalized();
            Quad(vertices, normals, A(na, t, -t, a), A(nb, t, -t, b), A(nb, t, t, b), A(na, t, t, a), across);
            Quad(vertices, normals, A(na, -t, -t, a), A(na, -t, t, a), A(nb, -t, t, b), A(nb, -t, -t, b), -across);
            Quad(vertices, normals, A(na, -t, t, a), A(na, t, t, a), A(nb, t, t, b), A(nb, -t, t, b), Vector3.Back);
            Quad(vertices, normals, A(na, -t, -t, a), A(nb, -t, -t, b), A(nb, t, -t, b), A(na, t, -t, a), Vector3.Forward);
        }
        return Surface(vertices, normals);
    }

    /// <summary>One triangle surface of these faces.</summary>
    private static ArrayMesh Surface(List<Vector3> vertices, List<Vector3> normals)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>Half the width between a rib's posts, its bar's centre line.</summary>
    private const float RibSpan = 2.2f;
    /// <summary>Where a rib's posts turn into its arch.</summary>
    private const float RibSpring = 3f;
    private const float RibHalfThickness = 0.15f;
    private const int RibSegments = 12;

    /// <summary>The unit normal of a polyline at point i, in its plane, averaged over its two segments.</summary>
    private static Vector2 Across(List<Vector2> line, int i)
    {
        var along = (line[Math.Min(i + 1, line.Count - 1)] - line[Math.Max(i - 1, 0)]).Normalized();
        return new Vector2(along.Y, -along.X);
    }

    /// <summary>Two triangles over the corners a, b, c, d, all facing <paramref name="normal"/>.</summary>
    private static void Quad(List<Vector3> vertices, List<Vector3> normals, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
    {
        // Godot's front faces wind clockwise; the order is flipped where the corners run the other way.
        bool flip = (b - a).Cross(c - a).Dot(normal) > 0f;
        if (flip) vertices.AddRange([a, c, b, a, d, c]);
        else vertices.AddRange([a, b, c, a, c, d]);
        for (int i = 0; i < 6; i++) normals.Add(normal);
    }
}
