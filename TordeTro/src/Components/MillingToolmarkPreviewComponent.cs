/*
 * Builds a rough mesh preview of the groove a tool would leave along each toolpath curve.
 * SolveInstance takes the tool diameter from an optional milling stream or from the fallback
 * input, clamps the inputs and samples each curve into a polyline. BuildMarkMesh then lays a flat
 * strip one tool width wide over every segment. When the depth is positive it adds two sloped
 * faces down to a line below the path, forming a V-shaped trough. The outputs are the per-path
 * meshes, an approximate area for each path, one appended mesh and a text summary. The segment
 * total is carried across all paths through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TordeTro.Helpers;
using Grasshopper.Kernel;
using TordeTro.Tools;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class MillingToolmarkPreviewComponent : GH_Component
    {
        public MillingToolmarkPreviewComponent()
            : base("Milling Toolmark Preview", "MillMarks", "Builds lightweight swept tool-footprint meshes to preview visible milling marks from curve toolpaths.", "TordeTro", "Milling") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "Milling toolpaths to preview.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream providing tool diameter.", GH_ParamAccess.item);
            // The stream is optional, so the diameter can come from the D input alone.
            p[1].Optional = true;
            p.AddNumberParameter("Tool Diameter", "D", "Fallback tool diameter.", GH_ParamAccess.item, 3.175);
            p.AddNumberParameter("Mark Depth", "Z", "Visual mark depth below the toolpath plane.", GH_ParamAccess.item, 0.15);
            p.AddNumberParameter("Sample Step", "Step", "Maximum sampled segment length.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Width Scale", "W", "Scale applied to tool diameter for visual mark width.", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddMeshParameter("Mark Meshes", "M", "One approximate swept footprint mesh per path.", GH_ParamAccess.list);
            p.AddMeshParameter("Combined Marks", "C", "Combined approximate toolmark preview mesh.", GH_ParamAccess.item);
            p.AddNumberParameter("Mark Areas", "A", "Approximate swept mark area per path.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable toolmark preview summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            GH_GCodeSettings streamGoo = null;
            double toolDiameter = 3.175;
            double markDepth = 0.15;
            double sampleStep = 1.0;
            double widthScale = 1.0;

            // Without toolpaths the component returns before setting any output.
            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref streamGoo);
            DA.GetData(2, ref toolDiameter);
            DA.GetData(3, ref markDepth);
            DA.GetData(4, ref sampleStep);
            DA.GetData(5, ref widthScale);

            // The stream is read only when input index 2, Tool Diameter, has no wired source.
            // Otherwise the stream is null and the diameter from that input is used as given.
            MillingGCodeSettings stream = Params.Input[2].SourceCount > 0
                ? null as MillingGCodeSettings
                : streamGoo?.Value as MillingGCodeSettings;

            // A stream tool replaces the fallback only when its diameter is positive.
            if (stream != null && stream.Tool != null && stream.Tool.Diameter > 0)
                toolDiameter = stream.Tool.Diameter;

            // Floors keep every width and step positive, so meshes never collapse and sampling
            // cannot run endlessly fine. For example, the defaults give a visual width of 3.175 ×
            // 1 = 3.175.
            toolDiameter = Math.Max(0.001, toolDiameter);
            markDepth = Math.Max(0.0, markDepth);
            sampleStep = Math.Max(0.01, sampleStep);
            widthScale = Math.Max(0.001, widthScale);
            double width = toolDiameter * widthScale;
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            var meshes = new List<Mesh>();
            var areas = new List<double>();
            var combined = new Mesh();
            int validPaths = 0;
            int segmentCount = 0;
            double totalLength = 0.0;

            foreach (var path in paths)
            {
                // Null, invalid or near-zero-length curves are skipped silently and do not appear
                // in any per-path list.
                if (path == null || !path.IsValid || path.GetLength() <= tol) continue;
                PolylineCurve pl = path.ToPolyline(tol, RhinoMath.ToRadians(2.0), 0.0, sampleStep);
                if (!pl.TryGetPolyline(out Polyline polyline) || polyline.Count < 2) continue;

                double length = path.GetLength();
                // segmentCount grows only for segments that produced faces, so it matches what is
                // drawn.
                Mesh mesh = BuildMarkMesh(polyline, width, markDepth, ref segmentCount);
                // A path whose segments are all vertical or degenerate has no XY direction and
                // gets no faces. It is then left out of every output.
                if (mesh.Faces.Count == 0) continue;

                validPaths++;
                totalLength += length;
                // Uses the 3D curve length times the width. A path of length 100 at width 3.175
                // gives 317.5; on sloped paths this is larger than the plan footprint.
                areas.Add(length * width);
                // Normals are computed for each mesh before appending; the combined mesh gets its
                // own normals after the loop.
                mesh.Normals.ComputeNormals();
                mesh.Compact();
                meshes.Add(mesh);
                combined.Append(mesh);
            }

            // An empty combined mesh is still output but skips normal computation.
            if (combined.Faces.Count > 0)
            {
                combined.Normals.ComputeNormals();
                combined.Compact();
            }

            DA.SetDataList(0, meshes);
            DA.SetData(1, combined);
            DA.SetDataList(2, areas);
            DA.SetData(3,
                $"Input Paths: {paths.Count}\n" +
                $"Previewed Paths: {validPaths}\n" +
                $"Preview Segments: {segmentCount}\n" +
                $"Tool Diameter: {toolDiameter:0.###}\n" +
                $"Visual Width: {width:0.###}\n" +
                $"Mark Depth: {markDepth:0.###}\n" +
                $"Total Path Length: {totalLength:0.###}\n" +
                $"Approximate Swept Area: {totalLength * width:0.###}");

            if (validPaths == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No valid milling toolpaths were available for toolmark preview.");
        }

        /// <summary>
        /// Builds one mesh from independent six-vertex blocks, one per polyline segment. Segments
        /// share no vertices, so strips can overlap or gap at corners. Adds to segmentCount only
        /// for segments that received faces.
        /// </summary>
        private static Mesh BuildMarkMesh(Polyline polyline, double width, double depth, ref int segmentCount)
        {
            var mesh = new Mesh();
            double half = width * 0.5;

            for (int i = 1; i < polyline.Count; i++)
            {
                Point3d a = polyline[i - 1];
                Point3d b = polyline[i];
                Vector3d dir = b - a;
                // Flattening keeps the strip width measured in plan. A purely vertical segment
                // flattens to zero length and is skipped.
                dir.Z = 0.0;
                if (!dir.Unitize()) continue;

                // Crossing Z with the direction gives the horizontal perpendicular to its left.
                // For example, a direction of +X gives +Y, so the strip edges sit half a width on
                // each side.
                Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
                if (!normal.Unitize()) normal = Vector3d.XAxis;
                Vector3d side = normal * half;

                // Base index of this segment's block: 0 and 1 are the start edges, 2 and 3 the end
                // edges, 4 and 5 the floor points.
                int idx = mesh.Vertices.Count;
                Point3d a0 = a - side;
                Point3d a1 = a + side;
                Point3d b1 = b + side;
                Point3d b0 = b - side;
                // Floor points lie directly under the centerline, so the side faces slope inward
                // to form a V.
                Point3d a0Floor = new Point3d(a.X, a.Y, a.Z - depth);
                Point3d b0Floor = new Point3d(b.X, b.Y, b.Z - depth);

                mesh.Vertices.Add(a0);
                mesh.Vertices.Add(a1);
                mesh.Vertices.Add(b1);
                mesh.Vertices.Add(b0);
                mesh.Vertices.Add(a0Floor);
                mesh.Vertices.Add(b0Floor);

                // Top face spanning the full width at path height.
                mesh.Faces.AddFace(idx, idx + 1, idx + 2, idx + 3);
                // The tiny threshold avoids adding flat, zero-height side faces when the depth is
                // 0.
                if (depth > 0.000000001)
                {
                    // Each side face runs from one strip edge down to the floor line.
                    mesh.Faces.AddFace(idx, idx + 4, idx + 5, idx + 3);
                    mesh.Faces.AddFace(idx + 1, idx + 2, idx + 5, idx + 4);
                }

                segmentCount++;
            }

            return mesh;
        }

        public override Guid ComponentGuid => new Guid("E6797F32-1901-4FC3-A6B1-6A88EED05620");
        protected override Bitmap Icon => IconLoader.Load("RadialToolpath.png");
    }
}
