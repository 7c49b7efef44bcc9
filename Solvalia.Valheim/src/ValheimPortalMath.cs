/*
 * Converts vectors and quaternions between Unity and the Solvalia.Mathematics types by copying
 * their components. It wraps the PortalTransform operations for Unity values, builds the matrix
 * that carries space from the source pose to the destination pose, and flattens a rotation to yaw.
 */
using Solvalia.Core;
using Solvalia.Mathematics;

namespace Solvalia.Valheim
{
    internal static class ValheimPortalMath
    {
        public static Vector3 ToCore(UnityEngine.Vector3 value)
        {
            return new Vector3(value.x, value.y, value.z);
        }

        public static Quaternion ToCore(UnityEngine.Quaternion value)
        {
            return new Quaternion(value.x, value.y, value.z, value.w);
        }

        public static UnityEngine.Vector3 ToUnity(this Vector3 value)
        {
            return new UnityEngine.Vector3(value.X, value.Y, value.Z);
        }

        public static UnityEngine.Quaternion ToUnity(this Quaternion value)
        {
            return new UnityEngine.Quaternion(value.X, value.Y, value.Z, value.W);
        }

        public static UnityEngine.Vector3 TransformPoint(
            PortalTransform transform,
            UnityEngine.Vector3 point)
        {
            return ToUnity(transform.TransformPoint(ToCore(point)));
        }

        public static UnityEngine.Vector3 TransformDirection(
            PortalTransform transform,
            UnityEngine.Vector3 direction)
        {
            return ToUnity(transform.TransformDirection(ToCore(direction)));
        }

        public static UnityEngine.Matrix4x4 ToMatrix(PortalTransform transform)
        {
            UnityEngine.Matrix4x4 source = UnityEngine.Matrix4x4.TRS(
                ToUnity(transform.Source.Position),
                ToUnity(transform.Source.Rotation),
                UnityEngine.Vector3.one);
            UnityEngine.Matrix4x4 destination = UnityEngine.Matrix4x4.TRS(
                ToUnity(transform.Destination.Position),
                ToUnity(transform.Destination.Rotation),
                UnityEngine.Vector3.one);
            // Scaling by -1 on x and z is a half turn about the up axis.
            UnityEngine.Matrix4x4 mirror = UnityEngine.Matrix4x4.Scale(
                new UnityEngine.Vector3(-1F, 1F, -1F));

            // Read right to left: a world point is taken into source-local space, turned half
            // around, then placed in destination space. A point one unit in front of the source
            // lands one unit behind the destination along its forward.
            return destination * mirror * source.inverse;
        }

        public static UnityEngine.Quaternion YawOnly(UnityEngine.Quaternion rotation)
        {
            UnityEngine.Vector3 forward = rotation * UnityEngine.Vector3.forward;
            forward.y = 0F;

            // Looking straight up or down leaves no horizontal forward, so the rotated up vector
            // is used instead. If that is flat too, identity is returned.
            if (forward.sqrMagnitude < 1e-06F)
            {
                forward = rotation * UnityEngine.Vector3.up;
                forward.y = 0F;
            }

            if (forward.sqrMagnitude < 1e-06F)
                return UnityEngine.Quaternion.identity;

            return UnityEngine.Quaternion.LookRotation(
                forward.normalized,
                UnityEngine.Vector3.up);
        }
    }
}
