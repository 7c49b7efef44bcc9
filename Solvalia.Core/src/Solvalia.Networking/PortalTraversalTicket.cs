/*
 * Two immutable value types carry a portal traversal between the networking and physics code. The
 * ticket bundles a traveller id, its source and destination portals, the transform between them
 * and the crossing that triggered the move. The request carries the traveller and portal ids, a
 * connection revision, the client's reported position and velocity, and a sequence number.
 */
using Solvalia.Core;
using Solvalia.Mathematics;
using Solvalia.Physics;

namespace Solvalia.Networking
{
    public readonly struct PortalTraversalTicket
    {
        /// <summary>
        /// Stores every argument as given with no checks, so a default ticket or a null portal
        /// passes through unchanged.
        /// </summary>
        public PortalTraversalTicket(string travellerId, Portal source,
            Portal destination, PortalTransform transform, PortalCrossing crossing)
        {
            TravellerId = travellerId;
            Source = source;
            Destination = destination;
            Transform = transform;
            Crossing = crossing;
        }

        public string TravellerId { get; }
        public Portal Source { get; }
        public Portal Destination { get; }
        public PortalTransform Transform { get; }
        public PortalCrossing Crossing { get; }
    }

    public readonly struct PortalTraversalRequest
    {
        public PortalTraversalRequest(string travellerId, string sourcePortalId, string destinationPortalId,
            int connectionRevision, Vector3 clientPosition, Vector3 clientVelocity, uint sequence)
        { TravellerId = travellerId ?? throw new System.ArgumentNullException(nameof(travellerId)); SourcePortalId = sourcePortalId ?? throw new System.ArgumentNullException(nameof(sourcePortalId)); DestinationPortalId = destinationPortalId ?? throw new System.ArgumentNullException(nameof(destinationPortalId)); ConnectionRevision = connectionRevision; ClientPosition = clientPosition; ClientVelocity = clientVelocity; Sequence = sequence; }
        public string TravellerId { get; } public string SourcePortalId { get; } public string DestinationPortalId { get; }
        public int ConnectionRevision { get; } public Vector3 ClientPosition { get; } public Vector3 ClientVelocity { get; } public uint Sequence { get; }
    }
}
