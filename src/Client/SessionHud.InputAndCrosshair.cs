/*
 * Routes raw input for the session HUD and handles screen captures and the crosshair. _Input tests
 * the event against a fixed order of branches: chat-line keys, mouse wheel, Print Screen release,
 * gamepad buttons, vehicle seat keys, then a keycode switch for menus, weather and dev shortcuts.
 * Both capture paths use HideAllUi and RestoreUi as a pair and share the _isCapturingScreenshot
 * flag, so only one capture runs at a time. The crosshair is built once. It is then faded and
 * retinted by the sight, tool-cursor and dot methods, and they all read the paint aim memoised by
 * PaintAimNow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.World.Life;
using Zalteno.Core.Server;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Overlays;
using Zalteno.Core.World.Gen;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client;

public sealed partial class SessionHud : Control
{
    /// <summary>
    /// The branch order decides which feature gets a key, because each branch returns before the
    /// later ones run. While an external menu is open, no branch sees the event.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (_externalMenuOpen) return;

        // Chat line: history recall, log filter cycling and tab completion.
        if (_chatInput.Visible && (_chatInput.HasFocus() || !_chatInput.IsInsideTree())
            && @event is InputEventKey { Pressed: true } chatKey)
        {
            // Some key events report Key.None as the logical keycode, so the physical keycode is
            // used in its place. Chat keys that match none of the cases below fall through to the
            // later branches.
            var code = chatKey.Keycode != Key.None ? chatKey.Keycode : chatKey.PhysicalKeycode;
            if (code == Key.Up)
            {
                // Up passes -1 and Down passes +1 to RecallChatHistory. Both mark the event
                // handled so the LineEdit does not move its caret.
                RecallChatHistory(-1);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (code == Key.Down)
            {
                RecallChatHistory(1);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            // This Ctrl test must come before the plain Tab case, or Ctrl+Tab would reach the
            // completer. CycleFilter gets true when Shift is held or the key arrives as Backtab.
            if ((code is Key.Tab or Key.Backtab) && chatKey.CtrlPressed)
            {
                _log.CycleFilter(chatKey.ShiftPressed || code == Key.Backtab);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (code == Key.Tab)
            {
                // Plain Tab passes the Shift state through, so Shift+Tab delivered as Tab behaves
                // like Backtab below.
                _completer.HandleTab(_chatInput, AppendChatLog, chatKey.ShiftPressed);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (code == Key.Backtab)
            {
                // Godot reports Shift+Tab as Key.Backtab on some platforms, so this case always
                // passes true.
                _completer.HandleTab(_chatInput, AppendChatLog, true);
                GetViewport()?.SetInputAsHandled();
                return;
            }
        }

        // Mouse wheel: Shift turns the held placement, otherwise the hotbar scrolls.
        if (!LocalDead && @event is InputEventMouseButton { Pressed: true, AltPressed: false } wheel
            && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            // Shift+wheel first offers the turn to the body. Only when TurnPlacement returns true
            // does the wheel stop there. Otherwise it scrolls the hotbar: WheelUp turns by +1 but
            // scrolls the hotbar by -1. Wheel events are never marked handled.
            if (wheel.ShiftPressed && Session?.LocalClient?.Body is { } body
                && body.TurnPlacement(wheel.ButtonIndex == MouseButton.WheelUp ? 1 : -1))
                return;
            ScrollHotbar(wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1);
            return;
        }

        // Print Screen on release: Alt for a 360 panorama, Shift for a shot without UI.
        if (@event is InputEventKey { Pressed: false } released
            && (released.Keycode == Key.Print || released.PhysicalKeycode == Key.Print))
        {
            // Each modifier counts if the release event carries it or the key is still held, by
            // logical or physical code. Alt wins over Shift, so Alt+Shift+Print takes a panorama.
            bool panorama = released.AltPressed || Godot.Input.IsKeyPressed(Key.Alt) || Godot.Input.IsPhysicalKeyPressed(Key.Alt);
            bool clean = released.ShiftPressed || Godot.Input.IsKeyPressed(Key.Shift) || Godot.Input.IsPhysicalKeyPressed(Key.Shift);
            if (panorama)
                _ = Capture360Screenshot();
            else
                _ = CaptureScreenshot(clean);
            GetViewport()?.SetInputAsHandled();
            return;
        }

        if (@event is InputEventJoypadButton { Pressed: true } pad)
        {
            // Pad presses stop here whether or not ReadPadButton used them, so they never reach
            // the key switch.
            if (ReadPadButton(pad)) GetViewport().SetInputAsHandled();
            return;
        }

        // Only fresh key presses get past this point: releases and auto-repeat echoes are dropped.
        if (@event is not InputEventKey { Pressed: true, Echo: false } press) return;

        // Vehicle seat keys take priority over the switch, but not while dead or typing in chat.
        if (_vehicleHud != null && !LocalDead && !_chatInput.HasFocus() && _vehicleHud.TrySeatKey(press))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        // The switch matches only the logical keycode, unlike the chat and Print branches, which
        // fall back to the physical code.
        switch (press.Keycode)
        {
            case Key.Escape:
                // Escape first closes the front overlay, and the pause menu toggles only when
                // nothing was closed.
                if (!CloseFrontOverlay()) TogglePause();
                GetViewport().SetInputAsHandled();
                return;
            case Key.Slash:
                // When chat is already visible or the game is paused, Slash is left unhandled so
                // other nodes still receive it.
                if (_chatInput.Visible || _pause != null) return;
                OpenChat("/");
                GetViewport().SetInputAsHandled();
                return;
            case Key.Enter:
            case Key.KpEnter:
                if (!_chatInput.Visible && _pause == null)
                {
                    OpenChat("");
                    GetViewport().SetInputAsHandled();
                }
                return;
            // This is a dev build shortcut. Vitals are reset to 1, 1, 1 only when the body exists
            // and is not dead, and /refit runs in every case.
            case Key.F1 when press.AltPressed && WorldPreset.DevBuild:
                if (Session?.LocalClient?.Vitals is { } vitals && Session.LocalClient.Body is { IsDead: false })
                    vitals.Revive(1f, 1f, 1f);
                ProcessCommand("/refit");
                GetViewport().SetInputAsHandled();
                return;
            case Key.F2 when press.AltPressed && WorldPreset.DevBuild:
                ProcessCommand("/buildkit");
                GetViewport().SetInputAsHandled();
                return;
            case Key.F3 when press.AltPressed:
                _debugInfo.Visible = !_debugInfo.Visible;
                // The info is refreshed at the moment it is shown, so the panel does not open with
                // stale text.
                if (_debugInfo.Visible) RefreshInfo();
                GetViewport().SetInputAsHandled();
                return;
            case Key.F5 when press.AltPressed:
                if (WeatherManager.Instance is { } weather)
                {
                    // Alt+F5 cycles through three states. Auto becomes a Storm override, a Storm
                    // override becomes a Clear override, and any other override (for example that
                    // Clear one) is removed by ClearOverride.
                    if (weather.Mode == WeatherManager.WeatherMode.Auto)
                        weather.SetWeatherType(WeatherType.Storm, false);
                    else if (weather.OverrideType == WeatherType.Storm)
                        weather.SetWeatherType(WeatherType.Clear, false);
                    else
                        weather.ClearOverride();
                }
                GetViewport().SetInputAsHandled();
                return;
        }
    }

    /// <summary>Hide this HUD and every other canvas layer except the screen effects,
    /// remembering what was visible so it can be restored.</summary>
    private HiddenUiState HideAllUi()
    {
        // Every CanvasLayer under the root is recorded with its previous visibility, including
        // layers already hidden, so RestoreUi puts each back exactly. ScreenEffects is skipped so
        // screen effects still appear in the capture.
        var hidden = new List<(CanvasLayer, bool)>();
        bool hudWasVisible = Visible;
        Visible = false;
        if (GetTree()?.Root is { } root)
        {
            foreach (var node in root.FindChildren("*", "CanvasLayer", true, false))
            {
                if (node is CanvasLayer layer && layer is not ScreenEffects)
                {
                    hidden.Add((layer, layer.Visible));
                    layer.Visible = false;
                }
            }
        }
        // The HUD's own visibility is kept apart from the layer list because the HUD is a Control,
        // not a CanvasLayer.
        return new HiddenUiState(hudWasVisible, hidden);
    }

    private void RestoreUi(HiddenUiState state)
    {
        Visible = state.HudWasVisible;
        if (state.HiddenLayers != null)
        {
            foreach (var (layer, wasVisible) in state.HiddenLayers)
            {
                // Layers freed between hiding and restoring are skipped rather than touched.
                if (IsInstanceValid(layer)) layer.Visible = wasVisible;
            }
        }
    }

    private async Task CaptureScreenshot(bool noUi = false)
    {
        // The outer try/finally clears the shared flag on every exit, including the early returns.
        if (_isCapturingScreenshot) return;
        _isCapturingScreenshot = true;
        try
        {
            // Captures go into a folder under the system Pictures directory. AlreadyExists counts
            // as success, so only a real creation failure aborts.
            var dir = OS.GetSystemDir(OS.SystemDir.Pictures, true).PathJoin("Zalteno Screenshots");
            var dirError = DirAccess.MakeDirRecursiveAbsolute(dir);
            if (dirError != Error.Ok && dirError != Error.AlreadyExists)
            {
                GD.PrintErr($"Screenshot: could not create {dir} ({dirError})");
                AppendNotice("Screenshot failed");
                return;
            }
            // Colons in the time string are replaced because they are not valid in Windows file
            // names.
            var stamp = Time.GetDatetimeStringFromSystem(false, false).Replace(':', '-');
            var fileName = noUi ? "zalteno_clean_" + stamp + ".png" : "zalteno_" + stamp + ".png";
            var path = dir.PathJoin(fileName);
            HiddenUiState? uiState = noUi ? HideAllUi() : null;
            try
            {
                // Waiting for FramePostDraw makes sure the grabbed texture holds a frame drawn
                // after the UI was hidden.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                var image = GetViewport().GetTexture().GetImage();
                if (uiState.HasValue)
                {
                    // The UI comes back right after the grab, before the slower PNG save. Nulling
                    // uiState stops the finally from restoring a second time, and the finally
                    // still covers an exception thrown before this point.
                    RestoreUi(uiState.Value);
                    uiState = null;
                }
                var saveError = image.SavePng(path);
                if (saveError == Error.Ok)
                {
                    // The clipboard receives the absolute file path.
                    DisplayServer.ClipboardSet(ProjectSettings.GlobalizePath(path));
                    GD.Print("Screenshot saved to " + path);
                    AppendNotice(noUi
                        ? "Clean screenshot saved: " + Path.GetFileName(path)
                        : "Screenshot saved: " + Path.GetFileName(path));
                    return;
                }
                GD.PrintErr($"Screenshot: SavePng failed ({saveError})");
                AppendNotice("Screenshot failed");
            }
            finally
            {
                if (uiState.HasValue) RestoreUi(uiState.Value);
            }
        }
        finally
        {
            _isCapturingScreenshot = false;
        }
    }

    /// <summary>Render the six cube faces from the active camera with all UI and the
    /// first-person body hidden, then stitch them into a photosphere PNG off the main thread.</summary>
    private async Task Capture360Screenshot()
    {
        if (_isCapturingScreenshot) return;
        _isCapturingScreenshot = true;
        try
        {
            // A raised glance gets a quarter second to settle before anything is hidden or
            // captured.
            if (Session?.LocalClient?.Body is { GlanceRaised: true })
                await ToSignal(GetTree().CreateTimer(0.25), SceneTreeTimer.SignalName.Timeout);

            var camera = GetViewport()?.GetCamera3D();
            // IsInstanceValid also catches a camera reference that still exists but whose node has
            // been freed.
            if (camera == null || !IsInstanceValid(camera))
            {
                GD.PrintErr("360 Screenshot: no active Camera3D found.");
                AppendNotice("360 Screenshot failed: no camera");
                return;
            }

            var dir = OS.GetSystemDir(OS.SystemDir.Pictures, true).PathJoin("Zalteno Screenshots");
            var dirError = DirAccess.MakeDirRecursiveAbsolute(dir);
            if (dirError != Error.Ok && dirError != Error.AlreadyExists)
            {
                GD.PrintErr($"360 Screenshot: could not create {dir} ({dirError})");
                AppendNotice("360 Screenshot failed");
                return;
            }
            var stamp = Time.GetDatetimeStringFromSystem(false, false).Replace(':', '-');
            var path = dir.PathJoin("zalteno_360_" + stamp + ".png");

            // Setup order is: game input off, UI hidden, own first-person meshes hidden, then a
            // PanoramaCamera child made current. The finally below undoes each of these steps.
            Session?.LocalClient?.SetGameInputEnabled(false);
            var uiState = HideAllUi();
            var hiddenBody = HideOwnBodyInFirstPerson();
            var panorama = new PanoramaCamera(camera);
            camera.AddChild(panorama);
            panorama.MakeCurrent();
            var faceImages = new Image[6];
            try
            {
                // Each face sets Face and waits one post-draw frame before grabbing, so every
                // image shows its own face. FaceRegion crops it using the frame's current size.
                for (var face = 0; face < 6; face++)
                {
                    panorama.Face = face;
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    var frame = GetViewport().GetTexture().GetImage();
                    faceImages[face] = frame.GetRegion(PanoramaCamera.FaceRegion(frame.GetWidth(), frame.GetHeight()));
                }
            }
            finally
            {
                // The original camera is made current again only if it still exists. The panorama
                // camera is freed in either case.
                if (IsInstanceValid(camera)) camera.MakeCurrent();
                panorama.QueueFree();
                foreach (var mesh in hiddenBody)
                {
                    if (IsInstanceValid(mesh)) mesh.Visible = true;
                }
                RestoreUi(uiState);
                Session?.LocalClient?.SetGameInputEnabled(true);
            }

            AppendNotice("Stitching 360 screenshot...");
            // Stitching and file writing run on a worker thread with the captured face images.
            // Results come back through CallDeferred so the clipboard and AppendNotice run on the
            // main thread. Exceptions are caught inside the task, so the await does not throw
            // them.
            await Task.Run(() =>
            {
                try
                {
                    var stitched = PanoramaStitcher.Stitch(faceImages, 0);
                    // Photosphere XMP metadata is added to the encoded PNG bytes, and the stitched
                    // width and height are passed along.
                    var png = PanoramaStitcher.InjectPhotosphereXmp(stitched.SavePngToBuffer(), stitched.GetWidth(), stitched.GetHeight());
                    File.WriteAllBytes(path, png);
                    Callable.From(() =>
                    {
                        DisplayServer.ClipboardSet(ProjectSettings.GlobalizePath(path));
                        GD.Print("360 Screenshot saved to " + path);
                        AppendNotice("360 Screenshot saved: " + Path.GetFileName(path));
                    }).CallDeferred();
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"360 Screenshot stitching failed: {ex}");
                    Callable.From(() =>
                    {
                        AppendNotice("360 Screenshot failed");
                    }).CallDeferred();
                }
            });
        }
        finally
        {
            // The capture flag stays set until stitching finishes, because the worker task is
            // awaited inside this try.
            _isCapturingScreenshot = false;
        }
    }

    /// <summary>Hide the visible meshes of the local body while it renders in first person;
    /// returns the meshes hidden so they can be shown again.</summary>
    private List<GeometryInstance3D> HideOwnBodyInFirstPerson()
    {
        var hidden = new List<GeometryInstance3D>();
        // Returns an empty list when there is no body, the body is not in first-person visuals, or
        // it has no model.
        if (Session?.LocalClient?.Body is not { IsFirstPersonVisuals: true } body || body.Model is not { } model)
            return hidden;
        foreach (var node in model.FindChildren("*", "GeometryInstance3D", true, false))
        {
            // Only meshes that are currently visible are hidden and returned, so restoring never
            // shows a mesh that was hidden beforehand.
            if (node is GeometryInstance3D mesh && mesh.Visible)
            {
                mesh.Visible = false;
                hidden.Add(mesh);
            }
        }
        return hidden;
    }

    private void BuildCrosshair()
    {
        // The container fills the HUD and ignores the mouse, so the crosshair never blocks clicks.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore }.Fill();
        AddChild(center);
        _crosshair = center;

        _crosshairMaterial = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/Crosshair.gdshader"),
        };
        // The shader box size matches the rect's 160×160 minimum size, and _toolCursorBox below
        // must match it too, because it centres the tool cursor.
        _crosshairMaterial.SetShaderParameter(ParamBoxPx, new Vector2(160, 160));
        _crosshairMaterial.SetShaderParameter(ParamDotColor, Colors.White);

        // The rect is fully transparent, so only the shader draws the crosshair.
        var rect = new ColorRect
        {
            Color = new Color(0, 0, 0, 0),
            CustomMinimumSize = new Vector2(160, 160),
            MouseFilter = MouseFilterEnum.Ignore,
            Material = _crosshairMaterial,
        };
        center.AddChild(rect);

        // The tool cursor starts hidden and is a child of the rect, so its position is measured
        // inside the 160 px box.
        _toolCursor = new TextureRect { MouseFilter = MouseFilterEnum.Ignore, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, Visible = false };
        _toolCursorBox = 160;
        rect.AddChild(_toolCursor);
    }

    /// <summary>Point the sight overlays at the local body, and fade the crosshair and the
    /// projected HUD while one of them is open.</summary>
    private void UpdateSight()
    {
        // Without the sight overlay nothing is updated, including the other overlays' bodies and
        // the fades.
        if (_sight == null) return;
        var body = Session?.LocalClient?.Body;
        _sight.Body = body;
        if (_fireReady != null) _fireReady.Body = body;
        if (_flir != null) _flir.Body = body;
        if (_stationSight != null) _stationSight.Body = body;

        bool overlay = _flir?.IsOpen == true || _stationSight?.IsOpen == true;
        if (_crosshair != null)
        {
            // The crosshair alpha is 0 while the sight shows or FLIR or the station sight is open.
            // Otherwise it is 1 - OpticBlend, so an OpticBlend of 0.25 gives 0.75.
            _crosshair.Modulate = new Color(1f, 1f, 1f,
                _sight.Showing || overlay ? 0f : 1f - _sight.OpticBlend);
        }
        // The projection and vehicle HUD fade only for the two overlays, not for the sight.
        var modulate = new Color(1f, 1f, 1f, overlay ? 0f : 1f);
        if (_projection != null) _projection.Modulate = modulate;
        if (_vehicleHud != null) _vehicleHud.Modulate = modulate;
    }

    private void UpdateToolCursor(CrosshairStyle style)
    {
        // Styles other than Build, Paint and Roller map to null, and the cursor is hidden for
        // them. A texture that fails to load also hides it.
        if (_toolCursor == null) return;
        (string Path, Vector2 Offset)? choice = style switch
        {
            CrosshairStyle.Build => HammerCursor,
            CrosshairStyle.Paint => BrushCursor,
            CrosshairStyle.Roller => RollerCursor,
            _ => (null as (string Path, Vector2 Offset)?),
        };
        if (choice is not { } picked || GD.Load<Texture2D>(picked.Path) is not { } texture)
        {
            _toolCursor.Visible = false;
            return;
        }
        // The offset is the hotspot in the 32 px texture. If Px(32) returned 48, the scale would
        // be 1.5 and the size 48×48, and an offset of (4, 28) would give a position of (80 - 6, 80
        // - 42) = (74, 38), putting the hotspot on the box centre.
        var cursorScale = UiKit.Px(32) / 32f;
        _toolCursor.Texture = texture;
        _toolCursor.Size = new Vector2(32, 32) * cursorScale;
        _toolCursor.Position = new Vector2(_toolCursorBox, _toolCursorBox) * 0.5f - picked.Offset * cursorScale;
        // The tint is reset to white here. UpdateCrosshairDot recolours the cursor for the paint
        // styles.
        _toolCursor.SelfModulate = Colors.White;
        _toolCursor.Visible = true;
    }

    /// <summary>The local body's paint aim, memoised once per process frame so the preview,
    /// the colour lookup and the cursor tint agree; null unless a paint tool is held.</summary>
    private PaintAim? PaintAimNow()
    {
        // The first call in a process frame computes the aim, and later calls in the same frame
        // return the cached value even if the body changed in between.
        var frame = Engine.GetProcessFrames();
        if (frame != _paintAimFrame)
        {
            _paintAimFrame = frame;
            // The aim is null when there is no body, no paint tool is held, or TryGetPaintAim
            // fails.
            _paintAim = Session?.LocalClient?.Body is { HoldingPaintTool: true } body
                && body.TryGetPaintAim(out var aim) ? aim : null;
        }
        return _paintAim;
    }

    /// <summary>Drive the build field's paint preview from the current aim: the surface under
    /// the aim previews the body's paint choice for it, otherwise the preview is cleared.</summary>
    private PaintAim? UpdatePaintPreview()
    {
        var field = BuildField.Current;
        // With no current build field, the preview is left untouched and null is returned.
        if (field == null) return null;
        var aim = PaintAimNow();
        // The preview is cleared when there is no aim, the aim's material is None, there is no
        // body, or the body has no paint choice for that class, material and slot.
        if (aim is not { Material: not PaintMaterial.None }
            || Session?.LocalClient?.Body is not { } body)
            field.ClearPaintPreview();
        else if (body.PaintChoiceFor(aim.Value.Class, aim.Value.Material, aim.Value.Slot) is { } previewChoice)
            field.PreviewPaint(aim.Value.PieceId, aim.Value.Side, previewChoice);
        else
            field.ClearPaintPreview();
        // Returns the cache that PaintAimNow filled this frame, so it equals the aim used above.
        return _paintAim;
    }

    /// <summary>The cursor's hue for paint under the aim: the chosen paint's own colour, the
    /// scrape tint for choice 0, grey where the aim is on no paintable surface.</summary>
    internal static Color PaintCursorColour(PaintAim? aim, PlayerController body)
    {
        // White covers three cases: no aim, no body, or no choice for the surface. A choice whose
        // catalog entry is missing also falls back to white.
        if (aim is not { } value || body == null) return Colors.White;
        if (value.Material == PaintMaterial.None) return NoPaintCursor;
        if (body.PaintChoiceFor(value.Class, value.Material, value.Slot) is not { } choice) return Colors.White;
        return choice == 0 ? ScrapeCursor : PaintCatalog.At(choice)?.Colour ?? Colors.White;
    }

    /// <summary>Tint the crosshair dot toward what the aim is on: a living aggressive animal,
    /// any other living animal, or with a paint tool the colour the paint under the aim lands as.</summary>
    private void UpdateCrosshairDot(float delta)
    {
        // When the material is missing or the crosshair is hidden, UpdateCrosshairStyle is skipped
        // too, so _lastCrosshairStyle can go stale.
        if (_crosshairMaterial == null || _crosshair?.Visible != true) return;
        UpdateCrosshairStyle(delta);

        var target = new Color(1f, 1f, 1f);
        var style = _lastCrosshairStyle;
        // Paint styles take the paint colour and skip the ray entirely.
        if (style is CrosshairStyle.Paint or CrosshairStyle.Roller)
            target = PaintCursorColour(PaintAimNow(), Session?.LocalClient?.Body);
        else
        {
            var camera = GetViewport()?.GetCamera3D();   // An isolated viewport has no 3D camera.
            if (camera?.GetWorld3D() is { } world)
            {
                // The ray runs from the camera along its forward axis for CrosshairTargetRange and
                // excludes the local body's RID. With no body it passes a default RID.
                var origin = camera.GlobalPosition;
                var to = origin + -camera.GlobalTransform.Basis.Z * CrosshairTargetRange;
                var rid = Session?.LocalClient?.Body?.GetRid() ?? default;
                var hit = Rays.Cast(world.DirectSpaceState, origin, to, 8424897u, rid, true);
                // Only a hit on a living animal tints the dot: HostileDot for aggressive species
                // and CreatureDot otherwise. Any other hit, or a miss, leaves the target white.
                if (hit.Collided
                    && PlayerController.AnimalOf(hit.Collider) is { Record: { IsDead: false } record })
                    target = record.Species.Temperament == Temperament.Aggressive ? HostileDot : CreatureDot;
            }
        }
        // Crawls toward the target at 25× exp-delta, so the dot trails the hue it settles on.
        _crosshairDot = _crosshairDot.Lerp(target, 1f - Mathf.Exp(-delta * 25f));
        // For paint styles the visible tool cursor carries the same trailing colour as the dot.
        if (style is CrosshairStyle.Paint or CrosshairStyle.Roller
            && _toolCursor is { Visible: true })
            _toolCursor.SelfModulate = _crosshairDot;
        // The shader parameter is written only when the colour actually changed.
        if (_crosshairDot != _lastCrosshairDot)
        {
            _lastCrosshairDot = _crosshairDot;
            _crosshairMaterial.SetShaderParameter(ParamDotColor, _crosshairDot);
        }
    }

    /// <summary>Whether any of the tags marks a melee weapon or a swung tool.</summary>
    private static bool HasMeleeTag(IReadOnlyList<string> tags)
    {
        // Tags are matched exactly and case-sensitively against five names. An empty list returns
        // false, and the list must not be null.
        for (var i = 0; i < tags.Count; i++)
            if (tags[i] is "melee" or "weapon" or "chopping" or "mining" or "cutting") return true;
        return false;
    }
}
