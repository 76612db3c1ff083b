/*
 * Decides whether points and building pieces lie under other pieces that can shelter them. Each
 * sheltering piece, whether a PiecePlacement or a BuildRecord, becomes a Cover: a centre, a
 * horizontal forward direction and half extents taken from the item's world size or a fixed table.
 * Covers tests one point against one such rectangle. IsPointSheltered, IsRecordSheltered and
 * ShelteredMask run that test over candidate pieces, skipping the piece being tested and any piece
 * an isStanding filter rejects.
 */
using System;
using System.Collections.Generic;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Building;

public static class BuildingShelter
{
    /// <summary>
    /// A rectangle in the horizontal plane at height Y, turned to face the forward direction.
    /// HalfWidth runs across that direction and HalfDepth along it.
    /// </summary>
    public readonly record struct Cover(
        float X, float Y, float Z,
        float ForwardX, float ForwardZ,
        float HalfWidth, float HalfDepth)
    {
        public float X { get; init; } = X;
        public float Y { get; init; } = Y;
        public float Z { get; init; } = Z;
        public float ForwardX { get; init; } = ForwardX;
        public float ForwardZ { get; init; } = ForwardZ;
        public float HalfWidth { get; init; } = HalfWidth;
        public float HalfDepth { get; init; } = HalfDepth;
    }

    /// <summary>
    /// A cover must sit at least this far above a point's Y to count, so pieces at the same height
    /// as the point never shelter it.
    /// </summary>
    private const float MinClearance = 0.15f;
    private const float EdgeMargin = 0.05f;

    public static bool IsCoverKind(BuildKind kind)
        => kind.IsRoof()
           || kind is BuildKind.Foundation or BuildKind.Wall or BuildKind.Doorway
                   or BuildKind.Floor or BuildKind.Window or BuildKind.WideWindow
                   or BuildKind.Balcony or BuildKind.WallAngle or BuildKind.GateFrame
                   or BuildKind.Arch;

    /// <summary>
    /// Registered items are judged by their kind. The literal id list is used only for ids the item
    /// database does not have.
    /// </summary>
    public static bool IsCoverPiece(string pieceId)
    {
        if (ItemDatabase.Has(pieceId))
            return IsCoverKind(BuildKinds.Of(ItemDatabase.Get(pieceId)));

        return pieceId is "wood_roof" or "wood_wall" or "wood_floor" or "stone_wall"
            or "wood_foundation" or "concrete_window" or "stone_foundation" or "concrete_balcony"
            or "wood_doorway" or "stone_window" or "stone_doorway" or "wood_window";
    }

    /// <summary>
    /// WorldSize X becomes width and Z becomes depth. Unknown ids fall back to the table, whose
    /// default is 2 by 2, so an unregistered wood_roof gets (2.0, 2.0).
    /// </summary>
    public static (float Width, float Depth) BaseFootprint(string pieceId)
    {
        if (ItemDatabase.Has(pieceId))
        {
            var ws = ItemDatabase.Get(pieceId).WorldSize;
            return ((float)ws.X, (float)ws.Z);
        }
        return pieceId switch
        {
            "stone_wall" or "stone_doorway" or "stone_window" or "concrete_window" => (2.0f, 0.3f),
            "wood_doorway" or "wood_wall" or "wood_window" => (2.0f, 0.2f),
            "concrete_balcony" => (2.0f, 1.3f),
            _ => (2.0f, 2.0f),
        };
    }

    public static Cover? CoverOf(PiecePlacement piece)
    {
        if (!IsCoverPiece(piece.Piece))
            return null;

        // Half extents include the placement's X and Z scale. A stone_wall (2.0 by 0.3) with
        // ScaleX 1.5 and ScaleZ 1 covers 1.5 either side across forward and 0.15 along it.
        var (baseW, baseD) = BaseFootprint(piece.Piece);
        return new Cover(
            piece.X, piece.Y, piece.Z,
            piece.ForwardX, piece.ForwardZ,
            baseW * piece.ScaleX * 0.5f, baseD * piece.ScaleZ * 0.5f);
    }

    public static Cover? CoverOf(BuildRecord record)
    {
        if (!IsCoverPiece(record.ItemId))
            return null;

        var (baseW, baseD) = BaseFootprint(record.ItemId);

        // Forward comes from yaw as (sin, cos), so yaw 0 faces +Z. Records carry no scale, so the
        // base footprint is used unchanged.
        float fx = MathF.Sin(record.Yaw);
        float fz = MathF.Cos(record.Yaw);

        return new Cover(
            (float)record.Position.X, (float)record.Position.Y, (float)record.Position.Z,
            fx, fz,
            baseW * 0.5f, baseD * 0.5f);
    }

    public static bool Covers(in Cover cover, float x, float y, float z, float margin = EdgeMargin)
    {
        // Example: a roof at Y 3.0 shelters a point at Y 2.85 (3.0 is not below 3.0) but not one
        // at 2.9 (3.0 is below 3.05).
        if (cover.Y < y + MinClearance)
            return false;

        float dx = x - cover.X;
        float dz = z - cover.Z;

        // Rotates the offset into the cover's frame, with lx across forward and lz along it. With
        // forward (0, 1), lx = dx and lz = dz; with forward (1, 0), lx = -dz and lz = dx, so a
        // turned wall spans the other world axis.
        float lx = dx * cover.ForwardZ - dz * cover.ForwardX;
        float lz = dx * cover.ForwardX + dz * cover.ForwardZ;

        // Example: a wood_wall with half extents 1.0 and 0.1 covers a point 1.03 across, since
        // 1.03 <= 1.0 + 0.05.
        return MathF.Abs(lx) <= cover.HalfWidth + margin
               && MathF.Abs(lz) <= cover.HalfDepth + margin;
    }

    public static bool IsPointSheltered(
        SettlementBuilding building, float x, float y, float z,
        Func<int, bool>? isStanding = null)
    {
        if (!building.Covers(x, z, 1.8f))
            return false;

        var pieces = building.Pieces;
        for (int i = 0; i < pieces.Length; i++)
        {
            // When isStanding is null, every piece is counted. Otherwise it is called with indices
            // into building.Pieces.
            if (isStanding != null && !isStanding(i))
                continue;
            var cover = CoverOf(pieces[i]);
            if (cover is { } c && Covers(c, x, y, z))
                return true;
        }
        return false;
    }

    public static bool IsRecordSheltered(
        int pieceId, BuildRecord target,
        IReadOnlyDictionary<int, BuildRecord> records)
    {
        return IsRecordSheltered(pieceId, target, records.Keys, records);
    }

    public static bool IsRecordSheltered(
        int pieceId, BuildRecord target,
        IEnumerable<int> candidateIds,
        IReadOnlyDictionary<int, BuildRecord> records)
    {
        // Registered roof kinds and crests are never sheltered. Unregistered ids go straight to
        // the cover search.
        if (ItemDatabase.Has(target.ItemId))
        {
            var kind = BuildKinds.Of(ItemDatabase.Get(target.ItemId));
            if (kind.IsRoof() || kind == BuildKind.RoofCrest)
                return false;
        }

        float x = (float)target.Position.X, y = (float)target.Position.Y, z = (float)target.Position.Z;

        foreach (int cand in candidateIds)
        {
            // The target's own id is skipped so a piece cannot shelter itself, and ids missing
            // from records are ignored.
            if (cand == pieceId)
                continue;
            if (!records.TryGetValue(cand, out var other))
                continue;
            var cover = CoverOf(other);
            if (cover is { } c && Covers(c, x, y, z))
                return true;
        }
        return false;
    }

    public static bool[] ShelteredMask(
        SettlementBuilding building, Func<int, bool>? isStanding = null)
    {
        var pieces = building.Pieces;
        var mask = new bool[pieces.Length];

        // Each cover is built once and kept with its piece index, so the second pass does not
        // rebuild covers for every target.
        var covers = new List<(int Idx, Cover Cover)>(pieces.Length);
        for (int i = 0; i < pieces.Length; i++)
        {
            if (isStanding != null && !isStanding(i))
                continue;
            var cover = CoverOf(pieces[i]);
            if (cover is { } c)
                covers.Add((i, c));
        }

        // Every piece gets a mask entry, including pieces isStanding rejected. That filter only
        // limits which pieces can give cover.
        for (int w = 0; w < pieces.Length; w++)
        {
            var item = pieces[w];
            // wood_roof pieces, and registered roof pieces and crests, are never marked sheltered.
            if (item.Piece == "wood_roof")
                continue;
            if (ItemDatabase.Has(item.Piece))
            {
                var kind = BuildKinds.Of(ItemDatabase.Get(item.Piece));
                if (kind.IsRoof() || kind == BuildKind.RoofCrest)
                    continue;
            }
            for (int ci = 0; ci < covers.Count; ci++)
            {
                var (idx, cover) = covers[ci];
                // Skips the piece's own cover. The first other cover that passes sets the mask
                // entry and ends the search.
                if (idx == w)
                    continue;
                if (Covers(cover, item.X, item.Y, item.Z))
                {
                    mask[w] = true;
                    break;
                }
            }
        }

        return mask;
    }
}
