/*
 * Supplies one shared grass-blade shader material and chooses a blade mesh level from camera
 * distance. Blade builds the material on first access and caches it. Reload drops that cache, so
 * the next access rebuilds it, and also reloads the blade meshes. SetPlayer writes into the shared
 * material, so every user of Blade sees the player position and radius.
 */
using Godot;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.World.Foliage;

public static class GrassMaterial
{
    const string BladeShaderPath = "res://Assets/Shaders/Grass.gdshader";

    public const float FadeStart = 42f, FadeEnd = 58f;
    public const float FarShadeStart = 16f, FarShadeEnd = 36f, TopShade = 0.64f;
    public const float ThinMidStart = 7f, ThinMidEnd = 15f;
    public const float ThinFarStart = 22f, ThinFarEnd = 32f;

    static ShaderMaterial _blade;

    public static Mesh MeshForDistance(float nearestDistance) =>
        GrassBlade.Lod(LodForDistance(nearestDistance));

    /// <summary>
    /// Below 15 gives level 0, from 15 up to 32 gives level 1, and 32 or more gives level 2; for
    /// example, 20 gives level 1. These thresholds are the ends of the thin_mid and thin_far ranges
    /// sent to the shader.
    /// </summary>
    public static int LodForDistance(float nearestDistance) =>
        nearestDistance < ThinFarEnd
            ? nearestDistance < ThinMidEnd ? 0 : 1
            : 2;

    public static ShaderMaterial Blade => _blade ??= BuildBlade();

    public static void Reload()
    {
        _blade = null;
        GrassBlade.Reload();
    }

    static ShaderMaterial BuildBlade()
    {
        var shader = ResourceLoader.Load<Shader>(
            BladeShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        var mat = new ShaderMaterial { Shader = shader };
        // A failed load still returns a material with no shader and no parameters. Blade caches
        // it, so loading is not retried until Reload.
        if (shader == null)
        {
            GD.PrintErr(
                $"GrassMaterial: {BladeShaderPath} could not be loaded.");
            return mat;
        }
        mat.SetShaderParameter("blade_height", 0.42f);
        mat.SetShaderParameter("sea_level", 0f);
        mat.SetShaderParameter("player_pos", Vector3.Zero);
        mat.SetShaderParameter("player_radius", 0f);
        mat.SetShaderParameter("fade_in_start", 0f);
        mat.SetShaderParameter("fade_in_end", 0f);
        // The fade and thinning parameters reuse the public constants, so the shader's ranges
        // match the distances used by LodForDistance.
        mat.SetShaderParameter("fade_out_start", FadeStart);
        mat.SetShaderParameter("fade_out_end", FadeEnd);
        mat.SetShaderParameter("far_shade",
            new Vector2(FarShadeStart, FarShadeEnd));
        mat.SetShaderParameter("grass_top_shade", TopShade);
        mat.SetShaderParameter("tuft_blades", 7f);
        mat.SetShaderParameter("mid_blades", 4f);
        mat.SetShaderParameter("far_blades", 2f);
        mat.SetShaderParameter("thin_mid",
            new Vector2(ThinMidStart, ThinMidEnd));
        mat.SetShaderParameter("thin_far",
            new Vector2(ThinFarStart, ThinFarEnd));
        return mat;
    }

    /// <summary>
    /// Reading Blade here builds the material if it does not exist yet.
    /// </summary>
    public static void SetPlayer(Vector3 position, float radius)
    {
        Blade.SetShaderParameter("player_pos", position);
        Blade.SetShaderParameter("player_radius", radius);
    }
}
