using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Client;

/// <summary>Diegetic on-screen instruments — this HUD reads as the same machine the player's
/// built and rides in, so its visual language is deliberately the game's own materials, not
/// generic UI themes (reference_diegetic_hud_design). The crosshair material is
/// its first instance: a live <see cref="ShaderMaterial"/> instead of a static PNG, so the reticle
/// IS the aim instrument (descriptors/13 §4) — every readout under it lives in the same shader.
/// Logic in the shader reads the LocalServer/LocalPlayer/LocalNetworkedSim singletons straight
/// (shader-architecture rule 3): heading, vitals, and conditions are live inputs, nothing
/// re-derived in C#, so a future bundle edit to the shader cannot disagree with the renderer.</summary>
public sealed partial class SessionHud : Control
{
    readonly List<string> _commandHistory = [];
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    string _stashedChatInput = string.Empty;
    /// <summary>
    /// Set at construction from milliseconds since engine start, so hotbar idle time counts from
    /// when the HUD was built, not from zero.
    /// </summary>
    ulong _hotbarUsedMsec = Time.GetTicksMsec();
    /// Last-seen hotbar selection; the per-frame poll forwards changes to the view so digit/wheel
    /// shortcuts and the keyboard's binding gate all move the view without double navigation.
    int _hotbarSelected = -1;
    /// Last-seen needs/fatigue badge mask; -1 forces the InteractHint badge row to rebuild on the
    /// first needs sample after attach. See <see cref="SessionHud.RefreshGameInput"/>.
    int _badgeMask = -1;
    /// The aim tool's frame, computed once per physics step at the owner's <c>AimRayResult</c>
    /// resolution (<see cref="PaintAimFrame"/>); the paint guide's visual marker reads it at render
    /// rate so a full <see cref="BuildDistance"/> of reach can't lag the cursor.
    ulong _paintAimFrame = ulong.MaxValue;
    // The reticle's "home" color and scale authority: ApplyCrosshairStyle keys off which
    // color/scale we last wrote, so a store/reset home change is never mistaken for an interaction
    // override or a density re-author. _crosshairGap is the cached content gap between the mark and
    // the faint square around it, captured at load in ResnapCrosshairScale — everything scales off
    // the rect, so the gap get()-back must not be (and is not) captured after SetScale(k).
    Color _crosshairDot = Colors.White;
    /// <summary>
    /// Negative components keep this from equalling White, the starting dot, so the two begin
    /// unequal.
    /// </summary>
    Color _lastCrosshairDot = new(-1f, -1f, -1f, -1f);
    float _crosshairGap = 8f;
    /// <summary>
    /// -1 lies outside any valid index.
    /// </summary>
    int _mountIndex = -1;
    /// <summary>
    /// Kill log pacing keyed by a long; the ulong values match the type of Time.GetTicksMsec
    /// stamps.
    /// </summary>
    readonly Dictionary<long, ulong> _recentPlayerKillLogs = new();
    /// The last line accepted into the toast stack's newest row, and when — the dedup guard in
    /// <see cref="AppendNotice"/> reads both. Reset 0 so the first notice always passes.
    string _lastNoticeText = "";

    readonly struct HiddenUiState
    {
        public readonly bool HudWasVisible;
        /// <summary>
        /// The struct is readonly, but this List is still a shared reference: every copy of the
        /// state sees the same list, and its items can still change.
        /// </summary>
        public readonly List<(CanvasLayer, bool)> HiddenLayers;

        public HiddenUiState(bool hudWasVisible, List<(CanvasLayer, bool)> hiddenLayers)
        {
            HudWasVisible = hudWasVisible;
            HiddenLayers = hiddenLayers;
        }
    }
}
