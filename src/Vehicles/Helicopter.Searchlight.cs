/*
 * Builds the searchlight once from the model, then lights and aims it each frame. FindSearchlight
 * adds a spot light under the pivot and, if the lamp mesh has an emissive or lamp-named material,
 * swaps in a copy so this helicopter's glass can glow on its own. SearchlightOn reads the local
 * toggle while simulating and otherwise the FlagSearchlight bit of StateFlags, which StepEngine
 * packs from the same toggle. PresentSearchlight sets the lit state every frame and then stows the
 * gimbal or aims it, with yaw and pitch measured from the pivot's rest pose.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// The nose searchlight: a spot light on the model's "Searchlight" pivot, switched from the
/// helm or the co-pilot seat and aimed where the crew looks. It defaults to off.
public sealed partial class Helicopter
{
    /// <summary>
    /// Metres ahead of the pivot along its -Z.
    /// </summary>
    const float BeamAhead = 0.2f;
    /// <summary>
    /// Collision mask for the aiming ray.
    /// </summary>
    const uint SearchlightAimMask = 2241;

    bool _searchlightOn;
    public bool SearchlightOn => IsSimulating ? _searchlightOn : (StateFlags & FlagSearchlight) != 0;
    public SearchlightGimbal Searchlight { get; private set; }

    public void ToggleSearchlight()
    {
        _searchlightOn = !_searchlightOn;
        Sfx.Play(SfxCue.UiClick, GlobalPosition, 0);
        GD.Print($"[vehicles] {Record.SpecId} searchlight {(_searchlightOn ? "on" : "off")} (simulating {IsSimulating})");
    }

    private void FindSearchlight()
    {
        // The beam sits a hair ahead of the lens so it never lights the lamp's glass.
        if (Searchlight != null) return;
        // Without the pivot Searchlight stays null and every other searchlight method returns
        // early.
        if (!(Model.FindChild("Searchlight", recursive: true, owned: false) is Node3D pivot)) return;
        // Created hidden; SetLit shows it. It reaches 250 m in a 20° cone.
        var beam = new SpotLight3D
        {
            Name = "SearchlightBeam",
            SpotRange = 250,
            SpotAngle = 20,
            SpotAttenuation = 0.7f,
            SpotAngleAttenuation = 0.8f,
            LightColor = new Color(0.98f, 0.96f, 0.9f),
            LightEnergy = 10,
            ShadowEnabled = false,
            Visible = false,
            Position = new Vector3(0, 0, -BeamAhead),
        };
        // As a child of the pivot the beam turns with the gimbal.
        pivot.AddChild(beam);
        // The lamp's glass emits while the beam does and goes dark while it does not.
        StandardMaterial3D lamp = null;
        if (Model.FindChild("SearchlightMesh", recursive: true, owned: false) is MeshInstance3D lampMesh && lampMesh.Mesh != null)
        {
            lampMesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // The first surface whose material, override or active, is a StandardMaterial3D that
            // emits or has "Lamp" in its name is taken, and the search stops there.
            for (int s = 0; s < lampMesh.Mesh.GetSurfaceCount(); s++)
                if ((lampMesh.Mesh.SurfaceGetMaterial(s) ?? lampMesh.GetActiveMaterial(s)) is StandardMaterial3D m
                    && (m.EmissionEnabled || m.ResourceName.ToString().Contains("Lamp", StringComparison.OrdinalIgnoreCase)))
                {
                    // Duplicated and set as an override, so dimming it leaves the shared material
                    // alone.
                    lamp = (StandardMaterial3D)m.Duplicate();
                    lampMesh.SetSurfaceOverrideMaterial(s, lamp);
                    // Starts dark to match the hidden beam.
                    lamp.EmissionEnergyMultiplier = 0;
                    break;
                }
        }
        // When no lamp material is found LampMaterial stays null and SetLit only toggles the
        // light.
        Searchlight = new SearchlightGimbal { Vehicle = this, Pivot = pivot, Light = beam, LampMaterial = lamp, Rest = pivot.Transform };
    }

    /// The local crew aims at what the camera's centre ray hits; a remote crew member aims
    /// along their view; otherwise the light stows.
    void PresentSearchlight(float dt)
    {
        if (Searchlight == null) return;
        // Set every frame, so a toggle from any seat or StateFlags shows at once.
        bool lit = SearchlightOn;
        Searchlight.SetLit(lit);
        if (!lit)
        {
            Searchlight.Stow(dt);
            return;
        }
        // The pilot holds the light; the co-pilot only when there is no pilot.
        PlayerController holder = Pilot ?? (Seats.Count > 1 ? Seats[1].Occupant : null);
        if (holder != null && holder == LocalPlayer)
        {
            Camera3D camera = GetViewport()?.GetCamera3D();
            if (camera != null)
            {
                Vector3 eye = camera.GlobalPosition;
                Vector3 look = -camera.GlobalTransform.Basis.Z;
                // A 350 m ray along the camera's view that ignores this helicopter's own body.
                RayHit hit = Rays.Cast(GetWorld3D()?.DirectSpaceState, eye, eye + look * 350, SearchlightAimMask, GetRid(), false);
                // The hit point, or a point 250 m ahead when nothing is hit, taken relative to the
                // lamp.
                Vector3 toward = (hit.Collided ? hit.Position : eye + look * 250) - Searchlight.Pivot.GlobalPosition;
                // A target within 2 m of the lamp (squared length 4) would give an unsteady
                // direction, so the camera's look direction is used instead.
                Searchlight.AimAlong(toward.LengthSquared() > 4 ? toward.Normalized() : look, dt, false);
            }
            // With no camera the gimbal keeps its last pose this frame.
            return;
        }
        // A remote holder aims by view direction; a freed or dead one falls through to stowing.
        if (holder != null && GodotObject.IsInstanceValid(holder) && !holder.IsDead)
        {
            Searchlight.AimAlong(holder.ViewDirection, dt, false);
            return;
        }
        // Lit but with nobody to aim it, the light stows while staying on.
        Searchlight.Stow(dt);
    }

    public sealed class SearchlightGimbal
    {
        /// <summary>
        /// Radians per second; faster than the turret and the door guns.
        /// </summary>
        const float SlewRate = 9.0f;
        public static readonly float MaxYaw = Mathf.DegToRad(140), MinPitch = Mathf.DegToRad(-85), MaxPitch = Mathf.DegToRad(15);
        static readonly float StowPitch = Mathf.DegToRad(-15);

        public required Helicopter Vehicle { get; init; }
        public required Node3D Pivot { get; init; }
        public required SpotLight3D Light { get; init; }
        public StandardMaterial3D LampMaterial { get; set; }
        public required Transform3D Rest { get; init; }
        public float Yaw { get; private set; }
        public float Pitch { get; private set; } = StowPitch;

        public Basis RestWorld => (((Node3D)Pivot.GetParent()).GlobalBasis * Rest.Basis).Orthonormalized();
        public Vector3 LineOfSight => RestWorld * Aimed * Vector3.Forward;
        Basis Aimed => new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Right, Pitch);

        public void AimAlong(Vector3 worldDirection, float dt, bool instant)
        {
            Vector3 local = (RestWorld.Inverse() * worldDirection).Normalized();
            float rawYaw = (float)Mathf.Atan2(-local.X, -local.Z);
            float rawPitch = (float)Mathf.Asin(Mathf.Clamp(local.Y, -1, 1));
            float yaw = Mathf.Clamp(rawYaw, -MaxYaw, MaxYaw);
            float pitch = Mathf.Clamp(rawPitch, MinPitch, MaxPitch);
            if (instant)
            {
                Yaw = yaw;
                Pitch = pitch;
            }
            else
            {
                Yaw = Mathf.MoveToward(Yaw, yaw, SlewRate * dt);
                Pitch = Mathf.MoveToward(Pitch, pitch, SlewRate * dt);
            }
            Pose();
        }

        public void Stow(float dt)
        {
            // Stowing runs at 4 rad/s, slower than aiming.
            Yaw = Mathf.MoveToward(Yaw, 0, 4 * dt);
            Pitch = Mathf.MoveToward(Pitch, StowPitch, 4 * dt);
            Pose();
        }

        public void SetLit(bool lit)
        {
            Light.Visible = lit;
            // The glass glows at 8 times emission while lit and goes dark otherwise.
            if (LampMaterial != null) LampMaterial.EmissionEnergyMultiplier = lit ? 8 : 0;
        }

        void Pose() => Pivot.Transform = new Transform3D(Rest.Basis * Aimed, Rest.Origin);
    }
}
