using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Runtime night-horde orchestration for player-driven waves.
/// </summary>
public sealed partial class HordeDirector : Node
{
	public const string NodeName = "HordeDirector";
	public const int DefaultWaves = 4;
	public const float WarningSeconds = 20.0f;
	public const float WaveInterval = 60.0f;
	public const int MinWaveSize = 2;
	public const int MaxWaveSize = 4;
	public const int MaxHostilesNearPlayer = 6;
	public const float CrowdRadius = 60.0f;
	public const float MinSpawnDistance = 35.0f;
	public const float MaxSpawnDistance = 55.0f;
	public const float LurePatience = 60.0f;
	public const int SpawnsPerTick = 1;

	private int _siegeTier = 1;

	public required GameSession Session { get; init; }
	public bool IsAuthority => Session.IsAuthority;
	public bool IsSieging => IsAuthority ? _wavesLeft > 0 : _clientSieging;
	public int WavesLeft => _wavesLeft;
	public int SiegeTier => _siegeTier;
	public int PendingSpawnCount => _pendingSpawns.Count;

	private readonly Queue<PendingSpawn> _pendingSpawns = new();

	private readonly RandomNumberGenerator _rng = new();

	private int _wavesLeft;
	private bool _clientSieging;
	private float _waveTimer;

	// The authority's share of the siege survives a restart.
	// The directory is the world save's.
	private string _directory = string.Empty;
	private const string SiegeFile = "siege.json";
	private const int SiegeFormat = 0;

	public const float SiegeThreshold = 1.5f;
	public const float MaxSiegeChance = 0.7f;
	private Vector3? _siegeAt;
	private bool _surging;
	public const int SurgeWaves = 8;

	/// <summary>
	/// TargetPos is where the player stood when queued, not where they are at spawn.
	/// </summary>
	internal readonly record struct PendingSpawn(Vector3 Spot, float Yaw, int EffectiveTier, int TargetPeerId, Vector3 TargetPos);

	internal readonly record struct SiegeState(int WavesLeft, int Tier, float WaveTimer, Vector3? At);

	public override void _Ready()
	{
		_rng.Randomize();
		var time = TimeManager.Instance;
		if (time != null)
			time.OnTimePhaseChanged += HandlePhaseChanged;
	}

	public void RollNightNow() => RollNight();

	public override void _ExitTree()
	{
		SaveSiege();
		var time = TimeManager.Instance;
		if (time != null)
			time.OnTimePhaseChanged -= HandlePhaseChanged;
	}

	public override void _Notification(int what)
	{
		// A close request also saves, alongside leaving the tree.
		if (what == NotificationWMCloseRequest)
			SaveSiege();
	}

	/// <summary>Reload the siege this world was fought at, or leave the night clear.</summary>
	private void LoadSiege()
	{
		_directory = UserPaths.World(Session.WorldPresetId, Session.WorldSeed);
		string path = _directory + "/" + SiegeFile;
		if (!FileAccess.FileExists(path) || !TryReadSiege(FileAccess.GetFileAsString(path), out var state))
			return;

		_siegeTier = state.Tier;
		_wavesLeft = state.WavesLeft;
		_waveTimer = state.WaveTimer;
		_siegeAt = state.At;
		BroadcastSiegeState();
		GD.Print($"[siege] resumed from the save: {_wavesLeft} wave(s) to come, tier {_siegeTier}");
	}

	/// <summary>A night that never ended, kept, or cleared if it has since. Only the authority writes it.</summary>
	private void SaveSiege()
	{
		// _directory stays empty until the first running tick has loaded the save, so nothing
		// before that point can write or delete a save that has not been read yet.
		if (!IsAuthority || _directory.Length == 0)
			return;
		string path = _directory + "/" + SiegeFile;

		// A surge keeps no save: a computer that closed mid-night finds a clear one.
		if (!IsSieging || _surging)
		{
			if (FileAccess.FileExists(path))
				DirAccess.RemoveAbsolute(path);
			return;
		}
		if (!UserPaths.Ensure(_directory))
			return;
		SafeFile.WriteText(path, WriteSiege(new SiegeState(_wavesLeft, _siegeTier, _waveTimer, _siegeAt)), NodeName);
	}

	internal static string WriteSiege(SiegeState siege)
	{
		var data = new Dictionary
		{
			{ "format", SiegeFormat },
			{ "waves", siege.WavesLeft },
			{ "tier", siege.Tier },
			{ "timer", siege.WaveTimer }
		};
		if (siege.At is { } at)
		{
			data["x"] = at.X;
			data["y"] = at.Y;
			data["z"] = at.Z;
		}
		return Json.Stringify(data, "\t");
	}

	internal static bool TryReadSiege(string text, out SiegeState siege)
	{
		siege = default;
		var parsed = Json.ParseString(text);
		if (parsed.VariantType != Variant.Type.Dictionary)
			return false;

		var data = parsed.AsGodotDictionary();
		// JSON numbers come back as doubles, so whole values are read as doubles and truncated.
		int Whole(string key, int fallback) => data.TryGetValue(key, out var v) ? (int)v.AsDouble() : fallback;
		// Any other format, or a save with no waves left, is rejected and the night stays clear.
		if (Whole("format", -1) != SiegeFormat || Whole("waves", 0) <= 0)
			return false;

		Vector3? at = data.ContainsKey("x")
			? new Vector3(data["x"].AsSingle(), data["y"].AsSingle(), data["z"].AsSingle())
			: null;
		float timer = data.TryGetValue("timer", out var t) ? (float)t.AsDouble() : WarningSeconds;
		// Tier is held to 1..4 and the timer to 0..60, so a hand-edited file cannot stall a wave
		// or push it far out.
		siege = new SiegeState(Whole("waves", 0), Mathf.Clamp(Whole("tier", 1), 1, 4),
			Mathf.Clamp(timer, 0.0f, Mathf.Max(WarningSeconds, WaveInterval)), at);
		return true;
	}

	/// <summary>
	/// Open a siege of that many waves at that tier. Authority only.
	/// </summary>
	public bool StartSiege(int waves = DefaultWaves, int tier = 1)
	{
		if (!IsAuthority || IsSieging)
			return false;

		_siegeTier = Mathf.Clamp(tier, 1, 4);
		// At least one wave.
		_wavesLeft = Mathf.Max(1, waves);
		_waveTimer = WarningSeconds;
		BroadcastSiegeState();
		// Saved at once, so a restart during the warning resumes the siege.
		SaveSiege();

		if (_siegeTier >= 3)
			Session.SendChat("Deep groans and frenzied howls shake the earth. A ferocious horde is coming...");
		else
			Session.SendChat("Groaning in the distance. A horde is coming...");

		return true;
	}

	/// <summary>Stop a siege without spawning another wave. Authority only.</summary>
	public void StopSiege(bool announce = true)
	{
		if (!IsSieging)
			return;

		_wavesLeft = 0;
		_pendingSpawns.Clear();
		BroadcastSiegeState();
		SaveSiege();
		if (announce)
			Session.SendChat("The horde has thinned. The siege is over.");
	}

	/// <summary>Bring one joining client to the siege already underway.</summary>
	public void SendExistingTo(long peerId)
	{
		// A joining client hears only of an active siege; otherwise its default of no siege
		// stands.
		if (IsAuthority && IsSieging && IsInsideTree())
			RpcId(peerId, MethodName.SiegeStateRpc, true, _siegeTier);
	}

	private void BroadcastSiegeState()
	{
		if (IsAuthority && IsInsideTree())
			Rpc(MethodName.SiegeStateRpc, IsSieging, _siegeTier);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SiegeStateRpc(bool active, int tier)
	{
		// Peer 1 is the server, so state from any other sender is ignored.
		if (Multiplayer.GetRemoteSenderId() != 1)
			return;

		_clientSieging = active;
		// When inactive, the tier resets to 1.
		_siegeTier = active ? Mathf.Clamp(tier, 1, 4) : 1;
	}

	public override void _PhysicsProcess(double delta)
	{
		if (!IsAuthority || Session.Runtime == null || Session.State != GameSession.SessionState.Running)
			return;
		if (_directory.Length == 0)
			LoadSiege();
		// Draining runs before the siege check, so queued members still arrive after the last wave
		// until dawn clears the queue.
		if (_pendingSpawns.Count > 0)
			DrainPendingSpawns(SpawnsPerTick);
		if (!IsSieging)
			return;

		_waveTimer -= (float)delta;
		if (_waveTimer > 0.0f)
			return;

		// The first wave comes WarningSeconds after the start, then one every WaveInterval: 4
		// waves spawn at 20, 80, 140 and 200 seconds.
		SpawnSiegeWave();
		_wavesLeft--;
		_waveTimer = WaveInterval;
		SaveSiege();

		if (_wavesLeft == 0)
		{
			BroadcastSiegeState();
			Session.SendChat("That was the last of them. Hold on.");
			if (_siegeAt is { } at)
			{
				PressureField.Current?.Relieve(at, 0.5f);
				_siegeAt = null;
			}
		}
	}

	/// <summary>Chance in [0, MaxSiegeChance] that pressure draws a siege at a placed character.</summary>
	public static float SiegeChance(float pressure)
	 => Mathf.Clamp((pressure - SiegeThreshold) * 0.3f, 0.0f, MaxSiegeChance);

	/// <summary>How many waves that pressure draws at that tier.</summary>
	public static int SiegeWaves(float pressure, int tier = 1)
	{
		int offset = Mathf.Clamp(tier - 1, 0, 3);
		// Pressure 2.4 at tier 1 gives round(3.4) = 3 waves in 2..6; at tier 4 it gives 6, in
		// 2..9.
		return Mathf.Clamp(Mathf.RoundToInt(1.0f + pressure) + offset, 2, 6 + offset);
	}

	/// <summary>
	/// The roll at one place on one day, a pure function of the world seed, the place and the day.
	/// </summary>
	public static float NightRoll(int worldSeed, Vector3 basePosition, int day)
		=> Catchup.Unit(worldSeed, (uint)day,
			Catchup.Key($"{Mathf.RoundToInt(basePosition.X)},{Mathf.RoundToInt(basePosition.Z)}"), 20966u);

	/// <summary>
	/// Once a night, at each living player's place: the pressure there and the player's own
	/// progression decide whether tonight brings a siege. Only the authority spawns anything
	/// and fires at most one siege tonight, whichever place rolls first.
	/// </summary>
	private void RollNight()
	{
		if (IsSieging || PressureField.Current is not { } field || Session.Host is not { } host)
			return;

		if (StartSurge(host))
			return;

		double now = Catchup.Now;
		// Whole days, counted as 86400 per day.
		int day = (int)(now / 86400.0);
		foreach (var session in host.Players)
		{
			if (session.Body3D is not PlayerController player || player.IsDead || !player.IsInsideTree())
				continue;
			var at = player.GlobalPosition;
			if (!Anchors.Covers(at))
				continue;

			int tier = ProgressionTier.Of(player);
			float raw = field.At(at, now);
			float scaledPressure = PressureField.ScaleByTier(raw, tier);
			float heldFactor = Session.Roots.HeldFactor(at);
			// The chance uses raw pressure, while the tier-scaled pressure only sets the wave
			// count.
			if (NightRoll(Session.WorldSeed, at, day)
				< SiegeChance(raw) * heldFactor * Session.Roots.WorldNightFactor)
			{
				// A held place gets two fewer waves, but never fewer than 2.
				int waves = heldFactor < 1.0f
					? Mathf.Max(2, SiegeWaves(scaledPressure, tier) - 2)
					: SiegeWaves(scaledPressure, tier);
				GD.Print($"[siege] Tier {tier} base ({session.DisplayName}) draws a horde: pressure {raw:0.00} -> {scaledPressure:0.00} ({waves} waves)");
				if (StartSiege(waves, tier))
					_siegeAt = at;
				// Only the first place that rolls under its chance decides the night, even when
				// StartSiege refuses.
				return;
			}
		}
	}

	/// <summary>The roots' night: one, and answered like none other.</summary>
	private bool StartSurge(GameHost host)
	{
		if (!Session.Roots.ServerBeginSurge())
			return false;

		// A surge is at least tier 3, raised to the strongest living player's tier; StartSiege
		// caps it at 4.
		int tier = 3;
		foreach (var session in host.Players)
		{
			if (session.Body3D is PlayerController player && !player.IsDead)
				tier = Mathf.Max(tier, ProgressionTier.Of(player));
		}
		_surging = true;
		_siegeAt = null;
		StartSiege(waves: SurgeWaves, tier: tier);
		Session.SendChat("The network answers. Something answers back.");
		return true;
	}

	private void HandlePhaseChanged(TimePhase phase)
	{
		if (IsAuthority && phase == TimePhase.Night)
		{
			RollNight();
			return;
		}

		// At dawn, any siege ends and queued members are dropped.
		if (!IsAuthority || phase != TimePhase.Dawn)
			return;

		if (IsSieging || _pendingSpawns.Count > 0)
		{
			bool wasSieging = IsSieging;
			_wavesLeft = 0;
			_pendingSpawns.Clear();
			if (wasSieging)
			{
				BroadcastSiegeState();
				SaveSiege();
				Session.SendChat("The sun rises. The horde falters and the undead grow sluggish.");
			}
		}

		if (_surging)
		{
			_surging = false;
			Session.Roots.ServerSurgeSurvived();
		}

		// The reward runs every dawn, whether or not there was a siege.
		RewardSurvivingPlayers();
	}

	/// <summary>How many animals rise in one wave at that menace: a few at 0, a crowd at 1, more at higher tiers.</summary>
	public static int WaveSize(float menace, int tier = 1)
	{
		int offset = Mathf.Clamp(tier - 1, 0, 3);
		// Menace 1 at tier 2 gives lerp(3, 6, 1) = 6; menace is clamped to 0..1 first.
		return Mathf.RoundToInt(Mathf.Lerp(MinWaveSize + offset, MaxWaveSize + offset * 2, Mathf.Clamp(menace, 0.0f, 1.0f)));
	}

	public static int MaxHostilesNearPlayerForTier(int tier)
		=> MaxHostilesNearPlayer + Mathf.Clamp(tier - 1, 0, 3) * 3;

	/// <summary>
	/// One tick of a night's wave for every waking player: a small batch raised at its edge,
	/// already shuffling toward them. This does not advance the siege's clock and wave budget;
	/// `_PhysicsProcess` calls it. The batch is queued as data and drained a few at a time — see
	/// <see cref="DrainPendingSpawns"/>.
	/// </summary>
	public void SpawnSiegeWave()
	{
		if (AnimalField.Current is not { } animals)
			return;

		foreach (var node in Session.PlayersRoot.GetChildren())
		{
			if (node is not CharacterBody3D player)
				continue;
			if (player is PlayerController { IsDead: true })
				continue;
			var playerController = player as PlayerController;
			int playerTier = playerController != null ? ProgressionTier.Of(playerController) : _siegeTier;
			int effectiveTier = Mathf.Max(_siegeTier, playerTier);
			int size = WaveSize(NightMenace.Now(), effectiveTier);
			int maxHostiles = MaxHostilesNearPlayerForTier(effectiveTier);
			var basePosition = player.GlobalPosition;
			// Queued but unspawned members count against the cap too, so back-to-back waves cannot
			// stack past it before they materialize.
			int room = maxHostiles - HostilesNear(animals, basePosition) - PendingNear(basePosition);
			// A surge ignores the roots entirely. An ordinary night still shortens when the
			// web holds this place.
			if (!_surging)
				size = Mathf.Max(1, Mathf.RoundToInt(size * Session.Roots.HeldFactor(player.GlobalPosition)));
			int count = Mathf.Min(size, room);
			if (count <= 0)
				continue;

			var sourcePeer = ((Node)player).GetMultiplayerAuthority();
			// One bearing per player and spreads of ±0.4 rad keep the wave coming from a single
			// side, 35 to 55 units out.
			float edge = (float)_rng.RandfRange(0f, Mathf.Tau);
			for (int index = 0; index < count; index++)
			{
				float heading = edge + (float)_rng.RandfRange(-0.4f, 0.4f);
				float distance = (float)_rng.RandfRange(MinSpawnDistance, MaxSpawnDistance);
				var candidate = basePosition + new Vector3(Mathf.Cos(heading) * distance, 0.0f, Mathf.Sin(heading) * distance);
				// A spot with no valid ground is skipped, not retried, so the wave comes out
				// smaller.
				if (!FindValidGround(candidate, out var spot))
					continue;

				// The shamble's line: from the raiser, not over where they stood.
				float yaw = (float)Mathf.Atan2(spot.X - basePosition.X, spot.Z - basePosition.Z);
				_pendingSpawns.Enqueue(new PendingSpawn(spot, yaw, effectiveTier, sourcePeer, basePosition));
			}
		}

		// The first queued member spawns in the same tick the wave is raised.
		DrainPendingSpawns(SpawnsPerTick);
	}

	/// <summary>
	/// Materialize up to <paramref name="maxPerTick"/> (at least one) queued wave spawns, in queue
	/// order, so a wave's node churn spreads across physics ticks instead of landing on one.
	/// Returns how many it actually materialized.
	/// </summary>
	internal static int DrainBatch(Queue<PendingSpawn> queue, int maxPerTick, Action<PendingSpawn> spawn)
	{
		// A budget of zero or less still spawns one.
		int budget = Mathf.Max(1, maxPerTick);
		int done = 0;
		while (done < budget && queue.Count > 0)
		{
			spawn(queue.Dequeue());
			done++;
		}
		return done;
	}

	private void DrainPendingSpawns(int maxPerTick)
	{
		if (AnimalField.Current is not { } animals)
		{
			// With no animal field, the queue is dropped rather than held.
			_pendingSpawns.Clear();
			return;
		}
		DrainBatch(_pendingSpawns, maxPerTick, pending => SpawnOne(animals, pending));
	}

	private static void SpawnOne(AnimalField animals, PendingSpawn pending)
	{
		// A failed spawn is dropped and still uses up this tick's budget.
		if (!animals.ServerSpawn("zombie", pending.Spot, pending.Yaw, out var record))
			return;
		record.Persists = true;
		if (pending.EffectiveTier >= 2)
			record.Health = record.Species.MaxHealth * (1.0f + 0.2f * (pending.EffectiveTier - 1));
		AnimalBrain.OnLured(record, Quarry.Player(pending.TargetPeerId), pending.TargetPos,
			LurePatience * (1.0f + 0.15f * (pending.EffectiveTier - 1)));
	}

	private int PendingNear(Vector3 position)
	{
		int n = 0;
		const float pendingRadiusSq = CrowdRadius * CrowdRadius;
		foreach (var p in _pendingSpawns)
			if (p.Spot.DistanceSquaredTo(position) < pendingRadiusSq) n++;
		return n;
	}

	private static int HostilesNear(AnimalField animals, Vector3 position)
	{
		int count = 0;
		const float radiusSq = CrowdRadius * CrowdRadius;
		foreach (var record in animals.Animals)
		{
			// Any living hunter counts toward the crowd, not only zombies.
			if (record.IsDead || !record.Species.IsHunter)
				continue;
			if (record.Position.DistanceSquaredTo(position) < radiusSq)
				count++;
		}
		return count;
	}

	/// <summary>
	/// One dawn's reward: the ones who endured it regain a little mind. A corpse did not
	/// endure, so it gets nothing.
	/// </summary>
	private void RewardSurvivingPlayers()
	{
		foreach (var node in Session.PlayersRoot.GetChildren())
		{
			if (node is not CharacterBody3D player)
				continue;
			if (player is PlayerController { IsDead: true })
				continue;

			// A player without a Vitals node is skipped.
			var vitals = player.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
			vitals?.AdjustSanity(25.0f);
		}
	}

	/// <summary>
	/// A spot for one wave member: the ground under it, or none where that ground lies below 1.
	/// </summary>
	private bool FindValidGround(Vector3 candidate, out Vector3 spot)
	{
		spot = Vector3.Zero;
		var runtime = Session.Runtime;
		if (runtime == null)
			return false;

		float ground = runtime.HeightAt((float)candidate.X, (float)candidate.Z);
		// Ground below 1 is rejected.
		if (ground < 1.0f)
			return false;

		spot = new Vector3(candidate.X, ground, candidate.Z);
		return true;
	}
}
