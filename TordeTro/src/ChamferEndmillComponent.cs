/*
 * Builds a chamfer (V-tip) endmill solid. It makes a four-point polyline half profile in the YZ
 * plane, with the cone tip at the origin, and revolves it about the Z axis. The input angle is the
 * full included tip angle, so half of it sets the cone height. The outputs are the Brep, the
 * profile and the tip point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    public class ChamferEndmillComponent : GH_Component
    {
        public ChamferEndmillComponent()
            : base("Chamfer Endmill", "Chamfer",
                   "Generates a chamfer endmill geometry based on diameter, angle, and length",
                   "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The defaults are 4 for the diameter, 45 degrees for the angle and 10 for the length.
            pManager.AddNumberParameter("Diameter", "D", "Diameter of the endmill", GH_ParamAccess.item, 4.0);
            pManager.AddNumberParameter("Angle", "A", "Chamfer angle in degrees", GH_ParamAccess.item, 45.0);
            pManager.AddNumberParameter("Length", "L", "Length of the endmill", GH_ParamAccess.item, 10.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Endmill Brep", "B", "The Brep representing the endmill", GH_ParamAccess.item);
            pManager.AddCurveParameter("Chamfer Profile", "Pr", "Half profile of the Chamfer mill", GH_ParamAccess.item);
            pManager.AddPointParameter("Tip Point", "Tp", "Coordinates of the tip point", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double diameter = 0, angle = 0, length = 0;

            // All three inputs must be read, or the component returns without output.
            if (!(DA.GetData(0, ref diameter) && DA.GetData(1, ref angle))) return;
            if (!DA.GetData(2, ref length)) return;

            double radius = diameter / 2;
            // The angle is halved because the profile only covers one side of the axis.
            double angleRad = Rhino.RhinoMath.ToRadians(angle / 2);
            // This is the height at which the cone reaches full radius. For example, D=4 and A=90
            // give a 45 degree half-angle, so the height is 2/tan(45°) = 2. With the default 45
            // degrees, it is 2/tan(22.5°), about 4.83.
            double chamHeight = radius / Math.Tan(angleRad);

            Point3d pointA = new Point3d(0, 0, 0);
            Point3d pointB = new Point3d(0, radius, chamHeight);
            Point3d pointC = new Point3d(0, radius, length);
            Point3d pointD = new Point3d(0, 0, length);

            // The points run from the tip, up the cone flank, up the cylindrical wall, then across
            // the top back to the axis.
            List<Point3d> edgePoints = new List<Point3d>
            {
                pointA, pointB, pointC, pointD
            };

            Polyline polyline = new Polyline(edgePoints);

            Curve profile = polyline.ToNurbsCurve();
            // The revolution axis is the world Z axis through the tip.
            Line axis = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1));
            RevSurface surface = RevSurface.Create(profile, axis);
            // Both ends of the profile lie on the axis, so the revolution closes around it, and
            // caps are also requested.
            Brep brep = Brep.CreateFromRevSurface(surface, true, true);

            DA.SetData(0, brep);
            DA.SetData(1, profile);
            DA.SetData(2, new Point3d(0, 0, 0));
        }

        protected override Bitmap Icon
        {
            get
            {
                // The icon comes from an embedded PNG, and null is returned if that resource is
                // not found.
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Chamfer2.png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null;
            }
        }
        public override Guid ComponentGuid => new Guid("e5874d88-b94b-4e9c-89df-65eebb42d6d1");
    }
}
