/*
 * Builds a chamfer endmill tool and outputs its solid, half profile and tip point separately,
 * alongside the structured tool object. SolveInstance clamps diameter, length, flutes and the
 * included angle, fills the tool metadata, then asks ToolGenerator.GenerateChamfer for geometry.
 * When that call throws or leaves the geometry or profile null, a local fallback revolves a
 * cone-plus-shank profile. The fallback writes its results back onto the tool, so all four outputs
 * describe the same shape.
 */
using System;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Tools
{
    public class ChamferEndmillComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public ChamferEndmillComponent()
          : base("Chamfer Endmill", "Chamfer",
                 "Generates a chamfer endmill tool with geometry and metadata.",
                 "TordeTro", "Milling")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Core params (0..3)
            p.AddNumberParameter("Diameter", "D", "Tool diameter (mm)", GH_ParamAccess.item, 6.0);
            p.AddNumberParameter("Angle", "A", "Chamfer angle in degrees (tip included angle)", GH_ParamAccess.item, 90.0);
            p.AddNumberParameter("Length", "L", "Overall tool length (mm)", GH_ParamAccess.item, 30.0);
            p.AddIntegerParameter("Flutes", "F", "Number of flutes", GH_ParamAccess.item, 2);

            // 4: Name, 5/6: material/coating, 7..10: optional setup fields
            p.AddTextParameter("Tool Name", "N", "Optional tool name", GH_ParamAccess.item, "Chamfer Tool");
            p.AddTextParameter("Tool Material", "TM", "HSS | Carbide | Cobalt", GH_ParamAccess.item, "Carbide");
            p.AddTextParameter("Tool Coating", "TC", "Uncoated | TiN | TiAlN | AlTiN | ZrN | DLC | Diamond", GH_ParamAccess.item, "Uncoated");

            p.AddNumberParameter("StickOut (mm)", "SO", "Exposed length from collet (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Helix Angle (°)", "HX", "Helix angle (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Max RPM", "MaxRPM", "Machine/tool RPM limit (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Max Feed (mm/min)", "MaxF", "Machine/tool feed limit (optional, mm/min)", GH_ParamAccess.item);

            // Inputs 0 to 6 stay required with defaults. Only the four setup fields from index 7
            // on are optional, and they remain NaN when empty.
            for (int i = 7; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Endmill Brep", "B", "Chamfer endmill solid", GH_ParamAccess.item);
            p.AddCurveParameter("Profile", "Pr", "Half profile curve used for revolve", GH_ParamAccess.item);
            p.AddPointParameter("Tip Point", "Tp", "Tool tip (center) point", GH_ParamAccess.item);
            p.AddParameter(new Param_EndmillTool(), "Tool", "T", "Structured endmill tool object", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Defaults / params
            double D = 6.0, angleDeg = 90.0, L = 30.0;
            int F = 2;

            string Name = "Chamfer Tool";
            string Matstr = "Carbide";
            string Coatstr = "Uncoated";
            double SOmm = double.NaN, HelixDeg = double.NaN, MaxRPM = double.NaN, MaxF = double.NaN;

            // Diameter, angle and length must be readable or nothing is output. Flutes and the
            // text inputs keep their local defaults when no data arrives.
            if (!DA.GetData(0, ref D)) return;
            if (!DA.GetData(1, ref angleDeg)) return;
            if (!DA.GetData(2, ref L)) return;
            DA.GetData(3, ref F);

            DA.GetData(4, ref Name);
            DA.GetData(5, ref Matstr);
            DA.GetData(6, ref Coatstr);
            DA.GetData(7, ref SOmm);
            DA.GetData(8, ref HelixDeg);
            DA.GetData(9, ref MaxRPM);
            DA.GetData(10, ref MaxF);

            D = Math.Max(0.01, D);
            L = Math.Max(1.0, L);
            F = Math.Max(1, Math.Min(8, F));
            // The included angle is kept within 10..180 degrees before it is stored and used, so 5
            // becomes 10.
            angleDeg = Math.Max(10.0, Math.Min(180.0, angleDeg));

            // Material and coating text that does not parse, ignoring case, falls back to Carbide
            // and Uncoated.
            var tool = new EndmillTool
            {
                Name = Name ?? "Chamfer Tool",
                Diameter = D,
                Length = L,
                FluteCount = F,
                ToolType = EndmillToolType.Chamfer,
                ChamferAngle = angleDeg,
                ToolMaterial = ParseEnum<ToolMaterial>(Matstr, ToolMaterial.Carbide),
                ToolCoating = ParseEnum<ToolCoating>(Coatstr, ToolCoating.Uncoated)
            };

            if (!double.IsNaN(SOmm)) tool.StickOut = Math.Max(0.5, Math.Min(L, SOmm));
            if (!double.IsNaN(HelixDeg)) tool.HelixAngle = HelixDeg;
            // Max RPM is floored at 500 here, while max feed is floored at 1.
            if (!double.IsNaN(MaxRPM)) tool.MaxRPM = Math.Max(500.0, MaxRPM);
            if (!double.IsNaN(MaxF)) tool.MaxFeed = Math.Max(1.0, MaxF);

            // Canonical generation (Geometry/Profile/TipPoint + metadata)
            Brep brep = null;
            Curve profile = null;
            Point3d tip = Point3d.Origin;

            bool generated = false;
            try
            {
                ToolGenerator.GenerateChamfer(tool, angleDeg);
                brep = tool.Geometry;
                profile = tool.Profile;
                tip = tool.TipPoint;
                // The fallback runs if the generator throws or leaves either the geometry or the
                // profile null.
                generated = (brep != null && profile != null);
            }
            catch { /* fallback below */ }

            // Fallback when the generator produced no geometry
            if (!generated)
            {
                double r = D * 0.5;
                // The cone height comes from half the included angle: zCone = r / tan(A/2). D = 6
                // with A = 90 gives 3 / tan 45° = 3, and A = 60 gives about 5.2.
                double ang = RhinoMath.ToRadians(angleDeg * 0.5);
                double zCone = r / Math.Tan(ang);

                // The half profile lies in the YZ plane: the tip on the axis, the cone edge out to
                // full radius, a straight shank up, then back to the axis. Using max(zCone, L)
                // keeps the shank top above the cone. For D = 20 and A = 10, zCone is about 114.3,
                // so the top sits at 114.3, not 30.
                var pts = new Point3d[]
                {
                    new Point3d(0.0, 0.0, 0.0),
                    new Point3d(0.0, r,   zCone),
                    new Point3d(0.0, r,   Math.Max(zCone, L)),
                    new Point3d(0.0, 0.0, Math.Max(zCone, L))
                };
                var poly = new Polyline(pts);
                profile = poly.ToNurbsCurve();

                var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
                var revSurf = RevSurface.Create(profile, axis);
                brep = Brep.CreateFromRevSurface(revSurf, true, true);

                tool.Geometry = brep;
                tool.Profile = profile;
                // The fallback tip stays at the origin, where the profile starts.
                tool.TipPoint = tip;
            }

            // Outputs
            DA.SetData(0, brep);        // Brep
            DA.SetData(1, profile);     // Profile
            DA.SetData(2, tip);         // Tip Point
            DA.SetData(3, new GH_EndmillTool(tool)); // EndmillTool
        }

        /// <summary>
        /// Generic version of the same case-insensitive parse; null or unknown text yields the
        /// fallback.
        /// </summary>
        private static T ParseEnum<T>(string s, T fallback) where T : struct
            => Enum.TryParse<T>(s, true, out var v) ? v : fallback;

        public override Guid ComponentGuid => new Guid("e5874d88-b94b-4e9c-89df-65eebb42d6d1");
        protected override Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The icon is read from an embedded resource on each access; a missing resource
                // gives a null icon.
                using (var s = asm.GetManifestResourceStream("TordeTro.Properties.Chamfer2.png"))
                {
                    return (s != null) ? new System.Drawing.Bitmap(s) : null;
                }
            }
        }
    }
}
