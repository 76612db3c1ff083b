using System;
using Godot;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// F3 frame-time HUD — rolling 120-frame frame-time graph (16.7 ms budget line drawn in), FPS/
/// worst/1% numbers, GPU/CPU split separating scene render from physics — the measure/fix/
/// verify instrument (EngineeringDoctrine §7): low FPS is measured before it's argued about —
/// 2026-12-04 playtest "game runs slow (25-75 fps)". All added draw calls count in the numbers.
/// </summary>
public sealed partial class DevPerfOverlay : Control
{
    public const float PanelWidth = 184.0f;
    public const float PanelHeight = 136.0f;
    private const int Samples = 120;
    private const float GraphHeight = 34.0f;

    private readonly float[] _frameMs = new float[Samples];
    private int _head;
    private float _worstMs;    // worst in the last second — text refresh
    private float _worstWindow;
    private float _refreshIn;
    private int _refreshes;
    private Label _text;
    private bool _measuring;

    public override void _Ready()
    {
        // Mouse input passes through to whatever lies under the panel.
        MouseFilter = MouseFilterEnum.Ignore;
        _text = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = new Vector2(8.0f, 4.0f),
            Size = new Vector2(PanelWidth - 12.0f, PanelHeight - GraphHeight - 8.0f),
        };
        _text.AddThemeFontSizeOverride("font_size", 12);
        _text.AddThemeColorOverride("font_color", HoloStyle.Ink);
        _text.AddThemeConstantOverride("line_spacing", -2);
        AddChild(_text);
    }

    public override void _Process(double delta)
    {
        // Enabled here rather than _EnterTree: the viewport RID is only reliable once the node
        // is in the tree — measurement only exists while the overlay is shown (Main frees it
        // on F3 hide, which takes this control with it). _Process after the frame ends, so the
        // reported CPU/GPU times are the previous frame's — one frame behind is fine for a HUD.
        if (!_measuring && GetViewport() is { } viewport)
        {
            RenderingServer.ViewportSetMeasureRenderTime(viewport.GetViewportRid(), true);
            // Set once so the viewport call isn't repeated every frame.
            _measuring = true;
        }

        float ms = (float)(delta * 1000.0);
        _frameMs[_head] = ms;
        // After the write, _head points at the oldest sample, which is where _Draw starts reading.
        _head = (_head + 1) % Samples;
        _worstWindow = Math.Max(_worstWindow, ms);
        _refreshIn -= (float)delta;
        if (_refreshIn <= 0.0f)
        {
            _refreshIn = 0.25f;
            // Every fourth refresh (4 × 0.25 s ≈ 1 s) publishes the worst frame since the last
            // publish and restarts the window. The zero check publishes on the first refresh so
            // the text doesn't read 0 for the opening second.
            if (++_refreshes % 4 == 0 || _worstMs <= 0.0f) { _worstMs = _worstWindow; _worstWindow = 0.0f; }
            Refresh();
        }
        QueueRedraw();
    }

    private void Refresh()
    {
        if (_text is null) return;
        double fps = Engine.GetFramesPerSecond();
        double scriptMs = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0;
        double physMs = Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000.0;
        Rid viewport = GetViewport().GetViewportRid();
        double gpuMs = RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewport);
        double cpuMs = RenderingServer.ViewportGetMeasuredRenderTimeCpu(viewport);
        // 1048576 is 1024 × 1024, so these read in MiB.
        double mbEngine = Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0;
        double mbGc = GC.GetTotalMemory(false) / 1048576.0;
        double mbVram = Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
        double draws = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        // Bot cost on the authority's "phys" line + pacing state — the number that decides LAN
        // tick-rate decisions. Hidden on clients (their bot slot is empty by design).
        string bots = GameSession.Current is { IsAuthority: true, Bots: { Count: > 0 } field }
            ? $"\nbots {field.Count}  {field.LastStepMs:0.00} ms  @{field.PacingFps:0}"
            : string.Empty;
        _text.Text = $"FPS {fps:0}   worst {_worstMs:0.0} ms"
                   + $"\nCPU {scriptMs:0.0} scr  {physMs:0.0} phys"
                   + $"\n    {cpuMs:0.0} render"
                   + $"\nGPU {gpuMs:0.0} ms   {draws:0} draws"
                   + $"\nMEM {mbEngine:0} eng  {mbGc:0} gc  {mbVram:0} vram"
                   + bots;
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), HoloStyle.Glass, true);
        DrawRect(new Rect2(Vector2.Zero, Size), HoloStyle.Edge, false, 1.0f);

        float baseY = (float)Size.Y - GraphHeight - 4.0f;
        float graphWidth = (float)Size.X - 8.0f;
        float barWidth = graphWidth / Samples;
        for (int i = 0; i < Samples; i++)
        {
            float ms = _frameMs[(_head + i) % Samples];  // oldest → newest, left → right
            // Frames at or past 33.3 ms clamp to full height so spikes stay inside the graph. A
            // 16.7 ms frame fills about half, roughly 17 of 34 px.
            float height = Math.Min(ms / 33.3f, 1.0f) * GraphHeight;  // full height = 30 fps floor
            // The 17.5 ms cutoff leaves slack above the 16.7 ms budget so frames right at 60 fps
            // stay cyan.
            Color color = ms <= 17.5f ? HoloStyle.Cyan
                        : ms <= 25.0f ? HoloStyle.Amber
                        : new Color(0.95f, 0.35f, 0.30f);
            // At the default 184 px width each bar is 176 / 120 ≈ 1.47 px. Narrower panels keep
            // bars at 1 px, so they overlap rather than vanish.
            DrawRect(new Rect2(4.0f + i * barWidth, baseY + GraphHeight - height, Math.Max(barWidth, 1.0f), height),
                new Color(color, 0.85f), true);
        }
        // 16.7 ms (60 fps) budget line — everything above it is a missed frame.
        float budgetY = baseY + GraphHeight - (16.7f / 33.3f) * GraphHeight;
        DrawLine(new Vector2(4.0f, budgetY), new Vector2(4.0f + graphWidth, budgetY), HoloStyle.Caption, 1.0f);
    }
}
