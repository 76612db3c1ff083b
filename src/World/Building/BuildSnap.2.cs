/*
 * Finds where a piece being placed should snap onto pieces already standing. TrySnap scans nearby
 * existing pieces, asks Sockets for every attachment point each host offers the candidate's kind,
 * and keeps the point closest to the aim within SnapRange. Sockets branches on the host's kind:
 * decks (foundations and floors) offer edges, a top and neighbours, while uprights offer stacking,
 * side-by-side and spanning points. Steps and doorways also offer doorsteps to a steps candidate.
 * Fits, IsDeck and IsUpright decide which of these sockets a candidate may use.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
namespace Zalteno.Core.World.Building
{
    /// <summary>
    /// A place a piece can meet another. A socket carries its own orientation: a
    /// doorstep on the far side faces back toward the staircase, while a wall
    /// alongside faces the way the building already faced.
    /// </summary>
    public readonly record struct BuildSocket(Vector3 Position, float Yaw, SocketKind Kind);

    /// <summary>
    /// Where a build meets the aim. Every place a candidate may meet an existing
    /// member is enumerated here.
    /// </summary>
    public static class BuildSnap
    {
        /// <summary>How close the aim must come to a socket before the piece lands there.</summary>
        public const float SnapRange = 1.6f;
        /// <summary>How far the search reaches for a host worth snapping to.</summary>
        private const float SearchRange = 6f;

        public static bool TrySnap(ItemDefinition item, Vector3 aim,
            IEnumerable<BuildPiece> pieces, out BuildSocket socket)
        {
            var candidate = BuildKinds.Of(item);
            // Distances are compared squared, so a socket must come strictly under 1.6 units (2.56
            // squared) from the aim to count.
            var best = SnapRange * SnapRange;
            socket = default;
            var found = false;

            foreach (var piece in pieces)
            {
                // A piece whose base lies more than SearchRange from the aim is skipped before any
                // of its sockets are built.
                if (piece.Position.DistanceSquaredTo(aim) > SearchRange * SearchRange) continue;
                // A piece whose item id the database does not know offers no sockets.
                if (!ItemDatabase.Has(piece.ItemId)) continue;

                var host = ItemDatabase.Get(piece.ItemId);
                foreach (var candidateSocket in Sockets(piece, host, item, candidate))
                {
                    // Doorstep sockets sit one candidate height below the host's base, so the aim
                    // is measured to that point raised back up. A step is therefore chosen by
                    // where its top would be.
                    var at = candidateSocket.Kind == SocketKind.Doorstep
                        ? candidateSocket.Position + Vector3.Up * item.WorldSize.Y
                        : candidateSocket.Position;
                    var distance = at.DistanceSquaredTo(aim);
                    // The comparison is strict, so on a tie the socket met first is kept.
                    if (distance >= best) continue;
                    best = distance;
                    socket = candidateSocket;
                    found = true;
                }
            }
            // When no socket is in range, socket stays default and the result is false.
            return found;
        }

        /// <summary>
        /// The sockets an existing member offers a candidate.
        /// </summary>
        public static IEnumerable<BuildSocket> Sockets(BuildPiece piece, ItemDefinition host,
            ItemDefinition item, BuildKind candidate)
        {
            var kind = BuildKinds.Of(host);
            var size = host.WorldSize;
            Vector3 basePoint = piece.Position;
            var yaw = piece.Rotation.Y;
            // These are the host's local X and Z axes after turning by its yaw about Up. For
            // example, yaw 0 gives (1,0,0) and (0,0,1).
            var alongX = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            var alongZ = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var top = basePoint + Vector3.Up * size.Y;
            var quarter = Mathf.Pi / 2f;

            if (IsDeck(kind))
            {
                if (Fits(SocketKind.Edge, candidate))
                {
                    yield return new BuildSocket(top + alongZ * (size.Z / 2f), yaw, SocketKind.Edge);
                    yield return new BuildSocket(top - alongZ * (size.Z / 2f), yaw, SocketKind.Edge);
                    // Sockets on the X edges are turned a quarter so that a wall placed there lies
                    // along that edge.
                    yield return new BuildSocket(top + alongX * (size.X / 2f), yaw + quarter, SocketKind.Edge);
                    yield return new BuildSocket(top - alongX * (size.X / 2f), yaw + quarter, SocketKind.Edge);
                }
                if (Fits(SocketKind.Deck, candidate))
                    yield return new BuildSocket(top, yaw, SocketKind.Deck);
                if (Fits(SocketKind.Beside, candidate) && IsDeck(candidate))
                {
                    // Beside sockets are offset by the host's full width or depth, which sets a
                    // neighbour of the same size edge to edge.
                    yield return new BuildSocket(basePoint + alongX * size.X, yaw, SocketKind.Beside);
                    yield return new BuildSocket(basePoint - alongX * size.X, yaw, SocketKind.Beside);
                    yield return new BuildSocket(basePoint + alongZ * size.Z, yaw, SocketKind.Beside);
                    yield return new BuildSocket(basePoint - alongZ * size.Z, yaw, SocketKind.Beside);
                }
                // A deck host offers nothing from the upright branch below.
                yield break;
            }

            // Hosts that are not upright offer nothing, except a steps host meeting a steps
            // candidate.
            if (!IsUpright(kind) && !(kind == BuildKind.Steps && candidate == BuildKind.Steps)) yield break;

            // The is-pattern binds before &&, so this reads: the candidate is Steps and the host
            // is Steps or Doorway.
            var across = candidate == BuildKind.Steps && kind is BuildKind.Steps or BuildKind.Doorway;
            if (across)
            {
                // Half the host's depth plus half the candidate's puts the two faces flush. For
                // example, depths 2 and 1 give a reach of 1.5, and a candidate height of 0.5
                // lowers the socket by 0.5.
                var reach = (size.Z + item.WorldSize.Z) / 2f;
                var step = Vector3.Up * item.WorldSize.Y;
                yield return new BuildSocket(basePoint + alongZ * reach - step, yaw, SocketKind.Doorstep);
                // The far-side doorstep is turned half a turn so that it faces back toward the
                // host.
                yield return new BuildSocket(basePoint - alongZ * reach - step,
                    yaw + Mathf.Pi, SocketKind.Doorstep);
            }
            if (Fits(SocketKind.Stack, candidate))
                yield return new BuildSocket(top, yaw, SocketKind.Stack);
            if (Fits(SocketKind.Beside, candidate) && IsUpright(candidate))
            {
                yield return new BuildSocket(basePoint + alongX * size.X, yaw, SocketKind.Beside);
                yield return new BuildSocket(basePoint - alongX * size.X, yaw, SocketKind.Beside);
            }
            if (Fits(SocketKind.Span, candidate))
            {
                // Span sockets sit on the host's top, offset by half the candidate's depth, so a
                // floor or beam rests its end on the upright.
                var toSpan = item.WorldSize.Z / 2f;
                yield return new BuildSocket(top + alongZ * toSpan, yaw, SocketKind.Span);
                yield return new BuildSocket(top - alongZ * toSpan, yaw, SocketKind.Span);
            }
        }

        public static bool IsDeck(BuildKind kind) => kind is BuildKind.Foundation or BuildKind.Floor;
        public static bool IsUpright(BuildKind kind) => kind
            is BuildKind.Wall or BuildKind.Doorway or BuildKind.Door
                or BuildKind.Pillar or BuildKind.Palisade or BuildKind.Window
                or BuildKind.Gable or BuildKind.WideWindow;

        /// <summary>
        /// Each socket kind maps to the candidate kinds allowed to use it, and any other socket
        /// kind fits nothing.
        /// </summary>
        private static bool Fits(SocketKind socket, BuildKind candidate)
        {
            return socket switch
            {
                SocketKind.Edge => IsUpright(candidate),
                SocketKind.Stack => IsUpright(candidate),
                SocketKind.Span => candidate is BuildKind.Floor or BuildKind.Beam,
                SocketKind.Deck => candidate is not BuildKind.Foundation,
                SocketKind.Beside => candidate is not BuildKind.Steps,
                SocketKind.Doorstep => candidate == BuildKind.Steps,
                _ => false,
            };
        }
    }
}
