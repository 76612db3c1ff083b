using Godot;
using Godot.Collections;

namespace Zalteno.Core.World;

/// <summary>
/// One straight-line query of the world: whether it hit, where, the surface
/// normal there, and what was hit.
/// </summary>
/// <remarks>Can also be read by key the way a Godot ray-query dictionary is:
/// <c>"position"</c>, <c>"normal"</c>, <c>"collider"</c>, <c>"rid"</c>,
/// <c>"shape"</c>; a miss answers none of them.</remarks>
public readonly record struct RayHit(
    /// <summary>Whether the ray hit anything.</summary>
    bool Collided,
    Vector3 Position,
    Vector3 Normal,
    /// <summary>What was hit; may be null.</summary>
    GodotObject? Collider,
    /// <summary>The hit object's <see cref="global::Godot.Rid"/>.</summary>
    Rid Rid,
    /// <summary>The index of the shape that was hit.</summary>
    int Shape = 0
)
{
    // String keys TryGetValue compares against.
    private static readonly Variant KeyPosition = Variant.CreateFrom("position");
    /// <summary>
    /// These are built once, so a lookup by Variant needs no new allocation per call.
    /// </summary>
    private static readonly Variant KeyNormal = Variant.CreateFrom("normal");
    private static readonly Variant KeyCollider = Variant.CreateFrom("collider");
    private static readonly Variant KeyRid = Variant.CreateFrom("rid");
    private static readonly Variant KeyShape = Variant.CreateFrom("shape");

    /// 1 on a hit, 0 on a miss.
    public int Count => Collided ? 1 : 0;

    /// <summary>
    /// This lets a hit stand directly in an if, true only on a hit.
    /// </summary>
    public static implicit operator bool(RayHit hit) => hit.Collided;

    /// <summary>The collider as <typeparamref name="T"/>, or null.</summary>
    public T? ColliderAs<T>() where T : class => Collider as T;

    /// <summary>Reads one of <c>"position"</c>, <c>"normal"</c>,
    /// <c>"collider"</c>, <c>"rid"</c>, <c>"shape"</c> off a hit.</summary>
    public bool TryGetValue(Variant key, out Variant value)
    {
        // A miss answers no key, not even shape or rid.
        if (!Collided)
        {
            value = default;
            return false;
        }
        // Only a String variant is compared by text. Other variant types can only match through
        // Equals against the cached keys.
        string? name = key.VariantType == Variant.Type.String ? key.AsString() : null;
        if (name == "position" || key.Equals(KeyPosition))
        {
            value = Variant.CreateFrom(Position);
            return true;
        }
        if (name == "normal" || key.Equals(KeyNormal))
        {
            value = Variant.CreateFrom(Normal);
            return true;
        }
        if (name == "collider" || key.Equals(KeyCollider))
        {
            // A hit with a null collider reports the collider key as absent, though the other keys
            // still answer.
            value = Collider == null ? default : Variant.CreateFrom(Collider);
            return Collider != null;
        }
        if (name == "rid" || key.Equals(KeyRid))
        {
            value = Variant.CreateFrom(Rid);
            return true;
        }
        if (name == "shape" || key.Equals(KeyShape))
        {
            value = Variant.CreateFrom(Shape);
            return true;
        }
        value = default;
        return false;
    }

    // A missing key reads as a default Variant.
    public Variant this[Variant key] =>
        TryGetValue(key, out Variant value) ? value : default;

    /// <summary>For a caller holding the key name rather than a
    /// <see cref="Variant"/>.</summary>
    public Variant this[string key] => this[Interned.Key(key)];

    /// <summary>Builds a hit from a Godot ray-query result dictionary; an empty
    /// dictionary is a miss.</summary>
    public static RayHit FromDictionary(Dictionary dict)
    {
        // An empty dictionary is the result a Godot ray query gives for a miss.
        if (dict.Count == 0) return Miss;
        // Absent entries take fallbacks: position zero, normal pointing up, no collider, default
        // rid, shape 0.
        return new RayHit(
            true,
            dict.TryGetValue(Interned.Key("position"), out Variant position)
                ? position.AsVector3() : Vector3.Zero,
            dict.TryGetValue(Interned.Key("normal"), out Variant normal)
                ? normal.AsVector3() : Vector3.Up,
            dict.TryGetValue(Interned.Key("collider"), out Variant collider)
                ? collider.AsGodotObject() : null,
            dict.TryGetValue(Interned.Key("rid"), out Variant rid) ? rid.AsRid() : default,
            dict.TryGetValue(Interned.Key("shape"), out Variant shape) ? shape.AsInt32() : 0
        );
    }

    /// <summary>A ray with nothing along it.</summary>
    public static readonly RayHit Miss = default;
}
