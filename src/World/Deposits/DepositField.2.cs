using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.World.Deposits;

/// <summary>
/// The world's ore deposits, as they were left. A strike on a deposit's lump
/// (`RequestStrike`) is resolved on the authority (`ServerStrike`): within reach,
/// the damage adds up against the lump's health (`DepositScatter.HealthOfPiece`);
/// once that is used up the lump breaks for every peer (`PieceBroken`), the break
/// is marked in the ledger, and the lump's yield of ore drops at its spot through
/// `Drops.ServerSpawn`.
///
/// Breaks are kept (`BreakLedger` → `deposits.json`): `Load` opens the ledger for
/// this world's preset and seed, `Save` writes it back, and a lump broken longer
/// than `RegrowDays` has grown back. A joiner is told of the still-broken lumps
/// (`SendExistingTo`).
/// </summary>
public sealed partial class DepositField : Node
{
	public const string NodeName = "Deposits";

	/// <summary>How long a broken lump stays gone — 3 days.</summary>
	public const double RegrowDays = 3.0;

	public static DepositField? Current { get; private set; }

	public required GameSession Session { get; init; }

	public BreakLedger Ledger { get; } = new("deposits.json", RegrowDays * 24 * 60 * 60);

	public bool IsAuthority => Session.IsAuthority;

	/// <summary>Lumps this instance has seen broken (`ApplyBreak`).</summary>
	public int BreakCount { get; private set; }

	/// <summary>The largest blow one client strike may carry; a real swing or round is far below it.</summary>
	private const float MaxDamagePerRequest = 2000f;

	private readonly Dictionary<(long Cell, int Piece), float> _damage = [];
	private readonly RandomNumberGenerator _rng = new();

	public override void _Ready()
	{
		Current = this;
		_rng.Randomize();
	}

	/// <summary>This world's deposit ledger on its seed — the host start.</summary>
	public void Load()
	{
		if (!IsAuthority) return;
		Ledger.Load(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
		if (Ledger.Count > 0)
			GD.Print($"[deposits] this world remembers {Ledger.Count} worked deposit(s)");
	}

	/// <summary>Writes the ledger back (host; a save-point).</summary>
	public void Save() { if (IsAuthority) Ledger.Save(); }

	/// <summary>
	/// A joiner learns which lumps are already gone, and when they broke. Only the
	/// still-broken ones are sent: a regrown lump is whole again.
	/// </summary>
	public void SendExistingTo(long peerId)
	{
		double now = BreakLedger.Now();
		foreach (KeyValuePair<long, (uint Gone, double At)> broken in Ledger.Entries)
		{
			(long cell, (uint gone, double brokenAt)) = broken;
			if (now - brokenAt < Ledger.RegrowSeconds)
				RpcId(peerId, MethodName.CellReplay, cell, (long)gone, brokenAt);
		}
	}

	public override void _ExitTree()
	{
		Save();
		if (Current == this) Current = null;
	}

	/// <summary>
	/// A strike on a deposit's lump: resolved here on the authority, otherwise
	/// reported to the host.
	/// </summary>
	public void RequestStrike(long cell, int piece, float damage, Vector3 from)
	{
		if (IsAuthority) ServerStrike(cell, piece, damage, from);
		else RpcId(MultiplayerPeer.TargetPeerServer, MethodName.SubmitStrike, cell, piece, damage, from);
	}

	/// <summary>
	/// Host: `damage` on lump `piece` of deposit `cell`, from `from`. Out of reach, no
	/// lump there, or not enough damage yet, and nothing breaks; a lump already broken
	/// is sent out again. A lump whose health is used up breaks and spawns its
	/// `YieldOfPiece` of ore. Returns whether it broke something.
	/// </summary>
	public bool ServerStrike(long cell, int piece, float damage, Vector3 from)
	{
		if (!IsAuthority || damage <= 0f || WorldRuntime.Current is not { } world) return false;
		(int cx, int cz) = DepositScatter.CellOf(cell);
		if (!DepositScatter.TryPlace(world.Surface, cx, cz, out Vector3 origin, out DepositKind kind, out Ring ring))
			return false;
		// Reach is measured to the deposit's origin, wider for a bigger deposit.
		float dx = origin.X - from.X, dz = origin.Z - from.Z;
		float reach = 4.5f + 2f * kind.Size;
		if (dx * dx + dz * dz > reach * reach) return false; // reach (to a lump)
		int pieces = DepositScatter.PieceCount(cell);
		if (piece < 0 || piece >= pieces) return false; // no lump there

		// What the field already knows: a replica that files late is a correction.
		double now = BreakLedger.Now();
		Ledger.TryGet(cell, now, out uint gone, out double brokenAt);
		uint bit = 1u << piece;
		if ((gone & bit) != 0u)
		{
			Rpc(MethodName.PieceBroken, cell, piece, brokenAt);
			ApplyBreak(cell, piece, origin, kind);
			return false;
		}

		float health = _damage.GetValueOrDefault((cell, piece)) + damage;
		if (health < DepositScatter.HealthOfPiece(kind, pieces))
		{
			_damage[(cell, piece)] = health;
			return false;
		}

		_damage.Remove((cell, piece));
		Ledger.Mark(cell, piece, now);
		Rpc(MethodName.PieceBroken, cell, piece, now);
		Vector3 at = ApplyBreak(cell, piece, origin, kind);
		int yield = DepositScatter.YieldOfPiece(kind, ring, pieces);
		float yieldAltitude = world.HeightAt(at.X, at.Z);
		for (int i = 0; i < yield; i++)
		{
			// A little scatter so a full stack doesn't pile into one point.
			Vector3 spawn = new(at.X + _rng.RandfRange(-0.5f, 0.5f), yieldAltitude + 0.45f, at.Z + _rng.RandfRange(-0.5f, 0.5f));
			Vector3 push = new(_rng.RandfRange(-1.2f, 1.2f), 1.6f, _rng.RandfRange(-1.2f, 1.2f));
			Session.Drops.ServerSpawn(new ItemStack(kind.Item, 1, 1f, -1, FireMode.Single, null), spawn, push, Vector3.Zero);
		}
		GD.Print($"[deposits] broke lump {piece + 1}/{pieces} of a {kind.Id} deposit in {NameOf(ring)} " +
				 $"at ({origin.X:0.0}, {origin.Z:0.0}) — {yield} {kind.Item}");
		return true;
	}

	/// <summary>The split + the despawn, at the lump's own position and radius if
	/// the scatter knows it, else at `fallback`.</summary>
	private Vector3 ApplyBreak(long cell, int piece, Vector3 fallback, DepositKind kind)
	{
		if (DepositScatter.Current is { } scatter && scatter.PositionOf(cell, piece, out Vector3 at))
		{
			Sfx.Play(SfxCue.StoneCrumble, at);
			StoneField.ShowSplit(at, scatter.RadiusOf(cell, piece), kind.Rock, kind.Vein);
		}
		else
		{
			at = fallback;
		}
		DepositScatter.Current?.MarkPieceDestroyed(cell, piece);
		BreakCount++;
		return at;
	}

	/// <summary>What a client reports when it hits a deposit's lump (`RequestStrike`).</summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void SubmitStrike(long cell, int piece, float damage, Vector3 from)
	{
		// A claimed from farther than a round's reach from where the host sees the sender's body is refused.
		if (IsAuthority && float.IsFinite(damage)
			&& Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
			&& body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
			ServerStrike(cell, piece, Mathf.Min(damage, MaxDamagePerRequest), from);
	}

	/// <summary>Host → all: a lump was knocked out, and when.</summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void PieceBroken(long cell, int piece, double brokenAt)
	{
		if (Multiplayer.GetRemoteSenderId() != MultiplayerPeer.TargetPeerServer) return;
		if (WorldRuntime.Current is not { } world) return;
		(int cx, int cz) = DepositScatter.CellOf(cell);
		if (!DepositScatter.TryPlace(world.Surface, cx, cz, out Vector3 origin, out DepositKind kind, out _)) return;
		Ledger.Mark(cell, piece, brokenAt);
		ApplyBreak(cell, piece, origin, kind);
	}

	/// <summary>Host → a late joiner: one deposit cell's broken lumps (`SendExistingTo`).</summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CellReplay(long cell, long gone, double brokenAt)
	{
		if (Multiplayer.GetRemoteSenderId() != MultiplayerPeer.TargetPeerServer) return;
		Ledger.Set(cell, (uint)gone, brokenAt);
		DepositScatter.Current?.Refresh(cell);
	}
}
