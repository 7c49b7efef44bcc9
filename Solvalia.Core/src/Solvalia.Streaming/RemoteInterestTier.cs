namespace Solvalia.Streaming
{
    /// <summary>How much of a remote zone is wanted; a higher value asks for more.</summary>
    public enum RemoteInterestTier { Render, Interactive, CrossingReady }

    /// <summary>
    /// A flags set: None is zero and means no bits set, so test RecordOnly with a bit mask rather
    /// than with equality.
    /// </summary>
    [System.Flags]
    public enum PortalRemoteSimulation { None = 0, RecordOnly = 1 }
}
