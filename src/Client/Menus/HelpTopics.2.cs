/*
 * Builds the in-game help as plain data. Build calls ten private topic factories in a fixed order
 * and returns their HelpTopic records in a new array. Each factory assembles a title, a one-line
 * summary and a sequence of HelpBlock values made from HelpParagraph, HelpHeading and HelpKeys
 * blocks. Key names come through K, which asks ActionKeys for the action's current binding, and
 * table rows go through Keys, which packs (label, description) pairs into one HelpKeys block. The
 * bindings are read and concatenated into the strings while Build runs, so a caller that rebinds a
 * control must call Build again before the new key shows in the text.
 */
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// The written help. Every key string in here comes from <see cref="ActionKeys"/>, so rebinding a
/// control keeps the page true.
/// </summary>
public static class HelpTopics
{
    /// <summary>
    /// Creates a new array on every call rather than caching one, so each call reads the key
    /// bindings again through K and rebuilds every string. The ten entries always come in this
    /// order: index 0 is Getting started and index 9 is Hosting &amp; joining. Each topic is a
    /// separate factory method, and a factory that is not listed here is never built. The array is
    /// returned as an IReadOnlyList, so callers get the topics through that read-only interface.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Build() => new[]
    {
        GettingStarted(),
        Movement(),
        Vitals(),
        Inventory(),
        Crafting(),
        Combat(),
        Resources(),
        Vehicles(),
        MapAndJournal(),
        Multiplayer(),
    };

    /// <summary>The key currently bound to an action, for writing it into a sentence.</summary>
    private static string K(string action) => ActionKeys.Of(action);

    /// <summary>
    /// Packs any number of (Keys, Does) pairs into a single HelpKeys block, and params lets each
    /// topic write its rows inline. The first item of each pair is the left-hand label, which may
    /// be a binding from K, a concatenation of several bindings, or fixed text such as a menu name.
    /// The second item is the explanation. The array goes to the HelpKeys constructor as it was
    /// written.
    /// </summary>
    private static HelpKeys Keys(params (string Keys, string Does)[] rows) => new(rows);

    // ------------------------------------------------------------------ Start

    private static HelpTopic GettingStarted()
    {
        // The first two tables use numbered steps and main-menu labels as their left-hand text
        // rather than key names, so their wording never changes with bindings. Only the IN GAME
        // table goes through K. It has one row for each of the five actions toggle_mouse_capture,
        // inventory, crafting, world_map and journal, and each row shows whatever key that action
        // is bound to when Build runs.
        return new HelpTopic("Getting started", "Survivors, worlds and the main menu", new HelpBlock[]
        {
            new HelpParagraph(
                "Zalteno is a survival game on a generated archipelago. You play a survivor; the world is a "
                + "separate save that one or more survivors can visit."),

            new HelpHeading("YOUR FIRST GAME"),
            Keys(
                ("1. SURVIVORS", "Create a survivor: a name and a body. WORLDS and JOIN GAME stay greyed out until you have one."),
                ("2. WORLDS", "Create a world, or pick one you have already made. Choose a seed and a preset; the same seed always gives the same islands."),
                ("3. Play", "Loading takes a moment the first time. After that, CONTINUE on the main menu drops you straight back into the last world.")),

            new HelpHeading("THE MAIN MENU"),
            Keys(
                ("CONTINUE", "Resume the last world with the active survivor. Only shown once you have played."),
                ("WORLDS", "Host or explore your own worlds."),
                ("JOIN GAME", "Connect to someone else's world by address and port."),
                ("SURVIVORS", "Create, switch and customise survivors."),
                ("SETTINGS", "Display, graphics, audio, controls, and your name and hosting defaults."),
                ("UPDATES", "Check for a newer release. Zalteno only contacts the update server if you allow it."),
                ("HELP", "These guides.")),

            new HelpHeading("IN GAME"),
            Keys(
                (K("toggle_mouse_capture"), "Free the mouse cursor, or take it back for looking round."),
                (K("inventory"), "Open the bag."),
                (K("crafting"), "Open crafting."),
                (K("world_map"), "Open the map."),
                (K("journal"), "Open the journal.")),
        });
    }

    // ---------------------------------------------------------------- Movement

    private static HelpTopic Movement()
    {
        // The first row joins the four movement bindings in forward, left, back, right order with
        // single spaces. If those actions returned W, A, S and D, the cell would read "W A S D".
        // The lean row joins two bindings with " / ". The CAMERA rows for the mouse wheel and
        // arrow keys are fixed text, so they read the same whatever is bound. The closing
        // paragraph refers to the settings pages by name only.
        return new HelpTopic("Movement & camera", "Walking, sprinting, leaning and the view", new HelpBlock[]
        {
            new HelpHeading("ON FOOT"),
            Keys(
                (K("move_forward") + " " + K("move_left") + " " + K("move_back") + " " + K("move_right"),
                    "Move."),
                (K("jump"), "Jump. Costs stamina."),
                (K("sprint"), "Hold to sprint. Drains stamina and makes you hungrier and thirstier."),
                (K("walk"), "Hold to walk slowly."),
                (K("crouch"), "Crouch."),
                (K("lean_left") + " / " + K("lean_right"), "Lean left or right to look round cover.")),

            new HelpHeading("CAMERA"),
            Keys(
                (K("toggle_first_person"), "Switch between first and third person."),
                ("Mouse wheel", "Move the camera closer or further away in third person."),
                ("Arrow keys", "Look round without the mouse.")),

            new HelpParagraph(
                "Mouse speed, smoothing and field of view are under SETTINGS → Controls and Display. "
                + "Every key above can be rebound in SETTINGS → Controls."),
        });
    }

    // ------------------------------------------------------------------ Vitals

    private static HelpTopic Vitals()
    {
        // Calls K nowhere, so this page reads the same under any bindings. The opening paragraph
        // speaks of six meters plus air, and the THE METERS table has seven rows to match, one per
        // meter, each with its short on-screen label first. Figures such as about 24 seconds of
        // air and a drain twenty times slower on Easy are written into the prose as literals and
        // are not computed from game values. The STAYING WARM heading is followed by a paragraph
        // rather than a table.
        return new HelpTopic("Vitals & survival", "Health, stamina, sanity, comfort, hunger and thirst", new HelpBlock[]
        {
            new HelpParagraph(
                "Six meters along the bottom left of the screen track how your survivor is doing. A seventh, "
                + "air, appears only while you are underwater."),

            new HelpHeading("THE METERS"),
            Keys(
                ("HP  Health", "Physical condition. Falls from combat, fire, freezing, heatstroke, starvation "
                    + "and dehydration. Recovers with food, dressings and rest by a fire."),
                ("STM  Stamina", "Spent by sprinting, swimming, jumping and fighting. Comes back when you stand "
                    + "still or walk, after a short pause."),
                ("SAN  Sanity", "Falls in the dark, at night, in extreme cold and when something is stalking you. "
                    + "Daylight and campfires restore it."),
                ("COMF  Comfort", "How well your clothing matches the weather. Underdressed in the cold, "
                    + "overdressed in the heat or soaked through all lower it."),
                ("HUN  Hunger", "Drains slowly all the time, faster when you sprint. Eat cooked food, rations "
                    + "or forage."),
                ("THI  Thirst", "Drains faster in heat and when sprinting. Drink clean or boiled water."),
                ("AIR", "Your breath underwater. It empties in about 24 seconds; surface to refill it.")),

            new HelpHeading("DIFFICULTY"),
            Keys(
                ("Easy", "Hunger and thirst drain about twenty times slower, starving does little harm, and "
                    + "there is no bleeding or pain."),
                ("Survival", "Full hunger and thirst, real starvation damage, bleeding from bad wounds until "
                    + "they clot or are bandaged, and pain that slows you until you take a painkiller.")),

            new HelpHeading("STAYING WARM"),
            new HelpParagraph(
                "Clothing in the head, chest, torso, legs and feet slots adds warmth, and wind and rain take it "
                + "away. Standing by a campfire or holding a torch warms you at once and leaves heat in your "
                + "clothes for a few minutes after you step away."),
        });
    }

    // -------------------------------------------------------------- Inventory

    private static HelpTopic Inventory()
    {
        // K("inventory") is spliced into the opening sentence, so the paragraph names whatever key
        // opens the bag when Build runs. In the hotbar table, "1 – 9" is literal text. The
        // whole-stack row puts "Shift + " in front of the drop_item binding, giving "Shift + Q" if
        // drop_item were bound to Q. The MOVING THINGS table describes mouse gestures only and
        // makes no lookups.
        return new HelpTopic("Inventory & hotbar", "The bag, worn gear and what you carry", new HelpBlock[]
        {
            new HelpParagraph(
                "Open the bag with " + K("inventory") + ". It has a grid for carried items, slots for worn "
                + "gear, and a cursor that holds whatever you are moving."),

            new HelpHeading("CAPACITY"),
            new HelpParagraph(
                "The grid is nine slots wide. Its size comes from what you wear: a satchel adds 10 slots, "
                + "a hiking pack 20 and a military rucksack 30, and some jackets and trousers add a few "
                + "more. Take a pack off and anything in the slots that vanish moves to the room that is "
                + "left, or onto the ground."),

            new HelpHeading("THE HOTBAR"),
            new HelpParagraph(
                "The hotbar is the top row of the grid, not a separate place. Move something into the top "
                + "row and it is ready; the number keys work whether the bag is open or shut."),
            Keys(
                ("1 – 9", "Choose a hotbar slot."),
                (K("drop_item"), "Throw one of the selected item."),
                ("Shift + " + K("drop_item"), "Throw the whole selected stack."),
                (K("interact"), "Pick up the item you are looking at.")),

            new HelpHeading("MOVING THINGS"),
            Keys(
                ("Left-click", "Pick up a stack, or put the one you are holding down. Dragging does the same."),
                ("Right-click a slot", "Menu: use, split, take one, move, drop."),
                ("Right-click while carrying", "Deal a single item into the slot."),
                ("Shift-click", "Send it where it obviously goes: hotbar ↔ storage, worn → bag."),
                ("Ctrl-click", "Take half the stack."),
                ("Double-click", "Wear or use it."),
                ("Click outside the window", "Throw the carried stack into the world.")),

            new HelpParagraph(
                "Closing the bag with something on the cursor puts it back in the grid, or on the ground if "
                + "it does not fit. Nothing is lost."),
        });
    }

    // --------------------------------------------------------------- Crafting

    private static HelpTopic Crafting()
    {
        // Only the opening paragraph looks up a binding, through K("crafting"), and everything
        // else on the page is fixed text. Each HelpHeading is placed directly before the table or
        // paragraph it introduces. The final paragraph follows the stations table without a
        // heading of its own. Any new section here should keep the same heading-then-content
        // order.
        return new HelpTopic("Crafting & stations", "Recipes, work queues and workbenches", new HelpBlock[]
        {
            new HelpParagraph(
                "Open crafting with " + K("crafting") + ". Recipes you can make show in full; the rest are "
                + "greyed out and say what is missing."),

            new HelpHeading("HOW CRAFTING WORKS"),
            Keys(
                ("Takes time", "Crafting is a queue. Starting a job takes its ingredients out of your bag "
                    + "straight away, and jobs run one after another."),
                ("Cancel", "Cancelling a job gives back everything it cost."),
                ("Stations", "Some recipes need a station within reach. Walk away mid-job and the job pauses, "
                    + "keeping its materials, and carries on when you return.")),

            new HelpHeading("THE THREE STATIONS"),
            Keys(
                ("Campfire", "Built by hand from stone and wood. Cooks meat, warms you, and steadies your nerves."),
                ("Workbench", "Built by hand from logs and rope. Unlocks tools, the satchel and building pieces."),
                ("Forge", "Can only be built at a workbench. Turns scrap metal into nails and, later, smelts "
                    + "ore into ingots.")),

            new HelpParagraph(
                "Simple things — rope, a bandage, a torch, the campfire and the workbench themselves — "
                + "need only your hands."),
        });
    }

    // ----------------------------------------------------------------- Combat

    private static HelpTopic Combat()
    {
        // The mouse buttons in the MELEE and FIREARMS tables are written as literal text. Only the
        // reload and fire_mode rows come from K. The tap and hold rows both label the left button
        // and differ only in their bracketed wording. After the TOOLS heading, two HelpParagraph
        // blocks close the array in a row as separate blocks with no heading between them.
        return new HelpTopic("Combat", "Melee, shoving and firearms", new HelpBlock[]
        {
            new HelpHeading("MELEE"),
            Keys(
                ("Left-click (tap)", "Slash. Tap again once the swing ends for a chop."),
                ("Left-click (hold)", "Wind up a heavy blow. You slow down and cannot sprint or jump while it "
                    + "charges. Release to strike harder and wider."),
                ("Middle-click", "Shove with both hands whatever you are holding. Pushes creatures and light "
                    + "vehicles back and makes room.")),

            new HelpParagraph(
                "Every swing costs stamina, and a charge drains it as you hold. With none "
                + "left you cannot swing at all, and the screen tells you so under the crosshair. Getting hit and "
                + "knocked back cancels your swing."),

            new HelpHeading("FIREARMS"),
            Keys(
                ("Right-click", "Aim."),
                ("Left-click", "Fire."),
                (K("reload"), "Reload."),
                (K("fire_mode"), "Change fire mode, on guns that have more than one.")),

            new HelpHeading("TOOLS"),
            new HelpParagraph(
                "Axes fell trees, pickaxes break stone and ore, and a hammer opens the build menu. Swing the "
                + "tool at what you want to work; better tools are needed for harder ore."),

            new HelpParagraph(
                "Killing creatures and landing headshots steadies your sanity."),
        });
    }

    // -------------------------------------------------------------- Resources

    private static HelpTopic Resources()
    {
        // K("interact") is inlined in the TIMBER paragraph. The read-out shortcut Alt+F3 in the
        // closing paragraph is literal text, the same string the OTHER table of the map page uses.
        // The THE RINGS and TOOL TIERS tables have four rows each. The rings run from the start
        // island outward, and the tiers run from Improvised up to Obsidian.
        return new HelpTopic("Resources & progression", "Trees, ore and what lies further out", new HelpBlock[]
        {
            new HelpHeading("TIMBER"),
            new HelpParagraph(
                "Chop a tree and it falls for real; the felled trunk and branches can be picked up with "
                + K("interact") + ". Stand clear of where it is going."),

            new HelpHeading("ORE AND STONE"),
            new HelpParagraph(
                "Deposits are rocks and veins. What a deposit gives depends on how far from the start you "
                + "are, and each kind needs a tool of a high enough tier to break."),

            new HelpHeading("THE RINGS"),
            Keys(
                ("Start island", "Flint and clay."),
                ("Near isles", "Adds coal and copper, and every deposit pays a little more."),
                ("Far isles", "Adds iron."),
                ("Outer reaches", "Adds obsidian, with the richest deposits.")),

            new HelpHeading("TOOL TIERS"),
            Keys(
                ("Improvised", "Wood and scrap metal. Your starting axe and hammer."),
                ("Frontier", "Flint, clay, coal and copper. Flint pickaxe and copper tools; needs a workbench."),
                ("Smelted", "Iron, hardwood and leather. Needs a forge."),
                ("Obsidian", "Obsidian edge axes and pickaxes, from the outer reaches.")),

            new HelpParagraph(
                "Entering a new region writes its name, ring and what it holds to the message log. The "
                + "location read-out (Alt+F3) shows the same."),
        });
    }

    // --------------------------------------------------------------- Vehicles

    private static HelpTopic Vehicles()
    {
        // Uses move_forward, move_back, move_left and move_right in both the CARS and HELICOPTERS
        // tables, joined in pairs with " / ". Rebinding one of them changes these rows and the
        // movement page together. Seat switching, Shift, Space, Ctrl and the mouse are literal
        // labels. The interact, vehicle_engine, vehicle_lights, vehicle_flir and
        // vehicle_flight_mode rows come from K. Boats get a paragraph rather than a table, and two
        // paragraphs stand outside the car and helicopter tables.
        return new HelpTopic("Vehicles", "Cars, helicopters, boats and craft", new HelpBlock[]
        {
            new HelpHeading("GETTING IN AND OUT"),
            Keys(
                (K("interact"), "Look at a door or seat and press to get in. Press to get out; if you are "
                    + "flying or driving fast, hold it, so you never bail out by accident."),
                ("F1, F2 …", "Move to another seat. The seat map at the top right shows which seats are free."),
                (K("vehicle_engine"), "Engine on or off. Helicopters take about eight seconds to spool up."),
                ("Shift", "Boost.")),

            new HelpParagraph(
                "Whoever sits at the controls has empty hands: no tool or gun is drawn, and the right mouse "
                + "button is a free look instead of aiming."),

            new HelpHeading("CARS"),
            Keys(
                (K("move_forward") + " / " + K("move_back"), "Throttle, and brake then reverse."),
                (K("move_left") + " / " + K("move_right"), "Steer. The lock shrinks as you speed up."),
                ("Space", "Handbrake while moving. When stopped, latches or releases the parking brake."),
                (K("vehicle_lights"), "Lights: off, running lights, headlights.")),

            new HelpHeading("HELICOPTERS"),
            Keys(
                ("Space / Ctrl", "Climb and descend. Let go and it holds height."),
                (K("move_forward") + " / " + K("move_back"), "Nose down to go, nose up to brake."),
                (K("move_left") + " / " + K("move_right"), "Roll: slide sideways in a hover, bank at speed."),
                ("Mouse left / right", "Turn the nose."),
                (K("vehicle_flir"), "Open or close the thermal camera. Mouse aims it, wheel zooms, left-click "
                    + "swaps white-hot and black-hot."),
                (K("vehicle_flight_mode"), "Swap easy and advanced flight. The choice is remembered.")),

            new HelpParagraph(
                "Boats are crewed standing: the coxswain steers and works the throttle, the mate stands "
                + "alongside. A repaired vehicle can be pushed with a middle-click shove; a wreck cannot."),
        });
    }

    // --------------------------------------------------------------- Map etc.

    private static HelpTopic MapAndJournal()
    {
        // The zoom row joins the map_zoom_in and map_zoom_out bindings with " / ". In THE PLAYER
        // MENU table, three of the four rows take their key from K and use just the page name as
        // the description. The repair row uses the literal "R" and a full sentence instead. Alt+F2
        // and Alt+F3 in OTHER are also fixed text.
        return new HelpTopic("Map & journal", "Finding your way and keeping track", new HelpBlock[]
        {
            new HelpHeading("MAP"),
            Keys(
                (K("world_map"), "Open and close the map."),
                (K("map_zoom_in") + " / " + K("map_zoom_out"), "Zoom in and out.")),

            new HelpHeading("JOURNAL"),
            new HelpParagraph(
                "Open the journal with " + K("journal") + ". It holds survival directives, which are your "
                + "goals as you progress, and the lore notes you recover from the world."),

            new HelpHeading("THE PLAYER MENU"),
            Keys(
                (K("inventory"), "Inventory"),
                (K("crafting"), "Crafting"),
                ("R", "Repair worn and broken gear at a workbench."),
                (K("journal"), "Journal")),
            new HelpParagraph(
                "The rail on the left of these pages switches between them, so you do not have to close one "
                + "to open another."),

            new HelpHeading("OTHER"),
            Keys(
                ("Alt+F2", "Weather read-out."),
                ("Alt+F3", "Location and region read-out.")),
        });
    }

    // ------------------------------------------------------------ Multiplayer

    private static HelpTopic Multiplayer()
    {
        // Makes no K lookups. The port row concatenates the int literal 27015 into the string,
        // which the language turns into text through ToString, so the row reads "The default is
        // 27015." The number is not read from any setting here. The quotation marks around the
        // router option are escaped with backslashes so that the option's label appears in quotes
        // on the page.
        return new HelpTopic("Hosting & joining", "Playing with other people", new HelpBlock[]
        {
            new HelpHeading("HOSTING"),
            new HelpParagraph(
                "Any world can be shared. Start it from WORLDS and other players can join while you play. The "
                + "host's computer runs the world, so everyone's game is only as steady as the host's "
                + "connection."),
            Keys(
                ("Port", "The default is " + 27015 + ". Change it in the world's "
                    + "setup, or in SETTINGS → Player & Network."),
                ("Router", "Players outside your home network need that port opened to your computer. Leave "
                    + "\"Open the port on my router\" ticked and Zalteno asks the router for it (UPnP)."),
                ("Firewall", "Allow Zalteno through the Windows firewall if asked.")),

            new HelpHeading("JOINING"),
            Keys(
                ("JOIN GAME", "Enter the host's address and port. You need a survivor first."),
                ("Version", "You and the host must run the same release. If the join is refused, check UPDATES.")),

            new HelpParagraph(
                "The host decides who can join and what they can do. Your own survivor and settings stay on "
                + "your computer."),
        });
    }
}
