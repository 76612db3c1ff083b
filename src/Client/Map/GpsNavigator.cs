using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Client.Map;

///<summary><para>The controlled body's GPS: while the player carries the watch's
///GPS module and a waypoint is set, it plans a route for the current travel mode,
///keeps the route, steers along it and recomputes only when the waypoint or the
///mode changes, or when <see cref="GpsTuning"/>'s off-route or retry limits fire.</para></summary>
public static class GpsNavigator {
  public static GpsRoute Route { get; private set; } // the plan currently driven
  public static float Along { get; private set; } // arc length already passed on Route
  public static float RemainingMetres => Route == null ? 0 : Mathf.Max( 0, Route.Length - Along );
  public static Vector2? Steer { get; private set; } // XZ point the steering brain drives at
  /// <summary>
  /// True only while a background plan is still running; inline Air plans never set it.
  /// </summary>
  public static bool Planning { get => _pending is { IsCompleted: false }; }
  public static GpsTravelMode Mode { get; private set; }
  const double RetryShortSeconds = 20;

  public static GpsTravelMode ModeOf( PlayerController body ) =>
    body.CurrentSeat?.Vehicle is Boat ? GpsTravelMode.Boat :
    body.CurrentSeat?.Vehicle is Car ? GpsTravelMode.Car :
    body.CurrentSeat?.Vehicle is Helicopter || body.CurrentSeat?.Vehicle is Craft
      ? GpsTravelMode.Air : GpsTravelMode.Foot;

  public static bool HasArrived( GpsTuning tuning, GpsTravelMode mode, Vector2 here,
    Vector3 target ) => here.DistanceTo( new Vector2( target.X, target.Z ) ) <= tuning.ArriveFor( mode );

  public static string ArrivedNotice( string label ) =>
    !string.IsNullOrWhiteSpace( label ) && label != "Waypoint"
      ? $"GPS waypoint reached: {label}."
      : "GPS waypoint reached.";

  ///<summary>Clear everything — no body, no waypoint, or the world went away.</summary>
  public static void Reset() {
    _cancel?.Cancel();
    _cancel = null;
    _pending = null;
    _plannedFor = null;
    Route = null;
    Steer = null;
    Along = 0;
    _segment = 0;
    _offFor = 0;
    // Infinity lets the off-route and retry time gates open at once until a new plan starts.
    _sincePlan = double.PositiveInfinity;
  }

  ///<summary><para>Everything the watch's GPS does to the body this frame,
  ///idempotent within one frame so every consumer can call it itself.</para></summary>
  public static void Tick( PlayerController body, double delta, bool inDungeon ) {
    ulong frame = Engine.GetProcessFrames();
    if ( frame == _tickedFrame ) return; // already ticked this frame, by either consumer
    _tickedFrame = frame;
    WorldRuntime world;
    if ( body == null || !GodotObject.IsInstanceValid( body ) || inDungeon ||
      GpsTarget.Target is not Vector3 target ||
      !WatchSensors.HasModule( body, WatchModuleKind.Gps, out _, out _ ) ||
      ( world = WorldRuntime.Current ) == null ) {
      if ( Route != null || _pending != null ) Reset(); // nothing to guide: drop the plan
      return;
    }
    _sincePlan += delta;
    Mode = ModeOf( body );
    var here = new Vector2( body.GlobalPosition.X, body.GlobalPosition.Z );
    var tuning = GpsTuning.Current;
    // Arrival is checked before any plan is adopted, so a finished plan is never driven past the
    // waypoint.
    if ( HasArrived( tuning, Mode, here, target ) ) { // reached: notice once, clear the waypoint
      body.GetNodeOrNull<PlayerInventory>( "Inventory" )?.SendNotice( ArrivedNotice( GpsTarget.Label ) );
      GpsTarget.Clear();
      Reset();
      return;
    }
    if ( _pending is { IsCompleted: true } done ) { // adopt the finished plan
      // Plan returns a straight line on cancellation instead of throwing, so a completed task is
      // still checked against the token before its route is trusted.
      if ( done.IsCompletedSuccessfully && _cancel?.IsCancellationRequested != true ) {
        Route = done.Result;
        _segment = 0;
        Along = 0;
        _offFor = 0;
      }
      _pending = null;
    }
    if ( Route is { } live ) {
      // The search starts from the last segment, and Along only grows, so progress never slides
      // back onto an earlier stretch of the route.
      float dist = live.Nearest( here, _segment, out _segment, out float onPath );
      Along = Mathf.Max( Along, onPath );
      Steer = live.PointAt( Along + tuning.SteerAhead );
      // Time off route accumulates only while continuously beyond the mode's limit; one frame back
      // within it resets the count.
      _offFor = dist > tuning.For( Mode ).OffRoute
        ? _offFor + delta
        : 0;
    } else Steer = null;
    // A waypoint that moved more than 1 m counts as new (squared distance above 1).
    bool fresh = _plannedFor is not { } aimed || aimed.DistanceSquaredTo( target ) > 1;
    bool modeChanged = Mode != _plannedMode;
    bool offTooLong = _offFor >= tuning.OffRouteSeconds;
    // A route that never reached its target is retried every 20 s, but only once ReplanSeconds has
    // passed as well.
    bool tryAgain = Route is { Reached: false } && _sincePlan >= RetryShortSeconds;
    bool due = fresh | modeChanged
      || ( ( offTooLong | tryAgain ) && _sincePlan >= tuning.ReplanSeconds );
    // While a plan is in flight, only a new waypoint or mode restarts it; off-route and retry
    // replans wait for it to land.
    if ( !due || ( Planning && !fresh && !modeChanged ) ) return;
    StartPlan( world.Field, tuning, here, target );
  }

  static double _sincePlan = double.PositiveInfinity;
  static ulong _tickedFrame = ulong.MaxValue; // never a real frame: the first Tick always runs

  ///<summary>Cancel whatever is running, remember what we now aim for, and plan.
  ///Air goes inline (a straight line); every other mode runs on the
  ///thread pool so the process frame never waits on the search.</summary>
  static void StartPlan( TerrainField field, GpsTuning tuning, Vector2 from, Vector3 target ) {
    _cancel?.Cancel();
    _cancel = new CancellationTokenSource();
    var token = _cancel.Token;
    // The ground wrapper is rebuilt only when the field instance changes.
    if ( !ReferenceEquals( _groundFor, field ) ) {
      _groundFor = field; // a new world: its ground reads
      _ground = new GpsWorldGround( field );
    }
    // Locals, so the background closure never reads statics that a later StartPlan overwrites.
    var ground = _ground;
    var mode = Mode;
    var to = new Vector2( target.X, target.Z );
    _plannedFor = target;
    _plannedMode = mode;
    _sincePlan = 0;
    _offFor = 0;
    // A same-mode route is kept and driven until the new plan replaces it.
    if ( Route is { } held && held.Mode != mode ) { Route = null; Steer = null; } // built for another travel mode
    if ( mode == GpsTravelMode.Air ) {
      Route = GpsPlanner.Plan( ground, tuning, mode, from, to, token );
      _segment = 0;
      Along = 0;
      _pending = null;
      return;
    }
    // If the token is cancelled before the task starts, the task ends cancelled, and Tick drops it
    // as unsuccessful.
    _pending = Task.Run( () => GpsPlanner.Plan( ground, tuning, mode, from, to, token ), token );
  }

  static CancellationTokenSource _cancel;
  static Task<GpsRoute> _pending;
  static Vector3? _plannedFor; // the waypoint the current plan aims for
  static GpsTravelMode _plannedMode; // the mode it was planned for
  static double _offFor; // how long we've run wide of it
  static int _segment; // the driven segment's own nearest-path progress
  ///<summary>The field the cached ground reads.</summary>
  static TerrainField _groundFor;
  static GpsWorldGround _ground;
}
