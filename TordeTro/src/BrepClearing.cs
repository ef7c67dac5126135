using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro
{
    public class BrepClearing : GH_Component
    {
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.secondary; }
        }

        // Constructor for BrepClearing component
        public BrepClearing()
          : base("Brep Clearing Toolpath", "TPGen", "Generates roughing toolpaths for CNC", "TordeTro", "Milling")
        {
        }

        // Register input parameters
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Input Brep", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "D", "Diameter of the cutting tool", GH_ParamAccess.item);
            pManager.AddNumberParameter("Step Over", "SO", "Step over percentage (0.0 - 1.0)", GH_ParamAccess.item, .8);
            pManager.AddNumberParameter("Step Down", "SD", "Depth per cut", GH_ParamAccess.item);
        }

        // Register output parameters
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths", GH_ParamAccess.tree);
        }

        // Main solution instance
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            double toolDiameter = 0.0;
            double stepOver = 0.0;
            double stepDown = 0.0;

            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref stepOver)) return;
            if (!DA.GetData(3, ref stepDown)) return;

            // Computed before the range check below and never read afterwards; RecursiveOffset
            // derives its own distance. Example: D = 6, SO = 0.8 gives -4.8.
            double offsetDistance = -toolDiameter * stepOver;

            // Runs only after all four inputs are read, so a missing input stops silently while an
            // out-of-range step over reports an error. The bounds are inclusive: 0.1 and 1 both
            // pass.
            if (stepOver < .1 || stepOver > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Over must be between .1 and 1");
                return;
            }

            if (stepDown <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Down must be greater than 0");
                return;
            }

            // Generate Contours
            List<Curve> contours = GenerateContours(brep, toolDiameter, stepDown);

            // Recursively Offset Contours
            List<List<Curve>> toolpaths = RecursiveOffset(contours, toolDiameter, stepOver);

            // Set Output as DataTree
            DA.SetDataTree(0, CreateOutputDataTree(toolpaths));
        }

        // Generate Contours from the Brep
        private List<Curve> GenerateContours(Brep brep, double toolDiameter, double stepDown)
        {
            List<Curve> contours = new List<Curve>();

            // Get the bounding box of the Brep to determine the full Z-range
            BoundingBox bbox = brep.GetBoundingBox(true);
            double startZ = bbox.Max.Z; // Start at the top of the Brep
            double endZ = bbox.Min.Z;   // Go down to the bottom of the Brep

            // Calculate the offset distance based on the tool diameter
            double outsetDistance = -toolDiameter / 2;

            // Slice the Brep along the Z-axis according to the step down
            for (double z = startZ; z > endZ; z -= stepDown)
            {
                // Create a horizontal plane at the current Z level
                Plane plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);

                // Perform the intersection between the Brep and the plane
                bool intersect = Intersection.BrepPlane(brep, plane, 0.01, out Curve[] intersectionCurves, out Point3d[] intersectionPoints);

                if (intersect)
                {
                    foreach (var curve in intersectionCurves)
                    {
                        // Offset each curve by half of the tool's diameter
                        Curve[] offsetCurves = curve.Offset(Plane.WorldXY, outsetDistance, 0.01, CurveOffsetCornerStyle.Sharp);

                        if (offsetCurves != null && offsetCurves.Length > 0)
                        {
                            contours.Add(offsetCurves[0]); // Add the offset curve to the list of contours
                        }
                    }
                }
            }

            return contours;
        }

        // Recursively Offset Contours Inward
        private List<List<Curve>> RecursiveOffset(List<Curve> curves, double toolDiameter, double stepOver)
        {
            List<List<Curve>> allToolpaths = new List<List<Curve>>();
            List<Curve> additionalCurves = new List<Curve>();

            // Each pass offsets the previous ring set once more. The loop ends only when a pass
            // keeps no curve, that is, when every offset either fails or is rejected by
            // IsCurveShorter.
            while (curves.Count > 0)
            {
                List<Curve> offsetCurves = new List<Curve>();

                // Attempt to offset each curve in the current list
                foreach (var curve in curves)
                {
                    // One stepover inward per pass, e.g. D = 6 and SO = 0.8 step 4.8 per ring, so
                    // rings sit closer than a full tool width apart.
                    double offsetDistance = -(toolDiameter * stepOver);
                    Curve[] offsetResult = curve.Offset(Plane.WorldXY, offsetDistance, 0.01, CurveOffsetCornerStyle.Sharp);

                    if (offsetResult != null && offsetResult.Length > 0)
                    {
                        // Check the primary offset curve (the one returned with the lowest index)
                        Curve primaryOffsetCurve = offsetResult[0];

                        // Compare the lengths: valid offsets must be shorter than the original curve length
                        if (IsCurveShorter(primaryOffsetCurve, curve))
                        {
                            offsetCurves.Add(primaryOffsetCurve);

                            // Save any remaining offset curves for the next recursive call
                            for (int i = 1; i < offsetResult.Length; i++)
                            {
                                // Extra pieces appear when an inward offset splits one region into
                                // several. They are gathered across the whole pass and handled in
                                // their own recursive call.
                                additionalCurves.Add(offsetResult[i]);
                            }
                        }
                        else
                        {
                            // Skip this offset since it doesn't result in a shorter curve
                        }
                    }
                }

                // Add the current set of valid toolpaths
                allToolpaths.Add(offsetCurves);

                // Continue with the new set of valid offset curves
                curves = offsetCurves;

                // If there are additional curves to process, recursively offset them
                if (additionalCurves.Count > 0)
                {
                    // The branch sets from the recursion are appended right after the current ring
                    // set, so output order mixes ring depth with branch order. Clearing afterwards
                    // stops the same pieces being processed again on the next pass.
                    allToolpaths.AddRange(RecursiveOffset(additionalCurves, toolDiameter, stepOver));
                    additionalCurves.Clear();
                }
            }

            return allToolpaths;
        }

        // Helper method to determine if the new offset curve is strictly shorter than the original curve
        private bool IsCurveShorter(Curve newCurve, Curve originalCurve)
        {
            // Lengths only are compared; orientation and position play no part in the test.
            double newLength = newCurve.GetLength();
            double originalLength = originalCurve.GetLength();

            // Return true if the new curve is shorter than the original
            return newLength < originalLength;
        }


        // Create output data tree for grafting toolpaths
        private DataTree<Curve> CreateOutputDataTree(List<List<Curve>> toolpaths)
        {
            DataTree<Curve> outputTree = new DataTree<Curve>();

            // Graft toolpaths into the DataTree (graft each toolpath set)
            for (int i = 0; i < toolpaths.Count; i++)
            {
                // One branch per ring set in list order, {0}, {1}, ..., so an empty set leaves an
                // empty index gap.
                GH_Path path = new GH_Path(i);
                outputTree.AddRange(toolpaths[i], path);
            }

            return outputTree;
        }

        // Icon for the Grasshopper component
        protected override Bitmap Icon
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourcePath = "TordeTro.Properties.BrepClearing.png";

                using (var stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null;
            }
        }

        public override Guid ComponentGuid => new Guid("035999ab-9eba-4a2e-aba9-cfbbd0eb12e5");
    }
}
