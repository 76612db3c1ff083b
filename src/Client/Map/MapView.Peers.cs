using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Map;

public abstract partial class MapView
{
    /// <summary>
    /// A player's mark as a node of its own: <see cref="DrawArrow"/> drawn once, then moved and
    /// turned, and redrawn only when its size or colour changes.
    /// </summary>
    internal sealed partial class ArrowMark : Node2D
    {
        /// <summary>
        /// The style the arrow was last drawn with, compared in Place so the node is redrawn only
        /// when the style changes.
        /// </summary>
        private float _size;
        private Color _fill;
        private readonly Vector2[] _poly4 = new Vector2[4];
        private readonly Vector2[] _poly5 = new Vector2[5];

        public ArrowMark(float size, Color? fill = null)
        {
            _size = size;
            _fill = fill ?? MarkerFill;
        }

        /// <summary>Times the arrow has been drawn.</summary>
        internal int Draws { get; private set; }

        /// <summary>Times the size or colour has changed under it.</summary>
        internal int Restyles { get; private set; }

        public void Place(Vector2 at, float yaw)
        {
            Position = at;
            // Drawn pointing up at the origin. Rotating by −yaw turns (0,−1) into (−sin yaw, −cos
            // yaw), the same heading DrawMarker gives.
            Rotation = -yaw;
        }

        public void Place(Vector2 at, float yaw, float size, Color fill)
        {
            Place(at, yaw);
            // Moving and turning only change the node's transform. A redraw is queued only on a
            // new size or colour.
            if (size != _size || fill != _fill)
            {
                _size = size;
                _fill = fill;
                Restyles++;
                QueueRedraw();
            }
        }

        public override void _Draw()
        {
            Draws++;
            DrawArrow(this, Vector2.Zero, new Vector2(0, -1), _size, _fill, _poly4, _poly5);
        }
    }
}
