/*
 * Turns FDM toolpath curves into lightweight bead meshes for preview, with per-path sizes and a
 * text summary. SolveInstance works out bead width, height and flow in layers: values stored on
 * each curve override the optional stream settings, which override the default inputs. Each curve
 * is sampled into a polyline, and BuildBeadMesh adds one rectangular box per polyline segment.
 * Results are collected per path and also appended into one combined mesh. A segment counter
 * passed by ref into BuildBeadMesh gives the summary its total box count across all paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMBeadPreview : GH_Component
    {
        public FDMBeadPreview()
          : base("FDM Bead Preview", "FDMBeads", "Builds lightweight deposited-bead preview meshes from FDM paths and their width, height, and flow metadata.", "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "FDM paths to preview.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream", "Optional FDM stream providing default line width, layer height, and flow.", GH_ParamAccess.item);
            // Marking the stream optional lets the component solve from the default width and
            // height alone.
            p[1].Optional = true;
            p.AddNumberParameter("Default Width", "W", "Fallback bead width when no stream or LineWidth metadata is available.", GH_ParamAccess.item, 0.45);
            p.AddNumberParameter("Default Height", "H", "Fallback bead height when no stream or LayerHeight metadata is available.", GH_ParamAccess.item, 0.20);
            p.AddNumberParameter("Sample Step", "Step", "Maximum preview segment length.", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Bead Meshes", "M", "One lightweight preview mesh per valid path.", GH_ParamAccess.list);
            p.AddMeshParameter("Combined Preview", "C", "Combined bead preview mesh.", GH_ParamAccess.item);
            p.AddNumberParameter("Effective Widths", "W", "Effective bead width per valid path.", GH_ParamAccess.list);
            p.AddNumberParameter("Effective Heights", "H", "Effective bead height per valid path.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable bead preview summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            GH_GCodeSettings settingsGoo = null;
            double defaultWidth = 0.45;
            double defaultHeight = 0.20;
            double sampleStep = 1.0;

            // Without a toolpath list the component stops here and sets no outputs.
            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref settingsGoo);
            DA.GetData(2, ref defaultWidth);
            DA.GetData(3, ref defaultHeight);
            DA.GetData(4, ref sampleStep);

            var settings = settingsGoo?.Value as PrintingGCodeSettings;
            // When a stream is connected, its width and height replace the inputs entirely. The
            // 0.001 floor stops zero or negative sizes from reaching the mesh, and the summary
            // reports these resolved values.
            defaultWidth = Math.Max(0.001, settings?.EffectiveLineWidth() ?? defaultWidth);
            defaultHeight = Math.Max(0.001, settings?.LayerHeight ?? defaultHeight);
            // The 0.01 floor bounds how many polyline points a very small step can create.
            sampleStep = Math.Max(0.01, sampleStep);
            double streamFlow = Math.Max(0.001, settings?.FlowMultiplier ?? 1.0);
            // Falls back to 0.01 when no Rhino document is active.
            double sampleTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            var meshes = new List<Mesh>();
            var widths = new List<double>();
            var heights = new List<double>();
            var combined = new Mesh();
            int segmentCount = 0;
            double volume = 0.0;

            foreach (var path in paths)
            {
                if (path == null || !path.IsValid)
                    continue;

                double width = Math.Max(0.001, ReadUserDouble(path, "LineWidth") ?? defaultWidth);
                double height = Math.Max(0.001, ReadUserDouble(path, "LayerHeight") ?? defaultHeight);
                // The per-path FlowScale multiplies the stream flow. For example, FlowScale 1.1
                // with stream flow 0.95 gives 1.045, so a 0.45 width becomes an effective 0.47025.
                double flow = Math.Max(0.001, ReadUserDouble(path, "FlowScale") ?? 1.0) * streamFlow;
                double effectiveWidth = width * flow;

                // Passing sampleStep as the maximum edge length keeps each segment, and so each
                // preview box, no longer than the step. The 2 degree angle tolerance adds points
                // on curves.
                var polyline = path.ToPolyline(sampleTolerance, RhinoMath.ToRadians(2.0), 0.0, sampleStep);
                // Curves that cannot be read as a polyline, or that collapse to a single point,
                // are skipped.
                if (!polyline.TryGetPolyline(out Polyline pline) || pline.Count < 2)
                    continue;

                var beadMesh = BuildBeadMesh(pline, effectiveWidth, height, ref segmentCount);
                // A polyline whose segments all have zero length yields no faces. Skipping it
                // keeps meshes, widths and heights index-aligned, one entry per previewed path.
                if (beadMesh.Faces.Count == 0)
                    continue;

                beadMesh.Normals.ComputeNormals();
                beadMesh.Compact();
                meshes.Add(beadMesh);
                combined.Append(beadMesh);
                widths.Add(effectiveWidth);
                heights.Add(height);
                // Volume uses the original curve length, not the polyline length. For example, a
                // 10 mm path at 0.47025 × 0.2 adds 0.9405.
                volume += path.GetLength() * effectiveWidth * height;
            }

            // Normals and compaction run only when at least one bead was appended.
            if (combined.Faces.Count > 0)
            {
                combined.Normals.ComputeNormals();
                combined.Compact();
            }

            DA.SetDataList(0, meshes);
            DA.SetData(1, combined);
            DA.SetDataList(2, widths);
            DA.SetDataList(3, heights);
            DA.SetData(4,
                $"Input Paths: {paths.Count}\n" +
                $"Previewed Paths: {meshes.Count}\n" +
                $"Preview Segments: {segmentCount}\n" +
                $"Default Width: {defaultWidth:0.###}\n" +
                $"Default Height: {defaultHeight:0.###}\n" +
                $"Estimated Deposited Volume: {volume:0.###}\n" +
                $"Preview Type: Lightweight rectangular bead approximation");
        }

        /// <summary>
        /// Each segment gets its own eight vertices and six quads, and no vertices are shared
        /// between neighbouring boxes. The box's bottom face lies on the path, and the box rises by
        /// height along world Z. Its sides are offset by half the width along a horizontal vector
        /// perpendicular to the segment.
        /// </summary>
        private static Mesh BuildBeadMesh(Polyline polyline, double width, double height, ref int segmentCount)
        {
            var mesh = new Mesh();
            double halfWidth = width * 0.5;

            for (int i = 1; i < polyline.Count; i++)
            {
                var a = polyline[i - 1];
                var b = polyline[i];
                var direction = b - a;
                // Unitize fails on zero-length segments, so repeated points produce no box.
                if (!direction.Unitize())
                    continue;

                var lateral = Vector3d.CrossProduct(Vector3d.ZAxis, direction);
                // A vertical segment is parallel to Z, so its cross product is zero; world X is
                // used as the width direction instead.
                if (!lateral.Unitize())
                    lateral = Vector3d.XAxis;

                var halfSide = lateral * halfWidth;
                var heightVec = Vector3d.ZAxis * height;

                // Vertices 0 to 3 form the cross-section at a, and 4 to 7 the same section at b.
                // Within each section the order is bottom-left, bottom-right, top-right, top-left.
                int basePoint = mesh.Vertices.Count;
                mesh.Vertices.Add(a - halfSide);
                mesh.Vertices.Add(a + halfSide);
                mesh.Vertices.Add(a + halfSide + heightVec);
                mesh.Vertices.Add(a - halfSide + heightVec);
                mesh.Vertices.Add(b - halfSide);
                mesh.Vertices.Add(b + halfSide);
                mesh.Vertices.Add(b + halfSide + heightVec);
                mesh.Vertices.Add(b - halfSide + heightVec);

                // These faces are the start cap, end cap, bottom, the side at +halfSide, the top,
                // and the side at -halfSide.
                mesh.Faces.AddFace(basePoint + 0, basePoint + 3, basePoint + 2, basePoint + 1);
                mesh.Faces.AddFace(basePoint + 4, basePoint + 5, basePoint + 6, basePoint + 7);
                mesh.Faces.AddFace(basePoint + 0, basePoint + 1, basePoint + 5, basePoint + 4);
                mesh.Faces.AddFace(basePoint + 1, basePoint + 2, basePoint + 6, basePoint + 5);
                mesh.Faces.AddFace(basePoint + 2, basePoint + 3, basePoint + 7, basePoint + 6);
                mesh.Faces.AddFace(basePoint + 3, basePoint + 0, basePoint + 4, basePoint + 7);
                segmentCount++;
            }

            return mesh;
        }

        /// <summary>
        /// Reads a double, float, int or parseable string from the curve's user dictionary. A
        /// missing key, any other type, or an exception returns null, so the caller uses its
        /// fallback. String parsing follows the current culture.
        /// </summary>
        private static double? ReadUserDouble(Curve curve, string key)
        {
            try
            {
                if (!curve.UserDictionary.ContainsKey(key))
                    return null;

                object value = curve.UserDictionary[key];
                if (value is double d) return d;
                if (value is float f) return f;
                if (value is int i) return i;
                if (value is string textValue && double.TryParse(textValue, out double parsed))
                    return parsed;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0D611B92-26F1-463A-A4E6-AFC41D18162A");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("FDMVolumetric.png");
    }
}
