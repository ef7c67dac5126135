/*
 * Builds a flat endmill solid. It revolves a rectangular half profile in the YZ plane about the Z
 * axis, with the cutting face at Z=0 and the shank running up to the given length. It outputs the
 * Brep, the joined profile curve and the centre of the flat end at the origin.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    public class FlatEndmillComponent : GH_Component
    {
        public FlatEndmillComponent()
            : base("Flat Endmill", "Flat Endmill",
                "Generates an endmill geometry based on diameter and length",
                "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // These defaults (5 and 10) are what the solver gets when the inputs are unconnected.
            pManager.AddNumberParameter("Diameter", "D", "Diameter of the endmill", GH_ParamAccess.item, 5.0);
            pManager.AddNumberParameter("Length", "L", "Length of the endmill", GH_ParamAccess.item, 10.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Endmill Brep", "B", "The Brep representing the endmill", GH_ParamAccess.item);
            pManager.AddCurveParameter("Endmill Profile", "Pr", "Endmill Profile Curve", GH_ParamAccess.item);
            pManager.AddPointParameter("End Center Point", "T", "The  center point of the endmill", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double diameter = 0, length = 0;

            // The return values of these reads are not checked, so a failed read leaves the value
            // at 0.
            DA.GetData(0, ref diameter);
            DA.GetData(1, ref length);

            double radius = diameter / 2;

            // Worked example with D=5, L=10: the profile runs from (0,0,10) to (0,2.5,10), then to
            // (0,2.5,0), then to the origin.
            Point3d pointA = new Point3d(0, 0, 0);
            Point3d pointB = new Point3d(0, radius, length);
            Point3d pointC = new Point3d(0, radius, 0);
            Point3d pointD = new Point3d(0, 0, length);

            Line line1 = new Line(pointB, pointC);
            Line line3 = new Line(pointC, pointA);
            Line line2 = new Line(pointD, pointB);

            Curve curve1 = line1.ToNurbsCurve();
            Curve curve3 = line3.ToNurbsCurve();
            Curve curve2 = line2.ToNurbsCurve();

            // The pieces are in loop order: top, side wall, then bottom, so the joined curve
            // starts and ends on the axis.
            Curve[] combinedCrvs = { curve2, curve1, curve3 };
            // Only the first curve from the join is used; with three connected lines, that is the
            // whole profile.
            Curve profile = Curve.JoinCurves(combinedCrvs, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).FirstOrDefault();

            Line axis = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1));
            // Revolving about the Z axis turns the rectangle into a cylinder, and both end caps
            // are requested.
            RevSurface surface = RevSurface.Create(profile, axis);
            Brep brep = Brep.CreateFromRevSurface(surface, true, true);

            DA.SetData(0, brep);
            DA.SetData(1, profile);
            DA.SetData(2, Point3d.Origin);
        }

        protected override Bitmap Icon
        {
            get
            {
                // The icon is loaded from an embedded PNG, or null is returned when the resource
                // is missing.
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Flatend.png";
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

        public override Guid ComponentGuid => new Guid("df3db106-8c43-4797-a2f7-9a85e5759538");
    }
}
