using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// Rounds fired recently that may be picked back up: up to <see cref="Max"/> shots from the last
/// <see cref="Seconds"/> seconds, each with its ammo and range. A round is only taken back for
/// the same ammo and within reach of the range it was fired at.
/// </summary>
public sealed class SpentRounds
{
    public const int Max = 6;
    public const float Seconds = 12f;

    private readonly List<(string Ammo, ulong AtMs, float Range)> _waiting = new();

    public int Count => _waiting.Count;

    public void Shot(string ammo, float range, float recover, float roll, ulong nowMs)
    {
        // A shot is kept only when roll < recover. For example, recover 0.3 with roll 0.5 keeps
        // nothing, and recover 0 never keeps anything.
        if (recover <= 0f || roll >= recover || ammo.Length == 0)
        {
            return;
        }
        if (_waiting.Count >= Max)
        {
            // When full, the oldest shot is dropped to make room.
            _waiting.RemoveAt(0);
        }
        _waiting.Add((ammo, nowMs, range));
    }

    public bool Take(string ammo, float distance, ulong nowMs)
    {
        // Shots older than 12000 ms are purged before matching.
        _waiting.RemoveAll(s => nowMs - s.AtMs > (ulong)(Seconds * 1000f));
        int found = _waiting.FindIndex(s => s.Ammo == ammo);
        // Only the oldest matching round is checked. Reach is range × 1.1 + 5 m, so a 40 m shot
        // allows 49 m.
        if (found < 0 || !float.IsFinite(distance) || distance > _waiting[found].Range * 1.1f + 5f)
        {
            return false;
        }
        _waiting.RemoveAt(found);
        return true;
    }
}
