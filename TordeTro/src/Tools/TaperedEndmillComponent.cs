#nullable enable
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Linq;
using TordeTro.Parameters;

namespace TordeTro.Tools
{
    /// <summary>
    /// Generates a tapered endmill with either:
    ///   • Ball‐point tip  (hemispherical cap radius = 0.5 * Dtip)
    ///   • Square‐point tip (flat disk radius = 0.5 * Dtip)
    ///
    /// Dmax  = shank diameter (steepest taper side)
    /// Dtip  = diameter at the very tip (flat for square, hemisphere for ball)
    /// A     = taper angle measured from the tool axis (e.g. 3°)
    /// L     = overall (user-input) length; profile auto-adjusts if too short for (Dmax - Dtip)
    ///
    /// Profile is built from the tip center up to the top disk, then revolved about +Z.
    /// For Ball‐tip, the top of the hemisphere lies exactly at z = Dtip/2.
    /// </summary>
    public class TaperedEndmillComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        private bool _ballPointTip = true;   // default: ball tip (toggleable)
        private bool _holdDmax     = true;    // default: hold Dmax ON

        public TaperedEndmillComponent()
            : base("Tapered Endmill", "Tapered",
                "Generates a tapered endmill. Tip can be Ball (hemisphere) or Square.",
                "TordeTro", "Milling")
        {
        }

        public override Guid ComponentGuid => new Guid("4e1b3f0d-2d7c-41c8-8a5e-2f7a5f24b0a2");
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using var s = asm.GetManifestResourceStream("TordeTro.Properties.Flatend.png");
                return s != null ? new System.Drawing.Bitmap(s) : null;
            }
        }
        public override bool Write(GH_IO.Serialization.GH_IWriter w)
        {
            w.SetBoolean("BallTip", _ballPointTip);
            w.SetBoolean("HoldDmax", _holdDmax);
            return base.Write(w);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader r)
        {
            // Use capture locals — can’t pass fields of this object through the reader directly
            var b = _ballPointTip;
            // ItemExists is checked first, so files saved without these keys keep the field
            // defaults.
            if (r.ItemExists("BallTip") && r.TryGetBoolean("BallTip", ref b))
                _ballPointTip = b;

            var h = _holdDmax;
            if (r.ItemExists("HoldDmax") && r.TryGetBoolean("HoldDmax", ref h))
                _holdDmax = h;

            return base.Read(r);
        }


        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "Tip: Ball point (hemisphere)", (s, e) => { _ballPointTip = true; ExpireSolution(true); },
                            enabled: true, _ballPointTip);
            Menu_AppendItem(menu, "Tip: Square point", (s, e) => { _ballPointTip = false; ExpireSolution(true); },
                            enabled: true, !_ballPointTip);

            Menu_AppendSeparator(menu);
            // This item toggles the setting. It is stored by Write but not read by SolveInstance,
            // which always auto-extends.
            Menu_AppendItem(menu, "Hold Dmax (auto-extend length)", (s, e) => { _holdDmax = !_holdDmax; ExpireSolution(true); },
                            enabled: true, _holdDmax);
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("Max Diameter", "Dmax", "Widest diameter (shank diameter)", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Tip Diameter", "Dtip", "Diameter at the tip (ball or square)", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Taper Angle (°)", "A", "Angle FROM the tool axis (e.g. 3°)", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Overall Length", "L", "Overall tool length (mm)", GH_ParamAccess.item, 40.0);
            p.AddIntegerParameter("Flutes", "F", "Number of flutes", GH_ParamAccess.item, 2);
            p.AddTextParameter("Tool Name", "N", "Optional name", GH_ParamAccess.item, "Tapered Endmill");
            // optional extras
            p.AddNumberParameter("StickOut (mm)", "SO", "Exposed length from collet (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Helix Angle (°)", "HX", "Helix angle (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Max RPM", "MaxRPM", "Machine/tool RPM limit (optional)", GH_ParamAccess.item);
            p.AddNumberParameter("Max Feed (mm/min)", "MaxF", "Machine/tool feed limit (optional, mm/min)", GH_ParamAccess.item);

            p[6].Optional = true;
            p[7].Optional = true;
            p[8].Optional = true;
            p[9].Optional = true;

        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Endmill Brep", "B", "Solid of the tool", GH_ParamAccess.item);
            p.AddCurveParameter("Profile", "Pr", "Half profile used for revolve", GH_ParamAccess.item);
            p.AddPointParameter("Tip Point", "Tp", "Tool tip (center) point", GH_ParamAccess.item);
            p.AddParameter(new Parameters.Param_EndmillTool(), "Tool", "T", "Structured endmill tool object", GH_ParamAccess.item);

        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double Dmax = 10.0, Dtip = 2.0, angDeg = 3.0, L = 40.0;
            int flutes = 2;
            string name = "Tapered Endmill";

            // Read inputs
            double stickOut = double.NaN, helixAngle = double.NaN, maxRPM = double.NaN, maxFeed = double.NaN;
            if (!DA.GetData(0, ref Dmax)) return;
            if (!DA.GetData(1, ref Dtip)) return;
            if (!DA.GetData(2, ref angDeg)) return;
            if (!DA.GetData(3, ref L)) return;
            DA.GetData(4, ref flutes);
            DA.GetData(5, ref name);
            DA.GetData(6, ref stickOut);
            DA.GetData(7, ref helixAngle);
            DA.GetData(8, ref maxRPM);
            DA.GetData(9, ref maxFeed);

            // Basic validation
            Dmax = Math.Max(0.1, Dmax);
            // Clamping Dtip to at most Dmax keeps rShank - rTipCenter non-negative, so the taper
            // never runs downward.
            Dtip = Math.Max(0.01, Math.Min(Dtip, Dmax));
            L = Math.Max(1.0, L);
            flutes = Math.Max(1, Math.Min(8, flutes));
            // The lower bound keeps tanA away from zero, so zAtShank stays finite. The upper bound
            // limits how steep the flank can get.
            angDeg = Math.Max(0.1, Math.Min(45.0, angDeg)); // keep sane

            // Radii
            double rShank = 0.5 * Dmax;                         // shank radius (steepest)
            double rTipCenter = 0.5 * Dtip;                      // tip center radius (ball or flat)

            // Taper geometry
            double tanA = Math.Tan(RhinoMath.ToRadians(angDeg)); // dR/dz
            // Ball tip: the hemisphere centre and the taper start sit at z = r_tip, so the taper
            // begins where the cap's equator meets it. Square tip: the flat disk and the taper
            // both start at z = 0.
            double zTipCenter = _ballPointTip ? rTipCenter : 0.0; // ball center sits at +r_tip; flat disk sits at 0
            // Height needed for the radius to grow from r_tip to r_shank at slope tanA. Example:
            // Dmax 10, Dtip 2, A 3° gives (5 - 1) / 0.0524 ≈ 76.3, which already exceeds the
            // default L of 40.
            double zAtShank = (rShank - rTipCenter) / tanA;        // z where radius == rShank
            double zNeeded = zTipCenter + zAtShank;                // total length to hit Dmax
            // The profile never ends short of Dmax. If L is too small it is ignored, and zTop
            // becomes the length that actually reaches the shank.
            double zTop = Math.Max(L, zNeeded);                    // actual sketched height of top disk
            // This is positive only when L is larger than zNeeded. The extra height then becomes a
            // straight vertical shank segment above the taper.
            double autoExtend = Math.Max(0.0, zTop - zNeeded);     // how much we had to auto-extend

            // ------------------------
            // Build profile (XZ plane)
            // ------------------------
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            Curve? tipCurve = null;

            if (_ballPointTip)
            {
                // The plane's X axis is +Y and its Y axis is -Z, so the quarter arc sweeps from
                // the side point down toward the axis. The check below puts the start at the
                // lowest point.
                var arcPlane = new Plane(new Point3d(0.0, 0.0, rTipCenter), Vector3d.YAxis, -Vector3d.ZAxis);
                var tipArc = new Arc(arcPlane, radius: rTipCenter, angleRadians: RhinoMath.HalfPI);
                var nc = tipArc.ToNurbsCurve(); // from (0,0) up to (r_tip, z=r_tip)
                // The joined profile has to run from the axis upward, so its segments connect end
                // to start.
                if (nc.PointAtStart.Z > nc.PointAtEnd.Z)
                    nc.Reverse();
                tipCurve = nc;
            }
            else
            {
                // Flat tip at z=0: a radial segment from the axis out to r_tip
                tipCurve = new Line(new Point3d(0.0, 0.0, 0.0), new Point3d(0.0, rTipCenter, 0.0)).ToNurbsCurve();
            }

            // Diagonal taper: from tip boundary (r=rTipCenter) to shank disk nose (r=rShank)
            var pTipBoundary = new Point3d(0.0, rTipCenter, zTipCenter); // left end of diagonal
            var pShankEdge = new Point3d(0.0, rShank, zTipCenter + zAtShank);  // right end (nose of shank disk)
            var diag = new Line(pTipBoundary, pShankEdge).ToNurbsCurve();

            // Optional vertical segment if we auto-extended length
            Curve? vertExtendSeg = null;
            if (autoExtend > 0.0)
            {
                var pTop = new Point3d(0.0, rShank, zTop);
                vertExtendSeg = new Line(pShankEdge, pTop).ToNurbsCurve();
            }

            // Top disk
            var shankTopEdge = new Line(new Point3d(0.0, 0.0, zTop), new Point3d(0.0, rShank, zTop)).ToNurbsCurve();
            // After the reverse this edge runs from the shank edge back to the axis, which closes
            // the profile onto the revolve axis.
            shankTopEdge.Reverse();

            // Compose & join profile (from axis to top, then back). A tip as wide as the shank
            // leaves no taper: the zero-length diagonal gives no curve and is left out.
            Curve[] parts = diag == null
                ? new Curve[] { tipCurve! }
                : new Curve[] { tipCurve!, diag };

            if (vertExtendSeg != null)
                parts = parts.Concat(new[] { vertExtendSeg }).ToArray();

            // The top edge has to come last because it returns to the axis. Putting it anywhere
            // else would break the end-to-start chain that BridgeIfGap and JoinCurves rely on.
            parts = parts.Concat(new[] { shankTopEdge }).ToArray();

            // bridge any tiny gaps between consecutive curves
            parts = BridgeIfGap(parts, tol);

            // Join into one profile (best effort), else fallback polyline
            var joined = Curve.JoinCurves(parts, tol);
            // If the join fails, the fallback connects segment endpoints with a polyline. The ball
            // arc then becomes a single chord.
            Curve profile = (joined != null && joined.Length > 0)
                ? joined[0]
                : (parts.Length == 1 ? parts[0] : new PolylineCurve(parts.Select(c => c.PointAtStart).Append(parts.Last().PointAtEnd)));

            // ------------------------
            // Revolve → Brep (solid)
            // ------------------------
            var revAxis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
            var rev = RevSurface.Create(profile, revAxis);
            // Both flags ask for capped ends. The profile starts and ends on the axis, so the
            // revolved result is closed.
            Brep solid = Brep.CreateFromRevSurface(rev, true, true);

            var tipPoint = new Point3d(0.0, 0.0, 0.0); // tip center at origin

            var tool = new EndmillTool
            {
                Name = name ?? "Tapered Endmill",
                Diameter = Dmax,         // shank D
                Length = zTop,            // record actual overall length used
                FluteCount = flutes,
                ToolType = EndmillToolType.Tapered,
                TaperAngleDeg = angDeg,
                TipType = _ballPointTip ? TaperedTipType.Ball : TaperedTipType.Flat,
                TipRadius = rTipCenter,
                TipDiameter = Dtip,
                Geometry = solid,
                Profile = profile,
                TipPoint = tipPoint
            };

            // StickOut is clamped to the range 0.5 to zTop, so it can never exceed the length
            // actually built.
            if (!double.IsNaN(stickOut)) tool.StickOut = Math.Max(0.5, Math.Min(zTop, stickOut));
            if (!double.IsNaN(helixAngle)) tool.HelixAngle = helixAngle;
            if (!double.IsNaN(maxRPM)) tool.MaxRPM = Math.Max(500.0, maxRPM);
            if (!double.IsNaN(maxFeed)) tool.MaxFeed = Math.Max(1.0, maxFeed);



            // ------------------------
            // Outputs
            // ------------------------
            DA.SetData(0, solid);
            DA.SetData(1, profile);
            DA.SetData(2, tipPoint);
            DA.SetData(3, new GH_EndmillTool(tool));
        }

        /// <summary>
        /// Inserts a straight connector wherever a segment's end and the next segment's start are
        /// more than 2×tol apart. Returns the input unchanged when there are fewer than two
        /// segments.
        /// </summary>
        private static Curve[] BridgeIfGap(Curve[] parts, double tol)
        {
            if (parts == null || parts.Length < 2) return parts;
            var list = new System.Collections.Generic.List<Curve>();
            Point3d prevEnd = parts[0].PointAtEnd;
            list.Add(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                var nextStart = parts[i].PointAtStart;
                if (prevEnd.DistanceTo(nextStart) > tol * 2.0)
                {
                    list.Add(new Line(prevEnd, nextStart).ToNurbsCurve());
                }
                list.Add(parts[i]);
                prevEnd = parts[i].PointAtEnd;
            }
            return list.ToArray();
        }
    }
}
