using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>
/// The mind of a wild animal.
///
/// It knows nothing about scenes, physics, or nodes: it is told where the world is and what it can
/// sense through <see cref="IAnimalHabitat"/>, and it tells the body what to do next. Keeping it this
/// way means the same code will serve an animal that runs on the server while it is being ridden, or a
/// passer-by on another machine, and can be reasoned about without booting the engine.
///
/// Perception and decision are separated, and decisions are made about what an animal
/// <i>knows</i>, not about what is true. All senses are dimmed by <see cref="Ambience"/>, so the weather
/// and the time of day are part of how hard an animal is to fool.
/// </summary>
public static class AnimalBrain
{
	const float WanderRadius = 22f;
	const float HerdPull = 0.45f;
	const float ArriveDistance = 1.5f;
	const float AlertTime = 1.6f;
	const float FleeTime = 4f;
	const float AttackSlack = 1.6f;
	const float SeparationUrgency = 3f;

	/// <summary>How long an animal waits between readings of the world while it has no quarry. Seconds.</summary>
	public const float SenseInterval = 0.2f;

	/// <summary>The most an animal will ever know about something it has only heard.</summary>
	public const float SuspicionCap = 0.9f;

	/// <summary>How suspicious an animal may be before it goes to look at what spooked it.</summary>
	const float InvestigateThreshold = 0.3f;

	/// <summary>How fast awareness drains once nothing is felt or heard. Per second.</summary>
	const float AwarenessDecay = 0.12f;

	/// <summary>How long what it last sensed still counts as fresh. Seconds.</summary>
	const float MemoryGrace = 1.5f;

	/// <summary>How long a hunter keeps pursuing a quarry it has lost.</summary>
	const float ChasePatience = 10f;

	/// <summary>How long it sniffs around where it lost a thing before giving up.</summary>
	const float InvestigatePatience = 25f;

	const float SearchTime = 5f;
	const float StartleNoise = 14f;
	const float PanicDistance = 18f;
	const float EscapeLookahead = 8f;

	[ThreadStatic] static List<Presence>? _candidates;

	/// <summary>Work out what an animal wants to do this frame.</summary>
	/// <remarks>
	/// It runs for every animal every physics frame, and it does essentially nothing most of the time:
	/// the world is only read every few frames, and an animal standing still costs no more than a
	/// number being tested.
	/// </remarks>
	public static void Tick(AnimalRecord record, IAnimalHabitat habitat, float delta, ulong tick)
	{
		// What it wants is rebuilt from nothing each frame. An animal that has died stops here: its
		// corpse is not chased after, charged at, or honoured with a sound.
		record.Desired = Vector3.Zero;
		// Knockback and stagger keep decaying before the death check, so a corpse still finishes
		// sliding.
		record.ShoveVelocity = Knockback.Decay(record.ShoveVelocity, delta);
		record.StaggerTimer = Mathf.Max(0f, record.StaggerTimer - delta);

		if (record.IsDead)
			return;

		record.StateTimer -= delta;
		record.AttackTimer -= delta;
		// The floor of -1 keeps the timer from running down without limit; anything at or below
		// zero counts as hungry.
		record.SatedTimer = Mathf.Max(-1f, record.SatedTimer - delta);
		// The cap stops the value growing without end. Elsewhere float.MaxValue is written in to
		// mark "never sensed", and this addition leaves that value unchanged.
		record.SinceSensed = Mathf.Min(record.SinceSensed + delta, 1_000_000f);
		record.SenseTimer -= delta;
		record.SenseElapsed += delta;

		// SenseTimer also counts down while the animal is committed, so a chasing animal reads the
		// world at the same jittered rate as any other.
		if (record.SenseTimer <= 0f)
		{
			// A turn that is late — a long bridge, a paused editor — gets credited for the time it
			// missed, up to a limit.
			Perceive(record, habitat, Mathf.Min(record.SenseElapsed, 2f), tick);
			record.SenseElapsed = 0f;

			// The phase is spread per animal, or they all read the world on the same frame.
			record.SenseTimer = SenseInterval * (0.75f + 0.5f * Unit(record, tick, 9));
		}

		// The states run after perception, so this frame's behaviour already uses what was just
		// sensed.
		switch (record.State)
		{
			case AnimalState.Idle: Rest(record, habitat, tick); break;
			case AnimalState.Graze: Graze(record, tick); break;
			case AnimalState.Wander: Wander(record, tick); break;
			case AnimalState.Alert: Watch(record, habitat); break;
			case AnimalState.Flee: Flee(record, habitat); break;
			case AnimalState.Stalk: Stalk(record, habitat, delta); break;
			case AnimalState.Attack: Strike(record, habitat); break;
			case AnimalState.Investigate: Investigate(record, habitat, tick); break;
		}

		// Tire must run after the state has set Desired, and before Separate adds its push, so
		// that being shoved does not count as running.
		Tire(record, delta);
		Separate(record, habitat);
		// Turn runs last, so it faces the final Desired, separation push included.
		Turn(record, delta);
	}

	/// <summary>Run it down while it runs and let it recover while it does not: a thing with no endurance never tires.</summary>
	static void Tire(AnimalRecord record, float delta)
	{
		float last = record.Species.Endurance;
		if (last <= 0f)
		{
			record.Fatigue = 0f;
			return;
		}

		// "Running" is what the body is asked to do, not how fast it ends up going — the body is slowed
		// by whatever stands in its path, and a thing stuck against a post should grow just as winded
		// as one across open ground.
		float pace = record.Species.WalkSpeed * 1.8f;
		// Running means asking for more than 1.8 times WalkSpeed.
		bool running = record.Desired.LengthSquared() > pace * pace;

		record.Fatigue = running
			? Mathf.Min(1f, record.Fatigue + delta / last)
			: Mathf.Max(0f, record.Fatigue - delta / (last * 1.5f));
	}

	/// <summary>The pace it can actually keep up — what it asks the body for when it is running proper goes.</summary>
	/// <remarks>
	/// Once badly winded an animal slows towards a little over half of a sprint, so the chase shows
	/// it running out instead of it keeping up forever. And <see cref="Species.SunVulnerable"/> animals
	/// lose half of it again under a day sun.
	/// </remarks>
	static float RunPace(AnimalRecord record)
	{
		// Fatigue below 0.7 costs no speed; from 0.7 to 1.0 the pace eases linearly to 55% of a
		// sprint. The divisor happens to equal InvestigateThreshold (0.3), so changing that
		// threshold also changes how fast a winded animal slows. Example: fatigue 0.85 gives spent
		// 0.5 and a pace of 0.775 times RunSpeed.
		float spent = Mathf.Clamp((record.Fatigue - 0.7f) / (InvestigateThreshold), 0f, 1f);
		float pace = record.Species.RunSpeed * Mathf.Lerp(1f, 0.55f, spent);

		if (record.Species.SunVulnerable
			&& TimeManager.Instance is TimeManager time
			&& time.CurrentPhase is TimePhase.Sunrise or TimePhase.Day or TimePhase.Sunset)
			pace *= 0.5f;

		return pace;
	}

	/// <summary>Step the animal away from whatever of its kind is too close.</summary>
	/// <remarks>
	/// This is also what keeps two animals from settling on exactly the same patch of ground.
	/// </remarks>
	static void Separate(AnimalRecord record, IAnimalHabitat habitat)
	{
		Vector3 push = habitat.Separation(record);
		if (push.LengthSquared() < 1e-6f)
			return;

		// The push is given as much standing as the animal's own wish to walk, because without that it
		// is always the weaker of the two: then one goal leaves several animals heaving at it with
		// nobody going anywhere.
		record.Desired += push * record.Species.WalkSpeed * SeparationUrgency;
	}

	/// <summary>Something hurt it. It always knows exactly what did it.</summary>
	/// <remarks>
	/// A hit is not a sound argument: it does not matter how suspicious a thing was already, it is now
	/// facing the attacker. And because an animal is a social thing, the hurt of one is felt by the
	/// whole herd near it.
	/// </remarks>
	public static void OnDamaged(AnimalRecord record, IAnimalHabitat habitat, Quarry from, Vector3 fromPosition)
	{
		if (record.IsDead)
			return;

		// Awareness is set straight to 1 by touch, so the animal fights back or flees at once
		// without building certainty.
		Fix(record, from, fromPosition, awareness: 1f, Sense.Touch);

		if (FightsBack(record.Species))
			BeginStalk(record, habitat, call: false);
		else
			BeginFlee(record, habitat);

		// attacked is true, so even a neutral or defensive mate reacts to the hurt instead of only
		// watching.
		habitat.ForEachHerdMate(record, mate => OnAlarm(mate, habitat, from, fromPosition, attacked: true));
	}

	/// <summary>A herd mate has alarmed it: it saw something, or was hit.</summary>
	/// <remarks>
	/// The alarm names the quarry, so the rest of the herd pile onto the same one. A neutral does not
	/// adopt a grudge — it has no grudge.
	/// </remarks>
	public static void OnAlarm(AnimalRecord record, IAnimalHabitat habitat, Quarry about, Vector3 at, bool attacked)
	{
		// An animal already fleeing or striking, or already stalking this same quarry, ignores the
		// alarm, so one alarm cannot reset it mid-action.
		if (record.IsDead || record.State is AnimalState.Flee or AnimalState.Attack
			|| (record.State == AnimalState.Stalk && record.Target == about))
			return;

		AnimalSpecies species = record.Species;

		// Hunters always join in; defensive animals join in only when a mate was actually hit.
		if (species.IsHunter || (attacked && species.Temperament == Temperament.Defensive))
		{
			Fix(record, about, at, awareness: 1f, Sense.Alarm);
			BeginStalk(record, habitat, call: false);
			return;
		}

		if (species.Temperament == Temperament.Skittish || attacked)
		{
			Fix(record, about, at, awareness: SuspicionCap, Sense.Alarm);
			BeginFlee(record, habitat);
			return;
		}

		Fix(record, about, at, awareness: SuspicionCap, Sense.Alarm);
		BeginAlert(record);
	}

	/// <summary>A predator has killed and eaten. It is full, and it stops hunting until it is not.</summary>
	public static void OnFed(AnimalRecord record, Vector3 kill)
	{
		if (record.IsDead)
			return;

		// While SatedTimer is above zero, Notices and Relate stop treating its prey as prey.
		record.SatedTimer = record.Species.SatedSeconds;
		Forget(record);

		// It eats at the kill rather than going back to its ground.
		record.State = AnimalState.Graze;
		// It eats for 20 s and then drops back to Idle through Graze.
		record.StateTimer = 20f;
		record.Goal = kill;
	}

	/// <summary>Does this animal have anything it would notice about this other one at all?</summary>
	/// <remarks>
	/// The habitat uses this to work out who is allowed to feel what another animal does. Two roaming
	/// species share ground all the time and simply go about their business. It also lets a thing
	/// notice the animal it has already singled out as its target.
	/// </remarks>
	public static bool Notices(AnimalRecord record, AnimalRecord other)
	{
		if (ReferenceEquals(record, other) || other.IsDead)
			return false;

		// Its current target stays noticeable even when the species relation would ignore it, so
		// the chase is not lost once it is fed.
		if (record.Target.IsAnimal && record.Target.Animal == other.Id.Packed)
			return true;

		AnimalSpecies s = record.Species;
		return s.Fears(other.Species) || (s.IsHunter && record.SatedTimer <= 0f && s.Hunts(other.Species));
	}

	/// <summary>
	/// Read the world, and change what the animal believes about it.
	/// </summary>
	static void Perceive(AnimalRecord record, IAnimalHabitat habitat, float delta, ulong tick)
	{
		AnimalSpecies species = record.Species;
		bool alert = species.IsHunter || species.Temperament == Temperament.Skittish;

		// A roaming animal that has nothing in mind costs nothing to keep alive. That is what lets
		// there be wildlife across the whole world rather than only next to wherever the player stands.
		if (!alert && record.Target.IsNone)
			return;

		Ambience ambient = habitat.AmbientAt(record.Position);

		// Sound first, because unlike anything an animal can see it stands up to a storm, a cave and a
		// night, and it can say what it is about.
		if (alert)
			ListenForSounds(record, habitat, ambient);

		// One walk of the world rather than one per sense: the scan is the same, only the questions
		// differ.
		List<Presence> candidates = _candidates ??= [];
		candidates.Clear();

		// Gathered out to the furthest any of its senses reaches.
		float reach = Mathf.Max(species.SightRange * 1.6f, Mathf.Max(30f * species.Hearing, species.SmellRange * 1.5f));
		habitat.Gather(record, reach, candidates);

		bool foundAny = false;
		Presence best = default;
		Relation bestRelation = Relation.None;
		Sense bestSense = Sense.None;
		float bestWeight = float.MinValue;
		float gain = 0f;
		bool touchesTarget = false;

		// Whatever it is already after is considered first, so that it keeps tracking it.
		int targetAt = -1;
		if (!record.Target.IsNone)
			for (int i = 0; i < candidates.Count; i++)
				if (candidates[i].Who == record.Target)
				{
					targetAt = i;
					break;
				}

		// Pass -1 visits the current target first, and the later passes skip its index, so every
		// candidate is weighed at most once. Because the target is weighed first, the best weight
		// it sets lets weaker candidates be skipped early.
		for (int pass = -1; pass < candidates.Count; pass++)
		{
			int i = pass < 0 ? targetAt : pass;
			if (i < 0 || (pass >= 0 && i == targetAt))
				continue;

			Presence presence = candidates[i];

			Relation relation = Relate(record, presence);
			if (relation == Relation.None)
				continue;

			bool target = presence.Who == record.Target;

			float distance = Senses.Flat(record.Position, presence.Position);
			// The current target gets +1.5 and a player +0.25, and each metre of distance costs
			// 0.01. Example: a target seen at 50 m scores 1.5 - 0.5 + 3 = 4.0, which beats a
			// stranger seen at 10 m scoring -0.1 + 3 = 2.9.
			float weight = (target ? 1.5f : 0f) + (presence.Who.IsPlayer ? 0.25f : 0f) - distance * 0.01f;
			// Touch adds 4, the largest any sense can add, so a candidate whose weight plus 4
			// cannot beat the current best is skipped without running the more costly sight,
			// hearing and smell tests.
			if (4f + weight <= bestWeight)
				continue;

			Sense found = Sense.None;
			float sightGain = 0f;

			if (Senses.CanSee(habitat, record, presence, ambient, out _, out float visibility))
			{
				// Something seen right against its body is as good as touched.
				bool seen = distance <= species.BodyRadius + 1.8f;
				found = seen ? Sense.Touch : Sense.Sight;

				// Certainty from sight builds across readings rather than all at once, unless the thing
				// is right there.
				sightGain = found == Sense.Touch ? 100f : Senses.SightGain(distance, visibility, presence.IsMoving);
			}
			else if (Senses.CanHear(record, presence, ambient))
				found = Sense.Hearing;
			else if (Senses.CanSmell(record, presence, ambient))
				found = Sense.Smell;

			if (found == Sense.None)
				continue;

			touchesTarget |= target;

			float weighted = weight + found switch
			{
				Sense.Touch => 4f,
				Sense.Sight => 3f,
				Sense.Hearing => 2f,
				_ => 1f,
			};
			if (weighted > bestWeight)
			{
				foundAny = true;
				bestWeight = weighted;
				best = presence;
				bestRelation = relation;
				bestSense = found;
				gain = sightGain;
			}
		}

		// Nothing sensed: what it knows fades once it has gone stale, and the quarry is dropped when
		// awareness runs out, unless the animal is already committed to it.
		if (!foundAny)
		{
			record.SeesTarget = false;

			// Awareness drains only after MemoryGrace has passed without a sighting, so short gaps
			// cost nothing.
			if (record.SinceSensed > MemoryGrace)
				record.Awareness = Mathf.Max(0f, record.Awareness - AwarenessDecay * delta);

			// A committed animal keeps its quarry even at zero awareness; the state code decides
			// when to give up.
			if (record.Awareness <= 0f && !IsCommitted(record.State))
				record.Target = Quarry.None;

			if (record.State == AnimalState.Flee)
				record.FleeHeading = PickEscape(record, habitat, record.LastKnown);

			return;
		}

		// A new sighting while already committed to what it was after must not restart the animal.
		if (best.Who != record.Target)
		{
			// The current target was sensed too, so a stronger stranger does not pull a fleeing,
			// stalking or striking animal off its quarry.
			if (touchesTarget && IsCommitted(record.State))
				return;

			record.Target = best.Who;
			// A new quarry starts with no certainty. SinceSensed is set to MaxValue here and back
			// to zero further down this same reading.
			record.Awareness = 0f;
			record.SinceSensed = float.MaxValue;

			// A hunter that switches quarry mid-chase goes back to searching rather than charging
			// the new thing straight away.
			if (record.State is AnimalState.Stalk or AnimalState.Attack)
				BeginInvestigate(record);
		}

		// When the quarry moves between readings, the animal gets a direction out of the change rather
		// than forgetting the thing the moment it stops seeing it — a hunter should run along the line
		// something was last on, not sit where it had last seen it.
		Vector3 previous = record.LastKnown;
		// Height is dropped so that extrapolating along the last line stays on the flat.
		record.LastKnownVelocity = best.Velocity with { Y = 0f };

		if (bestSense is Sense.Sight or Sense.Touch)
		{
			// Seeing builds certainty over a few readings rather than all at once.
			record.Awareness = Mathf.Min(1f, record.Awareness + gain * delta);
			record.LastKnown = best.Position;
			record.SeesTarget = true;
		}
		else
		{
			// It knows it is there but not exactly where, so it fuzzes the position. Sound and smell
			// never make it fully certain: seeing is what converts that into the kill.
			float floor = bestSense == Sense.Hearing ? 0.5f : 0.4f;
			// Once full certainty has been reached, a sound or a smell leaves it at 1; otherwise a
			// sound lifts awareness to at least 0.5 and a smell to at least 0.4, then creeps up by
			// 0.25 per second, never above SuspicionCap.
			if (record.Awareness < 1f)
				record.Awareness = Mathf.Min(SuspicionCap, Mathf.Max(record.Awareness, floor) + 0.25f * delta);

			record.LastKnown = Fuzz(record, best.Position, tick);
			record.SeesTarget = false;
		}

		record.SinceSensed = 0f;
		record.LastSense = bestSense;

		// A searching animal whose memory has moved a long way goes after it again with fresh patience.
		if (record.State == AnimalState.Investigate && record.LastKnown.DistanceSquaredTo(previous) > 9f)
		{
			record.Searching = false;
			record.StateTimer = Mathf.Max(record.StateTimer, InvestigatePatience);
		}

		React(record, habitat, best, bestRelation, bestSense);
	}

	/// <summary>Decide what to do about the thing that has just been noticed.</summary>
	static void React(AnimalRecord record, IAnimalHabitat habitat, Presence what, Relation relation, Sense sense)
	{
		AnimalSpecies species = record.Species;
		float distance = Senses.Flat(record.Position, what.Position);

		if (record.State == AnimalState.Flee)
		{
			// A fleeing animal only updates its heading and never changes state here.
			record.FleeHeading = PickEscape(record, habitat, record.LastKnown);
			return;
		}

		if (record.State is AnimalState.Stalk or AnimalState.Attack)
			return;

		// Precedence makes this read (Awareness >= 1 && Sight) || Touch, so anything reported as
		// touched convinces the animal whatever its awareness.
		bool convinced = record.Awareness >= 1f && sense is Sense.Sight or Sense.Touch;

		if (relation == Relation.Prey)
		{
			// A player is charged from its own aggro range rather than from the full reach of sight.
			float charge = what.Who.IsPlayer ? Mathf.Max(species.AggroRange, 0.1f) : species.SightRange;

			if (convinced && distance <= charge)
			{
				BeginStalk(record, habitat, call: true);
				return;
			}

			// Prey it has only half-noticed: it goes and looks.
			if (record.Awareness >= InvestigateThreshold && record.State != AnimalState.Investigate)
				BeginInvestigate(record);
		}
		else
		{
			// A player is fled from according to how well it can be seen, so a low bush still helps
			// while standing out in the open doesn't.
			float gate = what.Who.IsPlayer ? species.FleeRange * Mathf.Min(1f, what.Visibility) : Mathf.Max(species.FleeRange * 1.3f, 12f);

			if (convinced && distance <= gate)
			{
				BeginFlee(record, habitat);
				// Only a threat that is convinced and close enough sends the herd running; a
				// startling noise does not.
				habitat.ForEachHerdMate(record, mate => OnAlarm(mate, habitat, record.Target, record.LastKnown, attacked: false));
				return;
			}

			// A sudden loud noise is unsettling even when the animal cannot say what it was. Gated by how
			// far off it is, so a noise in the distance does not make everything bolt.
			if (sense == Sense.Hearing && what.Noise >= StartleNoise && distance <= gate * 0.6f)
			{
				BeginFlee(record, habitat);
				return;
			}

			if (record.Awareness >= InvestigateThreshold && record.State != AnimalState.Alert)
				BeginAlert(record);
		}
	}

	/// <summary>How an animal regards something it has noticed.</summary>
	enum Relation { None, Threat, Prey }

	/// <summary>What has been heard changes what the animal believes, and nothing else.</summary>
	/// <remarks>
	/// It does not react as if it had <i>seen</i> anything: a sound is dimmed at distance and a thing at
	/// a distance is fuzzy about exactly where it is.
	///
	/// Unlike a glimpse, a sound does not wait for the animal to notice it. It also reads what the sound
	/// is about: an animal flees at a loud noise whether or not it can say what made it.
	/// </remarks>
	static void ListenForSounds(AnimalRecord record, IAnimalHabitat habitat, Ambience ambient)
	{
		IReadOnlyList<SoundEvent> sounds = habitat.Sounds;
		AnimalSpecies species = record.Species;

		for (int i = 0; i < sounds.Count; i++)
		{
			SoundEvent sound = sounds[i];
			// Serials only grow, so HeardUpTo makes each sound count once per animal. It advances
			// even for sounds the animal cannot hear or ignores, so a sound that goes unheard is
			// not tested again later.
			if (sound.Serial <= record.HeardUpTo)
				continue;

			record.HeardUpTo = sound.Serial;

			if (sound.MadeBy == record.Id.Packed || !Senses.CanHear(record, sound, ambient))
				continue;

			// An animal does not turn tail mid-fight at something that happens to make a noise.
			if (IsCommitted(record.State))
				continue;

			if (species.IsHunter)
			{
				// It hunts what it can eat; calls from other species are mostly the wrong animals making
				// a noise, and only its own kind's calls count.
				bool toward = sound.Kind != SoundKind.Call || ReferenceEquals(sound.Species, species);
				if (!toward)
					continue;

				Quarry becauseOf = sound.About;
				if (becauseOf.IsAnimal)
				{
					// A sound about an animal it cannot find, or would not eat, is not worth following.
					if (!habitat.Locate(becauseOf, out Presence prey) || prey.Species == null || !species.Hunts(prey.Species))
						continue;

					// A sated hunter ignores sounds about prey animals, but still follows sounds
					// about players or about nothing in particular.
					if (record.SatedTimer > 0f)
						continue;
				}
				else if (becauseOf.IsNone)
					becauseOf = record.Target;

				Fix(record, becauseOf, sound.Position, awareness: 0.6f, Sense.Hearing);
				BeginInvestigate(record);
				continue;
			}

			if (species.Temperament == Temperament.Skittish)
			{
				if (sound.Kind == SoundKind.Call)
				{
					// A call is a signal rather than a sighting: it names the voice that made it, and a
					// call with no maker names nothing.
					if (sound.MadeBy >= 0 && record.State != AnimalState.Alert)
					{
						Fix(record, new(0L, sound.MadeBy), sound.Position, awareness: 0.6f, Sense.Hearing);
						BeginAlert(record);
					}
					continue;
				}

				float distance = Senses.Flat(record.Position, sound.Position);
				Fix(record, sound.About, sound.Position, SuspicionCap, Sense.Hearing);

				// The animal bolts only when the sound is inside 60% of its hearing reach; further
				// off it only becomes alert.
				if (distance <= sound.Radius * species.Hearing * 0.6f)
					BeginFlee(record, habitat);
				else if (record.State != AnimalState.Alert)
					BeginAlert(record);
			}
		}
	}

	/// <summary>How an animal regards something it has noticed it is near.</summary>
	static Relation Relate(AnimalRecord record, Presence presence)
	{
		AnimalSpecies species = record.Species;

		// What an animal is already after is judged first, before the question of whether it fears it.
		if (!record.Target.IsNone && presence.Who == record.Target)
		{
			// Unless it is only watching it or running from it, a hunter or a fighter treats what it is
			// after as prey.
			if (record.State is not (AnimalState.Alert or AnimalState.Flee) && (species.IsHunter || FightsBack(species)))
				return Relation.Prey;

			// Otherwise it is a threat.
			return Relation.Threat;
		}

		// Something that is not an animal at all, such as a player.
		if (presence.Species == null)
		{
			// A hunter treats it as prey; a skittish animal as a threat; anything else ignores it.
			if (species.IsHunter)
				return Relation.Prey;

			return species.Temperament == Temperament.Skittish ? Relation.Threat : Relation.None;
		}

		var claimed = presence.Who.Animal;

		// The animal itself is of no concern to itself.
		if (claimed == record.Id.Packed)
			return Relation.None;

		if (species.Fears(presence.Species))
			return Relation.Threat;

		if (species.IsHunter && record.SatedTimer <= 0f && species.Hunts(presence.Species))
			return Relation.Prey;

		return Relation.None;
	}

	/// <summary>An animal already running from, closing on, or attacking something.</summary>
	static bool IsCommitted(AnimalState state) => state is AnimalState.Flee or AnimalState.Stalk or AnimalState.Attack;

	/// <summary>Whether an animal of this species turns on what hurts it rather than running.</summary>
	static bool FightsBack(AnimalSpecies species) => species.Temperament is Temperament.Defensive or Temperament.Aggressive;

	/// <summary>Something the animal has decided is worth following up — heard, or seen only in part.</summary>
	static void Fix(AnimalRecord record, Quarry who, Vector3 at, float awareness, Sense sense)
	{
		// Awareness is reset before the Max below, so a new quarry starts from the given value and
		// does not inherit certainty from the old one.
		if (who != record.Target)
			record.Awareness = 0f;

		record.Target = who;
		record.LastKnown = at;
		record.LastKnownVelocity = Vector3.Zero;
		record.Awareness = Mathf.Max(record.Awareness, awareness);
		record.SinceSensed = 0f;
		record.LastSense = sense;
	}

	/// <summary>It has lost interest entirely, and can be anywhere again.</summary>
	static void Forget(AnimalRecord record)
	{
		record.Target = Quarry.None;
		record.Awareness = 0f;
		record.SeesTarget = false;
		record.Searching = false;
		record.SinceSensed = float.MaxValue;
	}

	static void BeginStalk(AnimalRecord record, IAnimalHabitat habitat, bool call)
	{
		record.State = AnimalState.Stalk;
		record.StateTimer = 0f;
		record.Searching = false;

		if (!call)
			return;

		// A hunter does not pursue alone. Announcing one sends the whole pack onto the same quarry,
		// and the call names what it is after, so a pack-mate further off knows where to run too rather
		// than just that something has raised the alarm.
		habitat.ForEachHerdMate(record, mate => OnAlarm(mate, habitat, record.Target, record.LastKnown, attacked: false));

		if (record.Species.CallRadius > 0f)
			habitat.MakeSound(record.Position, record.Species.CallRadius, SoundKind.Call, record.Target, record);
	}

	static void BeginFlee(AnimalRecord record, IAnimalHabitat habitat)
	{
		record.State = AnimalState.Flee;
		record.StateTimer = FleeTime;
		record.Searching = false;
		record.FleeHeading = PickEscape(record, habitat, record.LastKnown);
	}

	static void BeginAlert(AnimalRecord record)
	{
		record.State = AnimalState.Alert;
		record.StateTimer = AlertTime;
		record.Searching = false;
	}

	static void BeginInvestigate(AnimalRecord record)
	{
		record.State = AnimalState.Investigate;
		record.StateTimer = InvestigatePatience;
		record.Searching = false;
	}

	/// <summary>The pursuit is over: it forgets it and goes back to its ground and its own business.</summary>
	static void GiveUp(AnimalRecord record)
	{
		Forget(record);
		record.State = AnimalState.Wander;
		record.StateTimer = InvestigatePatience;
		record.Goal = record.Home;
	}

	static void Rest(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
	{
		if (record.StateTimer > 0f)
			return;

		// Grazing more often than roaming is why a field looks like a field rather than a swarm.
		if ((Roll(record, tick, 0) & 3) < 2)
		{
			record.State = AnimalState.Graze;
			record.StateTimer = 3f + Unit(record, tick, 1) * 6f;
		}
		else
		{
			record.State = AnimalState.Wander;
			record.StateTimer = 6f + Unit(record, tick, 1) * 8f;
			record.Goal = PickGoal(record, habitat, tick);
		}
	}

	static void Graze(AnimalRecord record, ulong tick)
	{
		if (record.StateTimer <= 0f)
		{
			record.State = AnimalState.Idle;
			record.StateTimer = 1.5f + Unit(record, tick, 4) * 4f;
		}
	}

	static void Wander(AnimalRecord record, ulong tick)
	{
		Vector3 toGoal = record.Goal - record.Position;
		toGoal.Y = 0f;

		if (record.StateTimer <= 0f || toGoal.LengthSquared() < ArriveDistance * ArriveDistance)
		{
			record.State = AnimalState.Idle;
			record.StateTimer = 2f + Unit(record, tick, 5) * 5f;
			return;
		}

		record.Desired = toGoal.Normalized() * record.Species.WalkSpeed;
	}

	static Vector3 PickGoal(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
	{
		Vector3 centre = record.Home.Lerp(habitat.HerdCentre(record), HerdPull);

		for (int attempt = 0; attempt < 4; attempt++)
		{
			// Salts move up by 16 each attempt, so the retries draw new values on the same tick.
			float angle = Unit(record, tick, 2 + attempt * 16) * Mathf.Tau;
			// The square root spreads the goals evenly over the disc rather than bunching them
			// near the centre.
			float distance = Mathf.Sqrt(Unit(record, tick, 3 + attempt * 16)) * WanderRadius;

			float x = centre.X + Mathf.Cos(angle) * distance;
			float z = centre.Z + Mathf.Sin(angle) * distance;
			float height = habitat.Height(x, z);

			// Below the water line is not ground an animal will walk to.
			if (height >= 0.4f)
				return new Vector3(x, height, z);
		}

		// If all four draws land below the water line, it goes home.
		return record.Home;
	}

	/// <summary>Something disturbed it but it has not worked out what yet — so it stops and looks.</summary>
	static void Watch(AnimalRecord record, IAnimalHabitat habitat)
	{
		FaceToward(record, record.LastKnown);

		if (record.StateTimer > 0f)
			return;

		if (record.SinceSensed < 1f && record.Awareness >= InvestigateThreshold)
			record.StateTimer = AlertTime;
		else
		{
			record.State = AnimalState.Idle;
			record.StateTimer = 2f;
		}
	}

	static void Flee(AnimalRecord record, IAnimalHabitat habitat)
	{
		AnimalSpecies species = record.Species;

		// While the threat is seen or was sensed only a moment ago, its real position is tracked; once
		// it is far enough off the animal stops fleeing and goes back to what it was doing.
		Vector3 threat = record.LastKnown;

		if (record.SeesTarget || record.SinceSensed < 1.5f)
		{
			if (habitat.Locate(record.Target, out Presence old))
			{
				threat = old.Position;
				record.LastKnown = threat;
			}
		}

		float distance = Senses.Flat(record.Position, threat);

		if (distance > species.LoseInterestRange)
		{
			GiveUp(record);
			return;
		}

		// It keeps running while the threat has been felt recently and is still close, and settles once
		// it has put some ground in and has no real sense of where the threat is any more.
		if (record.StateTimer <= 0f)
		{
			// It keeps running only while the threat was felt within the last second and is within
			// FleeRange, or 18 m if that is larger.
			if (record.SinceSensed < 1f && distance < Mathf.Max(species.FleeRange, 18f))
				record.StateTimer = FleeTime;
			else
			{
				BeginAlert(record);
				return;
			}
		}

		// It holds its line once it has one.
		if (record.FleeHeading.LengthSquared() < 0.01f)
			record.FleeHeading = PickEscape(record, habitat, threat);

		// It moves at whatever it can still manage rather than at its best.
		record.Desired = record.FleeHeading * RunPace(record);
		FaceToward(record, record.Position + record.Desired);
	}

	/// <summary>Pick a way off from the threat over ground the animal can actually run on.</summary>
	static Vector3 PickEscape(AnimalRecord record, IAnimalHabitat habitat, Vector3 threat)
	{
		Vector3 away = record.Position - threat;
		away.Y = 0f;

		// A thing that has happened to be standing exactly on the animal has no heading at all, and
		// falling back on a fixed one would walk every animal caught in that spot the same way at once.
		if (away.LengthSquared() < 0.01f)
		{
			// A heading taken from the animal's id scatters animals that share a spot, and a given
			// animal always gets the same one.
			var fuzz = WorldSeed.ToUnit(WorldSeed.Mix((uint)record.Id.Packed)) * Mathf.Tau;
			away = new Vector3(Mathf.Cos(fuzz), 0f, Mathf.Sin(fuzz));
		}

		away = away.Normalized();
		// The id's low bit chooses which way to try turning first, so neighbours split both ways.
		float side = (record.Id.Packed & 1) == 0 ? 1f : -1f;

		// Straight away first, then turning further round each way, until a heading is found that
		// leads neither under water nor up a steep climb.
		ReadOnlySpan<float> turns = [0f, 35f, -35f, 70f, -70f, 110f, -110f];

		for (int i = 0; i < turns.Length; i++)
		{
			float turn = turns[i];
			Vector3 heading = away.Rotated(Vector3.Up, Mathf.DegToRad(turn * side));

			float height = habitat.Height(
				record.Position.X + heading.X * EscapeLookahead,
				record.Position.Z + heading.Z * EscapeLookahead);

			// A heading is rejected if the ground 8 m ahead is under the water line or at least
			// 5.6 m higher than the animal.
			if (height < 0.4f || height - record.Position.Y >= 5.6f)
				continue;

			return heading;
		}

		// Nowhere to go at all. It runs straight away rather than standing still.
		return away;
	}

	/// <summary>Chase something not quite in reach yet, knowing only roughly where it is.</summary>
	static void Stalk(AnimalRecord record, IAnimalHabitat habitat, float delta)
	{
		AnimalSpecies species = record.Species;

		if (!habitat.Locate(record.Target, out Presence quarry))
		{
			GiveUp(record);
			return;
		}

		float distance = Senses.Flat(record.Position, quarry.Position);

		if (distance > species.LoseInterestRange)
		{
			GiveUp(record);
			return;
		}

		Vector3 goal;
		if (record.SeesTarget)
		{
			goal = quarry.Position;

			if (distance <= species.AttackRange)
			{
				record.State = AnimalState.Attack;
				return;
			}
		}
		else
		{
			// What it knows is a place, carried on along the last known line for only a short while:
			// a runner that turns slides off that line, which is what buys someone fleeing a second or
			// two of getting away at all.
			goal = record.LastKnown + record.LastKnownVelocity * Mathf.Min(record.SinceSensed, MemoryGrace);

			// A hit is still allowed right after losing sight, as long as the quarry is really in
			// range.
			if (Senses.Flat(record.Position, quarry.Position) <= species.AttackRange && record.SinceSensed < MemoryGrace)
			{
				record.State = AnimalState.Attack;
				return;
			}

			if (Senses.Flat(record.Position, goal) < 2f || record.SinceSensed > ChasePatience)
			{
				// Nothing further along the trail, or it has gone cold: stop chasing the memory and
				// search the place instead.
				record.LastKnown = goal;
				BeginInvestigate(record);
				return;
			}
		}

		// When the quarry is seen, the animal stops at 60% of attack range, which keeps it inside
		// the range it attacks from.
		record.Desired = Approach(record, goal, record.SeesTarget ? species.AttackRange * 0.6f : 0f, RunPace(record), delta);
		FaceToward(record, goal);

		// A building piece in its way is struck rather than run along.
		int piece = habitat.NearestBuildPiece(record.Position, species.AttackRange + 0.4f);
		// The check is above zero, so a piece id of zero or a negative one means no piece.
		if (piece > 0 && record.AttackTimer <= 0f && !record.IsStaggered)
		{
			record.AttackTimer = species.AttackCooldown;
			habitat.StrikeBuilding(record, piece);
		}
	}

	/// <summary>Close to claws-distance and put the hurt where it has to be aimed for.</summary>
	static void Strike(AnimalRecord record, IAnimalHabitat habitat)
	{
		AnimalSpecies species = record.Species;

		// What it was attacking is gone: there is nothing left to close on, so it forgets it and rests.
		if (!habitat.Locate(record.Target, out Presence live))
		{
			Forget(record);
			record.State = AnimalState.Idle;
			record.StateTimer = 2f;
			return;
		}

		FaceToward(record, live.Position);

		// If it has slipped away there is nothing to hit — go back to closing.
		if (Senses.Flat(record.Position, live.Position) > species.AttackRange * AttackSlack)
		{
			record.State = AnimalState.Stalk;
			return;
		}

		if (record.AttackTimer > 0f || record.IsStaggered)
			return;

		record.AttackTimer = species.AttackCooldown;
		Quarry target = record.Target;
		bool landed = habitat.Strike(record, target);

		// A miss is still heard.
		if (!landed)
			habitat.MakeSound(live.Position, Mathf.Max(PanicDistance, 6f), SoundKind.Combat, target, record);

		// A landed hit on an animal counts as a kill and a meal for the whole herd; hits on
		// players feed nobody.
		if (landed && target.IsAnimal)
		{
			OnFed(record, live.Position);

			// The rest of the herd shares the kill.
			habitat.ForEachHerdMate(record, mate => OnFed(mate, live.Position));
		}
	}

	/// <summary>Go to where the thing was last known, then look around there.</summary>
	static void Investigate(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
	{
		AnimalSpecies species = record.Species;

		if (!record.Searching)
		{
			// First it walks to the last known place.
			Vector3 toward = record.LastKnown - record.Position;
			toward.Y = 0f;

			if (toward.LengthSquared() > 4f)
			{
				// If it runs out of patience before it gets there, it gives up.
				if (record.StateTimer <= 0f)
				{
					GiveUp(record);
					return;
				}

				float pace = Mathf.Lerp(species.WalkSpeed, species.RunSpeed, 0.25f);
				record.Desired = toward.Normalized() * pace;
				FaceToward(record, record.LastKnown);
				return;
			}

			record.Searching = true;
			record.StateTimer = SearchTime;
		}

		if (record.StateTimer <= 0f)
		{
			GiveUp(record);
			return;
		}

		// Turning back and forth on the spot is what reads as "looking at something" rather than
		// wandering off.
		float swing = WorldSeed.ToUnit(Roll(record, 0, 7)) * Mathf.Tau + Mathf.Sin(record.StateTimer * 1.6f) * 1.4f;
		FaceToward(record, record.Position + new Vector3(-Mathf.Sin(swing), 0f, -Mathf.Cos(swing)));
	}

	/// <summary>Motion towards a point that eases off so as to stop short of it, so the chase does not
	/// dither in and out of the attack range once it has arrived.</summary>
	static Vector3 Approach(AnimalRecord record, Vector3 goal, float stopAt, float speed, float delta)
	{
		Vector3 toward = goal - record.Position;
		toward.Y = 0f;

		float distance = toward.Length();
		if (distance < 0.001f)
			return Vector3.Zero;

		// The speed is limited so that one step does not carry it past the stopping point. A small
		// delta is treated as at least 0.05 s, which keeps the division from blowing up.
		float wanted = Mathf.Min(speed, Mathf.Max(0f, distance - stopAt) / Mathf.Max(delta, 0.05f));
		return toward / distance * wanted;
	}

	/// <summary>
	/// The further away something is, the more it wanders from where it really is — an animal making out
	/// a figure at the very edge of hearing knows roughly which direction it is in. Quantised, so the
	/// guess does not twitch every frame.
	/// </summary>
	static Vector3 Fuzz(AnimalRecord record, Vector3 source, ulong tick)
	{
		float distance = Senses.Flat(record.Position, source);
		// The guessed position can stray by up to one sixth of the distance. Example: a sound 30 m
		// away may be placed up to 5 m off.
		float reach = distance / 6f;
		// tick / 30 keeps the guess the same for 30 ticks at a time.
		float angle = Unit(record, tick / 30, 11) * Mathf.Tau;
		float offset = Unit(record, tick / 30, 12) * reach;

		return source + new Vector3(Mathf.Cos(angle) * offset, 0f, Mathf.Sin(angle) * offset);
	}

	static void FaceToward(AnimalRecord record, Vector3 point)
	{
		Vector3 toward = point - record.Position;
		toward.Y = 0f;

		// FaceToward only moves Goal. Turn then faces it whenever no movement is wanted.
		if (toward.LengthSquared() > 0.0001f)
			record.Goal = point;
	}

	static void Turn(AnimalRecord record, float delta)
	{
		Vector3 heading = record.Desired.LengthSquared() > 0.0001f ? record.Desired : record.Goal - record.Position;
		heading.Y = 0f;

		if (heading.LengthSquared() < 0.0001f)
			return;

		// Yaw is measured so that forward is -Z, which is Godot's convention.
		float target = Mathf.Atan2(-heading.X, -heading.Z);
		float maximum = record.Species.TurnRate * delta;
		float step = Mathf.Clamp(Mathf.Wrap(target - record.Yaw, -Mathf.Pi, Mathf.Pi), -maximum, maximum);

		record.Yaw = Mathf.Wrap(record.Yaw + step, -Mathf.Pi, Mathf.Pi);
	}

	/// <summary>A value that is stable for this animal at this moment of the world, and unrelated to any other.</summary>
	/// <remarks>Deterministic rather than <see cref="Random"/>, so that an animal does the same
	/// things when the game is replayed, and every peer of a networked game agrees.</remarks>
	static uint Roll(AnimalRecord record, ulong tick, int salt)
	{
		uint seed = WorldSeed.Mix((uint)record.Id.Packed, (uint)tick);
		// The salt is multiplied by a fixed odd constant, so small nearby salts end up far apart
		// before mixing.
		return WorldSeed.Mix(seed, (uint)(salt * unchecked((int)0x9E3779B1)));
	}

	static float Unit(AnimalRecord record, ulong tick, int salt) => WorldSeed.ToUnit(Roll(record, tick, salt));
}
