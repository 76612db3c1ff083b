/*
 * Builds the in-game help as a list of topics. Each topic is a title, a subtitle and an ordered
 * array of blocks: paragraphs, headings and key tables. Build calls every topic method in turn,
 * and each one builds its blocks on the spot, asking K for the current name of each bound action
 * as it goes. The returned pages are therefore a snapshot of the bindings at the moment Build ran.
 * Two helpers register input before reading it, so that player and vehicle actions have names even
 * when nothing else has created them yet.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;


/// <summary>
/// The help pages. Key names are looked up from the bindings, so a rebound key is
/// what the pages say.
/// </summary>
public static class HelpTopics
{
    /// <summary>
    /// Returns a new array of ten topics on every call, in the order listed here. All key lookups
    /// happen while this array is filled, so a caller that wants pages matching a later rebinding
    /// has to call Build again rather than keep the old list.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Build() => new[]
    {
        GettingStarted(), Movement(), Vitals(), Inventory(), Crafting(), Combat(),
        Resources(), Vehicles(), MapAndJournal(), Multiplayer(),
    };

    // ----- key names, read from the current bindings -----

    static string K(string action) => ActionKeys.Of(action);

    /// <summary>
    /// The sit key, with the action registered first. sit is a player action the
    /// menu may never register on its own, and a missing action reads as the
    /// fallback rather than an error.
    /// </summary>
    static string SitKey()
    {
        // Must run before the lookup on the next line. Because Movement calls SitKey each time
        // Build runs, this registration is requested on every rebuild of the pages, not just the
        // first.
        PlayerController.EnsureSitAction();
        // Same lookup as every other row once the action exists, so a rebound sit key shows up
        // like any other binding.
        return K("sit");
    }

    /// <summary>
    /// A vehicle binding, with its group registered first. Vehicles register
    /// their own input when they are built, so before any vehicle has been made
    /// the menu would otherwise read the fallbacks.
    /// </summary>
    static string VehicleKey(string action)
    {
        // Runs on every VehicleKey call, so one build of the Vehicles page requests it four times:
        // once for each of the throttle, brake and two steering lookups.
        VehicleInput.Ensure();
        // After Ensure, the vehicle action reads like any player action, through the same K
        // lookup.
        return K(action);
    }

    /// <summary>
    /// Turns inline (label, description) pairs into one key table, so topic methods can list rows
    /// directly without building an array by hand. Rows keep the order they are passed in. A label
    /// may be a fixed string such as "Left-click" or a key name read through K or one of the
    /// registering helpers.
    /// </summary>
    static HelpKeys Keys(params (string Action, string Does)[] rows) => new(rows);

    /// <summary>
    /// Only the IN GAME table reads bindings. The first two tables use fixed labels because they
    /// name main-menu buttons, not keys. The five in-game actions are looked up again here,
    /// separately from the other pages that name them, so each page reflects the bindings at the
    /// same Build call.
    /// </summary>
    static HelpTopic GettingStarted() => new(
        "Getting started",
        "Survivors, worlds and the main menu",
        new HelpBlock[]
        {
            new HelpParagraph("Zalteno is a survival game on a generated archipelago. You play a survivor; the world is a separate save that one or more survivors can visit."),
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
                ("HELP", "These guides."),
                ("CREDITS", "The people and projects the game is built from, trademark notices and the open-source licences.")),
            new HelpHeading("IN GAME"),
            Keys(
                (K("toggle_mouse_capture"), "Free the mouse cursor, or take it back for looking round."),
                (K("inventory"), "Open the bag."),
                (K("crafting"), "Open crafting."),
                (K("world_map"), "Open the map."),
                (K("journal"), "Open the journal.")),
        });

    /// <summary>
    /// The first row joins four separate lookups with spaces into one label, so with four bound
    /// keys it reads like "W A S D". The lean row joins two lookups with " / ". The mouse wheel and
    /// arrow keys rows are fixed text and do not change if those inputs are rebound.
    /// </summary>
    static HelpTopic Movement() => new(
        "Movement & camera",
        "Walking, sprinting, leaning and the view",
        new HelpBlock[]
        {
            new HelpHeading("ON FOOT"),
            Keys(
                ($"{K("move_forward")} {K("move_left")} {K("move_back")} {K("move_right")}", "Move."),
                (K("jump"), "Jump. Costs stamina."),
                (K("sprint"), "Hold to sprint. Drains stamina and makes you hungrier and thirstier."),
                (K("walk"), "Hold to walk slowly."),
                (K("crouch"), "Crouch."),
                (K("lean_left") + " / " + K("lean_right"), "Lean left or right to look round cover."),
                (SitKey(), "Sit down on the ground; again for the next pose. Move or jump to get up. Left alone for two minutes, you sit down by yourself.")),
            new HelpHeading("CAMERA"),
            Keys(
                (K("toggle_first_person"), "Switch between first and third person."),
                ("Mouse wheel", "Move the camera closer or further away in third person."),
                ("Arrow keys", "Look round without the mouse.")),
            new HelpParagraph("Mouse speed, smoothing and field of view are under SETTINGS → Controls and Display. Every key above can be rebound in SETTINGS → Controls."),
        });

    /// <summary>
    /// Makes no key lookups at all. Every label and sentence here is fixed text, so rebinding has
    /// no effect on this page. The meter labels pair an abbreviation with a name, separated by two
    /// spaces, inside one label string.
    /// </summary>
    static HelpTopic Vitals() => new(
        "Vitals & survival",
        "Health, stamina, sanity, comfort, hunger and thirst",
        new HelpBlock[]
        {
            new HelpParagraph("Six meters along the bottom left of the screen track how your survivor is doing. A seventh, air, appears only while you are underwater."),
            new HelpHeading("THE METERS"),
            Keys(
                ("HP  Health", "Physical condition. Falls from combat, fire, freezing, heatstroke, starvation and dehydration. Recovers with food, dressings and rest by a fire."),
                ("STM  Stamina", "Spent by sprinting, swimming, jumping and fighting. Comes back when you stand still or walk, after a short pause."),
                ("SAN  Sanity", "Falls in the dark, at night, in extreme cold and when something is stalking you. Daylight and campfires restore it."),
                ("COMF  Comfort", "How well your clothing matches the weather. Underdressed in the cold, overdressed in the heat or soaked through all lower it."),
                ("HUN  Hunger", "Drains slowly all the time, faster when you sprint. Eat cooked food, rations or forage."),
                ("THI  Thirst", "Drains faster in heat and when sprinting. Drink clean or boiled water."),
                ("AIR", "Your breath underwater. It empties in about 24 seconds; surface to refill it.")),
            new HelpHeading("DIFFICULTY"),
            Keys(
                ("Easy", "Hunger and thirst drain about twenty times slower, starving does little harm, and there is no bleeding or pain."),
                ("Survival", "Full hunger and thirst, real starvation damage, bleeding from bad wounds until they clot or are bandaged, and pain that slows you until you take a painkiller.")),
            new HelpHeading("STAYING WARM"),
            new HelpParagraph("Clothing in the head, chest, torso, legs and feet slots adds warmth, and wind and rain take it away. Standing by a campfire or holding a torch warms you at once and leaves heat in your clothes for a few minutes after you step away."),
        });

    /// <summary>
    /// The inventory key is spliced into the opening paragraph by concatenation, so the sentence
    /// reads correctly whatever it is bound to. The drop row is used twice, once plain and once
    /// behind a fixed "Shift + " prefix, so both rows follow one binding. The number keys and mouse
    /// actions are fixed labels.
    /// </summary>
    static HelpTopic Inventory() => new(
        "Inventory & hotbar",
        "The bag, worn gear and what you carry",
        new HelpBlock[]
        {
            new HelpParagraph("Open the bag with " + K("inventory") + ". It has a grid for carried items, slots for worn gear, and a cursor that holds whatever you are moving."),
            new HelpHeading("CAPACITY"),
            new HelpParagraph("The grid is nine slots wide. Its size comes from what you wear: a satchel adds 10 slots, a hiking pack 20 and a military rucksack 30, and some jackets and trousers add a few more. Take a pack off and anything in the slots that vanish moves to the room that is left, or onto the ground."),
            new HelpHeading("THE HOTBAR"),
            new HelpParagraph("The hotbar is the top row of the grid, not a separate place. Move something into the top row and it is ready; the number keys work whether the bag is open or shut."),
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
            new HelpParagraph("Closing the bag with something on the cursor puts it back in the grid, or on the ground if it does not fit. Nothing is lost."),
        });

    /// <summary>
    /// The crafting key in the opening paragraph is the only binding on this page. The station
    /// tables are fixed text with no lookups, so the page does not change with rebinding apart from
    /// that one name.
    /// </summary>
    static HelpTopic Crafting() => new(
        "Crafting & stations",
        "Recipes, work queues and workbenches",
        new HelpBlock[]
        {
            new HelpParagraph("Open crafting with " + K("crafting") + ". Recipes you can make show in full; the rest are greyed out and say what is missing."),
            new HelpHeading("HOW CRAFTING WORKS"),
            Keys(
                ("Takes time", "Crafting is a queue. Starting a job takes its ingredients out of your bag straight away, and jobs run one after another."),
                ("Cancel", "Cancelling a job gives back everything it cost."),
                ("Stations", "Some recipes need a station within reach. Walk away mid-job and the job pauses, keeping its materials, and carries on when you return.")),
            new HelpHeading("THE THREE STATIONS"),
            Keys(
                ("Campfire", "Built by hand from stone and wood. Cooks meat, warms you, and steadies your nerves."),
                ("Workbench", "Built by hand from logs and rope. Unlocks tools, the satchel and building pieces."),
                ("Forge", "Can only be built at a workbench. Turns scrap metal into nails and, later, smelts ore into ingots."),
                ("Gunsmith's Bench", "Built at a workbench from forge iron. Makes rounds, magazines and muzzle devices, and the flare pistol.")),
            new HelpParagraph("Simple things — rope, a bandage, a torch, the campfire and the workbench themselves — need only your hands."),
        });

    /// <summary>
    /// The fire_mode key appears twice, once as a table label and once inside the tools paragraph.
    /// Both come from separate K calls in the same build, so they always name the same key.
    /// Mouse-button rows are fixed strings, because aiming and firing are not looked up through the
    /// bindings here.
    /// </summary>
    static HelpTopic Combat() => new(
        "Combat",
        "Melee, shoving and firearms",
        new HelpBlock[]
        {
            new HelpHeading("MELEE"),
            Keys(
                ("Left-click (tap)", "Slash. Tap again once the swing ends for a chop."),
                ("Left-click (hold)", "Wind up a heavy blow. You slow down and cannot sprint or jump while it charges. Release to strike harder and wider."),
                ("Middle-click", "Shove with both hands whatever you are holding. Pushes creatures and light vehicles back and makes room.")),
            new HelpParagraph("Every swing costs stamina, and a charge drains it as you hold. With none left you cannot swing at all, and the screen tells you so under the crosshair. Getting hit and knocked back cancels your swing."),
            new HelpHeading("FIREARMS"),
            Keys(
                ("Right-click", "Aim."),
                ("Left-click", "Fire."),
                (K("reload"), "Reload."),
                (K("fire_mode"), "Change fire mode, on guns that have more than one.")),
            new HelpHeading("TOOLS"),
            new HelpParagraph("Axes fell trees, pickaxes break stone and ore, and a hammer opens the build menu. Press " + K("fire_mode") + " with a pickaxe or hammer in hand to switch tool modes (building defaults to Simple 45° / 1 m for quick house framing, or Advanced 15° / 0.5 m for detailing). Swing the tool at what you want to work; better tools are needed for harder ore."),
            new HelpParagraph("Killing creatures and landing headshots steadies your sanity."),
        });

    /// <summary>
    /// Only the interact key is looked up, inside the timber paragraph. The Alt+F3 shortcut in the
    /// closing paragraph is written as fixed text. The ring and tier tables pair a fixed name with
    /// a fixed description.
    /// </summary>
    static HelpTopic Resources() => new(
        "Resources & progression",
        "Trees, ore and what lies further out",
        new HelpBlock[]
        {
            new HelpHeading("TIMBER"),
            new HelpParagraph("Chop a tree and it falls for real; the felled trunk and branches can be picked up with " + K("interact") + ". Stand clear of where it is going."),
            new HelpHeading("ORE AND STONE"),
            new HelpParagraph("Deposits are rocks and veins. What a deposit gives depends on how far from the start you are, and each kind needs a tool of a high enough tier to break."),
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
            new HelpParagraph("Entering a new region writes its name, ring and what it holds to the message log. The location read-out (Alt+F3) shows the same."),
        });

    /// <summary>
    /// Car throttle, brake and steering labels go through VehicleKey, so the vehicle input group is
    /// registered before they are read. The other vehicle actions here use K directly. Seat
    /// switching, Shift, Space, Wheel / RMB and Mouse are fixed labels. The helicopter collective
    /// label combines two looked-up movement keys with the fixed "Space / Ctrl" alternative,
    /// separated by two spaces around "or".
    /// </summary>
    static HelpTopic Vehicles() => new(
        "Vehicles",
        "Cars, helicopters, boats and craft",
        new HelpBlock[]
        {
            new HelpHeading("GETTING IN AND OUT"),
            Keys(
                (K("interact"), "Look at a door or seat and press to get in. Press to get out; if you are flying or driving fast, hold it, so you never bail out by accident."),
                ("F1, F2 …", "Move to another seat. The seat map at the top right shows which seats are free."),
                (K("vehicle_engine"), "Engine on or off. Helicopters take about eight seconds to spool up."),
                ("Shift", "Jet: afterburner. Helicopter: over-torque. Craft: surge. Cars and boats have no Shift: a key is the pedal, the lever or the wheel all the way.")),
            new HelpParagraph("On a gamepad the right trigger is the throttle, the left trigger the brake (astern in a boat), and the left stick steers, each as far as you push it."),
            new HelpParagraph("Flying on a gamepad, the right stick is the aircraft's stick: hold it over and the jet or helicopter pitches and rolls at that rate. The triggers move a helicopter's collective (right up, left down) and lift or lower the craft; in the jet they stay the throttle."),
            new HelpParagraph("Whoever sits at the controls has empty hands: no tool or gun is drawn, and the right mouse button is a free look instead of aiming."),
            new HelpHeading("CARS"),
            Keys(
                (VehicleKey("vehicle_throttle") + " / " + VehicleKey("vehicle_brake"), "Throttle to the floor, and brake then reverse."),
                (VehicleKey("vehicle_steer_left") + " / " + VehicleKey("vehicle_steer_right"), "Steer. The lock shrinks as you speed up."),
                ("Space", "Handbrake while moving. When stopped, latches or releases the parking brake."),
                (K("vehicle_lights"), "Lights: off, running lights, headlights."),
                (K("vehicle_drive_mode"), "Four-wheel or two-wheel drive. Two runs a little lighter on the road; four climbs, and the low range only works in four."),
                (K("vehicle_diff_lock"), "Lock the differentials: both wheels on an axle turn together, so one in the air or the mud no longer takes the drive. Only at a crawl, and it steers wide.")),
            new HelpHeading("WEAPON STATION"),
            Keys(
                (K("toggle_first_person"), "From the commander's seat: the station's camera, or the view outside. On the camera the mouse slews the station, which follows at its own rate and holds the line while the vehicle turns."),
                ("Wheel / RMB", "Step the camera's field of view, from 45° to 30x zoom; hold the right button for the narrow field."),
                (K("vehicle_flir"), "Day camera, thermal white-hot, thermal black-hot.")),
            new HelpHeading("HELICOPTERS"),
            Keys(
                (K("move_forward") + " / " + K("move_back") + "  or  Space / Ctrl", "Collective: raise or lower the lever. It stays where you leave it; the HVR mark on the bar is the hover. Nothing holds your height."),
                ("Mouse", "Cyclic: forward tips the nose down to go, back brings it up to brake, sideways banks. Move it and the aircraft turns at that rate; stop and it holds the attitude. It does not level itself, and it keeps drifting where it was going."),
                (K("move_left") + " / " + K("move_right"), "Pedals: turn the nose. Pulling power swings the nose right, easing off swings it left; the pedals catch it."),
                (K("vehicle_flir"), "Open or close the thermal camera. Mouse aims it, wheel zooms, left-click swaps white-hot and black-hot."),
                (K("vehicle_flight_mode"), "Swap easy and advanced flight in the Irrbloss and Nattramn. The choice is remembered.")),
            new HelpParagraph("Boats are crewed standing: the coxswain steers and works the throttle, the mate stands alongside. A repaired vehicle can be pushed with a middle-click shove; a wreck cannot."),
        });

    /// <summary>
    /// The player-menu table mixes three looked-up keys with a fixed "R" for repair, so only the
    /// repair row ignores the bindings. The inventory, crafting, journal and world_map keys are
    /// looked up again here rather than shared with GettingStarted. Because both pages read them in
    /// the same Build call, they agree. The read-out shortcuts are fixed strings.
    /// </summary>
    static HelpTopic MapAndJournal() => new(
        "Map & journal",
        "Finding your way and keeping track",
        new HelpBlock[]
        {
            new HelpHeading("MAP"),
            Keys(
                (K("world_map"), "Open and close the map."),
                (K("map_zoom_in") + " / " + K("map_zoom_out"), "Zoom in and out.")),
            new HelpHeading("JOURNAL"),
            new HelpParagraph("Open the journal with " + K("journal") + ". It holds survival directives, which are your goals as you progress, and the lore notes you recover from the world."),
            new HelpHeading("THE PLAYER MENU"),
            Keys(
                (K("inventory"), "Inventory"),
                (K("crafting"), "Crafting"),
                ("R", "Repair worn and broken gear at a workbench."),
                (K("journal"), "Journal")),
            new HelpParagraph("The rail on the left of these pages switches between them, so you do not have to close one to open another."),
            new HelpHeading("OTHER"),
            Keys(
                ("Alt+F2", "Weather read-out."),
                ("Alt+F3", "Location and region read-out.")),
        });

    /// <summary>
    /// The port in the text is the literal 27015 formatted through string interpolation, not read
    /// from settings, so this page shows the same number whatever port a world or the network
    /// settings use. There are no key lookups on this page; every row is fixed text about hosting
    /// and joining.
    /// </summary>
    static HelpTopic Multiplayer() => new(
        "Hosting & joining",
        "Playing with other people",
        new HelpBlock[]
        {
            new HelpHeading("HOSTING"),
            new HelpParagraph("Any world can be shared. Start it from WORLDS and other players can join while you play. The host's computer runs the world, so everyone's game is only as steady as the host's connection."),
            Keys(
                ("Port", $"The default is {27015}. Change it in the world's setup, or in SETTINGS → Player & Network."),
                ("Router", "Players outside your home network need that UDP port forwarded on your router to your computer. Zalteno does not do this for you."),
                ("Firewall", "Allow Zalteno through the Windows firewall if asked.")),
            new HelpHeading("JOINING"),
            Keys(
                ("JOIN GAME", "Enter the host's address and port. You need a survivor first."),
                ("Version", "You and the host must run the same release. If the join is refused, check UPDATES.")),
            new HelpParagraph("The host decides who can join and what they can do. Your own survivor and settings stay on your computer."),
        });
}
