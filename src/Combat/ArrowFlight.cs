using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Combat;

// <summary>
// One loosed arrow, the item's own model with its own physics, rather than a ray. The model
// is the item's, so the arrow a player is holding is the arrow that flies, at the same
// proportions it has as an item.
//
// It takes the bow's own shot, its velocity and its range along with it, and then flies on
// its own: gravity, range, and whatever it hits.
//
// In a tree's leaves the arrow does not stop: it carries on to the branch and the trunk
// behind. Only foliage that is not solid is passed through.
// </summary>
public sealed partial class ArrowFlight : Node3D
{
	/// <summary>How long a spent arrow lasts, stuck wherever it came to rest.</summary>
	public const float StuckSeconds = 6f;

	/// <summary>The fallback length at model scale 1, used when the model has no measurable mesh.</summary>
	public const float ModelLength = 0.775f;

	/// <summary>How far the point goes into what it hit, so it reads as stuck and never through.</summary>
	const float Embed = 0.12f;

	/// <summary>The physics layer the foliage hitboxes are on.</summary>
	const uint FoliageLayer = 131072u;

	/// <summary>Velocity and gravity, so the arc reads. Set before it is added.</summary>
	Vector3 _velocity;
	float _gravity;
	float _left;
	Rid _exclude;
	uint _mask;

	/// <summary>How long it has been stuck, or negative while still in flight.</summary>
	float _stuckFor = -1f;

	/// <summary>
	/// Half the length the model is shown at. The scale is worked out from the mesh, so the
	/// stick point is the half-length as shown, not the constant.
	/// </summary>
	float _halfLength = ModelLength / 2;

	/// <summary>
	/// Loose from a bow: the item's own model, flying on its own round. The parent has to be in
	/// the tree already (its <c>CurrentScene</c> is where the flight goes).
	/// </summary>
	public static ArrowFlight? Launch(Node parent, string projectileItem, Vector3 from,
		Vector3 velocity, float range, float gravity, uint mask, Rid exclude)
	{
		// Every failure returns null before anything is added to the tree. Speeds under 1 are
		// refused.
		if (!parent.IsInsideTree() || !ItemDatabase.Has(projectileItem) || velocity.LengthSquared() < 1f)
			return null;

		var def = ItemDatabase.Get(projectileItem);
		if (def.ModelPath.Length == 0 || !ResourceLoader.Exists(def.ModelPath))
			return null;
		// Reuse shares one loaded scene between shots, while each Instantiate is a new copy.
		if (ResourceLoader.Load<PackedScene>(def.ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse)?
			.Instantiate<Node3D>() is not { } model)
			return null;

		ItemSkin.Apply(model);

		var longest = (float)Mathf.Max(def.WorldSize.X, Mathf.Max(def.WorldSize.Y, def.WorldSize.Z));
		var length = LengthOf(model);
		// The fit scales the mesh so its longest side matches the item's longest world size. For
		// example, a world size of 0.8 over a mesh length of 0.4 gives 2. A length of 1.0 over 0.4
		// would be 2.5 but is held at 2. LengthOf never returns less than 0.01, so the division
		// always has a usable divisor.
		var fit = Mathf.Clamp(longest / length, 0.2f, 2f);
		model.Scale = Vector3.One * fit;

		// (the model's own props carry collision; the arrow does not, its own ray does that)
		foreach (var node in model.FindChildren("*", "CollisionObject3D"))
			node.QueueFree();

		// The half-length is taken from the length as shown, not the fallback constant: a length
		// of 0.4 at fit 2 shows 0.8 long, so the half is 0.4.
		var flight = new ArrowFlight
		{
			Name = "ArrowFlight",
			_velocity = velocity,
			_gravity = gravity,
			_left = range,
			_exclude = exclude,
			_mask = mask,
			_halfLength = length * fit * 0.5f,
		};
		flight.AddChild(model);

		// <summary>
		// Into the scene it is fired from, not under the bow, so it flies on its own.
		// </summary>
		parent.GetTree().CurrentScene.AddChild(flight);
		// The global transform is only set once the flight is inside the tree.
		flight.GlobalTransform = new Transform3D(Along(velocity), from);
		return flight;
	}

	/// <summary>
	/// How long the model is, measured over its meshes as they are shown. That is what the
	/// arrow is fit to, so the stick point matches what is seen.
	/// </summary>
	public static float LengthOf(Node3D model)
	{
		// (sum the mesh parts' own boxes, each taken through the transforms between them and
		// the root of <i>this</i> model: a MeshInstance under another inside it must carry
		// that parent's own scale, or its length is its mesh's in its own size)
		Aabb? box = null;
		foreach (var node in model.FindChildren("*", "MeshInstance3D"))
		{
			if (node is not MeshInstance3D { Mesh: { } mesh } instance)
				continue;

			var to = Transform3D.Identity;
			// Transforms are composed from the mesh up to, but not including, the model root. The
			// root's own scale is therefore left out, and the fit applied afterwards is not
			// measured twice.
			for (Node3D? n = instance; n is not null && !ReferenceEquals(n, model); n = n.GetParent() as Node3D)
				to = n.Transform * to;
			// A box taken through a rotation becomes the box around the rotated box, so a tilted
			// part measures a little longer than its mesh.
			var aabb = to * mesh.GetAabb();
			box = box is null ? aabb : box.Value.Merge(aabb);
		}

		if (box is not { } b)
			return ModelLength;

		var longest = (float)Mathf.Max(b.Size.X, Mathf.Max(b.Size.Y, b.Size.Z));
		// A flat or empty box of 0.01 or less falls back to the constant, so the fit above never
		// divides by zero.
		return longest > 0.01f ? longest : ModelLength;
	}

	/// <summary>The orientation with the arrow's length along the direction it is going.</summary>
	public static Basis Along(Vector3 direction)
	{
		var dir = direction.Normalized();
		// When the direction is nearly straight up or down, Up crossed with it is close to zero,
		// so Right is used instead. Y is always the flight direction.
		var right = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up.Cross(dir).Normalized();
		return new Basis(right, dir, right.Cross(dir).Normalized());
	}

	/// <summary>Where a body with <c>gravity</c> and <c>velocity</c> is <c>t</c> seconds on.</summary>
	public static Vector3 Fall(Vector3 from, Vector3 velocity, float gravity, float t) =>
		from + velocity * t + Vector3.Down * (0.5f * gravity * t * t);

	public override void _PhysicsProcess(double delta)
	{
		var dt = (float)delta;

		// <summary>
		// Spent: it stays where it came to rest, only for a moment, so the world does not
		// fill up with them.
		// </summary>
		if (_stuckFor >= 0f)
		{
			_stuckFor += dt;
			if (_stuckFor >= StuckSeconds)
				QueueFree();
			return;
		}

		var from = GlobalPosition;
		// Position comes from the old velocity over the whole step, and only then is gravity added
		// to the velocity. Swapping the two lines would apply gravity twice in one step.
		var to = Fall(from, _velocity, _gravity, dt);
		_velocity += Vector3.Down * _gravity * dt;

		// Range is spent along each step's straight chord and is taken off before the cast. A step
		// that hits still counts, but the hit below wins over running out.
		_left -= (float)from.DistanceTo(to);

		var hit = Cast(from, to);
		if (hit.Collided)
		{
			Stick(hit, (to - from).Normalized());
			return;
		}

		// A hit is checked before the range runs out, so the last step can still stick. Below -500
		// the arrow is taken as fallen out of the world.
		if (_left <= 0f || to.Y < -500f)
		{
			QueueFree();
			return;
		}

		// <summary>
		// The axis runs along its own velocity every step, so the arrow points along its arc.
		// </summary>
		GlobalTransform = new Transform3D(Along(_velocity), to);
	}

	/// <summary>
	/// The first thing the arrow reaches, leaves included. A foliage hitbox that is not solid
	/// is passed through and the cast goes on past it, like it would through a bough.
	/// </summary>
	RayHit Cast(Vector3 from, Vector3 to)
	{
		var space = GetWorld3D().DirectSpaceState;
		var exclude = new Godot.Collections.Array<Rid> { _exclude };

		for (var i = 0; i < 6; i++) // bounded: a canopy is a few boughs and a trunk, not a wall
		{
			// Every cast restarts from the same point. Only the growing exclude list lets it reach
			// past a leaf, which is why there is a bound of six.
			var hit = Rays.Cast(space, from, to, _mask | FoliageLayer, exclude, true);
			// Anything but a non-solid foliage hitbox ends the cast, and that includes having no
			// collider at all.
			if (hit.Collider is not FoliageHitbox box || box.Solid)
				return hit; // a leaf is what it is meant to pass

			exclude.Add(hit.Rid); // the hitbox is one body, not a thickness: carry through it too
		}

		// Past the leaves and out the other side: the ground is still stoppable, the canopy is
		// not, and the cast never skips round a hitbox forever like this.
		return Rays.Cast(space, from, to, _mask, exclude, true);
	}

	void Stick(RayHit hit, Vector3 travel)
	{
		_stuckFor = 0f;
		// The point is pushed Embed, 0.12, past the surface along the unit travel. With a
		// half-length of 0.4, the origin then ends 0.28 short of the surface.
		var position = hit.Position + travel * Embed;

		// <summary>
		// The model's axis runs along its own <c>Y</c>, so it is laid along the direction it
		// was going and set back by half its shown length from where the point went in.
		// </summary>
		var basis = Along(travel);
		// Setting the origin back along Y by the half-length puts the tip, not the middle, at the
		// embedded point.
		GlobalTransform = new Transform3D(basis, position - basis.Y * _halfLength);

		// (a hit on something that moves carries the arrow with it)
		if (hit.Collider is Node3D { } node and not StaticBody3D && node.IsInsideTree())
			Reparent(node, true);
	}
}

/// <summary>
/// What killed the player: a kill by <c>kind</c>, and (for a creature, a player or blood
/// loss from an attacker) by name. Used to drive the cause line on the death screen.
/// </summary>
public readonly record struct DeathCause(DeathCauseKind Kind, string? Detail = null)
{
	/// <summary>The default when nothing was recorded.</summary>
	public static DeathCause Unknown => new(DeathCauseKind.Unknown);

	/// <summary>Crushed by a falling tree.</summary>
	public static DeathCause FallingTree => new(DeathCauseKind.FallingTree, "Falling Tree");

	/// <summary>Drowning.</summary>
	public static DeathCause Drowning => new(DeathCauseKind.Drowning);

	/// <summary>Starvation.</summary>
	public static DeathCause Starvation => new(DeathCauseKind.Starvation);

	/// <summary>Dehydration.</summary>
	public static DeathCause Dehydration => new(DeathCauseKind.Dehydration);

	/// <summary>Direct exposure to a fire.</summary>
	public static DeathCause Fire => new(DeathCauseKind.Fire);

	/// <summary>Severe burns.</summary>
	public static DeathCause Burn => new(DeathCauseKind.Burn);

	/// <summary>Extreme heat.</summary>
	public static DeathCause ExtremeHeat => new(DeathCauseKind.ExtremeHeat);

	/// <summary>Hypothermia.</summary>
	public static DeathCause Hypothermia => new(DeathCauseKind.Hypothermia);

	/// <summary>Self-inflicted.</summary>
	public static DeathCause Suicide => new(DeathCauseKind.Suicide);

	/// <summary>Caught in the blast of an explosion.</summary>
	public static DeathCause Explosion => new(DeathCauseKind.Explosion, "Explosion");

	/// <summary>Struck by a vehicle.</summary>
	public static DeathCause Vehicle => new(DeathCauseKind.Vehicle, "Vehicle");

	/// <summary>Fatal fall height.</summary>
	public static DeathCause Fall => new(DeathCauseKind.Fall, "Hard Landing");

	/// <summary>Killed by a creature, by its own name.</summary>
	public static DeathCause FromCreature(string name) =>
		new(DeathCauseKind.Creature, string.IsNullOrWhiteSpace(name) ? "Creature" : name.Trim());

	/// <summary>Killed by another survivor, by their name.</summary>
	public static DeathCause FromPlayer(string name) =>
		new(DeathCauseKind.Player, string.IsNullOrWhiteSpace(name) ? "Another survivor" : name.Trim());

	/// <summary>Bled out from an attacker's wounds; the attacker's name is optional.</summary>
	public static DeathCause FromBloodLoss(string? attacker = null) =>
		new(DeathCauseKind.BloodLoss, string.IsNullOrWhiteSpace(attacker) ? null : attacker.Trim());

	/// <summary>
	/// The headline's cause line, in capitals with the protocol tag.
	/// </summary>
	public string GetTagline() => Kind switch
	{
		DeathCauseKind.Creature => CreatureTagline(Detail),
		DeathCauseKind.FallingTree => "CRUSHED BY A FALLING TREE // PROTOCOL SEVERED",
		DeathCauseKind.Drowning => "DROWNED IN THE DEPTHS // PROTOCOL SEVERED",
		DeathCauseKind.BloodLoss =>
			string.IsNullOrWhiteSpace(Detail)
				? "SUCCUMBED TO BLOOD LOSS // PROTOCOL SEVERED"
				: "BLED OUT FROM " + Detail.ToUpperInvariant() + " WOUNDS // PROTOCOL SEVERED",
		DeathCauseKind.Starvation => "STARVED IN THE WASTES // PROTOCOL SEVERED",
		DeathCauseKind.Dehydration => "PERISHED FROM THIRST // PROTOCOL SEVERED",
		DeathCauseKind.Fire => "CONSUMED BY THE FLAMES // PROTOCOL SEVERED",
		DeathCauseKind.Burn => "SUCCUMBED TO SEVERE BURNS // PROTOCOL SEVERED",
		DeathCauseKind.ExtremeHeat => "PERISHED FROM EXTREME HEAT // PROTOCOL SEVERED",
		DeathCauseKind.Hypothermia => "FROZE IN THE BITTER COLD // PROTOCOL SEVERED",
		DeathCauseKind.Suicide => "MANUALLY TERMINATED // PROTOCOL SEVERED",
		DeathCauseKind.Explosion => "CAUGHT IN THE BLAST // PROTOCOL SEVERED",
		DeathCauseKind.Vehicle => "CRUSHED BY A VEHICLE // PROTOCOL SEVERED",
		DeathCauseKind.Player => "KILLED BY " + (Detail ?? "ANOTHER SURVIVOR").ToUpperInvariant() + " // PROTOCOL SEVERED",
		DeathCauseKind.Fall => "FELL TO THEIR DEATH // PROTOCOL SEVERED",
		_ => "THE FOG HAS CLAIMED ANOTHER SOUL // PROTOCOL SEVERED"
	};

	/// <summary>
	/// The brief readout, a terse text.
	/// </summary>
	public string GetDescription() => Kind switch
	{
		DeathCauseKind.Creature => CreatureDescription(Detail),
		DeathCauseKind.FallingTree => "Crushed by Falling Tree",
		DeathCauseKind.Drowning => "Drowning",
		DeathCauseKind.BloodLoss => string.IsNullOrWhiteSpace(Detail) ? "Blood Loss" : "Blood Loss (" + Detail + ")",
		DeathCauseKind.Starvation => "Starvation",
		DeathCauseKind.Dehydration => "Dehydration",
		DeathCauseKind.Fire => "Fire",
		DeathCauseKind.Burn => "Burn Injuries",
		DeathCauseKind.ExtremeHeat => "Heatstroke (Extreme Heat)",
		DeathCauseKind.Hypothermia => "Hypothermia (Freezing)",
		DeathCauseKind.Suicide => "Self-inflicted",
		DeathCauseKind.Explosion => "Caught in an Explosion",
		DeathCauseKind.Vehicle => "Hit by a Vehicle",
		DeathCauseKind.Player => "Killed by " + (Detail ?? "another survivor"),
		DeathCauseKind.Fall => "Fatal Fall",
		_ => !string.IsNullOrWhiteSpace(Detail) ? Detail : "The Fog"
	};

	private static string CreatureTagline(string? name)
	{
		if (string.IsNullOrWhiteSpace(name)) return "SLAIN IN THE WILDERNESS // PROTOCOL SEVERED";
		var lower = name!.ToLowerInvariant();
		// The tests are substring tests and run in order, so the first match wins. "Dire Wolf"
		// matches the wolf line, and "Zombie Wolf" reads as a zombie.
		if (lower.Contains("zombie")) return "SLAIN BY A ZOMBIE // PROTOCOL SEVERED";
		if (lower.Contains("wolf")) return "MAULED BY A WOLF // PROTOCOL SEVERED";
		if (lower.Contains("bear")) return "MAULED BY A BEAR // PROTOCOL SEVERED";
		if (lower.Contains("bull")) return "GORED BY A BULL // PROTOCOL SEVERED";
		return "KILLED BY " + WithArticle(name) + " // PROTOCOL SEVERED";
	}

	private static string CreatureDescription(string? name)
	{
		if (string.IsNullOrWhiteSpace(name)) return "Creature Attack";
		var lower = name!.ToLowerInvariant();
		if (lower.Contains("zombie")) return "Slain by Zombie";
		if (lower.Contains("wolf")) return "Mauled by Wolf";
		if (lower.Contains("bear")) return "Mauled by Bear";
		if (lower.Contains("bull")) return "Gored by Bull";
		return "Killed by " + name;
	}

	private static string WithArticle(string name)
	{
		// This is only reached after the null or whitespace check, so there is a first character.
		// The article depends on that letter alone: "Eagle" becomes "AN EAGLE".
		char first = char.ToLowerInvariant(name[0]);
		bool vowel = first is 'a' or 'e' or 'i' or 'o' or 'u';
		return (vowel ? "AN " : "A ") + name.ToUpperInvariant();
	}
}
