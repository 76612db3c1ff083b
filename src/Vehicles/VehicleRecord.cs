using System;
using System.Collections.Generic;
using Godot;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.Vehicles
{
    /// <summary>
    /// One instance of a wreck in the world — a plain data object. It knows which VehicleSpec it is,
    /// where it sits, how broken it is, and what of each repair stage's ingredients have been delivered
    /// so far; everything *about* it (the hull, the stages and their costs) lives in the spec it points
    /// to. Hull and tracks now; other wrecks reuse this the moment they get the same kind of
    /// interactive state.
    /// </summary>
    public sealed class VehicleRecord
    {
        /// <summary>Stable across sessions, and the key its repair progress is saved under.</summary>
        public required long Id { get; init; }
        /// <summary>A key of <see cref="VehicleSpec"/>: what sort of wreck this is.</summary>
        public required string SpecId { get; init; }

        public Vector3 Position { get; set; }
        /// <summary>
        /// Identity because a default Quaternion is all zeros, which is not a rotation.
        /// </summary>
        public Quaternion Rotation { get; set; } = Quaternion.Identity;

        // === klagar: reparationen är steg, inte uppsättningar ============================================
        // A vehicle is rebuilt a stage at a time, in order: Stage says how far along the chain it has got
        // (Spec.Stages[Stage] is what is being worked on now), and Delivered says how much of that
        // stage's own ingredient cost has been handed over so far. The whole point: each stage needs
        // only what the player was doing THEN (the cart wants a crate and a barrel — not a spool and a
        // light panel as well), and finishing one gives the *next* something new to bring.

        /// <summary>Completed repair stages (0 = a shell; reaches Spec.Stages.Count = put right).</summary>
        public int Stage { get; set; }

        /// <summary>Amounts delivered towards the *current* stage's cost, parallel to its
        /// RepairStage.Cost. Always sized to the stage it belongs to.</summary>
        public int[] Delivered { get; set; } = System.Array.Empty<int>();

        /// <summary>0..1 — the repaired glow, also what a saved wreck keeps.</summary>
        public float Fuel { get; set; }

        public bool Seeded { get; set; }

        public bool Anchored { get; set; }

        public int Lift { get; set; }

        /// <summary>klagar: 0..1 — how broken it is, separate from how *done*. Repaired = 1.</summary>
        public float Health { get; set; } = 1f;

        /// <summary>What is bolted onto each of the chassis's mount points, parallel to Spec.Mounts:
        /// an item id, or "" for an empty point. Saved with the wreck — refitting a chassis must not
        /// lose what was on it.</summary>
        public string[] Mounted { get; set; } = System.Array.Empty<string>();

        /// <summary>When this chassis was last put right (engine clock seconds), or NaN if never —
        /// falling apart is SLOW on this world; see Config.Degradation.</summary>
        public double Since { get; set; } = double.NaN;

        /// <summary>When it last STOPPED being operable — the clock for wrecked years falling off the
        /// map; see Config.Degradation. NaN while it is operable.</summary>
        public double WreckedSince { get; set; } = double.NaN;

        /// <summary>What is mounted at this point, "" when nothing is.</summary>
        public string MountedAt(int index) =>
            index >= 0 && index < Mounted.Length ? Mounted[index] : "";

        /// <summary>Sets one mount (growing the list to the chassis's full size first). A cannon spins
        /// on its own Turret rig above the mount — this component only records *what* is there.</summary>
        public void SetMounted(int index, string itemId)
        {
            // Mount slots are counted from the spec, not from Mounted, so a short or empty Mounted
            // from an older save can still take any valid index; an index outside the spec's
            // mounts is silently ignored.
            int n = Spec.Mounts.Count;
            if (index < 0 || index >= n)
                return;

            // Grows only, padding new slots with "". For example, Mounted ["gun"] on a three-mount
            // spec becomes ["gun", "", ""] before the write.
            if (Mounted.Length < n)
            {
                var grown = new string[n];
                for (int i = 0; i < n; i++)
                    grown[i] = i < Mounted.Length ? Mounted[i] : "";
                Mounted = grown;
            }

            Mounted[index] = itemId;
        }

        /// <summary>
        /// Looked up on every access, so SpecId must stay a valid key; FromArray and FromJson
        /// refuse rows whose spec is unknown.
        /// </summary>
        public VehicleSpec Spec => VehicleSpec.Get(SpecId);
        public float MaxHealth => Spec.MaxHealth;
        /// <summary>klagar: hit points, 0 = wrecked and gone.</summary>
        public float CurrentHealth => Health * MaxHealth;
        /// <summary>
        /// Stage can equal Stages.Count, which is the repaired state. CurrentStage relies on that
        /// to return null instead of indexing one past the end.
        /// </summary>
        public bool IsRepaired => Stage >= Spec.Stages.Count;
        /// <summary>The stage being worked on now, or null once repaired.</summary>
        public RepairStage CurrentStage => IsRepaired ? null : Spec.Stages[Stage];

        /// <summary>Whether the chain has got past the named stage (stage_index counts from 0; an
        /// unknown stage is always true) — drivetrain or weapons installed, so the turret and the
        /// tracks act.</summary>
        public bool Has(string stageId)
        {
            int index = Spec.StageIndex(stageId);
            // Stage counts completed stages. With Stage = 2, stages 0 and 1 pass and stage 2
            // (being worked on) does not.
            return index < 0 || Stage > index;
        }

        /// <summary>How much the *current* stage still needs of one ingredient (0 for a stage with no
        /// cost, or once repaired).</summary>
        public int Owed(int ingredient)
        {
            var stage = CurrentStage;
            if (stage is null || ingredient < 0 || ingredient >= stage.Cost.Count)
                return 0;
            // A Delivered shorter than the cost counts the missing entries as nothing delivered.
            // Max keeps over-delivery from owing a negative amount: cost 3, delivered 5, owes 0.
            int have = ingredient < Delivered.Length ? Delivered[ingredient] : 0;
            return Math.Max(0, stage.Cost[ingredient].Count - have);
        }

        /// <summary>Advances to the next stage once the current one is fully delivered; false if it isn't
        /// (or there is nothing left). Resets the delivered counts for the new stage.</summary>
        public bool TryAdvance()
        {
            var stage = CurrentStage;
            if (stage is null)
                return false;
            // A stage whose cost is empty advances on the first call.
            for (int i = 0; i < stage.Cost.Count; i++)
            {
                if (Owed(i) > 0)
                    return false;
            }

            Stage++;
            var next = CurrentStage;
            // Delivered is resized to the new stage's cost. Past the last stage it becomes empty,
            // which keeps the "sized to the stage" rule.
            Delivered = next is not null ? new int[next.Cost.Count] : System.Array.Empty<int>();
            return true;
        }

        /// <summary>klagar: puts the chassis back to exactly where a refit left it — Stage is what
        /// Has() reads, so this is what unlocks or re-locks the put-in step. Clamped to the chain: a
        /// refit owes what it is missing, never a count of a rebuild that has not happened.</summary>
        public void KnockBackTo(int stage)
        {
            // Clamping keeps Stage inside 0..Stages.Count: KnockBackTo(7) on a five-stage spec
            // lands on 5 (repaired). Delivered is zeroed even when the stage does not change.
            Stage = Math.Clamp(stage, 0, Spec.Stages.Count);
            var cost = CurrentStage;
            Delivered = cost is not null ? new int[cost.Cost.Count] : System.Array.Empty<int>();
        }

        // Stored in an Array: typed Dictionaries come back as untyped in Godot 4, so they can't survive
        // round-tripping through a File.
        public Array ToArray()
        {
            // Positional row. FromArray and Apply read it back by index, so the order must not
            // change and new fields can only be appended. Since and WreckedSince are not in it,
            // and Apply leaves them as they are.
            return new Array
            {
                Id.ToString(),
                SpecId,
                Position,
                Rotation,
                Stage,
                new Array(System.Array.ConvertAll(Delivered, v => (Variant)v)),
                Fuel,
                Health,
                Seeded,
                Anchored,
                Lift,
                new Array(System.Array.ConvertAll(Mounted, v => (Variant)v)),
            };
        }

        public static VehicleRecord FromArray(Array a)
        {
            // Entries 0..8 are required; Apply treats 9 and later as optional.
            if (a.Count < 9 || !long.TryParse(a[0].AsString(), out long id) || !VehicleSpec.Has(a[1].AsString()))
                return null;

            var r = new VehicleRecord { Id = id, SpecId = a[1].AsString() };
            r.Apply(a);
            return r;
        }

        /// <summary>
        /// Refreshes the saved *state* of this record from a row — position, stage, fuel — while keeping
        /// the same instance and identity. The engine steps a persisted wreck back to the instance the
        /// player already holds rather than replacing it: a UI panel (assistance) or an NPC can be bound
        /// to a specific record object, and handing it a fresh copy would orphan them.
        /// </summary>
        public void Apply(Array a)
        {
            // Apply does not check the row length itself, so a row must already have passed
            // FromArray's check of at least 9 entries.
            Position = a[2].AsVector3();
            Rotation = a[3].AsQuaternion();
            Stage = a[4].AsInt32();
            var delivered = a[5].AsGodotArray();
            Delivered = new int[delivered.Count];
            for (int i = 0; i < delivered.Count; i++)
                Delivered[i] = delivered[i].AsInt32();
            Fuel = (float)a[6].AsDouble();
            Health = (float)a[7].AsDouble();
            Seeded = a[8].AsBool();
            // Shorter rows fall back to not anchored, Lift 0 and no mounts.
            Anchored = a.Count > 9 && a[9].AsBool();
            Lift = a.Count > 10 ? a[10].AsInt32() : 0;
            Mounted = a.Count > 11 ? ReadMounted(a[11].AsGodotArray()) : System.Array.Empty<string>();
        }

        private string[] ReadMounted(Array list)
        {
            // Capped at the spec's mount count; extra saved entries are dropped. A shorter list
            // stays short: MountedAt reads "" past its end and SetMounted grows it.
            int n = Math.Min(list.Count, Spec.Mounts.Count);
            var mounted = new string[n];
            for (int i = 0; i < n; i++)
                mounted[i] = list[i].AsString();
            return mounted;
        }

        /// <summary>
        /// Text form: numbers come back as doubles, hence AsDouble on every read. NaN clocks are
        /// written as -1.0 because JSON has no NaN.
        /// </summary>
        public Dictionary ToJson()
        {
            var delivered = new Array();
            foreach (int v in Delivered)
                delivered.Add(v);

            return new Dictionary
            {
                { "id", Id.ToString() },
                { "spec", SpecId },
                { "pos", new Array { Position.X, Position.Y, Position.Z } },
                { "rot", new Array { Rotation.X, Rotation.Y, Rotation.Z, Rotation.W } },
                { "stage", Stage },
                { "delivered", delivered },
                { "fuel", Fuel },
                { "health", Health },
                { "seeded", Seeded },
                { "anchored", Anchored },
                { "lift", Lift },
                { "mounted", new Array(System.Array.ConvertAll(Mounted, v => (Variant)v)) },
                { "since", double.IsNaN(Since) ? -1.0 : Since },
                { "wrecked_since", double.IsNaN(WreckedSince) ? -1.0 : WreckedSince },
            };
        }

        public static VehicleRecord FromJson(Dictionary d)
        {
            if (!d.TryGetValue("id", out Variant idV) || !long.TryParse(idV.AsString(), out long id)
                || !d.TryGetValue("spec", out Variant spec) || !VehicleSpec.Has(spec.AsString()))
            {
                return null;
            }

            // pos, rot, stage, fuel and health are read without TryGetValue, so those keys must be
            // present.
            Array pos = d["pos"].AsGodotArray();
            Array rot = d["rot"].AsGodotArray();

            var r = new VehicleRecord { Id = id, SpecId = spec.AsString() };
            r.Position = new Vector3((float)pos[0].AsDouble(), (float)pos[1].AsDouble(), (float)pos[2].AsDouble());
            // Renormalised because the four components pass through text and may no longer be
            // exactly unit length.
            r.Rotation = new Quaternion((float)rot[0].AsDouble(), (float)rot[1].AsDouble(), (float)rot[2].AsDouble(), (float)rot[3].AsDouble()).Normalized();
            // The cast truncates the double that comes back from JSON.
            r.Stage = (int)d["stage"].AsDouble();
            r.Fuel = (float)d["fuel"].AsDouble();
            r.Health = (float)d["health"].AsDouble();
            r.Seeded = d.TryGetValue("seeded", out Variant seededV) && seededV.AsBool();
            r.Anchored = d.TryGetValue("anchored", out Variant anchoredV) && anchoredV.AsBool();
            r.Lift = d.TryGetValue("lift", out Variant liftV) ? (int)liftV.AsDouble() : 0;
            // Any negative or absent value reads back as NaN, matching the -1.0 that ToJson writes
            // for "never".
            r.Since = d.TryGetValue("since", out Variant sinceV) && sinceV.AsDouble() >= 0.0
                ? sinceV.AsDouble()
                : double.NaN;
            r.WreckedSince = d.TryGetValue("wrecked_since", out Variant wreckSinceV) && wreckSinceV.AsDouble() >= 0.0
                ? wreckSinceV.AsDouble()
                : double.NaN;

            // Absent means an empty Delivered. The check below knocks it back to the stage's shape
            // if that does not match, which drops any partial delivery.
            Array delivered = d.TryGetValue("delivered", out Variant del) ? del.AsGodotArray() : new Array();
            r.Delivered = new int[delivered.Count];
            for (int i = 0; i < delivered.Count; i++)
                r.Delivered[i] = (int)delivered[i].AsDouble();

            // Optional — records from before v15.3.23 simply have none.
            r.Mounted = d.TryGetValue("mounted", out Variant mounted) && mounted.VariantType == Variant.Type.Array
                ? r.ReadMounted(mounted.AsGodotArray())
                : System.Array.Empty<string>();

            // The Delivered shape belongs to the STAGE — and the spec's stage list may have grown since
            // this was saved (the lighting step was added later): a save from such an era has the chassis
            // past a stage that no longer exists, or delivered counts sized to the old one.
            if (r.Stage > r.Spec.Stages.Count || r.Delivered.Length != (r.CurrentStage?.Cost.Count ?? 0))
                r.KnockBackTo(r.Stage);

            return r;
        }
    }
}
