using Godot;
using Xunit;
using Zalteno.Core.Debug.Checks;

namespace Zalteno.Tests;

/// <summary>The z-fight check: two owners' faces in one plane fight where they overlap, and faces
/// that only meet along an edge don't.</summary>
public class ZFightCheckTests
{
    private static readonly string[] Names = ["roof", "wall"];

    private static ZFightCheck.Tri Face(Vector3 a, Vector3 b, Vector3 c, int owner)
    {
        Vector3 n = (b - a).Cross(c - a).Normalized();
        return new ZFightCheck.Tri(a, b, c, n, n.Dot(a), owner, new Aabb(a, Vector3.Zero).Expand(b).Expand(c));
    }

    /// <summary>A one-metre square facing up at x0, as two triangles.</summary>
    private static ZFightCheck.Tri[] Square(float x0, int owner) =>
    [
        Face(new Vector3(x0, 0, 0), new Vector3(x0, 0, 1), new Vector3(x0 + 1, 0, 0), owner),
        Face(new Vector3(x0 + 1, 0, 0), new Vector3(x0, 0, 1), new Vector3(x0 + 1, 0, 1), owner),
    ];

    [Fact]
    public void OverlappingFacesFightAndFacesMeetingAtAnEdgeDoNot()
    {
        var fights = ZFightCheck.Find([.. Square(0f, 0), .. Square(0.5f, 1)], Names);
        Assert.True(fights.TryGetValue("roof vs wall", out ZFightCheck.Fight fight));
        Assert.InRange(fight.Area, 0.45f, 0.5f);

        Assert.Empty(ZFightCheck.Find([.. Square(0f, 0), .. Square(1f, 1)], Names));
    }
}
