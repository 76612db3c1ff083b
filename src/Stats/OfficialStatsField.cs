using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Stats;

/// <summary>
/// Counts each player's official statistics on the authority.
/// <para>
/// Part of it is told to the server by the code that saw it happen; the walking, the falls and
/// the vehicle rides are counted from the bodies as the server holds them, four times a second.
/// The totals are echoed to each peer for display.
/// </para>
/// </summary>
public sealed partial class OfficialStatsField : Node
{
	public const string NodeName = "OfficialStatsField";

	public const double SampleInterval = 0.25;

	/// <summary>How often the named places are looked for, apart from the 4 Hz pass.</summary>
	public const double MonolithInterval = 2.0;

	/// <summary>Time since the named places were last looked for.</summary>
	private double _monolithTimer;

	/// <summary>A landing from higher than this counts as a fall.</summary>
	public static float SafeFallHeight => FallDamage.FallHeightForSpeed(8.5f, 9.8f);

	/// <summary>The fastest a body is believed to move through the air.</summary>
	public const float MaxFallSpeed = 60f;

	/// <summary>How long a hit the world dealt is remembered to be that: armor and bleed come after the event.</summary>
	public const double HitClaimSeconds = 2.0;

	/// <summary>How long after the ground a fall can still be the one that broke it.</summary>
	public const double LandingClaimSeconds = 1.0;

	/// <summary>How long the body must stay alive after a fall for it to count as survived.</summary>
	public const double FallSurviveSeconds = 2.0;

	/// <summary>Largest single-sample change believed to be a real change.</summary>
	public const float MaxHealthStep = 250f;

	/// <summary>A step is this much distance walked on the ground.</summary>
	public const double StepLength = 0.75;

	/// <summary>Two shots closer than this are one shot: double-fire and the same burst reported twice.</summary>
	public const double MinShotGap = 0.05;

	/// <summary>How often the totals are sent out to the peers.</summary>
	public const double SendInterval = 2.0;

	public required GameSession Session { get; init; }

	public static OfficialStatsField? Current { get; private set; }

	public override void _EnterTree() => Current = this;

	public override void _ExitTree()
	{
		// Cleared only when still this instance, so one that entered later is not unset.
		if (Current == this)
			Current = null;
	}

	/// <summary>The peer's record, or null off the authority or for a peer the host does not know.</summary>
	public CharacterStats? Of(long peer)
	{
		// Every entry point goes through this, so a call on a client counts nothing.
		if (Session.IsAuthority && Session.Host is { } host && host.TryGetPlayer(peer, out var player))
			return player.OfficialStats;
		return null;
	}

	private Watch WatchOf(long peer)
	{
		if (!_watches.TryGetValue(peer, out var watch))
		{
			watch = new Watch();
			_watches[peer] = watch;
		}
		return watch;
	}

	public void Chopped(long peer)
	{
		if (Of(peer) is { } stats)
			stats.TreesChopped++;
	}

	public void OreMined(long peer)
	{
		if (Of(peer) is { } stats)
			stats.OreMined++;
	}

	public void Crafted(long peer)
	{
		if (Of(peer) is { } stats)
			stats.ItemsCrafted++;
	}

	public void Repaired(long peer, int count = 1)
	{
		// A count of zero or less is ignored.
		if (count <= 0)
			return;
		if (Of(peer) is { } stats)
			stats.ItemsRepaired += count;
	}

	public void PiecePlaced(long peer)
	{
		if (Of(peer) is { } stats)
			stats.BuildingPiecesPlaced++;
	}

	public void PieceRepaired(long peer)
	{
		if (Of(peer) is { } stats)
			stats.BuildingPiecesRepaired++;
	}

	public void PieceDismantled(long peer)
	{
		if (Of(peer) is { } stats)
			stats.BuildingPiecesDismantled++;
	}

	/// <summary>A hit the peer dealt, told to the server by whoever fixed it.</summary>
	public void Hit(long peer, bool head, float damage, bool killed)
	{
		var stats = Of(peer);
		if (stats == null)
			return;
		// The weapon is judged from what the dealer holds or mans when the hit is told, not from
		// the hit itself.
		var firearm = Session.Bodies.TryGetValue(peer, out var body)
			&& body is PlayerController p
				&& (p.MountedGun != null || ItemDatabase.Get(p.HeldItemId)?.Firearm != null);
		CountHit(stats, firearm, head, damage, killed);
	}

	/// <summary>The arithmetic of <see cref="Hit"/>, stood alone so the test stands on what shipped.</summary>
	internal static void CountHit(CharacterStats stats, bool firearm, bool head, float damage, bool killed)
	{
		// Damage is the dealer's figure, so it is at least kept finite and not negative.
		var reported = float.IsFinite(damage) ? Mathf.Max(0f, damage) : 0f;
		if (firearm)
		{
			stats.ShotsHit++;
			stats.DamageDealtFirearms += reported;
		}
		else
		{
			stats.MeleeHits++;
			stats.DamageDealtMelee += reported;
		}
		stats.DamageDealtTotal += reported;
		if (head)
			stats.Headshots++;
		if (killed)
			stats.CreaturesKilled++;
	}

	/// <summary>
	/// The body was hit for <paramref name="damage"/>: remembered for a while, so the health it
	/// costs is counted as combat damage when the vitals show it.
	/// </summary>
	public void Harmed(long peer, float damage)
	{
		if (Of(peer) == null || !float.IsFinite(damage) || damage <= 0)
			return;
		var watch = WatchOf(peer);
		// A claim still running is added to and one that ran out starts over; hits of 30 and then
		// 20 a second and a half apart leave 50 claimed for two seconds after the second.
		watch.HitClaim = (watch.HitUntil > _clock ? watch.HitClaim : 0f) + damage;
		watch.HitUntil = _clock + HitClaimSeconds;
	}

	public void Respawned(long peer, bool atCampfire)
	{
		if (Of(peer) is not { } stats)
			return;
		stats.Respawns++;
		// The current life starts over at a respawn; the longest life is kept.
		stats.CurrentLifeSeconds = 0;
		if (atCampfire)
			stats.CampfiresUsed++;
	}

	/// <summary>A swing that hit nothing; a landed one is told by whoever it hit.</summary>
	public void Swung(long peer, int step)
	{
		if (Of(peer) is { } stats)
			CountSwing(stats, step);
	}

	/// <summary>The arithmetic of <see cref="Swung"/>.</summary>
	internal static void CountSwing(CharacterStats stats, int step)
	{
		// Step 3 is a shove and not a swing. Step 2 counts as a swing and also as a heavy attack.
		if (step == 3)
		{
			stats.ShovesPerformed++;
			return;
		}

		stats.MeleeSwings++;
		if (step == 2)
			stats.HeavyAttacks++;
	}

	/// <summary>
	/// A shot the peer fired, told to the server alone.
	/// <para>
	/// The muzzle flash and the report are sent to every peer's copy of the body, so counting
	/// them there would count one shot once for every peer.
	/// </para>
	/// </summary>
	public void Fired(long peer)
	{
		if (Of(peer) is not { } stats)
			return;
		var gap = MinShotGap;
		if (Session.Bodies.TryGetValue(peer, out var body)
			&& body is PlayerController player
			&& ItemDatabase.Get(player.HeldItemId)?.Firearm is { } gun)
		{
			// Half the firing interval is still well below a deliberate pull, and the full
			// interval would throw away the second round of a burst.
			gap = Mathf.Max(MinShotGap, gun.FireInterval * 0.5f);
		}

		var watch = WatchOf(peer);
		if (CountShot(stats, watch, _clock, gap))
			watch.LastShotAt = _clock;
	}

	/// <summary>The arithmetic of <see cref="Fired"/>: two shots closer than <paramref name="gap"/> are one.</summary>
	internal static bool CountShot(CharacterStats stats, Watch watch, double now, double gap)
	{
		// LastShotAt only moves on a counted shot, so the gap runs from the last shot counted.
		// With a 0.05 gap, shots at 0, 0.03 and 0.06 count the first and the third.
		if (watch.LastShotAt >= 0 && now - watch.LastShotAt < gap)
			return false;
		stats.ShotsFired++;
		return true;
	}

	/// <summary>
	/// What the server knows the body carries, against what it carried at the last look.
	/// </summary>
	public void Vitals(long peer, float health, float hunger, float thirst, float bleeding, float burn)
	{
		var stats = Of(peer);
		if (stats == null)
			return;
		var inWater = Session.Bodies.TryGetValue(peer, out var body)
			&& body is PlayerController p && p.Medium == PlayerController.MovementMedium.Water;
		TakeHealth(stats, WatchOf(peer), health,
			new Seen(hunger, thirst, bleeding, burn, inWater), _clock);
	}

	/// <summary>
	/// What the body gained or lost this sample, and the cause of a loss: a remembered hit first,
	/// then a recent landing, then fire, bleeding, water, hunger, thirst, and the weather last.
	/// <para>
	/// The cause is named whole or not at all: the loss is not split between the things that
	/// were on at the time.
	/// </para>
	/// </summary>
	internal static void TakeHealth(
		CharacterStats stats, Watch watch, float health, Seen seen, double now)
	{
		if (!float.IsFinite(health))
			return;
		var was = watch.Health;
		watch.Health = health;
		// Health starts at -1, so the first reading only sets the baseline. A reading taken at
		// zero counts nothing either, so a respawn at full health is not counted as healing.
		if (was <= 0f)
			return;
		// A jump larger than one believable step is clamped to it: a drop of 400 counts as 250.
		var change = Mathf.Clamp(health - was, -MaxHealthStep, MaxHealthStep);
		if (change > 0f)
		{
			stats.TotalHealed += change;
			return;
		}

		var hurt = -change;
		if (hurt <= 0f)
			return;
		stats.DamageTakenTotal += hurt;
		if (watch.HitUntil > now && watch.HitClaim > 0f)
		{
			// The remembered hit takes its share first and the rest goes whole to one cause: 40
			// lost against a claim of 25 is 25 combat, the claim spent, and 15 left for the chain
			// below.
			var dealt = Mathf.Min(hurt, watch.HitClaim);
			watch.HitClaim -= dealt;
			stats.DamageTakenCombat += dealt;
			hurt -= dealt;
		}

		if (hurt <= 0f)
			return;

		// The landing claims a loss only within a second of touching down; after that the loss
		// falls through to the needs.
		if (watch.LandedAt >= 0 && now - watch.LandedAt <= LandingClaimSeconds)
		{
			stats.DamageTakenFalls += hurt;
		}
		else if (seen.Burn > 0)
		{
			stats.DamageTakenFire += hurt;
		}
		else if (seen.Bleeding > 0)
		{
			stats.DamageTakenBleed += hurt;
		}
		else if (seen.InWater)
		{
			stats.DamageTakenDrowning += hurt;
		}
		else if (seen.Hunger <= 0)
		{
			stats.DamageTakenStarvation += hurt;
		}
		else if (seen.Thirst <= 0)
		{
			stats.DamageTakenDehydration += hurt;
		}
		else
		{
			stats.DamageTakenTemperature += hurt;
		}
	}

	/// <summary>What was seen of the needs, passed whole so the map from reading to cause is a test.</summary>
	internal readonly record struct Seen(
		float Hunger, float Thirst, float Bleeding, float Burn, bool InWater);

	public override void _PhysicsProcess(double delta)
	{
		// The clock runs only on the authority, so shot, hit and landing times are all server
		// time.
		if (!Session.IsAuthority || Session.Host == null)
			return;
		_clock += delta;
		_sampleTimer += delta;
		if (_sampleTimer >= SampleInterval)
		{
			// The time actually gone by is passed in rather than the nominal quarter second, so a
			// late tick still counts its full time.
			SampleBodies((float)_sampleTimer);
			_sampleTimer = 0;
		}
		_monolithTimer += delta;
		if (_monolithTimer >= MonolithInterval)
		{
			_monolithTimer = 0;
			SightMonoliths();
		}
		_sendTimer += delta;
		if (_sendTimer >= SendInterval)
		{
			_sendTimer = 0;
			SendTotals();
		}
	}

	private readonly Dictionary<long, string> _sent = new();
	private double _sendTimer;
	private double _clock;
	private double _sampleTimer;

	/// <summary>
	/// The server's numbers out to each peer, whole, when they changed.
	/// <para>
	/// It is a small dictionary, sent only to the peers whose numbers moved since the last send.
	/// The client never authors any of it: it is an echo kept for the screen.
	/// </para>
	/// </summary>
	private void SendTotals()
	{
		foreach (var player in Session.Host!.Players)
		{
			var stats = player.OfficialStats;
			// Peer 1 is the server itself and needs no echo.
			if (stats == null || player.PeerId == 1)
				continue;
			var totals = stats.ToDictionary();
			// Keys are sorted, so the same numbers give the same text and an unchanged record is
			// not sent again.
			var json = Json.Stringify(totals, "", true, false);
			if (!_sent.TryGetValue(player.PeerId, out var sent) || sent != json)
			{
				_sent[player.PeerId] = json;
				RpcId(player.PeerId, MethodName.ReceiveTotals, totals);
			}
		}

		// Stale entries are pruned only when there are more entries than players.
		if (_sent.Count > Session.Host.Players.Count)
		{
			List<long> dead = new();
			foreach (var peer in _sent.Keys)
				if (!Session.Host.TryGetPlayer(peer, out _))
					dead.Add(peer);
			foreach (var peer in dead)
				_sent.Remove(peer);
		}
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, CallLocal = false)]
	private void ReceiveTotals(Godot.Collections.Dictionary totals)
	{
		// Any peer may call this RPC, so only totals coming from the server are taken.
		if (Multiplayer.GetRemoteSenderId() != 1)
			return;
		// Handed to the tracker at this end, whose panel draws them.
		CharacterStatsTracker.Current?.TakeOfficial(totals);
	}

	/// <summary>
	/// A journal note read at this end, told to the server: the place where the name and the
	/// id are trusted. A name this end has no note for is the worst the server lets through
	/// from a client that edits itself.
	/// </summary>
	public void NoteRead(string noteId)
	{
		if (Session.IsAuthority || !Session.PlaysOfficially || Session.State != GameSession.SessionState.Running)
			return;
		// An empty or overlong id is not sent; the server checks it again either way.
		if (noteId.Length is 0 || noteId.Length > MaxNoteIdLength)
			return;
		RpcId(1, MethodName.SubmitNoteRead, noteId);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, CallLocal = false)]
	private void SubmitNoteRead(string noteId)
	{
		// The peer is taken from the sender and not from the payload, so a client can only count
		// notes for itself.
		var peer = Multiplayer.GetRemoteSenderId();
		if (Session.Host is not { } host
			|| !host.TryGetPlayer(peer, out var session)
			|| Of(peer) is not { } stats)
			return;
		CountNote(stats, session.OfficialNotes, noteId);
	}

	/// <summary>
	/// What a note read by a peer is worth, set aside from the RPC that brings it.
	/// <para>
	/// What stands between a named note and a count is the catalog and the memory of which ones
	/// a body has counted: an id the catalog has no note for gets nothing, and one that names
	/// the same note twice gets one. The cap is plain paranoia.
	/// </para>
	/// </summary>
	internal static bool CountNote(CharacterStats stats, HashSet<string> read, string noteId)
	{
		// The payload comes from the peer, so the length is checked again here. Once the cap is
		// reached nothing more is counted.
		if (string.IsNullOrEmpty(noteId) || noteId.Length > MaxNoteIdLength || read.Count >= MaxNotes)
			return false;
		// Add returns false for a note already counted, so a repeat adds nothing.
		if (!JournalCatalog.TryGet(noteId, out _) || !read.Add(noteId))
			return false;
		stats.NotesDiscovered++;
		return true;
	}

	/// <summary>No real note id is anywhere near this, so a longer one is not one.</summary>
	public const int MaxNoteIdLength = 96;

	/// <summary>One body cannot have read more writing than the game has.</summary>
	public const int MaxNotes = 4096;

	/// <summary>
	/// Where each body is, how it is moving, and where it is standing, four times a second.
	/// </summary>
	private void SampleBodies(float dt)
	{
		foreach (var (peer, node) in Session.Bodies)
		{
			if (node is not PlayerController p || !GodotObject.IsInstanceValid(p))
				continue;
			if (Of(peer) is not { } stats)
				continue;
			var seat = p.CurrentSeat;
			var vehicle = seat?.Vehicle;
			var sample = new BodySample(
				p.GlobalPosition, dt, p.Medium, p.IsWading, p.IsCrouching, p.IsSprinting,
				p.WalkSpeed,
				vehicle?.Record?.Spec?.Id,
				seat?.IsHelm ?? false,
				p.Jumps,
				p.IsDead);
			Sample(stats, WatchOf(peer), sample, _clock);
		}

		// Watches are dropped for bodies that are gone, but only once there are more watches than
		// bodies.
		if (_watches.Count > Session.Bodies.Count)
		{
			List<long>? dead = null;
			foreach (var peer in _watches.Keys)
			{
				if (!Session.Bodies.ContainsKey(peer))
					(dead ??= new List<long>()).Add(peer);
			}
			if (dead != null)
				foreach (var peer in dead)
					_watches.Remove(peer);
		}
	}

	/// <summary>What one body is doing this instant, passed whole so the walking is a test.</summary>
	internal readonly record struct BodySample(
		Vector3 Position,
		float Dt,
		PlayerController.MovementMedium Medium,
		bool Wading,
		bool Crouching,
		bool Sprinting,
		float WalkSpeed,
		string? VehicleId,
		bool AtHelm,
		int Jumps,
		bool Dead);

	/// <summary>
	/// What the authority has seen of a body and not counted yet: the live half of the walking,
	/// which the account cannot carry in its hands between one sample and the next.
	/// </summary>
	internal sealed class Watch
	{
		public bool Started;
		public Vector3 Last;
		public int Jumps;
		public bool WasDead;
		public string? Vehicle;
		public bool Airborne;
		public double AirFor;
		public double FallTop;
		public float FallPending;
		public double FallCountIn;
		public double StepCarry;
		public float HitClaim;
		public double HitUntil;
		public double LandedAt = -1;
		public float Health = -1;
		public double LastShotAt = -1;
	}

	private readonly Dictionary<long, Watch> _watches = new();

	/// <summary>
	/// Counted from the body the server holds, which is the only place it cannot be edited.
	/// <para>
	/// Distance is clamped to what the body could move in a sample, on foot, in the air or in a
	/// vehicle, and a sample that moved more than twice that counts nothing at all.
	/// </para>
	/// </summary>
	internal static void Sample(CharacterStats stats, Watch watch, in BodySample body, double now)
	{
		// The first sample is only a baseline, so the spawn point and a jump counter already
		// running are not counted as travel or jumps.
		if (!watch.Started)
		{
			watch.Started = true;
			watch.Last = body.Position;
			watch.Jumps = body.Jumps;
			watch.WasDead = body.Dead;
			watch.Vehicle = body.VehicleId;
			return;
		}

		var dt = body.Dt;
		var last = watch.Last;
		var travelled = (body.Position - last).Length();
		watch.Last = body.Position;
		var hopped = body.Jumps - watch.Jumps;
		watch.Jumps = body.Jumps;

		// A death is counted on the change to dead only, and a body first seen dead sets the
		// baseline without a count. A pending fall is dropped so a fatal fall is never marked
		// survived.
		if (body.Dead != watch.WasDead)
		{
			watch.WasDead = body.Dead;
			if (body.Dead)
			{
				stats.Deaths++;
				stats.CurrentLifeSeconds = 0;
				watch.Airborne = false;
				watch.FallPending = 0;
			}
		}

		// This check comes after the death check, so a bad sample still records a death.
		if (dt <= 0 || !float.IsFinite(dt))
			return;

		stats.PlayTimeSeconds += dt;
		if (body.Dead)
			return;

		stats.CurrentLifeSeconds += dt;
		if (stats.CurrentLifeSeconds > stats.LongestLifeSeconds)
			stats.LongestLifeSeconds = stats.CurrentLifeSeconds;

		// A fall is survived once the body is still alive when its count-in runs out.
		if (watch.FallPending > 0)
		{
			watch.FallCountIn -= dt;
			if (watch.FallCountIn <= 0)
			{
				if (watch.FallPending > stats.LongestFallSurvivedMeters)
					stats.LongestFallSurvivedMeters = watch.FallPending;
				watch.FallPending = 0;
			}
		}

		if (body.VehicleId != watch.Vehicle)
		{
			// A trip is counted when the body boards.
			if (body.VehicleId is { Length: > 0 } boarded)
				stats.RecordVehicleTrip(boarded);
			watch.Vehicle = body.VehicleId;
		}

		if (body.VehicleId is { Length: > 0 } id)
		{
			// A hull moves faster than feet, so the clamp is a hull's pace, not a foot's.
			var maxHull = 100f * dt;
			// With a 0.25 s sample the hull limit is 25 m: 40 m counts as 25, and 60 m counts
			// nothing, being taken as a teleport rather than travel.
			if (travelled > 0.001f && travelled <= maxHull * 2)
			{
				var longitudinal = Mathf.Min(travelled, maxHull);
				stats.AddVehicleDistance(id, longitudinal, body.AtHelm);
				stats.DistanceTotalMeters += longitudinal;
			}
			stats.AddVehicleTime(id, dt, body.AtHelm);
			// Air time does not run in a seat, so leaving a vehicle starts the air state fresh.
			watch.Airborne = false;
			watch.AirFor = 0;
			return;
		}

		// At most two jumps a sample, so an edited counter cannot run up the total.
		if (hopped > 0)
			stats.JumpsCount += Mathf.Min(hopped, 2);

		if (body.Medium == PlayerController.MovementMedium.Air)
		{
			if (!watch.Airborne)
			{
				watch.Airborne = true;
				watch.AirFor = 0;
				// The fall is measured from the higher of where the body was at the last
				// sample and where it is now.
				watch.FallTop = Mathf.Max(last.Y, body.Position.Y);
			}
			watch.FallTop = Mathf.Max(watch.FallTop, body.Position.Y);
			watch.AirFor += dt;
			stats.AirTimeSeconds += dt;
		}
		else
		{
			if (watch.Airborne)
			{
				watch.Airborne = false;
				if (watch.AirFor > stats.LongestAirTimeSeconds)
					stats.LongestAirTimeSeconds = watch.AirFor;
				// The drop runs from the highest point seen in the air to the height where the
				// body landed.
				var drop = (float)(watch.FallTop - body.Position.Y);
				// A drop into water is not a fall. More than the safe height onto the ground
				// is, and it is waited out before it counts as survived.
				if (body.Medium == PlayerController.MovementMedium.Ground
					&& drop > SafeFallHeight)
				{
					watch.LandedAt = now;
					// A second fall inside the count-in keeps the larger drop and starts the wait
					// again.
					watch.FallPending = Mathf.Max(watch.FallPending, drop);
					watch.FallCountIn = FallSurviveSeconds;
				}
			}

			// Only water is swimming; everything else is time on foot.
			if (body.Medium == PlayerController.MovementMedium.Water)
			{
				stats.TimeSwimmingSeconds += dt;
			}
			else
			{
				stats.TimeOnFootSeconds += dt;
				if (body.Crouching)
					stats.TimeCrouchingSeconds += dt;
			}
		}

		// What one sample can explain of the body's own movement, counted once.
		var footMax = (body.Medium == PlayerController.MovementMedium.Air ? MaxFallSpeed : 9f) * dt;
		// Movement under a millimetre is jitter and is not counted.
		if (travelled <= 0.001f || travelled > footMax * 2)
			return;

		var metres = Mathf.Min(travelled, footMax);
		stats.DistanceTotalMeters += metres;
		if (body.Medium == PlayerController.MovementMedium.Water)
		{
			stats.DistanceSwimMeters += metres;
			return;
		}
		if (body.Wading)
		{
			stats.DistanceWadeMeters += metres;
			return;
		}
		if (body.Medium == PlayerController.MovementMedium.Air)
		{
			stats.DistanceAirMeters += metres;
			return;
		}
		stats.DistanceFootMeters += metres;

		// The fraction of a step is carried on to the next sample.
		watch.StepCarry += metres / StepLength;
		if (watch.StepCarry >= 1)
		{
			var whole = (long)watch.StepCarry;
			stats.StepsCount += whole;
			watch.StepCarry -= whole;
		}

		if (body.Crouching)
			stats.DistanceCrouchMeters += metres;
		else if (body.Sprinting)
			stats.DistanceSprintMeters += metres;
		else if (metres / dt > body.WalkSpeed + 0.5f)
			stats.DistanceJogMeters += metres;
		else
			stats.DistanceWalkMeters += metres;
	}

	private readonly List<MonolithPlacement> _scratch = new();

	/// <summary>
	/// Which named places each body has been within sight of.
	/// <para>
	/// Counted within three kilometres of where the body was standing when it looked, on the
	/// ground the site names, on the body the clients do not move.
	/// </para>
	/// </summary>
	private void SightMonoliths()
	{
		if ((Session.Runtime ?? WorldRuntime.Current) is not { } world)
			return;
		foreach (var (peer, node) in Session.Bodies)
		{
			// A dead body sights nothing.
			if (node is not PlayerController player || player.IsDead || !GodotObject.IsInstanceValid(player))
				continue;
			if (Session.Host is not { } host || !host.TryGetPlayer(peer, out var session)
				|| session.OfficialStats is not { } stats)
				continue;
			var look = player.GlobalPosition;
			_scratch.Clear();
			MonolithSites.Near(world.Field, look.X, look.Z, 3000f, world.HeightAt, _scratch);
			foreach (var place in _scratch)
				if (session.OfficialMonoliths.Add(place.Id.Packed))
					stats.MonolithsAttuned++;
		}
	}
}
