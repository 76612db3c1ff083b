/*
 * Registers self-tests for gamepad-driven menus and checks the default bindings in the input map,
 * how single events are read as back or as a direction step, the hold-to-repeat timer and the
 * stick thresholds, focus choice and page turning, and the bag, build and crafting screens under
 * synthetic pad events. The binding case calls InputBindings.Initialise and MenuPad.Ensure before
 * it reads the InputMap. Cases that need a live window return early without asserting when
 * SelfTest.Host has no window. Those that build nodes add them under the host and free them in a
 * finally block. Private fields and members are read through reflection, mostly via the Field
 * helper at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using MenuPad = Zalteno.Core.App.MenuPad;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// <see cref="MenuPad"/>: the shared buttons, what reads as back / confirm / a step,
/// how a held stick repeats, and the inventory and crafting menus on a pad.
/// </summary>
public static class MenuPadTests
{
	/// <summary>
	/// Hands each case to the suite as a description plus the method that checks it.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("the pad is on ui_accept (A) and ui_cancel (B), the stick is off ui_up and the rest, and Menu is pause, not the journal", FixedButtons);
		suite.Test("B and Esc back out; a D-pad press and a sent step read as a direction, an arrow key does not", ReadingEvents);
		suite.Test("a held direction steps on the push, again after 0.4 s, then every 0.09 s; the stick lets go below 0.35", HeldDirectionRepeats);
		suite.Test("focus lands on the first visible, enabled, non-text control; LB / RB turn the player menu round", FocusAndPages);
		suite.Test("in the bag A lifts and places, X opens the verbs, B shuts them and then the bag", BagOnPad);
		suite.Test("the build menu opens on a tile, LB / RB step its category, X its mode, B closes it", BuildMenuOnPad);
		suite.Test("with the death screen up the player's own keys (map, hammer menu, hotbar) do nothing", DeadKeysIgnored);
		suite.Test("after the pad, an arrow key lands focus on the screen again, moving the mouse drops a shown focus edge, and a click's hidden focus stays", KeysAndMouseAfterPad);
		suite.Test("crafting grid columns scale with width and up/down row steps cross sections cleanly", CraftingGridNavigation);
	}

	/// <summary>
	/// The asserts read the global InputMap, so the bindings are installed first. Later cases also
	/// rely on MenuPad.Ensure having been called.
	/// </summary>
	private static void FixedButtons()
	{
		InputBindings.Initialise();
		MenuPad.Ensure();

		SelfTest.Assert.True(InputMap.ActionGetEvents("ui_accept").Any(e => e is InputEventJoypadButton b && b.ButtonIndex == JoyButton.A), "A confirms");
		SelfTest.Assert.True(InputMap.ActionGetEvents("ui_cancel").Any(e => e is InputEventJoypadButton b && b.ButtonIndex == JoyButton.B), "B cancels");
		foreach (string action in new[] { "ui_up", "ui_down", "ui_left", "ui_right" })
		{
			// A stick motion event on a ui_ direction action would fire a step for every motion
			// event of one push. So the direction actions must carry only D-pad buttons, and the
			// stick goes through the repeater instead.
			SelfTest.Assert.False(InputMap.ActionGetEvents(action).Any(e => e is InputEventJoypadMotion), $"{action} has no stick (one push would step once per motion event)");
			SelfTest.Assert.True(InputMap.ActionGetEvents(action).Any(e => e is InputEventJoypadButton), $"{action} keeps its D-pad button");
		}

		(string action, JoyButton button)[] buttons =
		[
			("menu_page_prev", JoyButton.LeftShoulder),
			("menu_page_next", JoyButton.RightShoulder),
			("menu_pause", JoyButton.Start),
		];
		// Each pair names an action and the pad button it must carry as an InputEventJoypadButton
		// with that index.
		for (int i = 0; i < buttons.Length; i++)
		{
			(string action, JoyButton button) = buttons[i];
			SelfTest.Assert.True(InputMap.ActionGetEvents(action).Any(e => e is InputEventJoypadButton b && b.ButtonIndex == button), $"{action} is {button}");
		}
		// RT is an analogue axis, so it is checked as a joypad motion on TriggerRight rather than
		// as a button.
		SelfTest.Assert.True(InputMap.ActionGetEvents("menu_trigger_right").Any(e => e is InputEventJoypadMotion m && m.Axis == JoyAxis.TriggerRight), "RT is a menu trigger");

		// No venture key sits on Menu: it pauses, and the journal is on a pad the
		// player menu's own page.
		BindingSet defaults = InputBindings.Defaults;
		// Index 2 of a binding entry is the pad slot, as the journal, crafting and hotbar_next
		// checks below show. No catalogue action may default to the Start button there.
		foreach (InputBindings.Entry entry in InputBindings.Catalogue)
		{
			SelfTest.Assert.False(defaults[entry.Action][2] is { Kind: BindKind.PadButton, Code: (int)JoyButton.Start }, $"{entry.Action} is not on Menu: Menu pauses");
		}
		// A null pad slot means the action has no default pad binding at all.
		SelfTest.Assert.Equal<Bind?>(null, defaults["journal"][2], "the journal is a page of the player menu on a pad");
		SelfTest.Assert.Equal<Bind?>(null, defaults["crafting"][2], "and so is crafting");
		SelfTest.Assert.Equal<Bind?>(Bind.PadButton(JoyButton.DpadRight), defaults["hotbar_next"][2], "D-pad right steps the quick slots");

		// The drawn pad says so.
		SelfTest.Assert.Equal("Pause", GamepadDiagram.Callouts(defaults)[GamepadDiagram.Part.Start], "the drawn pad says Menu pauses");
	}

	/// <summary>
	/// IsBack accepts only a fresh press of Esc or B, and rejects echoes and releases. NavStep
	/// turns a pressed D-pad button or a ui_ direction action into a unit step, and gives Zero for
	/// anything else.
	/// </summary>
	private static void ReadingEvents()
	{
		MenuPad.Ensure();
		SelfTest.Assert.True(MenuPad.IsBack(new InputEventKey { Keycode = Key.Escape, Pressed = true }), "Esc backs out");
		SelfTest.Assert.False(MenuPad.IsBack(new InputEventKey { Keycode = Key.Escape, Pressed = true, Echo = true }), "but not a held Esc's repeat");
		SelfTest.Assert.True(MenuPad.IsBack(new InputEventJoypadButton { ButtonIndex = JoyButton.B, Pressed = true }), "B backs out");
		SelfTest.Assert.False(MenuPad.IsBack(new InputEventJoypadButton { ButtonIndex = JoyButton.B, Pressed = false }), "on the press, not the release");
		SelfTest.Assert.False(MenuPad.IsBack(new InputEventJoypadButton { ButtonIndex = JoyButton.A, Pressed = true }), "A does not");

		SelfTest.Assert.Equal(Vector2I.Down, MenuPad.NavStep(new InputEventJoypadButton { ButtonIndex = JoyButton.DpadDown, Pressed = true }), "D-pad down");
		SelfTest.Assert.Equal(Vector2I.Zero, MenuPad.NavStep(new InputEventJoypadButton { ButtonIndex = JoyButton.DpadDown, Pressed = false }), "not on its release");
		// An InputEventAction is how the repeater's steps arrive, so NavStep must count it as a
		// direction.
		SelfTest.Assert.Equal(Vector2I.Left, MenuPad.NavStep(new InputEventAction { Action = "ui_left", Pressed = true }), "a step the repeater sent");
		// An arrow key is the screens' own, so reading it here would count one
		// press twice.
		SelfTest.Assert.Equal(Vector2I.Zero, MenuPad.NavStep(new InputEventKey { Keycode = Key.Up, PhysicalKeycode = Key.Up, Pressed = true }), "an arrow key is the screens' own (they read it as a key), so it is not counted twice");
		SelfTest.Assert.Equal(Vector2I.Zero, MenuPad.NavStep(new InputEventJoypadButton { ButtonIndex = JoyButton.A, Pressed = true }), "A is no direction");
	}

	/// <summary>
	/// The repeater starts from its default state with nothing held. Each Step call takes the held
	/// direction, whether the press already stepped, and the frame time in seconds.
	/// </summary>
	private static void HeldDirectionRepeats()
	{
		MenuPad.Repeater repeater = default;
		// With a time of 0 the push itself returns the direction at once, before any timer runs.
		SelfTest.Assert.Equal(Vector2I.Down, repeater.Step(Vector2I.Down, pressStepsItself: false, 0f), "the stick steps on the push");

		// A second held: the repeater steps again at 0.4 s and then every 0.09 s.
		float elapsed = 0f;
		List<float> steps = [];
		// Simulates one second in 0.01 s ticks and records the elapsed time of each non-zero step.
		// The expected pattern is about 0.40, 0.49, 0.58, 0.67, 0.76, 0.85 and 0.94. Because the
		// float sums drift, the windows allow a tick of slack.
		while (elapsed < 1f)
		{
			elapsed += 0.01f;
			if (repeater.Step(Vector2I.Down, pressStepsItself: false, 0.01f) != Vector2I.Zero)
			{
				steps.Add(elapsed);
			}
		}
		// An empty list fails this check, and the message then prints -1 for the missing first
		// step.
		bool first = steps.Count > 0 && steps[0] is >= 0.389f and <= 0.411f;
		SelfTest.Assert.True(first, $"the first repeat comes after the delay ({(steps.Count > 0 ? steps[0] : -1f):0.00} s)");
		// Each gap between recorded repeats must be within 0.011 of 0.09, which is one 0.01 s tick
		// plus rounding.
		for (int i = 1; i < steps.Count; i++)
		{
			SelfTest.Assert.Near(0.09f, steps[i] - steps[i - 1], 0.011f, $"repeat {i} follows at the interval");
		}
		// Zero as input returns no step and clears the held direction. The next Step on this same
		// repeater therefore sees Right as new.
		SelfTest.Assert.Equal(Vector2I.Zero, repeater.Step(Vector2I.Zero, pressStepsItself: false, 0.01f), "letting go steps nowhere");

		// A D-pad press steps once and the repeater holds off until it lets go, or
		// a tap would step twice.
		MenuPad.Repeater fresh = default;
		// pressStepsItself: true means the D-pad event already stepped through NavStep. Returning Zero here
		// keeps a single tap from counting as two steps.
		SelfTest.Assert.Equal(Vector2I.Zero, fresh.Step(Vector2I.Up, pressStepsItself: true, 0f), "a D-pad press stepped on its own: no second step from the repeater");
		// This reuses the repeater released just above, so Right counts as a fresh push and steps
		// with no delay.
		SelfTest.Assert.Equal(Vector2I.Right, repeater.Step(Vector2I.Right, pressStepsItself: false, 0f), "a new direction steps at once");

		// The stick's pushing threshold lies outside its releasing one: a push past
		// half, held on until it drops below the release.
		SelfTest.Assert.Equal(Vector2I.Zero, MenuPad.StickDirection(new Vector2(0.4f, 0f), Vector2I.Zero), "under half way is not a push");
		SelfTest.Assert.Equal(Vector2I.Right, MenuPad.StickDirection(new Vector2(0.6f, 0.1f), Vector2I.Zero), "past half way is");
		SelfTest.Assert.Equal(Vector2I.Right, MenuPad.StickDirection(new Vector2(0.4f, 0f), Vector2I.Right), "easing off a little still holds it");
		SelfTest.Assert.Equal(Vector2I.Zero, MenuPad.StickDirection(new Vector2(0.3f, 0f), Vector2I.Right), "below the release it is let go");
		// Of the two axes, y at -0.7 is larger in size than x at 0.3, so the result is Up, which
		// has negative y.
		SelfTest.Assert.Equal(Vector2I.Up, MenuPad.StickDirection(new Vector2(0.3f, -0.7f), Vector2I.Zero), "the larger axis wins");
	}

	private static void FocusAndPages()
	{
		// First focusable: visible, enabled, and a button takes it.
		VBoxContainer box = new();
		// The box never enters the tree. Free in finally removes it together with all the children
		// added to it.
		try
		{
			box.AddChild(new Button { Text = "hidden", Visible = false });
			box.AddChild(new Label { Text = "words" });
			box.AddChild(new LineEdit());
			box.AddChild(new Button { Text = "disabled", Disabled = true });
			HBoxContainer row = new();
			box.AddChild(row);
			Button first = new() { Text = "first" };
			row.AddChild(first);
			box.AddChild(new Button { Text = "second" });
			// The expected control sits inside a nested HBoxContainer, so FirstFocusable must
			// search into child containers. It must also pass over the hidden button, the label,
			// the LineEdit and the disabled button that come first.
			SelfTest.Assert.Equal<Control>(first, MenuPad.FirstFocusable(box), "the first button a pad can press, past the hidden, the text field and the disabled");
		}
		finally
		{
			box.Free();
		}

		// The pages turn into one another with the shoulder buttons.
		SelfTest.Assert.Equal(MenuPage.Crafting, SessionHud.TurnPage(MenuPage.Inventory, +1), "RB turns from the bag to crafting");
		SelfTest.Assert.Equal(MenuPage.Journal, SessionHud.TurnPage(MenuPage.Inventory, -1), "LB from the bag wraps round to the journal");
		SelfTest.Assert.Equal(MenuPage.Inventory, SessionHud.TurnPage(MenuPage.Journal, +1), "and RB from the journal back to the bag");
	}

	private static void BagOnPad()
	{
		// Screens need a window to lay out and take input, so without one this case asserts
		// nothing.
		if (SelfTest.Host is not { } host || host.GetWindow() is null)
		{
			return;
		}
		PlayerInventory inventory = new() { Name = "Inventory" };
		host.AddChild(inventory);
		bool closed = false;
		// OnClose only flips the local flag, so the test can see when the screen asks to close.
		InventoryScreen screen = new() { Inventory = inventory, OnClose = () => closed = true };
		try
		{
			inventory.Main[0] = new ItemStack("wood_log", 10);
			host.AddChild(screen);
			FillsContent(screen, "the bag");
			// The private slot list is read by reflection to get the exact SlotView for main slots
			// 0 and 1.
			List<SlotView> slots = Field<List<SlotView>>(screen, "_slots");
			SlotView first = slots.First(v => v.Slot == SlotRef.Main(0));
			SlotView second = slots.First(v => v.Slot == SlotRef.Main(1));

			SelfTest.Assert.Equal<Control>(first, screen.PadFocus(), "a pad lands on the first slot of the pack");
			SelfTest.Assert.True(first.FocusMode == Control.FocusModeEnum.All, "bag slots take focus");

			// A on a slot takes the stack; on another, puts it down there.
			first._GuiInput(new InputEventJoypadButton { ButtonIndex = JoyButton.A, Pressed = true });
			SelfTest.Assert.Equal("wood_log", inventory.Cursor[0]?.ItemId, "A lifts the stack onto the cursor");
			second._GuiInput(new InputEventJoypadButton { ButtonIndex = JoyButton.A, Pressed = true });
			SelfTest.Assert.True(inventory.Cursor[0] is null && inventory.Main[1]?.ItemId == "wood_log", "A on another slot puts it down there");

			// X on a held slot opens its verbs; B shuts them and only them.
			second._GuiInput(new InputEventJoypadButton { ButtonIndex = JoyButton.X, Pressed = true });
			SelfTest.Assert.True(screen.HoldsKeys, "X opens the slot's verbs");
			// B goes to the screen's _Input. The order matters: the first B only closes the open
			// verbs, so closed stays false, and only the second B closes the bag.
			screen._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.B, Pressed = true });
			SelfTest.Assert.False(screen.HoldsKeys, "B shuts the verbs");
			SelfTest.Assert.False(closed, "and only them");
			screen._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.B, Pressed = true });
			SelfTest.Assert.True(closed, "B again closes the bag");
		}
		finally
		{
			// Both nodes are in the tree, so they are queued for deletion rather than freed at
			// once.
			screen.QueueFree();
			inventory.QueueFree();
		}
	}

	/// <summary>
	/// The HUD is built without a session and never enters the tree. A DeathScreen is put into its
	/// private _deathScreen field, which makes LocalDead true. Pressing world_map and calling the
	/// private ReadMapKeys must then leave _map null.
	/// </summary>
	private static void DeadKeysIgnored()
	{
		SessionHud hud = new() { Session = null, OnLeave = () => { }, OnSettings = () => { } };
		hud.BuildChat();
		FieldInfo death = typeof(SessionHud).GetField("_deathScreen", BindingFlags.NonPublic | BindingFlags.Instance)!;
		DeathScreen screen = new() { OnRespawn = () => { }, OnLeave = () => { } };
		death.SetValue(hud, screen);
		try
		{
			SelfTest.Assert.True((bool)typeof(SessionHud).GetProperty("LocalDead", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(hud)!, "a death screen counts as dead");
			Input.ActionPress("world_map");
			typeof(SessionHud).GetMethod("ReadMapKeys", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(hud, null);
			SelfTest.Assert.Equal<Node>(null, Field<Node>(hud, "_map"), "the map key opens nothing while dead");
		}
		finally
		{
			// Input.ActionPress changes global input state, so the action is released even when an
			// assert throws. Otherwise world_map would stay pressed for later cases.
			Input.ActionRelease("world_map");
			// The field is cleared before the screen and HUD are freed, so the HUD no longer
			// points at the freed screen.
			death.SetValue(hud, null);
			screen.Free();
			hud.Free();
		}
	}

	/// <summary>
	/// A page lays out the space the player menu hands it, between the rail and the
	/// edge of the frame, and its panel fills the width of the column it is given.
	/// </summary>
	private static void FillsContent(MenuScreen screen, string what)
	{
		// The null-forgiving read is backed by the explicit null assert on the next line.
		MarginContainer host = screen.GetNodeOrNull<MarginContainer>("MenuContent")!;
		SelfTest.Assert.True(host is not null, $"{what} has a content host");
		// The margins are fixed theme constants: 460 on the left to clear the rail, and 40 on the
		// right.
		SelfTest.Assert.Equal(460, host.GetThemeConstant("margin_left"), $"{what} starts the shared gap right of the rail");
		SelfTest.Assert.Equal(40, host.GetThemeConstant("margin_right"), $"{what} reaches the shared gap from the right edge");
		// The page's panel is taken to be the host's first child, and it must both fill and expand
		// horizontally.
		Control content = host.GetChild<Control>(0);
		SelfTest.Assert.True(content.SizeFlagsHorizontal.HasFlag(Control.SizeFlags.Fill) && content.SizeFlagsHorizontal.HasFlag(Control.SizeFlags.Expand), $"{what}'s panel fills the width");
	}

	private static void BuildMenuOnPad()
	{
		if (SelfTest.Host is not { } host || host.GetWindow() is null)
		{
			return;
		}
		PlayerInventory inventory = new() { Name = "Inventory" };
		host.AddChild(inventory);
		bool closed = false;
		BuildMode mode = BuildMode.Simple;
		// Each callback records into a local: closed for OnClose and mode for OnModeChanged.
		// SiteOf pins the build site to the origin.
		BuildMenu menu = new()
		{
			Inventory = inventory,
			SiteOf = () => Vector3.Zero,
			OnPick = _ => { },
			OnClose = () => closed = true,
			OnModeChanged = m => mode = m,
		};
		try
		{
			host.AddChild(menu);
			SelfTest.Assert.True(menu.PadFocus() is Button, "a pad lands on a tile");
			FillsContent(menu, "the build menu");

			// The rail leads with All, then Stations, then Foundations.
			SelfTest.Assert.Equal("All", BuildMenu.Categories[0].Category, "All leads the build menu rail");
			SelfTest.Assert.Equal("Stations", BuildMenu.Categories[1].Category, "Stations sits right below All as the first prerequisite");
			SelfTest.Assert.Equal("Foundations", BuildMenu.Categories[2].Category, "Foundations follows Stations");

			// On the pad the buttons wrap into rows, not one long line.
			GridContainer grid = Field<GridContainer>(menu, "_grid", typeof(BuildMenu));
			// The grid must have at least one column and fewer columns than there are plans, so
			// the tiles wrap into more than one row. The message counts one tile more than the
			// plans.
			SelfTest.Assert.True(grid.Columns >= 1 && grid.Columns < BuildPlans.All.Count, $"build menu wraps into multiple rows ({grid.Columns} columns for {BuildPlans.All.Count + 1} tiles)");

			// LB / RB step the category, X the mode.
			string first = Field<string>(null, "_category", typeof(BuildMenu));
			menu._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.RightShoulder, Pressed = true });
			string next = Field<string>(null, "_category", typeof(BuildMenu));
			SelfTest.Assert.True(first != next, $"RB steps the category ({first} to {next})");
			menu._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.LeftShoulder, Pressed = true });
			SelfTest.Assert.Equal(first, Field<string>(null, "_category", typeof(BuildMenu)), "LB steps it back");
			// The mode starts at Simple, so seeing Advanced proves that X switched it through
			// OnModeChanged.
			menu._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.X, Pressed = true });
			SelfTest.Assert.Equal(BuildMode.Advanced, mode, "X switches the placement mode");
			menu._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.B, Pressed = true });
			SelfTest.Assert.True(closed, "B closes the menu");
		}
		finally
		{
			menu.QueueFree();
			inventory.QueueFree();
		}
	}

	/// <summary>
	/// After the pad has been in use, an arrow key with nothing focused must land
	/// focus on the screen again, and moving the mouse must drop the focus edge the
	/// keys or the pad showed, while the hidden focus a click gives stays.
	/// </summary>
	private static void KeysAndMouseAfterPad()
	{
		if (SelfTest.Host is not { } host || host.GetWindow() is null)
		{
			return;
		}
		MenuPad.Ensure();
		// The Driver node goes into the tree next to the screen. From then on, events pushed
		// through the viewport reach it.
		MenuPad.Driver driver = new();
		VBoxContainer screen = new();
		Button first = new() { Text = "first" };
		Button second = new() { Text = "second" };
		screen.AddChild(first);
		screen.AddChild(second);
		host.AddChild(driver);
		host.AddChild(screen);
		try
		{
			// Enter registers the screen with MenuPad, and the finally block undoes this with
			// Leave before the nodes are freed.
			MenuPad.Enter(screen);
			Viewport viewport = host.GetViewport();
			// Focus is cleared first, so the arrow key below starts from nothing focused.
			viewport.GuiReleaseFocus();

			// An arrow key with nothing focused lands on the screen.
			viewport.PushInput(new InputEventKey { Keycode = Key.Down, PhysicalKeycode = Key.Down, Pressed = true });
			SelfTest.Assert.True(first.HasFocus(), "an arrow key with nothing focused lands on the first button (it did nothing once a mouse move had dropped the pad's focus)");

			// A nudge is not a move of the mouse, so the focus stays.
			viewport.PushInput(new InputEventMouseMotion { Relative = new Vector2(2, 0) });
			SelfTest.Assert.True(first.HasFocus(), "a nudge of the mouse leaves focus alone");
			viewport.PushInput(new InputEventMouseMotion { Relative = new Vector2(30, 0) });
			SelfTest.Assert.False(first.HasFocus(), "moving the mouse drops the focus edge the keys or the pad left");

			// A hidden focus, the kind a click gives, stays up for the click's sake.
			second.GrabFocus();
			viewport.PushInput(new InputEventMouseMotion { Relative = new Vector2(30, 0) });
			SelfTest.Assert.True(second.HasFocus(), "focus a click gave (hidden) stays: taking it mid-click cancels the click");
		}
		finally
		{
			MenuPad.Leave(screen);
			screen.Free();
			driver.Free();
		}
	}

	/// <summary>CraftingScreen grid nav: wide panes add columns, up/down crosses sections cleanly.</summary>
	private static void CraftingGridNavigation()
	{
		// ColumnsForWidth never returns fewer than one column: 100 px gives 1, and widths of 480
		// and 820 must give at least 3 and then more.
		SelfTest.Assert.Equal(1, CraftingScreen.ColumnsForWidth(100f), "narrow pane clamps to 1 column");
		int medium = CraftingScreen.ColumnsForWidth(480f);
		int wide = CraftingScreen.ColumnsForWidth(820f);
		SelfTest.Assert.True(medium >= 3, $"medium pane fits at least 3 columns (got {medium})");
		SelfTest.Assert.True(wide > medium, $"wider pane fits more columns ({wide} > {medium})");

		// This describes two sections of 5 and 4 items laid out in 3 columns. Flat indices give
		// section one rows [0,1,2] and [3,4], and section two rows [5,6,7] and [8]. So down from 2
		// clamps to 4, down from 3 crosses to 5, and up from 7 clamps to 4.
		int[] counts = [5, 4];

		SelfTest.Assert.Equal(3, CraftingScreen.StepGridRow(0, 1, 3, counts), "down from (0,0) lands on (1,0)");
		SelfTest.Assert.Equal(4, CraftingScreen.StepGridRow(2, 1, 3, counts), "down from (0,2) clamps to last item in partial row");
		SelfTest.Assert.Equal(5, CraftingScreen.StepGridRow(3, 1, 3, counts), "down from last row crosses into next section same column");
		SelfTest.Assert.Equal(6, CraftingScreen.StepGridRow(4, 1, 3, counts), "down from col 1 crosses into next section col 1");
		SelfTest.Assert.Equal(8, CraftingScreen.StepGridRow(6, 1, 3, counts), "down from (0,1) in section 2 clamps to single item in last row");
		SelfTest.Assert.Equal(8, CraftingScreen.StepGridRow(8, 1, 3, counts), "down at bottom stays put");
		SelfTest.Assert.Equal(0, CraftingScreen.StepGridRow(0, -1, 3, counts), "up at top stays put");
		SelfTest.Assert.Equal(4, CraftingScreen.StepGridRow(7, -1, 3, counts), "up from col 2 in section 2 clamps to partial last row of section 1");
		SelfTest.Assert.Equal(3, CraftingScreen.StepGridRow(5, -1, 3, counts), "up from col 0 in section 2 lands on col 0 of section 1 last row");
		SelfTest.Assert.Equal(5, CraftingScreen.StepGridRow(8, -1, 3, counts), "up from col 0 in section 2 row 1 lands on col 0 row 0");
	}

	/// <summary>
	/// The helper looks up a non-public instance or static field on the given type, or on the
	/// target's runtime type if none is given. It throws MissingFieldException naming the type and
	/// field when the lookup fails. It then casts the value to T.
	/// </summary>
	private static T Field<T>(object target, string name, Type? type = null) =>
		(T)((type ?? target.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
			?? throw new MissingFieldException((type ?? target.GetType()).Name, name)).GetValue(target)!;
}
