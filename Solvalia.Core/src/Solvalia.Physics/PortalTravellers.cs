using System.Collections.Generic;
using Solvalia.Core;

namespace Solvalia.Physics
{
    public interface IPortalTraveller
    {
        string TravellerId { get; }
    }

    /// <summary>The surfaces a portal ray may hit; distances are measured along the ray.</summary>
    public interface IPortalRaycastWorld
    {
        IEnumerable<Portal> Portals { get; }
        /// <summary>
        /// The hit distance is compared directly with portal distances, so both must be measured
        /// along the same ray.
        /// </summary>
        bool TryRaycast(PortalRay ray, float maxDistance, out PortalRayHit hit);
    }

    public enum PortalRaycastTermination { NoHit, Hit, InvalidPortal, MaximumPortalTraversals }
}
