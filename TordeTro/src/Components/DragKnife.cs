/*
 * Reads curves and drag knife settings from Grasshopper inputs and rejects negative blade offsets
 * or angle tolerances. It passes them, with the active document's absolute tolerance, to
 * DragKnifeToolpathBuilder.Build. It then writes the builder's toolpaths, cut paths, swivel arcs
 * and start points to the outputs, together with a text summary. Optional inputs that are unset or
 * degenerate reach the builder as null rather than as sentinel values.
 */
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace TordeTro.Components
{
    public class DragKnife : GH_Component
    {
        public DragKnife()
          : base("Drag Knife Toolpath", "DragPath", "Build plane-aware drag knife blade-center toolpaths, seam-adjust closed loops by a preferred start direction, and preview the cut path separately from the knife-center path.", "TordeTro", "Drag Knife")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Input Curves", "C", "Curves to generate drag knife toolpaths for.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Blade Offset", "Bl", "Distance from the blade tip to the knife pivot center.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Tolerance", "T", "Minimum corner angle in degrees before a swivel arc is inserted.", GH_ParamAccess.item, 10.0);
            pManager.AddPlaneParameter("Plane", "P", "Optional working plane. If empty, each curve plane is used when available.", GH_ParamAccess.item);
            // Optional flags are set by registration index, so index 3 is the Plane input;
            // inserting or reordering AddXParameter calls shifts these indices and must be
            // mirrored here and in the GetData calls below.
            pManager[3].Optional = true;
            pManager.AddVectorParameter("Start Direction", "SD", "Optional preferred start direction for closed curves. The seam is rotated toward the segment that best matches this vector.", GH_ParamAccess.item);
            pManager[4].Optional = true;
            pManager.AddNumberParameter("Overcut", "O", "Extra cut distance beyond the nominal end of the path. On closed curves this extends past the seam along the first segment.", GH_ParamAccess.item, 0.0);
            pManager[5].Optional = true;
            pManager.AddNumberParameter("Polyline Tolerance", "PT", "Polyline chord tolerance used to approximate non-polyline input. Values <= 0 fall back to the Rhino document tolerance.", GH_ParamAccess.item, 0.0);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Continuous blade-center toolpaths for the drag knife.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Cut Paths", "CP", "The seam-adjusted and overcut tip-path preview used to generate the blade-center path.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Swivel Arcs", "SA", "Swivel arcs inserted at corners where the turn exceeds the angle tolerance.", GH_ParamAccess.list);
            pManager.AddPointParameter("Start Points", "SP", "Blade-center start point for each generated toolpath.", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Readable summary of the drag knife build.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputCurves = new List<Curve>();
            double bladeOffset = 0.0;
            double angleTolerance = 10.0;
            Plane plane = Plane.Unset;
            Vector3d startDirection = Vector3d.Zero;
            double overcut = 0.0;
            double polylineTolerance = 0.0;

            // Curves, blade offset and angle tolerance are required; if any of them cannot be
            // read, the solve ends with no outputs set. Angle tolerance has a registered default
            // of 10, so it only fails on bad data, not when unconnected.
            if (!DA.GetDataList(0, inputCurves)) return;
            if (!DA.GetData(1, ref bladeOffset)) return;
            if (!DA.GetData(2, ref angleTolerance)) return;
            // Results of these optional reads are ignored, so an absent plane stays Plane.Unset
            // and absent overcut or polyline tolerance stay 0.0.
            DA.GetData(3, ref plane);
            // The return value is kept because the Zero default cannot tell "not supplied" apart
            // from a supplied zero vector.
            bool hasStartDirection = DA.GetData(4, ref startDirection);
            DA.GetData(5, ref overcut);
            DA.GetData(6, ref polylineTolerance);

            // Zero is accepted here; only negative offsets are rejected.
            if (bladeOffset < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Blade Offset must be zero or greater.");
                return;
            }

            if (angleTolerance < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Angle Tolerance must be zero or greater.");
                return;
            }

            if (inputCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No input curves supplied.");
                return;
            }

            // Falls back to 0.01 when no Rhino document is active.
            double docTolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var result = DragKnifeToolpathBuilder.Build(
                inputCurves,
                bladeOffset,
                angleTolerance,
                plane.IsValid ? plane : (Plane?)null,
                hasStartDirection && startDirection.IsValid && startDirection.Length > Rhino.RhinoMath.ZeroTolerance ? startDirection : (Vector3d?)null,
                Math.Max(0.0, overcut),
                polylineTolerance,
                docTolerance);

            // If the builder produced nothing usable, the component warns and leaves all outputs
            // empty.
            if (result.ValidCurveCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid drag knife toolpaths were generated.");
                return;
            }

            // This is a warning only; results are still output.
            if (result.FallbackPlaneCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{result.FallbackPlaneCount} curve(s) did not provide a stable plane, so World XY was used for swivel construction.");
            }

            DA.SetDataList(0, result.Toolpaths);
            DA.SetDataList(1, result.CutPaths);
            DA.SetDataList(2, result.SwivelArcs);
            DA.SetDataList(3, result.StartPoints);
            DA.SetData(4, BuildSummary(result, bladeOffset, angleTolerance, overcut, polylineTolerance, hasStartDirection));
        }

        /// <summary>
        /// Builds one line per value and formats numbers with at most three decimals, so 1.23456
        /// prints as "1.235". A polyline tolerance of zero or less prints as "(doc tolerance)",
        /// matching the fallback described on that input.
        /// </summary>
        private static string BuildSummary(DragKnifeToolpathBuilder.BuildResult result, double bladeOffset, double angleTolerance, double overcut, double polylineTolerance, bool hasStartDirection)
        {
            return $"Input Curves: {result.InputCurveCount}\n" +
                   $"Generated Toolpaths: {result.ValidCurveCount}\n" +
                   $"Swivel Arcs: {result.SwivelArcs.Count}\n" +
                   $"Closed Curves: {result.ClosedCurveCount}\n" +
                   $"Seam Shifts: {result.SeamShiftCount}\n" +
                   $"Blade Offset: {bladeOffset:0.###}\n" +
                   $"Angle Tolerance: {angleTolerance:0.###} deg\n" +
                   $"Overcut: {overcut:0.###}\n" +
                   $"Polyline Tolerance: {(polylineTolerance > 0.0 ? polylineTolerance.ToString("0.###") : "(doc tolerance)")}\n" +
                   $"Preferred Start Direction: {(hasStartDirection ? "Enabled" : "Not used")}";
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Loads the icon from an embedded resource by its full manifest name; if that name
                // does not match a compiled resource, the getter returns null.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.DragKnife.png";
                using (var stream = asm.GetManifestResourceStream(resourceName))
                    if (stream != null) return new System.Drawing.Bitmap(stream);
                return null;
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3f9a7a60-fcf9-4cd9-9bea-75044ca24270");
    }
}
