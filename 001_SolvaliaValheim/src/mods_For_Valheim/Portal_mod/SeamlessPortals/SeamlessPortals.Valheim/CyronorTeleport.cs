using UnityEngine;

namespace Solvalia.Valheim
{
    /// Hand-off state for a teleport: a point map and a rotation.
    internal readonly struct PortalHandoff
    {
        public PortalHandoff(Matrix4x4 pointMap, Quaternion rotation)
        {
            Active = true;
            PointMap = pointMap;
            Rotation = rotation;
        }

        public bool Active { get; }
        public Matrix4x4 PointMap { get; }
        public Quaternion Rotation { get; }

        public Vector3 MapPoint(Vector3 point) => PointMap.MultiplyPoint3x4(point);
    }
}
