using System;
using Solvalia.Mathematics;

namespace Solvalia.Core
{
    /// <summary>World or parent-local pose for one portal endpoint.</summary>
    public readonly struct PortalPose
    {
        /// <summary>
        /// Defaults to a scale of one on every axis.
        /// </summary>
        public PortalPose(Vector3 position, Quaternion rotation)
            : this(position, rotation, Vector3.One) {}

        public PortalPose(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Position = position;
            // HasFiniteValues tests the normalized components.
            Rotation = Quaternion.Normalize(rotation);
            Scale = scale;
        }

        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public Vector3 Scale { get; }
        public static PortalPose Identity => new PortalPose(Vector3.Zero, Quaternion.Identity, Vector3.One);

        /// <summary>True when position, rotation, and all three scale axes contain finite numeric values and no scale axis is zero.</summary>
        public bool HasFiniteValues()
        {
            // Excluding zero scale keeps ToLocalPoint from dividing by zero.
            return IsFinite(Position) && IsFinite(Scale) &&
                   IsFinite(Rotation.X) && IsFinite(Rotation.Y) && IsFinite(Rotation.Z) && IsFinite(Rotation.W) &&
                   Scale.X != 0f && Scale.Y != 0f && Scale.Z != 0f;
        }

        /// <summary>True when every scale axis is within the tolerance of one.</summary>
        public bool HasUniformUnitScale(float tolerance = .0001f) =>
            Math.Abs(Scale.X - 1f) <= tolerance &&
            Math.Abs(Scale.Y - 1f) <= tolerance &&
            Math.Abs(Scale.Z - 1f) <= tolerance;

        /// <summary>Maps a world point into this portal's XY aperture plane.</summary>
        public Vector3 ToLocalPoint(Vector3 worldPoint)
        {
            // This reverses ToWorldPoint in the opposite order: translation, then rotation, then
            // scale. With identity rotation, position (1,0,0) and scale 2, local (1,0,0) maps to
            // world (3,0,0) and back again.
            var rotatedInverse = Vector3.Transform(worldPoint - Position, Quaternion.Inverse(Rotation));
            return new Vector3(
                rotatedInverse.X / Scale.X,
                rotatedInverse.Y / Scale.Y,
                rotatedInverse.Z / Scale.Z);
        }

        /// <summary>Maps a portal-local point into this endpoint's parent space.</summary>
        public Vector3 ToWorldPoint(Vector3 localPoint)
        {
            var scaledLocal = new Vector3(
                localPoint.X * Scale.X,
                localPoint.Y * Scale.Y,
                localPoint.Z * Scale.Z);
            return Position + Vector3.Transform(scaledLocal, Rotation);
        }

        /// <summary>
        /// Directions ignore position and scale. They agree with the point mappings only at unit
        /// scale, which IsTraversable requires.
        /// </summary>
        public Vector3 ToLocalDirection(Vector3 worldDirection) => Vector3.Transform(worldDirection, Quaternion.Inverse(Rotation));
        public Vector3 ToWorldDirection(Vector3 localDirection) => Vector3.Transform(localDirection, Rotation);

        private static bool IsFinite(Vector3 value) => IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
