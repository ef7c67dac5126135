/*
 * Turns a closed boundary curve into milling toolpath curves. SolveInstance offsets the curve by
 * half the tool diameter according to the offset option, through OffsetCurveLocal, which takes its
 * corner style from a menu setting. It then copies the result to one or more Z levels measured
 * from the start height of the first path curve. Cut mode and offset style live in fields that are
 * changed from the context menu. Each change records an undo step and recomputes the solution, and
 * Write and Read carry both settings in saved files. Cut mode decides whether the passes descend
 * below the reference height or start above it and end at it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace TordeTro.Components
{
    public class SilhouetteMilling : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// FromInput places passes below the reference height, while ToInput places them above it,
        /// ending at it. The integer values of the members are what Write stores.
        /// </summary>
        public enum CutMode
        {
            FromInput,
            ToInput
        }

        /// <summary>
        /// Selects the corner style that OffsetCurveLocal passes to Curve.Offset.
        /// </summary>
        public enum OffsetStyle
        {
            Sharp,
            Round
        }

        /// <summary>
        /// Both fields persist through Write and Read. They change only through SetCutMode and
        /// SetOffsetStyle, which also trigger a new solution.
        /// </summary>
        private CutMode m_cutMode = CutMode.FromInput;
        private OffsetStyle m_offsetStyle = OffsetStyle.Sharp;

        public SilhouetteMilling()
          : base("Silhouette Milling", "SilMilling",
              "Generates toolpath curves for silhouette milling operations with selectable tool offset options (Inside, Centered, Outside) and optional stepdown for multiple passes.",
              "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Boundary Curve", "C", "Closed boundary curve for milling silhouette", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the milling tool", GH_ParamAccess.item, 6.0);
            pManager.AddIntegerParameter("Offset Option", "O", "Tool offset option: 0 = Inside, 1 = Centered, 2 = Outside", GH_ParamAccess.item, 1);
            // The default tolerance is the active document's model tolerance, or 0.001 when no
            // document is open, and it is evaluated when the inputs are registered.
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for offsetting operation", GH_ParamAccess.item, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            pManager.AddNumberParameter("Cut Depth", "CD", "Total depth of the cut (positive value, in same units as the model). If 0, no vertical pass is generated.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Stepdown", "SD", "Vertical distance of each pass. If 0, then a full depth cut is performed in one pass.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpath Curves", "TPC", "Resulting toolpath curves for silhouette milling", GH_ParamAccess.list);
        }

        /// <summary>
        /// Offsets the curve in the given plane with the selected corner style. For a closed curve
        /// the offset pieces are joined into as few curves as possible, falling back to the raw
        /// pieces when the join returns nothing. A failed offset returns an empty list rather than
        /// null, and the caller treats that as an error.
        /// </summary>
        private List<Curve> OffsetCurveLocal(Curve curve, Plane plane, double distance, double tolerance)
        {
            CurveOffsetCornerStyle cornerStyle;
            switch (m_offsetStyle)
            {
                case OffsetStyle.Round:
                    cornerStyle = CurveOffsetCornerStyle.Round;
                    break;
                case OffsetStyle.Sharp:
                default:
                    cornerStyle = CurveOffsetCornerStyle.Sharp;
                    break;
            }

            Curve[] offsetResults = curve.Offset(plane, distance, tolerance, cornerStyle);
            if (offsetResults == null || offsetResults.Length == 0)
                return new List<Curve>();

            // Joining happens only for closed inputs; the offset pieces of an open curve are
            // returned as they are.
            if (curve.IsClosed)
            {
                Curve[] unions = Curve.JoinCurves(offsetResults, tolerance);
                if (unions != null && unions.Length > 0)
                {
                    return unions.ToList();
                }
            }

            return offsetResults.ToList();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            double toolDiameter = 0.0;
            int offsetOption = 1; // 0: Inside, 1: Centered, 2: Outside
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double cutDepth = 0.0;
            double stepdown = 0.0;
            double offsetDist = 0.0;

            // The curve, diameter and option are required, and the solution ends without output
            // when any is missing; the other three inputs keep their defaults.
            if (!DA.GetData(0, ref inputCurve)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref offsetOption)) return;
            DA.GetData(3, ref tol);
            DA.GetData(4, ref cutDepth);
            DA.GetData(5, ref stepdown);

            if (inputCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary curve is null.");
                return;
            }

            // An open curve only triggers a warning and still gets offset and passes. The
            // orientation flip below, however, applies only to closed curves.
            if (!inputCurve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Boundary curve is not closed. Silhouette milling requires a closed curve.");
            }

            List<Curve> pathCurves = new List<Curve>();
            switch (offsetOption)
            {
                case 0: // Inside
                    offsetDist = -toolDiameter / 2.0;
                    break;
                case 1: // Centered (no offset)
                    offsetDist = 0.0;
                    break;
                case 2: // Outside
                    offsetDist = toolDiameter / 2.0;
                    break;
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid offset option. Using Centered (no offset) by default.");
                    offsetDist = 0.0;
                    break;
            }

            // The threshold here is the document's model tolerance rather than the T input, so the
            // choice between copying and offsetting can use a different tolerance from the one
            // passed to the offset. Centered, with a distance of 0, always copies.
            if (Math.Abs(offsetDist) < RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
            {
                pathCurves.Add(inputCurve.DuplicateCurve());
            }
            else
            {
                Plane offsetPlane;
                // A curve that is not planar falls back to World XY for both the offset and the
                // orientation test.
                if (!inputCurve.TryGetPlane(out offsetPlane))
                {
                    offsetPlane = Plane.WorldXY;
                }
                // Inside and Outside are meant for a counter-clockwise boundary; a clockwise one
                // offsets to the other side, so the sign is flipped for it.
                if (inputCurve.IsClosed && inputCurve.ClosedCurveOrientation(offsetPlane.ZAxis) == CurveOrientation.Clockwise)
                    offsetDist = -offsetDist;
                var offsetCurves = OffsetCurveLocal(inputCurve, offsetPlane, offsetDist, tol);
                if (offsetCurves == null || offsetCurves.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Offset operation failed. Check the input curve and offset parameters.");
                    return;
                }
                pathCurves.AddRange(offsetCurves);
            }

            List<Curve> finalToolpath = new List<Curve>();
            if (cutDepth > 0)
            {
                // Every pass is measured from the start height of the first path curve. Each copy
                // is then moved by the difference to its own start, so that its start point lands
                // exactly on the pass height.
                double translationZ = pathCurves[0].PointAtStart.Z;
                if (m_cutMode == CutMode.FromInput)
                {
                    if (stepdown <= 0)
                    {
                        // A single FromInput pass sits cutDepth below the reference; a reference
                        // of 10 with a depth of 5 gives Z 5.
                        double desiredZ = translationZ - cutDepth;
                        foreach (var crv in pathCurves)
                        {
                            var dup = crv.DuplicateCurve();
                            Transform xf = Transform.Translation(0, 0, desiredZ - crv.PointAtStart.Z);
                            dup.Transform(xf);
                            finalToolpath.Add(dup);
                        }
                    }
                    else
                    {
                        // With a reference of 0, a depth of 5 and a stepdown of 2 there are three
                        // passes, at -2, -4 and -5; Math.Min clamps the last one to the full
                        // depth.
                        int steps = (int)Math.Ceiling(cutDepth / stepdown);
                        for (int step = 1; step <= steps; step++)
                        {
                            double z = translationZ - Math.Min(step * stepdown, cutDepth);
                            foreach (var crv in pathCurves)
                            {
                                var dup = crv.DuplicateCurve();
                                Transform xf = Transform.Translation(0, 0, z - crv.PointAtStart.Z);
                                dup.Transform(xf);
                                finalToolpath.Add(dup);
                            }
                        }
                    }
                }
                else if (m_cutMode == CutMode.ToInput)
                {
                    if (stepdown <= 0)
                    {
                        // ToInput with no stepdown cuts the full depth in one pass, which ends at
                        // the reference level, as the stepped passes do.
                        double desiredZ = translationZ;
                        foreach (var crv in pathCurves)
                        {
                            var dup = crv.DuplicateCurve();
                            Transform xf = Transform.Translation(0, 0, desiredZ - crv.PointAtStart.Z);
                            dup.Transform(xf);
                            finalToolpath.Add(dup);
                        }
                    }
                    else
                    {
                        int steps = (int)Math.Ceiling(cutDepth / stepdown);
                        for (int step = 1; step <= steps; step++)
                        {
                            // Passes start cutDepth above the reference and descend. With a
                            // reference of 0, a depth of 5 and a stepdown of 2 they fall at 3, 1
                            // and -1, and the clamp raises the last to 0 so that it sits on the
                            // reference.
                            double z = translationZ + cutDepth - step * stepdown;
                            if (z < translationZ)
                                z = translationZ;
                            foreach (var crv in pathCurves)
                            {
                                var dup = crv.DuplicateCurve();
                                Transform xf = Transform.Translation(0, 0, z - crv.PointAtStart.Z);
                                dup.Transform(xf);
                                finalToolpath.Add(dup);
                            }
                        }
                    }
                }
            }
            else
            {
                // A depth of zero or less outputs the path curves at their own height.
                finalToolpath.AddRange(pathCurves);
            }

            DA.SetDataList(0, finalToolpath);
        }

        /// <summary>
        /// Adds two submenus. The last argument checks the entry that matches the current setting,
        /// and each click goes through the setters below.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(WinForms.ToolStripDropDown menu)
        {
            var cutModeMenu = Menu_AppendItem(menu, "Cut Mode");
                Menu_AppendItem(cutModeMenu.DropDown, "From Input Crv", (s, e) => SetCutMode(CutMode.FromInput), true, m_cutMode == CutMode.FromInput);
                Menu_AppendItem(cutModeMenu.DropDown, "To Input Crv", (s, e) => SetCutMode(CutMode.ToInput), true, m_cutMode == CutMode.ToInput);

            var offsetTypeMenu = Menu_AppendItem(menu, "Offset Type");
                Menu_AppendItem(offsetTypeMenu.DropDown, "Sharp", (s, e) => SetOffsetStyle(OffsetStyle.Sharp), true, m_offsetStyle == OffsetStyle.Sharp);
                Menu_AppendItem(offsetTypeMenu.DropDown, "Round", (s, e) => SetOffsetStyle(OffsetStyle.Round), true, m_offsetStyle == OffsetStyle.Round);
        }

        private void SetCutMode(CutMode mode)
        {
            // Recording the undo event before the assignment lets Grasshopper restore the previous
            // mode. ExpireSolution(true) then reruns SolveInstance with the new mode.
            RecordUndoEvent("Change Cut Mode");
            m_cutMode = mode;
            ExpireSolution(true);
        }

        private void SetOffsetStyle(OffsetStyle style)
        {
            // As with the cut mode, the undo step is recorded before the field changes so that
            // undo brings back the previous corner style.
            RecordUndoEvent("Change Offset Style");
            m_offsetStyle = style;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Both enums are stored as integers under these keys, so Read must use the same keys.
            writer.SetInt32("CutMode", (int)m_cutMode);
            writer.SetInt32("OffsetStyle", (int)m_offsetStyle);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The stored integers are cast back to the enums, and then the base class reads the
            // component's common data.
            m_cutMode = (CutMode)reader.GetInt32("CutMode");
            m_offsetStyle = (OffsetStyle)reader.GetInt32("OffsetStyle");
            return base.Read(reader);
        }

        public override Guid ComponentGuid
        {
            // Fixed identifier by which saved definitions find this component, so it must not
            // change.
            get { return new Guid("E7B9C1F2-1234-4567-89AB-1234567890AB"); }
        }

        protected override Drawing.Bitmap Icon => null; // No icon provided.
    }
}
