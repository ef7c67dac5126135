using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Collections.Generic;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component that emits layered pocket-clearing rings at successive depths inside a
    /// boundary, plus a text summary of the run.
    /// </summary>
    public class Pocket : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public Pocket()
          : base("Pocket Clearing", "Pocket",
              "Generates pocket toolpaths for a given boundary curve with optional draft angle.",
              "TordeTro", "Milling")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Boundary Curve", "C", "The boundary curve for the pocket.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Stepdown", "S", "The distance to step down for each pass.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "D", "The diameter of the milling tool.", GH_ParamAccess.item);
            // Both this and Tool Diameter use the nickname "D"; inputs are read by index below, so
            // order here fixes what each index means.
            pManager.AddNumberParameter("Depth", "D", "The total depth of the pocket.", GH_ParamAccess.item);
            // Default 0 gives vertical walls; a positive angle widens the inset as the pass goes
            // deeper.
            pManager.AddNumberParameter("Draft Angle", "A", "The draft angle for the pocket walls (in degrees).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Stepover", "SO", "Stepover as a decimal value between 0 and 1", GH_ParamAccess.item, 0.8);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "T", "The generated pocket toolpaths.", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Readable pocket generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve boundary = null;
            double stepdown = 0;
            double toolDiameter = 0;
            double depth = 0;
            double draftAngle = 0.0;
            double stepover_factor = 0;

            // Any missing input stops the solve with no output; Draft Angle and Stepover still
            // count as present when left at their defaults.
            if (!DA.GetData(0, ref boundary) ||
                !DA.GetData(1, ref stepdown) ||
                !DA.GetData(2, ref toolDiameter) ||
                !DA.GetData(3, ref depth) ||
                !DA.GetData(4, ref draftAngle) ||
                !DA.GetData(5, ref stepover_factor))
            {
                return;
            }

            if (toolDiameter <= 0)
            {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than zero.");
                return;
            }

            // Guards the depth loop, since a zero or negative stepdown would never reach the
            // target depth.
            if (stepdown < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepdown must be greater than 0.1.");
                return;
            }

            if (depth <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Depth must be greater than zero.");
                return;
            }

            if (stepover_factor <= 0 || stepover_factor > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover must be greater than 0 and no more than 1.");
                return;
            }

            // Stepover is a fraction of the diameter, e.g. a 6 mm tool at factor 0.8 gives a 4.8
            // mm ring spacing.
            double stepover = toolDiameter * stepover_factor;
            double draftAngleRad = RhinoMath.ToRadians(draftAngle);

            List<Curve> toolpaths = new List<Curve>();

            // The negative offsets below go inward only on a counter-clockwise boundary; a
            // clockwise one would grow without end.
            if (boundary.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
            {
                boundary = boundary.DuplicateCurve();
                boundary.Reverse();
            }

            // Step down level by level until the full depth is reached
            double currentDepth = 0;
            int depthLevels = 0;
            int collapsedOffsets = 0;
            // Levels land at each stepdown multiple, and the last one is clamped to the exact
            // depth: depth 5 at stepdown 2 gives 2, 4, 5, so there are three levels.
            while (currentDepth < depth)
            {
                currentDepth += stepdown;
                if (currentDepth > depth)
                {
                    currentDepth = depth; // Ensure the final step reaches the exact depth
                }
                depthLevels++;

                // Calculate the offset for this level
                // Adjust the offset based on the current depth and draft angle
                double offsetDistance = toolDiameter / 2 + Math.Tan(draftAngleRad) * currentDepth;

                // Create tool paths for this level
                Curve currentCurve = boundary;
                // The negative distance goes inward, as the boundary is counter-clockwise.
                Curve[] offsetCurves = currentCurve.Offset(Plane.WorldXY, -offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Round);

                // No offset at all means the tool does not fit at this level; the level is counted
                // as collapsed but still counts in depthLevels.
                if (offsetCurves == null || offsetCurves.Length == 0)
                {
                    collapsedOffsets++;
                    continue;
                }

                // An offset can split into several loops; only the largest-area loop is followed,
                // so smaller islands get no passes.
                currentCurve = ChooseLargestCurve(offsetCurves);
                if (currentCurve == null)
                {
                    continue;
                }
                // Add the first toolpath of the level
                Curve firstToolpath = currentCurve.DuplicateCurve();
                // Offsets are taken in the world XY plane, so each ring is dropped to the level
                // depth only after the offset is made.
                firstToolpath.Translate(0, 0, -currentDepth); // Ensure the toolpath is at the correct depth
                toolpaths.Add(firstToolpath);

                double stepoverDistance = stepover;
                // Ends only when an offset fails or a ring falls below the area threshold; each
                // pass goes one stepover inward from the previous ring.
                while (true)
                {
                    // Offset the current curve inward by the step over distance
                    offsetCurves = currentCurve.Offset(Plane.WorldXY, -stepoverDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Round);
                    if (offsetCurves == null || offsetCurves.Length == 0)
                    {
                        break; // No more inward curves to create
                    }

                    currentCurve = ChooseLargestCurve(offsetCurves);
                    if (currentCurve == null)
                    {
                        break; // No inward curve with an area is left
                    }

                    // Check if the offset curve area is less than the area of the square defined by the tool diameter
                    double curveArea = AreaMassProperties.Compute(currentCurve).Area;
                    // Stops once the ring's enclosed area is smaller than a square of side tool
                    // diameter, e.g. under 36 for a 6 mm tool, and counts it as collapsed.
                    if (curveArea < toolDiameter * toolDiameter)
                    {
                        collapsedOffsets++;
                        break;
                    }

                    // Add the inward curve to the toolpaths
                    Curve curveAtDepth = currentCurve.DuplicateCurve();
                    curveAtDepth.Translate(0, 0, -currentDepth); // Ensure the toolpath is at the correct depth
                    toolpaths.Add(curveAtDepth);
                }
            }

            if (toolpaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Pocket generated no toolpaths. Check boundary size, tool diameter, and depth settings.");
            }

            DA.SetDataList(0, toolpaths);
            DA.SetData(
                1,
                BuildSummary(
                    toolpaths.Count,
                    depthLevels,
                    collapsedOffsets,
                    toolDiameter,
                    stepdown,
                    depth,
                    stepover_factor,
                    stepover,
                    draftAngle));
        }

        /// <summary>
        /// Lengths and angles are formatted to at most three decimals; the draft angle is shown in
        /// the degrees it was entered in.
        /// </summary>
        private static string BuildSummary(
            int toolpathCount,
            int depthLevels,
            int collapsedOffsets,
            double toolDiameter,
            double stepdown,
            double depth,
            double stepoverFactor,
            double stepover,
            double draftAngle)
        {
            return
                $"Toolpaths: {toolpathCount}\n" +
                $"Depth Levels: {depthLevels}\n" +
                $"Collapsed Offsets: {collapsedOffsets}\n" +
                $"Tool Diameter: {toolDiameter:0.###}\n" +
                $"Stepdown: {stepdown:0.###} / Depth {depth:0.###}\n" +
                $"Stepover: {stepover:0.###} ({stepoverFactor:0.###})\n" +
                $"Draft Angle: {draftAngle:0.###}";
        }

        /// <summary>
        /// Returns null when no curve has positive area, including open curves whose area
        /// computation yields nothing.
        /// </summary>
        Curve ChooseLargestCurve(Curve[] curves)
        {
            Curve largest = null;
            double maxArea = 0.0;
            foreach (Curve curve in curves)
            {
                // AreaMassProperties.Compute returns null for curves it cannot measure, such as
                // open ones; those count as no area and are skipped.
                double area = AreaMassProperties.Compute(curve)?.Area ?? 0.0;
                if (area > maxArea)
                {
                    maxArea = area;
                    largest = curve;
                }
            }
            return largest;
        }
        
        protected override Bitmap Icon
        {
            get
            {
                // Load the icon from the embedded resources
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The name must match the embedded resource's namespace path, or the component
                // shows no icon.
                string resourceName = "TordeTro.Properties.Pocket.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null; // Return null if the icon is not found
            }
        }

        /// <summary>
        /// Saved definitions find the component by this id, so it must never change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b87cc97e-bb80-45d0-a779-7cb7333d028b");
    }
}
