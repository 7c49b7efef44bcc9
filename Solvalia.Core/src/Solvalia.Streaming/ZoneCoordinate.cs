/*
 * Identifies a square zone on the horizontal plane, mapping world X and Z to zone X and Y with
 * value equality. FromWorld offsets positions by half a zone so zone 0 is centred on the origin.
 * With size 64, world X from -32 up to just under 32 maps to 0, and 32 maps to 1.
 */
using System;
using Solvalia.Mathematics;

namespace Solvalia.Streaming
{
    public readonly struct ZoneCoordinate : IEquatable<ZoneCoordinate>
    {
        public ZoneCoordinate(int x, int y) => (X, Y) = (x, y);
        public int X { get; } public int Y { get; }
        public static ZoneCoordinate FromWorld(Vector3 position, float zoneSize = 64f)
        {
            if (zoneSize <= 0f) throw new ArgumentOutOfRangeException(nameof(zoneSize));
            float h = zoneSize * .5f;
            return new ZoneCoordinate((int)Math.Floor((position.X + h) / zoneSize), (int)Math.Floor((position.Z + h) / zoneSize));
        }
        public bool Equals(ZoneCoordinate other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is ZoneCoordinate s && Equals(s);
        public override int GetHashCode() => X * 397 ^ Y;
        public override string ToString() => X + "," + Y;
    }
}
