using Solvalia.Mathematics;

namespace Solvalia.Core
{
    /// <summary>
    /// Maps the space in front of a source endpoint onto the space behind its destination: destination pose times
    /// scale(-1, 1, -1) times the inverse source pose, so a traveller leaves on the same logical side it came from.
    /// </summary>
    public readonly struct PortalTransform
    {
        /// <summary>
        /// This is a half turn about Y. It matches Mirror, which negates X and Z.
        /// </summary>
        private static readonly Quaternion HalfTurn = new Quaternion(0f, 1f, 0f, 0f);

        public PortalTransform(string sourcePortalId, string destinationPortalId, PortalPose source, PortalPose destination)
        {
            SourcePortalId = sourcePortalId;
            DestinationPortalId = destinationPortalId;
            Source = source;
            Destination = destination;
            // The operator applies its right operand first: undo the source rotation, turn half,
            // then apply the destination rotation. Normalising removes drift.
            Rotation = Quaternion.Normalize(destination.Rotation * HalfTurn * Quaternion.Inverse(source.Rotation));
        }

        public string SourcePortalId { get; }
        public string DestinationPortalId { get; }
        public PortalPose Source { get; }
        public PortalPose Destination { get; }
        /// <summary>Turn from the source endpoint to the destination endpoint.</summary>
        public Quaternion Rotation { get; }

        /// <summary>
        /// A source-local point (.5, 1, 2) leaves as destination-local (-.5, 1, -2), so something
        /// in front exits behind.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => Destination.ToWorldPoint(Mirror(Source.ToLocalPoint(point)));
        /// <summary>
        /// Directions take the same mirror without translation. Velocity along source +Z leaves
        /// along destination -Z.
        /// </summary>
        public Vector3 TransformDirection(Vector3 direction) => Destination.ToWorldDirection(Mirror(Source.ToLocalDirection(direction)));
        public PortalRay TransformRay(PortalRay ray) => new PortalRay(TransformPoint(ray.Origin), TransformDirection(ray.Direction));

        /// <summary>
        /// Mirror is a proper rotation, since it negates two axes. Angular velocity can therefore
        /// be mapped like any direction.
        /// </summary>
        public PortalTravellerState TransformState(PortalTravellerState state) =>
            new PortalTravellerState(TransformPoint(state.Position), Quaternion.Normalize(Rotation * state.Rotation),
                TransformDirection(state.Velocity), TransformDirection(state.AngularVelocity));

        private static Vector3 Mirror(Vector3 local) => new Vector3(-local.X, local.Y, -local.Z);
    }

    public readonly struct PortalRay
    {
        public PortalRay(Vector3 origin, Vector3 direction) { Origin = origin; Direction = direction; }
        public Vector3 Origin { get; }
        public Vector3 Direction { get; }
        /// <summary>
        /// The distance is scaled by Direction's length, so it is a true distance only for a unit
        /// direction.
        /// </summary>
        public Vector3 GetPoint(float distance) => Origin + Direction * distance;
    }

    /// <summary>Axis-aligned box given by its centre and half-size.</summary>
    public readonly struct PortalBounds
    {
        public PortalBounds(Vector3 center, Vector3 extents) { Center = center; Extents = extents; }
        public Vector3 Center { get; }
        public Vector3 Extents { get; }
    }

    public struct PortalTravellerState
    {
        public PortalTravellerState(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        { Position = position; Rotation = rotation; Velocity = velocity; AngularVelocity = angularVelocity; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 AngularVelocity { get; set; }
    }

    public enum PortalApertureShape { Ellipse, RoundedRectangle, RadialProfile }

    /// <summary>Stored as an int in the gate's ZDO: 0 Both, 1 out toward the pair only, 2 in from the pair only.</summary>
    public enum PortalTraversalDirection
    {
        Both = 0,
        OutboundOnly = 1,
        InboundOnly = 2,
    }

    /// <summary>Stored as an int in the gate's ZDO. Front is the local +Z side (logical side +1).</summary>
    public enum PortalSealedSide { None = 0, Front = 1, Back = 2 }

    /// <summary>
    /// Both is the combination of Front and Back, so test faces with flag checks rather than
    /// equality.
    /// </summary>
    [System.Flags]
    public enum PortalFaces
    {
        None = 0,
        Front = 1,
        Back = 2,
        Both = Front | Back,
    }
}
