using UnityEngine;

namespace Solvalia.Valheim;

// The shape of a portal frame: its centre, radii and frame size. `Oval` marks a shape that was
// not measured.
internal sealed class ValheimPortalShape
{
    /// <summary>
    /// The radii array is stored as given, so later changes by the caller show through Radii.
    /// FrameSize defaults to zero.
    /// </summary>
    public ValheimPortalShape(Vector3 localCenter, float[] radii,
        ValheimPortalShapeSource source, Vector2 frameSize = default)
    {
        FrameSize = frameSize;
        LocalCenter = localCenter;
        Radii = radii;
        Source = source;
    }

    public Vector3 LocalCenter { get; }
    public float[] Radii { get; }
    public ValheimPortalShapeSource Source { get; }
    public Vector2 FrameSize { get; }
    /// <summary>
    /// Any source other than Oval counts as measured.
    /// </summary>
    public bool Measured => Source != ValheimPortalShapeSource.Oval;
}

// Where a shape came from: the fallback oval, or measured from the frame's colliders.
internal enum ValheimPortalShapeSource { Oval, Collider }

