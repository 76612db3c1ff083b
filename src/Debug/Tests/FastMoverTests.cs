/*
 * Checks when a dropped item gains a DrawnModel child. The tests build drops with
 * DroppedItem.Create outside any scene tree, set LinearVelocity and call _PhysicsProcess by hand,
 * then count DrawnModel children by type and look one up by name. Speeds of 10 and 2 m/s sit on
 * either side of DroppedItem.FastSpeed, which one test pins at 4. A settled drop must stay without
 * a model even when it moves fast. The last test needs SelfTest.Host, because an animal only
 * builds its nodes once it is added to a tree, and every object is handed to SelfTest.AutoFree or
 * QueueFree.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

public static class FastMoverTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("freshly created dropped item has no DrawnModel child", FreshlyCreatedDropHasNoDrawnModel);
		suite.Test("fast dropped item attaches exactly one DrawnModel child", FastDropAttachesDrawnModelOnce);
		suite.Test("slow dropped item at 2 m/s attaches no DrawnModel", SlowDropAttachesNoDrawnModel);
		suite.Test("settled dropped item at 10 m/s attaches no DrawnModel", SettledDropAttachesNoDrawnModel);
		suite.Test("DroppedItem.FastSpeed threshold is 4", FastSpeedThresholdIsFour);
		suite.Test("an animal in the tree has its model taken over by DrawnModel", AnimalModelIsDrawnByHand);
	}

	private static void FreshlyCreatedDropHasNoDrawnModel()
	{
		var item = SelfTest.AutoFree(DroppedItem.Create(1, new ItemStack("axe", 1, 1f, -1, FireMode.Single, null)));
		// Both checks are made, by name and by type, so a DrawnModel added under some other name
		// would still fail the second one.
		SelfTest.Assert.True(item.GetNodeOrNull<DrawnModel>("DrawnModel") == null, "fresh drop has no child named 'DrawnModel'");
		SelfTest.Assert.False(item.GetChildren().OfType<DrawnModel>().Any(), "fresh drop has no DrawnModel child");
	}

	private static void FastDropAttachesDrawnModelOnce()
	{
		var item = SelfTest.AutoFree(DroppedItem.Create(2, new ItemStack("axe", 1, 1f, -1, FireMode.Single, null)));
		item.LinearVelocity = new Vector3(10, 0, 0);
		// A single physics step at 10 m/s, well above the threshold of 4, is what attaches the
		// model; 0.016 is one frame's delta in seconds.
		item._PhysicsProcess(0.016);
		SelfTest.Assert.Equal(1, item.GetChildren().OfType<DrawnModel>().Count(), "fast item has exactly one DrawnModel child");
		SelfTest.Assert.True(item.GetNodeOrNull<DrawnModel>("DrawnModel") != null, "item has a child named 'DrawnModel'");

		// Calling _PhysicsProcess again must not add a second DrawnModel.
		item._PhysicsProcess(0.016);
		SelfTest.Assert.Equal(1, item.GetChildren().OfType<DrawnModel>().Count(), "calling _PhysicsProcess again does not add a second DrawnModel");
	}

	private static void SlowDropAttachesNoDrawnModel()
	{
		var item = SelfTest.AutoFree(DroppedItem.Create(3, new ItemStack("axe", 1, 1f, -1, FireMode.Single, null)));
		item.LinearVelocity = new Vector3(2, 0, 0);
		item._PhysicsProcess(0.016);
		SelfTest.Assert.Equal(0, item.GetChildren().OfType<DrawnModel>().Count(), "slow item at 2 m/s has no DrawnModel child");
		SelfTest.Assert.True(item.GetNodeOrNull<DrawnModel>("DrawnModel") == null, "slow item has no child named 'DrawnModel'");
	}

	private static void SettledDropAttachesNoDrawnModel()
	{
		var item = SelfTest.AutoFree(DroppedItem.Create(4, new ItemStack("axe", 1, 1f, -1, FireMode.Single, null)));
		// SettleAt runs before the velocity is set, so here the Settled flag, not the speed,
		// decides that no model is attached.
		item.SettleAt(new Vector3(10, 0, 10), Vector3.Zero);
		SelfTest.Assert.True(item.Settled, "item is settled after SettleAt");
		item.LinearVelocity = new Vector3(10, 0, 0);
		item._PhysicsProcess(0.016);
		SelfTest.Assert.Equal(0, item.GetChildren().OfType<DrawnModel>().Count(), "settled item at 10 m/s has no DrawnModel child");
		SelfTest.Assert.True(item.GetNodeOrNull<DrawnModel>("DrawnModel") == null, "settled item has no child named 'DrawnModel'");
	}

	private static void FastSpeedThresholdIsFour()
	{
		// DroppedItem.FastSpeed is a public constant equal to 4.
		SelfTest.Assert.Equal(4f, DroppedItem.FastSpeed, "DroppedItem.FastSpeed is 4");
	}

	private static void AnimalModelIsDrawnByHand()
	{
		// Needs a tree to live in: AddChild is visible immediately, _Ready runs at once.
		Node? host = SelfTest.Host;
		if (host is null)
		{
			return; // nothing can be tested without a tree, and that is not a fault
		}

		// Reload runs before AnimalDatabase.Get, so the zombie species comes from a freshly loaded
		// database.
		AnimalDatabase.Reload();
		var animal = Animal.Create(new AnimalRecord
		{
			Id = new AnimalId(902),
			Species = AnimalDatabase.Get("zombie"),
			Position = Vector3.Zero,
			Home = Vector3.Zero,
			Herd = 0,
		}, true);
		// The assertions below run straight after AddChild, with no frame waited in between.
		host.AddChild(animal);
		try
		{
			Node3D? model = animal.GetNodeOrNull<Node3D>("Model");
			SelfTest.Assert.True(model != null, "the animal has a Model");
			SelfTest.Assert.True(animal.GetNodeOrNull<DrawnModel>("DrawnModel") != null, "the animal has a DrawnModel");
			SelfTest.Assert.True(model.TopLevel, "its model is top-level, drawn by hand");
		}
		finally
		{
			// QueueFree sits in finally, so the animal leaves the shared host even when an
			// assertion throws.
			animal.QueueFree();
		}
	}
}
