/*
 * Builds a bullnose (corner-radius) endmill as a solid for Grasshopper. It draws a half profile in
 * the YZ plane, with the tip at the origin, the radius along +Y and the length along +Z. It then
 * revolves that profile about the Z axis. The solver reads diameter, fillet and length, checks the
 * fillet against the radius, and outputs the Brep, the profile curve and the tip point.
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
    /// <summary>
    /// The tool sits in the "TordeTro" &gt; "Milling" tab; its tip is always placed at the world
    /// origin.
    /// </summary>
    public class BullnoseEndmillComponent : GH_Component
    {
        public BullnoseEndmillComponent()
            : base("Bullnose Endmill", "Bullnose",
                "Generates a bullnose endmill geometry based on diameter, fillet and length",
                "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The defaults here (5, 1.5, 10) apply when the inputs are left unconnected.
            pManager.AddNumberParameter("Diameter", "D", "Diameter of the endmill", GH_ParamAccess.item, 5.0);
            pManager.AddNumberParameter("Fillet", "F", "Fillet dimension", GH_ParamAccess.item, 1.5);
            pManager.AddNumberParameter("Length", "L", "Length of the endmill", GH_ParamAccess.item, 10.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Endmill Brep", "B", "The Brep representing the endmill", GH_ParamAccess.item);
            pManager.AddCurveParameter("Endmill Profile", "Pr", "Bullnose Profile Curve", GH_ParamAccess.item);
            pManager.AddPointParameter("Tip Center Point", "T", "The tip center point of the endmill", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double diameter = 0, fillet = 0, length = 0;

            // Diameter and fillet are both required, but a failed length read is not checked.
            if (!DA.GetData(0, ref diameter) || !DA.GetData(1, ref fillet)) return;
            DA.GetData(2, ref length);
            // A fillet larger than the radius would put the arc centre at negative Y, past the
            // rotation axis.
            if (fillet > diameter / 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fillet dimension must be less than or equal to half the diameter.");
                return;
            }

            double radius = diameter / 2;

            Point3d pointA = new Point3d(0, 0, 0);
            Point3d pointB = new Point3d(0, radius, length);

            Point3d pointC = new Point3d(0, radius, fillet);
            Point3d pointD = new Point3d(0, 0, length);

            // Worked example with D=5, F=1.5, L=10: the radius is 2.5 and the arc centre is (0, 1,
            // 1.5).
            Point3d curveCenter = new Point3d(0, radius - fillet, fillet); // Center of arc
            Vector3d XAxis = new Vector3d(0, 1, 0);
            Vector3d YAxis = new Vector3d(0, 0, -1);
            // The plane's X axis points along +Y and its Y axis along -Z, so the arc turns from
            // the side wall down to the bottom face.
            Plane plane = new Plane(curveCenter, XAxis, YAxis);
            // This is roughly a quarter turn in radians.
            double sweepAngle = 1.5708;

            // With D=5 and F=1.5, the arc starts at (0, 2.5, 1.5) on the side wall and ends at (0,
            // 1, 0) on the bottom face.
            Arc arc = new Arc(plane, fillet, sweepAngle);
            // With a zero fillet, the arc is replaced by null, and both of its ends collapse onto
            // pointC at (0, radius, 0), which is the sharp corner.
            NurbsCurve bullnose = fillet > 0 ? arc.ToNurbsCurve() : null;
            Point3d arcStart = bullnose != null ? bullnose.PointAtStart : pointC;
            Point3d arcEnd = bullnose != null ? bullnose.PointAtEnd : pointC;

            // line1 runs along the bottom, from the arc's end to the axis.
            Line line1 = new Line(arcEnd, pointA);
            Line line3 = new Line(pointD, pointB);

            Curve curve1 = line1.ToNurbsCurve();
            Line line2 = new Line(pointB, arcStart);
            Curve curve2 = line2.ToNurbsCurve();
            Curve curve3 = line3.ToNurbsCurve();


            // The pieces are in loop order: top, side wall, arc and bottom. The profile runs from
            // (0,0,L) to the origin.
            Curve[] combinedCrvs = { curve3, curve2, bullnose, curve1 };
            double tol = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Null, invalid or shorter-than-tolerance pieces are dropped before joining. This
            // covers the null arc when the fillet is zero, and the zero-length bottom line when
            // the fillet equals the radius. Only the first joined curve is kept.
            Curve profile = Curve.JoinCurves(combinedCrvs.Where(c => c != null && c.IsValid && c.GetLength() > tol), tol).FirstOrDefault();
            if (profile == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not build the endmill profile.");
                return;
            }

            Line axis = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1));
            // Both ends of the profile lie on the Z axis, so revolving it closes the solid; the
            // Brep is also asked to cap both ends.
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
                // The icon is read from a PNG embedded in this assembly, and null is returned when
                // that resource is absent.
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Bullnose.png";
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

        public override Guid ComponentGuid => new Guid("37f5c08f-7473-4d52-b254-94b6e6ec3471");
    }
}
