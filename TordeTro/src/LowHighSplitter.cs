/*
 * Grasshopper component that cuts a brep along draft-angle contours, so regions steeper or
 * shallower than a threshold relative to a pull direction become separate pieces. Draft curves
 * come from RhinoCommon's Silhouette.ComputeDraftCurve at both the positive and the negative
 * threshold angle and are combined. Those curves split the brep and are also output on their own.
 * If no curves are found or the split yields nothing, the original brep is returned whole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    public class LowHighSplitter : GH_Component
    {
        public LowHighSplitter()
            : base("Low High Splitter", "L/H Splitter", "Splits brep into low and high draft angle segments", "TordeTro", "Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "Br", "Brep for toolpath generation", GH_ParamAccess.item);
            // Entered in degrees and converted to radians in SolveInstance.
            pManager.AddNumberParameter("Angle Threshold", "A.Th", "Threshold Angle that determines milling strategy differentiation, default 45 degrees", GH_ParamAccess.item, 45.0);
            // Defaults to world Z; the vector is unitized before use, so its length does not
            // matter.
            pManager.AddVectorParameter("Pull Direction", "P", "Direction the mold/tool pulls from (typically Z)", GH_ParamAccess.item, Vector3d.ZAxis);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Split Breps", "SB", "Breps split by draft angle contours", GH_ParamAccess.list);
            pManager.AddCurveParameter("Draft Angle Curves", "DAC", "Draft angle silhouette curves", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep inputBrep = null;
            double draftAngleThreshold = 0;
            Vector3d pullDirection = Vector3d.Unset;

            if (!DA.GetData(0, ref inputBrep)) return;
            if (!DA.GetData(1, ref draftAngleThreshold)) return;
            if (!DA.GetData(2, ref pullDirection)) return;

            // Unitize changes the vector in place, so every later call receives the unit-length
            // direction.
            pullDirection.Unitize();
            double draftAngleRadians = RhinoMath.ToRadians(draftAngleThreshold);

            // The split builds its own contour curves from these same inputs; the curve output
            // below comes from a separate call with identical arguments.
            var splitBreps = SplitBrepByDraftAngle(inputBrep, draftAngleRadians, pullDirection);
            var draftCurves = ComputeDraftContour(inputBrep, draftAngleRadians, pullDirection);

            DA.SetDataList(0, splitBreps);
            DA.SetDataList(1, draftCurves);
        }

        private string ClassifyBrepFaceUsingNormal(BrepFace face, double draftAngleThreshold, Vector3d pullDirection)
        {
            var u = face.Domain(0);
            var v = face.Domain(1);

            double uMid = (u.Min + u.Max) * 0.5;
            double vMid = (v.Min + v.Max) * 0.5;

            Vector3d faceNormal = face.NormalAt(uMid, vMid);
            faceNormal.Unitize();

            double angleToPullDirection = Vector3d.VectorAngle(faceNormal, pullDirection);

            if (angleToPullDirection < draftAngleThreshold || angleToPullDirection > (Math.PI - draftAngleThreshold))
                return "High";
            else
                return "Low";
        }

        private List<Brep> SplitBrepByDraftAngle(Brep brep, double draftAngleRadians, Vector3d pullDirection)
        {
            var resultBreps = new List<Brep>();

            // Contours from both signs of the angle are used together as cutting curves.
            Curve[] draftContourCurves = ComputeDraftContour(brep, draftAngleRadians, pullDirection);

            // Falls back to 0.001 when no Rhino document is open.
            double tolerance = RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.001;

            if (draftContourCurves != null && draftContourCurves.Length > 0)
            {
                // Split cuts the brep with all the curves at once and returns the resulting
                // pieces.
                Brep[] splitResults = brep.Split(draftContourCurves, tolerance);
                if (splitResults != null && splitResults.Length > 0)
                {
                    resultBreps.AddRange(splitResults);
                }
                else
                {
                    // A failed split keeps the input brep, so the returned list always has at
                    // least one entry.
                    resultBreps.Add(brep);
                }
            }
            else
            {
                resultBreps.Add(brep);
            }

            return resultBreps;
        }

        /// <summary>
        /// Computes draft contours for a pull direction and threshold angle,
        /// combining the curves found at the positive and the negative angle.
        /// </summary>
        private Curve[] ComputeDraftContour(Brep brep, double draftAngleRadians, Vector3d pullDirection)
        {
            // Converted back to degrees because ComputeSilhouettes expects degrees and converts
            // them to radians itself. Example: 45 degrees arrives as about 0.785 radians, goes out
            // as 45 and -45, and each becomes plus or minus 0.785 again.
            double draftAngleDegrees = RhinoMath.ToDegrees(draftAngleRadians);

            Silhouette[] topSilhouettes = ComputeSilhouettes(brep, draftAngleDegrees, pullDirection);
            // The negative angle yields a second set of contours; the curve list holds the
            // positive-angle curves first, then the negative ones.
            Silhouette[] bottomSilhouettes = ComputeSilhouettes(brep, -draftAngleDegrees, pullDirection);

            List<Curve> curves = new List<Curve>();
            curves.AddRange(ExtractCurvesFromSilhouettes(topSilhouettes));
            curves.AddRange(ExtractCurvesFromSilhouettes(bottomSilhouettes));

            return curves.ToArray();
        }

        private Silhouette[] ComputeSilhouettes(Brep inputBrep, double angleThreshold, Vector3d pullDirection)
        {
            double angleThresholdRadians = RhinoMath.ToRadians(angleThreshold);

            double tolerance = RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.001;

            // The angle tolerance falls back to two degrees when no document is open.
            double angleTolerance = RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAngleToleranceRadians
                : RhinoMath.ToRadians(2.0);

            // Passes a default cancellation token, so the computation cannot be cancelled.
            Silhouette[] silhouettes = Silhouette.ComputeDraftCurve(
                inputBrep,
                angleThresholdRadians,
                pullDirection,
                tolerance,
                angleTolerance,
                default(CancellationToken));

            return silhouettes;
        }

        private List<Curve> ExtractCurvesFromSilhouettes(Silhouette[] silhouettes)
        {
            List<Curve> curveList = new List<Curve>();

            foreach (Silhouette silhouette in silhouettes)
            {
                // Skips null entries and silhouettes without a curve, so the returned list holds
                // only real curves.
                if (silhouette?.Curve != null)
                {
                    curveList.Add(silhouette.Curve);
                }
            }

            return curveList;
        }

        /// <summary>
        /// Saved definitions locate this component by this value, so it must stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b60c515e-789d-44b1-99ae-59241b280897");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Embedded resource name; the getter returns null if the resource is missing.
                string resourceName = "TordeTro.Properties.LowHighSplitter.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }

                return null;
            }
        }
    }
}
