/*
 * Runs a one-shot self-test when the --vitalcheck flag is on the command line, covering the
 * player's vitals, the locomotion speed tiers, drowning, underwater audio muffling and the
 * vital-bar HUD. TryRun decides whether the check was asked for and turns Run's verdict into an
 * exit code: 0 when everything passed, 1 otherwise. Run builds fresh PlayerVitals,
 * PlayerController and VitalBarsView nodes outside any scene tree and calls their lifecycle
 * methods by hand. Each expectation goes through a local Pass helper that prints one line and
 * tallies it. The steps build on each other, so each stamina and sanity check starts from the
 * value the step before it left.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Combat;

namespace Zalteno.Core.Debug.Checks;

public static class VitalChecks
{
    /// <summary>
    /// Returns false when the flag is absent, so the caller can go on with a normal start; exitCode
    /// only matters when it returns true.
    /// </summary>
    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;

        // Godot splits the command line: GetCmdlineArgs holds the engine's arguments and
        // GetCmdlineUserArgs holds those after a lone "--". Both are copied into one array so the
        // flag is found on either side.
        var args = OS.GetCmdlineArgs();
        var userArgs = OS.GetCmdlineUserArgs();
        var merged = new string[args.Length + userArgs.Length];
        int index = 0;
        foreach (var arg in args)
        {
            merged[index++] = arg;
        }

        foreach (var arg in userArgs)
        {
            merged[index++] = arg;
        }

        // The match is exact and case-sensitive, so a form such as --vitalcheck=1 is not
        // recognised.
        bool isRequested = System.Linq.Enumerable.Contains(merged, "--vitalcheck");

        if (!isRequested) return false;

        exitCode = Run() ? 0 : 1;
        return true;
    }

    /// <summary>
    /// Returns true only when every check passed. It never stops early, so a failure is reported
    /// alongside all the results that follow it.
    /// </summary>
    public static bool Run()
    {
        int passed = 0, failed = 0;
        // A local function that closes over the two counters. Successes go to GD.Print and
        // failures to GD.PrintErr, so failures land on stderr.
        void Pass(string what, bool ok)
        {
            if (ok) { passed++; GD.Print("CHECK ok    " + what); }
            else { failed++; GD.PrintErr("CHECK FAIL  " + what); }
        }

        // 1. Vitals initialisation
        var vitals = new PlayerVitals();
        // The node is never added to a tree, so _Ready is called by hand to set the starting
        // values.
        vitals._Ready();
        Pass("default health is 100", Mathf.IsEqualApprox(vitals.CurrentHealth, 100f));
        Pass("default stamina is 100", Mathf.IsEqualApprox(vitals.CurrentStamina, 100f));
        Pass("default sanity is 100", Mathf.IsEqualApprox(vitals.CurrentSanity, 100f));
        Pass("can sprint initially", vitals.CanSprint);
        Pass("can jog initially", vitals.CanJog);

        // 2. Damage and Healing
        vitals.TakeDamage(35f);
        // Trace: 100 - 35 = 65, then +20 = 85, then +50 would make 135 and is expected to stop at
        // 100.
        Pass("damage reduces current health", Mathf.IsEqualApprox(vitals.CurrentHealth, 65f));
        
        vitals.Heal(20f);
        Pass("heal restores current health", Mathf.IsEqualApprox(vitals.CurrentHealth, 85f));
        
        vitals.Heal(50f);
        Pass("healing is clamped to max health", Mathf.IsEqualApprox(vitals.CurrentHealth, 100f));

        Pass("jogging uses very very little stamina", Mathf.IsEqualApprox(vitals.JogStaminaDrain, 0.5f));
        Pass("walking regenerates stamina at 50% ratio", Mathf.IsEqualApprox(vitals.WalkStaminaRegenRatio, 0.5f));

        // 3. Stamina thresholds (new three-tier system)
        vitals.ConsumeStamina(80f);
        // Stamina trace through this section: 100 - 80 = 20, -12 = 8, -6 = 2, and -10 is expected
        // to floor at 0. Restores of +3, +5 and +12 then bring it to 3, 8 and 20.
        Pass("stamina consumption reduces stamina", Mathf.IsEqualApprox(vitals.CurrentStamina, 20f));
        Pass("can still sprint with 20 stamina", vitals.CanSprint);
        Pass("can jog with 20 stamina", vitals.CanJog);

        // Below sprint threshold (10%) → jog only
        vitals.ConsumeStamina(12f);
        Pass("stamina reduced to 8 (below 10%)", Mathf.IsEqualApprox(vitals.CurrentStamina, 8f));
        // Each threshold check after a drain follows one short physics tick. The expected
        // CanSprint and CanJog values are therefore those after a tick, not straight after
        // ConsumeStamina.
        vitals._PhysicsProcess(0.016);
        Pass("below 10% energy cannot run", !vitals.CanSprint);
        Pass("below 10% energy can still jog", vitals.CanJog);

        // Below jog threshold (2%) → walk only
        vitals.ConsumeStamina(6f);
        Pass("stamina at 2% threshold", Mathf.IsEqualApprox(vitals.CurrentStamina, 2f));
        vitals._PhysicsProcess(0.016);
        Pass("at 2% energy cannot jog (walk only)", !vitals.CanJog);
        Pass("at 2% energy cannot run", !vitals.CanSprint);

        // Force fully depleted
        vitals.ConsumeStamina(10f);
        Pass("stamina clamped to 0 on over-drain", Mathf.IsEqualApprox(vitals.CurrentStamina, 0f));
        vitals._PhysicsProcess(0.016);
        Pass("at 0 stamina cannot jog", !vitals.CanJog);
        Pass("at 0 stamina cannot sprint", !vitals.CanSprint);

        // Recovery below jog threshold → still cannot jog
        vitals.RestoreStamina(3f);
        vitals._PhysicsProcess(0.016);
        Pass("still cannot jog during early recovery (< 5%)", !vitals.CanJog);

        // Recovery past jog threshold but below sprint
        vitals.RestoreStamina(5f);
        vitals._PhysicsProcess(0.016);
        // At 8 stamina jogging is expected to return while sprinting is still refused. At 20
        // sprinting is expected again, the same value at which the earlier check found sprint
        // still allowed.
        Pass("can jog once stamina recovers past jog threshold", vitals.CanJog);
        Pass("still cannot sprint during recovery under sprint threshold", !vitals.CanSprint);

        // Recovery past sprint threshold
        vitals.RestoreStamina(12f);
        vitals._PhysicsProcess(0.016);
        Pass("can sprint once stamina recovers past sprint threshold", vitals.CanSprint);

        // 4. Sanity alterations
        vitals.AdjustSanity(-40f);
        // Sanity trace: 100 - 40 = 60, then +25 = 85.
        Pass("sanity drops on negative adjustment", Mathf.IsEqualApprox(vitals.CurrentSanity, 60f));
        
        vitals.AdjustSanity(25f);
        Pass("sanity recovers on positive adjustment", Mathf.IsEqualApprox(vitals.CurrentSanity, 85f));

        // 5. HUD Binder clean instantiation
        var binder = new VitalBarsView();
        Pass("VitalBarsView creates cleanly", binder != null);
        // This view instance is reused later for the air-bar checks, rebound to a different vitals
        // node.
        binder.Vitals = vitals;
        Pass("view binds to vitals successfully", binder.Vitals == vitals);

        // 6. Testing default Locomotion speeds
        var controller = new PlayerController();
        // The node is named before it is parented. The tired-speed checks below change only this
        // node and expect the controller's speed and walking flags to follow, so the controller
        // has to read these vitals as its child.
        var fakeVitals = new PlayerVitals { Name = "Vitals" };
        controller.AddChild(fakeVitals);
        fakeVitals._Ready();

        // By default, movement physics should use RunSpeed (meaning jogging)
        float testSpeed = controller.ResolveTargetSpeed(Vector3.Forward);
        Pass("default movement speed is RunSpeed (jogging)", Mathf.IsEqualApprox(testSpeed, controller.RunSpeed));
        Pass("player is jogging when moving normally", controller.IsJogging);
        Pass("player is not walking when jogging", !controller.IsWalking);

        // Tiredness tests (at 2% = Walk speed)
        fakeVitals.SetValues(100f, 50f, 100f, -1f);
        // The second argument to SetValues is the stamina the drain check starts from, 50.
        // Velocity is set to RunSpeed so the one-second tick is charged at the jog rate, giving 50
        // - 0.5 = 49.5 within 0.05.
        controller.Velocity = new Vector3(0f, 0f, controller.RunSpeed);
        
        // Simulate 1 second of physics at full jog speed
        fakeVitals._PhysicsProcess(1.0);
        Pass("1s of jogging drains very little stamina (0.5)", Mathf.IsEqualApprox(fakeVitals.CurrentStamina, 50f - fakeVitals.JogStaminaDrain, 0.05f));

        // With stamina at 2, the controller is expected to fall back to WalkSpeed.
        fakeVitals.SetValues(100f, 2f, 100f, -1f);
        float tiredSpeed = controller.ResolveTargetSpeed(Vector3.Forward);
        Pass("at 2% energy speed drops to WalkSpeed", Mathf.IsEqualApprox(tiredSpeed, controller.WalkSpeed));
        Pass("at 2% energy IsWalking is true", controller.IsWalking);
        Pass("at 2% energy IsJogging is false", !controller.IsJogging);

        // Walk speed regen check (+50%)
        controller.Velocity = new Vector3(0f, 0f, controller.WalkSpeed);
        // A tick just longer than StaminaRegenDelay is spent first, so the measured second below
        // starts with regeneration already allowed. Stamina is then reset to 10 so the earlier
        // tick doesn't count.
        fakeVitals._PhysicsProcess(fakeVitals.StaminaRegenDelay + 0.01);

        fakeVitals.CurrentStamina = 10f;
        fakeVitals._PhysicsProcess(1.0);
        // Walking regeneration is the full rate scaled by WalkStaminaRegenRatio, which was checked
        // to be 0.5. One second from 10 therefore adds half of StaminaRegenRate.
        float expectedWalkRegen = 10f + (fakeVitals.StaminaRegenRate * fakeVitals.WalkStaminaRegenRatio * 1.0f);
        Pass("walking regenerates stamina at 50% rate", Mathf.IsEqualApprox(fakeVitals.CurrentStamina, expectedWalkRegen, 0.05f));

        // Idle speed regen check (+100%)
        controller.ResolveTargetSpeed(Vector3.Zero);
        controller.Velocity = Vector3.Zero;
        fakeVitals.CurrentStamina = 10f;
        fakeVitals._PhysicsProcess(1.0);
        float expectedIdleRegen = 10f + (fakeVitals.StaminaRegenRate * 1.0f);
        Pass("standing still regenerates stamina at 100% rate", Mathf.IsEqualApprox(fakeVitals.CurrentStamina, expectedIdleRegen, 0.05f));

        // 7. Drowning
        var drownVitals = new PlayerVitals();
        drownVitals._Ready();
        Pass("default air is 100", Mathf.IsEqualApprox(drownVitals.CurrentAir, 100f));
        Pass("not submerged by default", !drownVitals.IsSubmerged);
        Pass("not drowning by default", !drownVitals.IsDrowning);

        // Submerging drains the air tank
        drownVitals.IsSubmerged = true;
        // After one second submerged, the tank should hold 100 - AirDrainRate, within 0.1.
        drownVitals._PhysicsProcess(1.0);
        float drained = 100f - drownVitals.AirDrainRate * 1f;
        Pass("submersion drains air over time", Mathf.IsEqualApprox(drownVitals.CurrentAir, drained, 0.1f));

        // An empty tank, still under water, is drowning, and it signals once
        drownVitals.CurrentAir = 2f;
        drownVitals.CurrentHealth = 100f;
        bool airDepletedEmitted = false;
        // The handler is subscribed before the tick so the emission during it is caught. With only
        // 2 air left, one second of draining is expected to empty the tank.
        drownVitals.AirDepleted += () => airDepletedEmitted = true;
        drownVitals._PhysicsProcess(1.0);
        Pass("air depleted signal emitted", airDepletedEmitted);
        Pass("is drowning when air is 0 and submerged", drownVitals.IsDrowning);
        // Health was reset to 100, so any value below it after a further submerged second shows
        // drowning damage.
        drownVitals._PhysicsProcess(1.0);
        Pass("drowning inflicts health damage", drownVitals.CurrentHealth < 100f);

        // Surfacing stops the drowning and refills the tank
        drownVitals.IsSubmerged = false;
        drownVitals._PhysicsProcess(1.0);
        Pass("surfacing stops drowning", !drownVitals.IsDrowning);
        Pass("surfacing regenerates air", drownVitals.CurrentAir > 0f);

        // The tank tops out at its maximum, it cannot hold more air than it was given
        drownVitals.CurrentAir = 99f;
        // Starting from 99, one second of surface regeneration is expected to land exactly on
        // MaxAir, which requires the gain to be clamped.
        drownVitals._PhysicsProcess(1.0);
        Pass("air clamps at max capacity", Mathf.IsEqualApprox(drownVitals.CurrentAir, drownVitals.MaxAir));

        // 7b. Audio muffling
        AudioBuses.SetUnderwaterMuffled(true);
        Pass("audio muffled when underwater", AudioBuses.IsMuffled);
        AudioBuses.SetUnderwaterMuffled(false);
        Pass("audio open when out of water", !AudioBuses.IsMuffled);

        // 8. The air bar appears only while it is in use
        var airBinder = binder;
        // The same view object as before, now pointed at the drowning vitals.
        airBinder.Vitals = drownVitals;

        drownVitals.IsSubmerged = false;
        drownVitals.CurrentAir = 100f;
        airBinder._Process(0.016);
        // Baseline row width with a full tank and no submersion; _Process is called by hand so the
        // bars are laid out.
        float dryWidth = airBinder.CurrentRowWidth;

        drownVitals.IsSubmerged = true;
        airBinder._Process(0.016);
        float submergedWidth = airBinder.CurrentRowWidth;
        Pass("vital bar row widens when air bar appears", submergedWidth > dryWidth);

        // Resurfacing shrinks the row back to what it was
        drownVitals.IsSubmerged = false;
        drownVitals.CurrentAir = 100f;
        airBinder._Process(0.016);
        // The width must return exactly to the baseline once dry with a full tank.
        Pass("vital bar row restores width when dry", Mathf.IsEqualApprox(airBinder.CurrentRowWidth, dryWidth));

        // fakeVitals is a child of controller and is freed along with it. QueueFree defers
        // deletion until the end of the frame.
        drownVitals.QueueFree();
        airBinder.QueueFree();
        controller.QueueFree();

        GD.Print($"VitalChecks complete: {passed} passed, {failed} failed.");
        // The tally of failures, not the last check, decides the result; TryRun turns false into
        // exit code 1.
        return failed == 0;
    }
}
