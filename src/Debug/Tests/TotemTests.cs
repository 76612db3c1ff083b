using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Items;
using Zalteno.Core.World.Claims;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Self-tests for the Land Totem and Battery features: claim radius
/// enforcement, placement-overlap denial, owner-only dismantling, sequential
/// battery drain, activation/deactivation, and JSON save/load + position
/// rebinding.
/// </summary>
public static class TotemTests
{
    /// <summary>
    /// Adds each test under a descriptive name; the delegates run only when the suite executes
    /// them.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("The Land Totem and Battery have valid build/craft definitions and charge tracking", TotemAndBatteryItems);
        suite.Test("A powered Land Totem protects its 30 m radius against outsiders while allowing owner and permitted players", AccessRulesAndRadius);
        suite.Test("An outsider cannot place a Land Totem whose 30 m radius overlaps a powered claim", OverlapPrevention);
        suite.Test("Each player may place at most one Land Totem per continent island", OneTotemPerContinentIslandPerPlayer);
        suite.Test("Only the owner can dismantle a powered Land Totem; unpowered totems are open to anyone", OwnerOnlyDismantle);
        suite.Test("Two batteries drain sequentially over 7 real days each in closed form and deactivate the ward when empty", BatteryClosedFormDrain);
        suite.Test("Claims and battery charges survive a ClaimStore save and reload and rebind by position", StoreRoundTripAndPositionMatch);
    }

    /// <summary>
    /// A claim centered at <paramref name="pos"/> with a 30 m radius and a
    /// full battery in slot 0.
    /// </summary>
    static ClaimRecord PoweredClaim(int pieceId, Vector3 pos, string ownerId, string ownerName, double nowUtc)
    {
        // Only slot 0 gets a full cell, so the claim is powered for one cell's lifetime (7 days,
        // per the drain test). That is why later tests step 8 days ahead to see it unpowered.
        var claim = new ClaimRecord
        {
            PieceId = pieceId,
            Position = pos,
            Radius = 30f,
            OwnerId = ownerId,
            OwnerName = ownerName,
            LastPowerUtc = nowUtc,
        };
        claim.Batteries[0] = 1f;
        return claim;
    }

    /// <summary>
    /// Checks data definitions rather than behaviour. Has is asserted before each Get so a missing
    /// id is reported by name.
    /// </summary>
    static void TotemAndBatteryItems()
    {
        Assert.True(ItemDatabase.Has("land_totem"), "land_totem item exists");
        var totem = ItemDatabase.Get("land_totem");
        Assert.Equal(ItemCategory.Building, totem.Category, "land_totem is a building item");
        Assert.True(totem.Durability >= 200f, "land_totem has substantial durability");
        Assert.True(ClaimField.IsTotem(totem.Id), "ClaimField.IsTotem identifies land_totem");
        Assert.True(RecipeDatabase.Has("land_totem"), "land_totem recipe exists");
        var recipe = RecipeDatabase.Get("land_totem");
        Assert.Equal("workbench", recipe.StationId, "land_totem is placed via workbench");
        Assert.Equal("land_totem", recipe.Output.ItemId, "recipe outputs land_totem");

        Assert.True(ItemDatabase.Has("battery"), "battery item exists");
        var battery = ItemDatabase.Get("battery");
        Assert.Equal(ItemCategory.Resource, battery.Category, "battery is a resource item");
        Assert.False(battery.Stackable, "battery is non-stackable so each cell tracks its own charge");
        Assert.True(ItemStack.TracksConditionFor(battery), "battery tracks charge via ItemStack.Condition");
        // A half-charged stack is used so the CanRepair check runs on a cell whose condition is
        // below full.
        var batteryStack = new ItemStack("battery", 1, 0.5f);
        Assert.False(batteryStack.CanRepair, "battery cannot be repaired with a hammer at a workbench");
        Assert.True(RecipeDatabase.Has("battery"), "battery recipe exists");
        var batteryRecipe = RecipeDatabase.Get("battery");
        Assert.Equal("workbench", batteryRecipe.StationId, "battery is crafted at a workbench");
        Assert.Equal("battery", batteryRecipe.Output.ItemId, "recipe outputs battery");
    }

    /// <summary>
    /// One powered claim with one permitted friend is checked against owner, friend, stranger and
    /// revoked-friend cases, at points just inside and just outside the radius.
    /// </summary>
    static void AccessRulesAndRadius()
    {
        var claim = PoweredClaim(42, new Vector3(100f, 10f, 200f), "owner-id-1111111111111111", "Astrid", 1_700_000_000d);
        claim.Permitted.Add(new PermittedEntry(1, "friend-id-2222222222222222", "Bjorn"));
        var claims = new List<ClaimRecord> { claim };
        const double now = 1_700_000_000d;

        // Inside the claim.
        var insidePos = new Vector3(129f, 22f, 200f); // 29 m away on X.
        // The point is also 12 m above the center. A full 3D distance would be about 31.4 m, so
        // this assertion holds only if Contains ignores the vertical axis.
        Assert.True(ClaimField.Contains(claim.Position, claim.Radius, insidePos), "29 m away is inside 30 m radius");
        // Owner is allowed.
        Assert.True(ClaimField.FindBlocker(claims, insidePos, claim.OwnerId, now) is null, "owner is allowed inside claim");
        // Permitted friend is allowed.
        Assert.True(ClaimField.FindBlocker(claims, insidePos, "friend-id-2222222222222222", now) is null, "permitted player is allowed inside claim");
        // Outsider is blocked.
        var blocker = ClaimField.FindBlocker(claims, insidePos, "stranger-3333333333333333", now);
        // FindBlocker returns the blocking ClaimRecord itself, so the test identifies it by
        // PieceId 42.
        Assert.True(blocker is not null && blocker.PieceId == 42, "outsider is blocked inside powered claim");

        // Outside the radius: no blocker for anyone.
        var outsidePos = new Vector3(131f, 10f, 200f); // 31 m away.
        Assert.False(ClaimField.Contains(claim.Position, claim.Radius, outsidePos), "31 m away is outside 30 m radius");
        Assert.True(ClaimField.FindBlocker(claims, outsidePos, "stranger-3333333333333333", now) is null, "outsider is allowed outside 30 m radius");

        // Revoking the friend blocks them.
        claim.Permitted.RemoveAll(p => p.SlotId == 1);
        // RemoveAll edits the same Permitted list that the claims list references, so the next
        // lookup sees the revocation without rebuilding anything.
        Assert.True(ClaimField.FindBlocker(claims, insidePos, "friend-id-2222222222222222", now) is not null, "revoked player is blocked");
    }

    /// <summary>
    /// Placement treats a new totem as a ring of its own radius, so two 30 m rings conflict
    /// whenever their centers are closer than 60 m.
    /// </summary>
    static void OverlapPrevention()
    {
        var claim = PoweredClaim(7, new Vector3(0f, 5f, 0f), "owner-id-1111111111111111", "Astrid", 1_700_000_000d);
        claim.Permitted.Add(new PermittedEntry(1, "friend-id-2222222222222222", "Bjorn"));
        var claims = new List<ClaimRecord> { claim };

        // An outsider stepping 45 m away still overlaps (30 m radius each -> 60 m needed).
        var (allowed, reason) = ClaimField.CheckTotemPlacement(claims, new Vector3(45f, 5f, 0f), 30f,
            "stranger-3333333333333333", 1_700_000_000d);
        // 45 m is less than 30 + 30 = 60 m, so the rings overlap even though the new center lies
        // outside the existing claim.
        Assert.False(allowed, "outsider cannot place overlapping totem at 45 m");
        // The reason string carries the owner's display name from the blocking claim.
        Assert.True(reason.Contains("Astrid"), "denial names the blocking owner");

        // 61 m away is just clear of the owner's ring.
        var farCheck = ClaimField.CheckTotemPlacement(claims, new Vector3(61f, 5f, 0f), 30f,
            "stranger-3333333333333333", 1_700_000_000d);
        // At 61 m the ring edges are 1 m apart.
        Assert.True(farCheck.Allowed, "outsider may place a totem 61 m away");

        // An authorized friend may stack their totem inside the owner's claim.
        var friendCheck = ClaimField.CheckTotemPlacement(claims, new Vector3(25f, 5f, 0f), 30f,
            "friend-id-2222222222222222", 1_700_000_000d);
        // The friend's center sits 25 m from the owner's, inside the claim itself, yet placement
        // is still allowed.
        Assert.True(friendCheck.Allowed, "permitted friend may overlap the claim");

        // A hostile power-depleted totem must not keep a 30 m dead zone alive.
        double future = 1_700_000_000d + 8 * 86_400.0;
        // Same list and position as the denied case; only the time moves. Eight days exceeds the
        // single cell's 7 days, so power is judged from the time argument, not from stored state.
        var depletedCheck = ClaimField.CheckTotemPlacement(claims, new Vector3(45f, 5f, 0f), 30f,
            "stranger-3333333333333333", future);
        Assert.True(depletedCheck.Allowed, "depleted hostile totem no longer blocks nearby totem placement");
    }

    /// <summary>
    /// The optional classifier passed as the last argument maps a position to an island id and a
    /// display name. The per-player limit is checked against claims on the same island id.
    /// </summary>
    static void OneTotemPerContinentIslandPerPlayer()
    {
        var claim = PoweredClaim(11, new Vector3(0f, 5f, 0f), "owner-id-1111111111111111", "Astrid", 1_700_000_000d);
        var claims = new List<ClaimRecord> { claim };
        const double nowUtc = 1_700_000_000d;

        // Mock classifier that splits the world at X = 5000, so the existing claim at X = 0 is on
        // Heartland.
        static (string island, string name) Islands(Vector3 pos) =>
            pos.X < 5000.0
                ? ("continent:heartland", "Heartland")
                : ("continent:pinewood", "Pinewood");

        // The owner already has a totem on Heartland (mock classifier).
        var second = ClaimField.CheckTotemPlacement(claims, new Vector3(1000f, 5f, 0f), 30f,
            claim.OwnerId, nowUtc, Islands);
        // 1000 m is far outside the 60 m overlap distance, so only the per-island rule can cause
        // this denial.
        Assert.False(second.Allowed, "same player cannot place a second totem on the same continent island");
        // The denial uses the classifier's display name, not the island id.
        Assert.True(second.Reason.Contains("Heartland"), "denial names the island");

        // But she may claim a different continent.
        var elsewhere = ClaimField.CheckTotemPlacement(claims, new Vector3(6000f, 5f, 0f), 30f,
            claim.OwnerId, nowUtc, Islands);
        // X = 6000 classifies as Pinewood, where this owner has no claim.
        Assert.True(elsewhere.Allowed, "same player may place a totem on a different continent island");

        // Another player may have their own totem on the same island.
        var otherPlayer = ClaimField.CheckTotemPlacement(claims, new Vector3(500f, 5f, 0f), 30f,
            "other-id-2222222222222222", nowUtc, Islands);
        // 500 m is also far beyond overlap range, so this isolates the rule that the limit counts
        // only the placing player's own claims.
        Assert.True(otherPlayer.Allowed, "another player may place their own totem on the same continent island");

        // Removing the totem unlocks placement on that island again.
        claims.Clear();
        // After the clear, the same request that was denied now passes, which shows the count
        // comes only from the list passed in.
        var afterRemove = ClaimField.CheckTotemPlacement(claims, new Vector3(1000f, 5f, 0f), 30f,
            claim.OwnerId, nowUtc, Islands);
        Assert.True(afterRemove.Allowed, "removing the totem lets the player place a new one on that island");
    }

    /// <summary>
    /// Dismantling is stricter than access: a permitted friend can enter but cannot remove the
    /// owner's powered totem.
    /// </summary>
    static void OwnerOnlyDismantle()
    {
        var claim = PoweredClaim(9, Vector3.Zero, "owner-id-1111111111111111", "Astrid", 1_700_000_000d);
        claim.Permitted.Add(new PermittedEntry(1, "friend-id-2222222222222222", "Bjorn"));
        const double now = 1_700_000_000d;

        Assert.True(ClaimField.CheckTotemDismantle(claim, claim.OwnerId, now), "owner can dismantle powered totem");
        Assert.False(ClaimField.CheckTotemDismantle(claim, "friend-id-2222222222222222", now),
            "permitted friend cannot dismantle owner's powered totem");
        Assert.False(ClaimField.CheckTotemDismantle(claim, "stranger-3333333333333333", now),
            "outsider cannot dismantle powered totem");

        // Once depleted (unpowered), the totem is open to anyone.
        double future = now + 8 * 86_400.0;
        // Eight days past the single full cell, the claim is unpowered and the same stranger is
        // allowed.
        Assert.True(ClaimField.CheckTotemDismantle(claim, "stranger-3333333333333333", future),
            "outsider can dismantle unpowered abandoned totem");
    }

    /// <summary>
    /// Cells drain one after another at 1/7 of a charge per day: slot 0 empties first, then slot 1,
    /// giving 14 days of power from two full cells.
    /// </summary>
    static void BatteryClosedFormDrain()
    {
        var claim = new ClaimRecord
        {
            PieceId = 15,
            Position = new Vector3(10f, 2f, 10f),
            Radius = 30f,
            OwnerId = "owner-id-1111111111111111",
            OwnerName = "Astrid",
            LastPowerUtc = 1_700_000_000d,
        };
        // No batteries - 0 power, inactive.
        Assert.False(claim.IsPoweredAt(1_700_000_000d), "empty totem is unpowered");
        // An array is passed here instead of a List, so FindBlocker accepts either collection
        // shape.
        Assert.True(ClaimField.FindBlocker(new[] { claim }, claim.Position, "stranger", 1_700_000_000d) is null,
            "unpowered totem does not block outsiders");

        // Two full cells seated.
        claim.Batteries[0] = 1f;
        claim.Batteries[1] = 1f;
        double activationNow = 1_700_000_000d;
        // Seating charges is enough to make the claim powered at its LastPowerUtc.
        Assert.True(claim.IsPoweredAt(activationNow), "totem with 2 batteries is powered");

        // 3.5 days later, slot 0 has half drained.
        double late = activationNow + 3.5 * ClaimField.SecondsPerDay;
        // SamplePower computes charges from the two slot values and a start and end time without
        // changing the claim. Tuple order is slot 0, slot 1, seconds remaining, powered flag.
        var (c0, c1, remaining, activeConsidered) = ClaimField.SamplePower(claim.Batteries[0], claim.Batteries[1], activationNow, late);
        Assert.True(activeConsidered, "powered at 3.5 days");
        // 3.5 of 7 days leaves slot 0 at 0.5.
        Assert.True(c0.HasValue && Mathf.Abs(c0.Value - 0.5f) < 0.001f, "slot 0 drained to 50%");
        Assert.True(c1.HasValue && Mathf.Abs(c1.Value - 1f) < 0.001f, "slot 1 still untouched at 100%");
        // Remaining is 0.5 × 7 + 7 = 10.5 days, and 10.5 × 86 400 = 907 200 s.
        Assert.True(Mathf.Abs((float)(remaining - 907_200.0)) < 1f, "10.5 days remaining");

        // AdvancePower writes the same simulated charges onto the claim.
        double advanced = 1_700_000_000d + 10.5 * ClaimField.SecondsPerDay; // cumulative 10.5 days
        // Slot 0 empties at day 7, and slot 1 then drains for 3.5 more days down to 0.5. The
        // return value is asserted true here.
        Assert.True(ClaimField.AdvancePower(claim, advanced), "AdvancePower updates charges");
        // An emptied cell keeps a value of 0 rather than becoming null, so the slot still reads as
        // occupied.
        Assert.True(claim.Batteries[0].HasValue &&
                    claim.Batteries[0]!.Value == 0f,
            "depleted slot 0 stays seated at 0% for recharging");
        Assert.True(claim.Batteries[1].HasValue && Mathf.Abs(claim.Batteries[1]!.Value - 0.5f) < 0.001f,
            "slot 1 drained to 50%");
        Assert.True(claim.IsPoweredAt(advanced), "still powered at 10.5 days");

        // Both are now gone: 0% charge - inactive.
        double empty = 1_700_000_000d + 14.1 * ClaimField.SecondsPerDay;
        // 14.1 days exceeds the 14-day total of two cells, so both slots end at 0.
        ClaimField.AdvancePower(claim, empty);
        Assert.True(claim.Batteries[0].HasValue && claim.Batteries[0]!.Value == 0f &&
                    claim.Batteries[1].HasValue && claim.Batteries[1]!.Value == 0f,
            "both batteries depleted to 0%");
        // Power depends on charge, not on whether a slot is occupied: both slots still hold values
        // yet the ward is off.
        Assert.False(claim.IsPoweredAt(empty), "ward deactivates once both batteries drain");
        Assert.True(ClaimField.FindBlocker(new[] { claim }, claim.Position, "stranger", empty) is null,
            "outsider no longer blocked after power runs out");
    }

    /// <summary>
    /// Saves one claim through ClaimStore, reloads it from the same directory and checks every
    /// field. It then checks position rebinding and that an empty save removes the file.
    /// </summary>
    static void StoreRoundTripAndPositionMatch()
    {
        // Test against a user:// path so nothing escapes the project sandbox.
        string testDir = $"user://test_claims_{Godot.Time.GetTicksMsec()}";
        // The tick-based directory name gives each run a fresh location, and finally removes it
        // even when an assertion throws.
        try
        {
            // The first load is used only to obtain a store bound to testDir for saving.
            var store = ClaimStore.LoadFrom(testDir);

            // Save a claim without a node reference.
            var stored = new List<StoredClaim>
            {
                new(new Vector3(42.5f, 11.2f, -18.75f), 30f, "owner-id-1111111111111111",
                    "Astrid", new[] { new PermittedEntry(1, "friend-id-2222222222222222", "Bjorn") },
                    new float?[] { 0.75f, null }, 1_700_123_456.0, null),
            };
            // The record has slot 1 set to null, so the round trip also covers an empty slot
            // alongside a partial charge.
            Assert.True(store.Save(stored), "ClaimStore saves claims.json");

            // A second LoadFrom reads the file back, so the checks below see deserialized data
            // rather than the objects just saved.
            var reloaded = ClaimStore.LoadFrom(testDir);
            Assert.Equal(1, reloaded.Restored.Count, "reloaded one claim");
            var rec = reloaded.Restored[0];
            Assert.Equal("owner-id-1111111111111111", rec.OwnerId, "owner id preserved");
            Assert.Equal("Astrid", rec.OwnerName, "owner name preserved");
            Assert.Equal(30f, rec.Radius, "radius preserved");
            Assert.Equal(1, rec.Permitted.Count, "permitted list preserved");
            Assert.Equal("Bjorn", rec.Permitted[0].DisplayName, "permitted name preserved");
            Assert.True(rec.Batteries != null && rec.Batteries[0].HasValue && Mathf.Abs(rec.Batteries[0]!.Value - 0.75f) < 0.001f,
                "slot 0 battery charge preserved");
            // An empty slot must reload as null, not as a zero charge, which would read as a
            // seated dead cell.
            Assert.True(rec.Batteries != null && !rec.Batteries[1].HasValue, "empty slot 1 preserved");
            // The timestamp is compared through float with a 0.01 tolerance rather than for exact
            // equality.
            Assert.True(Mathf.Abs((float)(rec.LastPowerUtc - 1_700_123_456.0)) < 0.01f, "power timestamp preserved");

            // Position match rebinds the restored record to an existing piece position.
            int matchedIndex = ClaimField.MatchPendingIndex(reloaded.Restored,
                new Vector3(42.55f, 11.2f, -18.72f), 0.35f);
            // The probe is about 0.058 m from the saved position (dx 0.05, dz 0.03), within the
            // 0.35 m tolerance, so index 0 is returned.
            Assert.Equal(0, matchedIndex, "restored totem matches within tolerance");
            // This probe is 7.5 m off on X, and -1 means no restored record matched.
            int miss = ClaimField.MatchPendingIndex(reloaded.Restored, new Vector3(50f, 11.2f, -18.75f), 0.35f);
            Assert.Equal(-1, miss, "distant position does not match");

            // Empty claim deletes the file.
            Assert.True(reloaded.Save(Array.Empty<StoredClaim>()), "saving empty list removes claims.json");
            // Saving an empty list must delete the file, not leave an empty one behind.
            Assert.False(FileAccess.FileExists($"{testDir}/claims.json"), "claims.json deleted when empty");
        }
        finally
        {
            string abs = ProjectSettings.GlobalizePath(testDir);
            if (DirAccess.DirExistsAbsolute(abs))
            {
                // The file is removed before the directory because Godot's directory removal fails
                // on a non-empty directory.
                if (FileAccess.FileExists($"{testDir}/claims.json"))
                    DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath($"{testDir}/claims.json"));
                // Runs whether or not the file existed, since the empty-save step may already have
                // deleted it.
                DirAccess.RemoveAbsolute(abs);
            }
        }
    }
}
