using System;
using Solvalia.Mathematics;

namespace Solvalia.Core
{
    /// <summary>
    /// Pure-domain portal endpoint. Pair references are not serialized; callers must transfer immutable traversal
    /// tickets or re-register the same portal IDs on the receiving authority.
    /// </summary>
    public sealed class Portal
    {
        /// <summary>
        /// May name an endpoint that does not point back, since one-way links are allowed. IsMutual
        /// tells the two cases apart.
        /// </summary>
        private Portal _pair;

        public Portal(string id, PortalPose pose, PortalAperture aperture, string tag = null)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A portal id is required.", nameof(id));
            Id = id;
            Pose = pose;
            Aperture = aperture;
            Tag = tag ?? string.Empty;
            // Both revisions start at 1 and only ever increase, so a request carrying the default
            // 0 never matches ConnectionRevision.
            ConnectionRevision = 1;
            TransformRevision = 1;
        }

        public string Id { get; }
        public PortalPose Pose { get; private set; }
        public PortalAperture Aperture { get; private set; }
        public string Tag { get; private set; }
        public int ConnectionRevision { get; private set; }
        public int TransformRevision { get; private set; }
        public Portal Pair => _pair;
        public bool IsLinked => _pair != null;
        public bool IsMutual => _pair != null && ReferenceEquals(_pair._pair, this);

        /// <summary>
        /// True when this endpoint is linked and both endpoint poses are finite with unit scale.
        /// </summary>
        public bool IsTraversable =>
            IsLinked && Pose.HasFiniteValues() && Pair.Pose.HasFiniteValues() &&
            Pose.HasUniformUnitScale() && Pair.Pose.HasUniformUnitScale();

        public PortalTraversalDirection Direction { get; private set; }

        /// <summary>True only for a linked endpoint whose direction permits movement out and whose pair accepts movement in.</summary>
        public bool AllowsTraversalToPair =>
            IsLinked && Direction != PortalTraversalDirection.InboundOnly && Pair.Direction != PortalTraversalDirection.OutboundOnly;

        /// <summary>
        /// Per-endpoint outbound traversal policy. It is intentionally not mirrored to Pair.
        /// </summary>
        public void SetDirection(PortalTraversalDirection direction) => Direction = direction;

        public PortalSealedSide SealedSide { get; private set; }

        /// <summary>Seals the named local portal-space side. This endpoint-local closure is deliberately not mirrored to Pair.</summary>
        public void SetSealedSide(PortalSealedSide side) => SealedSide = side;

        /// <summary>
        /// Returns whether this route may currently be crossed from the given logical side.
        /// </summary>
        public bool IsSideOpen(int side) =>
            IsLinked && !Closes(side) && !Pair.Closes(side);

        /// <summary>
        /// Either endpoint's faces can close a crossing. IsSideBlocked and IsSideOpen test both
        /// ends.
        /// </summary>
        public PortalFaces BlockedFaces { get; private set; }

        /// <summary>Blocks only crossings that originate from selected faces. Either endpoint may close the traversal path.</summary>
        public void SetBlockedFaces(PortalFaces faces) => BlockedFaces = faces & PortalFaces.Both;

        /// <summary>Returns whether any selected endpoint face blocks logical +1/-1 route crossing.</summary>
        public bool IsSideBlocked(int side) =>
            IsLinked && (Blocks(BlockedFaces, side) || Blocks(Pair.BlockedFaces, side));

        /// <summary>
        /// The pair is tested with the same side sign, not a flipped one. Side 0 is never sealed or
        /// blocked, so IsSideOpen(0) is true whenever the portal is linked.
        /// </summary>
        private bool Closes(int side) => Seals(SealedSide, side) || Blocks(BlockedFaces, side);
        /// <summary>
        /// Positive sides map to Front and negative sides to Back. Zero matches neither face.
        /// </summary>
        private static bool Blocks(PortalFaces faces, int side) =>
            side > 0 ? (faces & PortalFaces.Front) != 0 : side < 0 && (faces & PortalFaces.Back) != 0;

        private static bool Seals(PortalSealedSide sealedSide, int side) =>
            side > 0 ? sealedSide == PortalSealedSide.Front : side < 0 && sealedSide == PortalSealedSide.Back;

        /// <summary>
        /// Only the Pair reference is needed, so this also works for one-way links.
        /// </summary>
        public PortalTransform GetTransformToPair()
        {
            if (!IsLinked) throw new InvalidOperationException($"Portal '{Id}' is not linked.");
            return new PortalTransform(Id, Pair.Id, Pose, Pair.Pose);
        }

        public bool ContainsWorldPoint(Vector3 point, float margin = 0f) => Aperture.ContainsWorldPoint(Pose, point, margin);
        public bool SegmentIntersects(Vector3 start, Vector3 end, out PortalHit hit) => Aperture.SegmentIntersects(Pose, start, end, out hit);
        public bool ShapeFits(PortalBounds bounds) => Aperture.ShapeFits(Pose, bounds);

        /// <summary>
        /// The constructor does not run this check, so IsTraversable still has to test both poses.
        /// </summary>
        public void SetPose(PortalPose pose)
        {
            if (!pose.HasFiniteValues()) throw new ArgumentException("Portal pose must be finite.", nameof(pose));
            Pose = pose;
            // Pose and aperture changes bump only TransformRevision. Traversal requests compare
            // ConnectionRevision, so a moved portal does not invalidate them.
            TransformRevision++;
        }

        public void SetAperture(PortalAperture aperture)
        {
            Aperture = aperture;
            TransformRevision++;
        }

        public void SetTag(string tag)
        {
            Tag = tag ?? string.Empty;
            // A tag change counts as a connection change and rejects outstanding traversal
            // requests.
            ConnectionRevision++;
        }

        /// <summary>
        /// Every call bumps ConnectionRevision, including clearing to null. It is internal, so only
        /// the catalogue re-pairs endpoints.
        /// </summary>
        internal void SetPair(Portal pair)
        {
            _pair = pair;
            ConnectionRevision++;
        }

        public override string ToString() => $"Portal({Id}, tag='{Tag}', pair='{Pair?.Id ?? "none"}')";
    }

    /// <summary>Endpoint catalogue for one authoritative world partition.</summary>
    public sealed class PortalManager
    {
        private readonly System.Collections.Generic.Dictionary<string, Portal> _portals =
            new System.Collections.Generic.Dictionary<string, Portal>(System.StringComparer.Ordinal);

        public System.Collections.Generic.IEnumerable<Portal> Portals => _portals.Values;

        public bool Register(Portal portal)
        {
            // Ids use ordinal comparison, so ids differing only in case are distinct. A duplicate
            // id leaves the existing entry in place.
            if (_portals.ContainsKey(portal.Id)) return false;
            _portals.Add(portal.Id, portal);
            return true;
        }

        public bool Unregister(string id)
        {
            if (!_portals.TryGetValue(id, out var portal)) return false;
            // Unlink clears only a mutual partner. The loop also clears one-way entrances aimed at
            // this portal, so no catalogued endpoint keeps a Pair that is no longer registered.
            Unlink(portal);
            foreach (var other in _portals.Values)
            {
                if (ReferenceEquals(other.Pair, portal)) other.SetPair(null);
            }
            return _portals.Remove(id);
        }

        public bool TryGet(string id, out Portal portal) => _portals.TryGetValue(id, out portal);

        public bool TryLink(string firstId, string secondId)
        {
            if (!TryGet(firstId, out var first) || !TryGet(secondId, out var second)) return false;
            return TryLink(first, second);
        }

        /// <summary>Creates a transaction-free one-to-one pair and increments both endpoint connection revisions.</summary>
        public bool TryLink(Portal first, Portal second)
        {
            if (ReferenceEquals(first, second) || !_portals.ContainsKey(first.Id) || !_portals.ContainsKey(second.Id)) return false;
            // An existing mutual pair returns without bumping revisions, so pending requests stay
            // valid.
            if (first.IsMutual && ReferenceEquals(first.Pair, second)) return true;
            // Unlink leaves one-way entrances that target first or second still pointing at them.
            if (first.IsLinked) Unlink(first);
            if (second.IsLinked) Unlink(second);
            first.SetPair(second);
            second.SetPair(first);
            return true;
        }

        /// <summary>
        /// Points the source entrance at a separately modelled destination endpoint. This is intentionally one-way.
        /// </summary>
        public bool TryLinkOneWay(Portal source, Portal exit)
        {
            if (ReferenceEquals(source, exit) || !_portals.ContainsKey(source.Id) || !_portals.ContainsKey(exit.Id)) return false;
            // Relinking to the same exit is a no-op and keeps the revision.
            if (ReferenceEquals(source.Pair, exit)) return true;
            if (source.IsLinked) Unlink(source);
            // The exit's own Pair is untouched, so the exit can stay linked elsewhere.
            source.SetPair(exit);
            return true;
        }

        public void Unlink(Portal portal)
        {
            var pair = portal.Pair;
            portal.SetPair(null);
            // A partner is cleared only when it points back. A one-way exit keeps its own link.
            if (pair != null && ReferenceEquals(pair.Pair, portal)) pair.SetPair(null);
        }

        /// <summary>
        /// Resolves the exact ordered source/destination pair. Presentation and manual entrance/exit test connections
        /// may intentionally not be mutual, but a crossing is only legal when the source authority still names that
        /// destination as its linked pair.
        /// </summary>
        public bool TryResolveLinkedPair(string sourceId, string destinationId, out Portal source, out Portal destination)
        {
            source = null;
            destination = null;
            // On failure, source may already be set. Rely on the return value only.
            if (!TryGet(sourceId, out source) || !TryGet(destinationId, out destination)) return false;
            // A one-way link satisfies this check; mutuality is not required.
            return source.IsLinked && ReferenceEquals(source.Pair, destination);
        }
    }
}
