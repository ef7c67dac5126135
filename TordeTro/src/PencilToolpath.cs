/*
 * Grasshopper milling component that builds pencil-style passes around a central curve. It offsets
 * the curve in world XY by repeated stepover distances on one or both sides, adds the centerline
 * or an initial tool-radius offset, and projects every result onto a surface along Z.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Output curves come from the offset generator first and are then projected, so every toolpath
    /// lies on the input surface.
    /// </summary>
    public class PencilToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public PencilToolpath()
            : base("Pencil Toolpath", "PencilTp", "Generates toolpaths based on a central curve for detailed machining in tight spaces.", "TordeTro", "Milling") { }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddSurfaceParameter("Surface", "S", "Surface for toolpath generation", GH_ParamAccess.item);
            pManager.AddCurveParameter("Central Curve", "C", "Central 'pencil line' curve for toolpath generation", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the tool", GH_ParamAccess.item);
            pManager.AddNumberParameter("Step Over", "SO", "Stepover as a fraction of the tool diameter", GH_ParamAccess.item, 0.8);
            pManager.AddNumberParameter("Clearing Offset", "CO", "Distance to clear from the central curve", GH_ParamAccess.item, 10);
            pManager.AddIntegerParameter("Offset Direction", "OD", "0 for negative, 1 for positive, 2 for both directions. Single direction offsets include an initial tool radius offset", GH_ParamAccess.item, 2); // 0 for negative, 1 for positive, 2 for both
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths from the central curve", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Surface surface = null;
            Curve centralCurve = null;
            double toolDiameter = 0;
            double stepOver = 0; // 0.1 to 1
            double clearingOffset = 0;
            int offsetDirection = 2; // Default to both directions

            // All six inputs are required to be present. The last three only have defaults when
            // left unconnected.
            if (!DA.GetData(0, ref surface)) return;
            if (!DA.GetData(1, ref centralCurve)) return;
            if (!DA.GetData(2, ref toolDiameter)) return;
            if (!DA.GetData(3, ref stepOver)) return;
            if (!DA.GetData(4, ref clearingOffset)) return;
            if (!DA.GetData(5, ref offsetDirection)) return;

            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than zero.");
                return;
            }

            // Limits stepover to 10–100% of the tool diameter. This also keeps the step distance
            // positive, which the pass count divides by.
            if (stepOver < 0.1 || stepOver > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step over must be between 0.1 and 1.0");
                return;
            }

            List<Curve> toolpaths = GenerateToolpathsFromCentralCurve(centralCurve, toolDiameter, stepOver, clearingOffset, offsetDirection);

            // Projection works on a Brep, so the surface is converted before the curves are
            // projected along world Z.
            Brep baseBrep = surface.ToBrep();

            // Project toolpaths onto surface
            var projectedToolpaths = ToolpathUtils.ProjectCurvesOntoBrep(toolpaths, baseBrep, Vector3d.ZAxis);

            DA.SetDataList(0, projectedToolpaths);
        }

        /// <summary>
        /// Returns the curves ordered pass by pass, moving outward with the negative side before
        /// the positive, followed by the centerline or the initial offset. An offsetDirection
        /// outside 0–2 matches no branch and yields an empty list. A zero or negative clearing
        /// offset gives no passes.
        /// </summary>
        private List<Curve> GenerateToolpathsFromCentralCurve(Curve centralCurve, double toolDiameter, double stepOver, double clearingOffset, int offsetDirection)
        {
            List<Curve> toolpaths = new List<Curve>();

            double stepDistance = toolDiameter * stepOver;
            // Example: offset 10 with a 4 mm step gives 3 passes; the loop runs pass 1 to 3, so
            // the outermost pass is at least the clearing offset.
            int passes = (int)Math.Ceiling(clearingOffset / stepDistance);

            // Calculate initial offset based on tool geometry only
            double toolOffsetMargin = (offsetDirection == 0 || offsetDirection == 1) // Single direction
                ? toolDiameter / 2.0  // Initial tool clearance
                : 0.0;                // Both directions: start at centerline

            // Generate all offset distances
            // Pass 0 (the centerline, or the tool-radius offset in single-direction mode) is added
            // once below, so the loop starts at pass 1.
            for (int pass = 1; pass <= passes; pass++)
            {
                // Example for a single side: a 6 mm tool with stepover 0.5 gives a 3 mm step and a
                // 3 mm margin. A clearing offset of 10 gives 4 passes, at 6, 9, 12 and 15 mm, with
                // the 3 mm initial offset added afterwards.
                double pathOffset = toolOffsetMargin + (pass * stepDistance);

                // Negative offset
                if (offsetDirection == 0 || offsetDirection == 2)
                {
                    // Offsets are taken in world XY using the active document's absolute tolerance
                    // and sharp corners. One offset can return several curves, and a null result
                    // adds nothing.
                    Curve[] negCurves = centralCurve.Offset(
                        Plane.WorldXY,
                        -pathOffset,
                        RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                        CurveOffsetCornerStyle.Sharp
                    );
                    if (negCurves != null) toolpaths.AddRange(negCurves);
                }

                // Positive offset
                if (offsetDirection == 1 || offsetDirection == 2)
                {
                    Curve[] posCurves = centralCurve.Offset(
                        Plane.WorldXY,
                        pathOffset,
                        RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                        CurveOffsetCornerStyle.Sharp
                    );
                    if (posCurves != null) toolpaths.AddRange(posCurves);
                }
            }

            // Add centerline explicitly for both-direction mode
            if (offsetDirection == 2)
            {
                // The centerline is added as a duplicate, so the input curve itself is never
                // placed in the output.
                toolpaths.Add(centralCurve.DuplicateCurve());
            }

            // Single-direction mode: add the initial tool-radius offset
            if (offsetDirection == 0 || offsetDirection == 1)
            {
                // The sign follows the chosen side: +r for direction 1 and −r for direction 0.
                Curve[] initialOffset = centralCurve.Offset(
                    Plane.WorldXY,
                    ((offsetDirection == 1) ? 1 : -1) * toolDiameter / 2.0,
                    RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                    CurveOffsetCornerStyle.Sharp
                );
                if (initialOffset != null) toolpaths.AddRange(initialOffset);
            }

            // Offsetting can fail for some distances, so the list may hold fewer curves than the
            // pass count suggests.
            return toolpaths;
        }


        protected override Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Pencil.png";

                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null; // fallback if icon not found
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("df6935bb-456b-43aa-aba5-96b06246cd1e"); }
        }
    }
}
