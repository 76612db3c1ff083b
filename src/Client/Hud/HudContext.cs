/*
 * Each frame this works out the player's link mode from their seat, weapon, recent shots, health
 * drops and threat state, then fades every tracked HUD control toward a target alpha set by the
 * HUD density setting. Callers register controls through Track with a function that maps a mode to
 * a presence. _Process runs Resolve first, so the fades use this frame's mode. Moving between a
 * seated mode and Field shows the mode chip and rescans the projection, but not on the first
 * resolution. Elements whose nodes have been freed are dropped during the pass.
 */
using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Resolves the player's link mode and conducts element presence. Lives
/// at view priority (900, above the rigs) so it reads the same frame's
/// body/camera/weapon truth.
/// </summary>
public sealed partial class HudContext : Node
{
    public const float AmbientAlpha = 0.40f;
    private const float FadeInSeconds = 0.18f;
    private const float FadeOutSeconds = 0.45f;
    private const float CombatHoldSeconds = 8f;

    public PlayerController? Body { get; set; }
    public PlayerVitals? Vitals { get; set; }
    public HudProjection? Projection { get; set; }
    public ModeChip? Chip { get; set; }

    public LinkMode Mode { get; private set; }
    public float Glance { get; set; }
    public bool FirstPerson { get; private set; }
    public float SinceHit { get; private set; } = float.MaxValue;

    /// <summary>
    /// This relies on enum order: any mode whose value is at or above Drive counts as seated.
    /// </summary>
    public static bool Seated(LinkMode mode) => mode >= LinkMode.Drive;

    public static string NameOf(LinkMode mode) => mode.ToString().ToUpperInvariant();

    public override void _Ready() => ProcessPriority = 900;

    public void Track(
        Control node,
        Func<LinkMode, Presence> want, float ambient = AmbientAlpha,
        Presence whenFixed = Presence.Full)
    {
        // Tracking a node again replaces its earlier entry, so each control has at most one
        // element.
        _elements.RemoveAll(e => e.Node == node);
        _elements.Add(new Element
        {
            Node = node,
            Want = want,
            Ambient = ambient,
            Fixed = whenFixed,
        });
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        Resolve(dt);

        string density = GameSettings.HudDensity;
        bool contextual = density == "contextual";
        bool hidden = density == "minimal"
                   || density == "off";

        // The loop runs backwards so that RemoveAt on a freed node does not skip the next element.
        for (int i = _elements.Count - 1; i >= 0; i--)
        {
            var element = _elements[i];
            if (!GodotObject.IsInstanceValid(element.Node))
            {
                _elements.RemoveAt(i);
                continue;
            }

            // "minimal" and "off" hide everything, and "contextual" asks the element about the
            // current mode. Any other density value uses the fixed presence.
            var target = hidden ? Presence.Hidden
                : contextual ? element.Want(Mode)
                : element.Fixed;
            float alpha = target switch
            {
                Presence.Full => 1f,
                Presence.Ambient => element.Ambient,
                _ => 0f,
            };
            // The glance press dims everything, including what is full.
            alpha = Mathf.Min(alpha, Mathf.Lerp(1f, 0.25f, Glance));

            // Fade in faster than out.
            float rate = alpha > element.Alpha ? dt / FadeInSeconds : dt / FadeOutSeconds;
            // At 60 fps (dt of about 0.0167), fading in moves about 0.093 per frame and fading out
            // about 0.037. With Glance at 0.5, the cap is 0.625.
            element.Alpha = Mathf.MoveToward(element.Alpha, alpha, rate);
            // A control stays visible while it is still fading out, and is hidden only once both
            // the target and the current alpha reach zero.
            element.Node.Visible = alpha > 0f || element.Alpha > 0f;
            var modulate = element.Node.Modulate;
            // Modulate is written only when the alpha has actually changed.
            if (!Mathf.IsEqualApprox(modulate.A, element.Alpha))
            {
                modulate.A = element.Alpha;
                element.Node.Modulate = modulate;
            }
        }
    }

    private void Resolve(float dt)
    {
        var body = Body is { } candidate && GodotObject.IsInstanceValid(candidate) ? candidate : null;
        var vitals = Vitals is { } candidateVitals && GodotObject.IsInstanceValid(candidateVitals)
            ? candidateVitals
            : null;

        // float.MaxValue means never hit, so the value is held there rather than advanced.
        SinceHit = SinceHit >= float.MaxValue ? SinceHit : SinceHit + dt;
        if (vitals is not null)
        {
            float current = vitals.CurrentHealth;
            // A hit is a drop of more than 0.25 since the last frame. Going from 100 to 99.8 does
            // not count, but 100 to 99 resets SinceHit. The -1 start only seeds the first reading.
            if (_lastHealth >= 0f && current < _lastHealth - 0.25f) SinceHit = 0f;
            _lastHealth = current;
        }

        var rig = CameraRig();
        FirstPerson = rig?.IsFirstPerson ?? false;

        // A missing or dead body skips Classify, so _combatFor stays frozen until the player is
        // back.
        Mode = body is null || body.IsDead
            ? LinkMode.Field
            : Classify(body, vitals, dt);
        // Combat, Shelter and Field all collapse to Field here, so switching between them
        // announces nothing.
        LinkMode seatGroup = Seated(Mode) ? Mode : LinkMode.Field;

        if (seatGroup != _seatGroup)
        {
            _seatGroup = seatGroup;
            // The first classification is the initial adoption, not a
            // transition to announce.
            if (_resolvedOnce)
            {
                Chip?.Show(NameOf(seatGroup));
                Projection?.Rescan();
            }
        }
        // Frames without a body do not count as the initial adoption.
        _resolvedOnce |= body is not null;
    }

    private float _combatFor;
    private LinkMode _seatGroup;
    private bool _resolvedOnce;

    /// One table, evaluated in order. Everything it reads already exists;
    /// nothing here owns simulation state.
    private LinkMode Classify(PlayerController body, PlayerVitals? vitals, float dt)
    {
        if (body.CurrentSeat is { } seat)
        {
            // Taking a seat clears the combat hold.
            _combatFor = 0f;
            if (body.MountedGun is not null) return LinkMode.Gunner;
            if (seat.IsHelm)
            {
                return seat.Vehicle switch
                {
                    Helicopter or Craft => LinkMode.Flight,
                    Boat => LinkMode.Helm,
                    _ => LinkMode.Drive,
                };
            }
            // In a non-helm seat, the player is a Rider only with free arms and a firearm in hand.
            // Otherwise they are in Transit.
            return seat.ArmsFree && body.HoldingFirearm ? LinkMode.Rider : LinkMode.Transit;
        }

        // A LastShotMsec of zero means no shot has been fired. A shot counts only within 500 ms.
        bool shotRecently = body.LastShotMsec != 0
            && Time.GetTicksMsec() - body.LastShotMsec < 500;
        bool hostile = (body.HoldingFirearm && body.IsAiming) || shotRecently
            || SinceHit < 0.5f
            || ThreatIndicatorView.Hunted;

        // Any hostile signal refreshes the 8-second hold. Without one, the hold counts down to
        // zero, so Combat lasts about 8 s after the last signal.
        _combatFor = hostile ? CombatHoldSeconds : Mathf.Max(0f, _combatFor - dt);

        if (_combatFor > 0f) return LinkMode.Combat;
        if (vitals?.IsSheltered == true) return LinkMode.Shelter;
        return LinkMode.Field;
    }

    /// The controller never touches the HUD; it finds the rig the way any
    /// consumer would, through the world camera's chain.
    private ThirdPersonCamera? CameraRig()
    {
        // This walks up from the active 3D camera through its ancestors. With no camera, or no rig
        // in that chain, FirstPerson ends up false.
        for (var node = GetViewport()?.GetCamera3D() as Node; node is not null; node = node.GetParent())
        {
            if (node is ThirdPersonCamera rig) return rig;
        }
        return null;
    }

    private sealed class Element
    {
        public required Control Node { get; init; }
        public required Func<LinkMode, Presence> Want { get; init; }
        public required float Ambient { get; init; }
        public required Presence Fixed { get; init; }
        /// <summary>
        /// Newly tracked controls start opaque and then fade toward their target.
        /// </summary>
        public float Alpha { get; set; } = 1f;
    }

    private readonly List<Element> _elements = new();

    private float _lastHealth = -1f;
}
