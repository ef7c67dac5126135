// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: the document's views and hidden-line drawings (nothing is drawn).
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>A viewport: a camera frame whose Z axis points from the target towards the camera.</summary>
    public class RhinoViewport
    {
        internal RhinoViewport(string name, Plane frame) { Name = name; CameraFrame = frame; }
        public string Name { get; }
        /// <summary>X and Y span the screen; Z points back at the viewer.</summary>
        public Plane CameraFrame { get; }
        public Vector3d CameraDirection => -CameraFrame.ZAxis;
        public bool IsParallelProjection => true;
    }

    public class RhinoView
    {
        internal RhinoView(RhinoViewport viewport) { ActiveViewport = viewport; }
        public RhinoViewport ActiveViewport { get; }
        public string MainViewportName => ActiveViewport.Name;
    }

    /// <summary>The standard parallel views: Top (looking down Z), Front (looking along +Y), Right (looking along -X).</summary>
    public class ViewTable
    {
        private readonly List<RhinoView> _views = new List<RhinoView>
        {
            new RhinoView(new RhinoViewport("Top", Plane.WorldXY)),
            new RhinoView(new RhinoViewport("Front", new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis))),
            new RhinoView(new RhinoViewport("Right", new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis))),
        };

        public RhinoView Find(string mainViewportName, bool compareCase) =>
            _views.Find(v => string.Equals(v.MainViewportName, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => includeStandardViews ? _views.ToArray() : new RhinoView[0];
    }
}

namespace Rhino.Geometry
{
    using System.Linq;
    using Clipper2Lib;
    using Rhino.Display;

    public class HiddenLineDrawingParameters
    {
        internal readonly List<GeometryBase> Geometry = new List<GeometryBase>();
        internal RhinoViewport Viewport;
        public double AbsoluteTolerance { get; set; } = 0.001;
        public bool Flatten { get; set; }
        public bool IncludeHiddenCurves { get; set; }
        public bool IncludeTangentEdges { get; set; }
        public bool IncludeTangentSeams { get; set; }
        public bool SetViewport(RhinoViewport viewport) { Viewport = viewport; return viewport != null; }
        public bool AddGeometry(GeometryBase geometry, object tag) { if (geometry == null) return false; Geometry.Add(geometry); return true; }
        public bool AddGeometry(GeometryBase geometry, Transform xform, object tag) { if (geometry == null) return false; var g = geometry.Duplicate(); g.Transform(xform); Geometry.Add(g); return true; }
    }

    public class HiddenLineDrawingSegment
    {
        internal HiddenLineDrawingSegment(Curve curve) { CurveGeometry = curve; }
        public Curve CurveGeometry { get; }
    }

    /// <summary>
    /// The drawing is the outline of each object seen along the view: the union (Clipper2) of its mesh triangles projected
    /// onto the view plane. Flattened curves lie in the view plane through the world origin; otherwise at the object's nearest depth.
    /// </summary>
    public class HiddenLineDrawing
    {
        private readonly List<HiddenLineDrawingSegment> _segments = new List<HiddenLineDrawingSegment>();
        public IEnumerable<HiddenLineDrawingSegment> Segments => _segments;

        public static HiddenLineDrawing Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
        {
            if (parameters?.Viewport == null) return null;
            Plane frame = parameters.Viewport.CameraFrame;
            frame.Origin = Point3d.Origin;
            var drawing = new HiddenLineDrawing();
            foreach (var g in parameters.Geometry)
            {
                Mesh mesh = g is Brep b ? b.Shape : g as Mesh ?? (g as Surface)?.ToBrep()?.Shape;
                if (mesh == null) continue;
                var paths = new PathsD();
                double depth = double.MinValue;
                foreach (var t in MeshGeo.Triangles(mesh))
                {
                    var path = new PathD();
                    foreach (int i in new[] { t.A, t.B, t.C })
                    {
                        Point3d p = MeshGeo.P(mesh, i);
                        frame.ClosestParameter(p, out double x, out double y);
                        depth = Math.Max(depth, frame.DistanceTo(p));
                        path.Add(new PointD(x, y));
                    }
                    if (Math.Abs(Clipper.Area(path)) < 1e-12) continue;
                    if (Clipper.Area(path) < 0) path.Reverse();
                    paths.Add(path);
                }
                double z = parameters.Flatten ? 0 : depth;
                foreach (var loop in Clipper.Union(paths, new PathsD(), FillRule.NonZero, 6))
                {
                    var pts = loop.Select(q => frame.PointAt(q.x, q.y, z)).ToList();
                    pts = MeshGeo.Simplify(pts, parameters.AbsoluteTolerance);
                    if (pts.Count < 3) continue;
                    pts.Add(pts[0]);
                    drawing._segments.Add(new HiddenLineDrawingSegment(new PolylineCurve(pts)));
                }
            }
            return drawing;
        }

        /// <summary>The outlines are already whole loops; nothing to rejoin.</summary>
        public void RejoinCompatibleVisible() { }
    }
}
