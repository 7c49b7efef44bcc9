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
        bool TryRaycast(PortalRay ray, float maxDistance, out PortalRayHit hit);
    }

    public enum PortalRaycastTermination { NoHit, Hit, InvalidPortal, MaximumPortalTraversals }
}

namespace Solvalia.Rendering
{
    public enum PortalViewTier { High, Medium, Low, Minimal }
}

namespace Solvalia.Streaming
{
    /// <summary>How much of a remote zone is wanted; a higher value asks for more.</summary>
    public enum RemoteInterestTier { Render, Interactive, CrossingReady }

    [System.Flags]
    public enum PortalRemoteSimulation { None = 0, RecordOnly = 1 }
}
