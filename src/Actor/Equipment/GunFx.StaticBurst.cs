using Godot;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Actor.Equipment
{
public static partial class GunFx
    {
        /// <summary>
        /// Materials and meshes are created on first use and shared by every later effect.
        /// </summary>
        private static StandardMaterial3D _flashMaterial;
        private static StandardMaterial3D _dustMaterial;
        private static StandardMaterial3D _bloodMaterial;

        // a stretched sphere for the flash
        private static SphereMesh _flashMesh;

        private static SphereMesh _fleshChip;
        private static Mesh _metalChip;
        private static Mesh _dustChip;
        private static StandardMaterial3D _chipMaterial;

        // the muzzle flash: a stretched unshaded sphere and a brief light, both children of the muzzle
        public static void MuzzleFlash(Node3D muzzle, float scale = 1f)
        {
            // An emission of 6 brightens the albedo sixfold, from (1, 0.82, 0.45) to (6, 4.92,
            // 2.7).
            _flashMaterial ??= Unshaded(new Color(1.0f, 0.82f, 0.45f), 6.0f);
            _flashMesh ??= new SphereMesh { Radius = 0.035f, Height = 0.07f, RadialSegments = 8, Rings = 4 };

            // At scale 1 the 0.07 m sphere is stretched to 0.154 m along the bone's +Y. The random
            // spin around that axis keeps repeated flashes from looking identical.
            MeshInstance3D flash = new MeshInstance3D
            {
                Name = "MuzzleFlash",
                Mesh = _flashMesh,
                MaterialOverride = _flashMaterial,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Scale = new Vector3(1, 2.2f, 1) * scale,
                Position = new Vector3(0, 0.03f * scale, 0), // a hair up the barrel, toward the bone's +y
                RotationDegrees = new Vector3(0, GD.Randf() * 360.0f, 0),
            };
            muzzle.AddChild(flash);

            // The light grows less than the flash. At scale 2, energy is 3.5 * Lerp(1, 2, 0.6) =
            // 5.6 and range is 5 * 1.4 = 7 m.
            OmniLight3D light = new OmniLight3D
            {
                Name = "MuzzleLight",
                LightColor = new Color(1.0f, 0.72f, 0.38f),
                LightEnergy = 3.5f * Mathf.Lerp(1.0f, scale, 0.6f), // the light scales less than the flash
                OmniRange = 5.0f * Mathf.Lerp(1.0f, scale, 0.4f),
                ShadowEnabled = false,
            };
            muzzle.AddChild(light);

            // Both are children of the muzzle, so they move with it for their 45 ms and 60 ms.
            FreeAfter(flash, 0.045f);
            FreeAfter(light, 0.06f);
        }

        /// <summary>Sparks thrown from the muzzle along the shot's direction.</summary>
        public static void MuzzleSparks(Vector3 at, Vector3 direction, int count = 6, float speed = 8f, float spread = 18f)
        {
            Zalteno.Core.World.Fx.ImpactFX.Sparks(at, direction, count, speed, spread, 0.22f);
        }

        /// <summary>A grey cloud of gun smoke at the muzzle, blown along the shot; heavy makes it bigger and longer-lived.</summary>
        public static void MuzzleSmoke(Vector3 at, Vector3 direction, bool heavy = false)
        {
            Zalteno.Core.World.Fx.ImpactFX.Dust(at, direction,
                new Color(0.72f, 0.71f, 0.69f), // light grey gun smoke
                heavy ? 0.42f : 0.32f, heavy ? 4 : 3, 0.85f, heavy ? 4.2f : 3.2f,
				0.65f, heavy ? 0.26f : 0.2f);
        }

        /// <summary>The impact: a puff of chips plus an effect shaded by what was struck.
        /// The parent should outlive the shot - the effects free themselves.</summary>
        public static void ImpactBurst(Node parent, Vector3 at, Vector3 normal, Impact kind)
        {
            // The puff sets a global transform, which needs the parent to be in the scene tree.
            if (kind == Impact.None || !parent.IsInsideTree()) return;
            // A near-zero normal falls back to Up.
            Vector3 n = normal.LengthSquared() > 1e-3f ? normal.Normalized() : Vector3.Up;

			// foliage gets a rustle of the bush instead of the puff and debris
			if (kind == Impact.Foliage) { BushRustle.Burst(at, -n, 1f); return; }

            // The puff takes the raw normal and normalizes it itself.
            ImpactPuff(parent, at, normal, kind); // the chip puff under the surface-specific effects

            // This is 4 cm off the surface, twice the puff's 2 cm offset.
            Vector3 at2 = at + n * 0.04f; // off the surface, so the particles lift clear of it
            switch (kind)
            {
                case Impact.Ground:
                    DebrisFX.Spawn(DebrisFX.Material.Dirt, at2, n, strength: 0.5f, size: 0.45f);
                    // Adding Up * 0.6 tilts the dust upward, away from the normal.
                    ImpactFX.Dust(at2, n + Vector3.Up * 0.6f, new Color(0.50f, 0.42f, 0.32f), 0.9f, 5, 1.6f, 3.0f, -0.8f, 0.55f);
                    break;

                case Impact.Stone:
                    DebrisFX.Spawn(DebrisFX.Material.Stone, at2, n, strength: 0.5f, size: 0.4f);
                    ImpactFX.Sparks(at2, n, 14, 6f, 55f, 0.28f);
                    ImpactFX.Flash(at2, new Color(1.0f, 0.8f, 0.5f), 2.0f, 3.0f, 0.07f);
                    ImpactFX.Dust(at2, n, new Color(0.66f, 0.65f, 0.62f), 0.7f, 4, 1.2f, 2.4f, -0.3f, 0.5f);
                    break;

                case Impact.Wood:
                    // splinters fan off the struck face - no sparks
                    DebrisFX.Spawn(DebrisFX.Material.Wood, at2, n, strength: 0.5f, size: 0.45f);
                    break;

                case Impact.Metal:
                    ImpactFX.Sparks(at2, n, 16, 9f, 50f, 0.4f);
                    ImpactFX.Flash(at2, new Color(1.0f, 0.75f, 0.45f), 2.5f, 3.5f, 0.08f);
                    ImpactFX.Dust(at2, n, new Color(0.35f, 0.34f, 0.33f), 0.4f, 2, 0.8f, 0.8f, 0.4f, 0.3f);
                    break;

                case Impact.Snow:
                    ImpactFX.Dust(at2, n + Vector3.Up * 0.5f, new Color(0.93f, 0.95f, 0.98f), 0.9f, 6, 1.4f, 2.6f, -0.4f, 0.7f);
                    break;

                case Impact.Water:
                    // Water ignores the normal, so its splash always rises straight up.
                    ImpactFX.Dust(at2, Vector3.Up, new Color(0.85f, 0.92f, 0.97f), 0.6f, 5, 0.9f, 3.2f, -3.5f, 0.6f);
                    break;

                case Impact.Flesh:
                    ImpactFX.Dust(at2, n, new Color(0.45f, 0.04f, 0.04f), 0.45f, 3, 0.5f, 1.6f, -2.0f, 0.6f);
                    break;
            }
        }

        // a one-shot burst of chips at the hit point, shaped and coloured by the surface

        private static void ImpactPuff(Node parent, Vector3 at, Vector3 normal, Impact kind)
        {
            if (kind == Impact.None || !parent.IsInsideTree()) return;

            // flesh and metal get their own chips; every other surface shares the dust chip.
            bool flesh = kind == Impact.Flesh;
            bool metal = kind == Impact.Metal;

            // Dust and blood are unshaded and tinted by the particle colour. Chips are lit, rough
            // and non-specular.
            _dustMaterial ??= Unshaded(new Color(0.62f, 0.56f, 0.46f), 0f, false, true);
            _chipMaterial ??= new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.95f, SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled };
            _bloodMaterial ??= Unshaded(new Color(0.42f, 0.03f, 0.03f), 0f, false, true);

            Mesh chip = flesh
                ? (_fleshChip ??= new SphereMesh { Radius = 0.02f, Height = 0.04f, RadialSegments = 8, Rings = 4 })
                : metal
                    ? (_metalChip ??= DebrisFX.CreateCrumbMesh(new Vector3(0.035f, 0.008f, 0.02f), 3))
                    : (_dustChip ??= DebrisFX.CreateCrumbMesh(new Vector3(0.036f, 0.026f, 0.032f), 5));

            // Emitting stays off until the global transform is set below, so no particle spawns at
            // the parent's origin.
            CpuParticles3D p = new CpuParticles3D
            {
                Name = "BulletImpact",
                TopLevel = true, // a dust puff must never move with whatever happens to own it
                Emitting = false,
                OneShot = true,
                Explosiveness = 1f,

                // particle count and lifetime per surface
                Amount = flesh ? 14 : metal ? 20 : 18,
                Lifetime = flesh ? 0.35f : metal ? 0.28f : 0.6f,

                // flesh: no tumble; everything else keeps a random tumble
                AngularVelocityMin = flesh ? 0f : -720f,
                AngularVelocityMax = flesh ? 0f : 720f,

                Direction = Vector3.Up, // set in the transform below, not here
                Spread = metal ? 45f : 35f, // metal: wider scatter so the chips read as separate objects at a glance, not one clump
                InitialVelocityMin = flesh ? 1.2f : metal ? 2.4f : 1.0f,
                InitialVelocityMax = flesh ? 3.0f : metal ? 5.2f : 2.6f,
                Gravity = new Vector3(0, flesh ? -9f : metal ? -11f : -2.5f, 0), // metal: a bit steeper

                // random scale at spawn, instead of every particle being born the identical size.
                ScaleAmountMin = 0.5f,
                ScaleAmountMax = 1.4f,
                DampingMin = 1.0f,
                DampingMax = 3.0f,
                Mesh = chip,
                MaterialOverride = flesh ? _bloodMaterial : metal ? _dustMaterial : _chipMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, // a dozen specks near the impact point - not worth 12 shadow casters
                Color = kind switch
                {
                    Impact.Wood => new Color(0.55f, 0.42f, 0.28f),
                    Impact.Stone => new Color(0.70f, 0.69f, 0.66f),
                    Impact.Metal => new Color(0.98f, 0.82f, 0.40f), // hot orange-white, like the sparks
                    _ => Colors.White,
                },
            };
            parent.AddChild(p);

            Vector3 n = normal.LengthSquared() > 1e-3f ? normal.Normalized() : Vector3.Up;
            // The hint must not be parallel to n. Near ±Forward, the cross product would shrink
            // toward zero.
            Vector3 hint = Mathf.Abs(n.Dot(Vector3.Forward)) > 0.95f ? Vector3.Right : Vector3.Forward;
            Vector3 side = hint.Cross(n).Normalized();
            // Basis Y is the normal, so the local Up direction fires the chips out of the surface,
            // 2 cm clear of it.
            p.GlobalTransform = new Transform3D(new Basis(side, n, side.Cross(n)), at + n * 0.02f);
            p.Restart(); p.Emitting = true;
            // 1.2 s outlasts the longest particle lifetime of 0.6 s.
            FreeAfter(p, 1.2f);
        }

        /// <summary>Unshaded, with emission faked by brightening the albedo.</summary>
        private static Godot.StandardMaterial3D Unshaded(Godot.Color colour, float emission, bool transparent = false, bool vertexColour = false)
        {
            Godot.StandardMaterial3D m = new Godot.StandardMaterial3D
            {
                ShadingMode = Godot.BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = colour,
                VertexColorUseAsAlbedo = vertexColour,
                CullMode = Godot.BaseMaterial3D.CullModeEnum.Disabled,
                DisableReceiveShadows = true,
            };
            // Only RGB is scaled, so alpha keeps its value.
            if (emission > 0f) m.AlbedoColor = new Godot.Color(colour.R * emission, colour.G * emission, colour.B * emission, colour.A);
            // Transparent materials blend additively.
            if (transparent) { m.Transparency = Godot.BaseMaterial3D.TransparencyEnum.Alpha; m.BlendMode = Godot.BaseMaterial3D.BlendModeEnum.Add; }
            return m;
        }

        private static void FreeAfter(Node n, float seconds)
        {
            var tree = n.GetTree();
            // A node outside the tree gets no timer and is queued for freeing at once.
            if (tree == null) { n.QueueFree(); return; }
            // The node may already be gone by the time the timer fires, for example freed along
            // with its muzzle.
            tree.CreateTimer(seconds).Timeout += delegate { if (Godot.GodotObject.IsInstanceValid(n)) n.QueueFree(); };
        }
    }
}
