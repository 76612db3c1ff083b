using System;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Pure math and shared low-poly mesh pieces for the jetski waterjet spray: impeller
/// state from lever + intake submersion, the jet's arc onto the water, and tiled noise.
/// </summary>
public static class WaterjetPlume
{
    /// <summary>
    /// Built lazily and shared by every jet. After Clear, the next call builds them again.
    /// </summary>
    static ArrayMesh _unitTube;
    static Shader _shader;
    static NoiseTexture2D _noise;

    /// <summary>Drops the cached mesh, shader and noise.</summary>
    public static void Clear()
    {
        _unitTube = null;
        _shader = null;
        _noise = null;
    }

    /// <summary>How submerged the scoop intake is, 0 dry .. 1 submerged.</summary>
    public static float IntakeWetness(float waterSurfaceY, float intakeWorldY)
        => Mathf.SmoothStep(0f, 0.18f, waterSurfaceY - intakeWorldY);

    /// <summary>Ramps fully wet in about a tenth of a second, drains in about an eighth.</summary>
    public static float StepPrime(float currentPrime, float intakeWet, float dt)
    {
        // Rises at 10 per second and falls at 8.5, so 0 to 1 takes 0.1 s and 1 to 0 about 0.12 s.
        // A negative dt is treated as 0, and the target is clamped to 0..1.
        float speed = intakeWet >= currentPrime ? 10f : 8.5f;
        return Mathf.MoveToward(currentPrime, Mathf.Clamp(intakeWet, 0f, 1f), speed * Mathf.Max(dt, 0f));
    }

    /// <summary>
    /// default is all zeros and not reversing, which ComputeState returns to mean no jet.
    /// </summary>
    public readonly record struct State(
        float Flow,
        float JetSpeed,
        float Reach,
        float RadiusScale,
        bool Reversing);

    /// <summary>
    /// Map lever and thrust fraction to display flow and jet parameters. Prime scales
    /// the whole jet; an engine that is off or a dry intake gives no jet.
    /// At idle (lever 0, thrust 0) the base flow is small, not an empty nozzle.
    /// </summary>
    public static State ComputeState(bool engineOn, float lever, float thrustFraction, float prime)
    {
        float p = Mathf.Clamp(prime, 0f, 1f);
        // Below 0.02 prime the jet is cut outright rather than drawn faintly.
        if (!engineOn || p <= 0.02f)
            return default;

        float amt = Mathf.Clamp(Mathf.Abs(lever), 0f, 1f);
        // Dead zone: a lever between -0.05 and 0 still counts as forward.
        bool reversing = lever < -0.05f;
        // Thrust can lift drive above the lever, up to 1.15, but flow is clamped to 1 anyway.
        float drive = Mathf.Clamp(Mathf.Max(amt, Mathf.Abs(thrustFraction)), 0f, 1.15f);

        // Example at prime 1: idle gives drive 0 and flow 0.14, so jetSpeed is 7.23 and forward
        // reach about 1.90. Full lever gives flow 1, jetSpeed 24 and reach 6.8.
        float flow = Mathf.Clamp((0.14f + drive * 0.9f) * p, 0f, 1f);
        float jetSpeed = Mathf.Lerp(4.5f, 24f, flow);
        float reach = reversing ? Mathf.Lerp(0.75f, 2.3f, flow) : Mathf.Lerp(1.1f, 6.8f, flow);
        float girth = Mathf.Lerp(0.62f, 0.96f, flow);
        return new State(flow, jetSpeed, reach, girth, reversing);
    }

    /// <summary>World point along the nozzle line: straight out, sagging with world gravity.</summary>
    public static Vector3 ArcPoint(Vector3 mouthWorld, Vector3 dirWorld, float jetSpeed, float distance, float gravity = 9.81f)
    {
        // A negative distance is treated as 0, which gives the mouth itself.
        float d = Mathf.Max(distance, 0f);
        // Speed is floored at 1.5 so a zero speed cannot divide by zero. Example: d 6.8 at speed
        // 24 gives t of about 0.283 s and a drop of about 0.39.
        float time = d / Mathf.Max(jetSpeed, 1.5f);
        return mouthWorld + dirWorld * d + Vector3.Down * (0.5f * gravity * time * time);
    }

    /// <summary>
    /// First point on the parabola at or below <paramref name="surfaceY"/>, clamped to
    /// <paramref name="reach"/>. Sags back down onto the water instead of a straight
    /// horizontal cutoff that ends mid-air.
    /// </summary>
    public static Vector3 SurfaceHitPoint(Vector3 mouthWorld, Vector3 dirWorld, float jetSpeed,
        float reach, float surfaceY, out float hitDistance)
    {
        Vector3 prev = mouthWorld;
        float prevD = 0f;
        // If the mouth is already at or under the water there is no arc to search. The hit goes a
        // short way out, 0.35 of reach capped at 1.5, so reach 2 gives 0.7.
        if (mouthWorld.Y <= surfaceY)
        {
            hitDistance = Mathf.Min(reach * 0.35f, 1.5f);
            Vector3 p0 = ArcPoint(mouthWorld, dirWorld, jetSpeed, hitDistance);
            return new Vector3(p0.X, surfaceY, p0.Z);
        }
        // Eight samples over reach. The crossing is interpolated linearly between the last sample
        // above the surface and the first one at or below it.
        const int steps = 8;
        for (int i = 1; i <= steps; i++)
        {
            float d = reach * (i / (float)steps);
            Vector3 p = ArcPoint(mouthWorld, dirWorld, jetSpeed, d);
            if (p.Y <= surfaceY)
            {
                float drop = (float)(prev.Y - p.Y);
                // If the two samples are level, the later one is taken.
                float t = drop > 1e-4f ? Mathf.Clamp((float)(prev.Y - surfaceY) / drop, 0f, 1f) : 1f;
                hitDistance = Mathf.Lerp(prevD, d, t);
                Vector3 on = prev.Lerp(p, t);
                return new Vector3(on.X, surfaceY, on.Z);
            }
            prev = p;
            prevD = d;
        }
        // The jet stays above the water for the whole reach, so this returns the last sample at
        // full reach with its own Y, not surfaceY.
        hitDistance = reach;
        return prev;
    }

    /// <summary>
    /// Open tube along +Z, UV.x around, UV.y along (0 at nozzle, 1 at far end).
    /// </summary>
    public static ArrayMesh UnitTubeMesh()
    {
        if (_unitTube != null) return _unitTube;
        // Each ring has radialN + 1 vertices with the seam duplicated, so UV.x runs 0..1 without
        // wrapping. That gives 255 vertices and 448 triangles.
        const int radialN = 14, axialN = 16;
        var verts = new Vector3[(radialN + 1) * (axialN + 1)];
        var normals = new Vector3[verts.Length];
        var uvs = new Vector2[verts.Length];
        var indices = new int[radialN * axialN * 6];
        int vi = 0;
        for (int j = 0; j <= axialN; j++)
        {
            float v = j / (float)axialN;
            for (int i = 0; i <= radialN; i++)
            {
                float u = i / (float)radialN;
                float th = u * Mathf.Tau;
                float c = Mathf.Cos(th);
                float s = Mathf.Sin(th);
                verts[vi] = new Vector3(c, s, v);
                // Normals point straight out from the Z axis and have no Z part.
                normals[vi] = new Vector3(c, s, 0f);
                uvs[vi] = new Vector2(u, v);
                vi++;
            }
        }
        int ii = 0;
        int row = radialN + 1;
        for (int j = 0; j < axialN; j++)
        {
            for (int i = 0; i < radialN; i++)
            {
                int d0 = j * row + i;
                int d1 = d0 + 1;
                int d2 = d0 + row;
                int d3 = d2 + 1;
                indices[ii++] = d0; indices[ii++] = d2; indices[ii++] = d3;
                indices[ii++] = d0; indices[ii++] = d3; indices[ii++] = d1;
            }
        }
        var arrays = new global::Godot.Collections.Array();
        // Surface arrays must have ArrayType.Max slots; unused ones stay null.
        int count =
            (int)Mesh.ArrayType.Max;         arrays.Resize(count);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        // Generous bound in unit space so the bent ribbon is not frustum-culled.
        mesh.CustomAabb = new Aabb(new Vector3(-1.5f, -3.5f, -0.5f), new Vector3(3f, 5f, 9f));
        _unitTube = mesh;
        return mesh;
    }

    public static ShaderMaterial CreateMaterial(float phaseOffset)
    {
        // The shader and noise texture are shared by every material, while phase_offset is set per
        // material.
        _shader ??= GD.Load<Shader>("res://Assets/Shaders/Water/Waterjet.gdshader");
        _noise ??= new NoiseTexture2D
        {
            Width = 256,
            Height = 256,
            Seamless = true,
            GenerateMipmaps = true,
            Noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.052f,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 4,
                FractalGain = 0.58f,
            },
        };
        var mat = new ShaderMaterial
        {
            Shader = _shader,
            RenderPriority = 2,
        };
        mat.SetShaderParameter("noise_tex", _noise);
        // jet_flow starts at 0, so a new material shows no jet until it is set.
        mat.SetShaderParameter("jet_flow", 0f);
        mat.SetShaderParameter("phase_offset", phaseOffset);
        return mat;
    }
}
