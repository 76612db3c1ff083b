using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// The sight picture of a held gun: how far behind the sight the eye sits, where the sight is on
/// the gun, and how much the barrel tilts so a sight raised above the bore looks level.
/// </summary>
public static class AimPicture
{
    /// <summary>How far the bore reaches when the gun has no muzzle marker.</summary>
    private const float DefaultReach = 0.5f;

    /// <summary>The eye's distance behind the sight: the optic's own relief, else the hold's.</summary>
    public static float EyeRelief(FirearmSpec gun, GunHold hold)
        => gun != null && gun.Sight.EyeRelief > 0f ? gun.Sight.EyeRelief : hold.EyeRelief;

    /// <summary>A node's transform in <paramref name="root"/>'s own space.</summary>
    public static Transform3D FrameOf(Node3D root, Node3D node)
    {
        var frame = Transform3D.Identity;
        for (Node walk = node; walk != null && walk != root; walk = walk.GetParent())
            if (walk is Node3D three) frame = three.Transform * frame;
        return frame;
    }

    /// <summary>The sight in the gun's own space: the sight marker, else the hold's sight offset.</summary>
    public static Vector3 SightPoint(Node3D gun, GunHold hold)
        => WeaponModules.SightMarker(gun) is { } marker ? FrameOf(gun, marker).Origin : hold.SightOffset;

    /// <summary>
    /// The barrel tilt, in radians, that keeps the front sight on the line of fire when the eye
    /// rides <paramref name="eyeLift"/> above the rear sight. The gun's bore runs along its +Y,
    /// and the front sight stands level with the rear one at the muzzle.
    /// </summary>
    public static float Tilt(Node3D gun, Vector3 sight, float eyeLift)
    {
        float reach = WeaponModules.Muzzle(gun) is { } muzzle
            ? (float)(FrameOf(gun, muzzle).Origin.Y - sight.Y) : DefaultReach;
        return Mathf.Asin(Mathf.Clamp(eyeLift / Mathf.Max(reach, 0.05f), -1f, 1f));
    }

    /// <summary>
    /// The view's forward and up in the gun's space when the gun is tipped up by
    /// <paramref name="tilt"/>: the bore is +Y and the gun's up is -X.
    /// </summary>
    public static (Vector3 Axis, Vector3 Up) ViewAxes(float tilt)
    {
        Vector3 bore = Vector3.Up, up = Vector3.Left;
        float c = Mathf.Cos(tilt), s = Mathf.Sin(tilt);
        return (bore * c - up * s, up * c + bore * s);
    }

    /// <summary>The eye in the gun's space: <paramref name="relief"/> behind the sight along the view, lifted along its up.</summary>
    public static Vector3 Eye(Vector3 sight, float relief, float eyeLift, float tilt)
    {
        var (axis, up) = ViewAxes(tilt);
        return sight - axis * relief + up * eyeLift;
    }

    /// <summary>
    /// How much of the aimed view the gun fills, each as a fraction: of the whole screen, of the
    /// half above the sight line, and of the disc round the aim point.
    /// </summary>
    public readonly record struct Coverage(float Total, float AboveLine, float Centre)
    {
        public override string ToString()
            => $"{Total:P1} of the screen, {AboveLine:P1} above the line, {Centre:P1} round the aim point";
    }

    /// <summary>The aim point's surroundings: a disc this fraction of the half-height across.</summary>
    private const float CentreRadius = 0.1f;

    /// <summary>
    /// Looks from <paramref name="eye"/> along the view of a gun tipped by <paramref name="tilt"/>
    /// through a <paramref name="rows"/>-row grid of the screen, and counts the cells whose ray meets
    /// a shown mesh of the gun beyond the <paramref name="clip"/> plane. <paramref name="fov"/> is
    /// the vertical field in degrees.
    /// </summary>
    public static Coverage Measure(Node3D gun, Vector3 eye, float tilt, float fov, float aspect, float clip, int rows)
    {
        var (axis, up) = ViewAxes(tilt);
        var right = axis.Cross(up);
        int cols = Mathf.Max(1, Mathf.RoundToInt(rows * aspect));
        float tanV = Mathf.Tan(Mathf.DegToRad(fov) * 0.5f), tanH = tanV * aspect;
        var covered = new bool[rows * cols];

        foreach (var (mesh, frame) in ShownMeshes(gun, gun))
        {
            var faces = mesh.GetFaces();
            for (int i = 0; i + 2 < faces.Length; i += 3)
            {
                // Corners relative to the eye, and their depths along the view.
                Vector3 a = frame * faces[i] - eye, b = frame * faces[i + 1] - eye, c = frame * faces[i + 2] - eye;
                float da = a.Dot(axis), db = b.Dot(axis), dc = c.Dot(axis);
                if (da < clip && db < clip && dc < clip) continue;

                // A face wholly past the clip plane only covers the cells inside its projection;
                // one that crosses the plane is tried against every cell.
                int r0 = 0, r1 = rows - 1, c0 = 0, c1 = cols - 1;
                if (da >= clip && db >= clip && dc >= clip)
                {
                    float xa = a.Dot(right) / (da * tanH), xb = b.Dot(right) / (db * tanH), xc = c.Dot(right) / (dc * tanH);
                    float ya = a.Dot(up) / (da * tanV), yb = b.Dot(up) / (db * tanV), yc = c.Dot(up) / (dc * tanV);
                    c0 = Mathf.Max(c0, Mathf.CeilToInt((Mathf.Min(xa, Mathf.Min(xb, xc)) + 1f) * 0.5f * cols - 0.5f));
                    c1 = Mathf.Min(c1, Mathf.FloorToInt((Mathf.Max(xa, Mathf.Max(xb, xc)) + 1f) * 0.5f * cols - 0.5f));
                    r0 = Mathf.Max(r0, Mathf.CeilToInt((1f - Mathf.Max(ya, Mathf.Max(yb, yc))) * 0.5f * rows - 0.5f));
                    r1 = Mathf.Min(r1, Mathf.FloorToInt((1f - Mathf.Min(ya, Mathf.Min(yb, yc))) * 0.5f * rows - 0.5f));
                }

                for (int r = r0; r <= r1; r++)
                {
                    float y = 1f - (r + 0.5f) / rows * 2f;
                    for (int col = c0; col <= c1; col++)
                    {
                        if (covered[r * cols + col]) continue;
                        float x = (col + 0.5f) / cols * 2f - 1f;
                        var ray = axis + right * (x * tanH) + up * (y * tanV);
                        if (Meets(ray, a, b, c, clip)) covered[r * cols + col] = true;
                    }
                }
            }
        }

        int total = 0, above = 0, aboveCells = 0, centre = 0, centreCells = 0;
        for (int r = 0; r < rows; r++)
        {
            float y = 1f - (r + 0.5f) / rows * 2f;
            for (int col = 0; col < cols; col++)
            {
                float x = ((col + 0.5f) / cols * 2f - 1f) * aspect;
                bool hit = covered[r * cols + col];
                if (hit) total++;
                if (y > 0f) { aboveCells++; if (hit) above++; }
                if (x * x + y * y < CentreRadius * CentreRadius) { centreCells++; if (hit) centre++; }
            }
        }
        return new Coverage(
            (float)total / covered.Length,
            aboveCells > 0 ? (float)above / aboveCells : 0f,
            centreCells > 0 ? (float)centre / centreCells : 0f);
    }

    /// <summary>Every mesh under <paramref name="node"/> with no hidden node on its way up, with its frame in the gun's space.</summary>
    private static IEnumerable<(Mesh Mesh, Transform3D Frame)> ShownMeshes(Node3D gun, Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is Node3D { Visible: false }) continue;
            if (child is MeshInstance3D { Mesh: { } mesh } shown) yield return (mesh, FrameOf(gun, shown));
            foreach (var inner in ShownMeshes(gun, child)) yield return inner;
        }
    }

    /// <summary>
    /// Whether a ray from the eye along <paramref name="ray"/> (one unit deep per step) meets the
    /// triangle <paramref name="a"/>, <paramref name="b"/>, <paramref name="c"/> at a depth of at
    /// least <paramref name="clip"/>.
    /// </summary>
    private static bool Meets(Vector3 ray, Vector3 a, Vector3 b, Vector3 c, float clip)
    {
        Vector3 e1 = b - a, e2 = c - a, p = ray.Cross(e2);
        float det = e1.Dot(p);
        if (Mathf.Abs(det) < 1e-12f) return false;
        float inv = 1f / det;
        Vector3 s = -a;
        float u = s.Dot(p) * inv;
        if (u < 0f || u > 1f) return false;
        Vector3 q = s.Cross(e1);
        float v = ray.Dot(q) * inv;
        if (v < 0f || u + v > 1f) return false;
        return e2.Dot(q) * inv >= clip;
    }
}
