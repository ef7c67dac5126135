/*
 * Builds concentric milling toolpaths on the first face of a Brep by repeatedly offsetting a seed
 * curve. The seed is pulled back to the face's UV space and pushed up again to form the first
 * toolpath. Each step then pulls the latest curve back to UV, offsets it with Clipper2 in scaled
 * integer coordinates, and pushes the result onto the surface. If a pullback or pushup fails, that
 * step instead offsets the 3D curve in the world XY plane. Each new curve is trimmed against the
 * Brep's joined naked edges, while the next step continues from the untrimmed curve.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino;

using System.Windows.Forms;
using Clipper2Lib;
using System.Reflection;
using System.Drawing;

namespace TordeTro
{
    public class ConcentricSeedToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Selects the trim region. When true, each toolpath is intersected with the naked-edge
        /// loop offset by half the tool diameter; when false, with the naked-edge loop itself. The
        /// value is set only by the context menu, not by an input.
        /// </summary>
        private bool trimToInsetBoundary = true;


        public ConcentricSeedToolpath() : base("Concentric Seed Toolpath", "SeedOffset",
            "Generates concentric offset toolpaths by pulling curves to UV, offsetting, and pushing back to 3D",
            "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 4), so their order must match the
        /// GetData calls.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "Srf", "Surface to generate toolpaths on", GH_ParamAccess.item);
            pManager.AddCurveParameter("Seed Curve", "Seed", "Initial curve on the surface to offset", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "D", "Diameter of the milling tool", GH_ParamAccess.item);
            // The stepover is a fraction of the tool diameter, and it is not range-checked in this
            // component.
            pManager.AddNumberParameter("Step Over", "SO", "Step over value as a percentage of the tool diameter", GH_ParamAccess.item, 0.8);
            // Caps the offset loop; zero or a negative value leaves only the seed curve in the
            // output.
            pManager.AddIntegerParameter("Max Steps", "Max", "Maximum number of concentric toolpaths to generate", GH_ParamAccess.item, 30);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated offset toolpaths", GH_ParamAccess.list);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Declare input variables
            Brep surface = null;
            Curve seedCurve = null;
            double toolDiameter = 0;
            double stepOver = 0;
            int maxSteps = 30;

            // Retrieve input data
            if (!DA.GetData(0, ref surface) ||
                !DA.GetData(1, ref seedCurve) ||
                !DA.GetData(2, ref toolDiameter) ||
                !DA.GetData(3, ref stepOver) ||
                !DA.GetData(4, ref maxSteps))
            {
                // Step Over and Max Steps have defaults, so in practice a missing Surface, Seed
                // Curve or Tool Diameter is what raises this error.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to retrieve input data");
                return;
            }

            // Calculate offset distance based on tool diameter and step over
            double offsetDistance = toolDiameter * stepOver;


            // Only the first face is used for pullback and pushup, while naked edges for trimming
            // are taken from the whole Brep.
            BrepFace surfaceFace = surface.Faces[0];

            // Pull back seed curve to UV space
            Curve uvCurve = surfaceFace.Pullback(seedCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (uvCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to project seed curve onto surface.");
                return;
            }

            // Push seed curve back to 3D space
            Curve seed3DCurve = surfaceFace.UnderlyingSurface().Pushup(uvCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (seed3DCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to map projected seed curve back to surface.");
                return;
            }

            // Prepare list of generated toolpaths
            List<Curve> allToolpaths = new List<Curve>
            {
                seed3DCurve
            };

            // Despite the UV in its name, this variable holds a 3D curve that each step pulls back
            // again. Each step replaces it with that step's untrimmed curve, so trimming never
            // narrows later offsets.
            Curve uvInputCurve = seed3DCurve.DuplicateCurve();

            for (int step = 0; step < maxSteps; step++)
            {
                //get pulled back curve
                Curve uvCurveForClipper = surfaceFace.Pullback(uvInputCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                if (uvCurveForClipper == null)
                {

                    // fallback to tolerance-based offset on the surface
                    var fallbackCurves = uvInputCurve.Offset(Plane.WorldXY, offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Round);
                    if (fallbackCurves == null || fallbackCurves.Length == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Fallback offset also failed at step {step}");
                        break;
                    }


                    // fallback to tolerance-based offset on the surface
                    var current3DFallback = fallbackCurves[0];

                    Curve trimmedCurve = current3DFallback;

                    //tool offset

                    if (trimToInsetBoundary)
                    {
                        //single tool trim
                        Curve[] nakedEdges = surface.DuplicateNakedEdgeCurves(true, true);
                        Curve[] joinedEdges = Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (joinedEdges != null && joinedEdges.Length > 0)
                        {
                            // The negative distance picks the side of the half-tool offset
                            // relative to the loop's direction in the XY plane. Sharp corners keep
                            // the inset loop polygonal.
                            var insetEdge = joinedEdges[0].Offset(Plane.WorldXY, -toolDiameter / 2.0, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);

                            if (insetEdge != null && insetEdge.Length > 0)
                            {
                                // The intersection needs closed planar curves. If it yields
                                // nothing, the untrimmed offset is output instead; if it yields
                                // several regions, only the first is kept.
                                var splitResult = Curve.CreateBooleanIntersection(current3DFallback, insetEdge[0], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                                if (splitResult != null && splitResult.Length > 0)
                                    trimmedCurve = splitResult[0];
                            }
                        }
                    }

                    else
                    {
                        //original trim logic
                        Curve[] nakedEdges = surface.DuplicateNakedEdgeCurves(true, true);
                        Curve[] joinedEdges = Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (joinedEdges != null && joinedEdges.Length > 0)
                        {
                            var splitResult = Curve.CreateBooleanIntersection(current3DFallback, joinedEdges[0], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                            if (splitResult != null && splitResult.Length > 0)
                                trimmedCurve = splitResult[0];
                        }

                    }

        


                        // The trimmed curve is output, but the next step continues from the
                        // untrimmed fallback curve.
                        allToolpaths.Add(trimmedCurve);
                                    uvInputCurve = current3DFallback;

                    // Skips the Clipper path, which needs a valid UV curve.
                    continue;

                }
                

                // Convert to polyline if needed
                if (!uvCurveForClipper.TryGetPolyline(out var polyline))
                {
                    // A curve that is not already a polyline is sampled at 101 evenly spaced
                    // normalized parameters, 0, 0.01, ..., 1, including both ends. The spacing
                    // therefore follows the curve's parametrization, not its arc length.
                    int divisions = 100;
                    polyline = new Polyline();
                    for (int i = 0; i <= divisions; i++)
                    {
                        double t = uvCurveForClipper.Domain.ParameterAt(i / (double)divisions);
                        polyline.Add(uvCurveForClipper.PointAt(t));
                    }
                }

                // Scale polyline to integer coordinates for Clipper2
                double scale = 100000.0;

                PathD subject = new PathD();
                foreach (var pt in polyline)
                    subject.Add(new PointD(pt.X * scale, pt.Y * scale));

                // Create and execute offset using Clipper2
                ClipperOffset offsetter = new ClipperOffset(2.0, 0.0, false, false);

                Path64 subject64 = new Path64();
                foreach (PointD pt in subject)
                    subject64.Add(new Point64(Math.Round(pt.x), Math.Round(pt.y)));

                // Closure is read from the 3D curve. A closed curve is offset as a polygon, while
                // an open one gets round ends, so Clipper returns a closed outline surrounding it.
                offsetter.AddPath(subject64, JoinType.Miter, uvInputCurve.IsClosed ? EndType.Polygon : EndType.Round);

                Paths64 offsetPaths = new Paths64();
                // The positive delta is scaled the same way as the points, so it is measured in UV
                // parameter units; for example, 4.8 becomes 480000.
                offsetter.Execute(offsetDistance * scale, offsetPaths);

                // An empty offset ends the loop with a warning, and the curves already generated
                // are still output.
                if (offsetPaths.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Clipper offset failed at step {step}");
                    break;
                }

                // Convert resulting paths back into scaled points
                List<Point3d> ptsOffset = new List<Point3d>();
                // Only the first resulting path is used; if the offset splits into several loops,
                // the others are dropped.
                foreach (Point64 pt in offsetPaths[0])
                {
                    // Dividing by the scale restores UV coordinates. Z is 0 because the curve
                    // stays in parameter space until pushup.
                    ptsOffset.Add(new Point3d(pt.X / scale, pt.Y / scale, 0));
                }
                // Clipper paths are implicitly closed; repeating the first point keeps the loop closed.
                ptsOffset.Add(ptsOffset[0]);

                Curve uvOffsetCurve = new PolylineCurve(ptsOffset);

                // Project offset curve back onto 3D surface
                Curve offsetCurve = surfaceFace.UnderlyingSurface().Pushup(uvOffsetCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (offsetCurve == null)
                {
                    // fallback to tolerance-based offset on the surface
                    var fallbackCurves = uvInputCurve.Offset(Plane.WorldXY, offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Round);
                    if (fallbackCurves == null || fallbackCurves.Length == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Fallback offset also failed at step {step}");
                        break;
                    }


                    // fallback to tolerance-based offset on the surface
                    var current3DFallback = fallbackCurves[0];

                    Curve trimmedCurve = current3DFallback;

                    //tool offset

                    if (trimToInsetBoundary)
                    {
                        //single tool trim
                        Curve[] nakedEdges = surface.DuplicateNakedEdgeCurves(true, true);
                        Curve[] joinedEdges = Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (joinedEdges != null && joinedEdges.Length > 0)
                        {
                            var insetEdge = joinedEdges[0].Offset(Plane.WorldXY, -toolDiameter / 2.0, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);

                            if (insetEdge != null && insetEdge.Length > 0)
                            {
                                var splitResult = Curve.CreateBooleanIntersection(current3DFallback, insetEdge[0], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                                if (splitResult != null && splitResult.Length > 0)
                                    trimmedCurve = splitResult[0];
                            }
                        }
                    }

                    else
                    {
                        //original trim logic
                        Curve[] nakedEdges = surface.DuplicateNakedEdgeCurves(true, true);
                        Curve[] joinedEdges = Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                        if (joinedEdges != null && joinedEdges.Length > 0)
                        {
                            var splitResult = Curve.CreateBooleanIntersection(current3DFallback, joinedEdges[0], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                            if (splitResult != null && splitResult.Length > 0)
                                trimmedCurve = splitResult[0];
                        }

                    }

        


                        allToolpaths.Add(trimmedCurve);
                                    uvInputCurve = current3DFallback;

                    continue;


                }

                // Trim against the surface boundary
                Curve trimmedOffsetCurve = offsetCurve;

                // Applies the same trimming as the fallback branches to the pushed-up curve. The
                // naked edges are rebuilt from the unchanged Brep on every step.
                if (trimToInsetBoundary)
                {
                    Curve[] nakedEdges = surface.DuplicateNakedEdgeCurves(true, true);
                    Curve[] joinedEdges = Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                    if (joinedEdges != null && joinedEdges.Length > 0)
                    {
                        var insetEdge = joinedEdges[0].Offset(Plane.WorldXY, -toolDiameter / 2.0, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);

                        if (insetEdge != null && insetEdge.Length > 0)
                        {
                            var splitResult = Curve.CreateBooleanIntersection(offsetCurve, insetEdge[0], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                            if (splitResult != null && splitResult.Length > 0)
                                trimmedOffsetCurve = splitResult[0];
                        }
                    }
                }

                else
                {
                    //original trim logic
                    Curve[] nakedEdges = surface.DuplicateNakedEdgeCurves(true, true);
                    Curve[] joinedEdges = Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                    if (joinedEdges != null && joinedEdges.Length > 0)
                    {
                        var splitResult = Curve.CreateBooleanIntersection(offsetCurve, joinedEdges[0], RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                        if (splitResult != null && splitResult.Length > 0)
                            trimmedOffsetCurve = splitResult[0];
                    }

                }



                allToolpaths.Add(trimmedOffsetCurve);
                // The untrimmed curve seeds the next step, while the trimmed one was output.
                uvInputCurve = offsetCurve;

            }

            // Output only the generated toolpaths
            DA.SetDataList(0, allToolpaths);
        }

        /// <summary>
        /// Adds a checked menu item that shows the current trim mode. A click records an undo event
        /// before flipping the field, so the toggle can be undone, and then expires the solution so
        /// the toolpaths are recomputed.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            menu.Items.Add(new ToolStripSeparator());

            var trimToInsetBoundaryItem = new ToolStripMenuItem("Trim to Inset Boundary")
            {
                Checked = trimToInsetBoundary
            };

            trimToInsetBoundaryItem.Click += (sender, e) =>
            {
                RecordUndoEvent("Toggle Trim Method");
                trimToInsetBoundary = !trimToInsetBoundary;
                ExpireSolution(true);
            };

            menu.Items.Add(trimToInsetBoundaryItem);
        }


        /// <summary>
        /// Loads the embedded PNG as the component icon, returning null if the resource is not
        /// found.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                System.Reflection.Assembly _thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = _thisExe.GetManifestResourceStream("TordeTro.Properties.ConcentricSeed.png"))
                {
                    if (stream != null)
                        return new System.Drawing.Bitmap(stream);
                }
                return null;
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("fdaf7402-e8a4-4dbf-a97f-54de7eafb1c2"); }
        }
    }
}
