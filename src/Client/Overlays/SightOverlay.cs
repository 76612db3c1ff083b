using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Overlays
{
    /// <summary>Full-screen sight plane shown while aiming. Mode 0 is a first-person optic lens
    /// whose optical center is placed from the sight's sensor and front anchors relative to the
    /// camera. Mode 1 is a plain dim for weapons without an optic.</summary>
    public partial class SightOverlay : ColorRect
    {
        private ShaderMaterial _material;
        private SteadyAimWidget _steadyWidget;

        public PlayerController Body { get; set; }
        public bool Showing => Visible && (Body?.Sight?.HasOverlay ?? false);

        /// <summary>0..1 share of the view that has gone to the scope, driven by the camera's
        /// aim factor. Bows keep it pinned at 0.</summary>
        public float OpticBlend { get; private set; }

        static readonly StringName ParamMode = "mode", ParamBlend = "blend", ParamRadius = "radius",
            ParamEyeOff = "eye_off", ParamReticle = "reticle", ParamReticleIllum = "reticle_illum",
            ParamZoom = "zoom";

        public override void _Ready()
        {
            this.Fill();
            MouseFilter = MouseFilterEnum.Ignore;
            Color = Colors.White;
            _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/SightOverlay.gdshader") };
            Material = _material;
            Visible = false;
            _steadyWidget = new SteadyAimWidget { MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_steadyWidget);
        }

        public override void _Process(double delta)
        {
            // Scope blend follows the camera's aim factor, but not while riding: then the
            // aim factor counts as zero.
            var rig = CameraRig();
            // While riding, the aim factor counts as zero, so the overlay and the meter fade out.
            float aim = (rig != null && rig.Ride == null) ? rig.AimBlend : 0f;
            // SmoothStep maps aim 0.15..0.65 onto 0..1. For example, aim 0.4 gives 0.5.
            OpticBlend = Body != null && Body.HoldingBow
                ? 0f
                : Mathf.SmoothStep(0.15f, 0.65f, aim);
            // Each early exit still feeds the meter null so that it fades out rather than
            // freezing.
            if (Body == null || !Body.HoldingFirearm || rig?.Camera == null || aim <= 0.005f)
            {
                ShowGun(true);
                Visible = false;
                _steadyWidget.Update(null, 0f, (float)delta);
                return;
            }

            var sight = Body.Sight;
            // Lens optics: the view settles into the lens; once it is far enough in, the
            // carried gun is hidden so only the lens view shows it.
            if (sight != null && sight.HasOverlay)
            {
                float optic = ThirdPersonCamera.ScopeSettle(aim);
                // The gun is hidden once the optic settle reaches 0.05.
                ShowGun(optic < HideGunAt);
                if (optic < 0.01f) { Visible = false; _steadyWidget.Update(null, 0f, (float)delta); return; }

                // The optical center's screen position from the gun's own geometry: the sensor
                // anchor and the front anchor of the optic module give the barrel's bearing.
                // If either anchor is missing, the center stays at the middle of the screen.
                Vector2 eyeOff = Vector2.Zero;
                var held = Body.HeldWeaponInstance;
                if (held != null)
                {
                    var optics = WeaponModules.In(held, "optic");
                    var sensor = optics?.FindChild("Sight", true, false) as Node3D;
                    var front = optics?.FindChild("Front", true, false) as Node3D;
                    if (sensor != null && front != null)
                    {
                        var bearing = (rig.Camera.GlobalBasis.Inverse()
                            * (front.GlobalPosition - sensor.GlobalPosition).Normalized());
                        // Only a bearing that points clearly forward is projected; this keeps the
                        // divide away from zero and from flipping sign.
                        if (bearing.Z < -0.1f)
                        {
                            // Godot cameras look down -Z, so dividing by -Z projects the bearing
                            // onto the plane one unit ahead; Y is negated because screen Y grows
                            // downward. For example, a bearing of (0.1, 0.05, -1) gives (0.1,
                            // -0.05).
                            var world = new Vector2(bearing.X / -bearing.Z, -bearing.Y / -bearing.Z);
                            float halfAngle = Mathf.DegToRad(rig.Camera.Fov) * 0.5f;
                            // This is the lens diameter expressed in view-plane units. For
                            // example, Fov 70 gives a half angle of 35°, tan ≈ 0.70, and Lens 0.3
                            // gives 0.3 * 2 * 0.70 ≈ 0.42. The Max below stops a zero lens from
                            // dividing by zero.
                            float unitHeight = (float)(sight.Lens * 2f * Mathf.Tan(halfAngle));
                            eyeOff = world / Mathf.Max(unitHeight, 1e-4f);
                        }
                    }
                }
                // Look lag and strafe inertia push the eye off the lens center.
                var lag = new Vector2(-rig.LookVelocity.X, rig.LookVelocity.Y) * 0.08f;
                var lead = new Vector2(-rig.MovementInertia.X, 0f) * 0.035f;
                // The clamp keeps the eye offset within ±1.2 so that lag cannot throw the lens off
                // screen.
                eyeOff = (eyeOff + lag + lead).Clamp(
                    new Vector2(-1.2f, -1.2f), new Vector2(1.2f, 1.2f));
                Visible = true;
                _material.SetShaderParameter(ParamMode, 0);
                _material.SetShaderParameter(ParamBlend, optic);
                _material.SetShaderParameter(ParamRadius, sight.Lens);
                _material.SetShaderParameter(ParamEyeOff, eyeOff);
                _material.SetShaderParameter(ParamReticle, sight.Reticle);
                _material.SetShaderParameter(ParamReticleIllum, new Color(1f, 0.22f, 0.15f, 0.95f));
                _material.SetShaderParameter(ParamZoom, sight.Zoom);
            }
            else
            {
                // Sightless weapons (crossbow, bow): no lens, just the dim.
                ShowGun(true);
                float blend = Mathf.SmoothStep(0.12f, 0.85f, aim);
                if (blend < 0.01f) { Visible = false; _steadyWidget.Update(null, 0f, (float)delta); return; }
                Visible = true;
                _material.SetShaderParameter(ParamMode, 1);
                _material.SetShaderParameter(ParamBlend, blend);
            }

            // The "held breath" meter only shows while steadying the aim or for a beat after
            // letting go.
            _steadyWidget.Update(Body, aim, (float)delta);
        }

        Node3D _hiddenGun;
        const float HideGunAt = 0.05f;

        /// <summary>Hides the carried gun while lens optics are up and shows it again
        /// otherwise.</summary>
        void ShowGun(bool shown)
        {
            var held = shown ? null : Body?.HeldWeaponInstance;
            // If the same gun is already hidden, hide it again each frame in case something else
            // made it visible.
            if (_hiddenGun == held)
            {
                if (held != null && GodotObject.IsInstanceValid(held)) held.Visible = false;
                return;
            }
            // Before switching, restore the previously hidden gun unless it has since been freed.
            if (_hiddenGun != null && GodotObject.IsInstanceValid(_hiddenGun)) _hiddenGun.Visible = true;
            _hiddenGun = held;
            if (held != null) held.Visible = false;
        }

        /// <summary>
        /// Leaving the tree must not leave the carried gun invisible.
        /// </summary>
        public override void _ExitTree() => ShowGun(true);

        /// <summary>The camera rig above the viewport's current camera (looked up each time,
        /// not cached).</summary>
        private ThirdPersonCamera CameraRig()
        {
            // Walk up from the active camera to the first ThirdPersonCamera ancestor.
            for (Node n = GetViewport()?.GetCamera3D(); n != null; n = n.GetParent())
                if (n is ThirdPersonCamera rig) return rig;
            return null;
        }

        /// <summary>Small stamina bar for holding the aim steady. Only shows while steadying
        /// the aim, plus a grace beat after releasing.</summary>
        private sealed partial class SteadyAimWidget : Control
        {
            private float _alpha;
            private bool _holding;
            private bool _afterSteady;
            private float _stamina = 1f;

            public void Update(PlayerController body, float aimBlend, float dt)
            {
                // Reset end-of-state grace once stamina is back to full (or not aiming).
                if (body == null || aimBlend <= 0.4f || body.SteadyAimStamina >= 0.98f)
                    _afterSteady = false;
                bool holding = body != null && (body.IsSteadyingAim || body.IsConcentratingAim);
                if (holding) _afterSteady = true;

                // The meter shows only when the aim is past 0.4 and the player is holding or in
                // the grace beat.
                float target = (body != null && aimBlend > 0.4f && (holding || _afterSteady)) ? 1f : 0f;
                // Alpha moves 4 units per second, so a full fade takes 0.25 s.
                _alpha = Mathf.MoveToward(_alpha, target, dt * 4f);
                // With no body, the last stamina value is kept so that the fading bar does not
                // jump.
                if (body != null) { _stamina = body.SteadyAimStamina; _holding = holding; }

                Visible = _alpha > 0.005f;
                if (Visible) QueueRedraw();
            }

            public override void _Draw()
            {
                if (_alpha <= 0.005f) return;
                var vp = GetViewportRect().Size;
                // The width is 12% of the viewport, clamped to 110..170 px. For example, 1920 px
                // gives 230.4, which clamps to 170.
                float w = (float)Mathf.Clamp(vp.X * 0.12f, 110, 170);
                float h = 3.5f;
                float y = (float)(vp.Y * 0.82f);
                float x = (float)((vp.X - w) * 0.5f);
                // This draws a one-pixel backing frame around the bar.
                DrawRect(new Rect2(x - 1, y - 1, w + 2, h + 2), new Color(0.04f, 0.06f, 0.08f, 0.65f * _alpha));
                Color fill = _holding
                    ? (_stamina < 0.25f
                        ? new Color(1.0f, 0.35f, 0.2f, 0.9f * _alpha)
                        : new Color(0.35f, 0.85f, 1.0f, 0.9f * _alpha))
                    : new Color(0.7f, 0.8f, 0.9f, 0.6f * _alpha);
                float filled = w * Mathf.Clamp(_stamina, 0f, 1f);
                // Fills under half a pixel are skipped.
                if (filled > 0.5f) DrawRect(new Rect2(x, y, filled, h), fill);
            }
        }
    }
}
