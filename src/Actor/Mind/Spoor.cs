using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
///   <para>
///   What an animal leaves behind when it walks: which animal put its foot
///   where and when, and how well the ground took the print.
///   </para>
/// </summary>
public readonly record struct SpoorPoint(int Animal, AnimalSpecies Species, Vector3 Position, double Time, float Ease);

/// <summary>
///   <para>
///   The live trails, kept in square cells so that asking what is around a
///   place costs the same wherever it is and however long the trails have been laid.
///   </para>
/// </summary>
public sealed class Spoor
{
    /// <summary>A foot is laid down at most once per this many metres an animal moves.</summary> 
    public const float Spacing = 4f;

    /// <summary>
    ///   <para>
    ///   No spoor is kept past this many seconds.
    ///   </para>
    /// </summary>
    public const double MaxAge = 900d;

    /// <summary>
    ///   <para>The size of the cells the ground is counted in, in metres.</para>
    /// </summary>
    public const float CellSize = 32f;

    /// <summary>
    /// Cell key to the feet in that cell. Prune removes a cell once it is emptied.
    /// </summary>
    private readonly Dictionary<long, List<SpoorPoint>> _cells = [];

    /// <summary>
    ///   <para>
    ///   Where each animal last put a foot down: what `Spacing` is measured against.
    ///   </para>
    /// </summary>
    private readonly Dictionary<int, Vector3> _lastLaid = [];

    /// <summary>
    /// This starts at 0, so a Prune before 30 s on the clock does nothing.
    /// </summary>
    private double _prunedAt;

    /// <summary>How many there are.</summary>
    public int Count { get; private set; }

    /// <summary>
    ///   <para>
    ///   How well a kind of ground takes a print: fully in sand, mud, snow and
    ///   ash, less in dirt and grass, little on gravel and ice, barely elsewhere.
    ///   </para>
    /// </summary>
    public static float GroundEase(SurfaceKind kind) => kind switch
    {
        SurfaceKind.Sand or SurfaceKind.Mud or SurfaceKind.Snow or SurfaceKind.Ash => 1.0f,
        SurfaceKind.Dirt => 0.8f,
        SurfaceKind.Grass => 0.6f,
        SurfaceKind.Gravel or SurfaceKind.Ice => 0.3f,
        _ => 0.15f,
    };

    /// <summary>
    ///   <para>
    ///   How legible a foot from `age` seconds ago is. It fades linearly from
    ///   what the ground held to nothing at <see cref="MaxAge"/>, and is 0 for
    ///   a negative age.
    ///   </para>
    /// </summary>
    public static float Legibility(double age, float ease)
    {
        // An age of MaxAge or more gives 0 even on perfect ground. Example: ease 0.6 at 450 s
        // gives 0.3.
        if (age < 0d || age >= MaxAge) return 0f;
        return Mathf.Clamp(ease, 0f, 1f) * (float)(1d - age / MaxAge);
    }

    /// <summary>
    ///   <para>
    ///   Whether a foot this legible can be read at `skill`.
    ///   </para>
    /// </summary>
    public static bool Readable(float legibility, float skill)
        => legibility > 0f && legibility >= Threshold(skill);

    /// <summary>
    ///   <para>
    ///   The legibility a foot needs to be read at `skill`: 0.75 with no skill,
    ///   0.2 at full skill.
    ///   </para>
    /// </summary>
    public static float Threshold(float skill)
        => 0.75f - 0.55f * Mathf.Clamp(skill, 0f, 1f);

    /// <summary>
    ///   <para>
    ///   Record that `animal` put a foot down, if it has gone `Spacing` since it last did.
    ///   </para>
    /// </summary>
    public void Walked(AnimalRecord animal, double now, float ease)
    {
        // Spacing is tracked by packed id; Forget with the same value clears it.
        int packed = animal.Id.Packed;
        Vector3 at = animal.Position;

        // An animal with no last foot always lays its first one. A move of under 4 m since the
        // last foot lays nothing.
        if (_lastLaid.TryGetValue(packed, out Vector3 lastFoot)
            && lastFoot.DistanceSquaredTo(at) < Spacing * Spacing) return;

        // The mark moves only when a foot is laid, so spacing runs from the last print, not the
        // last tick.
        _lastLaid[packed] = at;
        Add(new SpoorPoint(packed, animal.Species, at, now, ease));
    }

    /// <summary>Lay a finished `SpoorPoint` into the cell it falls in.</summary>
    public void Add(SpoorPoint point)
    {
        // Add bypasses Spacing and _lastLaid, so anything passed in is stored.
        long cell = Key(point.Position);
        if (!_cells.TryGetValue(cell, out List<SpoorPoint>? here)) _cells[cell] = here = [];
        here.Add(point);
        Count++;
    }

    /// <summary>
    ///   <para>
    ///     Stop minding where `animal` last was, while its trails remain.
    ///   </para>
    /// </summary>
    public void Forget(int animal) => _lastLaid.Remove(animal);

    /// <summary>
    ///   <para>
    ///   Drop what has expired and remove the cells which are now empty, at most
    ///   once every thirty seconds.
    ///   </para>
    /// </summary>
    public void Prune(double now)
    {
        if (now - _prunedAt < 30d) return;
        _prunedAt = now;

        List<long>? gone = null;
        foreach ((long cell, List<SpoorPoint> points) in _cells)
        {
            // Count drops by exactly what is removed. Feet aged exactly MaxAge go, matching
            // Legibility's 0 there.
            Count -= points.RemoveAll(p => now - p.Time >= MaxAge);
            // Empty cells are gathered first because a dictionary can't be changed while it is
            // being enumerated.
            if (points.Count == 0) (gone ??= []).Add(cell);
        }
        if (gone != null) foreach (long cell in gone) _cells.Remove(cell);
    }

    /// <summary>
    ///   <para>
    ///   The freshest foot laid after `after` that `accept` lets through, within
    ///   `radius` metres of `at`, and readable at `skill`.
    ///   </para>
    ///   <para>
    ///   Answers whether one was found; the foot itself comes back in `found`.
    ///   </para>
    /// </summary>
    public bool Freshest(Vector3 at, float radius, double now, float skill, double after, Func<SpoorPoint, bool>? accept, out SpoorPoint found)
    {
        found = default;
        bool any = false;
        float r2 = radius * radius;
        // Cells searched on each side: radius 10 gives 1 (a 3x3 block), and 40 gives 2 (5x5).
        int span = (int)Mathf.Ceil(radius / CellSize);
        (int cx, int cz) = Cell(at);

        // `radius` decides how many cells around this one are searched.
        for (int dz = -span; dz <= span; dz++)
            for (int dx = -span; dx <= span; dx++)
            {
                if (!_cells.TryGetValue(Key(cx + dx, cz + dz), out List<SpoorPoint>? points)) continue;
                foreach (SpoorPoint p in points)
                {
                    // Feet not newer than `after` or the current best are skipped first, before
                    // the costlier tests. On equal times the first one found stays.
                    if (p.Time <= after || any && p.Time <= found.Time) continue;
                    if (p.Position.DistanceSquaredTo(at) > r2) continue;

                    // Age is read from the point's own stamp against the clock it is asked with.
                    if (!Readable(Legibility(now - p.Time, p.Ease), skill)) continue;
                    // `accept` runs last, only on a foot that would otherwise become the answer.
                    if (accept != null && !accept(p)) continue;

                    found = p;
                    any = true;
                }
            }
        return any;
    }

    /// <summary>
    /// Floor, not truncation, puts x = -5 in cell -1 rather than 0.
    /// </summary>
    private static (int X, int Z) Cell(Vector3 p) => ((int)Mathf.Floor((float)p.X / CellSize), (int)Mathf.Floor((float)p.Z / CellSize));

    private static long Key(Vector3 p)
    {
        (int x, int z) = Cell(p);
        return Key(x, z);
    }

    /// <summary>
    /// x fills the high 32 bits. z is cast to uint so a negative z doesn't sign-extend over x.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
}

/// <summary>
/// How aggressive a mind is right now, and when it should think again.
/// </summary>
public sealed class Temper
{
    /// <summary>NaN until it has been set: a mind takes its <see cref="Baseline"/> the first tick it settles.</summary>
    public float Level { get; private set; } = float.NaN;

    /// <summary>
    /// Level is NaN until set, including after a Provoke with no start given.
    /// </summary>
    public bool IsSet => !float.IsNaN(Level);

    /// <summary>
    ///   <para>
    ///   The baseline until the level is set, the level after.
    ///   </para>
    /// </summary>
    public float Shown => IsSet ? Level : Baseline;

    /// <summary>What the level settles toward with nothing upon it.</summary>
    public float Baseline { get; private set; }

    /// <summary>Seconds until the mind thinks again.</summary>
    public float RethinkIn { get; private set; }

    /// <summary>
    /// RethinkIn keeps falling below zero until Rethought is called, so this stays true until then.
    /// </summary>
    public bool RethinkDue => RethinkIn <= 0f;

    /// <summary>
    ///   <para>
    ///   Bring the mind up to the moment: take the baseline, set the level to it
    ///   the first time, count down to the next think and step the level.
    ///   </para>
    /// </summary>
    public void Settle(float baseline, float dt, bool seesPrey, bool night, float jitter = 0.5f)
    {
        Baseline = baseline;
        // The first settle seeds both the level and the first pause from the baseline.
        if (!IsSet) { Level = baseline; RethinkIn = Aggression.RethinkSeconds(baseline, jitter); }

        RethinkIn -= dt;
        Level = Aggression.Step(Level, baseline, dt, seesPrey, night);
    }

    /// <summary>What getting hurt does to the level. An unset level starts from `unsetFrom`, or stays unset if none is given.</summary>
    public void Provoke(float unsetFrom = float.NaN)
    {
        if (!IsSet)
        {
            // By default an unset level stays unset, so getting hurt before the first settle
            // changes nothing.
            if (float.IsNaN(unsetFrom)) return;
            Level = unsetFrom;
        }
        Level = Aggression.Hurt(Level);
    }

    /// <summary>Record that the mind just thought: the next think is due after a pause set by the level and the jitter.</summary>
    public void Rethought(float jitter)
    {
        RethinkIn = Aggression.RethinkSeconds(Level, jitter);
    }

    public float SwitchMargin => Aggression.SwitchMargin(Level);

    public float PreyWeight(PreyKind kind, float animalsFrom) => Aggression.PreyWeight(kind, Level, animalsFrom);

    public bool TakesAnimals(float animalsFrom) => Aggression.TakesAnimals(Level, animalsFrom);

    public Temper() { }
}
