using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.World.Showroom
{
/// <summary>
/// An accessible scene the builder can walk around and use.
///
/// There is one long shelf of every item once, grouped by category, with the items too big for
/// it laid out on the ground beyond. The vehicles are parked out there too, so every kind can be
/// driven and flown.
/// </summary>
public sealed partial class ShowroomField : global::Godot.Node3D
{
    public const global::System.String NodeName = "Showroom";
    /// <summary>The world this is in. Only that preset gets a showroom.</summary>
    public const global::System.String PresetId = "testworld";
    private const global::System.Single ActiveRange = 90f;
    private const global::System.Single CheckEvery = 1f;
    private const global::System.Int32 SpawnsPerPass = 40;
    private const global::System.Single SlotTolerance = 0.45f;
    private const global::System.Single MaxShelfWidth = 0.6f;
    private const global::System.Single MaxShelfHeight = 0.8f;
    /// <summary>Everything bigger than a shelf goes out on the ground past this, not on the shelf.</summary>
    private const global::System.Single BulkyStart = 34f;
    private const global::System.Single BulkyMargin = 5f;
    public required global::Zalteno.Core.Net.GameSession Session { get; init; }

    /// <summary>Where the showroom is, once built. Null until then.</summary>
    public global::Godot.Vector3? Site => this._built && !this._skipped ? (global::Godot.Vector3?)this._site : null;
    private readonly global::System.Collections.Generic.List<(global::System.String Id, global::Godot.Vector3 At, global::System.Boolean Bulky)> _stock = new global::System.Collections.Generic.List<(global::System.String Id, global::Godot.Vector3 At, global::System.Boolean Bulky)>();
    private global::System.Nullable<global::Godot.Aabb> _grid;
    private global::System.Boolean _built;
    private global::System.Boolean _skipped;
    private global::System.Boolean _vehiclesPlaced;
    private global::System.Double _checkIn;
    private global::Godot.Vector3 _site;
    public override void _PhysicsProcess(global::System.Double delta)
    {
        if (this.Session.Runtime == null || this.Session.State != GameSession.SessionState.Running || this.Session.WorldPresetId != PresetId) return;
        if (!this._built)
        {
            // Restocking starts on a later frame, never on the frame that builds.
            this.Build();
            return;
        }

        // Every peer builds it, but only the server decides whether anyone is near and restocks it.
        if (this._skipped || !this.Session.IsAuthority) return;
        // _checkIn starts at zero, so the first check runs on the frame after the build.
        this._checkIn -= delta;
        if (this._checkIn > 0) return;
        this._checkIn = CheckEvery;
        if (!this.AnyoneNear()) return;
        this.Restock();
        if (!this._vehiclesPlaced) this.PlaceVehicles();
    }

    private void Build()
    {
        // Marked built before anything else, so a missing site is reported once and never retried,
        // and a skipped showroom stays skipped.
        this._built = true;
        var field = this.Session.Runtime!.Field;

        // The site is asked of the terrain.
        global::Godot.Vector3 at;
        if (field.Civil.Showroom is global::Godot.Vector3 found) at = found;
        else
        {
            global::Godot.GD.PrintErr("[showroom] no flat ground within 1.5 km of the origin; the showroom is skipped.");
            this._skipped = true;
            return;
        }

        var site = new global::Godot.Vector3(at.X, this.Session.Runtime.Field.Height((float)at.X, (float)at.Z), at.Z);
        this._site = site;
        // Category, then ordinal Id, gives every peer the same order, so shelf slots and grid
        // slots map to the same items everywhere.
        var all = ItemDatabase.All.OrderBy(i => i.Category).ThenBy(i => i.Id, global::System.StringComparer.Ordinal).ToArray();
        var onShelves = all.Where(i => !IsBulky(i)).ToArray();
        var bulky = all.Where(IsBulky).ToArray();
        var shelf = ShowroomLayout.Shelf(onShelves.Select(i => i.WorldSize).ToArray(), 4, 0.9f, 0.06f, 0.7f, 0.12f, MaxShelfWidth);
        // The shelf is centred on the site in X and stands 24 m towards -Z. Vehicles start 4 m and
        // bulky items 34 m towards +Z.
        float x0 = (float)(site.X - shelf.Length * 0.5f);
        float z0 = (float)(site.Z - 24f);
        float ground = float.MinValue;
        // The front edge is sampled every 2 m, and the highest sample sets the board height.
        for (float x = 0f; x <= shelf.Length; x += 2f) ground = Math.Max(ground, this.Session.Runtime.Field.Height(x0 + x, z0));

        // The bottom board clears the highest ground along the shelf by five centimetres.
        var origin = new global::Godot.Vector3(x0, ground + 0.05f, z0);
        // Each board support reaches from the ground up to the bottom board: origin Y 12.05 over
        // ground at 11.5 gives 0.55 m. Where the ground is higher than the board, this clamps to
        // zero.
        var built = ShowroomShelfBody.Build(shelf, (lx, lz) => global::System.MathF.Max(0f, (float)(origin.Y - this.Session.Runtime.Field.Height(x0 + lx, z0 + lz))));
        built.Position = origin;
        this.AddChild(built);
        foreach (var slot in shelf.Slots) this._stock.Add((onShelves[slot.Index].Id, origin + slot.Position, Bulky: false));
        var grid = this._grid = this.StockBulky(bulky, this.Session.Runtime.Field.Height);

        // Protected before anything lands on them.
        var area = new global::Godot.Aabb(origin - new global::Godot.Vector3(1f, 1f, 1f), new global::Godot.Vector3(shelf.Length + 2f, shelf.Tiers * shelf.TierHeight + 2f, shelf.Depth + 2f));
        // The bulky box is protected only when there are bulky items.
        this.Session.Drops.ProtectedAreas = grid is global::Godot.Aabb beyond ? new[]{area, beyond} : new[]{area};
        global::Godot.GD.Print($"[showroom] site ({site.X:F0}, {site.Z:F0}), shelf {shelf.Length:F1} m long, {onShelves.Length} items on {shelf.Tiers} boards, {bulky.Length} bulky items on the ground");

        // The city nearest the origin, for the house gallery.
        global::Zalteno.Core.World.Gen.Civil.Settlement? city = null;
        // The nearest city is found by squared distance from the origin. On a tie, the first one
        // found is kept.
        foreach (var s in this.Session.Runtime.Field.Civil.Settlements) if (SettlementKinds.IsCity(s.Kind) && (city is null || s.X * s.X + s.Z * s.Z < city.X * city.X + city.Z * city.Z)) city = s;
        if (city is not null) global::Godot.GD.Print($"[showroom] house gallery in {city.Name} at ({city.X:F0}, {city.Z:F0}), {this.Session.Runtime.Field.Civil.BuildingsOf(city).Count} houses");
    }

    /// <summary>
    /// Bulky means wider than 0.6 m in X or Z, or taller than 0.8 m.
    /// </summary>
    private static global::System.Boolean IsBulky(global::Zalteno.Core.Items.ItemDefinition item) => item.WorldSize.X > MaxShelfWidth || item.WorldSize.Z > MaxShelfWidth || item.WorldSize.Y > MaxShelfHeight;

    /// <summary>The bulky items on the ground, laid out in a grid, and the box that holds them.</summary>
    private global::System.Nullable<global::Godot.Aabb> StockBulky(global::Zalteno.Core.Items.ItemDefinition[] bulky, global::System.Func<global::System.Single, global::System.Single, global::System.Single> height)
    {
        // With no bulky items there is no grid box, and only the shelf area is protected.
        if (bulky.Length == 0) return null;
        var footprints = bulky.Select(i => new global::Godot.Vector2(i.WorldSize.X, i.WorldSize.Z)).ToArray();
        var slots = ShowroomLayout.Grid(footprints, gap: MaxShelfWidth, maxRowWidth: 100f);
        float left = (float)slots.Min(g => g.Centre.X);
        float right = (float)slots.Max(g => g.Centre.X);
        float z0 = (float)(this._site.Z + BulkyStart);
        global::Godot.Aabb? beyond = null;
        foreach (var slot in slots)
        {
            // Centres the grid on the site: with slot centres from 0 to 20, the midpoint is 10, so
            // the slot at 0 lands at site.X - 10.
            float x = (float)(this._site.X + (slot.Centre.X - (left + right) * 0.5f));
            float z = (float)(z0 + slot.Centre.Y);
            var item = bulky[slot.Index];

            // The drop rests by its bottom, so it is put up on its own half-height.
            var at = new global::Godot.Vector3(x, height(x, z) + item.WorldSize.Y * 0.5f, z);
            this._stock.Add((item.Id, at, Bulky: true));
            // Starts as a zero-size box at the first position and grows to hold each later one.
            // The margin at the return is the only room left for the items' own size.
            beyond = beyond is global::Godot.Aabb b ? b.Expand(at) : new global::Godot.Aabb(at, global::Godot.Vector3.Zero);
        }

        return beyond is global::Godot.Aabb set ? set.Grow(BulkyMargin) : null;
    }

    private global::System.Boolean AnyoneNear()
    {
        // Squared distances avoid a square root: 90 m becomes 8100.
        double r2 = ActiveRange * ActiveRange;
        foreach (var body in this.Session.Bodies.Values) if (body.GlobalPosition.DistanceSquaredTo(this._site) <= r2) return true;
        return false;
    }

    private void Restock()
    {
        var drops = this.Session.Drops;
        double now = Catchup.Now;
        int made = 0;
        foreach (var (id, at, bulky) in this._stock)
        {
            // A slot whose item is still there is left alone.
            bool there = bulky && this._grid is global::Godot.Aabb box ? drops.RefreshRecordIn(id, box, now) : drops.RefreshRecordNear(id, at, SlotTolerance, now);
            if (there) continue;

            // Put down just above its slot.
            drops.ServerSpawn(new ItemStack(id, 1), at + global::Godot.Vector3.Up * 0.03f, global::Godot.Vector3.Zero, global::Godot.Vector3.Zero);
            // At most 40 drops per pass. With one pass a second, a fully emptied showroom of 200
            // items refills over five passes, since items already back are skipped.
            if (++made >= SpawnsPerPass) break;
        }
    }

    private void PlaceVehicles()
    {
        var field = this.Session.Vehicles;
        var specs = VehicleSpec.All.Values.OrderBy(s => s.Kind, global::System.StringComparer.Ordinal).ThenBy(s => s.Id, global::System.StringComparer.Ordinal).ToArray();
        var footprints = specs.Select(Footprint).ToArray();
        var slots = ShowroomLayout.Grid(footprints, gap: 3f, maxRowWidth: 100f);
        float left = (float)slots.Min(g => g.Centre.X);
        float right = (float)slots.Max(g => g.Centre.X);
        // Set before placing, so vehicles are placed once. A vehicle driven away or lost later is
        // never put back.
        this._vehiclesPlaced = true;

        // Between the shelf and the bulky row, just past the site itself.
        foreach (var slot in slots)
        {
            var spec = specs[slot.Index];
            float x = (float)(this._site.X + (slot.Centre.X - (left + right) * 0.5f));
            float z = (float)(this._site.Z + 4 + slot.Centre.Y);
            var at = new global::Godot.Vector3(x, this.Session.Runtime.Field.Height(x, z), z);
            // A vehicle of the same spec already within 8 m counts as placed. For the jet the
            // radius is 12 m.
            bool there = field.AllRecords.Any(r => r.SpecId == spec.Id && r.Position.DistanceTo(at) < 8);
            if (!there) field.ServerPlace(spec.Id, at, yaw: 0f, wreck: false);
        }

        // The jet goes on a stand of the nearest air strip.
        if (VehicleSpec.Has("falk39") && AirfieldSites.TryNearest(this.Session.Runtime.Field, (float)this._site.X, (float)this._site.Z, out var strip, out _))
        {
            var (spot, yaw) = strip.JetSpot(1);
            if (!field.AllRecords.Any(r => r.SpecId == "falk39" && r.Position.DistanceTo(spot) < 12)) field.ServerPlace("falk39", spot, yaw, wreck: false);
        }
    }

    /// <summary>The ground space a vehicle of each kind is parked in.</summary>
    private static global::Godot.Vector2 Footprint(VehicleSpec spec) => spec.Kind switch
    {
        "car" => new global::Godot.Vector2(3.4f, 6.5f),
        "boat" => new global::Godot.Vector2(4f, 10f),
        "helicopter" => new global::Godot.Vector2(5f, 13f),
        "jet" => new global::Godot.Vector2(9.4f, 16.2f),
        _ => new global::Godot.Vector2(7f, 11f),
    };
}
public readonly record struct ShelfSlot(int Index, int Tier, global::Godot.Vector3 Position, float Yaw);
}
