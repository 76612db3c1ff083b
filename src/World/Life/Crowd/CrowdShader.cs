using Godot;

namespace Zalteno.Core.World.Life.Crowd;

/// The GPU's half of the crowd pipeline: a baked table of bone matrices goes
/// in, posed vertices come out.
///
/// Each row of the table holds one pose. Every bone slot in it takes three
/// texels, which are the rows of its transform. The vertex shader fetches the
/// slots a vertex is weighted to, blends them by their weights, and moves the
/// vertex, its normal, its tangent and its binormal with the result.
///
/// A material keeps its look as follows:
///  - a shader material keeps its own code, with the pose injected where it
///    reads the vertex, and all of its set parameters are copied across;
///  - a standard material becomes an equivalent standard surface with its
///    values as uniforms;
///  - anything else becomes a white standard surface.
public static class CrowdShader
{
    private static readonly System.Collections.Generic.Dictionary<string, Shader> Shaders = new();
    /// The factor a clip's row count is multiplied by before its start row is
    /// added, so both travel as one float. The shader divides by the same value.
    public const int ClipShift = 4096;
    private static Texture2D? _white;

    /// A clip and the frame it's at, twice, as they travel to the shader: the
    /// first clip packed, its frame, the second clip packed, and the second
    /// clip's frame with the fade above it. The fade is quantised to 255 steps
    /// and scaled by 128, and the frame under it is clamped below 128.
    public static (float A, float FrameA, float B, float FrameB) Pack(
        CrowdBake.Clip a, float frameA, CrowdBake.Clip b, float frameB, float fade) =>
        (a.Start + a.Rows * ClipShift, frameA, b.Start + b.Rows * ClipShift,
            Mathf.Round(Mathf.Clamp(fade, 0f, 1f) * 255f) * 128f + Mathf.Clamp(frameB, 0f, 127.99f));

    /// The posed version of `source`, its material's look carried across.
    public static Material For(Material source, Texture2D matrices)
    {
        ShaderMaterial material;
        // A shader material without a shader falls through to the else branch. It is not a
        // BaseMaterial3D, so it becomes a plain white surface.
        if (source is ShaderMaterial shaded && shaded.Shader is { } shader)
        {
            material = new ShaderMaterial { Shader = ShaderFor(shader.Code) };
            foreach (var uniform in shader.GetShaderUniformList(false))
            {
                var name = uniform.AsGodotDictionary()["name"].AsStringName();
                var value = shaded.GetShaderParameter(name);
                // An unset parameter comes back as a Nil variant; it is skipped so
                // the copy keeps the shader's own default.
                if (value.VariantType is not Variant.Type.Nil) material.SetShaderParameter(name, value);
            }
        }
        else
        {
            // Anything that is not a BaseMaterial3D takes the defaults of a new standard material.
            var look = source as BaseMaterial3D ?? new StandardMaterial3D();
            material = Standard(look);
        }

        // This is set after the copied parameters, so the table replaces any copied value of the
        // same name.
        material.SetShaderParameter("crowd_matrices", matrices);
        // The untouched material, kept so it can be found again from the posed copy.
        material.SetMeta("crowd_source", source);
        return material;
    }

    /// A standard material as a shader, its values set as uniforms.
    /// Every transparent mode is treated as a cutout that tests the texture's
    /// alpha; only an alpha scissor material brings its own threshold, the
    /// rest test against one half. A material with culling disabled stays
    /// two-sided.
    private static ShaderMaterial Standard(BaseMaterial3D source)
    {
        var scissor = source.Transparency is BaseMaterial3D.TransparencyEnum.Alpha
                           or BaseMaterial3D.TransparencyEnum.AlphaScissor
                           or BaseMaterial3D.TransparencyEnum.AlphaHash
            or BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
        var twoSided = source.CullMode == BaseMaterial3D.CullModeEnum.Disabled;
        var material = new ShaderMaterial { Shader = ShaderFor(StandardCode(scissor, twoSided)) };
        material.SetShaderParameter("albedo", source.AlbedoColor);
        // A missing texture is replaced by white, so the sample is 1 and the albedo colour passes
        // through unchanged.
        material.SetShaderParameter("texture_albedo", source.AlbedoTexture ?? White);
        material.SetShaderParameter("roughness", source.Roughness);
        // The roughness texture is read through the channel the material names.
        material.SetShaderParameter("texture_roughness", source.RoughnessTexture ?? White);
        // Grayscale and any other channel read as the mean of red, green and blue.
        material.SetShaderParameter("roughness_channel", RoughnessChannel(source.RoughnessTextureChannel));
        material.SetShaderParameter("metallic", source.Metallic);
        material.SetShaderParameter("specular", source.MetallicSpecular);
        // Normal mapping only when it is enabled and a normal texture is present.
        var useNormal = source.NormalEnabled && source.NormalTexture != null;
        material.SetShaderParameter("use_normal", useNormal);
        // When use_normal is false this texture is never read; it only keeps the sampler bound.
        material.SetShaderParameter("texture_normal", source.NormalTexture ?? White);
        material.SetShaderParameter("normal_scale", source.NormalScale);
        material.SetShaderParameter("uv1_scale", source.Uv1Scale);
        material.SetShaderParameter("uv1_offset", source.Uv1Offset);
        material.SetShaderParameter("alpha_scissor",
            source.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor
                ? source.AlphaScissorThreshold
                : 0.5f);
        return material;
    }

    private static Texture2D White
    {
        get
        {
            // Created on first use and shared by every material that lacks a texture.
            if (_white == null) { var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8); image.Fill(Colors.White); _white = ImageTexture.CreateFromImage(image); }
            return _white;
        }
    }

    /// The mask a roughness image is read through: one of its four channels,
    /// or, for grayscale and anything else, an even share of the colour channels.
    static Vector4 RoughnessChannel(BaseMaterial3D.TextureChannel channel) =>
        channel switch
        {
            BaseMaterial3D.TextureChannel.Red   => new(1, 0, 0, 0),
            BaseMaterial3D.TextureChannel.Green => new(0, 1, 0, 0),
            BaseMaterial3D.TextureChannel.Blue  => new(0, 0, 1, 0),
            BaseMaterial3D.TextureChannel.Alpha => new(0, 0, 0, 1),
            _ => new(1f / 3f, 1f / 3f, 1f / 3f, 0),
        };

    /// A standard material written out as a shader, the look as uniforms.
    ///
    /// A cutout writes the fragment's alpha and tests it against its own
    /// threshold. A two-sided material disables culling; everything else
    /// culls back faces.
    public static string StandardCode(bool scissor, bool twoSided)
    {
        var cull = twoSided ? "cull_disabled" : "cull_back";
        // This text lands inside the fragment function, right after the closing brace of the
        // normal-map block.
        var cut = scissor
            ? "\n\tALPHA = albedo_tex.a * albedo.a;\n\tALPHA_SCISSOR_THRESHOLD = alpha_scissor;"
            : string.Empty;
        return $$"""
            shader_type spatial;
            render_mode blend_mix, depth_draw_opaque, {{cull}}, diffuse_burley, specular_schlick_ggx;

            uniform vec4 albedo : source_color;
            uniform sampler2D texture_albedo : source_color, filter_linear_mipmap, repeat_enable;
            uniform float roughness : hint_range(0.0, 1.0);
            uniform sampler2D texture_roughness : hint_roughness_r, filter_linear_mipmap, repeat_enable;
            uniform vec4 roughness_channel;
            uniform float metallic : hint_range(0.0, 1.0);
            uniform float specular : hint_range(0.0, 1.0);
            uniform bool use_normal;
            uniform sampler2D texture_normal : hint_roughness_normal, filter_linear_mipmap, repeat_enable;
            uniform float normal_scale;
            uniform vec3 uv1_scale;
            uniform vec3 uv1_offset;
            uniform float alpha_scissor;

            void vertex() {
            	UV = UV * uv1_scale.xy + uv1_offset.xy;
            }

            void fragment() {
            	vec4 albedo_tex = texture(texture_albedo, UV);
            	ALBEDO = albedo.rgb * albedo_tex.rgb;
            	METALLIC = metallic;
            	SPECULAR = specular;
            	ROUGHNESS = dot(texture(texture_roughness, UV), roughness_channel) * roughness;
            	if (use_normal) {
            		NORMAL_MAP = texture(texture_normal, UV).rgb;
            		NORMAL_MAP_DEPTH = normal_scale;
            	}{{cut}}
            }
            """;
    }

    /// The crowd's edit of `code`, compiled once per distinct code rather than
    /// once per material.
    private static Shader ShaderFor(string code)
    {
        // The cache is keyed by the unedited code, so Inject runs once for each distinct source
        // shader, and materials sharing that code share one shader.
        if (!Shaders.TryGetValue(code, out var shader)) Shaders[code] = shader = new Shader { Code = Inject(code) };
        return shader;
    }

    /// The crowd's edit of a mesh's own shader: the matrix table after the
    /// header, and the pose at the start of the vertex function. A shader
    /// without a vertex function gets one that only poses.
    public static string Inject(string code)
    {
        var insertAt = HeaderEnd(code);
        // The inserted functions decode clips with a literal 4096 that must match ClipShift. A
        // clip of 30 rows starting at row 100 packs as 100 + 30 * 4096 = 122980, which decodes to
        // a count of 30 and a start of 100. A start of 4096 or more would carry into the count. A
        // value below 4096 decodes as one row, so the modulo never divides by zero.
        code = code.Insert(insertAt, Uniforms);
        var vertex = code.IndexOf("void vertex()", System.StringComparison.Ordinal);
        // The appended function only poses, which leaves the vertex stage of a fragment-only
        // shader otherwise as it was.
        if (vertex < 0) return code + "\nvoid vertex() {" + Pose + "}\n";
        // The pose goes right after the opening brace, so it runs before the shader's own vertex
        // code, which then sees the posed vertex, normal, tangent and binormal.
        var open = code.IndexOf('{', vertex);
        // The pose reads the fade that Pack stores above the second frame. A fade of 0.5 with a
        // frame of 10.25 packs as round(127.5) * 128 + 10.25 = 16394.25. The shader reads it back
        // as 128 / 255 for the fade and 10.25 for the frame.
        return code.Insert(open + 1, Pose);
    }

    /// Where declarations can go: after the `shader_type` and `render_mode`
    /// statements, or at the very start when neither is there.
    private static int HeaderEnd(string code)
    {
        var end = 0;
        foreach (var keyword in new[] { "shader_type", "render_mode" })
        {
            var at = code.IndexOf(keyword, System.StringComparison.Ordinal);
            // A statement with no semicolon gives -1 + 1 = 0, which leaves the position unchanged.
            // Max keeps whichever statement ends later, so the declarations go after both.
            if (at >= 0) end = System.Math.Max(end, code.IndexOf(';', at) + 1);
        }

        return end;
    }

    /// The matrix table and the functions that read it: one bone slot of a
    /// row, the weighted blend of a vertex's slots, and a clip's frame
    /// interpolated with the next one, wrapping within the clip.
    private const string Uniforms = """

        uniform sampler2D crowd_matrices : filter_nearest, repeat_disable;

        mat4 crowd_slot(int slot, int row) {
        	vec4 r0 = texelFetch(crowd_matrices, ivec2(slot * 3, row), 0);
        	vec4 r1 = texelFetch(crowd_matrices, ivec2(slot * 3 + 1, row), 0);
        	vec4 r2 = texelFetch(crowd_matrices, ivec2(slot * 3 + 2, row), 0);
        	return transpose(mat4(r0, r1, r2, vec4(0.0, 0.0, 0.0, 1.0)));
        }

        mat4 crowd_row(ivec4 slots, vec4 weights, int row) {
        	mat4 m = crowd_slot(slots.x, row) * weights.x;
        	if (weights.y > 0.0) { m += crowd_slot(slots.y, row) * weights.y; }
        	if (weights.z > 0.0) { m += crowd_slot(slots.z, row) * weights.z; }
        	if (weights.w > 0.0) { m += crowd_slot(slots.w, row) * weights.w; }
        	return m;
        }

        mat4 crowd_clip(ivec4 slots, vec4 weights, float packed, float frame) {
        	int count = max(int(floor((packed + 0.5) / 4096.0)), 1);
        	int start = int(packed + 0.5) - count * 4096;
        	int k = int(floor(frame));
        	float t = frame - float(k);
        	mat4 m = crowd_row(slots, weights, start + (k % count));
        	if (t > 0.001) { m = m * (1.0 - t) + crowd_row(slots, weights, start + ((k + 1) % count)) * t; }
        	return m;
        }

        """;

    /// The pose itself: the first clip's matrix, faded linearly towards the
    /// second clip's when a fade is packed, applied to the vertex and to its
    /// normal, tangent and binormal.
    private const string Pose = """

        	{
        		ivec4 crowd_s = ivec4(CUSTOM0 + 0.5);
        		mat4 crowd_m = crowd_clip(crowd_s, CUSTOM1, INSTANCE_CUSTOM.x, INSTANCE_CUSTOM.y);
        		float crowd_fade = floor(INSTANCE_CUSTOM.w / 128.0) / 255.0;
        		if (crowd_fade > 0.0) {
        			crowd_m = crowd_m * (1.0 - crowd_fade)
        			        + crowd_clip(crowd_s, CUSTOM1, INSTANCE_CUSTOM.z, mod(INSTANCE_CUSTOM.w, 128.0)) * crowd_fade;
        		}
        		mat3 crowd_b = mat3(crowd_m);
        		VERTEX = (crowd_m * vec4(VERTEX, 1.0)).xyz;
        		NORMAL = normalize(crowd_b * NORMAL);
        		TANGENT = normalize(crowd_b * TANGENT);
        		BINORMAL = normalize(crowd_b * BINORMAL);
        	}

        """;
}
