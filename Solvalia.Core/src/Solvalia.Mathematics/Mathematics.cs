/*
 * Vector3 and Quaternion are engine-free value types with public fields, and each converts
 * implicitly to and from its System.Numerics counterpart. Length, Normalize, Lerp, rotation by a
 * quaternion, Inverse, Slerp and the quaternion product convert their arguments, call
 * System.Numerics and convert the result back. Addition, subtraction and scaling are written out
 * component by component.
 */
using Numerics = System.Numerics;

namespace Solvalia.Mathematics
{
    /// <summary>Engine-free vector; portal local space has X right, Y up and Z along the plane normal.</summary>
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// The default struct, with all three components zero.
        /// </summary>
        public static Vector3 Zero => default;
        public static Vector3 One => new Vector3(1f, 1f, 1f);
        public static Vector3 UnitZ => new Vector3(0f, 0f, 1f);

        public float Length() => ((Numerics.Vector3)this).Length();
        public float LengthSquared() => ((Numerics.Vector3)this).LengthSquared();

        /// <summary>
        /// Both implicit conversions below make this compile: the arguments convert to
        /// System.Numerics types, and the returned vector converts back.
        /// </summary>
        public static Vector3 Transform(Vector3 value, Quaternion rotation) => Numerics.Vector3.Transform(value, rotation);
        /// <summary>
        /// Normalizing Zero divides by a zero length, so System.Numerics returns NaN components.
        /// </summary>
        public static Vector3 Normalize(Vector3 value) => Numerics.Vector3.Normalize(value);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => Numerics.Vector3.Lerp(a, b, t);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);

        public static implicit operator Numerics.Vector3(Vector3 v) => new Numerics.Vector3(v.X, v.Y, v.Z);
        public static implicit operator Vector3(Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Formats up to three decimals with trailing zeros dropped, using the current culture. For
        /// example, (1.5, 2, 0.1234) prints as "(1.5, 2, 0.123)".
        /// </summary>
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    /// <summary>Engine-free rotation with the same component order (x, y, z, w) as the engine's.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// W is the scalar part and comes last, so Identity is (0, 0, 0, 1).
        /// </summary>
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static Quaternion Identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Normalize(Quaternion value) => Numerics.Quaternion.Normalize(value);
        /// <summary>
        /// For a unit quaternion this equals the conjugate; System.Numerics also divides by the
        /// squared length.
        /// </summary>
        public static Quaternion Inverse(Quaternion value) => Numerics.Quaternion.Inverse(value);
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => Numerics.Quaternion.Slerp(a, b, t);

        /// <summary>Applies <paramref name="b"/> first, then <paramref name="a"/>.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => Numerics.Quaternion.Multiply(a, b);

        public static implicit operator Numerics.Quaternion(Quaternion q) => new Numerics.Quaternion(q.X, q.Y, q.Z, q.W);
        public static implicit operator Quaternion(Numerics.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }
}
