/*
 * Grasshopper component that turns diameter, length, flute count and name inputs into a ballnose
 * cutter solid and outputs it as an EndmillTool. It draws a half-profile in the YZ plane, revolves
 * it about the Z axis into a capped solid, and stores the geometry, profile and inputs on the
 * tool. The tip sits at the origin and the top at Z equal to the length.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;
using TordeTro.Tools;
using TordeTro.Parameters;

namespace TordeTro
{
    public class BallnoseEndmillComponent : GH_Component
    {
        public BallnoseEndmillComponent()
            : base("Ballnose Endmill", "Ballnose", "Generates a ballnose endmill tool object with geometry and metadata.", "TordeTro", "Milling") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads inputs by index, so this order (0 diameter, 1 length, 2 flutes,
            // 3 name) must match its GetData calls.
            pManager.AddNumberParameter("Diameter", "D", "Diameter of the endmill", GH_ParamAccess.item, 4.0);
            pManager.AddNumberParameter("Length", "L", "Length of the endmill", GH_ParamAccess.item, 10.0);
            pManager.AddIntegerParameter("Flute Count", "F", "Number of flutes", GH_ParamAccess.item, 2);
            pManager.AddTextParameter("Tool Name", "N", "Name or label for the tool", GH_ParamAccess.item, "Ballnose");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_EndmillTool(), "Tool", "T", "Generated Endmill Tool Object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double dia = 0, len = 0;
            int flutes = 2;
            string name = "Ballnose";

            // If any input gives no data, the solve stops and the Tool output stays empty.
            if (!DA.GetData(0, ref dia)) return;
            if (!DA.GetData(1, ref len)) return;
            if (!DA.GetData(2, ref flutes)) return;
            if (!DA.GetData(3, ref name)) return;

            // --- Build the tool profile for revolution
            double radius = dia / 2.0;
            // The ball centre sits one radius above the origin, so the ball's lowest point is the
            // tip at Z = 0.
            Point3d center = new Point3d(0, 0, radius);

            // Plane through the ball centre, spanned by +Y and -Z
            Plane revolvePlane = new Plane(center, new Vector3d(0, 1, 0), new Vector3d(0, 0, -1));

            // The arc starts one radius along +Y from the centre and sweeps a quarter turn toward
            // -Z to the tip; with D = 4 it runs from (0, 2, 2) to (0, 0, 0).
            Arc quarterArc = new Arc(revolvePlane, radius, Math.PI / 2.0);
            NurbsCurve arcCurve = quarterArc.ToNurbsCurve();

            // StartPoint is the equator point where the straight side begins; with L = 10 the side
            // runs from (0, 2, 2) to (0, 2, 10).
            Point3d arcEnd = quarterArc.StartPoint;
            Point3d cylLength = arcEnd + new Vector3d(0, 0, len - radius);

            Curve cylCurve = new Line(arcEnd, cylLength).ToNurbsCurve();
            Curve topLineCurve = new Line(new Point3d(0, 0, len), cylLength).ToNurbsCurve();

            Curve[] profileParts = { arcCurve, cylCurve, topLineCurve };
            // The arc, side and top pieces are joined within model tolerance into one profile, and
            // the first joined curve is used.
            Curve profileCurve = Curve.JoinCurves(profileParts, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)[0];

            // Revolve around Z (vertical axis)
            RevSurface revSurface = RevSurface.Create(profileCurve,
                new Line(Point3d.Origin, new Point3d(0, 0, 1)));
            Brep tipBrep = Brep.CreateFromRevSurface(revSurface, true, true); // true, true = cap ends

            // Wrap all into our EndmillTool
            EndmillTool tool = new EndmillTool
            {
                Name = name,
                Diameter = dia,
                Length = len,
                FluteCount = flutes,
                ToolType = EndmillToolType.Ballnose,
                Geometry = tipBrep,
                Profile = profileCurve,
                TipPoint = Point3d.Origin // tip is at (0,0,0), ball extends up in +Z
            };

            DA.SetData(0, new GH_EndmillTool(tool));
        }

        protected override Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Ballnose.png";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    return stream != null ? new Bitmap(stream) : null;
                }
            }
        }


        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must not
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("977162bc-1208-45d5-8c56-1c1935bd8e27");
    }
}
