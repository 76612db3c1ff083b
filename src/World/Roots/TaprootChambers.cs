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
/// collider over the hull, and the doors and code pads of <see cref="DungeonDoors"/>.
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
        var theme = BossSpecs.ThemeOf(BossSpecs.ArchetypeFor(world.Seed, slot));
        var plating = new StandardMaterial3D { AlbedoColor = new Color(0.16f, 0.17f, 0.19f), Roughness = 0.8f };
        var primary = new StandardMaterial3D { AlbedoColor = theme.Primary };
        var secondary = new StandardMaterial3D { AlbedoColor = theme.Secondary };

        var room = new Node3D { Name = $"Chamber_{slot}_{floor}", Position = centre };
        AddChild(room);
        var mesh = ShellMesh(layout);
        mesh.SurfaceSetMaterial(0, plating);
        room.AddChild(new MeshInstance3D { Name = "Hull", Mesh = mesh });
        var body = new StaticBody3D { Name = "Collision" };
        body.AddChild(new CollisionShape3D
        {
            Shape = new ConcavePolygonShape3D { Data = mesh.GetFaces(), BackfaceCollision = true },
        });
        room.AddChild(body);

        bool unlocked = Field?.IsBossDoorUnlockedSlot(slot) ?? false;
        DungeonDoors.BuildForLevel(room, slot, layout, plating, primary, secondary, theme, unlocked);
        _rooms[(slot, floor)] = room;
        return room;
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
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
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
