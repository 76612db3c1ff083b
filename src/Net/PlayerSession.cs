/*
 * Holds the server's per-peer record for a connected player or bot: identity, appearance,
 * official-progress fields, skills, AFK flags and the spawned body. Nearly every member is a plain
 * property that other code reads and writes. The only logic is a chat token bucket and a few
 * values derived from the peer id and official-progress state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;


namespace Zalteno.Core.Net;


public sealed class PlayerSession
{
    private const double ChatBurst = 5;
    private const double ChatRefillPerSecond = 2;

    /// <summary>
    /// The bucket starts full, so a new session can send five messages at once; a stamp of zero
    /// marks that no message has been tried yet.
    /// </summary>
    private double _chatTokens = ChatBurst;
    private ulong _chatStampMs;


    public required long PeerId { get; init; }

    public required string DisplayName { get; set; }

    public required Zalteno.Core.App.BodyType Body { get; set; }

    public Zalteno.Core.Actor.Body.Appearance Look { get; set; } = new();

    public string PlayerId { get; set; } = string.Empty;

    public string CharacterId { get; set; } = string.Empty;

    public Godot.Collections.Dictionary? ClaimedBag { get; set; }

    /// <summary>
    /// Minus one means no official version, which makes KeepsOfficialProgress false until a value
    /// of zero or more is set.
    /// </summary>
    public int OfficialVersion { get; set; } = -1;

    public bool KeepsOfficialProgress => OfficialVersion >= 0;


    public Godot.Collections.Dictionary? OfficialSkills { get; set; }

    public Zalteno.Core.Stats.CharacterStats? OfficialStats { get; set; }

    public HashSet<long> OfficialMonoliths { get; } = [];

    public Godot.Collections.Dictionary? OfficialMonolithWorlds { get; set; }

    public HashSet<string> OfficialNotes { get; } = [];

    /// <summary>
    /// Without OfficialSkills the latest stats are reported; with them, OfficialStats are reported
    /// only when official progress is kept, otherwise null.
    /// </summary>
    public Zalteno.Core.Stats.CharacterStats? StatsToReport =>
        OfficialSkills is null ? LatestStats
        : !KeepsOfficialProgress ? null
        : OfficialStats;

    public bool StatsServerCounted => OfficialSkills is not null;

    public Task OfficialSaveChain { get; set; } = Task.CompletedTask;

    public double OfficialSaveIn { get; set; } = 60;

    public bool OfficialSaving { get; set; }

    public Zalteno.Core.Stats.CharacterStats? LatestStats { get; set; }

    public Zalteno.Core.Stats.Skills.SkillSet? Skills { get; set; }

    public HashSet<string> SkillsDirty { get; } = [];

    public double SkillGraceUntil { get; set; }

    /// <summary>0 = unassigned, else a SpawnPoint team index.</summary>
    public int Team { get; set; }

    public bool? ToldOperator { get; set; }

    /// <summary>
    /// Refills two tokens per second, capped at five, then spends one. Example: five instant
    /// messages empty the bucket; one 0.3 s later has 0.6 tokens and is refused, yet still moves
    /// the stamp; one 0.2 s after that reaches 1.0 and passes.
    /// </summary>
    public bool TrySpendChat()
    {
        ulong now = Time.GetTicksMsec();
        double elapsed = _chatStampMs == 0 ? 0 : (now - _chatStampMs) / 1000.0;
        _chatStampMs = now;
        _chatTokens = Math.Min(ChatBurst, _chatTokens + (elapsed * ChatRefillPerSecond));
        if (_chatTokens < 1)
            return false;
        _chatTokens--;
        return true;
    }

    public bool Away { get; set; }

    public ulong JoinedAtMs { get; init; } = Time.GetTicksMsec();

    public ulong LastActiveMs { get; set; } = Time.GetTicksMsec();

    public bool AfkWarned { get; set; }

    public bool AfkKicked { get; set; }

    public Godot.Node3D? Body3D { get; set; }

    public bool Departed { get; set; }

    /// <summary>
    /// Peer id 1 is the local host, and negative ids mark bots.
    /// </summary>
    public bool IsLocalHost => PeerId == 1;

    public bool IsBot => PeerId < 0;

    public bool IsPersistentBot { get; set; }

    public double ConnectedSeconds => (Godot.Time.GetTicksMsec() - JoinedAtMs) / 1000.0;

    public HashSet<long> SeenBodies { get; } = [];
}
