// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: surfaces and Breps backed by triangle meshes.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract partial class Surface : GeometryBase
    {
    }

    /// <summary>A profile curve revolved about an axis line through an angle interval (radians).</summary>
    public partial class RevSurface : Surface
    {
        private Curve _profile;
        private Line _axis;
        private Interval _angle;

        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution) =>
            Create(revoluteCurve, axisOfRevolution, 0, 2 * Math.PI);

        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            if (revoluteCurve == null || !axisOfRevolution.IsValid || !(endAngleRadians > startAngleRadians)) return null;
            return new RevSurface { _profile = revoluteCurve.DuplicateCurve(), _axis = axisOfRevolution, _angle = new Interval(startAngleRadians, endAngleRadians) };
        }

        internal override void DeepenCopy() => _profile = _profile.DuplicateCurve();

        public override bool Transform(Transform xform)
        {
            _profile.Transform(xform);
            _axis.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => ToMesh(false, false).GetBoundingBox(accurate);

        /// <summary>
        /// Meshes the revolution: every profile sample point is swept in equal angle steps (chord deviation of
        /// about 0.005 units, 16 to 360 steps per turn). Points on the axis become a single vertex. Caps (only for a
        /// full turn) close a profile end that is off the axis with a disc.
        /// </summary>
        internal Mesh ToMesh(bool capStart, bool capEnd)
        {
            var mesh = new Mesh();
            Point3d[] prof = _profile.P;
            Vector3d dir = _axis.UnitTangent;
            double rmax = 0;
            foreach (var p in prof) rmax = Math.Max(rmax, _axis.DistanceTo(p, false));
            double span = _angle.Length;
            bool full = Math.Abs(span - 2 * Math.PI) < 1e-9;
            double step = rmax > 0.005 ? 2 * Math.Acos(1 - 0.005 / rmax) : Math.PI / 8;
            int n = Math.Max(16, Math.Min(360, (int)Math.Ceiling(span / step)));
            int columns = full ? n : n + 1;

            var rows = new List<int[]>();
            foreach (var p in prof)
            {
                Point3d c = _axis.ClosestPoint(p, false);
                Vector3d rv = p - c;
                var row = new int[columns];
                if (rv.Length < 1e-9)
                {
                    int v = mesh.Vertices.Add(c);
                    for (int j = 0; j < columns; j++) row[j] = v;
                }
                else
                {
                    Vector3d perp = Vector3d.CrossProduct(dir, rv);
                    for (int j = 0; j < columns; j++)
                    {
                        double a = _angle.T0 + span * j / n;
                        row[j] = mesh.Vertices.Add(c + rv * Math.Cos(a) + perp * Math.Sin(a));
                    }
                }
                rows.Add(row);
            }

            for (int i = 0; i + 1 < rows.Count; i++)
                for (int j = 0; j < n; j++)
                {
                    int j1 = full ? (j + 1) % n : j + 1;
                    int a = rows[i][j], b = rows[i][j1], c = rows[i + 1][j1], d = rows[i + 1][j];
                    AddTriangle(mesh, a, b, c);
                    AddTriangle(mesh, a, c, d);
                }

            if (full && prof.Length > 0)
            {
                if (capStart) Cap(mesh, rows[0], prof[0], true);
                if (capEnd) Cap(mesh, rows[rows.Count - 1], prof[prof.Length - 1], false);
            }
            return mesh;
        }

        private void Cap(Mesh mesh, int[] ring, Point3d profilePoint, bool reversed)
        {
            if (_axis.DistanceTo(profilePoint, false) < 1e-9) return;
            int center = mesh.Vertices.Add(_axis.ClosestPoint(profilePoint, false));
            for (int j = 0; j < ring.Length; j++)
            {
                int a = ring[j], b = ring[(j + 1) % ring.Length];
                if (reversed) AddTriangle(mesh, center, b, a); else AddTriangle(mesh, center, a, b);
            }
        }

        private static void AddTriangle(Mesh mesh, int a, int b, int c)
        {
            if (a == b || b == c || a == c) return;
            mesh.Faces.AddFace(a, b, c);
        }
    }

    /// <summary>How finely a Brep is meshed; the stand-in's Breps are meshes already, so nothing is read.</summary>
    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public double Tolerance { get; set; }
        public double MinimumTolerance { get; set; }
        public double GridAngle { get; set; }
    }

    /// <summary>A boundary representation, held here as a triangle mesh of its surface.</summary>
    public partial class Brep : GeometryBase
    {
        internal Mesh Shape = new Mesh();

        internal Brep(Mesh shape) { Shape = shape; }

        public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd) =>
            surface == null ? null : new Brep(surface.ToMesh(capStart, capEnd));

        /// <summary>The six sides of an axis-aligned box, each as two triangles facing outward.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            var mesh = new Mesh();
            for (int i = 0; i < 8; i++)
                mesh.Vertices.Add((i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z);
            foreach (var q in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
            {
                mesh.Faces.AddFace(q[0], q[1], q[2]);
                mesh.Faces.AddFace(q[0], q[2], q[3]);
            }
            return new Brep(mesh);
        }

        public Brep DuplicateBrep() => (Brep)Duplicate();

        internal override void DeepenCopy() { Shape = Shape.DuplicateMesh(); _cache = null; }

        public override bool Transform(Transform xform) { _cache = null; return Shape.Transform(xform); }
        public override BoundingBox GetBoundingBox(bool accurate) => Shape.GetBoundingBox(accurate);
        public override bool IsValid => Shape.Faces.Count > 0;

        /// <summary>True when the backing mesh is closed.</summary>
        public bool IsSolid => Shape.IsClosed;
    }
}
