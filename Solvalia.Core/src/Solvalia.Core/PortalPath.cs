using System;
using System.Collections.Generic;
using Solvalia.Mathematics;

namespace Solvalia.Core
{
    /// <summary>One portal traversal with the connection revisions of both endpoints.</summary>
    public readonly struct PortalPathStep
    {
        public PortalPathStep(PortalTransform transform, int sourceConnectionRevision, int destinationConnectionRevision)
        {
            Transform = transform;
            SourceConnectionRevision = sourceConnectionRevision;
            DestinationConnectionRevision = destinationConnectionRevision;
        }

        public PortalTransform Transform { get; }
        public int SourceConnectionRevision { get; }
        public int DestinationConnectionRevision { get; }
    }

    /// <summary>
    /// Ordered portal path. Compare Signature to detect cycles; the bounded step count remains the explicit safeguard
    /// against deep chaining.
    /// </summary>
    public sealed class PortalPath
    {
        private readonly List<PortalPathStep> _steps = new List<PortalPathStep>();

        public PortalPath(int maxTraversals = 8)
        {
            // At least one traversal must be allowed, because an empty budget would reject every
            // append.
            if (maxTraversals < 1) throw new ArgumentOutOfRangeException(nameof(maxTraversals));
            MaxTraversals = maxTraversals;
        }

        public int MaxTraversals { get; }
        public int Count => _steps.Count;
        /// <summary>Camera distance through local non-portal space on the source side of each crossing.</summary>
        public float LogicalDistance { get; private set; }
        public IReadOnlyList<PortalPathStep> Steps => _steps;

        /// <summary>
        /// Appends one linked source-to-destination traversal. A pathological unlinked pair or exhausted traversal
        /// budget rejects without mutating the path.
        /// </summary>
        public bool TryAppend(Portal source, Portal destination, float distanceBeforeCrossing = 0f)
        {
            // The destination must be the very instance the source is paired with; a different
            // object with equal data is rejected.
            if (_steps.Count >= MaxTraversals || !source.IsLinked || !ReferenceEquals(source.Pair, destination)) return false;
            // Revisions are captured at append time so that HasCurrentRevisions can later detect
            // relinked endpoints.
            _steps.Add(new PortalPathStep(new PortalTransform(source.Id, destination.Id, source.Pose, destination.Pose), source.ConnectionRevision, destination.ConnectionRevision));
            // A negative distance counts as zero, so LogicalDistance never decreases.
            LogicalDistance += Math.Max(0f, distanceBeforeCrossing);
            return true;
        }

        /// <summary>Count terminal local distance once the ray leaves portal geometry.</summary>
        public void AddLogicalDistance(float distance) => LogicalDistance += Math.Max(0f, distance);

        public Vector3 TransformPoint(Vector3 point)
        {
            // Steps apply in append order, so the first crossing transforms first.
            foreach (var step in _steps) point = step.Transform.TransformPoint(point);
            return point;
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            foreach (var step in _steps) direction = step.Transform.TransformDirection(direction);
            return direction;
        }

        /// <summary>Transforms a ray through every path step.</summary>
        public PortalRay TransformRay(PortalRay ray)
        {
            foreach (var step in _steps) ray = step.Transform.TransformRay(ray);
            return ray;
        }

        public bool HasCurrentRevisions(PortalManager portals)
        {
            foreach (var step in _steps)
            {
                // A step without a source id always makes the path stale.
                if (step.Transform.SourcePortalId == null) return false;
                // A portal that has disappeared, or any revision change at either end, invalidates
                // the whole path.
                if (!portals.TryGet(step.Transform.SourcePortalId, out var source) || source.ConnectionRevision != step.SourceConnectionRevision ||
                    !portals.TryGet(step.Transform.DestinationPortalId, out var destination) || destination.ConnectionRevision != step.DestinationConnectionRevision) return false;
            }
            return true;
        }

        /// <summary>Stable aggregate cycle key.</summary>
        public string Signature
        {
            get
            {
                // An empty path always has the key "root".
                if (_steps.Count == 0) return "root";
                var signature = string.Empty;
                for (var i = 0; i < _steps.Count; i++)
                {
                    var step = _steps[i];
                    // Two steps give, for example, "a>b:3:4/b>a:4:3", where the numbers are the
                    // source and destination revisions.
                    signature += (i == 0 ? string.Empty : "/") + step.Transform.SourcePortalId + ">" +
                                 step.Transform.DestinationPortalId + ":" + step.SourceConnectionRevision + ":" + step.DestinationConnectionRevision;
                }
                return signature;
            }
        }
    }
}
