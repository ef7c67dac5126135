// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: the single-precision vector of mesh normals.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A vector in single precision; converts to and from Vector3d.</summary>
    public struct Vector3f : IEquatable<Vector3f>
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public double Length => Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z);

        /// <summary>Scales to length 1; false (and unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            double len = Length;
            if (!(len > 0)) return false;
            X = (float)(X / len); Y = (float)(Y / len); Z = (float)(Z / len);
            return true;
        }

        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
        public static implicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);
        public bool Equals(Vector3f other) => this == other;
        public override bool Equals(object obj) => obj is Vector3f v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }
}
