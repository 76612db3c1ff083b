/*
 * Draws a shader-backed blur behind its parent control, sized to the parent and rounded with the
 * parent panel's top-left corner radius. It redraws whenever the parent is resized or its own
 * rectangle changes.
 */
using Godot;

namespace Zalteno.Core.Client.Widgets
{
	public sealed partial class GlassBlur : Control
	{
		/// <summary>
		/// The static GlassShader is initialised before any instance exists, even though it is
		/// declared further down.
		/// </summary>
		private readonly ShaderMaterial _material = new ShaderMaterial { Shader = GlassShader };
		private Control? _panel;

		public float BlurLod { get; init; } = 3.5f;

		public override void _Ready()
		{
			Name = "GlassBlur";
			MouseFilter = MouseFilterEnum.Ignore;
			// Renders behind the parent control's own drawing.
			ShowBehindParent = true;
			Material = _material;
			_material.SetShaderParameter("blur_lod", BlurLod);

			_panel = GetParentControl();
			if (_panel == null)
			{
				return;
			}

			if (_panel.GetThemeStylebox("panel") is StyleBoxFlat panel)
			{
				_material.SetShaderParameter("corner_radius", (float)panel.CornerRadiusTopLeft);
			}
			// The panel's size is pushed to the shader on every redraw.
			_panel.Resized += QueueRedraw;
			ItemRectChanged += QueueRedraw;
		}

		public override void _ExitTree()
		{
			// Only the parent's handler needs removing, and only while the parent still exists.
			if (_panel != null && GodotObject.IsInstanceValid(_panel))
			{
				_panel.Resized -= QueueRedraw;
			}
		}

		public override void _Draw()
		{
			if (_panel == null)
			{
				return;
			}

			_material.SetShaderParameter("rect_size", _panel.Size);
			// Offsetting by -Position places the rectangle at the parent's origin, so it covers
			// the whole panel wherever this control sits.
			DrawRect(new Rect2(-Position, _panel.Size), Colors.White);
		}

		private static Shader GlassShader = GD.Load<Shader>("res://Assets/Shaders/Ui/UiGlass.gdshader");

		/// <summary>Drops the shared shader, so it is freed on quitting.</summary>
		public static void Clear() => GlassShader = null;
	}
}
