/*
 * Estimates one scallop height from tool diameter and stepover and reports it once for each valid
 * toolpath. The height is the circle sagitta for the ball/bull nose model and zero for the flat
 * floor. Preview bands are made by offsetting each path half a stepover to each side in its plane,
 * optionally lifted by a Z offset and tagged with metadata. The tool diameter comes from the
 * milling stream when the diameter input is unwired.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Estimates visible cusp height/preview coverage from toolpaths, tool diameter, and stepover.
    /// </summary>
    public class ScallopTexturePreviewComponent : GH_Component
    {
        public ScallopTexturePreviewComponent()
          : base("Scallop Texture Preview", "MillScallop",
              "Estimates visible scallop height and preview coverage bands from milling paths, tool diameter, and stepover.",
              "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "P", "Milling paths to evaluate for visible scallop texture.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream providing tool diameter.", GH_ParamAccess.item);
            p[1].Optional = true;
            p.AddNumberParameter("Tool Diameter", "D", "Fallback tool diameter.", GH_ParamAccess.item, 3.175);
            p.AddNumberParameter("Step Over", "SO", "Distance between adjacent passes.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Ball/Bull Nose", "Ball", "Use ball/bull nose scallop approximation. If false, reports zero ideal flat-floor scallop.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Preview Z Offset", "Z", "Z offset applied to preview bands.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Coverage Bands", "B", "Offset preview bands showing approximate path coverage/spacing.", GH_ParamAccess.list);
            p.AddNumberParameter("Scallop Heights", "H", "Estimated scallop height per valid path.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable scallop estimate summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> toolpaths = new List<Curve>();
            GH_GCodeSettings stream = null;
            double toolDiameter = 3.175;
            double stepOver = 1.0;
            bool ballNose = true;
            double zOffset = 0.0;

            if (!DA.GetDataList(0, toolpaths)) return;
            DA.GetData(1, ref stream);
            DA.GetData(2, ref toolDiameter);
            DA.GetData(3, ref stepOver);
            DA.GetData(4, ref ballNose);
            DA.GetData(5, ref zOffset);

            // The stream diameter is used only when the diameter input has no wire and the stream
            // carries a positive tool diameter.
            if (Params.Input[2].SourceCount == 0 && stream?.Value is MillingGCodeSettings settings && settings.Tool?.Diameter > 0)
            {
                toolDiameter = settings.Tool.Diameter;
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Both values are clamped to at least the tolerance, so the height estimate and the
            // offsets never get zero or negative sizes.
            toolDiameter = Math.Max(tol, toolDiameter);
            stepOver = Math.Max(tol, stepOver);
            // The height depends only on the tool and stepover, so it is computed once and shared
            // by all paths.
            double scallopHeight = EstimateScallopHeight(toolDiameter, stepOver, ballNose);
            List<Curve> bands = new List<Curve>();
            List<double> heights = new List<double>();
            int validPaths = 0;
            int offsetFailures = 0;
            double pathLength = 0;

            foreach (Curve path in toolpaths)
            {
                // Short or invalid paths are skipped without being counted as offset failures.
                if (path == null || !path.IsValid || path.GetLength() <= tol) continue;
                validPaths++;
                pathLength += path.GetLength();
                // A height is added for each valid path even if its offsets later fail, so the
                // heights list follows the valid paths, not the bands.
                heights.Add(scallopHeight);
                // A non-planar path is offset in world XY.
                if (!path.TryGetPlane(out Plane plane, tol)) plane = Plane.WorldXY;
                Curve[] plusOffsets = path.Offset(plane, stepOver * 0.5, tol, CurveOffsetCornerStyle.Round);
                Curve[] minusOffsets = path.Offset(plane, -stepOver * 0.5, tol, CurveOffsetCornerStyle.Round);
                // A failure is counted only when both sides fail. If one side succeeds, its bands
                // are still added.
                if ((plusOffsets == null || plusOffsets.Length == 0) && (minusOffsets == null || minusOffsets.Length == 0))
                {
                    offsetFailures++;
                    continue;
                }
                AddPreviewOffsets(plusOffsets, bands, zOffset, scallopHeight);
                AddPreviewOffsets(minusOffsets, bands, zOffset, scallopHeight);
            }

            DA.SetDataList(0, bands);
            DA.SetDataList(1, heights);
            // The covered area is simply total path length times stepover.
            DA.SetData(2,
                $"Input Paths: {toolpaths.Count}\n" +
                $"Valid Paths: {validPaths}\n" +
                $"Coverage Bands: {bands.Count}\n" +
                $"Offset Failures: {offsetFailures}\n" +
                $"Tool Diameter: {toolDiameter:0.###}\n" +
                $"Step Over: {stepOver:0.###}\n" +
                $"Scallop Model: {(ballNose ? "Ball/Bull nose" : "Ideal flat endmill floor")}\n" +
                $"Estimated Scallop Height: {scallopHeight:0.####}\n" +
                $"Total Path Length: {pathLength:0.###}\n" +
                $"Approximate Covered Area: {pathLength * stepOver:0.###}");

            if (validPaths == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Scallop Texture Preview found no valid paths.");
            }
        }

        /// <summary>
        /// Returns the sagitta r - sqrt(r² - x²), where x is half the stepover capped at the
        /// radius. Example: D = 3.175 gives r = 1.5875. With a stepover of 1, x = 0.5, and the
        /// height is 1.5875 - sqrt(2.5202 - 0.25) ≈ 0.0808. A stepover at or above the diameter
        /// gives the full radius.
        /// </summary>
        private static double EstimateScallopHeight(double toolDiameter, double stepOver, bool ballNose)
        {
            if (!ballNose) return 0.0;
            double radius = toolDiameter * 0.5;
            double x = Math.Min(radius, stepOver * 0.5);
            return radius - Math.Sqrt(Math.Max(0.0, radius * radius - x * x));
        }

        /// <summary>
        /// Copies each valid offset into the band list, so the offset arrays are not changed. A
        /// null array adds nothing.
        /// </summary>
        private static void AddPreviewOffsets(Curve[] offsets, List<Curve> bands, double zOffset, double scallopHeight)
        {
            if (offsets == null) return;
            foreach (Curve offset in offsets)
            {
                if (offset == null || !offset.IsValid) continue;
                Curve geometry = offset.DuplicateCurve();
                // The translation is skipped when the offset is effectively zero.
                if (Math.Abs(zOffset) > 1e-9)
                {
                    geometry.Transform(Transform.Translation(0.0, 0.0, zOffset));
                }
                // Each metadata write is wrapped on its own, and a failure leaves the band without
                // that key but still adds it.
                try { geometry.UserDictionary.Set("MillingMarkType", "ScallopPreview"); } catch { }
                try { geometry.UserDictionary.Set("ScallopHeight", scallopHeight); } catch { }
                bands.Add(geometry);
            }
        }

        public override Guid ComponentGuid => new Guid("6E7FA297-272A-409F-8B24-EC82A41185BA");

        protected override Bitmap Icon => IconLoader.Load("MagnifyingGlass.png");
    }
}
