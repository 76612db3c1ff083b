using Godot;
using System;
using System.Collections.Generic;
using System.Threading;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Foliage;

/// <summary>Per-bush regrowth schedule shared by every fabric the silhouettes are cut from.</summary>
public static class BushCuts
{
	/// <summary>How long a cut-down bush takes to grow back.</summary>
	public const float RegrowDays = 14f;

	private static Dictionary<long, double> _cut = new();
	private static double _now;

	/// <summary>Current time in seconds, against which cut times are compared.</summary>
	public static double Now { get => Volatile.Read(ref _now); set => Volatile.Write(ref _now, value); }
	/// <summary>
	/// 14 days is 1,209,600 seconds.
	/// </summary>
	public static double RegrowSeconds => RegrowDays * 86400.0;

	/// <summary>The tuft a world position falls in.</summary>
	private const float Cell = 2.5f;
	/// <summary>Bit 30 of a tuft's column marks it as belonging to the cover lattice. The tag lives in
	/// the id rather than in a dictionary of its own, so the cut table stays one.</summary>
	private const int CoverTag = 0x40000000;

	/// <summary>
	/// The row is cast through uint so a negative row's sign bits don't overwrite the column in the
	/// high half. Cell (-1, -1) packs to 0xFFFFFFFF_FFFFFFFF, and (0, -1) to 0x00000000_FFFFFFFF.
	/// </summary>
	public static long IdAt(float x, float z) => ((long)(int)MathF.Floor(x / Cell) << 32) | (uint)(int)MathF.Floor(z / Cell);

	/// <summary>Local-space centre of a tuft, for a fabric to build its hitbox at.</summary>
	public static Vector2 CentreOf(long id)
	{
		if (IsCoverId(id))
			return new((((int)(id >> 32) ^ CoverTag) + 0.5f) * 1.6f, ((int)(uint)id + 0.5f) * 1.6f);
		// Casting the low half through uint and then int gives back the signed row, so negative
		// tufts centre correctly: row -1 centres at -1.25.
		return new(((int)(id >> 32) + 0.5f) * Cell, ((int)(uint)id + 0.5f) * Cell);
	}

	/// <summary>Needle screens live in their own lattice on a finer step.</summary>
	public static long CoverIdAt(float x, float z)
		=> ((long)((int)MathF.Floor(x / 1.6f) ^ CoverTag) << 32) | (uint)(int)MathF.Floor(z / 1.6f);

	public static bool IsCoverId(long id)
	{
		// XOR again undoes the tag. A cover column that is small in size then has bits 29 and 30
		// equal to its sign: both 0 if positive, both 1 if negative. A plain column keeps its tag
		// bit flipped, so it yields 0x40000000 or 0x20000000. For example, plain column 3 gives
		// 0x40000000, while cover column 3 gives 0. This only holds while the column's size stays
		// under 2^29.
		int m = ((int)(id >> 32) ^ CoverTag) & 0x60000000;
		return m == 0 || m == 0x60000000;
	}

	/// <summary>The render thread publishes the mutated container when a cut or a stump lands.</summary>
	public static void Publish(Dictionary<long, double> cut) => Volatile.Write(ref _cut, cut);

	public static bool IsCut(float x, float z) => IsCut(IdAt(x, z));
	/// <summary>
	/// Entries are never removed here; they simply stop counting once they are old. A cut at t =
	/// 100 reads as cut until Now reaches 1,209,700.
	/// </summary>
	public static bool IsCut(long id) => Volatile.Read(ref _cut).TryGetValue(id, out double t) && Now - t < RegrowSeconds;

	/// <summary>Health from size alone: a small berry bush folds at a touch, a tall one takes several
	/// good blows.</summary>
	public static float HealthOf(float scale) => 14f + 22f * scale;

	// ---- cutting tools ----
	// A tool's contact tags say what it can do. Tags stack on one blade, so a tool that can do two
	// things lists both.
	/// <summary>The blade's tag: cuts tufts that aren't woody.</summary>
	public const string BladeTag = "cutting";

	/// <summary>Whether a tool with these tags takes a tuft: a chopping tag takes anything, a blade
	/// only what isn't woody. No tags take nothing.</summary>
	public static bool Cuts(IEnumerable<string> tags, bool woody)
	{
		bool beats = false;
		foreach (string t in tags)
		{
			// A chopping tag wins whatever tags come after it. With no tags at all, the method
			// falls through to false.
			if (t == "chopping") return true; // chopper beats every other fabric
			beats |= t == BladeTag;
		}
		return beats && !woody;
	}

	// A felled tree's stump: still wood, too big to clear in a single swing.
	/// <summary>The taller the stood tree, the tougher the stump it leaves.</summary>
	public static float StumpHealthOf(float scale) => 40 + 36 * scale;
	/// <summary>A log already left by a fall.</summary>
	public static float RottenLogHealthOf(float scale) => 24 + 14f * scale;
	public const int RottenLogYield = 1;
	/// <summary>How many logs a felled tree leaves — one, or two for a tall one.</summary>
	public static int LogsOf(float scale) => scale >= 1.25f ? 2 : 1;

	// What a bush drops when felled (scales with its size but stays modest).
	/// <summary>Forage off a cut: one or two, more off a taller mushroom.</summary>
	public static int ForageYieldOf(long id, float scale, bool mushroom)
	{
		// The multiplicative hash folds both halves of the id into 0 or 1, so a given tuft always
		// gets the same extra.
		int h = (int)(((uint)(id ^ (id >> 32)) * 2654435761u >> 16) % 2u);
		return mushroom
			? Math.Clamp(1 + (int)MathF.Round(scale - 0.9f) + h, 1, 3) // size-scaled, so 1–3 for the tall ones
			: 1 + h;
	}

	public static int YieldOf(long id, float scale)
	{
		uint h = (uint)(id ^ (id >> 32)) * 2654435761u;
		// At scale 1, Round(1.3) is 1, giving 2 or 3. Very small bushes are clamped up to 2.
		return Math.Clamp(1 + (int)MathF.Round(scale * 1.3f) + (int)((h >> 16) % 2u), 2, 6);
	}

	public static readonly StringName MetaKey = new("bush_id");
	public static readonly StringName ScaleKey = new("bush_scale");
	public static readonly StringName StumpKey = new("stump");
	public static readonly StringName RottenKey = new("rotten_log");
}

/// <summary>
/// How the bushes respond to a body arriving. A bush isn't solid (nothing collides with it), so
/// brushing through isn't an arrival but a passage, and the publish is the passage's speed over the
/// ground rather than where it ended.
///
/// Two bodies arrive by two different paths — a tool's swing is one shove at the instant the blade
/// lands, a character's movement is a speed this publisher has to track across frames through
/// <see cref="Entered"/> and <see cref="Step"/>.
/// </summary>
public static class BushRustle
{
	/// <summary>How many shoves the shader reads at once. Stored as pixels, so the count costs
	/// texels, not binds.</summary>
	public const int Slots = 12;

	/// <summary>How long one publish's effect lasts.</summary>
	public const float Life = 1.2f;

	/// <summary>The metres a shove reaches about itself when the caller gives nothing nearer.</summary>
	public const float DefaultReach = 1.2f;

	/// <summary>The horizontal shove at full strength, in metres.</summary>
	private const float ShoveMetres = 0.32f;

	private static readonly StringName ParamCount = new("bush_poke_count");
	private static readonly StringName ParamMap = new("bush_poke_map");

	// The table the GPU reads ([i] origin + reach, [i+1] push + age + seed), written in one full pass
	// per frame rather than read back from.
	private static readonly Vector3[] _at = new Vector3[Slots];
	private static readonly Vector2[] _push = new Vector2[Slots];
	private static readonly float[] _reach = new float[Slots];
	private static readonly float[] _age = new float[Slots];
	private static readonly float[] _seed = new float[Slots];
	private static readonly RandomNumberGenerator _rng = new();

	// The texture the GPU reads each vertex from — `Slots` × 2 pixels, one RGBAF row, made on the first
	// live publish and re-uploaded in one `Update` per gameplay tick the table has anything live in.
	private static Image _image;
	private static ImageTexture _texture;
	private static int _uploaded;

	private static bool Muted => LaunchOptions.Headless && !AllowHeadless;

	/// <summary>The headless harness publishes like a real run only when asked. Everything else stays
	/// silent by default: the global shader parameter is process-wide.</summary>
	public static bool AllowHeadless { get; set; }

	/// <summary>How many slots are still live.</summary>
	public static int Live
	{
		get
		{
			int n = 0;
			for (int i = 0; i < Slots; i++)
				if (_age[i] < Life) n++;
			return n;
		}
	}

	private static readonly List<Occupant> _inside = new();
	private static float _soundRest;

	static BushRustle()
	{
		Clear();
	}

	public static void Clear()
	{
		// An age at or past Life marks the slot as free. Poke takes such slots first, because it
		// picks the highest age.
		for (int i = 0; i < Slots; i++) _age[i] = Life; // outlived: the shader adds nothing
		_inside.Clear();
		// Dropping both forces EnsureTexture to build a new texture and bind it again to the
		// global map parameter.
		_image = null; _texture = null; // a fresh scene's own table, made on its first publish
		// The count is reset only if something was uploaded, so clearing an idle table sets no
		// shader parameter.
		if (_uploaded != 0)
		{
			_uploaded = 0;
			if (!Muted) RenderingServer.GlobalShaderParameterSet(ParamCount, 0f);
		}
	}

	/// <summary>Publish one shove. <paramref name="push"/> is the direction's horizontal run; the shove's
	/// length comes from <paramref name="strength"/>. A swing near a point written moments ago updates
	/// that point rather than taking a new slot — a held button re-fires the same hitbox every frame.</summary>
	public static void Poke(Vector3 at, Vector3 push, float strength, float reach = DefaultReach)
	{
		if (Muted || strength <= 0f) return;
		// Horizontal only: a downward component would shorten the run without moving any more of the mass.
		var horiz = new Vector2(push.X, push.Z);
		// A push with almost no horizontal length gets a random direction instead of a zero one.
		horiz = horiz.LengthSquared() > 1e-4f ? horiz.Normalized() : Vector2.FromAngle(_rng.Randf() * Mathf.Tau);
		// Strength is capped at 2, so the longest shove is 0.64 m.
		horiz *= Mathf.Min(strength, 2f) * ShoveMetres;

		int slot = -1;
		// A slot is reused only if it was written less than 0.12 s ago and lies within 0.5 m,
		// since 0.25 is 0.5 squared.
		for (int i = 0; i < Slots && slot < 0; i++)
			if (_age[i] < Life * 0.1f && _at[i].DistanceSquaredTo(at) < 0.25)
				slot = i;
		if (slot < 0)
		{
			slot = 0;
			for (int i = 1; i < Slots; i++)
				if (_age[i] > _age[slot]) slot = i;
		}
		_at[slot] = at;
		_push[slot] = horiz;
		// Reach is floored at 0.3 m.
		_reach[slot] = Mathf.Max(reach, 0.3f);
		_age[slot] = 0f;
		_seed[slot] = (float)_rng.Randf();
	}

	/// <summary>`Poke` plus what a collision should leave with it: leaves thrown off the bush and the
	/// bush's sound. <paramref name="sound"/> off for a swing that shouldn't make one.</summary>
	public static void Burst(Vector3 at, Vector3 push, float strength, float leaves = 0.6f,
		bool sound = true, float reach = DefaultReach)
	{
		if (Muted) return;
		Poke(at, push, strength, reach);
		if (leaves > 0f) DebrisFX.Spawn(DebrisFX.Material.Leaves, at, push, 0.7f, 0.9f, Vector3.Zero, leaves);
		if (sound) Sfx.Play(SfxCue.FoliageBrush, at, strength > 1f ? 1 : -3);
	}

	// --- the body's half of the same wiring ---

	/// <summary>A hitbox saw a body arrive.</summary>
	internal static void Entered(FoliageHitbox box, Node3D body)
	{
		// The same pair can be added twice. Left removes only one matching entry per call.
		if (!Muted) _inside.Add(new Occupant(box, body));
	}

	internal static void Left(FoliageHitbox box, Node3D body)
	{
		for (int i = _inside.Count - 1; i >= 0; i--)
			if (_inside[i].Box == box && _inside[i].Body == body) { _inside.RemoveAt(i); return; }
	}

	/// <summary>Brushes every body still inside a bush, ages the table and uploads what is live.</summary>
	public static void Step(float dt)
	{
		// A zero dt would divide by zero in Brush when it computes speed.
		if (Muted || dt <= 0f) return;
		_soundRest -= dt;
		// The loop runs backwards so that RemoveAt doesn't skip the entry after a removed one.
		for (int i = _inside.Count - 1; i >= 0; i--)
		{
			var o = _inside[i];
			if (!GodotObject.IsInstanceValid(o.Box) || o.Box.IsQueuedForDeletion()
				|| !GodotObject.IsInstanceValid(o.Body) || !o.Body.IsInsideTree())
				_inside.RemoveAt(i); // gone out from under us (`OnBodyExited` may not fire, as ever)
			else
				Brush(o, dt);
		}

		int n = 0;
		EnsureTexture();
		for (int i = 0; i < Slots; i++)
		{
			if (_age[i] >= Life) continue;
			// A slot that expires during this frame is aged but not written.
			if ((_age[i] += dt) >= Life) continue; // outlived: the shader adds nothing
			// Live slots are packed into the first n pixel pairs. Pixels past them keep stale
			// data, and the published count marks where the live data ends.
			_image.SetPixel(n * 2, 0, new Color((float)_at[i].X, (float)_at[i].Y, (float)_at[i].Z, _reach[i]));
			_image.SetPixel(n * 2 + 1, 0, new Color((float)_push[i].X, (float)_push[i].Y, _age[i], _seed[i]));
			n++;
		}
		// After the last slot dies, one more upload still runs, so that a count of 0 reaches the
		// shader.
		if (n == 0 && _uploaded == 0) return; // the common frame: nothing live, nothing to say
		_texture.Update(_image);
		_uploaded = n;
		RenderingServer.GlobalShaderParameterSet(ParamCount, (float)n);
	}

	private static void Brush(Occupant o, float dt)
	{
		var p = o.Body.GlobalPosition;
		var d = new Vector3(p.X - o.Last.X, 0f, p.Z - o.Last.Z);
		// Last is updated even on frames that don't poke, so each frame's speed covers that frame
		// only.
		o.Last = p;
		o.Rest -= dt;
		// For example, moving 0.05 m in 0.016 s gives about 3.1 m/s.
		float speed = (float)(d.Length() / dt);
		// Still resting, too slow, or moving fast enough to look like a teleport (a respawn, a knock) —
		// none is a brush.
		if (o.Rest > 0f || speed < 0.8f || speed > 40f) return;

		var dir = d / (speed * dt); // the brushing's own direction, unit
		// At 3 m/s the strength is 0.61. It reaches the full 1 at about 6.25 m/s.
		float strength = Mathf.Clamp(0.25f + speed * 0.12f, 0.3f, 1f);
		float reach = Mathf.Max(0.9f, o.Box.Reach * 1.1f); // a little past the hull's contact reach, so the lean lands before the full close
		var at = new Vector3(p.X + dir.X * 0.4f, o.Box.GlobalPosition.Y, p.Z + dir.Z * 0.4f);
		Poke(at, dir, strength, reach);
		// At 3 m/s the rest is about 0.325 s.
		o.Rest = Mathf.Lerp(0.45f, 0.2f, Mathf.Clamp(speed / 6f, 0f, 1f)); // faster passes republish sooner

		if (speed > 2.2f && _rng.Randf() < 0.3f)
			DebrisFX.Spawn(DebrisFX.Material.Leaves, at, dir, 0.5f, 0.8f, Vector3.Zero, 0.3f);
		// Steps brush constantly — the sound is rate-limited, and a simulated player makes none.
		if (o.Body is not PlayerController live || !live.Simulated)
			if (_soundRest <= 0f && speed > 1f)
			{
				// _soundRest is shared by every occupant, so only one brush sound plays per 0.35 s
				// across all bushes.
				_soundRest = 0.35f;
				Sfx.Play(SfxCue.FoliageBrush, p + Vector3.Up * 0.4f, -6f + Mathf.Min(speed, 5f));
			}
	}

	private static void EnsureTexture()
	{
		if (_texture != null) return;
		// The image is Slots × 2 pixels in one row, which is 24 × 1.
		_image = Image.CreateEmpty(Slots * 2, 1, false, Image.Format.Rgbaf);
		_texture = ImageTexture.CreateFromImage(_image);
		RenderingServer.GlobalShaderParameterSet(ParamMap, _texture);
	}

	/// <summary>
	/// This must stay a class: Brush writes Last and Rest through a copy taken from the list, and a
	/// struct would lose those writes.
	/// </summary>
	private sealed class Occupant
	{
		public readonly FoliageHitbox Box;
		public readonly Node3D Body;
		public Vector3 Last;
		public float Rest;
		public Occupant(FoliageHitbox box, Node3D body) { Box = box; Body = body; Last = body.GlobalPosition; }
	}
}
