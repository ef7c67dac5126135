using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Sweeps a closed tool silhouette along each toolpath, then subtracts each sweep from the
    /// stock in order to show what material is left.
    /// </summary>
    public class RestMachiningComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public RestMachiningComponent()
          : base("Rest Machining", "RestMach",
              "Generates the remaining stock material after a toolpath cut.",
              "TordeTro", "Milling")
        {

        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Stock Material", "S", "The initial stock material", GH_ParamAccess.item);
            pManager.AddCurveParameter("Toolpath", "TP", "The toolpath curve", GH_ParamAccess.list);
            // Expected to be half a silhouette in world XY; it is mirrored across the world ZX
            // plane to make the full closed outline.
            pManager.AddCurveParameter("Tool Profile Curve", "PC", "The half profile curve of the tool", GH_ParamAccess.item);
            pManager.AddPointParameter("Cutting Tip Point", "CTP", "The cutting tip point of the endmill Brep", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Remaining Stock", "RS", "The remaining stock material after the cut", GH_ParamAccess.item);
            pManager.AddBrepParameter("Toolpath Cut Brep", "TC", "The Brep representation of the toolpath cut", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep stock = null;
            List<Curve> toolpathList = new List<Curve>();
            Curve toolProfileCurve = null;
            Point3d cuttingTipPoint = Point3d.Unset;

            if (!DA.GetData(0, ref stock)) return;
            if (!DA.GetDataList(1, toolpathList)) return;
            if (!DA.GetData(2, ref toolProfileCurve)) return;
            if (!DA.GetData(3, ref cuttingTipPoint)) return;

            // Start with a copy of the original stock
            Brep currentStock = stock.DuplicateBrep();
            // After the loop this holds only the last toolpath's sweep, or null when that one
            // failed, and that value goes to the second output.
            Brep toolpathCutBrep = null;

            // Iterate over each curve in the toolpath list
            foreach (Curve toolpath in toolpathList)
            {
                // A failed sweep is reported and skipped, so the stock keeps every cut made before
                // and after it.
                toolpathCutBrep = GenerateToolpathCutBrep(toolpath, toolProfileCurve, cuttingTipPoint);
                if (toolpathCutBrep == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to generate toolpath cut brep.");
                    continue; // Skip to the next toolpath if there's an issue
                }

                // Cuts apply in list order, each acting on the result of the one before.
                currentStock = SubtractToolpathCut(currentStock, toolpathCutBrep);
            }

            DA.SetData(0, currentStock);  // Output the remaining stock
            DA.SetData(1, toolpathCutBrep); // Output the cut brep
        }

        /// <summary>
        /// Builds a solid from the mirrored profile lofted through 50-plus sample frames along the
        /// path, capped at both ends by half revolutions.
        /// </summary>
        private Brep GenerateToolpathCutBrep(Curve toolpath, Curve toolProfileCurve, Point3d cuttingTipPoint)
        {
            // Copy and mirror the profile curve
            var plane = Plane.WorldZX;
            var copiedProfileCurve = toolProfileCurve.DuplicateCurve();
            copiedProfileCurve.Transform(Transform.Mirror(plane));
            // Join the mirrored copy and original profile curve
            var profileCurvesToJoin = new Curve[] { toolProfileCurve, copiedProfileCurve };
            // Only the first joined piece is checked and used; the two halves must share endpoints
            // on the mirror plane to close up.
            var profileCurves = Curve.JoinCurves(profileCurvesToJoin);
            // Check to see if the curve is closed
            if (!profileCurves[0].IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Profile Curve must be a closed curve.");
                return null;
            }
            // Divide the toolpath into 50 equal segments
            double[] divisionTs = toolpath.DivideByCount(50, true);

            if (divisionTs == null || divisionTs.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to divide the toolpath curve.");
                return null;
            }

            List<Curve> tangentPlaneProfileCurves = new List<Curve>();

            foreach (var t in divisionTs)
            {
                // Get the point on the toolpath at the parameter value
                Point3d pointOnToolpath = toolpath.PointAt(t);

                // Calculate the tangent vector at the point
                Vector3d tangent = toolpath.TangentAt(t);
                tangent.Unitize();

                // Project the tangent vector to the XY plane
                Vector3d planar_tangent = new Vector3d(tangent.X, tangent.Y, 0);
                // The section plane lies along the flat travel direction; a vertical tangent
                // flattens to zero and leaves no valid plane.
                Vector3d crossTangent = Vector3d.CrossProduct(Vector3d.ZAxis, planar_tangent);
                crossTangent.Unitize();

                // Create the plane whose x axis runs along the tangent vector
                Plane tangentPlane = new Plane(pointOnToolpath, planar_tangent, crossTangent);

                // Create transformation to align the profile curve with the tangent plane
                Transform xform = Transform.PlaneToPlane(new Plane(cuttingTipPoint, Vector3d.XAxis, Vector3d.YAxis), tangentPlane);

                // Duplicate the joined profile curve and apply the transformation
                Curve alignedProfileCurve = profileCurves[0].DuplicateCurve();
                alignedProfileCurve.Transform(xform);

                // Add the transformed profile curve to the list
                tangentPlaneProfileCurves.Add(alignedProfileCurve);
            }

            // Loft the profile curves to create the swept brep
            Brep[] loft = Brep.CreateFromLoft(tangentPlaneProfileCurves, Point3d.Unset, Point3d.Unset, LoftType.Normal, false);

            if (loft == null || loft.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create loft.");
                return null;
            }

            Brep lofted = loft[0];

            // The caps use the unmirrored half profile and the tip point; they do not use the
            // joined outline.
            Brep startCap = CreateEndCap(toolProfileCurve, toolpath, cuttingTipPoint, true);
            Brep endCap = CreateEndCap(toolProfileCurve, toolpath, cuttingTipPoint, false);

            // Join the swept brep with the caps
            var breps = new List<Brep> { lofted, startCap, endCap };
            // If the caps do not meet the loft edges within tolerance, the join can yield several
            // pieces, and only the first is returned.
            Brep[] joinedBreps = Brep.JoinBreps(breps, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            if (joinedBreps is null || joinedBreps.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to join breps.");
                return null;
            }

            // Return the joined brep (first resulting joined Brep)
            return joinedBreps[0];
        }

        private Brep CreateEndCap(Curve toolProfileCurve, Curve toolpath, Point3d cuttingTipPoint, bool startOrNot)
        {
            // Determine the start or end point of the toolpath
            Point3d pointOnToolpath = Point3d.Unset;
            if (startOrNot)
            {
                pointOnToolpath = toolpath.PointAtStart;
            }
            else
            {
                pointOnToolpath = toolpath.PointAtEnd;
            }

            Point3d endPointOnZ = pointOnToolpath + Vector3d.ZAxis;
            var revAxis = new Line(pointOnToolpath, endPointOnZ);

            // Calculate the tangent at the appropriate end of the toolpath
            Vector3d tangent = Vector3d.Unset;
            if (startOrNot)
            {
                tangent = toolpath.TangentAtStart;
            }
            else
            {
                // The end tangent is reversed so the half revolution sweeps outward past the end
                // of the path, away from the loft.
                tangent = -toolpath.TangentAtEnd;
            }
            tangent.Unitize();

            // Project the tangent vector to the XY plane
            Vector3d planar_tangent = new Vector3d(tangent.X, tangent.Y, 0);
            Vector3d crossTangent = Vector3d.CrossProduct(Vector3d.ZAxis, planar_tangent);
            crossTangent.Unitize();

            // Create the plane whose x axis runs along the tangent vector
            Plane tangentPlane = new Plane(pointOnToolpath, planar_tangent, crossTangent);

            // Create the plane for the original tool profile (origin at the cutting tip point)
            Plane toolProfilePlane = new Plane(cuttingTipPoint, Vector3d.ZAxis);

            // Create transformation to align the tool profile with the tangent plane
            Transform xform = Transform.PlaneToPlane(toolProfilePlane, tangentPlane);

            // Create a revolved surface around the vertical axis through the end point
            Curve transformedProfileCurve = toolProfileCurve.DuplicateCurve();
            transformedProfileCurve.Transform(xform);

            // A half turn, 0 to pi, around the vertical axis through the path end, making a
            // rounded end that matches the tool's radius.
            RevSurface revolveSurface = RevSurface.Create(transformedProfileCurve, revAxis, 0.0, Math.PI);

            if (revolveSurface == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create revolution surface.");
                return null;
            }

            // Create a Brep from the revolved surface
            Brep cap = revolveSurface.ToBrep();

            return cap;
        }
        private Brep SubtractToolpathCut(Brep stock, Brep toolpathCut)
        {
            // Perform Boolean difference
            Brep[] booleanResults = Brep.CreateBooleanDifference(stock, toolpathCut, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // A failed or empty Boolean leaves the stock unchanged without warning; when several
            // solids come back, only the first is kept.
            if (booleanResults == null || booleanResults.Length == 0)
            {
                return stock;
            }

            return booleanResults[0];
        }
        protected override Bitmap Icon
        {
            get
            {
                // Load the icon from the embedded resources
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.RestMachining.png";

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
        public override Guid ComponentGuid => new Guid("25fde7e9-f5bf-43f7-828a-0b9949af537c");
    }
}
