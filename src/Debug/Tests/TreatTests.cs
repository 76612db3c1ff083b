using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Treating another player: what counts as medicine, and who counts as the patient.
/// Pure logic and the real <see cref="PlayerVitals"/> — no world needed.
/// </summary>
public static class TreatTests
{
    /// <summary>
    /// Registers the four treat checks; each runs on its own, with no world loaded.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("medicine is a medical item that is neither food nor drink",
            WhatIsMedicine);
        suite.Test("the patient is the one in reach nearest the line of sight",
            PicksPatient);
        suite.Test("treating a bleeding patient stops the bleed and heals; food is refused",
            TreatsPatient);
        suite.Test("treating someone takes the item's hold time; letting go or losing them calls it off",
            HoldsToTreat);
    }

    private static void WhatIsMedicine()
    {
        SelfTest.Assert.True(PlayerVitals.IsMedicine(ItemDatabase.Get("bandage")), "a bandage");
        SelfTest.Assert.True(PlayerVitals.IsMedicine(ItemDatabase.Get("herbal_poultice")), "a poultice");
        SelfTest.Assert.True(PlayerVitals.IsMedicine(ItemDatabase.Get("painkillers")), "painkillers");
        SelfTest.Assert.False(PlayerVitals.IsMedicine(ItemDatabase.Get("herbal_tea")), "tea is drunk, not put on someone");
        // An id the item database does not know must still give false rather than count as
        // medicine.
        SelfTest.Assert.False(PlayerVitals.IsMedicine(ItemDatabase.Get("does_not_exist")), "an unknown item");
    }

    private static void PicksPatient()
    {
        var eye = Vector3.Zero;
        var head = new Vector3(0, 1.6f, 0);
        // The look direction dips 0.2 down and is passed unnormalised, as a camera could hand it
        // over.
        var forward = new Vector3(0, -0.2f, -1);
        // Zero stands for "nobody picked": every miss below expects this id back.
        long self = 0;

        // Someone 1.5 m ahead is the one.
        SelfTest.Assert.Equal(7, PlayerController.PickPatient(head, forward, eye,
            new[] { (7L, new Vector3(0, 0, -1.5f)) }), "someone 1.5 m ahead is picked");

        // Too far away.
        SelfTest.Assert.Equal(self, PlayerController.PickPatient(head, forward, eye,
            new[] { (7L, new Vector3(0, 0, -4.0f)) }), "someone 4 m ahead is out of reach");

        // Right in reach but behind.
        SelfTest.Assert.Equal(self, PlayerController.PickPatient(head, forward, eye,
            new[] { (7L, new Vector3(0, 0, 1.5f)) }), "someone behind is not looked at");

        // Right in reach but off to the side, off the line of sight.
        SelfTest.Assert.Equal(self, PlayerController.PickPatient(head, forward, eye,
            new[] { (7L, new Vector3(1.8f, 0, -1.0f)) }), "someone beside, off the line of sight, is not either");

        // Two in reach — the one dead ahead wins over the one off to the side.
        var pair = new[] { (7L, new Vector3(0.6f, 0, -1.5f)), (-3L, new Vector3(0.05f, 0, -2.0f)) };
        // The bot at -2.0 is farther than the player at -1.5 but only 0.05 off the line versus
        // 0.6, so nearness to the crosshair decides, not distance. Negative ids stand for bots.
        SelfTest.Assert.Equal(-3, PlayerController.PickPatient(head, forward, eye, pair),
            "of two in reach, the one nearer the crosshair (a bot here)");
    }

    private static void TreatsPatient()
    {
        // The server side, without a peer: hurt → treat the bleed → it heals.
        var v = SelfTest.AutoFree(new PlayerVitals());
        // The later checks compare against these starting values, so change them together.
        v.CurrentHealth = 40f;
        v.CurrentBleeding = 60f;

        var bandage = ItemDatabase.Get("bandage");
        SelfTest.Assert.True(v.CanConsume(bandage), "a bleeding patient needs a bandage");
        SelfTest.Assert.True(v.WouldTreat(bandage), "and it trains First Aid");
        SelfTest.Assert.True(v.ServerTreat(bandage), "treated");
        SelfTest.Assert.True(v.CurrentBleeding <= 0f, $"the bleed stopped ({v.CurrentBleeding})");
        SelfTest.Assert.True(v.CurrentHealth > 40f, $"and some health came back ({v.CurrentHealth})");

        // And not for food — tea cannot be put on someone.
        SelfTest.Assert.False(v.ServerTreat(ItemDatabase.Get("herbal_tea")), "tea is not put on someone else");
    }

    private static void HoldsToTreat()
    {
        // Applying takes the item's hold time, and letting go — or losing the patient —
        // calls it off. Exercised by driving the step directly.
        var hold = ItemDatabase.Get("bandage").TreatSeconds;
        SelfTest.Assert.True(hold > 1f, $"a bandage takes a moment ({hold} s)");
        SelfTest.Assert.True(ItemDatabase.Get("painkillers").TreatSeconds < hold,
            "painkillers are quicker than a dressing");

        const float dt = 0.1f;

        // Held, with a patient, it comes to done.
        var p = 0f;
        PlayerController.TreatStep step;
        var n = 0;
        // The cap of 1000 steps (100 s at 0.1 s) ends the loop if StepTreat never leaves Hold,
        // letting the assert below report it.
        do { step = PlayerController.StepTreat(ref p, dt, hold, buttonHeld: true, sameInView: true); n++; }
        while (step == PlayerController.TreatStep.Hold && n < 1000);
        SelfTest.Assert.Equal(PlayerController.TreatStep.Done, step, "held long enough, it is done");
        // One step of slack plus 0.01 s for float rounding: a 3 s hold should finish in 30 steps,
        // anywhere within ±0.11 s.
        SelfTest.Assert.True(Mathf.Abs(n * dt - hold) < dt + 0.01f, $"after the item's time ({n * dt:0.0} s, wants {hold})");

        // Letting go just before the end resets the hold entirely.
        p = hold * 0.9f;
        SelfTest.Assert.Equal(PlayerController.TreatStep.Cancel,
            PlayerController.StepTreat(ref p, dt, hold, buttonHeld: false, sameInView: true), "letting go just before the end calls it off");
        // A cancel writes back through the ref, so a later hold starts from zero, not from 90%.
        SelfTest.Assert.Equal(0f, p, "and the hold starts over");

        // Losing the patient calls it off too.
        p = hold * 0.5f;
        // "heard" false is the patient leaving view or reach; this cancels even while the item is
        // still held.
        SelfTest.Assert.Equal(PlayerController.TreatStep.Cancel,
            PlayerController.StepTreat(ref p, dt, hold, buttonHeld: true, sameInView: false), "the patient leaving view or reach calls it off");
    }
}
