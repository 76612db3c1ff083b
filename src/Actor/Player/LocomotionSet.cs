using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// The biped's locomotion clips, read from a JSON config of states: each
/// clip's scene is loaded, retargeted onto the character skeleton
/// (<see cref="HumanoidClip"/>), and added to one AnimationLibrary. Each
/// state holds its clips by role.
/// </summary>
public sealed class LocomotionSet
{
	/// <summary>
	/// Sets are never evicted. A set whose build failed is also cached empty, so later loads with
	/// the same key don't retry.
	/// </summary>
	private static readonly Dictionary<string, LocomotionSet> Cache = new();

	public sealed record Clip(string Name, string Scene, string Role,
		float Length, float Speed, Vector2 Point, float Phase);

	public Dictionary<string, List<Clip>> States { get; } = new();
	public AnimationLibrary Library { get; } = new();

	private LocomotionSet() { }

	/// <summary>Cached per config and skeleton path; empty sets yield empty states.</summary>
	public static LocomotionSet Load(string configPath, Skeleton3D skeleton, string skeletonPath)
	{
		// The key uses the skeleton path, not the instance, so skeletons at the same path share
		// one set.
		string key = configPath + "|" + skeletonPath;
		if (Cache.TryGetValue(key, out LocomotionSet? set)) { return set; }
		set = new LocomotionSet();
		set.Build(configPath, skeleton, skeletonPath);
		Cache[key] = set;
		return set;
	}

	private void Build(string configPath, Skeleton3D skeleton, string skeletonPath)
	{
		if (!FileAccess.FileExists(configPath))
		{
			GD.PrintErr($"LocomotionSet: missing {configPath} — run Tools/measure_clip_speeds.py");
			return;
		}
		if (!HumanoidClip.IsHumanoid(skeleton))
		{
			GD.PrintErr($"LocomotionSet: skeleton '{skeleton.Name}' has no 'Hips' " +
				"bone — the character .glb needs a bone map in its import settings (Assets/Animation/BoneMaps/BoneMap-Mesh2Motion.tres)");
			return;
		}
		Variant root = Json.ParseString(Godot.FileAccess.GetFileAsString(configPath));
		if (root.VariantType != Variant.Type.Dictionary) { GD.PrintErr($"LocomotionSet: {configPath} is not a JSON object"); return; }
		Godot.Collections.Dictionary states = root.AsGodotDictionary()["states"].AsGodotDictionary();
		foreach (Variant stateKey in states.Keys)
		{
			string state = stateKey.AsString();
			List<Clip> clips = new();
			foreach (Variant item in states[stateKey].AsGodotArray())
			{
				Godot.Collections.Dictionary entry = item.AsGodotDictionary();
				Clip clip = new(
					entry["clip"].AsString(),
					entry["scene"].AsString(),
					entry["role"].AsString(),
					(float)entry["length_s"].AsDouble(),
					(float)entry["speed_mps"].AsDouble(),
					new Vector2((float)(entry.ContainsKey("x") ? entry["x"].AsDouble() : 0.0),
								(float)(entry.ContainsKey("y") ? entry["y"].AsDouble() : 0.0)),
					(float)(entry.ContainsKey("phase") ? entry["phase"].AsDouble() : 0.0f));
				// Clips that fail to import are left out, so a state can list fewer clips than the
				// config, or none.
				if (Import(clip, state, skeleton, skeletonPath)) { clips.Add(clip); }
			}
			States[state] = clips;
		}
	}

	private bool Import(Clip clip, string state, Skeleton3D skeleton, string skeletonPath)
	{
		PackedScene? scene = ResourceLoader.Load<PackedScene>(clip.Scene);
		if (scene == null) { GD.PrintErr($"LocomotionSet: cannot load {clip.Scene}"); return false; }
		Node instance = scene.Instantiate();
		AnimationPlayer? player = FindChild<AnimationPlayer>(instance);
		string[] clipNames = player?.GetAnimationList() ?? Array.Empty<string>();
		if (player == null || clipNames.Length == 0)
		{
			GD.PrintErr($"LocomotionSet: no animation in {clip.Scene}");
			instance.QueueFree();
			return false;
		}
		// Retargeting edits a copy, leaving the loaded scene's animation alone. The original is
		// edited only when the copy isn't an Animation.
		Animation animation = (player.GetAnimation(clipNames[0]).Duplicate(false) as Animation)
			?? player.GetAnimation(clipNames[0]);
		List<string> dropped = new();
		int bound = HumanoidClip.Retarget(animation, skeleton, skeletonPath, dropped);
		// The scene instance is freed once retargeting is done; the animation resource outlives
		// it.
		instance.QueueFree();
		if (bound == 0)
		{
			GD.PrintErr($"LocomotionSet: '{clip.Name}' bound no bones — check the " +
				$"retarget bone map on {clip.Scene}");
			return false;
		}
		// Tracks the skeleton cannot take are dropped rather than left
		// unresolved; say what the body can't show.
		if (dropped.Count > bound)
			GD.PrintErr($"LocomotionSet: '{clip.Name}' dropped {dropped.Count} of " +
				$"{dropped.Count + bound} tracks: {string.Join(", ", dropped.Take(8))}");
		animation.LoopMode = IsOneShot(state) ? Animation.LoopModeEnum.None : Animation.LoopModeEnum.Linear;
		// Cyclic clips start at a per-source point of the stride: rotate the
		// cycle so the measured phase lands at t=0 on every clip.
		if (!IsOneShot(state) && clip.Phase > 0f) AlignPhase(animation, clip);
		Library.AddAnimation(clip.Name, animation);
		return true;
	}

	/// <summary>Rotate a cyclic clip's keys so t=0 sits at the measured
	/// point (<see cref="Clip.Phase"/> as a fraction of the cycle).</summary>
	private static void AlignPhase(Animation animation, Clip clip)
	{
		float cycle = (float)animation.Length;
		if (cycle <= 0f) return;
		// Worked example: phase 0.25 on a 1.2 s cycle gives a 0.3 s shift, so a key at 0.1 s moves
		// to 1.0 s.
		float shift = clip.Phase * cycle;
		for (int track = 0; track < animation.GetTrackCount(); track++)
		{
			int count = animation.TrackGetKeyCount(track);
			if (count == 0) continue;
			List<(float Time, Variant Value, float Transition)> keys = new(count);
			for (int key = 0; key < count; key++)
			{
				float t = (float)animation.TrackGetKeyTime(track, key) - shift;
				// Only one wrap is applied, so this relies on key times lying within the cycle and
				// Phase being at most 1.
				if (t < 0f) t += cycle;
				keys.Add((t, animation.TrackGetKeyValue(track, key),
					(float)animation.TrackGetKeyTransition(track, key)));
			}
			// The keys are re-inserted in time order after wrapping.
			keys.Sort((a, b) => a.Time.CompareTo(b.Time));
			// Keys are removed from last to first so the remaining indices stay valid.
			for (int key = count - 1; key >= 0; key--)
				animation.TrackRemoveKey(track, key);
			foreach ((float time, Variant value, float transition) in keys)
				animation.TrackInsertKey(track, time, value, transition);
		}
		// Length is set again so the cycle length is kept after the keys are rebuilt.
		animation.Length = cycle;
	}

	private static bool IsOneShot(string state) =>
		state == "air_takeoff" || state == "air_landing";

	/// <summary>The clip for one role of one state, or null if absent.</summary>
	public Clip? Find(string state, string role)
	{
		if (!States.TryGetValue(state, out List<Clip>? clips)) { return null; }
		// When a state has several clips with the same role, the first one wins.
		return clips.FirstOrDefault(c => c.Role == role);
	}

	/// <summary>All clips of a state (empty when the set has none).</summary>
	public IReadOnlyList<Clip> Get(string state)
		=> States.TryGetValue(state, out List<Clip>? clips) ? clips : Array.Empty<Clip>();

	private static T? FindChild<T>(Node root) where T : Node
	{
		// The search is depth-first and includes the root itself.
		if (root is T match) { return match; }
		foreach (Node child in root.GetChildren())
		{
			T? found = FindChild<T>(child);
			if (found != null) { return found; }
		}
		return null;
	}
}
