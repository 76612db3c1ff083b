/*
 * Builds a scrollable Godot panel that lists one character's recorded statistics as labelled rows
 * grouped under section headers. Display stores the stats and triggers Rebuild, which discards
 * every existing row and appends the whole list again in a fixed order: traversal, vehicles,
 * survival, combat, resources and exploration. Rows are either full-width metric rows or indented
 * sub-rows, and values are turned into text by the public FormatDistance and FormatTime helpers or
 * by inline format strings. The vehicle section lists known vehicle specs first and then any extra
 * vehicle ids that appear in the stats.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Stats;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Stats;

/// <summary>
/// Exact, taxonomically sorted breakdown of character metrics:
/// Traversal (Foot, Swim, Wade, Vehicles by explicit type), Combat, Resources, and Survival/Mishaps.
/// </summary>
public sealed partial class CharacterStatsView : VBoxContainer
{
    /// <summary>
    /// Only this container's children are replaced on each rebuild, so the scroll container created
    /// in the constructor lives for the whole life of the view.
    /// </summary>
    private readonly VBoxContainer _content;

    /// <summary>
    /// When this is null, Rebuild shows a single placeholder line instead of any metrics.
    /// </summary>
    private CharacterStats? _stats;
    private CharacterProfile? _profile;

    /// <summary>
    /// Builds the fixed node tree: this box holds a ScrollContainer, which holds _content.
    /// Horizontal scrolling is disabled, so rows must fit the available width, and a vertical
    /// scrollbar appears only when the list is taller than the view.
    /// </summary>
    public CharacterStatsView()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 10);

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        AddChild(scroll);

        _content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _content.AddThemeConstantOverride("separation", 14);
        scroll.AddChild(_content);
    }

    /// <summary>
    /// Every call rebuilds all rows from scratch, so it must be called again whenever the
    /// underlying stats change. The view does not watch them.
    /// </summary>
    public void Display(CharacterProfile? profile, CharacterStats? stats)
    {
        _profile = profile;
        _stats = stats;
        Rebuild();
    }

    private void Rebuild()
    {
        // QueueFree defers deletion until the end of the frame, so the old rows stay in the tree
        // until then while the new rows are appended after them.
        foreach (var child in _content.GetChildren())
            ((Node)child).QueueFree();

        if (_stats == null)
        {
            _content.AddChild(UiKit.Text("No biometric statistics recorded for this operative yet.", UiKit.Dim, 14));
            return;
        }

        // 1. TRAVERSAL: FIELD & FOOT
        _content.AddChild(BuildSectionHeader("TRAVERSAL & LOCOMOTION", "Field mobility, terrain transit, air time & footsteps"));
        // Totals are read directly from the stats object. The view never adds up the sub-rows, so
        // a total and its parts can differ if the stats do.
        _content.AddChild(BuildMetricRow("Total Distance Traveled", FormatDistance(_stats.DistanceTotalMeters), UiKit.Gold));
        
        _content.AddChild(BuildMetricRow("On-Foot Traversal (Total)", FormatDistance(_stats.DistanceFootMeters), UiKit.Ink));
        // Sub-rows are indented under the metric row above them and drawn smaller and dimmer.
        _content.AddChild(BuildMetricSubRow("Walking Pace", FormatDistance(_stats.DistanceWalkMeters)));
        _content.AddChild(BuildMetricSubRow("Jogging Pace", FormatDistance(_stats.DistanceJogMeters)));
        _content.AddChild(BuildMetricSubRow("Sprinting Pace", FormatDistance(_stats.DistanceSprintMeters)));
        _content.AddChild(BuildMetricSubRow("Crouched / Sneaking", FormatDistance(_stats.DistanceCrouchMeters)));
        
        _content.AddChild(BuildMetricRow("Aquatic Navigation (Swimming)", FormatDistance(_stats.DistanceSwimMeters), UiKit.Ink));
        
        _content.AddChild(BuildMetricRow("Shallow Water Wading", FormatDistance(_stats.DistanceWadeMeters), UiKit.Ink));
        _content.AddChild(BuildMetricRow("Airborne Traversal Distance", FormatDistance(_stats.DistanceAirMeters), UiKit.Ink));
        _content.AddChild(BuildMetricRow("Total Air Time", FormatTime(_stats.AirTimeSeconds), UiKit.Gold));
        _content.AddChild(BuildMetricRow("Longest Single Air / Hang Time", $"{_stats.LongestAirTimeSeconds:0.00} s", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Jumps Executed", $"{_stats.JumpsCount:N0}", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Estimated Steps Taken", $"{_stats.StepsCount:N0}", UiKit.Dim));
        _content.AddChild(UiKit.Gap(6));

        // 2. TRAVERSAL: MOTORIZED VEHICLES (EXPLICIT CATEGORIZATION)
        _content.AddChild(BuildSectionHeader("VEHICLE OPERATIONS", "Motorized transit by explicit vehicle type & seating role"));
        _content.AddChild(BuildMetricRow("Total Vehicle Distance", FormatDistance(_stats.DistanceVehicleTotalMeters), UiKit.Gold));
        _content.AddChild(BuildMetricSubRow("Piloted / Driven at Controls", FormatDistance(_stats.DistanceVehiclePilotMeters)));
        _content.AddChild(BuildMetricSubRow("Passenger / Transit Seats", FormatDistance(_stats.DistanceVehiclePassengerMeters)));
        
        _content.AddChild(BuildMetricRow("Total Time in Vehicles", FormatTime(_stats.TimeInVehiclesSeconds), UiKit.Ink));
        _content.AddChild(BuildMetricSubRow("Time at Controls (Piloting)", FormatTime(_stats.TimePilotingSeconds)));
        _content.AddChild(BuildMetricSubRow("Time as Passenger", FormatTime(_stats.TimePassengerSeconds)));

        _content.AddChild(UiKit.Gap(4));
        _content.AddChild(UiKit.Text("EXPLICIT VEHICLE BREAKDOWN", UiKit.Gold, 13));
        
        // Every registered spec gets a row, even with zero usage, so the breakdown shows the full
        // vehicle roster.
        var specs = VehicleSpec.All;
        // Comparison ignores case, so ids such as "Truck" and "truck" count as the same vehicle
        // and produce only one row.
        var trackedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (specs.Count > 0)
        {
            foreach (var spec in specs.Values)
            {
                trackedIds.Add(spec.Id);
                // Distance arrives in kilometres and is printed directly with two decimals rather
                // than through FormatDistance, so 0.004 km shows as "0.00 km".
                double vDist = _stats.GetVehicleDistanceKm(spec.Id);
                double vTime = _stats.GetVehicleTime(spec.Id);
                long vTrips = _stats.GetVehicleTrips(spec.Id);

                string label = spec.Name + "  [" + spec.Kind.ToUpperInvariant() + "]";
                // A single trip drops the plural suffix: 1 gives "1 trip", while 0 or 2 give "0
                // trips" or "2 trips".
                string valWithStats = $"{vDist:0.00} km  ·  {FormatTime(vTime)}  ·  {vTrips} trip{(vTrips == 1 ? "" : "s")}";
                
                // Vehicles with any distance are highlighted, and unused ones are dimmed.
                var color = vDist > 0 ? UiKit.GoldHover : UiKit.Dim;
                _content.AddChild(BuildMetricRow(label, valWithStats, color));
            }
        }

        foreach (var kvp in _stats.DistanceByVehicle)
        {
            // HashSet.Add returns false for ids already listed as specs, or already seen in any
            // letter case, so only ids missing from the spec registry get a row here.
            if (trackedIds.Add(kvp.Key))
            {
                double vDist = _stats.GetVehicleDistanceKm(kvp.Key);
                double vTime = _stats.GetVehicleTime(kvp.Key);
                long vTrips = _stats.GetVehicleTrips(kvp.Key);

                // There is no spec for these ids, so the label is the raw id uppercased and shows
                // no name or kind.
                string label = kvp.Key.ToUpperInvariant() ?? "";
                string valWithStats = $"{vDist:0.00} km  ·  {FormatTime(vTime)}  ·  {vTrips} trips";
                
                _content.AddChild(BuildMetricRow(label, valWithStats, UiKit.Dim));
            }
        }

        // 3. SURVIVAL & RESILIENCE
        _content.AddChild(UiKit.Gap(6));
        _content.AddChild(BuildSectionHeader("SURVIVAL & RESILIENCE", "Operational lifespan, injuries sustained & health recuperation"));
        _content.AddChild(BuildMetricRow("Total Mission Playtime", FormatTime(_stats.PlayTimeSeconds), UiKit.Gold));
        _content.AddChild(BuildMetricRow("Longest Continuous Life", FormatTime(_stats.LongestLifeSeconds), UiKit.Ink));
        _content.AddChild(BuildMetricRow("Current Life Duration", FormatTime(_stats.CurrentLifeSeconds), UiKit.Dim));
        // The value turns red as soon as at least one death is recorded.
        _content.AddChild(BuildMetricRow("Casualties & Respawns", $"{_stats.Deaths} deaths  ·  {_stats.Respawns} respawns", _stats.Deaths > 0 ? UiKit.Bad : UiKit.Ink));
        
        // This row uses a fixed green literal, not a UiKit palette color.
        _content.AddChild(BuildMetricRow("Total Health Restored / Healed", $"{_stats.TotalHealed:N0} HP", new Color(0.4f, 0.9f, 0.5f, 1f)));
        _content.AddChild(BuildMetricRow("Total Trauma Sustained", $"{_stats.DamageTakenTotal:N0} HP", UiKit.Bad));
        _content.AddChild(BuildMetricSubRow("Hostile Entity / Creature Damage", $"{_stats.DamageTakenCombat:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Impact & Fall Damage", $"{_stats.DamageTakenFalls:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Submersion / Drowning", $"{_stats.DamageTakenDrowning:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Hemorrhage / Blood Loss", $"{_stats.DamageTakenBleed:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Thermal Burns & Fire", $"{_stats.DamageTakenFire:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Malnutrition & Starvation", $"{_stats.DamageTakenStarvation:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Dehydration", $"{_stats.DamageTakenDehydration:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Severe Hypo / Hyperthermia", $"{_stats.DamageTakenTemperature:N0} HP"));
        
        _content.AddChild(BuildMetricRow("Longest Fall Survived", $"{_stats.LongestFallSurvivedMeters:0.0} m", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Campfire Encounters & Rests", $"{_stats.CampfiresUsed:N0}", UiKit.Ink));

        // 4. COMBAT & TACTICAL ENGAGEMENTS
        _content.AddChild(UiKit.Gap(6));
        _content.AddChild(BuildSectionHeader("COMBAT & TACTICAL ENGAGEMENTS", "Neutralized threats, ballistic accuracy & melee strikes"));
        _content.AddChild(BuildMetricRow("Total Damage Dealt", $"{_stats.DamageDealtTotal:N0} HP", UiKit.Gold));
        _content.AddChild(BuildMetricSubRow("Melee Damage Dealt", $"{_stats.DamageDealtMelee:N0} HP"));
        _content.AddChild(BuildMetricSubRow("Ballistic Damage Dealt", $"{_stats.DamageDealtFirearms:N0} HP"));
        _content.AddChild(BuildMetricRow("Hostile Entities Neutralized", $"{_stats.CreaturesKilled:N0}", new Color(0.95f, 0.5f, 0.35f, 1f)));
        _content.AddChild(BuildMetricRow("Melee Attacks Executed", $"{_stats.MeleeSwings:N0} swings ({_stats.HeavyAttacks:N0} heavy)", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Melee Blows Landed", $"{_stats.MeleeHits:N0}", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Defensive Shoves Executed", $"{_stats.ShovesPerformed:N0}", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Rounds Fired", $"{_stats.ShotsFired:N0}", UiKit.Ink));
        // The accuracy and headshot percentages are computed by the stats object and only
        // formatted here to one decimal place.
        _content.AddChild(BuildMetricRow("Rounds on Target", $"{_stats.ShotsHit:N0}  ({_stats.AccuracyPercent:0.0}% accuracy)", UiKit.GoldHover));
        _content.AddChild(BuildMetricRow("Lethal Headshots", $"{_stats.Headshots:N0}  ({_stats.HeadshotPercent:0.0}% of hits)", new Color(0.98f, 0.4f, 0.3f, 1f)));

        // 5. RESOURCE ACQUISITION & INFRASTRUCTURE
        _content.AddChild(UiKit.Gap(6));
        _content.AddChild(BuildSectionHeader("RESOURCE ACQUISITION & INFRASTRUCTURE", "Field felling, mineral extraction & blueprints deployed"));
        _content.AddChild(BuildMetricRow("Forest Timber Felled", $"{_stats.TreesChopped:N0} trees", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Mineral Veins & Stone Excavated", $"{_stats.OreMined:N0} nodes", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Survival Gear Fabricated", $"{_stats.ItemsCrafted:N0} items", UiKit.GoldHover));
        _content.AddChild(BuildMetricRow("Equipment Mended / Repaired", $"{_stats.ItemsRepaired:N0} items", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Structural Modules Placed", $"{_stats.BuildingPiecesPlaced:N0} pieces", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Structural Modules Repaired", $"{_stats.BuildingPiecesRepaired:N0} pieces", UiKit.Ink));
        _content.AddChild(BuildMetricRow("Structures Dismantled", $"{_stats.BuildingPiecesDismantled:N0} pieces", UiKit.Dim));

        // 6. EXPEDITION ARCHIVE & RECONNAISSANCE
        _content.AddChild(UiKit.Gap(6));
        _content.AddChild(BuildSectionHeader("EXPEDITION ARCHIVE & RECONNAISSANCE", "Attuned monoliths & field lore recovered"));
        _content.AddChild(BuildMetricRow("Ancient Spire Monoliths Attuned", $"{_stats.MonolithsAttuned:N0}", UiKit.Gold));
        _content.AddChild(BuildMetricRow("Field Lore Transcripts Recovered", $"{_stats.NotesDiscovered:N0}", UiKit.Ink));
    }

    /// <summary>
    /// A header is a vertical stack: a gold 4×16 strip beside the title, then a dimmer subtitle,
    /// then a 2-pixel gap before the rows.
    /// </summary>
    private static Control BuildSectionHeader(string title, string subtitle)
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 2);

        var headerLine = new HBoxContainer();
        headerLine.AddThemeConstantOverride("separation", 8);
        
        var strip = new ColorRect
        {
            CustomMinimumSize = new Vector2(4f, 16f),
            Color = UiKit.Gold,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        headerLine.AddChild(strip);

        var label = UiKit.Text(title, UiKit.Gold, 15);
        // If no bold font is available, the title keeps whatever font UiKit.Text assigned.
        if (UiKit.FontBold != null)
            label.AddThemeFontOverride("font", UiKit.FontBold);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        headerLine.AddChild(label);
        
        box.AddChild(headerLine);
        // The subtitle color is UiKit.Dim with its components scaled by 0.9, making it slightly
        // fainter than ordinary dim text.
        box.AddChild(UiKit.Text(subtitle, UiKit.Dim * 0.9f, 12));
        box.AddChild(UiKit.Gap(2));
        return box;
    }

    /// <summary>
    /// The value label is right-aligned and expands to fill the row, and UiKit.GlassRow builds the
    /// panel around the label text, the value and the 280 width argument.
    /// </summary>
    private static PanelContainer BuildMetricRow(string labelText, string valueText, Color valueColor)
    {
        var value = UiKit.Text(valueText, valueColor, 14);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return UiKit.GlassRow(labelText, value, 280);
    }

    /// <summary>
    /// Sub-rows are built by hand to get the indent: a 16-pixel spacer plus 14 pixels of separation
    /// plus the 250-pixel label add up to the same 280 used for main rows.
    /// </summary>
    private static PanelContainer BuildMetricSubRow(string labelText, string valueText)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.18f, 3));
        // Pass lets mouse events continue to parent controls, so wheel scrolling over a row still
        // reaches the ScrollContainer.
        panel.MouseFilter = Control.MouseFilterEnum.Pass;

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        row.MouseFilter = Control.MouseFilterEnum.Pass;

        var spacer = new Control { CustomMinimumSize = new Vector2(16f, 0f) };
        row.AddChild(spacer);
        
        var label = UiKit.Text(labelText, UiKit.Dim, 13);
        label.CustomMinimumSize = new Vector2(250f, 0f);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        
        var value = UiKit.Text(valueText, UiKit.Ink * 0.9f, 13);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        value.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(value);

        panel.AddChild(row);
        return panel;
    }

    /// <summary>
    /// At 1000 m and above the value is shown in kilometres with two decimals, so 1534 gives "1.53
    /// km". Below that it shows at most one decimal, so 12.34 gives "12.3 m" and 5.0 gives "5 m".
    /// Because of rounding, 999.96 gives "1000 m". The decimal separator follows the current
    /// culture.
    /// </summary>
    public static string FormatDistance(double meters)
    {
        if (meters >= 1000.0)
            return $"{meters / 1000.0:0.00} km";
        return $"{meters:0.#} m";
    }

    /// <summary>
    /// Zero and negative inputs both return "0s". The hour count is the truncated total hours
    /// rather than TimeSpan.Hours, so days fold into hours: 90000 s gives "25h 0m 0s" and 3725.9 s
    /// gives "1h 2m 5s". Fractional seconds are dropped, so 0.4 s gives "0s".
    /// </summary>
    public static string FormatTime(double seconds)
    {
        if (seconds <= 0) return "0s";
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours >= 1.0)
            return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
        if (ts.TotalMinutes >= 1.0)
            return $"{ts.Minutes}m {ts.Seconds}s";
        return $"{ts.Seconds}s";
    }
}
