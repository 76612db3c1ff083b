/*
 * Runs an in-process check of the player vitals and movement-availability rules when the
 * `--vitalcheck` flag is present, and reports the outcome as a process exit code. `Run` drives one
 * `PlayerVitals` through a scripted series of damage, heal, stamina and sanity changes, asserting
 * the expected value after each step. It then binds that vitals object to a `VitalBarsView`, and
 * pairs a second vitals node with a `PlayerController` to check speed selection and stamina drain
 * and regeneration together. Each assertion goes through `Check`, which adds to one shared `Tally`
 * passed by reference.
 */
using Godot;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.Client.Vitals;

namespace Zalteno.Core.Debug;

/// <summary>Availability + balance invariants, plus a cockpit-contract playtest.
/// Run with `godot --headless --vitalcheck`.
///
/// ROLE OWNERSHIP: vitals are OWNED by `PlayerVitals` (Core/Actor) but
/// VISUALIZED by `VitalBarsView` (Core/Client/Vitals) — Client renders, never
/// owns. This check asserts that the two are decoupled: the view is built
/// without any scene wiring, then bound explicitly with `VitalBarsView.Vitals =`.</summary>
public static class VitalChecks
{
    /// <summary>
    /// Returns false when the flag is absent, so the caller carries on with normal startup. When
    /// the flag is present it returns true, with exit code 0 if every check passed and 1 otherwise.
    /// </summary>
    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;
        // Engine arguments and user arguments (those after `--`) are merged, so the flag is found
        // on either side of the separator.
        if (!System.Linq.Enumerable.Contains([.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()], "--vitalcheck"))
        {
            return false;
        }
        exitCode = Run() ? 0 : 1;
        return true;
    }

    public static bool Run()
    {
        // `Tally` is a struct, so every `Check` call must pass it by `ref`; a by-value copy would
        // drop the counts.
        var run = new Tally();

        // --- Initial state checks ---
        var vitals = new PlayerVitals();
        // The node is never added to a scene tree, so the engine will not call `_Ready`; it is
        // invoked by hand to set the starting values.
        vitals._Ready();
        Check("default health is 100", Mathf.IsEqualApprox(vitals.CurrentHealth, 100.0f), ref run);
        Check("default stamina is 100", Mathf.IsEqualApprox(vitals.CurrentStamina, 100.0f), ref run);
        Check("default sanity is 100", Mathf.IsEqualApprox(vitals.CurrentSanity, 100.0f), ref run);
        Check("can sprint initially", vitals.CanSprint, ref run);
        Check("can jog initially", vitals.CanJog, ref run);

        // --- Damage/Heal checks ---
        vitals.TakeDamage(35.0f);
        // Values are traced from 100 health: 100 − 35 = 65, then 65 + 20 = 85, then 85 + 50 = 135,
        // which is clamped to 100.
        Check("damage reduces current health", Mathf.IsEqualApprox(vitals.CurrentHealth, 65.0f), ref run);
        vitals.Heal(20.0f);
        Check("heal restores current health", Mathf.IsEqualApprox(vitals.CurrentHealth, 85.0f), ref run);
        vitals.Heal(50.0f);
        Check("healing is clamped to max health", Mathf.IsEqualApprox(vitals.CurrentHealth, 100.0f), ref run);

        // --- Jogging / Walking / Stamina Regeneration checks ---
        Check("jogging uses very very little stamina", Mathf.IsEqualApprox(vitals.JogStaminaDrain, 1.0f), ref run);
        Check("walking regenerates stamina at 50% ratio", Mathf.IsEqualApprox(vitals.WalkStaminaRegenRatio, 0.5f), ref run);

        // --- Sprint gating checks (boundary-sensitive at the 10% floor) ---
        vitals.ConsumeStamina(80.0f);
        // Stamina is traced from 100: 100 − 80 = 20, then 20 − 12 = 8, then 8 − 6 = 2, then 2 − 10
        // = −8, which is clamped to 0.
        Check("stamina consumption reduces stamina", Mathf.IsEqualApprox(vitals.CurrentStamina, 20.0f), ref run);
        Check("can still sprint with 20 stamina", vitals.CanSprint, ref run);
        Check("can jog with 20 stamina", vitals.CanJog, ref run);

        vitals.ConsumeStamina(12.0f);
        Check("stamina reduced to 8 (below 10%)", Mathf.IsEqualApprox(vitals.CurrentStamina, 8.0f), ref run);
        // Each gating check reads `CanSprint` or `CanJog` only after a physics tick, so the checks
        // expect the flags to be refreshed during that tick.
        vitals._PhysicsProcess(0.016); // trigger pause check
        Check("below 10% energy cannot run", !vitals.CanSprint, ref run);
        Check("below 10% energy can still jog", vitals.CanJog, ref run);

        vitals.ConsumeStamina(6.0f);
        Check("stamina at 2% threshold", Mathf.IsEqualApprox(vitals.CurrentStamina, 2.0f), ref run);
        vitals._PhysicsProcess(0.016);
        Check("at 2% energy cannot jog (walk only)", !vitals.CanJog, ref run);
        Check("at 2% energy cannot run", !vitals.CanSprint, ref run);

        vitals.ConsumeStamina(10.0f);
        Check("stamina clamped to 0 on over-drain", Mathf.IsEqualApprox(vitals.CurrentStamina, 0.0f), ref run);
        vitals._PhysicsProcess(0.016);
        Check("at 0 stamina cannot jog", !vitals.CanJog, ref run);
        Check("at 0 stamina cannot sprint", !vitals.CanSprint, ref run);

        // Recovery goes 0 → 3 → 8 → 20. Together with the drain steps, this means the jog gate
        // must reopen above 3 and by 8. The sprint gate must stay shut at 8 and open by 20.
        vitals.RestoreStamina(3.0f);
        vitals._PhysicsProcess(0.016);
        Check("still cannot jog during early recovery (< 5%)", !vitals.CanJog, ref run);

        vitals.RestoreStamina(5.0f);
        vitals._PhysicsProcess(0.016);
        Check("can jog once stamina recovers past jog threshold", vitals.CanJog, ref run);
        Check("still cannot sprint during recovery under sprint threshold", !vitals.CanSprint, ref run);

        vitals.RestoreStamina(12.0f);
        vitals._PhysicsProcess(0.016);
        Check("can sprint once stamina recovers past sprint threshold", vitals.CanSprint, ref run);

        // --- Sanity checks ---
        vitals.AdjustSanity(-40.0f);
        // Sanity starts at 100: 100 − 40 = 60, then 60 + 25 = 85.
        Check("sanity drops on negative adjustment", Mathf.IsEqualApprox(vitals.CurrentSanity, 60.0f), ref run);
        vitals.AdjustSanity(25.0f);
        Check("sanity recovers on positive adjustment", Mathf.IsEqualApprox(vitals.CurrentSanity, 85.0f), ref run);

        // --- Vitals HUD View check ---
        var view = new VitalBarsView();
        Check("VitalBarsView creates cleanly", view != null, ref run);
        view.Vitals = vitals;
        Check("view binds to vitals successfully", view.Vitals == vitals, ref run);

        // --- Shared Availability Playtest Contract ---
        var controller = new PlayerController();
        // From here, the speed and stamina checks expect the controller's decisions to follow this
        // child node's values. For example, `SetValues` with 2 stamina is expected to force walk
        // speed.
        var controllerVitals = new PlayerVitals { Name = "Vitals" };
        controller.AddChild(controllerVitals);
        controllerVitals._Ready();

        // 1. Normal Play: Jogging consumes very very little stamina and keeps running speed.
        float normalSpeed = controller.ResolveTargetSpeed(Vector3.Forward);
        Check("default movement speed is RunSpeed (jogging)", Mathf.IsEqualApprox(normalSpeed, controller.RunSpeed), ref run);
        Check("player is jogging when moving normally", controller.IsJogging, ref run);
        Check("player is not walking when jogging", !controller.IsWalking, ref run);

        controllerVitals.SetValues(100.0f, 50.0f, 100.0f);
        // The velocity is set to `RunSpeed` so the next vitals tick sees a jogging controller.
        // From 50 stamina, one second should leave 50 − `JogStaminaDrain`, which is 49, within
        // 0.05.
        controller.Velocity = new Vector3(0.0f, 0.0f, controller.RunSpeed);
        controllerVitals._PhysicsProcess(1.0); // 1 second of jogging
        Check("1s of jogging drains very little stamina (1.0)", Mathf.IsEqualApprox(controllerVitals.CurrentStamina, 50.0f - controllerVitals.JogStaminaDrain, 0.05f), ref run);

        // 2. Near-Exhaustion (2% threshold): Walk speed is enforced.
        controllerVitals.SetValues(100.0f, 2.0f, 100.0f);
        float exhaustedSpeed = controller.ResolveTargetSpeed(Vector3.Forward);
        Check("at 2% energy speed drops to WalkSpeed", Mathf.IsEqualApprox(exhaustedSpeed, controller.WalkSpeed), ref run);
        Check("at 2% energy IsWalking is true", controller.IsWalking, ref run);
        Check("at 2% energy IsJogging is false", !controller.IsJogging, ref run);

        controller.Velocity = new Vector3(0.0f, 0.0f, controller.WalkSpeed);
        // The first tick runs just past `StaminaRegenDelay` so the delay has elapsed. Stamina is
        // then reset to 10 so only the next one-second tick is measured, expecting 10 + rate ×
        // 0.5.
        controllerVitals._PhysicsProcess(controllerVitals.StaminaRegenDelay + 0.01);
        controllerVitals.CurrentStamina = 10.0f;
        controllerVitals._PhysicsProcess(1.0);
        float expectedWalkStamina = 10.0f + controllerVitals.StaminaRegenRate * controllerVitals.WalkStaminaRegenRatio * 1.0f;
        Check("walking regenerates stamina at 50% rate", Mathf.IsEqualApprox(controllerVitals.CurrentStamina, expectedWalkStamina, 0.05f), ref run);

        // 3. Idle resting: Standing still yields 100% RUNNING/JOGGING restoration rate.
        controller.ResolveTargetSpeed(Vector3.Zero);
        controller.Velocity = Vector3.Zero;
        controllerVitals.CurrentStamina = 10.0f;
        controllerVitals._PhysicsProcess(1.0);
        float expectedRestAndFullStamina = 10.0f + controllerVitals.StaminaRegenRate * 1.0f;
        Check("standing still regenerates stamina at 100% rate", Mathf.IsEqualApprox(controllerVitals.CurrentStamina, expectedRestAndFullStamina, 0.05f), ref run);

        // Freeing the controller also frees its child vitals node.
        controller.QueueFree();
        GD.Print($"VitalChecks complete: {run.passed} passed, {run.failed} failed.");
        return run.failed == 0;
    }

    /// <summary>
    /// These are plain counters; `Run` reports success only when `failed` is still zero at the end.
    /// </summary>
    private struct Tally { public int passed; public int failed; }

    private static void Check(string what, bool ok, ref Tally r)
    {
        // Passes are printed to standard output and failures to the error stream, each line
        // prefixed so the two are easy to find in logs.
        if (ok) { r.passed++; GD.Print("CHECK ok    " + what); }
        else { r.failed++; GD.PrintErr("CHECK FAIL  " + what); }
    }
}
