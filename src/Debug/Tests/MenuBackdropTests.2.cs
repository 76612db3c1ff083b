/*
 * Self-tests for the menu backdrop and the status screen, registered into a SelfTest suite. Each
 * test builds its node directly, runs whatever setup it needs by hand, checks state and then
 * queues the node for freeing. The backdrop tests expect hiding to stop its processing, hide the
 * 3D scenery container and stop that container's SubViewport from rendering, and expect showing to
 * undo all three. The status screen test reads two non-public properties through reflection.
 */
using Godot;
using Zalteno.Core.Client;

namespace Zalteno.Core.Debug.Tests;

public static class MenuBackdropTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("menu backdrop is completely hidden and suspended by default", BackdropInitiallySuspended);
        suite.Test("menu backdrop show and hide transitions toggle suspension correctly", BackdropTransitions);
        suite.Test("status screen has opaque solid backdrop and instant entrance", StatusScreenIsOpaqueShield);
    }

    private static void BackdropInitiallySuspended()
    {
        // Create a backdrop instance
        var backdrop = new MenuBackdrop();
        // The backdrop is never added to a scene tree, so Godot does not call _Ready itself; the
        // child nodes looked up below are expected to exist only after this call.
        backdrop._Ready();

        // Verify it is completely hidden and suspended by default
        SelfTest.Assert.False(backdrop.Visible, "backdrop.Visible initially");
        SelfTest.Assert.Equal(0.0f, backdrop.Modulate.A, "backdrop.Modulate.A initially");
        SelfTest.Assert.Equal(Node.ProcessModeEnum.Disabled, backdrop.ProcessMode, "backdrop.ProcessMode initially");
        
        var container = backdrop.GetNodeOrNull<SubViewportContainer>("Scenery3DContainer");
        SelfTest.Assert.True(container != null, "Scenery3DContainer exists");
        SelfTest.Assert.False(container.Visible, "Scenery3DContainer.Visible initially");
        
        // The viewport is looked up relative to the container, so it must be nested inside
        // Scenery3DContainer rather than directly under the backdrop.
        var viewport = container.GetNodeOrNull<SubViewport>("Scenery3DViewport");
        SelfTest.Assert.True(viewport != null, "Scenery3DViewport exists");
        SelfTest.Assert.Equal(SubViewport.UpdateMode.Disabled, viewport.RenderTargetUpdateMode, "viewport update mode initially");

        backdrop.QueueFree();
    }

    private static void BackdropTransitions()
    {
        // Create a backdrop instance
        var backdrop = new MenuBackdrop();
        backdrop._Ready();

        // GetNode rather than GetNodeOrNull is used here because the first test already checks
        // that both children exist.
        var container = backdrop.GetNode<SubViewportContainer>("Scenery3DContainer");
        var viewport = container.GetNode<SubViewport>("Scenery3DViewport");

        // 1. Call ShowBackdrop(0f) -> verify visible, processing enabled, container visible, and viewport rendering enabled
        backdrop.ShowBackdrop(0f);
        // The assertions run straight after the call with no frame passing, so a zero duration is
        // expected to apply the shown state at once.
        SelfTest.Assert.True(backdrop.Visible, "backdrop.Visible after ShowBackdrop");
        SelfTest.Assert.Equal(Node.ProcessModeEnum.Inherit, backdrop.ProcessMode, "backdrop.ProcessMode after ShowBackdrop");
        SelfTest.Assert.True(container.Visible, "Scenery3DContainer.Visible after ShowBackdrop");
        SelfTest.Assert.Equal(SubViewport.UpdateMode.Always, viewport.RenderTargetUpdateMode, "viewport.RenderTargetUpdateMode after ShowBackdrop");

        // 2. Call HideBackdrop(0f) -> verify hidden, processing disabled, container hidden, and viewport rendering disabled
        backdrop.HideBackdrop(0f);
        SelfTest.Assert.False(backdrop.Visible, "backdrop.Visible after HideBackdrop");
        // Alpha is checked only after hiding, where it must be back at zero like the initial
        // state.
        SelfTest.Assert.Equal(0.0f, backdrop.Modulate.A, "backdrop.Modulate.A after HideBackdrop");
        SelfTest.Assert.Equal(Node.ProcessModeEnum.Disabled, backdrop.ProcessMode, "backdrop.ProcessMode after HideBackdrop");
        SelfTest.Assert.False(container.Visible, "Scenery3DContainer.Visible after HideBackdrop");
        SelfTest.Assert.Equal(SubViewport.UpdateMode.Disabled, viewport.RenderTargetUpdateMode, "viewport.RenderTargetUpdateMode after HideBackdrop");

        backdrop.QueueFree();
    }

    private static void StatusScreenIsOpaqueShield()
    {
        // Create StatusScreen instance
        var statusScreen = new StatusScreen
        {
            Heading = "Loading",
            Message = "Building terrain..."
        };

        // Verify its BackdropAlpha is 1.0 (opaque)
        var field = typeof(StatusScreen).GetProperty("BackdropAlpha", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // Both properties are non-public instance members, so a rename or a change to static makes
        // GetProperty return null and this check fail.
        SelfTest.Assert.True(field != null, "BackdropAlpha property exists");
        // The cast unboxes the value, so the property must be declared exactly as float.
        var alphaValue = (float)field.GetValue(statusScreen);
        SelfTest.Assert.Equal(1.0f, alphaValue, "StatusScreen BackdropAlpha must be 1.0 (opaque)");

        // Also verify it has instant entrance enabled
        var instanceField = typeof(StatusScreen).GetProperty("InstantEntrance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        SelfTest.Assert.True(instanceField != null, "InstantEntrance property exists");
        SelfTest.Assert.True((bool)instanceField.GetValue(statusScreen), "StatusScreen InstantEntrance must be true");

        statusScreen.QueueFree();
    }
}
