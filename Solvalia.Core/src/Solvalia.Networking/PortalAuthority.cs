/*
 * Decides on the server whether a traveller's portal crossing is accepted and, if so, issues a
 * traversal ticket. Checks run in order and stop at the first failure: the source must name the
 * requested destination as its pair, the request's connection revision must match the source, and
 * the source must be traversable. The server velocity must be within the speed cap, and the
 * server's own movement segment must cross the source aperture.
 */
using System;
using Solvalia.Mathematics;
using Solvalia.Physics;

namespace Solvalia.Networking
{
    using Solvalia.Core;

    /// <summary>
    /// Server-side interpretation of portal traversal. A requested destination only supplies the transport target; the
    /// source portal and trusted simulation segment independently prove that the traveller actually crossed it.
    /// </summary>
    public sealed class PortalAuthority
    {
        private readonly PortalManager _portals;

        public PortalAuthority(PortalManager portals, float maxTravellerSpeed = 250f)
        {
            _portals = portals ?? throw new ArgumentNullException(nameof(portals));
            // The speed cap must be positive; it defaults to 250.
            if (maxTravellerSpeed <= 0f) throw new ArgumentOutOfRangeException(nameof(maxTravellerSpeed));
            MaxTravellerSpeed = maxTravellerSpeed;
        }

        public float MaxTravellerSpeed { get; }

        public bool TryValidate(PortalTraversalRequest request, Vector3 serverPreviousPosition, Vector3 serverCurrentPosition, Vector3 serverVelocity, out PortalTraversalTicket ticket)
        {
            ticket = default;
            if (!_portals.TryResolveLinkedPair(request.SourcePortalId, request.DestinationPortalId, out var source, out var destination)) return false;
            // The revision rises on relink or tag change, so requests made against an older
            // connection are rejected.
            if (request.ConnectionRevision != source.ConnectionRevision || !source.IsTraversable) return false;
            // The check uses the server-side velocity, not a value from the request.
            if (serverVelocity.Length() > MaxTravellerSpeed) return false;
            if (!PortalCrossingSolver.TryFindCrossing(source, serverPreviousPosition, serverCurrentPosition, out var crossing)) return false;

            // The ticket's transform comes from both endpoints' current poses.
            ticket = new PortalTraversalTicket(request.TravellerId, source, destination, source.GetTransformToPair(), crossing);
            return true;
        }
    }
}
