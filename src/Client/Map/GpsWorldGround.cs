using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Client.Map;

///<summary><para>The world's GPS ground: <see cref="TerrainField"/>'s height and slope
///with no road nodes of its own, the water's depth above the ground, and the
///settlement road network answered through the field's civil roads.</para></summary>
public sealed class GpsWorldGround : IGpsGround {
  readonly TerrainField _field;
  public GpsWorldGround( TerrainField field ) => _field = field;
  public float Height( float x, float z ) => _field.Height( x, z );
  public float SlopeDegrees( float x, float z ) => _field.SlopeDegrees( x, z );
  /// <summary>
  /// Zero where WaterLevel.At reports no water; otherwise the surface minus the ground passed in,
  /// which the search clamps at zero before use.
  /// </summary>
  public float WaterDepth( float x, float z, float ground )
    => WaterLevel.At( _field, x, z, ground, out var surface ) ? surface - ground : 0;

  public bool OnRoad( float x, float z, float within ) =>
    _field.Civil.NearestRoad( x, z, within, out _, out _ );

  public Vector2 SnapToRoad( float x, float z, float within ) {
    var point = new Vector2( x, z );
    // No road within reach, or a road without nodes, leaves the point where it was.
    if ( !_field.Civil.NearestRoad( x, z, within, out var road, out _ ) ||
      road == null || road.Nodes.Length == 0 ) {
      return point;
    }
    var best = point;
    var bestD = float.PositiveInfinity;
    var nodes = road.Nodes;
    for ( int i = 0; i < nodes.Length - 1; i++ ) { // straight between the road's own nodes
      var a = new Vector2( nodes[i].X, nodes[i].Z );
      var d = new Vector2( nodes[i + 1].X, nodes[i + 1].Z ) - a;
      float len2 = (float)d.LengthSquared();
      // Clamping t keeps the foot on the segment; a zero-length segment uses its first node.
      // Example: a=(0,0), d=(10,0), point (4,3) gives t=0.4 and foot (4,0).
      float t = len2 > 1e-6f ? (float)Mathf.Clamp( (point - a).Dot( d ) / len2, 0, 1 ) : 0;
      var on = a + d * t;
      float dist = (float)point.DistanceSquaredTo( on );
      if ( dist < bestD ) { bestD = dist; best = on; }
    }
    // A one-node road has no segment, so the loop never ran and best is still the query point; use
    // the node itself.
    if ( nodes.Length == 1 ) best = new Vector2( nodes[0].X, nodes[0].Z );
    return best;
  }
}
