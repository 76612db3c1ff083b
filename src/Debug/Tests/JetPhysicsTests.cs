/*
 * Checks the jet model's static helpers against fixed inputs, asserting ranges and orderings
 * rather than exact values. Register pairs each private check with a label. Each check builds its
 * own inputs, so no check depends on another having run. Several checks step a simple force
 * balance with a fixed time step (thrust minus aerodynamic and rolling drag, divided by mass)
 * instead of running the full flight simulation. Those checks depend only on Jet's coefficient,
 * density and thrust functions and the profile constants. The remaining checks probe visual
 * effects, audio synthesis, approach guidance, gear logic, ejection, and seeded wreck placement.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Pure-math coverage for the Falk 39 single-seat jet: the lift/drag polar,
/// the afterburner-vs-cruise speed targets, short-field takeoff and landing distances,
/// air density with altitude, the airfield jet-wreck siting determinism, plume/vortex/contrail
/// effects, the engine audio synth, ILS approach guidance, the auto landing gear,
/// the proxy landing-gear resolver, and the ejection seat launch.
/// </summary>
public static class JetPhysicsTests
{
	/// <param name="suite">Self-test registry enrolling jet physics checks.</param>
	public static void Register(SelfTest.Suite suite)
	{
		// Each entry pairs the reported label with a parameterless check, so adding or removing a
		// line here leaves the other checks unaffected.
		suite.Test("lift rises with AoA, flaps boost ClMax, and stall breaks cleanly past StallAoA", LiftAndStallCurve);
		suite.Test("drag rises with gear, flaps, airbrake, and transonic speed", DragPolar);
		suite.Test("dry cruise and afterburner equilibrium speeds match profile targets", CruiseAndAfterburnerSpeeds);
		suite.Test("Falk 39 lifts off and stops comfortably inside an 800 m Bas 90 runway", ShortFieldRunwayFit);
		suite.Test("air density thins with altitude and vanishes at service ceiling", AltitudeCeiling);
		suite.Test("dispersed airfields deterministically site a Falk 39 wreck on apron spot 0", AirfieldJetWrecks);
		suite.Test("afterburner plume, high-G wingtip vortices, and high-altitude contrails follow flight state", JetFxPlumeVortexAndContrails);
		suite.Test("jet audio synth stays silent when parked and boosts energy in afterburner", JetAudioSynthesizer);
		suite.Test("ILS approach guidance centres on runway centreline and 3.5° glideslope", IlsApproachGuidance);
		suite.Test("auto landing gear retracts in flight and extends on low approach", AutoLandingGear);
		suite.Test("a parked jet shows its gear down without telemetry", ParkedJetGearDown);
		suite.Test("Martin-Baker ejection seat launches clear of cockpit and tail fin", EjectionSeatTrajectory);
	}

	/// <summary>
	/// The aircraft transform is identity, so the returned launch point and impulse can be compared
	/// directly against the cockpit offset and world axes.
	/// </summary>
	static void EjectionSeatTrajectory()
	{
		// Cockpit sits 1.44 m up and 2.82 m forward, since Godot's forward is -Z.
		var cockpit = new Transform3D(Basis.Identity, new Vector3(0f, 1.44f, -2.82f));
		var (at, impulse) = Jet.ComputeEjectionLaunch(
			Transform3D.Identity,
			cockpit,
			Vector3.Zero);
		SelfTest.Assert.True(
			at.Y > cockpit.Origin.Y + 1.0f,
			"launch origin clears the cockpit canopy sill");
		SelfTest.Assert.True(impulse.Y > 25f,
			$"zero-zero catapult impulse reaches >25 m/s vertical ({impulse.Y:0.0} m/s)");
		SelfTest.Assert.True(impulse.Z > 3f,
			$"seat rail cants slightly aft (+Z) to clear vertical tail fin ({impulse.Z:0.0} m/s)");

		// A velocity of -220 on Z is forward flight; the check bounds the absolute Z, so at most
		// 65 m/s of that speed may reach the seat in either direction.
		var (_, fastImpulse) = Jet.ComputeEjectionLaunch(
			Transform3D.Identity,
			cockpit,
			new Vector3(0f, 0f, -220f));
		SelfTest.Assert.True(fastImpulse.Y > 25f,
			$"cruise ejection retains full upward rocket boost ({fastImpulse.Y:0.0} m/s)");
		SelfTest.Assert.True(Mathf.Abs(fastImpulse.Z) <= 65f,
			$"inherited speed is damped by slipstream drag ({fastImpulse.Z:0.0} m/s)");

		// A 45° rotation about the forward axis is a roll, which tips a vertical rail impulse into
		// +X. For example, 30 m/s straight up would become about 21.2 m/s on both X and Y, which
		// is why both must exceed 15.
		var (_, tiltedImpulse) = Jet.ComputeEjectionLaunch(
			new Transform3D(new Basis(Vector3.Forward, Mathf.DegToRad(45f)), Vector3.Zero),
			cockpit,
			Vector3.Zero);
		SelfTest.Assert.True(tiltedImpulse.X > 15f && tiltedImpulse.Y > 15f,
			$"banked ejection fires along seat rail ({tiltedImpulse})");
	}

	static void ParkedJetGearDown()
	{
		// Only these three input pairs are pinned: a zero first argument means gear down whatever
		// the second is, while 2 with 0 or 8 lets the second argument decide.
		SelfTest.Assert.True(Jet.ProxyGearDown(0L, 0),
			"parked jet with empty flags keeps gear down");
		SelfTest.Assert.False(Jet.ProxyGearDown(2L, 0),
			"flown jet follows its telemetry (gear up)");
		SelfTest.Assert.True(Jet.ProxyGearDown(2L, 8),
			"flown jet follows its telemetry (gear down)");
	}

	static void LiftAndStallCurve()
	{
		var profile = JetProfile.Falk39;
		float clCruise = Jet.LiftCoefficient(0f, 0f, profile);
		float clClimb = Jet.LiftCoefficient(10f, 0f, profile);
		float clStall = Jet.LiftCoefficient(profile.StallAoADegrees, 0f, profile);
		// 46° lies far past the profile's stall angle, and the value there must drop below 60% of
		// the stall-angle peak.
		float clDeepStall = Jet.LiftCoefficient(46f, 0f, profile);
		float clFlaps = Jet.LiftCoefficient(14f, 1f, profile);

		SelfTest.Assert.True(clClimb > clCruise, "positive AoA generates more lift");
		// Greater-or-equal tolerates a lift plateau reaching up to the stall angle.
		SelfTest.Assert.True(clStall >= clClimb, "lift rises up to stall AoA");
		SelfTest.Assert.True(clDeepStall < clStall * 0.6f,
			$"deep stall breaks cleanly ({clDeepStall:0.00} vs peak {clStall:0.00})");
		SelfTest.Assert.True(clFlaps > Jet.LiftCoefficient(14f, 0f, profile),
			"flaps increase lift at landing AoA");
	}

	static void DragPolar()
	{
		var profile = JetProfile.Falk39;
		float clean = Jet.DragCoefficient(0.25f, 150f, 0f, 0f, 0f, profile);
		float gear = Jet.DragCoefficient(0.25f, 150f, 1f, 0f, 0f, profile);
		float flaps = Jet.DragCoefficient(0.25f, 150f, 0f, 1f, 0f, profile);
		float airbrake = Jet.DragCoefficient(0.25f, 150f, 0f, 0f, 1f, profile);
		// The lift coefficient is lowered from 0.25 to 0.15, which alone would cut induced drag,
		// so any rise here must come from the higher speed.
		float transonic = Jet.DragCoefficient(0.15f, 240f, 0f, 0f, 0f, profile);

		SelfTest.Assert.True(gear > clean, "extended gear adds drag");
		SelfTest.Assert.True(flaps > clean, "extended flaps add drag");
		SelfTest.Assert.True(airbrake > clean * 3f, "airbrake dramatically increases drag");
		SelfTest.Assert.True(transonic > clean, "transonic wave drag rises at high speed");
	}

	static void CruiseAndAfterburnerSpeeds()
	{
		var profile = JetProfile.Falk39;
		// Density at 200 m, held constant so the integration below only varies speed.
		float density = Jet.AirDensity(200f, profile.ServiceCeiling);
		float weight = profile.Mass * 9.8f;

		// Starts at 60 m/s and takes 3000 explicit Euler steps of 0.05 s (150 s simulated) in
		// level flight. Speed settles where thrust equals drag. Thrust is computed once because
		// throttle and density never change inside the loop.
		float EquilibriumSpeed(float throttle, float afterburner)
		{
			float thrust = Jet.ThrustNewtons(1f, throttle, afterburner, density, profile);
			float speed = 60f;
			for (int step = 0; step < 3000; step++)
			{
				float dynamic = 0.5f * density * speed * speed;
				// This is the lift coefficient needed for lift to equal weight, capped at the
				// clean maximum. The floor of 1 on the divisor avoids dividing by zero at zero
				// speed.
				float cl = Mathf.Clamp(weight / Mathf.Max(dynamic * profile.WingArea, 1f), 0f, profile.ClMaxClean);
				float drag = Jet.DragCoefficient(cl, speed, 0f, 0f, 0f, profile);
				float dragForce = dynamic * profile.WingArea * drag;
				speed += ((thrust - dragForce) / profile.Mass) * 0.05f;
			}
			return speed;
		}

		float cruiseMil = EquilibriumSpeed(1f, 0f);
		float afterburner = EquilibriumSpeed(1f, 1f);
		SelfTest.Assert.InRange(cruiseMil, 140f, 200f,
			$"dry military cruise speed ({cruiseMil:0.0} m/s)");
		SelfTest.Assert.InRange(afterburner, 210f, 285f,
			$"afterburner dash speed ({afterburner:0.0} m/s)");
		// Requires a real gap, e.g. a 180 m/s dry cruise needs an afterburner speed above 220 m/s.
		SelfTest.Assert.True(afterburner > cruiseMil + 40f,
			$"afterburner adds substantial speed ({afterburner:0.0} vs {cruiseMil:0.0} m/s)");
	}

	static void ShortFieldRunwayFit()
	{
		var profile = JetProfile.Falk39;
		float density = Jet.AirDensity(100f, profile.ServiceCeiling);
		float weight = profile.Mass * 9.8f;
		// 1500 steps of 0.02 s cap each roll at 30 s simulated.
		const float dt = 0.02f;

		// Dry takeoff roll on full military thrust with flaps and gear down.
		float speed = 0f;
		float distance = 0f;
		float thrust = Jet.ThrustNewtons(1f, 1f, 0f, density, profile);
		// Stops at rotation speed or at the step cap; the assertion on speed afterwards detects a
		// roll that ran out of steps.
		for (int step = 0; step < 1500 && speed < profile.RotationSpeed; step++)
		{
			float dynamicPressure = 0.5f * density * speed * speed;
			// Ground roll is at 0° AoA with full flaps, matching the gear-and-flaps drag below.
			float cl = Jet.LiftCoefficient(0f, 1f, profile);
			float lift = dynamicPressure * profile.WingArea * cl;
			// Wheels carry whatever weight the wing does not, floored at zero. The 0.018 rolling
			// resistance therefore fades as lift builds.
			float normal = Mathf.Max(0f, weight - lift);
			float dragCoefficient = Jet.DragCoefficient(cl, speed, 1f, 1f, 0f, profile);
			float drag = dynamicPressure * profile.WingArea * dragCoefficient;
			float groundDrag = normal * 0.018f;
			float acceleration = (thrust - drag - groundDrag) / profile.Mass;
			speed += acceleration * dt;
			// Distance adds the already updated speed each step, which slightly overstates the
			// roll compared with using the previous speed.
			distance += speed * dt;
		}

		SelfTest.Assert.True(speed >= profile.RotationSpeed,
			"jet reaches rotation speed on dry thrust");
		SelfTest.Assert.True(distance < 480f,
			$"dry takeoff roll ({distance:0} m) fits on a 520 m runway");

		// Afterburner scramble takeoff roll.
		float absSpeed = 0f;
		float absDistance = 0f;
		float absThrust = Jet.ThrustNewtons(1f, 1f, 1f, density, profile);
		// Same integration as the dry roll, with only the afterburner argument of the thrust call
		// changed.
		for (int step = 0; step < 1500 && absSpeed < profile.RotationSpeed; step++)
		{
			float dynamicPressure = 0.5f * density * absSpeed * absSpeed;
			float cl = Jet.LiftCoefficient(0f, 1f, profile);
			float lift = dynamicPressure * profile.WingArea * cl;
			float normal = Mathf.Max(0f, weight - lift);
			float dragCoefficient = Jet.DragCoefficient(cl, absSpeed, 1f, 1f, 0f, profile);
			float drag = dynamicPressure * profile.WingArea * dragCoefficient;
			float groundDrag = normal * 0.018f;
			float acceleration = (absThrust - drag - groundDrag) / profile.Mass;
			absSpeed += acceleration * dt;
			absDistance += absSpeed * dt;
		}
		SelfTest.Assert.True(absDistance < 220f,
			$"afterburner scramble takeoff ({absDistance:0} m) lifts off in under half the runway");

		// Just past rotation speed at 11° AoA with flaps the wing must carry the airframe.
		float rotationLift = 0.5f * density
			* (profile.RotationSpeed + 4f) * (profile.RotationSpeed + 4f)
			* profile.WingArea * Jet.LiftCoefficient(11f, 1f, profile);
		// This is static lift 4 m/s above rotation speed at 11° AoA with full flaps. It must
		// exceed weight, or the aircraft could reach rotation speed yet never leave the ground.
		SelfTest.Assert.True(rotationLift > weight,
			$"wing lift at rotation ({rotationLift:0} N) lifts the {weight:0} N airframe");

		// Landing rollout from 66 m/s with airbrake and wheel brakes must fit the runway with margin.
		speed = 66f;
		// Reuses the takeoff speed variable, reset to the landing touchdown speed.
		float rolledDistance = 0f;
		// Stops once speed falls to 0.5 m/s, a threshold the later assertion also uses.
		for (int step = 0; step < 1500 && speed > 0.5f; step++)
		{
			float dynamicPressure = 0.5f * density * speed * speed;
			float cl = Jet.LiftCoefficient(0f, 1f, profile);
			float normal = Mathf.Max(0f, weight - dynamicPressure * profile.WingArea * cl);
			// Gear, flaps and airbrake all count as extended during rollout.
			float dragCoefficient = Jet.DragCoefficient(cl, speed, 1f, 1f, 1f, profile);
			float drag = dynamicPressure * profile.WingArea * dragCoefficient;
			// Braking force is the smaller of the profile limit and 0.9 times the wheel load.
			// Brakes therefore bite harder as wing lift bleeds off with speed.
			float brake = Mathf.Min(profile.MaxWheelBrakeN, normal * 0.9f);
			float deceleration = -(drag + brake) / profile.Mass;
			// The clamp keeps a large final deceleration from pushing speed negative and reversing
			// the jet.
			speed = Mathf.Max(0f, speed + deceleration * dt);
			rolledDistance += speed * dt;
		}
		SelfTest.Assert.True(speed <= 0.5f, "jet comes to a full stop");
		SelfTest.Assert.True(rolledDistance < 420f,
			$"landing rollout ({rolledDistance:0} m) leaves generous landing margin on an 800 m runway");
	}

	static void AltitudeCeiling()
	{
		var profile = JetProfile.Falk39;
		float seaLevel = Jet.AirDensity(0f, profile.ServiceCeiling);
		float midAltitude = Jet.AirDensity(1200f, profile.ServiceCeiling);
		float ceiling = Jet.AirDensity(profile.ServiceCeiling, profile.ServiceCeiling);

		// 1.225 kg/m³ is the standard-atmosphere sea-level density.
		SelfTest.Assert.Near(1.225f, seaLevel, 0.01f, "sea level ISA density");
		SelfTest.Assert.True(midAltitude < seaLevel && midAltitude > 0.5f,
			"mid-altitude density thins smoothly");
		// At zero density the dynamic pressure used in every force calculation here is zero, so
		// lift and drag both vanish at the ceiling.
		SelfTest.Assert.Near(0f, ceiling, 0.001f, "density drops to zero at service ceiling");
	}

	static void AirfieldJetWrecks()
	{
		// Fixed seed and preset make the generated terrain, and so the airfield list, repeat
		// between runs.
		var field = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("continents"),
			true, true);
		IReadOnlyList<AirfieldSite> sites = AirfieldSites.Of(field);
		SelfTest.Assert.True(sites.Count >= 1, "continents world has airfields");
		AirfieldSite site = sites[0];

		var wrecks = new List<WreckPlacement>();
		// Searches a 400 m radius around the first airfield's centre and appends results into the
		// supplied list.
		WreckSites.AirfieldWrecksOf(field, (float)site.Centre.X, (float)site.Centre.Z,
			400f, wrecks);
		SelfTest.Assert.Equal(1, wrecks.Count, "airfield spawns one Falk 39 wreck on its apron");
		SelfTest.Assert.Equal("falk39", wrecks[0].SpecId, "airfield wreck is a falk39");
		SelfTest.Assert.True(WreckSites.IsAirfieldSite(wrecks[0].Id), "wreck id carries AirfieldTag");

		// A fresh list with identical inputs; the first placement must compare equal to the
		// earlier one.
		var wrecks2 = new List<WreckPlacement>();
		WreckSites.AirfieldWrecksOf(field, (float)site.Centre.X, (float)site.Centre.Z,
			400f, wrecks2);
		SelfTest.Assert.Equal(wrecks[0], wrecks2[0], "airfield jet wreck placement is deterministic");
	}

	static void JetFxPlumeVortexAndContrails()
	{
		// The argument is the afterburner fraction, so 0 means dry thrust.
		SelfTest.Assert.Near(0f, JetFx.PlumeLengthMetres(0f), 0.001f, "no afterburner plume when dry");
		SelfTest.Assert.True(JetFx.PlumeLengthMetres(1f) > 5f, "full afterburner extends a >5 m plume");
		SelfTest.Assert.True(JetFx.PlumeLengthMetres(1f) > JetFx.PlumeLengthMetres(0.4f),
			"plume grows with reheat");

		SelfTest.Assert.Near(0f, JetFx.VortexIntensity(1f, 160f, 3f), 0.001f,
			"no wingtip vortices in 1G cruise");
		// A large first argument at 40 m/s still gives no vortices, so the speed gate overrides
		// the other inputs.
		SelfTest.Assert.Near(0f, JetFx.VortexIntensity(6f, 40f, 16f), 0.001f,
			"no vortices below speed threshold");
		SelfTest.Assert.True(JetFx.VortexIntensity(5.5f, 165f, 10f) > 0.6f,
			"high-G turn triggers bright wingtip vortices");
		// A modest first argument with 20 as the third still triggers vortices, so that input
		// alone can drive them.
		SelfTest.Assert.True(JetFx.VortexIntensity(1.5f, 140f, 20f) > 0.5f,
			"high-AoA pull-up triggers wingtip vortices");

		// Same speed and engine state as the full-contrail case, but 300 instead of 850 for the
		// first argument, which must yield nothing.
		SelfTest.Assert.Near(0f, JetFx.ContrailIntensity(300f, 180f, true), 0.001f,
			"no contrails at low altitude");
		SelfTest.Assert.Near(0f, JetFx.ContrailIntensity(900f, 180f, false), 0.001f,
			"no contrails with engine off");
		SelfTest.Assert.True(JetFx.ContrailIntensity(850f, 180f, true) > 0.9f,
			"high-altitude cruise draws full contrails");
	}

	static void JetAudioSynthesizer()
	{
		// Takes the RMS of 4000 samples. The generator is seeded with 42, so any noise component
		// repeats between runs.
		float MeasureRms(float rpm, float throttle, float ab, float speed)
		{
			// State is passed by ref and carries from sample to sample; it starts at the same
			// values supplied to each call.
			var state = new global::Zalteno.Core.Vehicles.JetAudio.SynthState
			{
				Rpm = rpm,
				Throttle = throttle,
				Afterburner = ab,
				Speed = speed,
			};
			var rng = new Random(42);
			double sum = 0.0;
			const int count = 4000;
			for (int i = 0; i < count; i++)
			{
				float sample = global::Zalteno.Core.Vehicles.JetAudio.SynthesizeSample(
					rpm, throttle, ab, speed, ref state, rng);
				sum += sample * sample;
			}
			return (float)Math.Sqrt(sum / count);
		}

		float parked = MeasureRms(0f, 0f, 0f, 0f);
		float militaryCruise = MeasureRms(1f, 0.9f, 0f, 160f);
		float afterburner = MeasureRms(1f, 1f, 1f, 220f);

		SelfTest.Assert.Near(0f, parked, 0.001f, "parked engine-off synth is silent");
		SelfTest.Assert.True(militaryCruise > 0.08f,
			$"military cruise produces strong turbofan sound (RMS {militaryCruise:0.000})");
		// Afterburner RMS must exceed 1.4 times the military value, not merely be larger.
		SelfTest.Assert.True(afterburner > militaryCruise * 1.4f,
			$"afterburner significantly boosts acoustic energy ({afterburner:0.000} vs {militaryCruise:0.000})");
	}

	static void IlsApproachGuidance()
	{
		var site = new AirfieldSite(1, "F 1", "F 1 Test",
			new Vector3(0f, 20f, 0f), 0f, 520f, 28f, 1);
		// The aim point is offset toward negative Z from the runway centre, and the final approach
		// lies further along negative Z.
		float touchdownZ = -(site.HalfLength - 24f) + 60f;
		float finalDistance = 1560f;
		float onCourseZ = touchdownZ - finalDistance;
		// Field elevation 20 m plus 1560 × tan 3.5° ≈ 95.4 m, about 115.4 m, puts the aircraft
		// exactly on the glidepath.
		float onGlideslopeAltitude = 20f + finalDistance * Mathf.Tan(Mathf.DegToRad(3.5f));

		VehicleMetersView.IlsGuidance onGlide =
			VehicleMetersView.ComputeIlsApproach(
				new Vector3(0f, onGlideslopeAltitude, onCourseZ), site);
		SelfTest.Assert.True(onGlide.InApproachEnvelope,
			"1.5 km final is inside the ILS envelope");
		SelfTest.Assert.Near(0f, onGlide.LocalizerNorm, 0.01f,
			"centred aircraft has zero localizer deviation");
		SelfTest.Assert.Near(0f, onGlide.GlideslopeNorm, 0.01f,
			"on-glideslope aircraft has zero glideslope deviation");

		// The +X offset counts as left of centreline here, and the extra 25 m puts the aircraft
		// above the glidepath.
		VehicleMetersView.IlsGuidance offLeft =
			VehicleMetersView.ComputeIlsApproach(
				new Vector3(100f, onGlideslopeAltitude + 25f, onCourseZ), site);
		SelfTest.Assert.True(offLeft.LocalizerNorm > 0.3f,
			$"left of centreline cues fly right ({offLeft.LocalizerNorm:0.00})");
		SelfTest.Assert.True(offLeft.GlideslopeNorm < -0.3f,
			$"above glidepath cues descend ({offLeft.GlideslopeNorm:0.00})");
	}

	static void AutoLandingGear()
	{
		// Right after liftoff, low and slow: gear must stay down.
		var (liftoffGearDown, _) = Jet.AutoGearDecision(true, true, 6f, 72f, 8f);
		SelfTest.Assert.True(liftoffGearDown,
			"gear stays down right after liftoff below 16 m AGL");

		// Clean climb-out: gear retracts and auto-gear stays armed.
		var (climbGearDown, climbLatched) = Jet.AutoGearDecision(true, true, 22f, 88f, 12f);
		SelfTest.Assert.False(climbGearDown,
			"gear auto-retracts once cleanly airborne");
		SelfTest.Assert.True(climbLatched,
			"auto-gear stays armed after auto-retract");

		// Cruise well away from the ground: gear stays up.
		var (cruiseGearDown, _) = Jet.AutoGearDecision(false, true, 180f, 170f, 0f);
		SelfTest.Assert.False(cruiseGearDown,
			"gear stays up in cruise");

		// Low, sinking approach: auto-extend.
		var (approachGearDown, _) = Jet.AutoGearDecision(false, true, 26f, 95f, -4f);
		SelfTest.Assert.True(approachGearDown,
			"gear auto-extends on low approach below 32 m AGL");

		// Safety net: below the floor the gear comes down and the latch re-arms.
		var (safetyGearDown, safetyLatched) = Jet.AutoGearDecision(false, false, 10f, 85f, -2f);
		SelfTest.Assert.True(safetyGearDown,
			"safety auto-extends gear below 14 m AGL");
		SelfTest.Assert.True(safetyLatched,
			"safety extend re-arms auto-gear");
	}
}
