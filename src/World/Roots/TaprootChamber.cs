using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Roots;

/// A walkable chamber a beacon's Taproot forms under the basin.
///
/// Generated, not authored: an open world asks for a great many of these over a
/// long run, so one scene per beacon is the wrong unit.
public static class TaprootChamber
{
    /// Height above the slot centre of the ceiling.
    public const float Height = 10f;

    public const float LowHeight = 5.5f;

    /// Distance between two slots along the z axis.
    public const float Spacing = 224f;

    /// A fixed number of slots rather than a grid the length of the frontier.
    public const int MaxSlots = 24;

    /// Floors are 640 m apart in X.
    public const int MaxFloors = 4;

    /// <summary>
    /// For example, floor 2 of a slot sits at districtX + 1280.
    /// </summary>
    public const float FloorStride = 640f;

    /// The hall's floor plane. The room masses around it are the same size for
    /// every slot, so one number serves the whole grid.
    public const float FloorY = 60f;

    /// The height reported over rock rather than open floor.
    public const float WallY = 69.7f;

    /// Clear ground past the world's border before the chambers begin.
    public const float DistrictGap = 2000f;

    /// <summary>
    /// It is compared squared, so a point counts if it is within 5.76 m² on the xz plane.
    /// </summary>
    public const float ExitReach = 2.4f;

    /// At most seven bodies in a pack.
    public const int PackPlaces = 7;

    /// The most world-spawned ambient creatures a slot holds at once.
    public const int AmbientCap = 8;

    /// How far a new ambient pocket keeps from where survivors stand, beyond a room's radius.
    public const float AmbientApart = 12f;

    /// The wait before the next ambient wave: 40 to 90 seconds.
    public static ulong AmbientDelayMs(Random rng) => (ulong)rng.Next(40000, 90001);

    /// Between one and three, capped so a slot never holds more than AmbientCap ambient creatures.
    public static int AmbientCount(Random rng, int live) => live < AmbientCap ? Math.Min(1 + rng.Next(0, 3), AmbientCap - live) : 0;

    /// A random room the live ambient crowd has no standing place in. -1 when
    /// every such room has someone in it.
    public static int AmbientRoom(DungeonLayout layout, IReadOnlyList<Vector2> survivors, Random rng)
    {
        List<int> open = [];
        foreach (DungeonRoom room in layout.Rooms)
        {
            // Only chambers ever receive ambient creatures.
            if (room.Kind is not DungeonRoomKind.Chamber)
                continue;
            // A room qualifies only if every survivor stands at least Radius + AmbientApart from
            // its centre. With no survivors, every chamber qualifies.
            bool taken = true;
            foreach (Vector2 point in survivors)
                taken &= point.DistanceTo(room.Centre) >= room.Radius + AmbientApart;
            if (taken)
                open.Add(room.Index);
        }

        return open.Count == 0 ? -1 : open[rng.Next(open.Count)];
    }

    /// The slot's floor count: 2 to 4, grown with the slot number.
    public static int FloorCount(int worldSeed, int slot)
    {
        // A negative slot is read as slot 0.
        int s = Math.Max(0, slot);
        // The roll comes from the seed and slot alone, so every peer computes the same count. The
        // product is formed in long and truncated to uint, so it wraps rather than overflowing.
        uint roll = WorldSeed.Mix((uint)(worldSeed ^ 0x464C4F52), (uint)(s * 2654435761L + 19));
        // Slot 0 always has 2 floors, slots 1 and 2 have 2 or 3, slots 3 to 5 have 3, and later
        // slots have 3 or 4.
        return s switch
        {
            0 => 2,
            <= 2 => 2 + (int)(roll % 2),
            <= 5 => 3,
            _ => 3 + (int)(roll % 2),
        };
    }

    /// Where this round's dungeons stand: past the whole world radius and its falloff,
    /// on the x axis.
    public static float DistrictX(WorldPreset preset)
        => preset.WorldRadius + preset.EdgeFalloff + DistrictGap;

    /// Where a slot's room is centred. 224 m apart along z; floors step out along x.
    public static Vector3 Centre(float districtX, int slot, int floor = 0)
        => new(districtX + Math.Clamp(floor, 0, MaxFloors - 1) * FloorStride, FloorY, slot * Spacing);

    /// A chamber-local point placed on the slot, in world coordinates.
    public static Vector3 ToWorld(Vector3 centre, Vector2 local)
        => new(centre.X + local.X, centre.Y, centre.Z + local.Y);

    /// Which slot and floor this point is over, answered from coordinates alone: the
    /// nearest slot and floor whose centre lies within 96 m of the point.
    public static bool TryAt(float districtX, int worldSeed, float x, float z, out int slot, out int floor)
    {
        slot = -1;
        floor = -1;
        // Slots are 224 m apart but only match within 96 m. For example, z = 300 is slot 1 (76 m
        // off), while z = 330 (106 m off) lies in no slot.
        int s = (int)MathF.Round(z / Spacing);
        if (s < 0 || s >= MaxSlots || MathF.Abs(z - s * Spacing) >= 96f)
            return false;
        int f = (int)MathF.Round((x - districtX) / FloorStride);
        // Floors past this slot's own count are rejected, which depends on the seed.
        int count = FloorCount(worldSeed, s);
        if (f < 0 || f >= count || MathF.Abs(x - (districtX + f * FloorStride)) >= 96f)
            return false;
        slot = s;
        floor = f;
        return true;
    }

    /// <summary>
    /// Unlike TryAt, this needs no seed and accepts any floor below MaxFloors, so it can name a
    /// slot on a floor that TryAt rejects.
    /// </summary>
    public static int SlotAt(float districtX, float x, float z)
    {
        int floor = (int)MathF.Round((x - districtX) / FloorStride);
        if (floor < 0 || floor >= MaxFloors || MathF.Abs(x - (districtX + floor * FloorStride)) >= 96f)
            return -1;
        int slot = (int)MathF.Round(z / Spacing);
        if (slot < 0 || slot >= MaxSlots || MathF.Abs(z - slot * Spacing) >= 96f)
            return -1;
        return slot;
    }

    public static int FloorAt(float districtX, float x, float z)
        => SlotAt(districtX, x, z) < 0 ? -1 : (int)MathF.Round((x - districtX) / FloorStride);

    /// The ground height under a chamber-world point, or null if there is no chamber there.
    public static float? GroundAt(float districtX, int worldSeed, float x, float z)
    {
        if (!TryAt(districtX, worldSeed, x, z, out int slot, out int floor))
            return null;
        DungeonLayout layout = DungeonLayout.For(worldSeed, slot, floor);
        float floorX = districtX + floor * FloorStride;
        // IsOpen takes coordinates relative to this floor's centre: x from floorX, z from the
        // slot's centre.
        return layout.IsOpen(x - floorX, z - slot * Spacing) ? FloorY : WallY;
    }

    /// Where to aim next on the way from one point to another in the chamber world.
    /// `to` comes back whenever the two points are not on the same slot and floor, or
    /// when the route's next step is the target itself.
    public static Vector3 RouteStep(float districtX, int worldSeed, Vector3 from, Vector3 to)
    {
        if (!TryAt(districtX, worldSeed, (float)from.X, (float)from.Z, out int fs, out int ff) || !TryAt(districtX, worldSeed, (float)to.X, (float)to.Z, out int ts, out int tf))
            return to;
        if (fs != ts || ff != tf)
            return to;

        Vector3 centre = Centre(districtX, fs, ff);
        Vector2 target = ToLocal(centre, to);
        Vector2 step = DungeonRoute.For(worldSeed, fs, ff).Step(ToLocal(centre, from), target);
        // When the next step is the target, `to` comes back unchanged so its height is kept.
        // Intermediate steps take to.Y.
        return step == target ? to : new Vector3(centre.X + step.X, to.Y, centre.Z + step.Y);
    }

    public static Vector2 ToLocal(Vector3 centre, Vector3 world)
        => new(world.X - centre.X, world.Z - centre.Z);

    /// The stairwell up, in world coordinates.
    public static Vector3 ExitPoint(Vector3 centre, DungeonLayout layout)
        => ToWorld(centre, layout.Stairs);

    /// Within reach of the stairwell and below the ceiling.
    public static bool AtStairs(Vector3 centre, DungeonLayout layout, Vector3 point)
    {
        Vector3 exit = ExitPoint(centre, layout);
        float dx = (float)(point.X - exit.X);
        float dz = (float)(point.Z - exit.Z);
        // With FloorY at 60 and Height at 10, a point at y 70 or above no longer counts.
        return dx * dx + dz * dz <= ExitReach * ExitReach && point.Y < centre.Y + Height;
    }

    public static Vector3 DescentPoint(Vector3 centre, DungeonLayout layout)
        => ToWorld(centre, layout.StairsDown);

    public static bool AtStairsDown(Vector3 centre, DungeonLayout layout, Vector3 point)
    {
        // Layouts without a stairwell down never match, whatever StairsDown holds.
        if (!layout.HasStairsDown)
            return false;
        Vector3 exit = DescentPoint(centre, layout);
        float dx = (float)(point.X - exit.X);
        float dz = (float)(point.Z - exit.Z);
        return dx * dx + dz * dz <= ExitReach * ExitReach && point.Y < centre.Y + Height;
    }

    public static Vector3 BossExitPoint(Vector3 centre, DungeonLayout layout)
        => ToWorld(centre, layout.BossExit);

    public static bool AtBossExit(Vector3 centre, DungeonLayout layout, Vector3 point)
    {
        if (!layout.HasBossExit)
            return false;
        Vector3 exit = BossExitPoint(centre, layout);
        float dx = (float)(point.X - exit.X);
        float dz = (float)(point.Z - exit.Z);
        return dx * dx + dz * dz <= ExitReach * ExitReach && point.Y < centre.Y + Height;
    }

    /// The arrival point on the chamber floor a death happened over, for a respawn there.
    public static bool TryRespawnPoint(float districtX, int worldSeed, Vector3 deathPosition, int peerIndex, out Vector3 spawnPosition, out int slot, out int floor, out int floorCount)
    {
        if (!TryAt(districtX, worldSeed, (float)deathPosition.X, (float)deathPosition.Z, out slot, out floor))
        {
            spawnPosition = Vector3.Zero;
            floorCount = 0;
            return false;
        }

        floorCount = FloorCount(worldSeed, slot);
        Vector3 centre = Centre(districtX, slot, floor);
        DungeonLayout layout = DungeonLayout.For(worldSeed, slot, floor);
        // A negative peer index is read as 0.
        spawnPosition = ToWorld(centre, layout.Arrival(Math.Max(0, peerIndex)));
        return true;
    }

    /// Clamped between 2 and 6.
    public static int GroupSize(int ordinal, int rooted) => Math.Clamp(2 + ordinal + (rooted + 1) / 2, 2, 6);

    /// Three bodies, one more per rooted checkpoint, up to PackPlaces.
    public static int PackSize(int rooted) => Math.Min(PackPlaces, 3 + rooted);

    /// The higher of ring and rooted count plus a third of their sum, capped at 8.
    public static int DungeonTier(int continentRing, int rootedCount)
    {
        int ring = Math.Max(0, continentRing);
        int rooted = Math.Max(0, rootedCount);
        // Negative inputs are read as 0. For example, ring 3 with 2 rooted gives 3 + 5/3 = 4.
        return Math.Clamp(Math.Max(ring, rooted) + (ring + rooted) / 3, 0, 8);
    }

    /// <summary>
    /// An elite appears from the second ordinal on, or at any tier of 1 or more.
    /// </summary>
    public static bool HasChamberElite(int ordinal, int tier) => ordinal >= 2 || tier >= 1;

    /// <summary>
    /// This uses the elite's gate, then also needs a Bilemaw or Ashen warden, or a tier of 2 or
    /// more.
    /// </summary>
    public static bool HasAcidSpitterGuard(int ordinal, int tier, WardenArchetype archetype)
        => (ordinal >= 2 || tier >= 1) && (archetype is WardenArchetype.Bilemaw or WardenArchetype.Ashen || tier >= 2);

    public static float GuardToughness(int ordinal, int tier, bool elite)
    {
        // An ordinal below 1 is read as 1. For example, a non-elite at tier 5, ordinal 3 gets 1 +
        // 0.6 + 0.14 = 1.74. An elite at tier 8, ordinal 1 would get 3.13, which is capped to
        // 2.85.
        int t = Math.Clamp(tier, 0, 8);
        int o = Math.Max(1, ordinal);
        return elite ? MathF.Min(2.85f, 1.85f + t * 0.16f + (o - 1) * 0.08f)
                     : MathF.Min(2.10f, 1.00f + t * 0.12f + (o - 1) * 0.07f);
    }
}
