/*
 * Console command handlers for vehicles, items, ground drops, chat, kicks, world and version info,
 * update checks and birds, plus tab-completion sources for vehicle and animal arguments. Most
 * handlers read GameSession.Current first and answer with an error line when no session, host or
 * player body is available, so a bad command yields text rather than an exception. VehicleCmd
 * dispatches on a lowercased subword and passes the remaining words along; several handlers also
 * drop their own verb if it is still in front, so "wrecks 500" and "500" parse the same.
 * Completion functions receive the words after the subcommand plus an argument index and filter
 * candidates by case-insensitive prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Server;

// The stock command set.
//
// Handlers are deliberately parse-then-act, returning an error line instead of throwing: one typo
// from whoever types into the server console must not take the process down.
public sealed partial class ConsoleCommands
{
    // 'wrecks | wrecks <radius>' — the crash sites around the console's player.
    private static string WrecksCmd(string[] args)
    {
        // With no session there is no world field to search, so the command stops here.
        var Session = GameSession.Current;
        if (Session is null) return "No world is running.";

        // On a one-word array, args[1..] is empty, which falls through to the default radius
        // below.
        var Rest = args.Length > 0 && args[0].Equals("wrecks", StringComparison.OrdinalIgnoreCase)
            ? args[1..]
            : args;

        var Host = Session.Host;
        // A missing host leaves Me null, and the pattern below then reports that there is no
        // player.
        var Me = Host is not null ? DefaultPlayer(Host) : null;
        if (Me?.Body3D is not { } Body || Session.Runtime is not { } World)
            return "No player to search around.";

        // The invariant culture makes "1500.5" parse the same on every machine locale; a missing
        // or unparseable radius falls back to 4000 metres.
        var Radius = Rest.Length > 0 && float.TryParse(
            Rest[0],
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var Parsed)
            ? Parsed
            : 4000f;

        var Found = new List<WreckPlacement>();
        var From = Body.GlobalPosition;
        // Near collects the placements within Radius of the player's X/Z position into Found,
        // using the field's height lookup.
        WreckSites.Near(World.Field, From.X, From.Z, Radius, World.HeightAt, Found);

        if (Found.Count == 0)
            return $"No crash sites within {Radius:0} m.";

        // The reply lists one site per line, nearest first by squared 3D distance, which orders
        // the same as true distance without a square root.
        return string.Join(
            '\n',
            Found
                .OrderBy(w => w.Position.DistanceSquaredTo(From))
                .Select(w =>
                {
                    var Offset = w.Position - From;
                    // The bearing is measured clockwise from the -Z axis: an offset of (0, 0,
                    // -100) gives atan2(0, 100) = 0°, (100, 0, 0) gives 90°, and (-100, 0, 0)
                    // gives -90°, which PosMod turns into 270°.
                    var Bearing = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(Offset.X, -Offset.Z)), 360f);
                    // The printed distance is horizontal only, so a site far below the player
                    // reads closer than its place in the sort.
                    var Distance = new Vector2(Offset.X, Offset.Z).Length();
                    return $"{w.SpecId} at ({w.Position.X:0}, {w.Position.Z:0})  {Distance:0} m  bearing {Bearing:000}";
                }));
    }

    // 'fit [mount] [id]' — a leading word that is not an id names the mount, otherwise "rws".
    private static string FitCmd(string[] args)
    {
        var Session = GameSession.Current;
        if (Session is null) return "No world is running.";

        var Host = Session.Host;
        if (Host is null) return "Vehicles are the host's to fit.";

        var Rest = args.Length > 0 && args[0].Equals("fit", StringComparison.OrdinalIgnoreCase)
            ? args[1..]
            : args;

        // "fit turret 12" gives mount "turret" with the id at index 1; "fit 12" and a bare "fit"
        // give mount "rws" with the id looked for at index 0.
        var Mount = Rest.Length > 0 && !long.TryParse(Rest[0], out _) ? Rest[0] : "rws";
        var IdIndex = Rest.Length == 0 || long.TryParse(Rest[0], out _) ? 0 : 1;

        var Me = DefaultPlayer(Host);
        // PickVehicleId gets the words, the index of the id and the host's default player body; a
        // null result is reported as an unknown vehicle.
        if (PickVehicleId(Rest, IdIndex, Session.Vehicles, Me?.Body3D, Me?.Body3D as PlayerController) is not { } Id)
            return "No such vehicle.";

        // ServerSetMount's string is the reply; a null return is reported as an unknown vehicle.
        return Session.Vehicles.ServerSetMount(Id, Mount) ?? "No such vehicle.";
    }

    private static string UnfitCmd(string[] args)
    {
        var Session = GameSession.Current;
        if (Session is null) return "No world is running.";

        var Host = Session.Host;
        if (Host is null) return "Vehicles are the host's to unfit.";

        var Rest = args.Length > 0 && args[0].Equals("unfit", StringComparison.OrdinalIgnoreCase)
            ? args[1..]
            : args;

        var Me = DefaultPlayer(Host);
        if (PickVehicleId(Rest, 0, Session.Vehicles, Me?.Body3D, Me?.Body3D as PlayerController) is not { } Id)
            return "No such vehicle.";

        // Unfitting is a mount change to the empty string.
        return Session.Vehicles.ServerSetMount(Id, "") ?? "No such vehicle.";
    }

    private static string VehicleCmd(string[] args)
    {
        // With no words the command lists vehicles; the subword is lowercased, so "SPAWN" works
        // too.
        var Sub = args.Length > 0 ? args[0].ToLowerInvariant() : "list";

        return Sub switch
        {
            "spawn" => SpawnVehicleCmd(args[1..]),
            "list" => VehicleListCmd(),
            "board" => BoardCmd(args[1..]),
            "engine" => EngineCmd(),
            "cloak" => CloakCmd(),
            "fix" => FixCmd(args[1..]),
            "fit" => FitCmd(args[1..]),
            "unfit" => UnfitCmd(args[1..]),
            "wreck" => WreckCmd(args[1..]),
            "lift" => LiftCmd(args[1..]),
            "remove" => RemoveCmd(args[1..]),
            "wrecks" => WrecksCmd(args[1..]),
            _ => "Usage: vehicle <spawn [type] [wreck]|list|fix [id]|remove [id]|wreck [id]|board [seat] [type]|engine|cloak|lift|fit|unfit|wrecks [radius]>",
        };
    }

    // 'vehicle' acting on the caller's own body: the lift, the engine and the cloak, or boarding
    // the nearest vehicle.
    private static string VehicleSelf(string sub, string[] args, VehicleField field, PlayerController me)
    {
        // The lift, engine and cloak branches each return, so only boarding reaches the code after
        // them.
        if (sub == "lift")
        {
            // The nearest lift truck to the caller is the one "vehicle lift" asks for.
            var Verb = args.Length > 0 && args[0].Equals("lift", StringComparison.OrdinalIgnoreCase)
                ? args[1..] : args;
            // The verb is checked case-insensitively; anything other than "tilt" or "lower" gets
            // the usage line.
            if (Verb.Length < 1 || Verb[0].ToLowerInvariant() is not ("tilt" or "lower"))
                return "lift <tilt|lower>";

            // Only cars still in the scene tree and fitted with a tail lift are candidates, and
            // the nearest one wins.
            var Truck = field.Vehicles.OfType<Car>()
                .Where(c => c.HasTailLift && c.IsInsideTree())
                .OrderBy(c => c.GlobalPosition.DistanceSquaredTo(me.GlobalPosition))
                .FirstOrDefault();
            if (Truck is null) return "No truck with a tail lift.";

            // Any verb other than "tilt" maps to Lower; the check above admits only "lower".
            field.RequestLift(Truck, string.Equals(Verb[0], "tilt",
                StringComparison.OrdinalIgnoreCase) ? Car.LiftButton.Tilt : Car.LiftButton.Lower);
            return "Pressed.";
        }

        if (sub == "engine")
        {
            // The engine toggle needs the caller to be seated; the reply reads EngineOn after
            // toggling, so it shows the new state.
            if (me.CurrentSeat?.Vehicle is not { } Seated) return "Not sitting in a vehicle.";
            Seated.ToggleEngine();
            return "Engine " + (Seated.EngineOn ? "on" : "off") + ".";
        }

        if (sub == "cloak")
        {
            // The cloak exists only on a Craft, so any other seated vehicle gets this refusal.
            if (me.CurrentSeat?.Vehicle is not Craft Ship) return "Not sitting in an Irrbloss.";
            // ToggleCloak returns the new state.
            return Ship.ToggleCloak() ? "The cloak is on." : "The cloak is off.";
        }

        // A leading "board" is dropped so the same parsing serves "vehicle board ..." and a bare
        // word list.
        var Rest = args.Length > 0 && args[0].Equals("board", StringComparison.OrdinalIgnoreCase)
            ? args[1..] : args;

        // Any word that names a vehicle type is a type; the first number is the seat.
        var Type = Rest.FirstOrDefault(VehicleSpec.Has);
        // With no type word, every vehicle in the field is a candidate.
        var Vehicles = field.Vehicles.Where(v => Type is null || v.Record.SpecId == Type);
        var Ride = Vehicles
            .OrderBy(v => v.GlobalPosition.DistanceSquaredTo(me.GlobalPosition))
            .FirstOrDefault();
        // Rejecting a vehicle with zero seats also keeps the clamp below from getting an upper
        // bound of -1.
        if (Ride is null || Ride.Seats.Count == 0) return "No vehicle to board.";

        var Wanted = Rest.FirstOrDefault(t => int.TryParse(t, out _));
        // The first numeric word is the seat and is clamped into range: "board 7" on a four-seat
        // vehicle picks seat 3, "board -2" picks seat 0, and no number picks seat 0.
        var Index = Wanted is not null && int.TryParse(Wanted, out var I)
            ? Mathf.Clamp(I, 0, Ride.Seats.Count - 1) : 0;

        // A caller who is already seated is not moved; anyone else is placed at the chosen seat's
        // standing point first.
        if (!me.IsSeated)
            me.GlobalPosition = Ride.StandingPoint(Ride.Seats[Index]);

        // The authority requests the seat at once; otherwise the request goes out after 0.6 s on a
        // scene-tree timer created to run even while the tree is paused.
        if (field.IsAuthority)
            field.RequestSeat(Ride, Index);
        else
            field.GetTree().CreateTimer(0.6, true, false, false)
                .Timeout += () => field.RequestSeat(Ride, Index);

        // The reply names the clamped seat index, which may differ from the number typed.
        return $"Boarding {Ride.VehicleId} seat {Index} ({Ride.Seats[Index].Label}).";
    }

    // ------------------------------------------------------------------ completions

    private static IEnumerable<string> CompleteVehicle(string[] args, int argIndex, string prefix) => argIndex switch
    {
        0 => VehicleCommands.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
        1 when args.Length > 0 && args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase) =>
            VehicleSpec.All.Keys.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
        1 when args.Length > 0 && args[0].Equals("board", StringComparison.OrdinalIgnoreCase) =>
            CompleteBoard(args.Skip(1).ToArray(), 0, prefix),
        1 when args.Length > 0 && args[0].Equals("lift", StringComparison.OrdinalIgnoreCase) =>
            CompleteLift(args.Skip(1).ToArray(), 0, prefix),
        1 when args.Length > 0 && args[0].Equals("fit", StringComparison.OrdinalIgnoreCase) =>
            CompleteFit(args.Skip(1).ToArray(), 0, prefix),
        1 when args.Length > 0
            && args[0].ToLowerInvariant() is "fix" or "remove" or "wreck" or "unfit" =>
            CompleteVehicleId(args.Skip(1).ToArray(), 0, prefix),
        _ => [],
    };

    // Vehicle ids from the session. Shared by fix / remove / wreck / unfit, which all take an id.
    private static IEnumerable<string> CompleteVehicleId(string[] args, int argIndex, string prefix)
    {
        // Only the first word after the subcommand is completed with ids.
        if (argIndex != 0) return [];

        var All = GameSession.Current?.Vehicles;
        if (All is null) return [];

        // Ids come from every session record, turned to text and matched by prefix.
        return All.AllRecords
            .Select(r => r.Id.ToString())
            .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first word offers seats 0 to 3 and vehicle type names, whatever the vehicle's real seat
    /// count; the second offers type names only.
    /// </summary>
    private static IEnumerable<string> CompleteBoard(string[] args, int argIndex, string prefix) => argIndex switch
    {
        0 => new[] { "0", "1", "2", "3" }.Concat(VehicleSpec.All.Keys)
            .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
        1 => VehicleSpec.All.Keys.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
        _ => [],
    };

    // "vehicle lift <tilt|lower>"; after that come the truck ids that have a tail lift.
    private static IEnumerable<string> CompleteLift(string[] args, int argIndex, string prefix)
    {
        // The first word is the lift verb, matching the two verbs the lift command accepts.
        if (argIndex == 0)
            return new[] { "tilt", "lower" }
                .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        // Only the second word gets truck ids; later words get nothing.
        if (argIndex != 1) return [];

        var All = GameSession.Current?.Vehicles;
        if (All is null) return [];

        // Each record is looked up with FindActive, and only active cars with a tail lift are
        // offered.
        return All.AllRecords
            .Where(r => All.FindActive(r.Id) is Car Truck && Truck.HasTailLift)
            .Select(r => r.Id.ToString())
            .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    // "vehicle fit <mount> [id]": the mount first, then a vehicle id.
    private static IEnumerable<string> CompleteFit(string[] args, int argIndex, string prefix)
    {
        // "rws" is offered with the item candidates, and the whole list is filtered again by the
        // prefix.
        if (argIndex == 0)
            return new[] { "rws" }.Concat(GetItemCandidates(prefix))
                .Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        if (argIndex == 1)
        {
            // With no session, the id position completes to nothing.
            var Vehicles = GameSession.Current?.Vehicles;
            return Vehicles is null ? [] : Vehicles.AllRecords
                .Select(r => r.Id.ToString())
                .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        return [];
    }

    // Animal species ids first, sorted; then a quantity or a player; then a player.
    private static IEnumerable<string> CompleteSpawnAnimal(string[] args, int argIndex, string prefix)
    {
        // Species ids are matched by prefix and sorted case-insensitively.
        if (argIndex == 0)
            return Zalteno.Core.World.Life.AnimalDatabase.All.Select(s => s.Id)
                .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase);

        // The second word may be a quantity or a player, so both candidate kinds are offered
        // together.
        if (argIndex == 1)
            return SmallQuantities.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Concat(GetPlayerCandidates(prefix));

        if (argIndex == 2)
            return GetPlayerCandidates(prefix);

        return [];
    }

    // 'give <item>', 'give <item> <count>', 'give <player> <item> [count]'.
    private static string Give(string[] args)
    {
        // No arguments gives the usage line before any session lookup.
        if (args.Length < 1) return "Usage: give [player] <item> [count]";

        var Host = GameSession.Current?.Host;
        if (Host is null) return "No world is running.";

        PlayerSession Target;
        string ItemId;
        var Count = 1;

        // One word is an item for the host's default player, with a count of 1.
        if (args.Length == 1)
        {
            ItemId = args[0];
            Target = DefaultPlayer(Host);
        }
        else if (args.Length == 2)
        {
            // Two words are split by shape: "give rifle 3" gives three rifles to the default
            // player, while "give alice rifle" (or an item followed by a non-number) treats the
            // first word as a player.
            if (ItemDatabase.Resolve(args[0]) is not null && int.TryParse(args[1], out var Amount))
            {
                ItemId = args[0];
                Count = Amount;
                Target = DefaultPlayer(Host);
            }
            else
            {
                Target = Host.Resolve(args[0]);
                ItemId = args[1];
            }
        }
        else
        {
            // With three or more words the layout is player, item, count, and any words after the
            // count are ignored.
            Target = Host.Resolve(args[0]);
            ItemId = args[1];
            if (!int.TryParse(args[2], out Count))
                return $"'{args[2]}' is not a number.";
        }

        // A null target gets the generic message when the first word resolved as an item or
        // player, and names the unknown player otherwise.
        if (Target is null)
        {
            if (args.Length == 0 || ItemDatabase.Resolve(args[0]) is not null || Host.Resolve(args[0]) is not null)
                return "No player is connected to receive items.";
            return $"No player called '{args[0]}'.";
        }

        if (Target.Body3D is not { } Body)
            return $"{Target.DisplayName} does not have a spawned body yet.";

        // Resolve maps the typed name to a catalogue id, which replaces ItemId from here on.
        var Resolved = ItemDatabase.Resolve(ItemId);
        if (Resolved is null)
            return $"No item called '{ItemId}'. Try 'items {ItemId}'.";

        ItemId = Resolved;
        // The count is clamped, so "give rifle 0" gives 1 and a count of 5000 gives 999.
        Count = Math.Clamp(Count, 1, 999);

        var Inventory = Body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (Inventory is null)
            return $"{Target.DisplayName} has no inventory.";

        // A false return from ServerGive is reported as nothing given.
        if (!Inventory.ServerGive(new ItemStack(ItemId, Count, 1f, -1, FireMode.Single, null)))
            return "Nothing was given.";

        // The reply uses the clamped count and the item's display name.
        return $"Gave {Target.DisplayName} {Count} × {ItemDatabase.Get(ItemId).DisplayName}.";
    }

    private static string ItemList(string[] args)
    {
        // With no filter every item is listed.
        var Filter = args.Length > 0 ? args[0] : string.Empty;
        // The filter matches id or display name case-insensitively; rows are sorted by id and
        // padded into columns.
        var Lines = ItemDatabase.All
            .Where(item => Filter.Length == 0
                || item.Id.Contains(Filter, StringComparison.OrdinalIgnoreCase)
                || item.DisplayName.Contains(Filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(item => $"  {item.Id,-18} {item.DisplayName,-22} {item.Category}")
            .ToArray();

        if (Lines.Length == 0)
            return $"Nothing matches '{Filter}'.";

        return string.Join('\n', Lines) + $"\n{Lines.Length} items.";
    }

    private static string Drops()
    {
        var Session = GameSession.Current;
        if (Session is null || Session.Host is null) return "No world is running.";

        // Piles are grouped by item id, most piles first; each row sums the stack counts across
        // that item's piles.
        var Lines = Session.Drops.Items
            .GroupBy(drop => drop.Stack.ItemId)
            .OrderByDescending(group => group.Count())
            .Select(group => $"  {group.Key,-18} {group.Sum(d => d.Stack.Count),5} in {group.Count()} piles");

        // The query above is lazy, so checking for an empty list here costs nothing.
        if (Session.Drops.Items.Count == 0)
            return "Nothing is lying on the ground.";

        return string.Join('\n', Lines) + $"\n{Session.Drops.Items.Count} piles in total.";
    }

    private static string Say(string[] args)
    {
        var Session = GameSession.Current;
        if (Session?.Host is null) return "No world is running.";

        // All words are joined with single spaces, so the message keeps its word order but not the
        // original spacing.
        var Message = string.Join(' ', args).Trim();
        if (Message.Length == 0) return "Usage: say <message>";

        // The text is sanitised and capped at the protocol's chat length before every client
        // receives it.
        Session.BroadcastChat("Server", GameSession.Sanitise(Message, NetProtocol.MaxChatLength));
        return string.Empty;
    }

    private static string Kick(string[] args)
    {
        var Host = GameSession.Current?.Host;
        if (Host is null) return "No world is running.";
        if (args.Length == 0) return "Usage: kick <player> [reason]";

        // Without a reason, a stock reason is sent; the rest of the words form the reason
        // otherwise.
        var Reason = args.Length > 1 ? string.Join(' ', args[1..]) : "Kicked by an administrator.";
        if (!Host.Kick(args[0], Reason))
            return $"No connected player matches '{args[0]}'.";

        return $"Kicked {args[0]}: {Reason}";
    }

    private static string WorldInfo()
    {
        var Session = GameSession.Current;
        if (Session is null) return "No world is running.";

        var Preset = Session.WorldPresetId;
        // Before the session reaches Running, the reply shows the current loading step instead of
        // seed and cycle.
        if (Session.State != GameSession.SessionState.Running)
        {
            var Step = string.IsNullOrEmpty(Session.LoadingStep) ? "loading..." : Session.LoadingStep;
            return $"World '{Session.SessionName}' ({Preset}) is loading: {Step}";
        }

        return $"{Session.SessionName} (preset '{Preset}', seed {Session.WorldSeed}, cycle {Session.Cycle})";
    }

    /// <summary>
    /// The Godot engine version is read from the "string" entry of the engine's version dictionary.
    /// </summary>
    private static string VersionInfo() =>
        $"Zalteno {AppVersion.Version} — network protocol {NetProtocol.Version}, "
        + $"Godot {Engine.GetVersionInfo()["string"]}";

    private static string UpdateCmd(string[] args)
    {
        // No words means "check", and any unrecognised word also falls through to a check.
        switch (args.Length > 0 ? args[0].ToLowerInvariant() : "check")
        {
            case "enable":
            case "on":
                UpdateChecker.SetConsent(true);
                return "Automatic periodic update checks enabled.";
            case "disable":
            case "off":
                UpdateChecker.SetConsent(false);
                return "Automatic periodic update checks disabled.";
            case "status":
                return UpdateChecker.GetStatusSummary();
            default:
                // The check is started without awaiting it, so the reply comes back before the
                // result is known.
                UpdateChecker.CheckForUpdatesAsync(true);
                return "Checking for the latest version...";
        }
    }

    private static string BirdsCmd(string[] args)
    {
        // With no words the birds use "pass"; any mode other than the two listed gets the usage
        // line.
        var Mode = args.Length > 0 ? args[0].ToLowerInvariant() : "pass";
        if (Mode is not ("pass" or "lift"))
            return "Usage: birds [pass|lift]";

        var Manager = WeatherManager.Instance;
        if (Manager is null) return "No weather here.";

        // The weather manager's returned text is the reply, and "lift" is passed as a flag.
        return Manager.SpawnBirds(Mode == "lift");
    }
}
