using System;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Weather;

/// drawn weather around the player: rain, snow, blowing snow, wind debris,
/// leaves shed from the canopy and the birds in the trees.
public sealed partial class Precipitation : Node3D
{
	// ------------------------------------------------------------- birds

	// roost pools. startled flocks lift off, settling ones glide down.
	private const int StartledPool = 4;
	private const int SettlingPool = 4;
	private const float StartleRange = 8.5f;

	private Node3D _birds;
	private GpuParticles3D _passing;
	private ShaderMaterial _passingProcess;
	private int _nextStartled;
	private int _nextSettling;
	private double _roostTimer;
	private bool _lastLiftAlarmed;
	private bool _birdsHidden;

	/// where the last frame was; spawns and take-offs are measured from there
	private Vector3 _lastView;
	private Vector3 _lastGround;
	private Vector3 _lastWind;
	private const float SpawnLiftRange = 80f;

	private Node3D BuildBirds()
	{
		var group = new Node3D { Name = "Birds" };
		var process = GD.Load<Shader>("res://Assets/Shaders/Weather/Birds.gdshader");
		var draw = GD.Load<Shader>("res://Assets/Shaders/Weather/BirdsDraw.gdshader");

		for (int i = 0; i < StartledPool; i++)
		{
			_startled[i] = BirdsEffect("Startled" + i, 14, 16,
				new Aabb(new Vector3(-90, -20, -90), new Vector3(180, 160, 180)), 0,
				out _startledProcess[i], process, draw, group);
			_startledProcess[i].SetShaderParameter(BirdSize, 0.55f);
		}
		for (int i = 0; i < SettlingPool; i++)
		{
			_settling[i] = BirdsEffect("Settling" + i, 12, 11,
				new Aabb(new Vector3(-80, -20, -80), new Vector3(160, 100, 160)), 2,
				out _settlingProcess[i], process, draw, group);
			_settlingProcess[i].SetShaderParameter(BirdSize, 0.55f);
		}
		// a flock crossing the sky. much bigger birds covering a long way.
		_passing = BirdsEffect("Passing", 60, 48,
			new Aabb(new Vector3(-600, -100, -600), new Vector3(1200, 500, 1200)), 1,
			out _passingProcess, process, draw, group);
		_passingProcess.SetShaderParameter(BirdSize, 3.0f);
		return group;
	}

	private void DriveBirds(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, Vector3 wind)
	{
		// Below 3° under the horizon counts as night. With no celestial controller the altitude is
		// taken as 45°, which is day.
		bool day = (CelestialController.Instance?.SunAltitudeDegrees ?? 45) > -3;

		_lastView = viewPoint;
		_lastGround = groundPoint;
		_lastWind = wind;

		// Roosts are checked every 0.3 s, not every frame. The per-check chances below assume this
		// rate.
		_roostTimer -= GetProcessDeltaTime();
		if (_roostTimer <= 0)
		{
			_roostTimer = 0.3;
			if (day && !_birdsHidden) CheckRoosts(weather, groundPoint, wind);
		}

		_passTimer -= GetProcessDeltaTime();
		if (_passTimer <= 0)
		{
			// seasonal: rarest in midwinter, most often in autumn.
			Vector4 w = SeasonField.Weights(TimeManager.Instance);
			// A pure third weight waits 80 s and a pure fourth weight 600 s. The jitter below
			// spreads this to 60%..140%, so 48..112 s or 360..1040 s.
			double wait = (w.X * 170 + w.Y * 330 + w.Z * 80 + w.W * 600);
			// The timer resets even when the flock is skipped at night, underwater or in bad
			// weather. The next chance then waits a full interval.
			_passTimer = wait * (0.6 + GD.Randf() * 0.8);
			if (day && !_birdsHidden && weather.WindSpeed < 13 && weather.RainMmH < 1)
				SendFlockAcross(viewPoint, w, wind);
		}
	}

	/// console entry point: lift a flock from a near tree, or send one across
	public string SpawnBirds(bool lift)
	{
		if (_birdsHidden) return "Birds are hidden while the camera is underwater.";
		if (!lift)
		{
			// Uses the view from the last DriveBirds frame, which is zero before the first one.
			SendFlockAcross(_lastView, SeasonField.Weights(TimeManager.Instance), _lastWind);
			return "A flock is crossing the sky, high and well off to one side.";
		}
		var trees = Core.World.WorldRuntime.Current?.Trunks;
		// The starting best of 6400 m² means only trees within 80 m qualify.
		TreeTrunk best = null; float bd = SpawnLiftRange * SpawnLiftRange;
		if (trees != null) foreach (var t in trees.Standing)
		{
			if (!GodotObject.IsInstanceValid(t) || t.Placement.Height < 5) continue;
			if (!t.Placement.HasLeaves && !t.Placement.HasNeedles) continue;
			float dd = (float)new Vector2(t.Placement.Position.X - _lastGround.X, t.Placement.Position.Z - _lastGround.Z).LengthSquared();
			if (dd < bd) { bd = dd; best = t; }
		}
		if (best == null) return "No leafy tree within 80 m to lift a flock from. Try 'birds pass'.";
		var p = best.Placement;
		// Marks the tree as emptied so roost checks skip it until it settles. This path does not
		// consult HoldsBirds, so any leafy tree of 5 m or more can be lifted.
		_emptiedTrees[p.Id.Packed] = Time.GetTicksMsec() / 1000.0;
		Lift(p, new Vector3(p.Position.X - _lastGround.X, 0, p.Position.Z - _lastGround.Z), _lastWind);
		return $"A flock lifts from a tree {Mathf.Sqrt(bd):0} m away.";
	}

	/// the inverse, for checking the settle animation without waiting on a
	/// random roost: a flock glides back into the nearest leafy tree.
	public string SpawnSettle()
	{
		if (_birdsHidden) return "Birds are hidden while the camera is underwater.";
		var trees = Core.World.WorldRuntime.Current?.Trunks;
		TreeTrunk best = null; float bd = 80f * 80f;
		if (trees != null) foreach (var t in trees.Standing)
		{
			if (!GodotObject.IsInstanceValid(t) || t.Placement.Height < 5) continue;
			if (!t.Placement.HasLeaves && !t.Placement.HasNeedles) continue;
			float dd = (float)new Vector2(t.Placement.Position.X - _lastGround.X, t.Placement.Position.Z - _lastGround.Z).LengthSquared();
			if (dd < bd) { bd = dd; best = t; }
		}
		if (best == null) return "No leafy tree within 80 m to settle a flock into.";
		var p = best.Placement;
		// Forces the settle without checking delay, distance or wind.
		_emptiedTrees.Remove(p.Id.Packed);
		Settle(p);
		return $"A flock glides back into a tree {Mathf.Sqrt(bd):0} m away.";
	}

	/// roll whether this tree holds a flock at all: ~14% of trees
	public static bool HoldsBirds(long treeId)
	{
		ulong h = unchecked((ulong)treeId * 0x9E3779B97F4A7C15UL);
		// Only the top six bits of the mixed id are kept, a value from 0 to 63, so 9 of the 64
		// values hold a flock: 9/64 is about 14%. The same id always gives the same answer.
		return (h >> 58) < 9;
	}

	/// how long after its last take-off a tree waits before it will take a flock
	/// back. a per-tree constant over a deterministic range.
	public const float MinSettleDelay = 20f;
	public const float MaxSettleDelay = 60f;
	public static float SettleDelay(long treeId)
	{
		ulong b = unchecked((ulong)treeId * 0xD6E8FEB86659FD93UL) ^ 0x9E3779B97F4A7C15UL;
		b ^= b >> 32;
		// The high half is folded into the low half, then scaled to 0..1. A tree with u = 0.5
		// waits 20 + 0.5 × 40 = 40 s.
		float u = (uint)(b & 0xFFFFFFFF) / (float)uint.MaxValue;
		return MinSettleDelay + u * (MaxSettleDelay - MinSettleDelay);
	}

	/// a per-tree settling bearing so birds fly towards different directions.
	public static float SettleBearing(long treeId)
	{
		ulong b = unchecked((ulong)treeId * 0xD6E8FEB86659FD93UL) ^ 0x9E3779B97F4A7C15UL;
		// Takes the unfolded high 32 bits as a 0..1 fraction of a full turn, so a given tree
		// always sends its settling flock the same way.
		float u = (uint)((b >> 32) & 0xFFFFFFFF) / (float)uint.MaxValue;
		return (float)(u * Mathf.Tau);
	}

	/// whether a tree that holds a resting flock is ready for its birds back.
	public const float SettleClearRange = 15f;  // settle in once the player is this far away
	public const float GaleWindThreshold = 15f; // too gale-gusty to take birds back
	public static bool CanSettle(
		double timeSinceFlush, float settleDelay, float distanceToPlayer, float windSpeed)
	{
		// All bounds are inclusive, so a wind of exactly 15 still lets birds settle.
		return timeSinceFlush >= settleDelay && distanceToPlayer >= SettleClearRange
			&& windSpeed <= GaleWindThreshold;
	}

	/// wrapper: settle a tree if it is ready.
	public static bool CanSettleTree(long treeId, double timeSinceFlush, float distanceToPlayer, float windSpeed)
		=> CanSettle(timeSinceFlush, SettleDelay(treeId), distanceToPlayer, windSpeed);

	/// take-off alarm: about half the take-offs give an alarm call, never two
	/// in a row.
	public static bool ShouldAlarmOnLift(bool lastLiftAlarmed, float roll)
	{
		// After a silent take-off the chance is 50%. After an alarmed one it is zero, so two
		// alarms never follow each other.
		return !lastLiftAlarmed && roll < 0.5f;
	}

	/// in spring and autumn a crossing flock gives two to four goose calls.
	public const float GooseSeasonThreshold = 0.25f;
	public static int GooseCallsFor(Vector4 seasons, float roll)
	{
		if (seasons.X + seasons.Z < GooseSeasonThreshold) return 0;
		// The clamp keeps a roll of 1 from giving 5 calls. The result is 2 to 4, for example roll
		// 0.5 gives 3.
		float r = Math.Clamp(roll, 0f, 0.999999f);
		return 2 + (int)(r * 3f);
	}

	private void CheckRoosts(WeatherSample weather, Vector3 groundPoint, Vector3 wind)
	{
		var trees = Core.World.WorldRuntime.Current?.Trunks;
		if (trees == null) return;
		double now = Time.GetTicksMsec() / 1000.0;
		// A gale widens the startle distance to 30 m. The close-approach test below stays at 8.5
		// m.
		float startleDist = weather.WindSpeed > GaleWindThreshold ? 30f : StartleRange;

		// settle first: walk resting birds back into trees whose birds have
		// spent enough time away, so the canopy fills up again.
		TreePlacement? settleCandidate = null;
		// Picks the first ready tree in Standing order, not the nearest. A settle ends the check,
		// so no take-off happens in the same check.
		foreach (TreeTrunk t in trees.Standing)
		{
			if (!GodotObject.IsInstanceValid(t)) continue;
			TreePlacement tp = t.Placement;
			if (!_emptiedTrees.TryGetValue(tp.Id.Packed, out double whenFlushed)) continue;
			var offP = new Vector3(tp.Position.X - groundPoint.X, 0, tp.Position.Z - groundPoint.Z);
			float distP = (float)offP.Length();
			if (CanSettleTree(tp.Id.Packed, now - whenFlushed, distP, weather.WindSpeed))
			{
				settleCandidate = tp;
				break;
			}
		}
		if (settleCandidate.HasValue)
		{
			TreePlacement tp = settleCandidate.Value;
			// Removed before settling so the tree can be flushed again.
			_emptiedTrees.Remove(tp.Id.Packed);
			Settle(tp);
			return;
		}

		foreach (TreeTrunk t in trees.Standing)
		{
			if (!GodotObject.IsInstanceValid(t)) continue;
			TreePlacement tp = t.Placement;
			var off = new Vector3(tp.Position.X - groundPoint.X, 0, tp.Position.Z - groundPoint.Z);
			float dist = (float)off.Length();
			// flock-sized only: a real roost. small saplings hold only the odd pair.
			if (dist > startleDist || tp.Height < 5) continue;
			if (!tp.HasLeaves && !tp.HasNeedles) continue;
			if (!HoldsBirds(tp.Id.Packed)) continue;
			if (_emptiedTrees.ContainsKey(tp.Id.Packed)) continue;

			// getting close scares them off; walking past them uses the startle
			// radius above and a small per-check chance
			bool approach = dist <= 8.5f;
			// Trees beyond 8.5 m but inside the startle distance get a 4% chance per check. At one
			// check every 0.3 s that is roughly 13% per second.
			if (!approach && GD.Randf() > 0.04f) continue;

			_emptiedTrees[tp.Id.Packed] = now;
			Lift(tp, off, wind);
			return; // one roost at a time
		}

		// forget old flush records so the dictionary cannot grow without bound
		if (_emptiedTrees.Count > 400)
		{
			var stale = new System.Collections.Generic.List<long>(_emptiedTrees.Keys);
			foreach (long id in stale)
				if (now - _emptiedTrees[id] > 180) _emptiedTrees.Remove(id);
		}
	}

	/// a resting flock glides back into a tree that has been empty for a while.
	private void Settle(TreePlacement tree)
	{
		int slot = _nextSettling;
		// Round robin over four slots. A fifth flock restarts the oldest slot and cuts that flock
		// short.
		_nextSettling = (_nextSettling + 1) % SettlingPool;
		float bearing = SettleBearing(tree.Id.Packed);
		var heading = new Vector3(Mathf.Cos(bearing), 0, Mathf.Sin(bearing));
		// The flock appears at 80% of the tree height, for example 8 m up a 10 m tree.
		Vector3 crown = tree.Position + Vector3.Up * tree.Height * 0.8f;
		_settling[slot].GlobalPosition = crown;
		_settlingProcess[slot].SetShaderParameter(BirdHeading, heading);
		_settlingProcess[slot].SetShaderParameter(BirdSpeed, 9.0f);
		_settling[slot].AmountRatio = 1f;
		_settling[slot].Restart();
		_settling[slot].Emitting = true;
		GD.Print($"[birds] a flock glides back into tree crown at {tree.Position}");
	}

	/// lift a flock off in a direction leaning away from the player and with
	/// the wind.
	private void Lift(TreePlacement tree, Vector3 towardTree, Vector3 wind)
	{
		int slot = _nextStartled;
		_nextStartled = (_nextStartled + 1) % StartledPool;
		// towardTree points from the player to the tree, so the flock leaves away from the player.
		// Wind is capped at 10 and scaled by 0.04, adding at most 0.4 to the unit direction. Right
		// is the fallback when the player stands within 0.1 m of the trunk.
		Vector3 heading = ((towardTree.LengthSquared() > 0.01f ? towardTree.Normalized() : Vector3.Right)
			+ wind.LimitLength(10) * 0.04f).Normalized();
		Vector3 crown = tree.Position + Vector3.Up * tree.Height * 0.8f;
		_startled[slot].GlobalPosition = crown;
		_startledProcess[slot].SetShaderParameter(BirdHeading, heading);
		_startledProcess[slot].SetShaderParameter(BirdSpeed, 8f + GD.Randf() * 3f);
		// how much of the flock went up, varies per take-off
		_startled[slot].AmountRatio = 0.55f + GD.Randf() * 0.45f;
		_startled[slot].Restart();
		_startled[slot].Emitting = true;
		Core.Audio.Sfx.Play(Core.Audio.SfxCue.BirdFlush, crown);

		// the alarm call comes a moment after the take-off; the gate keeps
		// calls from piling up.
		bool alarm = ShouldAlarmOnLift(_lastLiftAlarmed, GD.Randf());
		_lastLiftAlarmed = alarm;
		if (alarm)
		{
			float arrive = GD.Randf() * 0.15f;
			// Delays under 5 ms, or a node outside the tree, play the call at once. The callback
			// checks validity again because the node may be freed before the timer fires.
			if (arrive > 0.005f && IsInsideTree())
				GetTree().CreateTimer(arrive).Timeout += 
					() => { if (GodotObject.IsInstanceValid(this) && IsInsideTree()) Core.Audio.Sfx.Play(Core.Audio.SfxCue.BirdAlarm, crown); };
			else Core.Audio.Sfx.Play(Core.Audio.SfxCue.BirdAlarm, crown);
		}

		GD.Print($"[birds] a flock lifts from a tree {towardTree.Length():0} m away");
	}

	/// a flock crossing the sky well off to one side, heading mostly across
	/// the view.
	private void SendFlockAcross(Vector3 viewPoint, Vector4 seasons, Vector3 wind)
	{
		float h = (float)(GD.Randf() * Mathf.Tau);
		var toward = new Vector3(Mathf.Cos(h), 0, Mathf.Sin(h));
		var side = new Vector3(-toward.Z, 0, toward.X);
		Vector3 heading = (side * (GD.Randf() < 0.5f ? 1 : -1)
			+ toward * (GD.Randf() - 0.5f) * 0.4f + wind.LimitLength(8) * 0.02f).Normalized();
		float height = 70 + GD.Randf() * 70;
		// The flock starts 260 m out and is backed up 200 m along its heading, so it crosses past
		// that point. The heading is mostly sideways, with at most ±0.2 along the view direction.
		Vector3 start = viewPoint + toward * 260 - heading * 200;
		start.Y = viewPoint.Y + height;
		float speed = 9 + GD.Randf() * 3;
		_passing.GlobalPosition = start;
		_passingProcess.SetShaderParameter(BirdHeading, heading);
		_passingProcess.SetShaderParameter(BirdSpeed, speed);
		// From 24 birds up to 60, the full amount. A pure first season weight gives 24 + 0.3 × 36
		// ≈ 35.
		float count = (float)Mathf.Lerp(24f, 60f, Mathf.Clamp(seasons.Z + 0.3f * seasons.X, 0, 1));
		_passing.AmountRatio = count / 60f;
		_passing.Restart();
		_passing.Emitting = true;

		int callCount = GooseCallsFor(seasons, GD.Randf());
		if (callCount > 0 && IsInsideTree())
		{
			// The first call comes 0.25 to 0.85 s after launch, and each later call 0.9 to 2.0 s
			// after the one before. The sound is placed where the flock will be at that moment.
			float at = 0.25f + GD.Randf() * 0.6f;
			for (int i = 0; i < callCount; i++)
			{
				// Copy the current start time into a per-iteration local. The lambda captures the
				// variable, and at keeps growing after this iteration.
				float delay = at;
				Vector3 cueAt = start + heading * (speed * delay);
				GetTree().CreateTimer(delay).Timeout += 
					() => { if (GodotObject.IsInstanceValid(this) && IsInsideTree()) Core.Audio.Sfx.Play(Core.Audio.SfxCue.GooseCall, cueAt); };
				at += 0.9f + GD.Randf() * 1.1f;
			}
		}

		GD.Print($"[birds] a flock of {count:0} crosses the sky");
	}

	// ------------------------------------------------------------- canopy leaves

	// leaves shed from the crowns around the player when conditions are right:
	// autumn leaves, conifer needles, blossom petals and snow sliding off the
	// branches. One shader draws every kind.

	private const int MaxCrowns = 64;
	private const float CanopyReach = 38f; // trees closer to the player than this shed
	private const double CrownInterval = 0.5; // how often the crown layout is collected

	private GpuParticles3D _canopy;
	private ShaderMaterial _canopyProcess;
	private ShaderMaterial _canopySurface;
	private ImageTexture _crownTex;
	private Image _crownImage;
	private double _crownTimer;
	private int _crownCount;

	private GpuParticles3D BuildCanopy()
	{
		// the leaves are drawn from the windborne debris sheet
		Texture2D atlas = _debrisSurface.GetShaderParameter(PrecipTexture).As<Texture2D>();
		_canopySurface = Surface(PrecipShaderPath, atlas, new Color(1, 1, 1, 0.95f),
			Facing.OwnAtlas, 0.8f, 2.4f, 4, 2);
		// Three rows of 64 RGBA float texels. Row 0 holds position and radius, row 1 per-tree
		// constants, row 2 tint. That is why the buffer offsets below are 0, 256 and 512, which is
		// 64 crowns × 4 floats per row.
		_crownImage = Image.CreateEmpty(MaxCrowns, 3, false, Image.Format.Rgbaf);
		_crownTex = ImageTexture.CreateFromImage(_crownImage);
		_canopyProcess = new ShaderMaterial
		{
			Shader = GD.Load<Shader>("res://Assets/Shaders/Weather/CanopyLeaves.gdshader"),
		};
		_canopyProcess.SetShaderParameter(CanopyCrowns, _crownTex);
		_canopyProcess.SetShaderParameter(CanopyCrownCount, 0);
		// landing stops at the drift heightmap
		_canopyProcess.SetShaderParameter(DriftGroundHeight, _driftHeightTex);
		_canopyProcess.SetShaderParameter(DriftGhSize, DriftHeightSpan);
		_canopyProcess.SetShaderParameter(DriftGhOrigin, Vector2.Zero);
		var leaves = new GpuParticles3D
		{
			Name = "CanopyLeaves",
			PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
			Amount = 360,
			Lifetime = 9.0,
			LocalCoords = false,
			FixedFps = 0,
			Emitting = false,
			ProcessMaterial = _canopyProcess,
			DrawPasses = 1,
		};
		leaves.DrawPass1 = new QuadMesh { Size = new Vector2(0.15f, 0.15f), Orientation = PlaneMesh.OrientationEnum.Z, Material = _canopySurface };
		leaves.VisibilityAabb = new Aabb(new Vector3(-70, -30, -70), new Vector3(140, 60, 140));
		return leaves;
	}

	/// keep the crown list, terrain heightmap and wind current, keep the leaves
	/// falling where the canopy allows it.
	private void DriveCanopy(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, Vector3 wind)
	{
		WeatherManager live = WeatherManager.Instance;
		Season season = TimeManager.Instance?.CurrentSeason ?? Season.Spring;
		float gust = live?.LiveGust ?? 0f;
		float windSpeed = live?.WindEffectiveSpeed ?? weather.WindSpeed;
		float autumn = WindDebris.CanopyFall(season, windSpeed, weather.RainMmH);
		float needle = WindDebris.NeedleFall(windSpeed, weather.RainMmH);
		float petal = WindDebris.PetalFall(SeasonField.Weights(TimeManager.Instance),
			windSpeed, weather.RainMmH);
		float snowSlide = WindDebris.SnowSlide(
			live?.SnowCover ?? 0f,
			weather.TemperatureC,
			windSpeed);
		// The strongest kind drives emission. The shares below are each at most 1 but need not sum
		// to 1.
		float fall = Math.Max(Math.Max(autumn, needle), Math.Max(petal, snowSlide));
		if (fall <= 0.01f || WorldRuntime.Current?.Trunks is not { } trunks)
		{
			SetCanopyEmitting(false, fall);
			return;
		}

		_crownTimer -= GetProcessDeltaTime();
		if (_crownTimer <= 0)
		{
			_crownTimer = CrownInterval;
			// Crowns refresh only every 0.5 s, so the crown count can lag the current fall.
			ReadCrowns(trunks, autumn > 0.01f || petal > 0.01f || snowSlide > 0.01f,
				needle > 0.01f || snowSlide > 0.01f, viewPoint);
			FindWetCrowns();
		}
		if (_crownCount == 0)
		{
			SetCanopyEmitting(false, fall);
			return;
		}

		// keep the landing heightmap current around the player
		EnsureTerrainHeightmap(groundPoint);

		// leaves respond to the measured gust as well as the average wind.
		Vector3 baseWind = wind.LimitLength(16f);
		// Wind is capped at 16 m/s. With no gust it is scaled to 62%, at most about 9.9 m/s, and
		// each unit of gust adds 30% more.
		Vector3 shedWind = baseWind * (0.62f + gust * 0.30f);
		SetCanopyEmitting(true, fall);
		_canopy.GlobalPosition = viewPoint;
		// The 0.03 floor keeps a faint fall from emitting nothing.
		_canopy.AmountRatio = Mathf.Clamp(fall, 0.03f, 1f);
		// how the shed is split between leaves, needles, petals and snow
		_canopyProcess.SetShaderParameter(CanopyShare, new Vector2(autumn / fall, needle / fall));
		_canopyProcess.SetShaderParameter(CanopyKinds, new Vector2(
			petal > 0.01f ? petal / fall : 0f,
			snowSlide > 0.01f ? snowSlide / fall : 0f));
		_canopyProcess.SetShaderParameter(DriftWind, shedWind);
		// Wind over 18: at 9 m/s gel is 0.5, giving a flutter speed of 1.4.
		float gel = Mathf.Clamp(windSpeed / 18.0f, 0, 1);
		_canopyProcess.SetShaderParameter(DebrisFlutterSpeed, Mathf.Lerp(0.9f, 1.9f, gel));
		_canopyProcess.SetShaderParameter(DebrisEddySpeed, Mathf.Lerp(0.9f, 2.6f,
			Mathf.Clamp(gel + gust * 0.35f, 0, 1)));
		_canopyProcess.SetShaderParameter(DebrisTumbleRate, Mathf.Lerp(3.0f, 6.8f, gel));
		if (autumn > 0.01f) SplashLeaves(autumn, shedWind, GetProcessDeltaTime());
	}

	private void SetCanopyEmitting(bool on, float fall)
	{
		// Logs only when the state changes, not every frame.
		if (_canopy.Emitting != on)
			GD.Print(on
				? $"[canopy] shedding from {_crownCount} crown(s), strength {fall:0.00}"
				: $"[canopy] stopped (strength {fall:0.00}, {_crownCount} crown(s) in reach)");
		_canopy.Emitting = on;
	}

	/// refill the crowns texture with the nearest leafy or needly trees
	private void ReadCrowns(TreeColliders trunks, bool leaves, bool needles, Vector3 viewPoint)
	{
		_crownScratch.Clear();
		const float reach2 = CanopyReach * CanopyReach;
		foreach (TreeTrunk t in trunks.Standing)
		{
			if (!GodotObject.IsInstanceValid(t)) continue;
			TreePlacement p = t.Placement;
			if (!(leaves && p.HasLeaves) && !(needles && p.HasNeedles)) continue;
			float dx = (float)(p.Position.X - viewPoint.X);
			float dz = (float)(p.Position.Z - viewPoint.Z);
			float d = dx * dx + dz * dz;
			if (d > reach2) continue;
			_crownScratch.Add((d, p));
		}
		_crownScratch.Sort((a, b) => a.Item1.CompareTo(b.Item1));
		_crownCount = Math.Min(_crownScratch.Count, MaxCrowns);
		// Cleared so slots past the crown count, and the channels never written, read as zero.
		Array.Clear(_crownBuf);
		for (int i = 0; i < _crownCount; i++)
		{
			TreePlacement p = _crownScratch[i].Item2;
			float h = p.Height;
			bool needle = p.HasNeedles;
			// A 20 m conifer gives a crown centre at 11 m with radius 3.6. A 20 m broadleaf gives
			// 14 m with radius 6. The radius never drops below 1.2 m.
			float centreY = (float)p.Position.Y + h * (needle ? 0.55f : 0.70f);
			float radius = Mathf.Max(1.2f, h * (needle ? 0.18f : 0.30f));
			_crownBuf[i * 4 + 0] = (float)p.Position.X;
			_crownBuf[i * 4 + 1] = centreY;
			_crownBuf[i * 4 + 2] = (float)p.Position.Z;
			_crownBuf[i * 4 + 3] = radius;
			// per-tree constants for the shader
			uint h32 = unchecked((uint)p.Id.Packed.GetHashCode());
			h32 ^= h32 >> 15;
			h32 *= 0x2C1B3C6Du;
			// The phase is the low 16 bits scaled to 0..1.
			_crownBuf[256 + i * 4 + 0] = (h32 & 0xFFFF) / 65535f; // crown-specific phase
			_crownBuf[256 + i * 4 + 1] = needle ? 1f : 0f; // conifers drop needles
			// Bits 20..27 under 102 is about 40% of broadleaf crowns.
			_crownBuf[256 + i * 4 + 2] = !needle && ((h32 >> 20) & 0xFF) < 102 ? 1f : 0f; // blossom drop
			(float r, float g, float b) leaf = p.MeshIndex > 4 ? MapleLeafBase : BirchLeafBase;
			_crownBuf[512 + i * 4 + 0] = leaf.r * p.Tint.Item1;
			_crownBuf[512 + i * 4 + 1] = leaf.g * p.Tint.Item2;
			_crownBuf[512 + i * 4 + 2] = leaf.b * p.Tint.Item3;
		}
		// SetData expects exactly 64 × 3 texels of 16 bytes each, which is 3072 bytes, so the byte
		// buffer must keep that size.
		Buffer.BlockCopy(_crownBuf, 0, _crownBytes, 0, _crownBytes.Length);
		_crownImage.SetData(MaxCrowns, 3, false, Image.Format.Rgbaf, _crownBytes);
		_crownTex.Update(_crownImage);
		_canopyProcess.SetShaderParameter(CanopyCrownCount, _crownCount);
	}

	// ------------------------------------------------------------- precipitation layers

	private const float Radius = 16.0f; // metres
	private const float RainColumn = 18.0f;
	private const float SnowColumn = 12.0f; // m
	private const float RainFallSpeed = 9.0f; // m/s
	private const float SnowFallSpeed = 1.1f; // m/s
	private const float SlowestFlake = 0.72f;
	private const float FastestFlake = 1.34f;
	private const int FlakeAtlasCols = 4;
	private const int FlakeAtlasRows = 2;
	private const int FlakeCellPixels = 128;

	private const string SnowShaderPath = "res://Assets/Shaders/Weather/Snow.gdshader";
	private const string DriftShaderPath = "res://Assets/Shaders/Weather/BlowingSnow.gdshader";
	private const string WindLinesShaderPath = "res://Assets/Shaders/Weather/WindLines.gdshader";
	private const string WindTrailShaderPath = "res://Assets/Shaders/Weather/WindTrail.gdshader";
	private const string WindDebrisShaderPath = "res://Assets/Shaders/Weather/WindDebris.gdshader";
	private const string PrecipShaderPath = "res://Assets/Shaders/Weather/Precip.gdshader";
	private const string PrecipSoftShaderPath = "res://Assets/Shaders/Weather/PrecipSoft.gdshader";
	private const string PrecipAddShaderPath = "res://Assets/Shaders/Weather/PrecipAdd.gdshader";

	private const float DriftRadius = 24f;
	private const float DriftFadeInner = 11f;
	private const float DriftFadeOuter = 24f;
	private const float DriftSlabThicknessValue = 0.85f;
	private const float DriftBoxLift = 0.75f;
	private const float CoastalProbeRadius = 45f;
	private const float DriftHeightSpan = 144f;
	private const int DriftHeightRes = 36;
	private const double DriftHeightInterval = 0.15;
	private const double ShelterInterval = 0.2;
	private const int PrecipRenderPriority = 2;

	private GpuParticles3D _rain;
	private GpuParticles3D _snow;
	private GpuParticles3D _drift;
	private GpuParticles3D _splash;
	private GpuParticles3D _windLines;
	private GpuParticles3D _debris;
	private ParticleProcessMaterial _rainProcess;
	private ShaderMaterial _snowProcess;
	private ShaderMaterial _driftProcess;
	private ParticleProcessMaterial _splashProcess;
	private ShaderMaterial _windLinesProcess;
	private ShaderMaterial _debrisProcess;
	private ShaderMaterial _rainSurface;
	private ShaderMaterial _snowSurface;
	private ShaderMaterial _driftSurface;
	private ShaderMaterial _windLinesSurface;
	private ShaderMaterial _debrisSurface;

	private ImageTexture _driftHeightTex;
	private Image _driftHeightImage;
	private double _driftHeightTimer;
	private bool _driftHeightRunning;
	private int _driftHeightDone;
	private string _driftHeightFailure;
	private Vector2 _driftHeightPendingOrigin;
	private Vector2 _driftHeightCentre;
	private TerrainSurface _driftHeightSurface;
	private int _driftHeightOverlayVersion;
	private double _shelterTimer;

	private static Task<Image> _flakePrebake;

	private const int SplashCrowns = 24;
	private const float SplashMargin = 3f;
	private const float WaterProbeUp = 4f;
	private const float WaterProbeDown = 10f;
	private float _splashPending;

	internal const int HabitatRes = 32;
	private const float HabitatSpan = 64f;
	private const double HabitatInterval = 2.0;
	private bool _habitatRunning;
	private int _habitatDone;
	private string _habitatFailure;
	private Vector2 _habitatPendingOrigin;
	private Image _habitatImage;
	private ImageTexture _habitatTex;
	private double _habitatTimer;

	private GpuParticles3D _motes;
	private ShaderMaterial _motesProcess;
}
