/*
 * Turns a list of curves into tangential knife toolpaths, blade-heading preview rays, start angles
 * and start points, plus a text summary. SolveInstance reads the six inputs and turns the optional
 * ones into nulls or clamped values. It then hands everything, with the document tolerance, to
 * TangentialKnifeToolpathBuilder.Build in one call. The returned result supplies both the four
 * geometry outputs and the counts that BuildSummary formats. Warnings are raised for empty input,
 * for an empty result and for curves whose plane fell back to World XY.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class TangentialKnife : GH_Component
    {
        public TangentialKnife()
            : base("Tangential Knife Toolpath",
                   "TangentialPath",
                   "Prepare seam-aware tangential knife cut paths and preview blade headings for a rotary-axis knife head.",
                   "TordeTro",
                   "Drag Knife")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Input Curves", "C", "Curves to prepare for tangential knife cutting.", GH_ParamAccess.list);
            // Parameters are indexed in registration order, so pManager[1] below is this Plane
            // input; reordering these calls changes every index used here and in SolveInstance.
            pManager.AddPlaneParameter("Plane", "P", "Optional working plane. If empty, each curve plane is used when available.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddVectorParameter("Start Direction", "SD", "Optional preferred start direction for closed curves.", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Overcut", "O", "Extra cut distance beyond the nominal end of the path. On closed curves this extends past the seam along the first segment.", GH_ParamAccess.item, 0.0);
            pManager[3].Optional = true;
            pManager.AddNumberParameter("Polyline Tolerance", "PT", "Polyline chord tolerance used to approximate non-polyline input. Values <= 0 fall back to the Rhino document tolerance.", GH_ParamAccess.item, 0.0);
            pManager[4].Optional = true;
            // Defaults to 5 model units when the input is left empty.
            pManager.AddNumberParameter("Heading Ray Length", "HR", "Preview length for blade heading rays. Set 0 to disable the preview rays.", GH_ParamAccess.item, 5.0);
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Prepared tangential knife cut paths to feed into Generate GCode.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Heading Rays", "HR", "Preview rays showing blade heading along each path segment.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Start Angles", "A0", "Starting blade angle in degrees for each toolpath.", GH_ParamAccess.list);
            pManager.AddPointParameter("Start Points", "SP", "Start point for each tangential knife toolpath.", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Readable summary of the tangential knife build.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            Plane plane = Plane.Unset;
            Vector3d preferredStartDirection = Vector3d.Zero;
            double overcut = 0.0;
            double polylineTolerance = 0.0;
            // These defaults stay in effect for any optional input that GetData leaves unset.
            double headingRayLength = 5.0;

            // GetDataList returns false when the curve input has no data, and the component then
            // ends without a message or outputs.
            if (!DA.GetDataList(0, curves))
                return;

            DA.GetData(1, ref plane);
            // The return value records whether a direction was actually supplied, because the
            // Vector3d.Zero default is not enough to tell.
            bool hasStartDirection = DA.GetData(2, ref preferredStartDirection);
            DA.GetData(3, ref overcut);
            DA.GetData(4, ref polylineTolerance);
            DA.GetData(5, ref headingRayLength);

            // A connected but empty list reaches this branch instead of the one above.
            if (curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No input curves supplied.");
                return;
            }

            // Falls back to 0.01 when there is no active Rhino document.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Plane.Unset is invalid, so an unconnected plane goes in as null. The start direction
            // is passed only when supplied, valid and longer than RhinoMath.ZeroTolerance. Overcut
            // is clamped at zero, so -2 becomes 0.
            var result = TangentialKnifeToolpathBuilder.Build(
                curves,
                plane.IsValid ? plane : (Plane?)null,
                hasStartDirection && preferredStartDirection.IsValid && preferredStartDirection.Length > RhinoMath.ZeroTolerance ? preferredStartDirection : (Vector3d?)null,
                Math.Max(0.0, overcut),
                polylineTolerance,
                headingRayLength,
                tolerance);

            // When no curve yields a toolpath, the outputs are left unset and only the warning is
            // shown.
            if (result.ValidCurveCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid tangential knife toolpaths were generated.");
                return;
            }

            // This warning is added on top of normal output, since the toolpaths are still
            // produced.
            if (result.FallbackPlaneCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{result.FallbackPlaneCount} curve(s) did not provide a stable plane, so World XY was used for blade-heading preview.");

            DA.SetDataList(0, result.Toolpaths);
            DA.SetDataList(1, result.HeadingRays);
            DA.SetDataList(2, result.StartAnglesDegrees);
            DA.SetDataList(3, result.StartPoints);
            // The summary receives the overcut as it was entered, not the clamped value that went
            // to the builder.
            DA.SetData(4, BuildSummary(result, overcut, polylineTolerance, headingRayLength, hasStartDirection));
        }

        /// <summary>
        /// Builds one newline-separated line per value, with numbers formatted to at most three
        /// decimals, so 0.12345 shows as 0.123. A polyline tolerance of zero or less is shown as
        /// "(doc tolerance)".
        /// </summary>
        private static string BuildSummary(
            TangentialKnifeToolpathBuilder.BuildResult result,
            double overcut,
            double polylineTolerance,
            double headingRayLength,
            bool hasStartDirection)
        {
            return
                $"Input Curves: {result.InputCurveCount}\n" +
                $"Generated Toolpaths: {result.ValidCurveCount}\n" +
                $"Heading Rays: {result.HeadingRays.Count}\n" +
                $"Closed Curves: {result.ClosedCurveCount}\n" +
                $"Seam Shifts: {result.SeamShiftCount}\n" +
                $"Overcut: {overcut:0.###}\n" +
                $"Polyline Tolerance: {(polylineTolerance > 0.0 ? polylineTolerance.ToString("0.###") : "(doc tolerance)")}\n" +
                $"Heading Ray Length: {headingRayLength:0.###}\n" +
                $"Preferred Start Direction: {(hasStartDirection ? "Enabled" : "Not used")}";
        }

        /// <summary>
        /// Grasshopper uses this identifier to match the component in saved definitions, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C6E5026C-B26A-4A85-BE7E-4FB25B1A1E32");

        protected override System.Drawing.Bitmap Icon => null;
    }
}
