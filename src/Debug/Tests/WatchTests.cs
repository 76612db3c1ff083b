using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests
{
	/// <summary>
	/// The watch and its modules: the tiers have their own slot counts, each module reports its kind,
	/// modules fit into and detach from the watch, and the GPS waypoint keeps the spot and label it was given.
	/// </summary>
	public static class WatchTests
	{
		public static void Register(SelfTest.Suite suite)
		{
			suite.Test("watch models have defined slots and tiers", WatchModelsHaveSlots);
			suite.Test("watch modules are recognized and have spec data", WatchModulesHaveSpecs);
			suite.Test("watches and watch modules have 3D models and icons", WatchModelsAndIconsExist);
			suite.Test("fitting and detaching watch modules manages slots correctly", WatchModuleAttachDetach);
			suite.Test("wrist equip slot only accepts watches", WristSlotAcceptsWatchesOnly);
			suite.Test("gps waypoint target sets and clears properly", GpsTargetBehavior);
			suite.Test("sensor queries detect active watch modules", WatchSensorsActiveCheck);
			suite.Test("a watch's fitted modules survive the save file and the inventory sync", WatchModulesRoundTrip);
			suite.Test("heartbeat scan excludes dead mobs", HeartbeatScanExcludesDeadMobs);
			suite.Test("heartbeat scan classifies and names zombies, predators and animals", HeartbeatClassifiesAndNamesEntities);
		}

		/// <summary>Every tier's slot count is on its definition, and the Spec-Ops is no bigger than the Valkyrie.</summary>
		private static void WatchModelsHaveSlots()
		{
			// Reload so the checks read the item data fresh and don't depend on what earlier tests
			// loaded.
			ItemDatabase.Reload();

			SelfTest.Assert.True(ItemDatabase.Has("watch_link_mk1"), "missing watch_link_mk1");
			ItemDefinition link = ItemDatabase.Get("watch_link_mk1");
			SelfTest.Assert.True(link.IsWatch, "watch_link_mk1 is not marked as watch");
			SelfTest.Assert.Equal(2, link.Watch.Slots, "Mk.I watch has 2 slots");
			SelfTest.Assert.Equal("Mk.I", link.Watch.TierName, "Mk.I tier name");
			SelfTest.Assert.Equal(EquipSlot.Wrist, link.Slot, "worn on wrist");

			SelfTest.Assert.True(ItemDatabase.Has("watch_surveyor_mk2"), "missing watch_surveyor_mk2");
			ItemDefinition surveyor = ItemDatabase.Get("watch_surveyor_mk2");
			SelfTest.Assert.Equal(3, surveyor.Watch.Slots, "Mk.II watch has 3 slots");
			// Passes for any value from 1.34 to 1.36.
			SelfTest.Assert.Near(1.35f, surveyor.Watch.ScanRadiusMultiplier, 0.01f, "Mk.II range multiplier");

			SelfTest.Assert.True(ItemDatabase.Has("watch_specops"), "missing watch_specops");
			ItemDefinition specops = ItemDatabase.Get("watch_specops");
			SelfTest.Assert.Equal(4, specops.Watch.Slots, "Spec-Ops watch has 4 slots");

			SelfTest.Assert.True(ItemDatabase.Has("watch_valkyrie"), "missing watch_valkyrie");
			ItemDefinition valkyrie = ItemDatabase.Get("watch_valkyrie");
			SelfTest.Assert.Equal(4, valkyrie.Watch.Slots, "Valkyrie watch has 4 slots");
		}

		/// <summary>Each of the four sensor modules exists, is recognized as a watch module and reports its kind.</summary>
		private static void WatchModulesHaveSpecs()
		{
			ItemDatabase.Reload();

			SelfTest.Assert.True(ItemDatabase.Has("module_heartbeat"), "missing module_heartbeat");
			ItemDefinition heartbeat = ItemDatabase.Get("module_heartbeat");
			SelfTest.Assert.True(heartbeat.IsWatchModule, "heartbeat module recognized as watch module");
			SelfTest.Assert.Equal(WatchModuleKind.Heartbeat, heartbeat.WatchModule.Kind, "heartbeat kind");

			SelfTest.Assert.True(ItemDatabase.Has("module_ore_scanner"), "missing module_ore_scanner");
			ItemDefinition ore = ItemDatabase.Get("module_ore_scanner");
			SelfTest.Assert.Equal(WatchModuleKind.Ore, ore.WatchModule.Kind, "ore kind");

			SelfTest.Assert.True(ItemDatabase.Has("module_gps_target"), "missing module_gps_target");
			ItemDefinition gps = ItemDatabase.Get("module_gps_target");
			SelfTest.Assert.Equal(WatchModuleKind.Gps, gps.WatchModule.Kind, "gps kind");

			SelfTest.Assert.True(ItemDatabase.Has("module_storm_barometer"), "missing module_storm_barometer");
			ItemDefinition barometer = ItemDatabase.Get("module_storm_barometer");
			SelfTest.Assert.Equal(WatchModuleKind.Barometer, barometer.WatchModule.Kind, "barometer kind");
		}

		/// <summary>
		/// Every watch and every module must ship both a model and an icon, and the model must load as a 3D scene.
		/// </summary>
		private static void WatchModelsAndIconsExist()
		{
			ItemDatabase.Reload();
			string[] ids =
			{
				"watch_link_mk1", "watch_surveyor_mk2", "watch_specops", "watch_valkyrie",
				"module_heartbeat", "module_ore_scanner", "module_gps_target", "module_storm_barometer"
			};
			foreach (string id in ids)
			{
				ItemDefinition def = ItemDatabase.Get(id);
				// An empty path fails on its own before ResourceLoader is asked.
				SelfTest.Assert.True(def.ModelPath.Length > 0 && ResourceLoader.Exists(def.ModelPath), $"{id}: missing model ({def.ModelPath})");
				SelfTest.Assert.True(def.IconPath.Length > 0 && ResourceLoader.Exists(def.IconPath), $"{id}: missing icon ({def.IconPath})");

				// If Load returns null, ?. skips Instantiate and the assertion below reports it.
				Node3D node = ResourceLoader.Load<PackedScene>(def.ModelPath)?.Instantiate<Node3D>();
				SelfTest.Assert.True(node != null, $"{id}: model loads as Node3D");
				// The node never joined the tree, so it is freed at once instead of leaking.
				node?.Free();
			}
		}

		/// <summary>
		/// Fitting modules fills the watch's slots in order, and detaching clears the first slot and puts the
		/// module back into the inventory. Goes through a real inventory and its real operations.
		/// </summary>
		private static void WatchModuleAttachDetach()
		{
			Node host = SelfTest.Host;
			// Without a host scene this test returns and passes without running any checks.
			if (host == null) return;

			var inventory = new PlayerInventory { Name = "TestWatchInventory" };
			// Parented to the host, so the QueueFree in finally removes it even when an assertion
			// throws.
			host.AddChild(inventory);
			try
			{
				inventory.Main[0] = new ItemStack("watch_link_mk1");
				inventory.Main[1] = new ItemStack("module_heartbeat");
				inventory.Main[2] = new ItemStack("module_ore_scanner");
				inventory.Main[3] = new ItemStack("module_gps_target");

				inventory.Perform(InventoryOp.Attach, SlotRef.Main(1), SlotRef.Main(0));
				// The first Attach fills mod1 and the second fills mod2, so the slot depends on
				// the order of fitting.
				SelfTest.Assert.Equal("module_heartbeat", inventory.Main[0].ModIn("mod1"), "mod1 holds heartbeat");

				inventory.Perform(InventoryOp.Attach, SlotRef.Main(2), SlotRef.Main(0));
				SelfTest.Assert.Equal("module_ore_scanner", inventory.Main[0].ModIn("mod2"), "mod2 holds ore scanner");

				// Detach names only the watch. The checks expect it to empty mod1 and put that
				// module back into Main.
				inventory.Perform(InventoryOp.Detach, SlotRef.Main(0));
				SelfTest.Assert.Equal(string.Empty, inventory.Main[0].ModIn("mod1"), "mod1 is cleared");
				SelfTest.Assert.True(inventory.Main.CountOf("module_heartbeat") > 0, "heartbeat module returned to inventory");
			}
			finally
			{
				inventory.QueueFree();
			}
		}

		/// <summary>
		/// The wrist equipment slot passes <c>Accepts</c> for a watch and rejects other wearables.
		/// </summary>
		private static void WristSlotAcceptsWatchesOnly()
		{
			var inv = new Inventory(EquipmentLayout.Order.Length, "equipment");
			int wristIndex = EquipmentLayout.IndexOf(EquipSlot.Wrist);
			SelfTest.Assert.True(wristIndex >= 0, "wrist slot exists in EquipmentLayout");

			// The bounds check runs before Order[index], so an out-of-range index is rejected
			// instead of throwing. A stack fits only where its definition's Slot equals the
			// layout's slot at that index.
			inv.Filter = (index, stack) =>
				index >= 0 && index < EquipmentLayout.Order.Length && stack.Definition.Slot == EquipmentLayout.Order[index];

			SelfTest.Assert.True(inv.Accepts(wristIndex, new ItemStack("watch_link_mk1")),
				"wrist accepts watch");
			SelfTest.Assert.False(inv.Accepts(wristIndex, new ItemStack("field_jacket_olive")),
				"wrist rejects jacket");
			SelfTest.Assert.False(inv.Accepts(wristIndex, new ItemStack("boots")),
				"wrist rejects boots");
		}

		/// <summary>
		/// Setting and clearing the GPS waypoint holds the marked spot and its label.
		/// </summary>
		private static void GpsTargetBehavior()
		{
			// GpsTarget keeps its waypoint between calls, so clear it first so a waypoint left by
			// an earlier run can't fail the first check.
			GpsTarget.Clear();
			SelfTest.Assert.False(GpsTarget.HasTarget, "no target initially");

			GpsTarget.Set(new Vector3(100, 15, 200), "Raid Camp");
			SelfTest.Assert.True(GpsTarget.HasTarget, "target set");
			SelfTest.Assert.Equal("Raid Camp", GpsTarget.Label, "label matches");
			// Y is not checked, only X and Z, each within 0.01.
			SelfTest.Assert.Near(100.0, GpsTarget.Target.Value.X, 0.01f, "x matches");
			SelfTest.Assert.Near(200.0, GpsTarget.Target.Value.Z, 0.01f, "z matches");

			// Clearing at the end leaves no waypoint behind for later tests.
			GpsTarget.Clear();
			SelfTest.Assert.False(GpsTarget.HasTarget, "target cleared");
		}

		/// <summary>
		/// The sensor query finds the modules fitted in the watch worn in the player's Wrist slot,
		/// with the modules listed in the watch's mods string, and reports a module that isn't fitted as absent.
		/// </summary>
		private static void WatchSensorsActiveCheck()
		{
			Node host = SelfTest.Host;
			if (host == null) return;

			var player = new PlayerController { Name = "TestSensorPlayer" };
			var inventory = new PlayerInventory { Name = "Inventory" };
			player.AddChild(inventory);
			host.AddChild(player);
			try
			{
				int wristIndex = EquipmentLayout.IndexOf(EquipSlot.Wrist);
				// Mods is written as semicolon-separated slot=module pairs. The Mk.I has two
				// slots, so mod1 and mod2 fill it.
				var watch = new ItemStack("watch_link_mk1", 1, 1f, -1, FireMode.Single,
					"mod1=module_heartbeat;mod2=module_gps_target");
				inventory.Equipment[wristIndex] = watch;

				SelfTest.Assert.True(WatchSensors.HasModule(player, WatchModuleKind.Heartbeat,
					out WatchModuleSpec heartbeat, out WatchSpec spec1), "detected installed heartbeat module");
				SelfTest.Assert.Equal(WatchModuleKind.Heartbeat, heartbeat.Kind, "heartbeat kind matches");
				// spec1 is the worn watch's spec, so the Mk.I's 2 slots show up here too.
				SelfTest.Assert.Equal(2, spec1.Slots, "watch has 2 slots");

				SelfTest.Assert.True(WatchSensors.HasModule(player, WatchModuleKind.Gps,
					out WatchModuleSpec gps, out WatchSpec spec2), "detected gps module");
				// The out values are not used when the module is absent.
				SelfTest.Assert.False(WatchSensors.HasModule(player, WatchModuleKind.Ore,
					out WatchModuleSpec none, out WatchSpec noSpec), "ore module not installed");
			}
			finally
			{
				// Freeing the player also frees its child inventory.
				player.QueueFree();
			}
		}

		/// <summary>
		/// A watch's fitted modules survive the array form and a JSON round trip. A bare watch reads back
		/// with no modules, a module card keeps the short three-field form, and an old three-field save
		/// reads as a bare watch.
		/// </summary>
		private static void WatchModulesRoundTrip()
		{
			ItemDatabase.Reload();

			var watch = new ItemStack("watch_valkyrie");
			// With returns a new mods value, so it has to be assigned back. Skipping mod2 checks
			// that a gap between fitted slots survives.
			watch.Mods = WatchMods.With(watch.Mods, "mod1", "module_gps_target");
			watch.Mods = WatchMods.With(watch.Mods, "mod3", "module_heartbeat");

			ItemStack backFromArray = ItemStack.FromVariant(watch.ToArray());
			SelfTest.Assert.True(backFromArray != null, "watch reads back");
			SelfTest.Assert.Equal("module_gps_target", backFromArray.ModIn("mod1"), "mod1 kept");
			SelfTest.Assert.Equal("module_heartbeat", backFromArray.ModIn("mod3"), "mod3 kept");
			SelfTest.Assert.Equal(string.Empty, backFromArray.ModIn("mod2"), "mod2 still empty");

			// JSON brings the array's numbers back as floats, so this also checks that the read
			// accepts a float count and keeps the mods.
			Variant json = Json.ParseString(Json.Stringify(watch.ToArray()));
			SelfTest.Assert.Equal("module_gps_target",
				ItemStack.FromVariant(json).ModIn("mod1"), "mod1 kept through JSON");

			// Nothing fitted reads back as no modules.
			SelfTest.Assert.Equal(string.Empty,
				ItemStack.FromVariant(new ItemStack("watch_link_mk1").ToArray()).Mods, "bare watch has no modules");

			// A module card keeps the short three-field form.
			SelfTest.Assert.Equal(3,
				new ItemStack("module_heartbeat").ToArray().Count, "a module card itself stays the short form");

			// An old three-field save reads as a bare watch.
			ItemStack old =
				ItemStack.FromVariant(new Godot.Collections.Array { "watch_valkyrie", 1, 1f });
			SelfTest.Assert.Equal(string.Empty, old.Mods, "old save reads as a bare watch");
		}

		/// <summary>
		/// A dead mob keeps its record and its body for a while, so the heartbeat scan must skip anything whose
		/// <see cref="AnimalRecord.IsDead"/> is set, and must ignore nodes that are not mobs.
		/// </summary>
		private static void HeartbeatScanExcludesDeadMobs()
		{
			Node host = SelfTest.Host;
			if (host == null) return;

			AnimalDatabase.Reload();
			AnimalSpecies zombie = AnimalDatabase.Get("zombie");

			var alive = new AnimalRecord
			{
				Id = new AnimalId(9901),
				Species = zombie,
				Position = new Vector3(5f, 0f, 0f),
				Home = Vector3.Zero,
				Herd = 0,
				Health = zombie.MaxHealth
			};
			var dead = new AnimalRecord
			{
				Id = new AnimalId(9902),
				Species = zombie,
				Position = new Vector3(10f, 0f, 0f),
				Home = Vector3.Zero,
				Herd = 0,
				Health = zombie.MaxHealth
			};
			// Ten times max health is far more than one hit needs to kill the record.
			dead.ApplyDamage(zombie.MaxHealth * 10f);
			SelfTest.Assert.True(dead.IsDead, "dead record is marked dead");

			Animal liveMob = Animal.Create(alive);
			Animal deadMob = Animal.Create(dead);
			host.AddChild(liveMob);
			host.AddChild(deadMob);
			// Set GlobalPosition only after AddChild, because Godot only sets global transforms on
			// nodes inside the tree.
			liveMob.GlobalPosition = alive.Position;
			deadMob.GlobalPosition = dead.Position;

			// A plain Node3D in the list shows that nodes that aren't mobs give no ping.
			var container = new Node3D { Name = "CrowdRenderer" };
			host.AddChild(container);
			try
			{
				var pings = new List<WatchSensors.HeartbeatPing>();
				// A radius of 2500 puts both mobs, at 5 and 10 units, well inside range, so only
				// the death check can drop one.
				WatchSensors.CollectAnimalHeartbeats(Vector2.Zero, 2500f, new[] { liveMob, deadMob, container }, pings);

				SelfTest.Assert.Equal(1, pings.Count, "heartbeat scan counts only the living mob, not a dead one or a stray Node3D");
				// The label comes from the species display name, not the id "zombie".
				SelfTest.Assert.Equal("Zombie", pings[0].Label, "living zombie ping uses species display name");
				SelfTest.Assert.Equal(WatchSensors.HeartbeatKind.Zombie, pings[0].Kind, "zombie classified as Zombie");
			}
			finally
			{
				liveMob.QueueFree();
				deadMob.QueueFree();
				container.QueueFree();
			}
		}

		/// <summary>
		/// The heartbeat names and classifies each mob by what it is: a passive beast, a predator and a zombie,
		/// and each of the five heartbeat categories has its own colour.
		/// </summary>
		private static void HeartbeatClassifiesAndNamesEntities()
		{
			Node host = SelfTest.Host;
			if (host == null) return;

			AnimalDatabase.Reload();
			AnimalSpecies cow = AnimalDatabase.Get("cow");
			AnimalSpecies wolf = AnimalDatabase.Get("wolf");
			AnimalSpecies zombie = AnimalDatabase.Get("zombie");

			Animal passive = SpawnMob(host, 9910, cow, new Vector3(4f, 0f, 0f));
			Animal predator = SpawnMob(host, 9911, wolf, new Vector3(8f, 0f, 0f));
			Animal hostile = SpawnMob(host, 9912, zombie, new Vector3(12f, 0f, 0f));
			try
			{
				var pings = new List<WatchSensors.HeartbeatPing>();
				WatchSensors.CollectAnimalHeartbeats(Vector2.Zero, 2500f, new[] { passive, predator, hostile }, pings);

				SelfTest.Assert.Equal(3, pings.Count, "all three living mobs scanned");

				// The indexes assume the pings come back in the order the nodes were passed: cow,
				// wolf, then zombie.
				SelfTest.Assert.Equal("Cow", pings[0].Label, "cow named Cow");
				SelfTest.Assert.Equal(WatchSensors.HeartbeatKind.Animal, pings[0].Kind, "cow classified as Animal");

				SelfTest.Assert.Equal("Wolf", pings[1].Label, "wolf named Wolf");
				SelfTest.Assert.Equal(WatchSensors.HeartbeatKind.Predator, pings[1].Kind, "wolf classified as Predator");

				SelfTest.Assert.Equal("Zombie", pings[2].Label, "zombie named Zombie");
				SelfTest.Assert.Equal(WatchSensors.HeartbeatKind.Zombie, pings[2].Kind, "zombie classified as Zombie");

				// Five classes, each its own colour: hostile / undead / predator / passive beast / ally.
				var colours = new HashSet<Color>
				{
					WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Enemy),
					WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Zombie),
					WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Predator),
					WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Animal),
					WatchSensors.HeartbeatColour(WatchSensors.HeartbeatKind.Ally)
				};
				// The HashSet drops equal colours, so a count of 5 means no two categories share
				// one.
				SelfTest.Assert.Equal(5, colours.Count, "all five heartbeat categories have distinct colours");
			}
			finally
			{
				passive.QueueFree();
				predator.QueueFree();
				hostile.QueueFree();
			}
		}

		/// <summary>A spawned, living mob of the given species at a known spot.</summary>
		private static Animal SpawnMob(Node host, int id, AnimalSpecies species, Vector3 pos)
		{
			// Full health keeps the mob alive so the scan counts it.
			var mob = Animal.Create(new AnimalRecord
			{
				Id = new AnimalId(id),
				Species = species,
				Position = pos,
				Home = Vector3.Zero,
				Herd = 0,
				Health = species.MaxHealth
			});
			host.AddChild(mob);
			// Set after AddChild, because Godot only sets a global position on a node inside the
			// tree.
			mob.GlobalPosition = pos;
			return mob;
		}
	}
}
