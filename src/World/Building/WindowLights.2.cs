/*
 * Keeps a fixed pool of spotlights that shine through the registered window panes nearest the
 * camera, so nearby windows cast light into their rooms. Panes sit in a static list shared by
 * every instance. AddPane fills it, and _ExitTree empties it. Each frame, _Process first pushes
 * sky values to the glass materials. Every quarter second it calls Choose, which ranks in-range
 * panes by distance and gives each lamp a next pane. A lamp fades out fully before it moves to a
 * new pane, and its brightness combines the SkyLight level, the fade and a distance falloff.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Sky;
#pragma warning disable CA1031, CA1307, CA1508, CA1861

namespace Zalteno.Core.World.Building;

/// <summary>Reusable spots for the few windows nearest the camera.</summary>
public sealed partial class WindowLights : Node3D
{
    public const string NodeName = "WindowLights";

    /// <summary>
    /// Number of spotlights made in _Ready, and so the most panes that can be lit at once.
    /// </summary>
    private const int PoolSize = 12;
    /// <summary>
    /// Panes farther than Reach are never chosen. Lamp energy ramps down smoothly between FadeFrom
    /// and Reach.
    /// </summary>
    private const float Reach = 32.0f;
    private const float FadeFrom = 24.0f;
    private const float Interval = 0.25f;
    /// <summary>
    /// Fade units per second, so a lamp goes from full to dark in 0.4 seconds.
    /// </summary>
    private const float FadeRate = 2.5f;
    private const float Strength = 3.8f;

    /// <summary>
    /// Static, so it holds panes for all instances and can be filled before this node exists.
    /// </summary>
    private static readonly List<Pane> Panes = [];

    private readonly List<Lamp> _lamps = [];
    /// <summary>
    /// Scratch list reused by Choose to avoid allocating on every pass.
    /// </summary>
    private readonly List<(float Distance, Pane Pane)> _near = [];
    /// <summary>
    /// Counts down to the next Choose and starts at zero, so the first camera frame chooses at
    /// once.
    /// </summary>
    private float _timer;

    /// <summary>Registers a world-space pane; the room centre decides which side is inside.</summary>
    public static void AddPane(Node3D owner, Transform3D world, Vector3 roomCentre)
    {
        // Inside is +1 when the room centre lies on the side the pane's Z axis points to,
        // otherwise -1. Local stores the pane relative to its owner, so it follows the owner when
        // the owner moves.
        var normal = world.Basis.Z;
        var inward = roomCentre - world.Origin;
        Panes.Add(new Pane
        {
            Owner = owner,
            Local = owner.GlobalTransform.AffineInverse() * world,
            Inside = inward.Dot(normal) >= 0.0f ? 1 : -1
        });
    }

    /// <summary>Registers an owner-local pane; its room side is resolved later by ray casts.</summary>
    public static void AddPane(Node3D piece, Transform3D local)
    {
        // Inside stays 0 here, so Choose skips the pane until a RoomSide probe resolves a side.
        Panes.Add(new Pane { Owner = piece, Local = local });
    }

    public override void _Ready()
    {
        for (var index = 0; index < PoolSize; index++)
        {
            // TopLevel lights take world-space transforms and ignore this node's own transform.
            var lamp = new SpotLight3D
            {
                Name = $"Window{index}",
                Visible = false,
                ShadowEnabled = false,
                ShadowBias = 0.05f,
                ShadowNormalBias = 1.0f,
                SpotRange = 10.0f,
                SpotAngle = 70.0f,
                SpotAttenuation = 1.2f,
                SpotAngleAttenuation = 1.3f,
                LightSpecular = 0.08f,
                LightIndirectEnergy = 0.0f,
                LightVolumetricFogEnergy = 0.0f,
                TopLevel = true,
            };
            AddChild(lamp);
            _lamps.Add(new Lamp { Light = lamp });
        }
    }

    /// <summary>
    /// Clears every registered pane, including those added for other instances.
    /// </summary>
    public override void _ExitTree() => Panes.Clear();

    public override void _Process(double delta)
    {
        var step = (float)delta;
        // Runs before the camera check, so the glass materials update even when there is no 3D
        // camera.
        UpdateGlassLighting();
        var camera = GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            return;
        }

        var eye = camera.GlobalPosition;
        _timer -= step;
        if (_timer <= 0.0f)
        {
            // Resetting instead of adding means a long frame delays the next pass rather than
            // running several in a row.
            _timer = Interval;
            Choose(eye);
        }

        var (color, skyLevel) = SkyLight();
        foreach (var lamp in _lamps)
        {
            // A lamp keeps brightening only while its current pane is also the one Choose picked
            // and the owner still exists. In every other case it fades toward zero.
            var valid = lamp.Pane != null && lamp.Next == lamp.Pane && GodotObject.IsInstanceValid(lamp.Pane.Owner);
            lamp.Fade = Mathf.MoveToward(lamp.Fade, valid ? 1.0f : 0.0f, FadeRate * step);
            // The lamp moves to its next pane only once fully dark, so the jump is never seen.
            // Because Pane then equals Next, it fades back in on later frames.
            if (lamp.Fade <= 0.0f)
            {
                lamp.Pane = lamp.Next;
                lamp.Light.Visible = false;
                if (lamp.Pane == null || !GodotObject.IsInstanceValid(lamp.Pane.Owner))
                {
                    lamp.Pane = null;
                    continue;
                }

                var pane = lamp.Pane.Owner.GlobalTransform * lamp.Pane.Local;
                // Inside flips the pane's Z axis to point into the room. The aim tilts slightly
                // downward, and the light sits 0.22 units inside the glass.
                var inward = (pane.Basis.Z * lamp.Pane.Inside).Normalized();
                var aim = (inward + Vector3.Down * 0.18f).Normalized();
                lamp.Light.GlobalTransform = new Transform3D(Basis.LookingAt(aim, Vector3.Up), pane.Origin + inward * 0.22f);
            }

            var distance = lamp.Light.GlobalPosition.DistanceTo(eye);
            // For example, a lamp 28 units away gets 1 - SmoothStep(24, 32, 28) = 0.5, which
            // halves its energy.
            var prominence = 1.0f - Mathf.SmoothStep(FadeFrom, Reach, distance);
            var energy = Strength * skyLevel * lamp.Fade * prominence;
            lamp.Light.Visible = energy > 0.01f;
            lamp.Light.LightEnergy = energy;
            lamp.Light.LightColor = color;
        }
    }

    private void Choose(Vector3 eye)
    {
        _near.Clear();
        // Seconds since start, used to limit RoomSide probes to one every 8 seconds per pane.
        var now = Time.GetTicksMsec() / 1000.0;
        var celestial = CelestialController.Instance;
        // The eye-to-pane line test runs only when the controller's Indoors value is above 0.45
        // and a physics space exists.
        var occlusionEnabled = celestial != null && celestial.Indoors > 0.45f;
        var space = GetWorld3D()?.DirectSpaceState;
        // Walking backwards lets RemoveAt drop dead owners without skipping entries.
        for (var index = Panes.Count - 1; index >= 0; index--)
        {
            var pane = Panes[index];
            if (!GodotObject.IsInstanceValid(pane.Owner) || pane.Owner.IsQueuedForDeletion())
            {
                Panes.RemoveAt(index);
                continue;
            }

            // Panes whose owners are outside the tree are kept for later but not lit.
            if (!pane.Owner.IsInsideTree())
            {
                continue;
            }

            var centre = pane.Owner.GlobalTransform * pane.Local.Origin;
            var distance = centre.DistanceTo(eye);
            if (distance > Reach)
            {
                continue;
            }

            // CheckedAt starts at negative infinity, so the first probe of an unresolved pane
            // happens immediately.
            if (pane.Inside == 0 && now - pane.CheckedAt > 8.0)
            {
                pane.CheckedAt = now;
                pane.Inside = RoomSide(pane.Owner.GlobalTransform * pane.Local);
            }
            if (pane.Inside != 0)
            {
                if (occlusionEnabled && space != null)
                {
                    var pose = pane.Owner.GlobalTransform * pane.Local;
                    var inward = (pose.Basis.Z * pane.Inside).Normalized();
                    var from = pose.Origin + inward * Interval;
                    // A hit between the eye and a point just inside the room hides the pane, so it
                    // is not ranked.
                    if (Rays.Cast(space, eye, from, 8257u, default, false).Collided)
                    {
                        continue;
                    }
                }
                _near.Add((distance, pane));
            }
        }

        // Sorted nearest first, and only the first PoolSize entries are selected.
        _near.Sort((first, second) => first.Distance.CompareTo(second.Distance));
        var wanted = Mathf.Min(PoolSize, _near.Count);
        var selected = new HashSet<Pane>();
        for (var index = 0; index < wanted; index++)
        {
            selected.Add(_near[index].Pane);
        }

        // Lamps already on a still-selected pane keep it and avoid a fade cycle. The others are
        // queued to take the remaining selected panes.
        var used = new Queue<Lamp>();
        foreach (var lamp in _lamps)
        {
            if (lamp.Pane != null && selected.Remove(lamp.Pane))
            {
                lamp.Next = lamp.Pane;
            }
            else
            {
                used.Enqueue(lamp);
            }
        }
        foreach (var lamp in used)
        {
            // Takes whichever pane the HashSet enumerates first. When none remain, Next becomes
            // null and the lamp fades out.
            Pane? replacement = null;
            foreach (var pane in selected)
            {
                replacement = pane;
                break;
            }
            if (replacement != null)
            {
                selected.Remove(replacement);
            }
            lamp.Next = replacement;
        }
    }

    /// <summary>+1 if the pane's facing side is the more enclosed one, -1 for the other side, 0 if unclear.</summary>
    private int RoomSide(Transform3D pane)
    {
        var space = GetWorld3D()?.DirectSpaceState;
        // Score counts hits from two 6-unit rays, one upward and one outward, cast from 0.8 units
        // off the given side. A ceiling and a facing wall each add a point.
        int Score(float side)
        {
            var normal = pane.Basis.Z.Normalized() * side;
            var from = pane.Origin + normal * 0.8f;
            var score = 0;
            if (Rays.Cast(space, from, from + Vector3.Up * 6.0f, 8257u, default, false).Count > 0)
            {
                score++;
            }
            if (Rays.Cast(space, from, from + normal * 6.0f, 8257u, default, false).Count > 0)
            {
                score++;
            }
            return score;
        }

        if (space == null) return 0;
        var first = Score(1);
        var second = Score(-1);
        // For example, scores of 2 and 1 give +1, while equal scores give 0 and leave the pane
        // unresolved.
        return first == second ? 0 : (first > second ? 1 : -1);
    }

    private (Color Color, float Level) SkyLight()
    {
        var environment = GetViewport()?.World3D?.Environment;
        if (environment == null)
        {
            return (Colors.White, 0.0f);
        }

        var ambient = environment.AmbientLightColor;
        // Dividing by the largest channel makes the brightest channel 1, so (0.2, 0.4, 0.1)
        // becomes (0.5, 1, 0.25).
        var brightness = Mathf.Max(ambient.R, Mathf.Max(ambient.G, ambient.B));
        if (brightness <= 0.0001f)
        {
            return (Colors.White, 0.0f);
        }

        // Luminance using Rec. 709 weights.
        var level = ambient.R * 0.2126f + ambient.G * 0.7152f + ambient.B * 0.0722f;
        var directLevel = 0.0f;
        var color = ambient / brightness;
        var celestial = CelestialController.Instance;
        if (celestial != null)
        {
            var elevation = celestial.SunDirection.Y;
            // horizon scales direct light from zero with the sun at -0.05 elevation up to full at
            // 0.15. eclipse reduces it to 0.1 at a full eclipse factor.
            var horizon = Mathf.SmoothStep(-0.05f, 0.15f, elevation);
            var eclipse = Mathf.Lerp(1.0f, 0.1f, celestial.LiveEclipseFactor);
            if (celestial.SunActive)
            {
                directLevel = celestial.SunEnergy * Interval * horizon * eclipse;
                // Blend only toward the sun, never the moon.
                color = color.Lerp(celestial.SunColor, Interval);
            }
        }
        else
        {
            // Without a controller, direct light is estimated from ambient luminance and capped at
            // 0.35.
            directLevel = Mathf.Clamp(level * 2.0f, 0.0f, 1.0f) * 0.35f;
        }

        // Lamps run at 55% when SDFGI is off.
        var scale = environment.SdfgiEnabled ? 1.0f : 0.55f;
        return (color, (level + directLevel) * scale);
    }

    /// <summary>Pushes the current ambient, sun, sky level and indoor gloom to the shared glass materials.</summary>
    private void UpdateGlassLighting()
    {
        var environment = GetViewport()?.World3D?.Environment;
        var ambient = environment?.AmbientLightColor ?? Colors.White;
        var ambientEnergy = environment?.AmbientLightEnergy ?? 0.0f;
        // Warm default used whenever no sun or moon values are applied.
        var sunColor = new Color(1.0f, 0.95f, 0.85f, 1.0f);
        var sunEnergy = 0.0f;
        var skyLevel = 1.0f;
        var gloom = 0.0f;
        var celestial = CelestialController.Instance;
        if (celestial != null)
        {
            gloom = celestial.Indoors;
            var elevation = celestial.SunDirection.Y;
            skyLevel = Mathf.SmoothStep(-0.08f, 0.08f, elevation);
            skyLevel *= Mathf.Lerp(1.0f, 0.1f, celestial.LiveEclipseFactor);
            if (celestial.SunActive)
            {
                sunColor = celestial.SunColor;
                sunEnergy = celestial.SunEnergy;
            }
            else if (celestial.MoonLight is { Visible: true } moon)
            {
                // When the sun is inactive, visible moonlight is used instead at a tenth of its
                // energy.
                sunColor = moon.LightColor;
                sunEnergy = moon.LightEnergy * 0.1f;
            }
        }
        else
        {
            // Without a controller, the sky level is twice the ambient luminance clamped to 0..1,
            // and the sun counts as on above 0.1.
            skyLevel = Mathf.Clamp((ambient.R * 0.2126f + ambient.G * 0.7152f + ambient.B * 0.0722f) * 2.0f, 0.0f, 1.0f);
            sunEnergy = skyLevel > 0.1f ? 1.0f : 0.0f;
        }
        BuildingMaterials.UpdateGlassLighting(ambient, ambientEnergy, sunColor, sunEnergy, skyLevel, gloom);
    }

    /// <summary>
    /// Inside is +1 or -1 once a room side is known and 0 while unknown. CheckedAt holds the time
    /// of the last RoomSide probe in seconds.
    /// </summary>
    private sealed class Pane
    {
        public required Node3D Owner;
        public required Transform3D Local;
        public int Inside;
        public double CheckedAt = double.NegativeInfinity;
    }

    /// <summary>
    /// Pane is what the light shines through now, Next is what Choose wants, and Fade runs from 0
    /// to 1.
    /// </summary>
    private sealed class Lamp
    {
        public required SpotLight3D Light;
        public Pane? Pane;
        public Pane? Next;
        public float Fade;
    }
}
