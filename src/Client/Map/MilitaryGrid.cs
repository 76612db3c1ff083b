using System;
using Godot;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// Gridded reference for the world map. A letter pair names each 10 km sector (e.g. "MR"). Two digits then name
/// the 1 km square inside it. Last comes either a 500 m quadrant (NW/NE/SW/SE) or two digits for the 100 m square.
/// The grid tiers by zoom: coarser when zoomed out, finer when zoomed in. Coordinates are relative to the scenario
/// origin and shifted by a fixed 120 km display offset. Positions outside the lettered range clamp to the edge
/// sectors.
/// </summary>
public static class MilitaryGrid
{
    private const string NatoLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// 24 letters × 10 km = 240 km, so shifting by half of that puts world 0 at the centre of the
    /// lettered range. World (0, 0) falls in sector "NN".
    /// </summary>
    private const float OriginOffset = 120_000f;

    /// <summary>What the client should draw (and how readable it will be) at a given zoom.</summary>
    public readonly record struct Spec(float CellMetres, float MajorMetres, Tier Tier);

    public enum Tier : byte { Tactical100m, Quadrant500m, Kilometre1km, Sector10km }

    /// <summary>The cell size, major line interval and label tier for a zoom given in metres per pixel.</summary>
    public static Spec SpecFor(float metresPerPixel)
    {
        // Thresholds keep cells readable. At 2.2 m/px a 100 m cell is about 45 px, at 5.5 m/px a
        // 500 m cell is about 91 px, and at 18 m/px a 1 km cell is about 55 px.
        if (metresPerPixel < 2.2f) return new Spec(100f, 1_000f, Tier.Tactical100m);
        if (metresPerPixel < 5.5f) return new Spec(500f, 1_000f, Tier.Quadrant500m);
        if (metresPerPixel < 18f) return new Spec(1_000f, 10_000f, Tier.Kilometre1km);
        return new Spec(10_000f, 10_000f, Tier.Sector10km);
    }

    /// <summary>
    /// The grid reference for a world position. The <paramref name="tier"/> decides how much of the reference is
    /// shown. <see cref="Tier.Sector10km"/> gives the sector pair (e.g. "MR"). <see cref="Tier.Kilometre1km"/> gives
    /// the pair and the 1 km square ("MR 47"). <see cref="Tier.Quadrant500m"/> adds the 500 m quadrant
    /// ("MR 47·NW"). <see cref="Tier.Tactical100m"/> adds the 100 m square instead ("MR 47·35").
    /// When <paramref name="compact"/> is set at the 100 m tier, only the 100 m square digits are returned (e.g. "35").
    /// </summary>
    public static string LabelFor(float worldX, float worldZ, Tier tier, bool compact = false)
    {
        float gx = worldX + OriginOffset, gz = worldZ + OriginOffset;
        // Outside ±120 km only the letters clamp. The digits below keep cycling, so such
        // references do not parse back to the same point.
        int col10 = Math.Clamp((int)MathF.Floor(gx / 10_000f), 0, NatoLetters.Length - 1);
        int row10 = Math.Clamp((int)MathF.Floor(gz / 10_000f), 0, NatoLetters.Length - 1);
        char l1 = NatoLetters[col10], l2 = NatoLetters[row10];
        if (tier == Tier.Sector10km) return $"{l1}{l2}";

        // Example: world (3 450, −2 650) gives grid (123 450, 117 350). That is sector "NM",
        // square "37", quadrant "NW" and 100 m square "43".
        int sub10East = PositiveMod((int)MathF.Floor(gx / 1_000f), 10);
        int sub10North = PositiveMod((int)MathF.Floor(gz / 1_000f), 10);
        if (tier == Tier.Kilometre1km) return $"{l1}{l2} {sub10East}{sub10North}";

        if (tier == Tier.Quadrant500m)
        {
            int quadEast = PositiveMod((int)MathF.Floor(gx / 500f), 2); // 0 = West, 1 = East
            // "N" is the half with the smaller z, matching TryParse, which adds 500 m only for
            // 'S'.
            string quad = (PositiveMod((int)MathF.Floor(gz / 500f), 2) == 0 ? "N" : "S") + (quadEast == 0 ? "W" : "E");
            return $"{l1}{l2} {sub10East}{sub10North}·{quad}";
        }

        int sub100East = PositiveMod((int)MathF.Floor(gx / 100f), 10);
        int sub100North = PositiveMod((int)MathF.Floor(gz / 100f), 10);
        if (!compact) return $"{l1}{l2} {sub10East}{sub10North}·{sub100East}{sub100North}";

        // Compact: only the 100 m square digits.
        return $"{sub100East}{sub100North}";
    }

    /// <summary>
    /// Parses a grid reference into the world point at the centre of the named square. A reference is a sector
    /// pair, optionally followed by the 1 km square. That may be followed by a 500 m quadrant or a 100 m square.
    /// Examples: "NK", "NK 47", "MR 47·35", "FE 47·SE". Separators, case and spacing are ignored.
    /// <paramref name="normalized"/> is the canonical form. A quadrant's first letter picks N/S and its second picks
    /// W/E. The 100 m digits are east first, then north.
    /// </summary>
    public static bool TryParse(string? text, out Vector2 worldCenter, out string normalized)
    {
        worldCenter = Vector2.Zero;
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;

        Span<char> parts = stackalloc char[16];
        int count = 0;
        foreach (char c in text)
        {
            // '·' is skipped so that LabelFor output parses back.
            if (char.IsWhiteSpace(c) || c is ',' or '-' or '.' or '/' or ':' or '·') continue;
            // The length check comes before the write, so input longer than 16 significant
            // characters is rejected rather than overrunning the stack buffer.
            if (count >= parts.Length || !char.IsAsciiLetterOrDigit(c)) return false;
            parts[count++] = char.ToUpperInvariant(c);
        }
        if (count < 2) return false;

        int col = NatoLetters.IndexOf(parts[0]), row = NatoLetters.IndexOf(parts[1]);
        if (col < 0 || row < 0) return false;
        char l1 = NatoLetters[col], l2 = NatoLetters[row];
        float x = col * 10_000f, z = row * 10_000f;
        if (count == 2)
        {
            // The sector centre is 5 km in from its corner. The offset is removed to return to
            // world coordinates.
            worldCenter = new Vector2(x + 5_000f - OriginOffset, z + 5_000f - OriginOffset);
            normalized = $"{l1}{l2}";
            return true;
        }

        // After the sector pair: two digits for the 1 km square, then either a quadrant or two digits for 100 m.
        int codeStart = 2;
        if (count < codeStart + 2 || !char.IsAsciiDigit(parts[codeStart]) || !char.IsAsciiDigit(parts[codeStart + 1])) return false;
        int east = parts[codeStart] - '0';
        int north = parts[codeStart + 1] - '0';
        x += east * 1_000f;
        z += north * 1_000f;

        if (count == codeStart + 2)                 // grid only ("MR 47")
        {
            worldCenter = new Vector2(x + 500f - OriginOffset, z + 500f - OriginOffset);
            normalized = $"{l1}{l2} {east}{north}";
            return true;
        }
        // Only 2, 4 or 6 significant characters are accepted, so "MR 47·3" fails.
        if (count != codeStart + 4) return false;

        char first = parts[codeStart + 2], second = parts[codeStart + 3];
        if ((first == 'N' || first == 'S') && (second == 'W' || second == 'E'))
        {
            float cellX = second == 'E' ? 500f : 0f;
            float cellZ = first == 'S' ? 500f : 0f;
            worldCenter = new Vector2(x + cellX + 250f - OriginOffset,
                z + cellZ + 250f - OriginOffset);
            normalized = $"{l1}{l2} {east}{north}·{first}{second}";
            return true;
        }

        if (char.IsAsciiDigit(first) && char.IsAsciiDigit(second))
        {
            int subEast = first - '0';
            int subNorth = second - '0';
            // Example: "NM 37·43" gives x = 120 000 + 3 000 + 400 + 50 − 120 000 = 3 450 and z =
            // −2 650, the centre of the square LabelFor named.
            worldCenter = new Vector2(x + subEast * 100f + 50f - OriginOffset, z + subNorth * 100f + 50f - OriginOffset);
            normalized = $"{l1}{l2} {east}{north}·{subEast}{subNorth}";
            return true;
        }
        return false;
    }

    /// <summary>
    /// C# % keeps the dividend's sign (−3 % 10 is −3). This maps it to 7, so negative cell indices
    /// still give 0–9 digits and correct major-line spacing.
    /// </summary>
    private static int PositiveMod(int value, int modulus)
    {
        int r = value % modulus;
        return r < 0 ? r + modulus : r;
    }

    /// <summary>
    /// Draws the grid in view space around <paramref name="centre"/> at <paramref name="metresPerPixel"/>. It draws
    /// faint cell lines and brighter lines at the tier's major interval. Each cell's reference is drawn at its
    /// centre when the label fits the cell. Nothing is drawn when cells would be smaller than 24 px.
    /// </summary>
    public static void Draw(CanvasItem canvas, Vector2 viewSize, Vector2 centre, float metresPerPixel, Font font)
    {
        if (metresPerPixel <= 0f || viewSize.X <= 0 || viewSize.Y <= 0) return;

        Spec spec = SpecFor(metresPerPixel);
        float cell = spec.CellMetres, major = spec.MajorMetres;
        float cellPx = cell / metresPerPixel;
        if (cellPx < 24f) return; // the cells are too small to read, and there are far too many of them

        Vector2 half = viewSize * 0.5f;
        float worldMinX = (float)(centre.X - half.X * metresPerPixel), worldMaxX = (float)(centre.X + half.X * metresPerPixel);
        float worldMinZ = (float)(centre.Y - half.Y * metresPerPixel), worldMaxZ = (float)(centre.Y + half.Y * metresPerPixel);

        // Defensive cap: refuse to enumerate an absurd number of cells.
        int firstColumn = (int)MathF.Floor(worldMinX / cell), lastColumn = (int)MathF.Floor(worldMaxX / cell);
        int firstRow = (int)MathF.Floor(worldMinZ / cell), lastRow = (int)MathF.Floor(worldMaxZ / cell);
        // With cells of at least 24 px, this trips only for views wider or taller than about 1 940
        // px, which then show no grid.
        if (lastColumn - firstColumn > 80 || lastRow - firstRow > 80) return;

        Color fine = new Color(0.82f, 0.91f, 0.95f, 0.13f), major_ = new Color(0.84f, 0.93f, 0.97f, 0.27f);
        var labelColor = new Color(0.88f, 0.94f, 0.98f, 0.22f);
        var outline = new Color(0f, 0f, 0f, 0.20f);

        // For example 100 m cells under 1 km majors give 10, 500 m cells give 2 and 10 km cells
        // give 1 (every line strong). Indices are world-based, and the 120 km offset is a multiple
        // of 10 km, so strong lines land on the labelled km and sector edges.
        int majorEvery = Math.Max(1, (int)MathF.Round(major / cell));
        // The +1 draws the far edge of the last partly visible cell.
        for (int column = firstColumn; column <= lastColumn + 1; column++)
        {
            // Flooring and adding 0.5 puts 1 px lines on pixel centres so they stay sharp.
            float viewX = MathF.Floor((float)((column * cell - centre.X) / metresPerPixel + half.X)) + 0.5f;
            if (viewX < -1 || viewX > viewSize.X + 1) continue;
            bool strong = PositiveMod(column, majorEvery) == 0;
            canvas.DrawLine(new Vector2(viewX, 0), new Vector2(viewX, viewSize.Y), strong ? major_ : fine, strong ? 1.5f : 1f);
        }

        for (int row = firstRow; row <= lastRow + 1; row++)
        {
            float viewY = MathF.Floor((float)((row * cell - centre.Y) / metresPerPixel + half.Y)) + 0.5f;
            if (viewY < -1 || viewY > viewSize.Y + 1) continue;
            bool strong = PositiveMod(row, majorEvery) == 0;
            canvas.DrawLine(new Vector2(0, viewY), new Vector2(viewSize.X, viewY), strong ? major_ : fine, strong ? 1.5f : 1f);
        }

        // At the 100 m tier, small cells show only the 100 m square digits instead of the full reference.
        bool compact = spec.Tier == Tier.Tactical100m && cellPx < 78f;
        int labelSize = Math.Clamp((int)MathF.Round(cellPx * (compact ? 0.22f : 0.13f)), 10, 26);
        for (int row = firstRow; row <= lastRow; row++)
        {
            // Labels are sampled at the cell centre so the floors in LabelFor never land on a
            // boundary.
            float cellCenterWorldZ = (row + 0.5f) * cell;
            float viewY = (float)((cellCenterWorldZ - centre.Y) / metresPerPixel + half.Y);
            if (viewY < -cellPx * 0.5f || viewY > viewSize.Y + cellPx * 0.5f) continue;
            for (int column = firstColumn; column <= lastColumn; column++)
            {
                float cellCenterWorldX = (column + 0.5f) * cell;
                float viewX = (float)((cellCenterWorldX - centre.X) / metresPerPixel + half.X);
                if (viewX < -cellPx * 0.5f || viewX > viewSize.X + cellPx * 0.5f) continue;

                string label = LabelFor(cellCenterWorldX, cellCenterWorldZ, spec.Tier, compact);
                var size = font.GetStringSize(label, HorizontalAlignment.Left, -1f, labelSize,
                    TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
                // This keeps at least 3 px clear on each side.
                if (size.X > cellPx - 6f) continue; // would not fit its cell
                var position = new Vector2(MathF.Floor(viewX - (float)size.X * 0.5f), MathF.Floor(viewY + labelSize * 0.35f));
                // The outline is drawn first, offset by (1, 1), so the label sits on top of it.
                canvas.DrawString(font, position + new Vector2(1, 1), label, HorizontalAlignment.Left, -1f, labelSize, outline);
                canvas.DrawString(font, position, label, HorizontalAlignment.Left, -1f, labelSize, labelColor);
            }
        }
    }
}
