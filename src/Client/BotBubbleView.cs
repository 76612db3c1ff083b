/*
 * Displays a bot's bubble as a camera-facing icon sprite with a caption label, kept for a clamped
 * time after ShowBubble and afterwards shown only while the player aims the camera at the bot.
 * ShowBubble sets ActiveKind, LastKind and the countdown, and _Process, which runs only outside
 * headless mode, ticks the countdown and decides visibility from camera distance and a throttled
 * look test before setting scale, bob and alpha. LooksAt checks how close the view direction
 * passes to the bot, then casts occlusion rays that pass through characters. The parent must be a
 * Node3D, because its position stands for the bot.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Bots;
using Zalteno.Core.World;

namespace Zalteno.Core.Client;

/// <summary>A bot's speech bubble: a billboarded icon over its head with a
/// caption below, floating and fading.</summary>
public sealed partial class BotBubbleView : Sprite3D
{
    public const string NodeName = "BotBubbleView";
    private const float BaseHeight = 2.95f;
    /// <summary>
    /// Shortest time an active bubble stays up, however short the requested duration.
    /// </summary>
    public const float MinSeconds = 6f;
    public const float FarMetres = 70f;
    /// <summary>
    /// Reveal range while looked at; an expired bubble past this range is always hidden.
    /// </summary>
    public const float LookMetres = 90f;
    /// <summary>
    /// Distance up to which the icon keeps scale 1.
    /// </summary>
    private const float NearMetres = 9f;
    private float _remaining;
    private float _age;
    /// <summary>
    /// Countdown to the next LooksAt call, so the raycasts run at most every 0.15 s per bubble.
    /// </summary>
    private float _lookCheck;
    private bool _lookedAt;
    private Label3D _caption;
    public BotBubbleKind ActiveKind { get; private set; }
    public BotBubbleKind LastKind { get; private set; }
    /// <summary>
    /// Static, so all bubbles share one camera lookup per process frame; MaxValue makes the first
    /// frame always look it up.
    /// </summary>
    private static Camera3D _cachedCamera;
    private static ulong _camFrame = ulong.MaxValue;
    /// <summary>
    /// Shared exclusion list, cleared at the start of each occlusion test.
    /// </summary>
    private static readonly List<Rid> LookSkip = new(4);

    /// <summary>
    /// None and any unlisted kind give an empty caption.
    /// </summary>
    public static string Caption(BotBubbleKind kind) => kind switch
    {
        BotBubbleKind.Danger => "Danger!",
        BotBubbleKind.Attack => "Attack!",
        BotBubbleKind.Defense => "Holding here",
        BotBubbleKind.Follow => "Follow me",
        BotBubbleKind.Yes => "Yes",
        BotBubbleKind.No => "No",
        BotBubbleKind.Thirsty => "Thirsty",
        BotBubbleKind.Hungry => "Hungry",
        BotBubbleKind.Hurt => "Hurt, need help",
        BotBubbleKind.Bleeding => "Bleeding!",
        BotBubbleKind.Cold => "Cold",
        BotBubbleKind.Fear => "Scared",
        BotBubbleKind.Build => "Building",
        BotBubbleKind.Wood => "Fetching wood",
        BotBubbleKind.Stone => "Breaking stone",
        BotBubbleKind.Forage => "Foraging",
        BotBubbleKind.Hunt => "Hunting",
        _ => string.Empty
    };

    public override void _Ready()
    {
        // Billboard faces the camera, unlit, drawn over other geometry.
        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
        PixelSize = 0.0056f;
        TextureFilter = BaseMaterial3D.TextureFilterEnum.Linear;
        Shaded = false;
        DoubleSided = true;
        NoDepthTest = true;
        RenderPriority = 10;
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        Position = new Vector3(0f, BaseHeight, 0f);
        Visible = false;
        // Headless runs create no caption, so _caption stays null and later uses check for it.
        if (!App.LaunchOptions.Headless)
        {
            _caption = new Label3D
            {
                Name = "Caption",
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                NoDepthTest = true,
                RenderPriority = 11,
                OutlineRenderPriority = 10,
                FontSize = 56,
                OutlineSize = 12,
                PixelSize = 0.0042f,
                Modulate = new Color(1f, 0.97f, 0.88f, 1f),
                OutlineModulate = new Color(0.08f, 0.06f, 0.05f, 0.9f),
                Position = new Vector3(0f, -0.42f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            AddChild(_caption);
        }
        // Without processing, headless runs never tick the countdown, so ActiveKind is cleared
        // there only by ShowBubble with None or a non-positive duration.
        SetProcess(!App.LaunchOptions.Headless);
    }

    public void ShowBubble(BotBubbleKind kind, float durationSeconds)
    {
        // LastKind is left untouched here, so the previous kind can still linger.
        if (kind == BotBubbleKind.None || durationSeconds <= 0f)
        {
            Visible = false;
            ActiveKind = BotBubbleKind.None;
            return;
        }
        ActiveKind = kind;
        LastKind = kind;
        // A 2 s request gives max(3.6, 6) = 6 s; a 10 s request gives 18, clamped to 14 s.
        _remaining = Mathf.Clamp(Mathf.Max(durationSeconds * 1.8f, MinSeconds), 0.5f, 14f);
        _age = 0f;
        if (!App.LaunchOptions.Headless)
        {
            Show(kind);
        }
    }

    private void Show(BotBubbleKind kind)
    {
        Texture = BotBubbleIcons.TextureFor(kind);
        if (_caption != null)
        {
            _caption.Text = Caption(kind);
        }
        Visible = true;
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _age += dt;
        _remaining = Mathf.Max(0f, _remaining - dt);
        ulong frame = Engine.GetProcessFrames();
        if (frame != _camFrame)
        {
            _camFrame = frame;
            _cachedCamera = GetViewport()?.GetCamera3D();
        }
        // A camera freed since the lookup is treated as no camera.
        var camera = _cachedCamera != null && GodotObject.IsInstanceValid(_cachedCamera) ? _cachedCamera : null;
        bool active = _remaining > 0f && ActiveKind != BotBubbleKind.None;
        if (!active)
        {
            ActiveKind = BotBubbleKind.None;
        }
        if (camera == null && !active)
        {
            Visible = false;
            return;
        }
        // Distance is 0 only when there is no camera, which past the check above means the bubble
        // is active.
        float distance = camera == null ? 0f : (float)camera.GlobalPosition.DistanceTo(GetParent<Node3D>().GlobalPosition);
        if (!active)
        {
            // Expired but still lingering: revealed only when deliberately
            // looked at, never by walking into its bounds.
            if (LastKind == BotBubbleKind.None || distance > LookMetres)
            {
                _lookedAt = false;
                Visible = false;
                return;
            }
        }
        _lookCheck -= dt;
        if (_lookCheck <= 0f)
        {
            _lookCheck = 0.15f;
            _lookedAt = camera != null && LastKind != BotBubbleKind.None && LooksAt(camera, distance);
        }
        // Being looked at stretches the reveal range from 70 m to 90 m.
        float reveal = _lookedAt ? LookMetres : FarMetres;
        if ((!active && !_lookedAt) || distance > reveal)
        {
            Visible = false;
            return;
        }
        if (!Visible || (active == false && Texture != BotBubbleIcons.TextureFor(LastKind)))
        {
            // Reveal, or refresh the lingering icon when it no longer
            // matches LastKind.
            Show(active ? ActiveKind : LastKind);
        }
        // Near to medium, full size; beyond that the icon grows so it stays
        // readable at a distance.
        float scale = Mathf.Clamp(distance / NearMetres, 1f, 4f);
        // At 27 m scale is 27/9 = 3; under 9 m it stays 1 and from 36 m on it caps at 4.
        Scale = Vector3.One * scale;
        float bob = Mathf.Sin(_age * 4.5f) * 0.045f * scale;
        // Each unit of extra scale lifts the icon 0.25 m so it clears the head, and the bob
        // amplitude grows with it.
        Position = new Vector3(0f, BaseHeight + 0.25f * (scale - 1f) + bob, 0f);
        // An active bubble fades over its last 0.6 s unless looked at, so 0.3 s left gives alpha
        // 0.5.
        float fade = active
            ? (_remaining < 0.6f && !_lookedAt ? _remaining / 0.6f : 1f)
            : 0.8f; // lingering, only revealed by looking: faded, not full strength
        // Fade before the hard cut so it eases out instead of vanishing.
        fade *= Mathf.Clamp((reveal - distance) / 10f, 0f, 1f);
        // At 65 m with reveal 70, the alpha is halved; at 60 m or closer it is unchanged.
        Modulate = new Color(1f, 1f, 1f, fade);
        if (_caption != null)
        {
            // The caption takes the same alpha, with its outline kept at 0.9 of it.
            _caption.Modulate = new Color(1f, 0.97f, 0.88f, fade);
            _caption.OutlineModulate = new Color(0.08f, 0.06f, 0.05f, 0.9f * fade);
        }
    }

    /// <summary>True when the camera's view direction passes close to this
    /// bubble's bot (within 1 m plus 3% of the distance) and nothing but
    /// characters sits between the camera and the bot.</summary>
    private bool LooksAt(Camera3D camera, float distance)
    {
        // Very close cameras, under 0.5 m, never count as looking.
        if (distance > LookMetres || distance < 0.5f
            || GetParent() is not Node3D owner)
        {
            return false;
        }
        // Aims 1.2 m above the parent's origin.
        var target = owner.GlobalPosition + Vector3.Up * 1.2f;
        var toTarget = target - camera.GlobalPosition;
        var forward = -camera.GlobalBasis.Z;
        float along = (float)toTarget.Dot(forward);
        // A target behind the camera plane cannot be looked at.
        if (along <= 0f)
        {
            return false;
        }
        // Perpendicular miss distance from the view line; at 50 m the tolerance is 1 + 1.5 = 2.5
        // m.
        if ((float)(toTarget - forward * along).Length() > 1f + (distance * 0.03f))
        {
            return false;
        }
        // Occlusion ray that skips the bot's own body and up to four
        // characters in the way.
        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null)
        {
            // With no physics space there is nothing to occlude, so the look counts.
            return true;
        }
        // Rays test only collision layers 1 and 7.
        const uint mask = (1u << 0) | (1u << 6);
        LookSkip.Clear();
        if (owner is CollisionObject3D ownerBody)
        {
            LookSkip.Add(ownerBody.GetRid());
        }
        // Each character hit is added to the skip list and the ray recast; a fourth character hit
        // still returns false.
        for (int hop = 0; hop < 4; hop++)
        {
            var hit = Rays.Cast(space, camera.GlobalPosition, target, mask, LookSkip);
            if (!hit.Collided)
            {
                return true;
            }
            // Any non-character hit blocks the view.
            if (hit.Collider is not CharacterBody3D body)
            {
                return false;
            }
            LookSkip.Add(body.GetRid());
        }
        return false;
    }
}
