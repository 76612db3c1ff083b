/*
 * Returns the display name of the first keyboard key bound to an input action, caching the result
 * per action name.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Client.Widgets
{
	public static class ActionKeys
	{
		private static readonly Dictionary<string, string> Cache = new();

		public static string Of(string action)
		{
			if (Cache.TryGetValue(action, out string? value))
			{
				return value;
			}

			value = "?";
			if (InputMap.HasAction(action))
			{
				foreach (var e in InputMap.ActionGetEvents(action))
				{
					if (e is InputEventKey key)
					{
						// Prefers the physical key over the layout key. "?" is also cached, so a
						// later rebinding is not picked up.
						value = OS.GetKeycodeString(key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode);
						break;
					}
				}
			}

			Cache[action] = value;
			return value;
		}
	}
}
