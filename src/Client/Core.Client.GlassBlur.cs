using Godot;

namespace Zalteno.Core.Client;

/// <summary>
/// Frosted-glass backdrop layer. Place it as the FIRST child of a panel and it
/// blurs everything rendered behind that panel (screen texture + rounded-rect
/// mask inside <c>UiGlass.gdshader</c>).
/// </summary>
public sealed partial class GlassBlur : Control
{
    private static readonly Shader GlassShader = GD.Load<Shader>("res://Assets/Shaders/UiGlass.gdshader");

    private readonly ShaderMaterial _material = new() { Shader = GlassShader };

    private Control _panel;

    public float BlurLod { get; init; } = 3.5f;

    public override void _Ready()
    {
        Name = "GlassBlur";
        MouseFilter = MouseFilterEnum.Ignore;
        // Drawing behind the parent puts the frost under the panel's own stylebox and children.
        ShowBehindParent = true;
        Material = _material;
        _material.SetShaderParameter("blur_lod", BlurLod);

        _panel = GetParentControl();
        if (_panel is null) return;

        // Match the panel's corner radius so the frost hugs its rounded edge.
        if (_panel.GetThemeStylebox("panel") is StyleBoxFlat box)
            _material.SetShaderParameter("corner_radius", (float)box.CornerRadiusTopLeft);

        // The shader's rect_size is only refreshed in _Draw, so a resize must force a redraw.
        _panel.Resized += QueueRedraw;
        ItemRectChanged += QueueRedraw;
    }

    public override void _ExitTree()
    {
        if (_panel is not null && GodotObject.IsInstanceValid(_panel))
            _panel.Resized -= QueueRedraw;
    }

    public override void _Draw()
    {
        if (_panel is null) return;
        _material.SetShaderParameter("rect_size", _panel.Size);
        // Offsetting by -Position makes the rect cover the parent's whole area from its origin.
        DrawRect(new Rect2(-Position, _panel.Size), Colors.White);
    }
}
