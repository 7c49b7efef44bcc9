/*
 * Models a portal opening as a bounded shape in the portal's local XY plane and answers geometry
 * queries against it. World points and segments are first mapped into portal-local space through a
 * PortalPose, then tested against the shape: a measured radial profile, a rounded rectangle, or
 * otherwise an ellipse. Every containment test also requires the point to lie within 0.05 of the
 * plane along local Z. SegmentIntersects returns a PortalHit with the crossing fraction and
 * starting side, and the capsule and bounds fit checks are built on ContainsLocalPoint.
 */
using System;
using Solvalia.Mathematics;

namespace Solvalia.Core
{
    /// <summary>Result of a segment crossing a portal aperture.</summary>
    public readonly struct PortalHit
    {
        /// <param name="fraction">Normalised 0..1 parameter along the source segment.</param>
        /// <param name="point">World-space hit.</param>
        /// <param name="localPoint">Source-portal-local hit.</param>
        /// <param name="sourceSide">-1 or +1: the side of the source plane the segment starts from.</param>
        public PortalHit(float fraction, Vector3 point, Vector3 localPoint, int sourceSide)
        {
            Fraction = fraction; Point = point; LocalPoint = localPoint; SourceSide = sourceSide;
        }

        public float Fraction { get; }
        public Vector3 Point { get; }
        public Vector3 LocalPoint { get; }
        public int SourceSide { get; }
    }

    /// <summary>Bounded opening in a portal's local XY plane.</summary>
    public readonly struct PortalAperture
    {
        /// <summary>
        /// Private copy of the measured radii, or null for parametric shapes; RadiusAtAngle and
        /// RadialSampleCount branch on whether it is null.
        /// </summary>
        private readonly float[] _radii;

        public PortalAperture(float width, float height, PortalApertureShape shape = PortalApertureShape.Ellipse, float cornerRadius = .25f)
        {
            // The exception names width when width is bad, and height otherwise.
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height));
            // A radial profile needs samples, so only the array constructor may produce that
            // shape.
            if (shape == PortalApertureShape.RadialProfile)
                throw new ArgumentException("Use the radial-profile constructor for measured openings.", nameof(shape));
            // A negative corner radius becomes 0; ContainsLocalPoint also caps it at the smaller
            // half-extent.
            Width = width; Height = height; Shape = shape; CornerRadius = Math.Max(0, cornerRadius); _radii = null;
        }

        public PortalAperture(float[] radialProfile)
        {
            if (radialProfile == null) throw new ArgumentNullException(nameof(radialProfile));
            if (radialProfile.Length < 8) throw new ArgumentException("At least eight radial samples are required.", nameof(radialProfile));

            // The samples are copied, so later writes to the caller's array do not change this
            // aperture.
            var copy = new float[radialProfile.Length];
            // The extremes start at 0, so the measured box always contains the origin.
            float minX = 0f, maxX = 0f, minY = 0f, maxY = 0f;
            for (var i = 0; i < copy.Length; i++)
            {
                var radius = radialProfile[i];
                if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f)
                    throw new ArgumentOutOfRangeException(nameof(radialProfile), "Radial samples must be finite and positive.");
                copy[i] = radius;
                // Sample i sits at angle 2πi/n counterclockwise from +X; with 8 samples, sample 2
                // lies on +Y.
                var angle = 2d * Math.PI * i / copy.Length;
                var x = (float)(Math.Cos(angle) * radius);
                var y = (float)(Math.Sin(angle) * radius);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }

            _radii = copy;
            // Size is twice the larger absolute extreme, so the box is symmetric about the origin;
            // x extremes of -0.4 and 0.6 give a width of 1.2.
            Width = Math.Max(.0001f, 2f * Math.Max(-minX, maxX));
            Height = Math.Max(.0001f, 2f * Math.Max(-minY, maxY));
            Shape = PortalApertureShape.RadialProfile;
            CornerRadius = 0f;
        }

        public float Width { get; }
        public float Height { get; }
        public PortalApertureShape Shape { get; }
        public float CornerRadius { get; }

        /// <summary>Number of evenly spaced angles for a measured aperture, or zero for parametric openings.</summary>
        public int RadialSampleCount => _radii?.Length ?? 0;

        /// <summary>
        /// Returns the boundary radius in the source aperture plane. Measured profiles interpolate their generated
        /// polygon; ellipses and rounded rectangles use their corresponding supporting surface.
        /// </summary>
        public float RadiusAtAngle(float angle)
        {
            if (_radii != null)
            {
                // Converts the angle to a turn fraction in [0,1), so negative angles wrap: -π/2
                // becomes 0.75.
                var turnFraction = (angle / (2d * Math.PI));
                turnFraction -= Math.Floor(turnFraction);
                // With 8 samples, 0.8 turns gives 6.4, so the result is 0.6 of sample 6 plus 0.4
                // of sample 7.
                var scaled = turnFraction * _radii.Length;
                var index = (int)Math.Floor(scaled);
                var t = (float)(scaled - index);
                // The modulo wraps interpolation from the last sample back to the first.
                var a = _radii[index % _radii.Length];
                var b = _radii[(index + 1) % _radii.Length];
                return a + (b - a) * t;
            }

            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            var halfWidth = Width * .5d;
            var halfHeight = Height * .5d;

            if (Shape == PortalApertureShape.RoundedRectangle)
            {
                // The rounded rectangle is treated as a sharp rectangle here; the corner radius is
                // ignored. The nearer edge wins: width 2 and height 1 at 45° give 1.414 against
                // 0.707, so 0.707. A near-zero component makes that edge unreachable.
                var xDistance = Math.Abs(cos) < 1e-6 ? double.MaxValue : halfWidth / Math.Abs(cos);
                var yDistance = Math.Abs(sin) < 1e-6 ? double.MaxValue : halfHeight / Math.Abs(sin);
                return (float)Math.Min(xDistance, yDistance);
            }

            // Polar ellipse radius; at angle 0 this is exactly halfWidth.
            var normalized = cos * cos / (halfWidth * halfWidth) + sin * sin / (halfHeight * halfHeight);
            return (float)(1d / Math.Sqrt(normalized));
        }

        public bool ContainsWorldPoint(PortalPose portalPose, Vector3 point, float margin = 0f)
        {
            var local = portalPose.ToLocalPoint(point);
            return ContainsLocalPoint(local, margin);
        }

        public bool ContainsLocalPoint(Vector3 localPoint, float margin = 0f)
        {
            if (Shape == PortalApertureShape.RadialProfile)
            {
                // The measured profile compares planar distance from the origin with the
                // interpolated boundary plus the margin.
                var radius = (float)Math.Sqrt(localPoint.X * localPoint.X + localPoint.Y * localPoint.Y);
                var angle = (float)Math.Atan2(localPoint.Y, localPoint.X);
                return radius <= RadiusAtAngle(angle) + margin && Math.Abs(localPoint.Z) <= .05f;
            }

            // A positive margin widens the opening and a negative one shrinks it, with a floor of
            // .0001.
            var halfWidth = Math.Max(.0001f, Width * .5f + margin);
            var halfHeight = Math.Max(.0001f, Height * .5f + margin);
            if (Shape == PortalApertureShape.RoundedRectangle)
            {
                // Only a positive margin enlarges the corner radius, and the cap keeps the inner
                // rectangle from inverting.
                var r = Math.Min(CornerRadius + Math.Max(0f, margin), Math.Min(halfWidth, halfHeight));
                // The distance past the inner rectangle must be within r. With half extents 1 and
                // 0.5 and r 0.25, the point (0.9, 0.4) gives 0.15 and 0.15, and 0.045 ≤ 0.0625, so
                // it is inside.
                var dx = Math.Max(Math.Abs(localPoint.X) - (halfWidth - r), 0f);
                var dy = Math.Max(Math.Abs(localPoint.Y) - (halfHeight - r), 0f);
                return dx * dx + dy * dy <= r * r && Math.Abs(localPoint.Z) <= .05f;
            }

            var x = localPoint.X / halfWidth;
            var y = localPoint.Y / halfHeight;
            return x * x + y * y <= 1f && Math.Abs(localPoint.Z) <= .05f;
        }

        public bool SegmentIntersects(PortalPose portalPose, Vector3 start, Vector3 end, out PortalHit hit)
        {
            var localStart = portalPose.ToLocalPoint(start);
            var localEnd = portalPose.ToLocalPoint(end);
            // Local Z is the signed distance from the aperture plane.
            var startDistance = localStart.Z;
            var endDistance = localEnd.Z;
            // A strict crossing needs both ends beyond 1e-5 on opposite sides, so merely touching
            // the plane does not count.
            var crossesSourcePlane = (startDistance < -1e-5f && endDistance > 1e-5f) ||
                                     (startDistance > 1e-5f && endDistance < -1e-5f);
            const float sourcePlaneEpsilon = 1e-5f;
            var fraction = 0f;
            if (crossesSourcePlane)
            {
                // Start 2 and end -1 give 2/3.
                fraction = startDistance / (startDistance - endDistance);
            }
            else if (Math.Abs(startDistance) <= sourcePlaneEpsilon && Math.Abs(endDistance) > sourcePlaneEpsilon)
            {
                // A segment that starts on the plane and leaves it counts as a hit at its start.
                fraction = 0f;
            }
            else
            {
                // This covers both ends on the plane, both on one side, or ending on the plane.
                hit = default;
                return false;
            }

            // The clamp absorbs rounding in the division.
            fraction = Math.Max(0f, Math.Min(1f, fraction));
            var localPoint = localStart + (localEnd - localStart) * fraction;
            // The crossing point must fall inside the opening, with no margin.
            if (!ContainsLocalPoint(localPoint))
            {
                hit = default;
                return false;
            }

            // When the segment starts on the plane, its side is opposite to where it heads: an end
            // Z of +0.5 gives -1.
            var sourceSide = crossesSourcePlane ? Math.Sign(startDistance) : -Math.Sign(endDistance);
            hit = new PortalHit(fraction, portalPose.ToWorldPoint(localPoint), localPoint, sourceSide);
            return true;
        }

        /// <summary>
        /// Conservative upright-capsule containment in source-local space.
        /// </summary>
        public bool FitsUprightCapsule(float radius, float height, float margin = 0f)
        {
            radius = Math.Max(0f, radius);
            // The height is at least the diameter, so top is never below bottom.
            height = Math.Max(height, radius * 2f);
            // The boundary radius straight down (3π/2) is the floor the capsule stands on.
            var halfHeight = RadiusAtAngle((float)(3d * Math.PI / 2d));
            var floorY = -halfHeight;
            var bottom = floorY + radius;
            var top = floorY + height - radius;
            // The sides are tested at both hemisphere centres, plus the top point; the negated
            // margin shrinks the opening.
            return
                ContainsLocalPoint(new Vector3(-radius, bottom, 0f), -margin) &&
                ContainsLocalPoint(new Vector3(radius, bottom, 0f), -margin) &&
                ContainsLocalPoint(new Vector3(-radius, top, 0f), -margin) &&
                ContainsLocalPoint(new Vector3(radius, top, 0f), -margin) &&
                ContainsLocalPoint(new Vector3(0f, floorY + height, 0f), -margin);
        }

        public bool ShapeFits(PortalPose portalPose, PortalBounds bounds)
        {
            var localCenter = portalPose.ToLocalPoint(bounds.Center);
            // The sum of the absolute extents bounds the box's projection onto any axis, so
            // rotation cannot make it larger. Extents (0.5, 1, 0.25) give 1.75 on both X and Y,
            // and local Z is ignored.
            var localExtents = new Vector3(
                Math.Abs(bounds.Extents.X) + Math.Abs(bounds.Extents.Y) + Math.Abs(bounds.Extents.Z),
                Math.Abs(bounds.Extents.X) + Math.Abs(bounds.Extents.Y) + Math.Abs(bounds.Extents.Z),
                0f);

            if (Shape == PortalApertureShape.RadialProfile)
            {
                // All four corners are tested because a measured profile need not be symmetric.
                for (var sx = -1; sx <= 1; sx += 2)
                for (var sy = -1; sy <= 1; sy += 2)
                {
                    var corner = new Vector3(localCenter.X + sx * localExtents.X, localCenter.Y + sy * localExtents.Y, 0f);
                    if (!ContainsLocalPoint(corner)) return false;
                }
                return true;
            }

            if (Shape == PortalApertureShape.RoundedRectangle)
            {
                // This shape is symmetric about both axes, so the corner farthest from the origin
                // is the only one tested.
                return ContainsLocalPoint(new Vector3(Math.Abs(localCenter.X) + localExtents.X, Math.Abs(localCenter.Y) + localExtents.Y, 0f));
            }

            var halfWidth = Math.Max(.0001f, Width * .5f);
            var halfHeight = Math.Max(.0001f, Height * .5f);
            // Unlike ContainsLocalPoint, this ellipse test skips the Z slab check.
            var nx = (Math.Abs(localCenter.X) + localExtents.X) / halfWidth;
            var ny = (Math.Abs(localCenter.Y) + localExtents.Y) / halfHeight;
            return nx * nx + ny * ny <= 1f;
        }
    }
}
