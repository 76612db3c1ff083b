using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Runtime lookup for the authored surface-material sets — the PBR texture sets
/// the generator draws into <c>res://Assets/Surfaces/</c>.
///
/// <b>Optional by design.</b> A set is three PNGs and nothing else about it is
/// required: every loader here returns <c>null</c> for a set or a map that is not
/// there, and every caller keeps its procedural albedo. That is what makes this
/// safe to ship the scripts before the imagery exists, and safe to delete the
/// imagery again — the worst outcome is a room that looks exactly as it did.
///
/// <para>Textures are read with the <c>ResourceLoader</c> static API, so a
/// missing path is a null check.</para>
/// </summary>
public static class SurfaceTextures
{
	/// <summary>Where the sets live.</summary>
	public const string Folder = "res://Assets/Surfaces";

	/// <summary>The stable keys — a folder name, and a key into <c>surfaces.json</c>.</summary>
	public const string Asphalt = "Asphalt";
	public const string Gravel = "Gravel";
	public const string Concrete = "Concrete";
	public const string Corrugated = "Corrugated";
	public const string Sheet = "Sheet";
	public const string Paint = "Paint";
	public const string Planks = "Planks";
	public const string Canvas = "Canvas";
	public const string Leather = "Leather";
	public const string Rubber = "Rubber";

	private const string TriplanarShaderPath =
		"res://Assets/Shaders/Common/TriplanarSurface.gdshader";

	private static Shader _twoSidedShader;
	private static Dictionary<string, float> _tiles;

	/// <summary>One map of a set (<c>albedo</c>, <c>normal</c>, <c>roughness</c>),
	/// or null when it is not there.</summary>
	public static Texture2D Load(string @set, string kind)
	{
		var path = $"{Folder}/{@set}/{kind}.png";
		// Checking first makes a missing map return null instead of logging a load error.
		if (!ResourceLoader.Exists(path)) return null;
		return ResourceLoader.Load<Texture2D>(path);
	}

	/// <summary>
	/// <b>Triplanar variant of a surface material, or null</b> for any set that
	/// has no picture or when the shader is missing, so a call site keeps its own
	/// albedo. The result is cached per argument set, the null as well.
	/// </summary>
	public static Godot.Material Triplanar(BaseMaterial3D source, string set,
		float tile, float strength = 1f, bool twoSided = false)
	{
		// The source material is keyed by reference. The cast makes the tuple match the cache's
		// key type.
		var key = ((Godot.Material)source, set, tile, strength, twoSided);
		// A cached null also returns here, so a set without pictures is probed on disk only once.
		if (TriplanarCache.TryGetValue(key, out var cached)) return cached;

		var albedo = Load(set, "albedo");
		var normal = Load(set, "normal");
		var roughness = Load(set, "roughness");
		// All three maps and the shader are required; one missing one makes the whole result null.
		if (albedo == null || normal == null || roughness == null
		    || !ResourceLoader.Exists(TriplanarShaderPath))
		{
			TriplanarCache[key] = null;
			return null;
		}

		var shader = ResourceLoader.Load<Shader>(TriplanarShaderPath);
		if (twoSided)
		{
			// A ribbon has a back, and back-face culling makes it vanish as it
			// turns — so this is a second shader with the one line changed,
			// cached at class scope and shared by every two-sided material.
			_twoSidedShader ??= new Shader { Code = shader.Code.Replace("cull_back", "cull_disabled") };
			shader = _twoSidedShader;
		}
		var material = new ShaderMaterial { Shader = shader };
		material.SetShaderParameter("albedo", source.AlbedoColor);
		material.SetShaderParameter("detail_albedo", albedo);
		material.SetShaderParameter("detail_normal", normal);
		material.SetShaderParameter("detail_roughness", roughness);
		material.SetShaderParameter("tile", tile);
		material.SetShaderParameter("roughness", source.Roughness);
		material.SetShaderParameter("metallic", source.Metallic);
		material.SetShaderParameter("detail_strength", strength);

		TriplanarCache[key] = material;
		return material;
	}

	/// <summary>
	/// Entries are never removed, so every material built stays alive with the cache.
	/// </summary>
	private static readonly Dictionary<(Godot.Material Source, string Set, float Tile, float Strength, bool TwoSided), Godot.Material> TriplanarCache = new();

	/// <summary>
	/// Metres per tile, per set — read from <c>surfaces.json</c>, never below
	/// 0.25 m. <c>fallback</c> is the caller's own value for any set there is
	/// no entry for.
	/// </summary>
	public static float Tile(string @set, float fallback)
	{
		// Read once on first use. Later edits to the file are not seen.
		_tiles ??= ReadTiles();
		return _tiles.TryGetValue(set, out var v) ? v : fallback;
	}

	private static Dictionary<string, float> ReadTiles()
	{
		var map = new Dictionary<string, float>();
		using var file = FileAccess.Open("res://Assets/Surfaces/surfaces.json", FileAccess.ModeFlags.Read);
		// A missing file gives an empty map, so every set uses the caller's fallback.
		if (file == null) return map;
		var root = Json.ParseString(file.GetAsText()).AsGodotDictionary();
		if (root == null) return map;

		foreach (var pair in root)
			if (pair.Value.AsGodotDictionary().TryGetValue("tile", out var tile))
				map[pair.Key.AsString()] = Mathf.Max((float)tile.AsDouble(), 0.25f);
		return map;
	}
}
