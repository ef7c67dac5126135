// TordeTro compute pipeline
// Stepped roughing toolpath generator
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component for layered roughing: it contours the Brep at each step-down level and
    /// repeatedly offsets each contour inward.
    /// </summary>
    public class SteppedRoughingComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public SteppedRoughingComponent()
            : base("Stepped Roughing Toolpath Generator", "SRTG",
                  "Generates toolpaths for milling away material step by step",
                  "TordeTro", "Milling")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            //Brep
            pManager.AddBrepParameter("Brep", "B", "Brep to mill away material from", GH_ParamAccess.item);

            //Tool Diameter
            pManager.AddNumberParameter("Tool Diameter", "D", "Diameter of the milling tool", GH_ParamAccess.item);

            //Stepover
            pManager.AddNumberParameter("Step Over", "SO", "Step over value as a percentage of the tool diameter", GH_ParamAccess.item);

            //Stepdown
            pManager.AddNumberParameter("Step Down", "SD", "Step down value for each pass", GH_ParamAccess.item);

            // Boolean input to proceed to the next step-down level
            pManager.AddBooleanParameter("Proceed", "P", "Set to true to proceed to the next step-down level", GH_ParamAccess.item);
        }        

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Toolpaths
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths for milling", GH_ParamAccess.list);
        }

        /// <summary>
        /// Nothing is computed unless Proceed is true; until then the output stays empty.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            double toolDiameter = 0;
            double initialStepOver = 0;
            double stepDown = 0;
            bool proceed = false;

            // GetData can succeed but still deliver a null Brep, so both are checked.
            if (!DA.GetData(0, ref brep) || brep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input Brep is null or missing.");
                return;
            }

            // These inputs have no defaults, so all three must be connected.
            if (!DA.GetData(1, ref toolDiameter) || !DA.GetData(2, ref initialStepOver) || !DA.GetData(3, ref stepDown))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to retrieve tool parameters.");
                return;
            }

            if (!DA.GetData(4, ref proceed))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to retrieve proceed signal.");
                return;
            }

            // Until Proceed is true, the solve only checks the inputs.
            if (proceed)
            {
                // Default complexity threshold and max stepOver
                double complexityThreshold = 100.0; // Cuve length as complexity for simple offset 
                // This is a fraction of the tool diameter; it is multiplied and negated in
                // GenerateToolpaths.
                double maxStepOver = 0.5; // Max Stepover (50% of tool diameter)

                // Generate the toolpaths
                List<Curve> toolpaths = GenerateToolpaths(brep, toolDiameter, initialStepOver, stepDown, complexityThreshold, maxStepOver);
                DA.SetDataList(0, toolpaths);
            }
        }

        /// <summary>
        /// Recursive Offset toolpath generator.
        /// Given a toolpath, it calculates the nessecary offset inward until we have offset the entire shape face.
        /// </summary>
        /// <param name="brep">The Brep to generate toolpaths for.</param>
        /// <param name="toolDiameter">Diameter of the tool.</param>
        /// <param name="initialStepOver">Initial stepover.</param>
        /// <param name="stepDown">Step down per pass.</param>
        /// <param name="complexityThreshold">Complexity threshold for adaptive offset.</param>
        /// <param name="maxStepOver">Maximum stepover for adaptive offset.</param>
        /// <returns>List of generated toolpath curves.</returns>
        private List<Curve> GenerateToolpaths(Brep brep, double toolDiameter, double initialStepOver, double stepDown, double complexityThreshold, double maxStepOver)
        {
            // The list is returned empty when stepDown is not positive or no contours are found.
            List<Curve> toolpaths = new List<Curve>();

            // A step down that is not positive would never finish the Z loop
            if (stepDown <= 0)
                return toolpaths;

            // Get the range of the Brep in Z
            var (minZ, maxZ) = GetBrepHeightRange(brep);

            // Calculate initial offset distance
            double offsetDistance = -(toolDiameter * initialStepOver);

            // Levels run from the top down. The bottom level is reached only when (maxZ − minZ) is
            // a multiple of stepDown; otherwise the last level is above minZ. Floating-point
            // accumulation can also drop the final level.
            for (double z = maxZ; z >= minZ; z -= stepDown)
            {
                // Create contour curves at this Z level
                Curve[] contours = Brep.CreateContourCurves(brep, new Plane(new Point3d(0, 0, z), Vector3d.ZAxis));

                // Null or empty results are normal at levels above or below the Brep's faces.
                if (contours == null || contours.Length == 0)
                    continue;

                foreach (var contour in contours)
                {
                    // Simplify contours to minimize unnecessary data
                    Curve simplifiedContour = contour.Simplify(
                        CurveSimplifyOptions.All,
                        RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                        RhinoDoc.ActiveDoc.ModelAngleToleranceRadians
                    );

                    // test break point to make sure curve is simplified
                    if (simplifiedContour == null)
                        continue;

                    // Measure curvature or complexity in the area
                    double maxComplexity = measureComplexity(simplifiedContour);

                    // Adjust the offset based on the complexity until max stepover
                    double currentOffsetDistance = adaptiveOffset(contour, offsetDistance, -(toolDiameter * maxStepOver), complexityThreshold);

                    // Start with the contour
                    Curve currentCurve = simplifiedContour;

                    // Recursive offset until there is no measurable curve left
                    while (true)
                    {
                        // The negative distance is meant to shrink the contour; which side Offset
                        // works on depends on the curve's orientation in XY.
                        Curve[] offsetCurves = currentCurve.Offset(Plane.WorldXY, currentOffsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.None);
                        
                        // Break when we have no more offset curves, or when the offset went outward
                        if (offsetCurves == null || offsetCurves.Length == 0 || offsetCurves[0].GetLength() >= currentCurve.GetLength())
                            break;
                        
                        // All our stuffs in a big loop so we have to keep track of this element
                        currentCurve = offsetCurves[0];
                        // Each ring is added before the next offset, so the list runs from the
                        // outermost ring inward for each contour.
                        toolpaths.Add(currentCurve);
                    }
                }
            }

            return toolpaths;
        }



        /// <summary>
        /// Gets the height range (min Z and max Z) of a Brep.
        /// </summary>
        /// <param name="brep">The Brep to analyze.</param>
        /// <returns>Tuple containing the minimum and maximum Z values.</returns>
        private (double minZ, double maxZ) GetBrepHeightRange(Brep brep)
        {
            // The Z range comes from the bounding box, not from the faces, so it also includes
            // edges that do not lie on the top surface.
            BoundingBox boundingBox = brep.GetBoundingBox(true);
            double minZ = boundingBox.Min.Z;
            double maxZ = boundingBox.Max.Z;
            return (minZ, maxZ);
        }
        /// <summary>
        /// Basic complexity measure for a curve by calculating its total length.
        /// Longer curves are considered more "complex."
        /// </summary>
        /// <param name="curve">The curve to measure.</param>
        /// <returns>A complexity measure, where higher values indicate greater complexity.</returns>
        private double measureComplexity(Curve curve)
        {
            return curve.GetLength();
        }

        /// <summary>
        /// Adjusts the offset distance based on curve complexity.
        /// Uses a lower offset for more complex areas and caps it at the max stepover.
        /// </summary>
        /// <param name="curve">The curve to analyze.</param>
        /// <param name="initialOffset">Initial offset distance.</param>
        /// <param name="maxOffset">Maximum allowed offset.</param>
        /// <param name="complexityThreshold">Complexity threshold for adaptation.</param>
        /// <returns>Adjusted offset distance.</returns>
        private double adaptiveOffset(Curve curve, double initialOffset, double maxOffset, double complexityThreshold)
        {
            double complexity = measureComplexity(curve);
            // Only contours shorter than the threshold are adjusted. Example: initialOffset = −3,
            // length 40, threshold 100 gives −1.2. Both offsets are negative, so Math.Max keeps
            // the one nearer zero and the step is capped at the max stepover.
            if (complexity < complexityThreshold)
            {
                return Math.Max(initialOffset * (complexity / complexityThreshold), maxOffset); // Adjust offset, capped at max stepover
            }
            return initialOffset;
        }

        /// <summary>
        /// This Guid identifies the component in saved files and must stay the same.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("1f1e8995-13eb-4c63-b56e-dc68513866fb"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Same resource pattern as the other components: a missing resource shows the
                // default icon.
                using (var stream = assembly.GetManifestResourceStream("TordeTro.Properties.SteppedRoughing.png"))
                {
                    if (stream != null)
                        return new System.Drawing.Bitmap(stream);
                }
                return null;
            }
        }
    }
}
