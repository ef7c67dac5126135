using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component for simulating rest machining by subtracting the cutting volume from the stock material.
    /// </summary>
    public class RestTest : GH_Component
    {
        /// <summary>
        /// Constructor for the RestTest component.
        /// </summary>
        public RestTest()
            : base("Rest Test", "RestMachining", "Simulates rest machining by subtracting the cutting volume from the stock material.", "TordeTro", "Machining")
        {
        }

        /// <summary>
        /// Registers the input parameters for the component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The registration order fixes the GetData indices 0 to 3 used in SolveInstance.
            pManager.AddBrepParameter("Stock Material", "SM", "Initial stock material", GH_ParamAccess.item);
            pManager.AddCurveParameter("Toolpath", "TP", "Toolpath curve", GH_ParamAccess.item);
            pManager.AddCurveParameter("Tool Profile", "TPF", "Profile curve of the cutting tool", GH_ParamAccess.item);
            pManager.AddPointParameter("Cutting Tip Point", "CTP", "Cutting tip point of the tool profile", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers the output parameters for the component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The registration order fixes the SetData indices 0 to 3.
            pManager.AddBrepParameter("Remaining Stock", "RS", "Remaining stock material after machining", GH_ParamAccess.item);
            pManager.AddBrepParameter("Toolpath Cutting Brep", "TCB", "Cutting Brep created from the toolpath", GH_ParamAccess.item);
            pManager.AddBrepParameter("Start End Cap", "SEC", "Generated start end cap", GH_ParamAccess.item);
            pManager.AddBrepParameter("End End Cap", "EEC", "Generated end end cap", GH_ParamAccess.item);
        }

        /// <summary>
        /// Core solution method for the component.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Declare variables to hold input data
            Brep stockMaterial = null;
            Curve toolpath = null;
            Curve toolProfileCurve = null;
            // Point3d.Unset is a placeholder until GetData fills it.
            Point3d cuttingTipPoint = Point3d.Unset;

            // Retrieve input data
            if (!DA.GetData(0, ref stockMaterial))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get Stock Material");
                return;
            }

            if (!DA.GetData(1, ref toolpath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get Toolpath");
                return;
            }

            if (!DA.GetData(2, ref toolProfileCurve))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get Tool Profile Curve");
                return;
            }

            if (!DA.GetData(3, ref cuttingTipPoint))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get Cutting Tip Point");
                return;
            }

            // Create the full profile curve by mirroring the half profile curve
            Curve fullProfileCurve = CreateFullProfileCurve(toolProfileCurve);
            if (fullProfileCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create full profile curve from the half profile curve.");
                return;
            }

            // Create the toolpath cut
            Brep toolpathCutBrep = CreateToolpathCut(toolpath, fullProfileCurve, cuttingTipPoint);
            if (toolpathCutBrep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create toolpath cut.");
                return;
            }

            // Create the start and end caps
            // The start cap faces back along the path, the end cap forward.
            Brep startEndCap = CreateEndCap(toolProfileCurve, cuttingTipPoint, toolpath.PointAtStart, -toolpath.TangentAtStart);
            if (startEndCap == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create start end cap.");
                return;
            }

            Brep endEndCap = CreateEndCap(toolProfileCurve, cuttingTipPoint, toolpath.PointAtEnd, toolpath.TangentAtEnd);
            if (endEndCap == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create end end cap.");
                return;
            }

            // Combine the toolpath cut and caps; every joined piece is part of the cutting volume
            Brep[] cuttingBreps = Brep.JoinBreps(new Brep[] { toolpathCutBrep, startEndCap, endEndCap }, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (cuttingBreps == null || cuttingBreps.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to join the toolpath cut and end caps.");
                return;
            }

            // Subtract the cutting volume from the stock material
            Brep remainingStock = stockMaterial.DuplicateBrep();
            // The boolean difference requires a closed solid stock. The duplicate keeps the input
            // Brep unmodified for other components.
            if (!remainingStock.IsSolid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stock material must be a solid Brep.");
                return;
            }

            Brep[] differenceResult = Brep.CreateBooleanDifference(new Brep[] { remainingStock }, cuttingBreps, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (differenceResult == null || differenceResult.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boolean difference operation failed.");
                return;
            }

            // When the difference splits the stock into several pieces, only the first one is
            // output.
            remainingStock = differenceResult[0];

            // Set the output data to the specified outputs
            DA.SetData(0, remainingStock);    // Remaining stock material after machining
            // The swept cut is output alone, without the caps that were joined into the cutting
            // volume.
            DA.SetData(1, toolpathCutBrep);       // Cutting Brep created from the toolpath
            DA.SetData(2, startEndCap);        // Generated start end cap
            DA.SetData(3, endEndCap);          // Generated end end cap
        }

        /// <summary>
        /// Creates the full profile curve by mirroring the half profile curve.
        /// </summary>
        private Curve CreateFullProfileCurve(Curve halfProfileCurve)
        {
            Point3d start = halfProfileCurve.PointAtStart;
            Point3d end = halfProfileCurve.PointAtEnd;

            // The half profile lies in the tool's YZ plane, with the tool axis along Z. The
            // mirroring plane is the ZX plane through the profile's start, which holds the axis.
            Plane mirrorPlane = new Plane(start, Vector3d.YAxis);

            // Mirror the half profile curve to create the other half
            Curve mirroredCurve = halfProfileCurve.DuplicateCurve();
            // Mirroring across it reflects the half profile in Y only, to the other side of the
            // tool axis, and leaves X and Z unchanged.
            mirroredCurve.Transform(Transform.Mirror(mirrorPlane));

            // Join the original and mirrored curves
            Curve[] joinedCurves = Curve.JoinCurves(new Curve[] { halfProfileCurve, mirroredCurve });
            // JoinCurves returns an empty array when nothing can be joined. In that case null is
            // returned, and SolveInstance turns that into an error.
            if (joinedCurves.Length > 0)
            {
                // MakeClosed bridges any gap between the joined halves, using the document's
                // absolute tolerance. A closed profile is what the loft needs to produce a closed
                // sweep.
                if (!joinedCurves[0].IsClosed)
                {
                    joinedCurves[0].MakeClosed(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                }
                return joinedCurves[0];
            }

            return null;
        }

        /// <summary>
        /// Creates the toolpath cut Brep by lofting the profile along the toolpath.
        /// </summary>
        private Brep CreateToolpathCut(Curve toolpath, Curve fullProfileCurve, Point3d cuttingTipPoint)
        {
            // Divide the toolpath into a sufficient number of points
            int divisionCount = Math.Max(2, (int)(toolpath.GetLength() / 10.0)); // One division per 10 units
            Point3d[] toolpathPoints;
            toolpath.DivideByCount(divisionCount, true, out toolpathPoints);

            List<Curve> profileInstances = new List<Curve>();

            foreach (Point3d point in toolpathPoints)
            {
                // Duplicate the full profile curve
                Curve profileInstance = fullProfileCurve.DuplicateCurve();

                // Define source plane (cutting tip point, tool X and Y axes)
                Plane sourcePlane = new Plane(cuttingTipPoint, Vector3d.XAxis, Vector3d.YAxis);

                // Define target plane at the toolpath point with orientation based on toolpath tangent
                double paramAtPoint;
                // DivideByCount returns points, not parameters. The parameter is recovered here so
                // the tangent can be evaluated exactly at each division point.
                toolpath.ClosestPoint(point, out paramAtPoint);
                // The tangent is the plane's X axis and the horizontal across the path its Y axis.
                // This maps the tool's YZ plane, where the profile lies, across the path with the
                // tool axis up, so each profile section stands perpendicular to the toolpath at
                // its point.
                Vector3d tangentAtPoint = toolpath.TangentAt(paramAtPoint);
                Plane targetPlane = new Plane(point, tangentAtPoint, Vector3d.CrossProduct(Vector3d.ZAxis, tangentAtPoint));

                // Compute transformation from source plane to target plane
                Transform transform = Transform.PlaneToPlane(sourcePlane, targetPlane);

                // Apply transformation to the profile instance
                profileInstance.Transform(transform);

                profileInstances.Add(profileInstance);
            }

            // Create the loft using the transformed profile instances
            Brep[] loftResult = Brep.CreateFromLoft(profileInstances, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);
            Brep loft = loftResult.Length > 0 ? loftResult[0] : null;

            if (loft == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create loft for toolpath cut.");
            }

            return loft;
        }

        /// <summary>
        /// Creates the end caps at the start and end points of the toolpath.
        /// </summary>
        private Brep CreateEndCap(Curve halfProfileCurve, Point3d cuttingTipPoint, Point3d targetPoint, Vector3d tangent)
        {
            // Normalize the tangent vector
            tangent.Unitize();

            // Define the cutting tip plane at the target point
            Plane targetPlane = new Plane(targetPoint, tangent, Vector3d.ZAxis);

            List<Curve> capProfiles = new List<Curve>();

            // Define rotation angles (in radians) to cover the cap's curvature
            double[] rotationAngles = { -Math.PI / 2, -Math.PI / 4, 0, Math.PI / 4, Math.PI / 2 };

            foreach (double angle in rotationAngles)
            {
                // Duplicate the half profile curve
                Curve rotatedCurve = halfProfileCurve.DuplicateCurve();
                // Move the profile from tool space (tip point) to the path end, its radius (tool Y)
                // along the tangent and the tool axis up.
                rotatedCurve.Transform(Transform.PlaneToPlane(new Plane(cuttingTipPoint, Vector3d.YAxis, Vector3d.ZAxis), targetPlane));

                // Apply rotation around the Z axis through the target point
                rotatedCurve.Transform(Transform.Rotation(angle, Vector3d.ZAxis, targetPoint));

                capProfiles.Add(rotatedCurve);
            }

            // Create the cap using a loft operation
            Brep[] capLoftResult = Brep.CreateFromLoft(capProfiles, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);

            if (capLoftResult == null || capLoftResult.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create loft for end cap.");
                return null;
            }

            Brep cap = capLoftResult[0];

            return cap;
        }

        /// <summary>
        /// Gets the icon for the component (optional).
        /// </summary>
        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Gets the unique ID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("89561465-0063-40dd-a351-c47ebf34f69a");
    }
}
