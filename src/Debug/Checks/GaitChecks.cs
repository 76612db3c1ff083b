using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Checks;

using Dictionary = Godot.Collections.Dictionary;

/// <summary>Measures how fast each creature's walk and run are really travelling.</summary>
/// <remarks>
///  For each clip the feet of the rig are posed through one cycle, and a sample counts
///  as planted while a foot sits within ContactBand of its travel above the lowest point
///  it reaches.  The speed of the gait is taken from the horizontal motion of the feet
///  around their planted samples; each stance (a run of planted samples) also
///  contributes its horizontal displacement.
///
///  The result is reported against the walk and run speeds that the species declares,
///  and when writing, the measured speeds are stored in Data/AnimalGaits.json.</remarks>
public static class GaitChecks
{
	/// <summary>
	/// Conventions are tried in order and the first whose bones all exist wins: quadruped rigs
	/// first, then biped toes before feet.
	/// </summary>
	static readonly string[][] QuadrupedFeet = [[ "IKFrontLeg.L", "IKFrontLeg.R", "IKBackLeg.L", "IKBackLeg.R" ]];
	static readonly string[][] BipedFeet     = [[ "LeftToes", "RightToes" ], [ "LeftFoot", "RightFoot" ]];

	/// <summary>
	/// Read once, when the type is first used.
	/// </summary>
	static readonly bool     Verbose = OS.GetCmdlineUserArgs().Contains("--verbose");
	static readonly string[] Roles   = [ "walk", "run" ];

	const int   SampleRate    = 120;
	const float ContactBand   = 0.25f;  // share of a foot's travel above its lowest point, inclusive
	const float MinLift       = 0.01f;  // metres a foot must travel to count as a foot at all

	public static int Run(bool write)
	{
		AnimalDatabase.Reload();

		var report   = new Dictionary();
		var failures = 0;

		// Ordinal order keeps the console output and the written JSON stable between runs.
		foreach (var species in AnimalDatabase.All.OrderBy(s => s.Id, StringComparer.Ordinal))
		{
			var row = new Dictionary();

			foreach (var role in Roles)
			{
				var clip = species.Clip(role);

				// Each unmeasurable role counts as one failure, and the species' row simply leaves
				// that role out.
				if (Measure(species, clip) is not { } got)
				{
					GD.PrintErr($"[gaits] {species.Id,-11} {role,-4} '{clip}': could not be measured");
					failures++;
					continue;
				}

				GD.Print($"[gaits] {species.Id,-11} {role,-4} '{clip}': {got.Speed:0.00} m/s " +
				         $"(stance {got.StanceDisplacement:0.00}, {got.Length:0.000} s, {got.Stride:0.00} m per cycle, " +
				         $"nominal {(role == "walk" ? species.WalkSpeed : species.RunSpeed):0.0})");

				row[role] = new Dictionary { ["clip"] = clip, ["speed"] = Math.Round(got.Speed, 3), ["length"] = Math.Round(got.Length, 4) };
			}

			if (Verbose)
				foreach (var source in species.ClipSources.Keys)
				{
					var got = Measure(species, source);

					if (got is not null)
						GD.Print($"[gaits]   {species.Id} source '{source}': {got.Speed:0.00} m/s " +
						         $"(stance {got.StanceDisplacement:0.00}, {got.Length:0.000} s)");
				}

			report[species.Id] = row;
		}

		if (write)
		{
			var path = ProjectSettings.GlobalizePath("res://Data/AnimalGaits.json");
			using var file = FileAccess.Open("res://Data/AnimalGaits.json", FileAccess.ModeFlags.Write);

			if (file is null)
			{
				GD.PrintErr($"[gaits] cannot write {path}: {FileAccess.GetOpenError()}");
				return 1;
			}

			file.StoreString(Json.Stringify(report, "  ") + "\n");
			GD.Print($"[gaits] wrote {path}");
		}

		// The exit code is 1 if any clip failed, even when the file was written.
		return failures == 0 ? 0 : 1;
	}

	/// <summary>The speed a species' clip is really travelling, from the species' first model.</summary>
	static Measured? Measure(AnimalSpecies species, string clipName)
	{
		// Only the first model variant is measured, with ModelPath as the fallback.
		var variant = species.ModelPaths.Count > 0 ? species.ModelPaths[0] : species.ModelPath;

		if (!ResourceLoader.Exists(variant)) return null;

		var model    = ResourceLoader.Load<PackedScene>(variant).Instantiate();
		var skeleton = FindDescendant<Skeleton3D>(model);

		try
		{
			if (skeleton is null) return null;

			var clip = ClipFor(species, clipName, model, skeleton);

			if (clip is null) return null;

			var feet = FeetOf(skeleton);

			if (feet is null) return null;

			var scale = species.Scale * ChainScale(skeleton, model);
			return Analyse(skeleton, clip, feet, scale);
		}
		finally
		{
			// The instance is freed on every return path, including the early null returns.
			model.Free();
		}
	}

	/// <summary>A named clip's own animation: from the player library or from a retargeted source.</summary>
	static Animation? ClipFor(AnimalSpecies species, string clipName, Node model, Skeleton3D skeleton)
	{
		if (species.ClipSources.TryGetValue(clipName, out var source))
		{
			var incoming = ResourceLoader.Load<PackedScene>(source).Instantiate();

			try
			{
				var player = FindDescendant<AnimationPlayer>(incoming);

				if (player is null || player.GetAnimationList().Length == 0) return null;

				// Duplicated so that retargeting changes a copy and not the animation of the
				// loaded source scene.
				var animation = (Animation)player.GetAnimation(player.GetAnimationList()[0]).Duplicate();
				HumanoidClip.Retarget(animation, skeleton, model.GetPathTo(skeleton).ToString());
				return animation;
			}
			finally
			{
				incoming.Free();
			}
		}

		var library = FindDescendant<AnimationPlayer>(model);

		// Library clips are returned as they stand, without a copy, because nothing here modifies
		// them.
		return library is null || !library.HasAnimation(clipName) ? null : library.GetAnimation(clipName);
	}

	static string[]? FeetOf(Skeleton3D skeleton)
	{
		foreach (var convention in QuadrupedFeet.Concat(BipedFeet))
			if (convention.All(name => skeleton.FindBone(name) >= 0)) return convention;

		return null;
	}

	/// <summary>
  /// Samples one cycle and measures the feet's speed around their planted samples.
  /// </summary>
	static Measured Analyse(Skeleton3D skeleton, Animation animation, string[] feetNames, float scale)
	{
		// At least 8 samples: a 1 s clip gives 120 samples 1/120 s apart, and a 0.05 s clip gives
		// 8 rather than 6.
		var samples = Math.Max(8, Mathf.RoundToInt(animation.Length * SampleRate));
		var interval = animation.Length / samples;

		var feet = new List<int>(); feet.AddRange(feetNames.Select(skeleton.FindBone));
		var worlds = new Vector3[feet.Count][];

		for (var f = 0; f < feet.Count; f++)
			worlds[f] = new Vector3[samples];

		for (var i = 0; i < samples; i++)
		{
			// Times run from 0 up to one interval short of the length, so the end frame is never
			// sampled twice; the modulo indexing below treats the clip as a loop.
			Pose(skeleton, animation, i * interval);

			for (var f = 0; f < feet.Count; f++)
				worlds[f][i] = GlobalOrigin(skeleton, feet[f]) * scale;
		}

		var legSpeeds = new List<float>();
		var stances = new List<(float Distance, float Length)>();

		for (var f = 0; f < feet.Count; f++)
		{
			var heights = worlds[f];
			var lowest  = (float)heights.Min(v => v.Y);
			var highest = (float)heights.Max(v => v.Y);
			// Feet that barely move, in scaled metres, would make the contact band meaningless.
			if (highest - lowest < MinLift) continue;

			// For a foot moving between 0 and 0.4 m, samples at or below 0.1 m count as planted.
			var limit    = lowest + (highest - lowest) * ContactBand;

			var planted = new List<bool>(); planted.AddRange(heights.Select(v => v.Y <= limit));
			var grounded = planted.ToArray();

			for (var i = 0; i < samples; i++)
			{
				if (!grounded[i]) continue;

				// Central difference across the planted sample, horizontal only.
				var before = heights[(i + samples - 1) % samples]; var after = heights[(i + 1) % samples];
				before.Y = 0; after.Y = 0;
				legSpeeds.Add((float)(before.DistanceTo(after) / (2 * interval)));
			}

			for (var i = 0; i < samples; i++)
			{
				// A foot that is planted in every sample has no onset, so it contributes no
				// stance.
				if (!grounded[i] || grounded[(i + samples - 1) % samples]) continue;   // not an onset

				var end = i;

				// The bound keeps a stance that wraps around the cycle from running past one full
				// loop.
				while (grounded[(end + 1) % samples] && end + 1 - i < samples)
					end++;

				// Counts intervals, not samples, so stances of fewer than 4 planted samples are
				// dropped.
				var run = end - i;
				if (run < 3) continue;

				// End may pass the last index when the stance wraps around.
				var start = heights[i]; var stop = heights[end % samples];
				start.Y = 0; stop.Y = 0;
				stances.Add(((float)start.DistanceTo(stop), (float)(run * interval)));
			}
		}

		legSpeeds.Sort();
		// Takes the value three quarters of the way up the sorted speeds; with 9 speeds that is
		// index 6. It is zero when no foot qualified.
		var median = legSpeeds.Count == 0 ? 0 : legSpeeds[(int)((legSpeeds.Count - 1) * 0.75f)];
		// Total stance displacement divided by total stance time, giving m/s, or zero when there
		// are no stances.
		var total = stances.Sum(s => s.Length); var distance = total <= 0 ? 0 : stances.Sum(s => s.Distance) / total;

		if (Verbose) GD.Print($"[gaits]   planted samples {legSpeeds.Count}, median {(legSpeeds.Count == 0 ? 0 : legSpeeds[legSpeeds.Count / 2]):0.00}, " +
		                      $"max {(legSpeeds.Count == 0 ? 0 : legSpeeds[legSpeeds.Count - 1]):0.00}, stances {stances.Count}");

		return new(median, distance, (float)animation.Length);
	}

	/// <summary>Poses the skeleton at a time from the clip's position, rotation and scale tracks.</summary>
	static void Pose(Skeleton3D skeleton, Animation animation, double time)
	{
		// Bones without tracks must not keep the pose from the previous sample.
		skeleton.ResetBonePoses();

		for (var t = 0; t < animation.GetTrackCount(); t++)
		{
			// Tracks whose subname does not match a bone are skipped, and so are track types other
			// than position, rotation and scale.
			var bone = skeleton.FindBone(animation.TrackGetPath(t).GetConcatenatedSubNames());
			if (bone < 0) continue;

			switch (animation.TrackGetType(t))
			{
				case Animation.TrackType.Position3D:
					skeleton.SetBonePosePosition(bone, animation.PositionTrackInterpolate(t, time)); break;
				case Animation.TrackType.Rotation3D:
					skeleton.SetBonePoseRotation(bone, animation.RotationTrackInterpolate(t, time)); break;
				case Animation.TrackType.Scale3D:
					skeleton.SetBonePoseScale(bone, animation.ScaleTrackInterpolate(t, time)); break;
			}
		}
	}

	/// <summary>Where a bone's origin really is in skeleton space, composed through the poses of all its parents.</summary>
	static Vector3 GlobalOrigin(Skeleton3D skeleton, int bone)
	{
		var global = Transform3D.Identity;

		// Each parent is composed on the left, and the walk ends when GetBoneParent returns -1
		// above the root bone.
		for (var b = bone; b >= 0; b = skeleton.GetBoneParent(b))
		{
			var posed = skeleton.GetBonePoseRotation(b);
			var scale = skeleton.GetBonePoseScale(b);
			global = new Transform3D(new Basis(posed).Scaled(scale), skeleton.GetBonePosePosition(b)) * global;
		}

		return global.Origin;
	}

	/// <summary>The vertical scale of the transforms from the skeleton up to and including the model's root.</summary>
	static float ChainScale(Node3D skeleton, Node root)
	{
		var basis = Basis.Identity;

		for (Node node = skeleton; node is not null; node = node.GetParent())
		{
			if (node is Node3D n3) basis = n3.Transform.Basis * basis;
			// Stops at the model root, so any transform above the instance is ignored; if the root
			// is never reached, the walk stops when the parents run out.
			if (node == root) break;
		}

		// Length of the Y column: a root scaled by 0.01 over an unscaled skeleton gives 0.01.
		return (float)basis.Y.Length();
	}

	static T? FindDescendant<T>(Node root) where T : Node
	{
		// Depth-first in child order, and the root itself is checked first.
		if (root is T typed) return typed;

		foreach (var child in root.GetChildren())
		{
			var found = FindDescendant<T>(child);
			if (found is not null) return found;
		}

		return null;
	}

	sealed record Measured(float Speed, float StanceDisplacement, float Length)
	{
		/// <summary>Distance travelled over one cycle of the clip.</summary>
		public float Stride => Speed * Length;
	}
}
