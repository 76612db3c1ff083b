using System;
using System.Collections.Generic;
using System.Threading;
using Godot;

namespace Zalteno.Core.Client.Map;

///<summary>One point on the plan: where, and how the leg arriving there travels.</summary>
public readonly record struct GpsRoutePoint( Vector2 Position, GpsLegKind Kind );

public static class GpsPlanner {
  ///<summary>The search grid's cell size for a leg: distance / 400, clamped
  ///to the mode's own bounds.</summary>
  public static float CellSize( GpsModeTuning mode, float distance ) =>
    Mathf.Clamp( distance / 400f, mode.CellMin, mode.CellMax );

  ///<summary><para>The plan from <paramref name="start"/> to <paramref name="target"/>
  ///through the field as <paramref name="ground"/> reports it: a weighted-A* search
  ///over a grid aligned to <paramref name="start"/>, with <see cref="CellSize"/> per
  ///distance. A target on ground the mode cannot drive is moved to the nearest passable
  ///cell for the search. Air is the straight line: there is no ground to plan across it.</para></summary>
  public static GpsRoute Plan( IGpsGround ground, GpsTuning tuning,
    GpsTravelMode mode, Vector2 start, Vector2 target, CancellationToken cancel = default ) {
    float distance = (float)start.DistanceTo( target );
    // Under 1 m there is nothing to search; the two-point route is marked as reached.
    if ( mode == GpsTravelMode.Air || distance < 1 ) // no ground to drive, or nothing to go
      return new GpsRoute( mode, [
        new GpsRoutePoint( start, GpsLegKind.Direct ), new GpsRoutePoint( target, GpsLegKind.Direct )
      ], true );

    var t = tuning.For( mode );
    float cell = CellSize( t, distance );
    var search = new Search( ground, t, mode, start, cell );
    long goal = search.KeyNear( target );
    bool snapped = false;
    if ( !search.Passable( goal ) ) // target sits on ground this mode cannot drive
      if ( search.NearestPassable( target, tuning.GoalSearch ) is { } near ) { goal = near; snapped = true; }
    bool reached = search.Run( goal, target, tuning, cancel, out long end );
    if ( cancel.IsCancellationRequested )
      return Straight( mode, start, target ); // cancelled: the navigator drops this answer

    var keys = search.PathTo( end );
    var points = new List<GpsRoutePoint>( keys.Count + 1 );
    for ( int i = 0; i < keys.Count; i++ ) {
      var at = i == 0 ? start : search.Centre( keys[i] ); // first node is where the player is
      // Each point carries the kind of the leg from its key to the next one; the last key's kind
      // is Direct.
      var kind = i + 1 < keys.Count ? search.KindOf( keys[i], keys[i + 1] ) : GpsLegKind.Direct;
      points.Add( new GpsRoutePoint( at, kind ) );
    }
    // When the goal cell was reached, its centre is replaced by the exact target; otherwise the
    // target is appended with a Direct leg, so the route always ends at the target.
    if ( reached && !snapped && points.Count > 1 )
      points[^1] = new GpsRoutePoint( target, GpsLegKind.Direct ); // fit the last leg to the actual target
    else
      points.Add( new GpsRoutePoint( target, GpsLegKind.Direct ) );
    // Snapping runs before simplification, so thinning measures against the road polyline instead
    // of the cell centres.
    SnapRoads( ground, points, cell );
    return new GpsRoute( mode, Simplify( points, cell,
      ( a, b, kind ) => Clear( ground, t, mode, a, b, kind, cell ) ), reached );
  }

  static GpsRoute Straight( GpsTravelMode mode, Vector2 start, Vector2 target ) =>
    new GpsRoute( mode, [
      new GpsRoutePoint( start, GpsLegKind.Direct ), new GpsRoutePoint( target, GpsLegKind.Direct )
    ], false );

  // inner points on or right after a road leg move onto the nearest road's polyline;
  // the route's two ends stay where they are
  static void SnapRoads( IGpsGround ground, List<GpsRoutePoint> points, float c ) {
    for ( int i = 0; i < points.Count; i++ ) {
      var p = points[i];
      bool onRoad = p.Kind == GpsLegKind.Road ||
        ( i > 0 && points[i - 1].Kind == GpsLegKind.Road );
      if ( !onRoad || i == 0 || i == points.Count - 1 ) continue;
      points[i] = points[i] with {
        Position = ground.SnapToRoad( (float)p.Position.X, (float)p.Position.Y, c * 0.75f )
      };
    }
  }

  // drops points within tolerance of the straight between kept ones, run by run of
  // one leg kind, where the shortcut is clear; endpoints and kind changes always stay
  static List<GpsRoutePoint> Simplify( List<GpsRoutePoint> points, float c, Func<Vector2, Vector2, GpsLegKind, bool> clear ) {    if ( points.Count < 3 ) return points;
    bool[] keep = new bool[points.Count];
    keep[0] = keep[^1] = true;
    int first = 0;
    for ( int i = 1; i < points.Count; i++ ) {
      // A run closes at the last point or at the first point of another kind; both of its ends are
      // kept.
      if ( i == points.Count - 1 || points[i].Kind != points[first].Kind ) {
        keep[i] = true;
        // Road runs keep within 1.5 m of the road; other runs may cut up to half a cell.
        float tolerance = points[first].Kind == GpsLegKind.Road ? 1.5f : c * 0.5f;
        Thin( points, first, i, tolerance, keep, clear );
        first = i;
      }
    }
    var kept = new List<GpsRoutePoint>();
    for ( int i = 0; i < points.Count; i++ )
      if ( keep[i] ) kept.Add( points[i] );
    return kept;
  }

  static void Thin( List<GpsRoutePoint> points, int first, int last, float tolerance,
    bool[] keep, Func<Vector2, Vector2, GpsLegKind, bool> clear ) {
    if ( last - first < 2 ) return;
    var a = points[first].Position;
    var b = points[last].Position;
    var d = b - a;
    float len2 = (float)d.LengthSquared();
    // Starting below zero ensures at is set whenever the run has an inner point.
    float worst = -1;
    int at = -1;
    for ( int i = first + 1; i < last; i++ ) {
      var p = points[i].Position;
      float t = len2 > 1e-6f ? (float)Mathf.Clamp( (p - a).Dot( d ) / len2, 0, 1 ) : 0;
      float dist = (float)p.DistanceTo( a + d * t );
      if ( dist > worst ) { worst = dist; at = i; }
    }
    // A blocked shortcut splits the run even when every point lies within tolerance, so the route
    // only cuts across ground that Clear accepts.
    if ( worst > tolerance || !clear( a, b, points[first].Kind ) ) {
      keep[at] = true;
      Thin( points, first, at, tolerance, keep, clear );
      Thin( points, at, last, tolerance, keep, clear );
    }
  }

  // a shortcut must stay on ground the mode can drive, sampled three times per cell
  // along the straight between the two ends; road and direct legs need no check
  static bool Clear( IGpsGround ground, GpsModeTuning t, GpsTravelMode mode, Vector2 a,
    Vector2 b, GpsLegKind kind, float c ) {
    if ( kind == GpsLegKind.Road || kind == GpsLegKind.Direct )
      return true;
    const int Samples = 3;
    // Example: a 30 m shortcut with 10 m cells samples every 3.33 m, giving 9 intervals and 8
    // inner samples.
    int remaining = System.Math.Max( 1, Mathf.CeilToInt( a.DistanceTo( b ) / ( c / Samples ) ) );
    for ( int i = 1; i < remaining; i++ ) { // the two ends themselves are not sampled
      var p = a.Lerp( b, i / (float)remaining );
      float h = ground.Height( (float)p.X, (float)p.Y );
      float depth = ground.WaterDepth( (float)p.X, (float)p.Y, h );
      // Roads are not exempt here: a Terrain shortcut over a steep road still fails the slope
      // test.
      bool ok = mode == GpsTravelMode.Boat
        ? depth >= t.MinDepth
        : depth <= t.MaxDepth && ground.SlopeDegrees( (float)p.X, (float)p.Y ) <= t.MaxSlopeDegrees;
      if ( !ok ) return false;
    }
    return true;
  }

  // eight-direction moves: the four axes at cost 1, the diagonals at √2
  static readonly (int di, int dj, float cost)[] Steps = [
    (1, 0, 1), (-1, 0, 1), (0, 1, 1), (0, -1, 1),
    (1, 1, 1.4142135f), (1, -1, 1.4142135f), (-1, 1, 1.4142135f), (-1, -1, 1.4142135f) ];

  ///<summary>One planning search: the grid's per-cell ground reads (through
  ///<see cref="IGpsGround"/>), cached for its lifetime, and a weighted A* over them.
  ///The only mutable state behind it is its own lazy caches: one
  ///search, one thread, at a time.</summary>
  sealed class Search {
    readonly IGpsGround _ground;
    readonly GpsModeTuning _t;
    readonly GpsTravelMode _mode;
    readonly Vector2 _origin;
    readonly float _cellSize;
    readonly Dictionary<long, Cell> _cells;
    readonly Dictionary<long, Visit> _visits;
    readonly float _roadReach;
    long _start;

    public Search( IGpsGround ground, GpsModeTuning t, GpsTravelMode mode,
      Vector2 origin, float cellSize ) {
      (_ground, _t, _mode, _origin, _cellSize) = (ground, t, mode, origin, cellSize);
      _cells = [];
      _visits = [];
      // Example: 10 m cells reach 7.1 m, just over half the cell's diagonal.
      _roadReach = _cellSize * 0.71f; // road built into a cell's own reach, diagonal included
    }

    /// <summary>
    /// j is cast to uint so a negative j does not sign-extend into i's high 32 bits; Unkey reverses
    /// this.
    /// </summary>
    static long Key( int i, int j ) => ((long)i << 32) | (uint)j;
    static (int i, int j) Unkey( long key ) => ((int)(key >> 32), (int)(key & 0xFFFFFFFF));

    public long KeyNear( Vector2 at ) {
      var k = (at - _origin) / _cellSize;
      return Key( Mathf.RoundToInt( k.X ), Mathf.RoundToInt( k.Y ) );
    }

    public Vector2 Centre( long key ) {
      var (i, j) = Unkey( key );
      return _origin + new Vector2( i, j ) * _cellSize;
    }

    /// <summary>
    /// Each cell's ground is read at most once per search.
    /// </summary>
    Cell Sample( long key ) {
      if ( _cells.TryGetValue( key, out var done ) ) return done;
      var p = Centre( key );
      float h = _ground.Height( (float)p.X, (float)p.Y );
      var cell = new Cell {
        Height = h,
        Slope = _ground.SlopeDegrees( (float)p.X, (float)p.Y ),
        Depth = Mathf.Max( 0, _ground.WaterDepth( (float)p.X, (float)p.Y, h ) ),
        // boats never count a road
        Road = _mode != GpsTravelMode.Boat && _ground.OnRoad( (float)p.X, (float)p.Y, _roadReach )
      };
      _cells[key] = cell;
      return cell;
    }

    public bool Passable( long key ) {
      var c = Sample( key );
      // boats need depth; otherwise a road cell always passes, other ground by depth and slope
      return _mode == GpsTravelMode.Boat ? c.Depth >= _t.MinDepth
        : c.Road || ( c.Depth <= _t.MaxDepth && c.Slope <= _t.MaxSlopeDegrees );
    }

    ///<summary>The closest passable key within <paramref name="reach"/> metres of a point
    ///the mode cannot drive, searched ring by ring outwards on a coarse stride.</summary>
    public long? NearestPassable( Vector2 target, float reach ) {
      const int CoarseMetres = 120;
      // stride at least 1, so a short reach still steps outwards
      int coarse = Math.Max( 1, Mathf.CeilToInt( reach / CoarseMetres / _cellSize ) );
      int cap = Mathf.CeilToInt( reach / ( _cellSize * coarse ) );
      var (ci, cj) = Unkey( KeyNear( target ) );
      for ( int ring = 1; ring <= cap; ring++ ) {
        long? best = null;
        float bestD = float.PositiveInfinity;
        for ( int di = -ring; di <= ring; di++ )
          for ( int dj = -ring; dj <= ring; dj++ ) {
            // Only the ring's border is tested; inner rings were checked on earlier passes.
            if ( Math.Max( Math.Abs( di ), Math.Abs( dj ) ) != ring ) continue;
            long key = Key( ci + di * coarse, cj + dj * coarse );
            if ( !Passable( key ) ) continue;
            float d = (float)Centre( key ).DistanceSquaredTo( target );
            if ( d >= bestD ) continue;
            bestD = d;
            best = key;
          }
        if ( best != null ) return best; // the nearest ring with any passable cell wins
      }
      return null;
    }

    /// <summary>
    /// Positive infinity marks a step the mode cannot take, and Run skips it.
    /// </summary>
    float StepCost( in Cell a, in Cell b, float length ) {
      if ( _mode == GpsTravelMode.Boat ) {
        if ( b.Depth < _t.MinDepth ) return float.PositiveInfinity; // land
        float metres = b.Depth < _t.ShallowDepth ? _t.ShallowCost : _t.WaterCost;
        return length * metres;
      }
      // road to road is priced as road whatever the ground does
      if ( a.Road && b.Road ) return length * _t.RoadCost;
      if ( b.Depth > _t.MaxDepth && !b.Road ) return float.PositiveInfinity; // deeper than wheels reach
      // Example: a 10 m step rising 2 m gives climb 0.2, about 11.3°, checked against
      // MaxSlopeDegrees below.
      float climb = Mathf.Abs( b.Height - a.Height ) / length; // rise over run, either way
      if ( !a.Road && !b.Road && Mathf.Max( b.Slope, Mathf.RadToDeg( Mathf.Atan( climb ) ) ) > _t.MaxSlopeDegrees )
        return float.PositiveInfinity; // too steep to walk
      // terrain cost grows with the grade; shallow water adds the wading factor
      float metresHere = length * _t.TerrainCost * ( 1 + _t.ClimbCost * climb );
      // Water deeper than 5 cm counts as wading.
      return b.Depth > 0.05f ? metresHere * _t.WadeCost : metresHere;
    }

    ///<summary>The leg kind between two cells: water for boats, road when both ends
    ///are on a road, terrain otherwise.</summary>
    public GpsLegKind KindOf( long from, long to ) {
      if ( _mode == GpsTravelMode.Boat ) return GpsLegKind.Water;
      return Sample( from ).Road && Sample( to ).Road
        ? GpsLegKind.Road : GpsLegKind.Terrain;
    }

    // Weighted A* from the origin's cell towards the goal's, capped at the tuning's
    // expansions; reports whether the goal was reached, and in end the cell reached
    // or the one closest to the target.
    public bool Run( long goal, Vector2 target, GpsTuning tuning,
      CancellationToken cancel, out long end ) {
      // The heuristic is straight-line metres to the goal centre times the cheapest per-metre
      // cost, scaled by HeuristicWeight; weights above one trade path cost for fewer expansions.
      float cheapest = _t.CheapestMetre( _mode ) * tuning.HeuristicWeight;
      var at = Centre( goal );
      // The grid is aligned to the origin, so the start is always key (0, 0).
      _start = KeyNear( _origin );
      PriorityQueue<long, float> queue = new();
      // A node that is its own parent marks the root, where PathTo stops.
      _visits[_start] = new Visit { G = 0, Parent = _start };
      queue.Enqueue( _start, (float)at.DistanceTo( _origin ) * cheapest );
      end = _start;
      // end stays at the start unless a closed cell lies nearer the target than the origin.
      float bestD = (float)_origin.DistanceSquaredTo( target );
      int expanded = 0;
      while ( queue.TryDequeue( out long key, out _ ) ) {
        var now = _visits[key];
        // PriorityQueue has no decrease-key, so improved costs are enqueued again and older
        // entries are skipped here.
        if ( now.Closed ) continue; // a stale frontier entry
        now.Closed = true;
        _visits[key] = now;
        if ( key == goal ) { end = key; return true; }
        var pos = Centre( key );
        float dd = (float)pos.DistanceSquaredTo( target );
        if ( dd < bestD ) { bestD = dd; end = key; }
        // Cancellation is polled once every 4096 expansions, since && binds tighter than ||.
        if ( ++expanded > tuning.MaxExpanded || ( expanded & 0x0FFF ) == 0 && cancel.IsCancellationRequested )
          return false;
        var cell = Sample( key );
        var (i, j) = Unkey( key );
        foreach ( var (di, dj, length) in Steps ) {
          long next = Key( i + di, j + dj );
          if ( _visits.TryGetValue( next, out var seen ) && seen.Closed ) continue;
          // no diagonal squeezing through a wall corner
          if ( di != 0 && dj != 0 && ( !Passable( Key( i + di, j ) ) || !Passable( Key( i, j + dj ) ) ) )
            continue;
          var neighbour = Sample( next );
          float step = StepCost( in cell, in neighbour, length * _cellSize );
          if ( float.IsPositiveInfinity( step ) ) continue;
          float g = now.G + step;
          // seen is only meaningful when the key exists, so the ContainsKey test guards it.
          if ( _visits.ContainsKey( next ) && seen.G <= g ) continue;
          _visits[next] = new Visit { G = g, Parent = key };
          queue.Enqueue( next, (float)(g + Centre( next ).DistanceTo( at ) * cheapest) );
        }
      }
      return false; // frontier empty: nothing passable reaches the target
    }

    public List<long> PathTo( long end ) {
      var keys = new List<long>();
      for ( long at = end ; ; ) {
        keys.Add( at );
        // The walk stops at the start, at a key with no visit, or at a self-parented root.
        if ( at == _start || !_visits.TryGetValue( at, out var back ) || back.Parent == at ) break;
        at = back.Parent;
      }
      keys.Reverse();
      return keys;
    }
  }

  struct Cell {
    public float Height, Slope, Depth;
    public bool Road;
  }

  struct Visit {
    public float G;
    public long Parent;
    public bool Closed;
  }
}
