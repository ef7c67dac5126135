// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Plane and Transform.
using System;

namespace Rhino.Geometry
{
    /// <summary>An orthonormal frame: origin and X, Y, Z axes (Z = X × Y).</summary>
    public struct Plane : IEquatable<Plane>
    {
        /// <summary>X is the unitized xDirection; Y is the part of yDirection perpendicular to X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection; x.Unitize();
            Vector3d z = Vector3d.CrossProduct(x, yDirection); z.Unitize();
            Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }

        /// <summary>Plane through origin with the given normal; X axis chosen perpendicular to it.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal; z.Unitize();
            Vector3d x = Vector3d.Zero; x.PerpendicularTo(z);
            Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }

        public Plane(Plane other) { this = other; }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;

        /// <summary>Swaps the X and Y axes, so the normal reverses.</summary>
        public bool Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; return true; }

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane WorldYZ => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.YAxis, YAxis = Vector3d.ZAxis, ZAxis = Vector3d.XAxis };
        public static Plane WorldZX => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.ZAxis, YAxis = Vector3d.XAxis, ZAxis = Vector3d.YAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid
                               && Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6
                               && Math.Abs(XAxis * YAxis) < 1e-6;

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        public bool ClosestParameter(Point3d point, out double s, out double t)
        {
            Vector3d d = point - Origin;
            s = d * XAxis; t = d * YAxis;
            return true;
        }

        public Point3d ClosestPoint(Point3d point)
        {
            ClosestParameter(point, out double s, out double t);
            return PointAt(s, t);
        }

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;

        public bool Transform(Transform xform)
        {
            Point3d o = xform * Origin;
            Vector3d x = xform * XAxis, y = xform * YAxis;
            if (!o.IsValid || x.IsZero || y.IsZero) return false;
            this = new Plane(o, x, y);
            return true;
        }

        /// <summary>Rotates the plane about an axis through its origin.</summary>
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ (ZAxis.GetHashCode() * 397);
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    /// <summary>A 4x4 matrix acting on homogeneous points (row-major: M[row, column], points are columns).</summary>
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03;
        public double M10, M11, M12, M13;
        public double M20, M21, M22, M23;
        public double M30, M31, M32, M33;

        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = diagonalValue;
            M33 = 1.0;
        }

        public static Transform Identity => new Transform(1.0);
        public bool IsIdentity => this == Identity;

        /// <summary>
        /// Only the combined index row * 4 + column is range-checked, so an out-of-range column
        /// with a valid sum, such as [0, 5], reads or writes M11 here. RhinoCommon checks the row
        /// and the column separately and throws IndexOutOfRangeException for either.
        /// </summary>
        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        /// <summary>Uniform scale about a point.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor) =>
            Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);

        /// <summary>Scales along the plane's X, Y and Z axes, keeping the plane origin fixed.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var axes = new[] { plane.XAxis, plane.YAxis, plane.ZAxis };
            var s = new[] { xScaleFactor, yScaleFactor, zScaleFactor };
            var t = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    double v = 0;
                    for (int k = 0; k < 3; k++) v += s[k] * Comp(axes[k], i) * Comp(axes[k], j);
                    t[i, j] = v;
                }
            return FixPoint(t, plane.Origin);
        }

        /// <summary>Right-handed rotation by angleRadians about the axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d a = rotationAxis;
            if (!a.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), C = 1 - c;
            var t = Identity;
            t.M00 = c + a.X * a.X * C; t.M01 = a.X * a.Y * C - a.Z * s; t.M02 = a.X * a.Z * C + a.Y * s;
            t.M10 = a.Y * a.X * C + a.Z * s; t.M11 = c + a.Y * a.Y * C; t.M12 = a.Y * a.Z * C - a.X * s;
            t.M20 = a.Z * a.X * C - a.Y * s; t.M21 = a.Z * a.Y * C + a.X * s; t.M22 = c + a.Z * a.Z * C;
            return FixPoint(t, rotationCenter);
        }

        /// <summary>Reflection across the plane: p goes to p - 2((p - origin)·n) n.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            Vector3d n = mirrorPlane.ZAxis;
            if (!n.Unitize()) return Identity;
            var t = Identity;
            t.M00 = 1 - 2 * n.X * n.X; t.M01 = -2 * n.X * n.Y; t.M02 = -2 * n.X * n.Z;
            t.M10 = -2 * n.Y * n.X; t.M11 = 1 - 2 * n.Y * n.Y; t.M12 = -2 * n.Y * n.Z;
            t.M20 = -2 * n.Z * n.X; t.M21 = -2 * n.Z * n.Y; t.M22 = 1 - 2 * n.Z * n.Z;
            return FixPoint(t, mirrorPlane.Origin);
        }

        /// <summary>Projection onto the plane along its normal: p goes to p - ((p - origin)·n) n.</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            Vector3d n = plane.ZAxis;
            if (!n.Unitize()) return Identity;
            var t = Identity;
            t.M00 = 1 - n.X * n.X; t.M01 = -n.X * n.Y; t.M02 = -n.X * n.Z;
            t.M10 = -n.Y * n.X; t.M11 = 1 - n.Y * n.Y; t.M12 = -n.Y * n.Z;
            t.M20 = -n.Z * n.X; t.M21 = -n.Z * n.Y; t.M22 = 1 - n.Z * n.Z;
            return FixPoint(t, plane.Origin);
        }

        /// <summary>Maps plane0 onto plane1: a point with coordinates (u,v,w) in plane0 goes to (u,v,w) in plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            var a = new[] { plane0.XAxis, plane0.YAxis, plane0.ZAxis };
            var b = new[] { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var t = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    double v = 0;
                    for (int k = 0; k < 3; k++) v += Comp(b[k], i) * Comp(a[k], j);
                    t[i, j] = v;
                }
            Point3d moved = t * plane0.Origin;
            t.M03 = plane1.Origin.X - moved.X; t.M13 = plane1.Origin.Y - moved.Y; t.M23 = plane1.Origin.Z - moved.Z;
            return t;
        }

        private static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        // Sets the translation so that the linear part t keeps point p fixed.
        private static Transform FixPoint(Transform t, Point3d p)
        {
            Point3d q = t * p;
            t.M03 = p.X - q.X; t.M13 = p.Y - q.Y; t.M23 = p.Z - q.Z;
            return t;
        }

        public bool TryGetInverse(out Transform inverse)
        {
            // Gauss-Jordan elimination on [this | I].
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, 4 + i] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                int piv = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) { inverse = Identity; return false; }
                for (int j = 0; j < 8; j++) { double tmp = a[c, j]; a[c, j] = a[piv, j]; a[piv, j] = tmp; }
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    if (f != 0) for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            inverse = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = a[i, 4 + j];
            return true;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double v = 0;
                    for (int k = 0; k < 4; k++) v += a[i, k] * b[k, j];
                    r[i, j] = v;
                }
            return r;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        /// <summary>Vectors get the linear part only.</summary>
        public static Vector3d operator *(Transform m, Vector3d v) =>
            new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                         m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                         m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);

        public static bool operator ==(Transform a, Transform b)
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false;
            return true;
        }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M00.GetHashCode() ^ M11.GetHashCode() ^ M03.GetHashCode() ^ M13.GetHashCode() ^ M23.GetHashCode();
    }
}
