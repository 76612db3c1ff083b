/*
 * Builds a bare player with an inventory child, puts an axe in main slot 0 and a flashlight in the
 * off hand, and checks that nothing is stowed on foot. It then seats the player in four seats of
 * one car in turn and checks the stowed hands, hotbar lock, held item, light and selected slot
 * against each seat's expected flag. Only the seat with ArmsFree set expects the hands to stay
 * out. The finally blocks free the car and then the player, however the test ends.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Tests;

public static class SeatHandsTests
{
    public static void Register(SelfTest.Suite suite)
        => suite.Test("both hands are put away in every seat but an outboard one", HandsStowedOffOutboardSeats);

    /// <summary>In every seat but the outboard bench the player's hands are put away: the hotbar locks, the
    /// main hand and the off-hand light are stowed, and the selected slot stays as it was.</summary>
    static void HandsStowedOffOutboardSeats()
    {
        var player = new PlayerController();
        var inventory = new PlayerInventory { Name = "Inventory" };
        player.AddChild(inventory);
        try
        {
            _ = inventory.Body;
            inventory.Main[0] = new ItemStack("axe", 1, 1f, -1, FireMode.Single, null);
            inventory.Selected = 0;
            // The next assertion checks that dressing with the flashlight really gave the player
            // one.
            player.Dress(["flashlight"]);
            SelfTest.Assert.True(player.HasFlashlight, "the flashlight was not put in the off hand");

            SelfTest.Assert.False(player.HandsStowed, "hands put away on foot");
            SelfTest.Assert.False(SessionHud.HotbarLocked(player), "hotbar locked on foot");
            SelfTest.Assert.Equal("axe", inventory.HandStack?.ItemId, "the axe was not in hand on foot");
            SelfTest.Assert.False(player.FlashlightStowed, "the light was stowed on foot");

            var car = new Car { Record = new VehicleRecord { Id = 1, SpecId = "mule4" } };
            try
            {
                (string Label, bool IsHelm, bool ArmsFree, bool Stowed)[] seats =
                [
                    ("Driver", true, false, true),
                    ("Passenger", false, false, true),
                    ("Troop cabin", false, false, true),
                    ("Outboard bench", false, true, false),
                ];
                // The seats are entered one after another with no exit between them, so the
                // outboard bench comes right after three stowed seats and must bring the axe and
                // the light back out.
                foreach ((string label, bool isHelm, bool armsFree, bool stowed) in seats)
                {
                    // Every seat shares index 0 and an identity transform, so the flags alone
                    // decide the outcome.
                    player.EnterSeat(new Vehicle.Seat
                    {
                        Vehicle = car,
                        Index = 0,
                        Label = label,
                        IsHelm = isHelm,
                        ArmsFree = armsFree,
                        Local = Transform3D.Identity,
                    });
                    SelfTest.Assert.Equal(stowed, player.HandsStowed, label + ": hands stowed");
                    SelfTest.Assert.Equal(stowed, SessionHud.HotbarLocked(player), label + ": hotbar locked");
                    // A stowed hand reads as null even though slot 0 keeps the axe and stays
                    // selected.
                    SelfTest.Assert.Equal(stowed ? null : "axe", inventory.HandStack?.ItemId, label + ": main hand");
                    SelfTest.Assert.Equal(stowed, player.FlashlightStowed, label + ": off-hand light stowed");
                    SelfTest.Assert.Equal(0, inventory.Selected, label + ": the highlighted slot changed");
                }
            }
            finally
            {
                car.Free();
            }
        }
        finally
        {
            player.Free();
        }
    }
}
