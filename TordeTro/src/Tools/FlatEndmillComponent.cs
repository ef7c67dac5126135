/*
 * Adds a Grasshopper component that builds a flat endmill from optional inputs, each falling back
 * to a default when unwired. SolveInstance reads nine inputs, rejects non-positive diameter or
 * length, clamps counts, parses material and coating text into enums and fills an EndmillTool.
 * Geometry comes from the shared tool generator when it yields both a Brep and a profile;
 * otherwise a local revolve of a rectangular half profile sets all three geometry fields. The
 * tool's geometry, profile, tip point and the wrapped tool object go to the four outputs.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Parameters;

namespace TordeTro.Tools
{
    public class FlatEndmillComponent : GH_Component
    {
        private const double DEF_DIAM = 6.0;
        private const double DEF_LEN = 30.0;
        private const int DEF_FLUT = 2;
        private const string DEF_NAME = "Flat Endmill";
        private const int DEF_TNUM = 1;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public FlatEndmillComponent()
          : base("Flat Endmill", "Flat",
                 "Creates a Flat endmill tool (geometry + metadata). Optional legacy inputs; richer tool info supported.",
                 "TordeTro", "Milling")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Core geometry
            p.AddNumberParameter("Diameter (mm)", "D", "Cutter diameter (mm)", GH_ParamAccess.item, DEF_DIAM);
            p.AddNumberParameter("Length (mm)", "L", "Overall length (mm)", GH_ParamAccess.item, DEF_LEN);
            p.AddIntegerParameter("Flutes", "F", "Number of flutes", GH_ParamAccess.item, DEF_FLUT);

            // Identity / metadata
            p.AddTextParameter("Name", "N", "Tool name", GH_ParamAccess.item, DEF_NAME);
            p.AddIntegerParameter("Tool Number", "T#", "Tool number", GH_ParamAccess.item, DEF_TNUM);

            // Material & Coating
            p.AddTextParameter("Material", "Mat", "HSS | Carbide | Cobalt", GH_ParamAccess.item, "Carbide");
            p.AddTextParameter("Coating", "Coat", "Uncoated | TiN | TiAlN | AlTiN | ZrN | DLC | Diamond", GH_ParamAccess.item, "Uncoated");

            // Optional extra metadata
            p.AddNumberParameter("StickOut (mm)", "SO", "Stick-out length (mm, optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Helix (deg)", "Hx", "Helix angle in degrees (optional)", GH_ParamAccess.item);

            // make them optional so the blocks can exist without the old params wired
            for (int i = 0; i <= 8; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Geometry", "B", "Brep of the tool", GH_ParamAccess.item);
            p.AddCurveParameter("Profile", "Pr", "Half profile curve (revolve generator)", GH_ParamAccess.item);
            p.AddPointParameter("Tip", "Tp", "Tool tip point", GH_ParamAccess.item);
            p.AddParameter(new Param_EndmillTool(), "Tool", "Tool", "Structured endmill tool object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- read inputs (with defaults if not wired) -------------------------
            double diameter = DEF_DIAM, length = DEF_LEN;
            int flutes = DEF_FLUT;
            string name = DEF_NAME;
            int number = DEF_TNUM;
            string matStr = "Carbide";
            string coatStr = "Uncoated";
            // GetData leaves the variable unchanged when an optional input has no data, so NaN
            // survives only when nothing was supplied.
            double stickOut = double.NaN;          // NaN = not provided
            double helixDeg = double.NaN;          // NaN = not provided

            DA.GetData(0, ref diameter);
            DA.GetData(1, ref length);
            DA.GetData(2, ref flutes);
            DA.GetData(3, ref name);
            DA.GetData(4, ref number);
            DA.GetData(5, ref matStr);
            DA.GetData(6, ref coatStr);
            DA.GetData(7, ref stickOut);
            DA.GetData(8, ref helixDeg);

            if (diameter <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0."); return; }
            if (length <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Length must be > 0."); return; }
            // Zero or negative flute counts become 1; the tool number gets the same floor below.
            flutes = Math.Max(1, flutes);

            // --- build tool object ------------------------------------------------
            var tool = new EndmillTool
            {
                Name = string.IsNullOrWhiteSpace(name) ? DEF_NAME : name,
                Diameter = diameter,
                Length = length,
                FluteCount = flutes,
                ToolNumber = Math.Max(1, number),
                ToolType = EndmillToolType.Flat,
                ToolMaterial = ParseEnum(matStr, ToolMaterial.Carbide),
                ToolCoating = ParseEnum(coatStr, ToolCoating.Uncoated)
            };
            // Clamped to the range 0.5 to length, with the lower bound applied last: for length
            // 30, input 45 gives 30 and 0.2 gives 0.5; a length under 0.5 still gives 0.5.
            if (!double.IsNaN(stickOut))
                tool.StickOut = Math.Max(0.5, Math.Min(length, stickOut));
            // Helix is stored as given, with no range check.
            if (!double.IsNaN(helixDeg))
                tool.HelixAngle = helixDeg;

            // --- generate geometry (library first, fallback local) ----------------
            if (!TryGenerateWithHelper(tool))
                GenerateLocalRevolve(tool);

            // --- outputs ----------------------------------------------------------
            DA.SetData(0, tool.Geometry);
            DA.SetData(1, tool.Profile);
            DA.SetData(2, tool.TipPoint);
            DA.SetData(3, new GH_EndmillTool(tool));    // ghost-type wrapper for GH connections
        }

        /// <summary>
        /// Case-insensitive; null or text that names no member gives the fallback, so a misspelt
        /// material becomes Carbide without a message.
        /// </summary>
        private static T ParseEnum<T>(string s, T fallback) where T : struct =>
            Enum.TryParse<T>(s, ignoreCase: true, out var v) ? v : fallback;

        // ---------------------------------------------------------------------------
        // Geometry: uses the helper if present
        // ---------------------------------------------------------------------------
        private bool TryGenerateWithHelper(EndmillTool tool)
        {
            try
            {
                // The generator works on the tool in place; success is judged only by Geometry and
                // Profile being non-null afterwards.
                Helpers.ToolGenerator.GenerateFlat(tool);

                if (tool.Geometry != null && tool.Profile != null)
                    return true;
            }
            catch
            {
                // helper missing or incompatible → fall back
            }
            // An exception and missing outputs both lead here, and the caller then regenerates all
            // three fields locally.
            return false;
        }

        // ---------------------------------------------------------------------------
        // Geometry: local revolve fallback 
        // ---------------------------------------------------------------------------
        private void GenerateLocalRevolve(EndmillTool tool)
        {
            double D = tool.Diameter;
            double L = tool.Length;
            double r = D * 0.5;

            // Uses 0.001 when no Rhino document is open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // The half profile lies in the YZ plane: for D 6 and L 30, r is 3 and the points are
            // (0,0,30), (0,3,30), (0,3,0), (0,0,0), the variable named tip being the top outer
            // corner.
            var tip = new Point3d(0.0, r, L);
            var p1 = new Point3d(0.0, r, 0.0);
            var p0 = new Point3d(0.0, 0.0, 0.0);
            var pTop = new Point3d(0.0, 0.0, L);

            var close = new Line(tip, p1).ToNurbsCurve();
            var shoulder = new Line(p1, p0).ToNurbsCurve();
            var spine = new Line(pTop, tip).ToNurbsCurve();

            // Joined in path order top edge, outer side, bottom edge, so the result is one open
            // curve running from the axis back to the axis.
            var joined = Curve.JoinCurves(new Curve[] { spine, close, shoulder }, tol);
            var profile = System.Linq.Enumerable.FirstOrDefault(joined);
            if (profile == null)
            {
                // When joining yields nothing, the same four-point path is built directly.
                var pl = new Polyline(new[] { pTop, tip, p1, p0 });
                profile = pl.ToNurbsCurve();
            }

            var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));

            // Revolving about the Z axis through the origin turns the rectangle into a solid
            // cylinder of radius r and height L; the two true flags ask for capped start and end.
            var srf = RevSurface.Create(profile, axis);
            var brep = Brep.CreateFromRevSurface(srf, true, true);

            tool.Profile = profile;
            tool.Geometry = brep;
            // The reported tip is the origin, the bottom centre of the cylinder.
            tool.TipPoint = p0;
        }

        protected override Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using var s = asm.GetManifestResourceStream("TordeTro.Properties.Flatend.png");
                // No icon when the embedded resource is missing.
                return s != null ? new Bitmap(s) : null;
            }
        }

        public override Guid ComponentGuid =>
            new Guid("df3db106-8c43-4797-a2f7-9a85e5759538");
    }
}
