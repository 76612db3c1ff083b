using System;
using System.Numerics;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// One runner's deep contract in progress.
///
/// Two kinds:
///   • Clear   — kill the mobs of the contract's nest; it succeeds once none is left alive.
///   • Surge   — stay near the contract's node and survive the waves for the contract's seconds;
///               with nobody near, the contract is abandoned.
///
/// Every contract lapses once it has run longer than <see cref="DeepContracts.ExpiresAfterSeconds"/>.
/// </summary>
public sealed class ContractRun
{
    /// <summary>A Surge's assault wave: size and cadence. Authored here, not in the world node.</summary>
    public const double WaveEverySeconds = 15.0;
    public const int MaxAlive = 14;
    public const float HoldRadius = 60f;

    private double _nextWaveAt;

    public ContractRun(DeepContract contract, long peer)
    {
        Contract = contract;
        Peer = peer;
    }

    public DeepContract Contract { get; }
    public long Peer { get; }
    public double Elapsed { get; private set; }

    public bool IsSurge => Contract.Kind == ContractKind.DefendSurge;

    /// <summary>What remains to the finish: mobs still alive, or seconds still to hold.</summary>
    public int Progress(int mobsAlive) =>
        IsSurge ? Math.Max(0, (int)Math.Ceiling(Contract.Target - Elapsed)) : Math.Max(0, mobsAlive);

    /// <summary>The host calls each tick. Returns the contract's state after this step.</summary>
    public ContractOutcome Step(double dt, int mobsAlive, int survivorsNear)
    {
        Elapsed += Math.Max(0.0, dt);
        // Lapse is checked first, so a contract past its time never succeeds, even on a tick that
        // would clear it.
        if (Elapsed > DeepContracts.ExpiresAfterSeconds) return ContractOutcome.Lapsed;

        if (IsSurge)
        {
            // This is checked before success, so reaching the target second with nobody near
            // counts as abandoned.
            if (survivorsNear <= 0) return ContractOutcome.Abandoned;
            if (Elapsed >= Contract.Target) return ContractOutcome.Succeeded;
        }
        else if (mobsAlive <= 0)
        {
            return ContractOutcome.Succeeded;
        }

        return ContractOutcome.Running;
    }

    /// <summary>Whether a Surge's next wave is due and may spawn: nothing while too many still stand,
    /// cadence honoured, and nothing on the deadline itself (the siege survived is the point).</summary>
    public bool TakeWave(int mobsAlive)
    {
        // _nextWaveAt starts at zero, so the first wave is due at once. A wave held back by
        // MaxAlive leaves the cadence unadvanced and comes as soon as the count drops.
        if (!IsSurge || Elapsed < _nextWaveAt || mobsAlive >= MaxAlive || Elapsed >= Contract.Target) return false;
        _nextWaveAt = Elapsed + WaveEverySeconds;
        return true;
    }

    /// <summary>Wave size scales with the round and a little with the party standing together.</summary>
    public int WaveSize(int survivorsNear) =>
        Math.Min(8, 2 + Contract.Round / 3 + Math.Max(0, survivorsNear - 1));
}
