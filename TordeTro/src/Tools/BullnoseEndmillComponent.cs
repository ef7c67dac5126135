/*
 * Builds a bullnose endmill tool object, a flat-bottomed cutter with rounded corners, from inputs
 * that are all optional. After clamping, the tool metadata is filled and
 * Helpers.ToolGenerator.GenerateBullnose is asked for geometry. If that call throws, the private
 * BuildBullnoseBrep revolves a locally built half profile instead, so the component still outputs
 * a tool. The TryParseEnum overloads turn material and coating text into enum values with fixed
 * fallbacks.
 */
using System;
using Grasshopper.Kernel;
using TordeTro.Parameters;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Tools
{
    public class BullnoseEndmillComponent : GH_Component
    {
        public BullnoseEndmillComponent()
          : base("Bullnose Endmill", "Bullnose",
                 "Creates a bullnose endmill tool object (geometry + metadata).",
                 "TordeTro", "Milling") { }

        public override Guid ComponentGuid => new Guid("37f5c08f-7473-4d52-b254-94b6e6ec3471");
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream("TordeTro.Properties.Bullnose.png"))
                {
                    return (s != null) ? new System.Drawing.Bitmap(s) : null;
                }
            }
        }
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // Required
            p.AddNumberParameter("Diameter (mm)", "D", "Tool diameter", GH_ParamAccess.item, 6.0);
            p.AddNumberParameter("Fillet (mm)", "R", "Corner fillet radius", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Length (mm)", "L", "Overall length", GH_ParamAccess.item, 30.0);
            p.AddIntegerParameter("Flutes", "F", "Flute count", GH_ParamAccess.item, 2);
            p.AddTextParameter("Name", "N", "Label/name", GH_ParamAccess.item, "Bullnose Endmill");

            // Optional
            p.AddNumberParameter("StickOut (mm)", "SO", "Tool stickout from holder (optional)", GH_ParamAccess.item);
            p.AddTextParameter("Material", "TM", "HSS | Carbide | Cobalt (optional)", GH_ParamAccess.item);
            p.AddTextParameter("Coating", "TC", "Uncoated | TiN | TiAlN | AlTiN | ZrN | DLC | Diamond (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Helix (deg)", "HA", "Helix angle (optional)", GH_ParamAccess.item);
            p.AddIntegerParameter("ToolNumber", "TN", "Tool number / slot (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("MaxRPM", "MaxRPM", "Spindle RPM limit (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("MaxFeed", "MaxF", "Feed limit mm/min (optional)", GH_ParamAccess.item);

            // Every input, including diameter, is optional; an unconnected one keeps the matching
            // local initial value in SolveInstance.
            for (int i = 0; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddParameter(new Param_EndmillTool(), "Tool", "T", "Endmill tool object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals mirror the registered defaults, so a GetData that finds no data leaves
            // a usable value.
            double D = 6.0;
            double fillet = 1.0;
            double L = 30.0;
            int F = 2;
            string Name = "Bullnose Endmill";
        
            double SOmm = double.NaN, HelixDeg = double.NaN, maxRPM = double.NaN, maxFeed = double.NaN;
            // -1 is a not-supplied sentinel. Only negative values, this one included, are replaced
            // with tool number 1 below.
            int toolNo = -1;
            string Matstr = null, Coatstr = null;

            DA.GetData(0, ref D);
            DA.GetData(1, ref fillet);
            DA.GetData(2, ref L);
            DA.GetData(3, ref F);
            DA.GetData(4, ref Name);
            DA.GetData(5, ref SOmm);
            DA.GetData(6, ref Matstr);
            DA.GetData(7, ref Coatstr);
            DA.GetData(8, ref HelixDeg);
            DA.GetData(9, ref toolNo);
            DA.GetData(10, ref maxRPM);
            DA.GetData(11, ref maxFeed);

            D = Math.Max(0.01, D);
            L = Math.Max(1.0, L);
            // The fillet is kept just under the radius so the flat bottom keeps a positive width.
            // D = 6 with R = 4 gives 2.999999, and a negative R gives 0.
            fillet = Math.Max(0.0, Math.Min(D * 0.5 - 1e-6, fillet)); // can't exceed radius
            // Flutes are limited to 1..8, so 12 becomes 8 and 0 becomes 1.
            F = Math.Max(1, Math.Min(8, F));
            if (toolNo < 0) toolNo = 1;

            // Missing or unparseable text falls back to Carbide and Uncoated.
            var tm = TryParseEnum(Matstr, ToolMaterial.Carbide);
            var tc = TryParseEnum(Coatstr, ToolCoating.Uncoated);

            var tool = new EndmillTool
            {
                Name = Name,
                Diameter = D,
                Length = L,
                FluteCount = F,
                ToolType = EndmillToolType.Bullnose,
                Fillet = fillet,
                ToolNumber = toolNo,
                ToolMaterial = tm,
                ToolCoating = tc
            };
        
            // Stickout is capped at the clamped length and floored at 0.5. Helix is taken as
            // given, and the limits are floored at 1.
            if (!double.IsNaN(SOmm)) tool.StickOut = Math.Max(0.5, Math.Min(L, SOmm));
            if (!double.IsNaN(HelixDeg)) tool.HelixAngle = HelixDeg;
            if (!double.IsNaN(maxRPM)) tool.MaxRPM = Math.Max(1.0, maxRPM);
            if (!double.IsNaN(maxFeed)) tool.MaxFeed = Math.Max(1.0, maxFeed);

            try
            {
                // Any exception from the generator is swallowed, and the local builder supplies
                // the geometry, the profile and a tip at the origin. The metadata set above is
                // kept either way.
                Helpers.ToolGenerator.GenerateBullnose(tool, fillet);
            }
            catch
            {
                // Fall back to the local builder.
                tool.Geometry = BuildBullnoseBrep(D, L, fillet, out var profile);
                tool.Profile = profile;
                tool.TipPoint = Point3d.Origin;
            }

            DA.SetData(0, new GH_EndmillTool(tool));
        }

        /// <summary>
        /// Parses ignoring case; a null or unknown string returns the fallback.
        /// </summary>
        private static ToolMaterial TryParseEnum(string s, ToolMaterial fb)
            => Enum.TryParse<ToolMaterial>(s, true, out var v) ? v : fb;

        private static ToolCoating TryParseEnum(string s, ToolCoating fb)
            => Enum.TryParse<ToolCoating>(s, true, out var v) ? v : fb;

        /// Builds a bullnose endmill: flat center (Ø = D - 2R), rounded corner (r = R),
        /// straight shank, revolved around +Z, capped Brep. Profile returned for reuse.
        private static Brep BuildBullnoseBrep(double dia, double len, double fillet, out Curve profile)
        {
            double rShank = dia * 0.5;
            // Join tolerance comes from the active Rhino document, or 0.001 when no document is
            // open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Key points in YZ plane (Y = radius)
            var pTopCenter = new Point3d(0, rShank, len);
            // For D = 6, R = 1 and L = 30, the shank side runs from (0,3,30) down to (0,3,1). The
            // arc then ends at (0,2,0), and the bottom line runs to the origin, giving a 4 mm
            // flat.
            var pTopRound = new Point3d(0, rShank, fillet);
            var pFilletCenter = new Point3d(0, rShank - fillet, fillet);
            var pBaseCenter = Point3d.Origin;

            // Fillet arc center = pFilletCenter, plane from that center
            var plane = new Plane(pFilletCenter,
                                  new Vector3d(0, 1, 0),
                                  new Vector3d(0, 0, -1));
            // The plane's X axis points along +Y and its Y axis along -Z. The quarter arc
            // therefore starts at pTopRound and ends on the tool bottom at radius rShank - fillet.
            var filletArcCurve = new Arc(plane, fillet, Math.PI / 2.0).ToNurbsCurve();

            // Pieces
            var c1 = new Line(pTopCenter, pTopRound).ToNurbsCurve();   // vertical shank side
            var c2 = filletArcCurve;                              // rounded corner
            var c3 = new Line(filletArcCurve.PointAtEnd, pBaseCenter).ToNurbsCurve(); // flat bottom to axis

            var pieces = new Curve[] { c1, c2, c3 };
            // The pieces are ordered end to end so JoinCurves can produce one open profile; only
            // the first joined curve is used.
            var joined = Curve.JoinCurves(pieces, tol);
            if (joined != null && joined.Length > 0)
                profile = joined[0];
            else
            {
                // Fallback to PolyCurve join (prevents null profile)
                var poly = new PolyCurve();
                // If joining yields nothing, the valid pieces are appended in order to a PolyCurve
                // so that profile is never null.
                foreach (var c in pieces)
                    if (c != null && c.IsValid) poly.Append(c);
                profile = poly; // Curve accepts PolyCurve
            }
            var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
            // The profile is revolved about +Z and both ends are capped, which turns the
            // revolution into a solid Brep.
            var revSurf = RevSurface.Create(profile, axis);
            return Brep.CreateFromRevSurface(revSurf, true, true);
        }
    }
}
