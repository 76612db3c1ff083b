/*
 * Builds a one-off translucent wall around a claim. It samples the terrain height at evenly spaced
 * points on the circle and joins each lower/upper pair into two triangles. The bottom edge gets
 * the colour and the top fades to zero alpha, and the mesh goes under a fresh node returned to the
 * caller.
 */
using System;
using Godot;

namespace Zalteno.Core.World.Claims;

/// <summary>A thin vertex-coloured boundary wall at the claim radius, draped on the terrain — blue
/// for friendly (owner/permitted), red otherwise. Built once per claim; no per-frame redraw.</summary>
public sealed partial class ClaimBoundaryRing : Node3D
{
    /// <summary>
    /// With 72 segments there is a vertex every 5 degrees. The loop samples 73 points because the
    /// last one lands at 2π, the same angle as the first, which closes the ring.
    /// </summary>
    private const int Segments = 72;
    private const float BandHeight = 1.6f;

    public static ClaimBoundaryRing Create(Vector3 center, float radius, bool friendly)
    {
        // Vertices are built in world coordinates from center, so the root stays at the origin
        // rather than at center.
        var root = new ClaimBoundaryRing { Name = "ClaimBoundaryRing", Position = Vector3.Zero };
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var edge = friendly
            ? new Color(0.28f, 0.82f, 0.96f, 0.34f)
            : new Color(0.95f, 0.32f, 0.24f, 0.36f);
        var world = WorldRuntime.Current;

        // Height is computed once per ring vertex (Segments+1 terrain queries), not once per triangle corner.
        var lower = new Vector3[Segments + 1];
        var upper = new Vector3[Segments + 1];
        for (int i = 0; i <= Segments; i++)
        {
            float angle = (float)(i * Math.PI * 2.0 / Segments);
            float x = center.X + Mathf.Cos(angle) * radius;
            float z = center.Z + Mathf.Sin(angle) * radius;
            // The base sits 0.08 above the terrain, or uses center.Y when no world runtime exists.
            // It is never lower than 8 below the claim centre: with center.Y 10 and terrain 0, the
            // result is 2.
            float lowY = Mathf.Max((world?.HeightAt(x, z) ?? center.Y) + 0.08f, center.Y - 8.0f);
            lower[i] = new Vector3(x, lowY, z);
            upper[i] = new Vector3(x, lowY + BandHeight, z);
        }

        for (int i = 0; i < Segments; i++)
        {
            // Each quad becomes triangles (a0,a1,a3) and (a0,a3,a2). Lower corners take the edge
            // colour and upper corners alpha 0, so the wall fades upward.
            Vector3 a0 = lower[i], a1 = lower[i + 1], a2 = upper[i], a3 = upper[i + 1];

            st.SetColor(edge);
            st.AddVertex(a0);
            st.SetColor(edge);
            st.AddVertex(a1);
            st.SetColor(new Color(edge.R, edge.G, edge.B, 0.0f));
            st.AddVertex(a3);

            st.SetColor(edge);
            st.AddVertex(a0);
            st.SetColor(new Color(edge.R, edge.G, edge.B, 0.0f));
            st.AddVertex(a3);
            st.SetColor(new Color(edge.R, edge.G, edge.B, 0.0f));
            st.AddVertex(a2);
        }

        // Culling is off so both faces show, and depth writes are off so the translucent band does
        // not occlude other geometry.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = false, // a full-height wall hides behind the tight property wall meshes
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled
        };

        var mesh = new MeshInstance3D
        {
            Name = "Curtain",
            Mesh = st.Commit(),
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        root.AddChild(mesh);
        return root;
    }
}
