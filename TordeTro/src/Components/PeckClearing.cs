/*
 * Turns a planar path into a stack of Z passes for pecked clearing. The path is flattened to a
 * polyline, then the code steps from Start Z down toward Target Depth, each step no deeper than
 * the peck depth. Each step adds a vertical plunge at the first vertex and the path's XY replayed
 * at that depth. When a retract clearance is set, it also adds a lift at the last vertex. Only X
 * and Y of the path are kept; its own Z is ignored.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Parameters;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class PeckClearing : GH_Component
    {
        public PeckClearing() : base("Peck Clearing", "Peck", "Splits a path into pecking passes in Z (step-downs with retracts).", "TordeTro", "Milling") { }
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Path", "P", "Base path (planar)", GH_ParamAccess.item);
            p.AddParameter(new Param_ClearingOptions(), "Options", "Opt", "Clearing options (PeckDepth/Retract used)", GH_ParamAccess.item);
            p.AddNumberParameter("Target Depth", "Z", "Final Z depth (negative down)", GH_ParamAccess.item, -3.0);
            p.AddNumberParameter("Start Z", "Z0", "Start Z (top of stock)", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Passes", "Ps", "Pecked passes (includes retract segments)", GH_ParamAccess.list);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve path=null; GH_ClearingOptions optWrap=null; double tgtZ=-3, z0=0;
            if(!DA.GetData(0, ref path)) return; if(!DA.GetData(1, ref optWrap)) return; DA.GetData(2, ref tgtZ); DA.GetData(3, ref z0);
            var opt = optWrap?.Value ?? new ClearingOptions();
            // Flooring the step at 0.01 makes every loop iteration lower the depth, so a zero or
            // negative PeckDepth cannot loop forever.
            double peckDepth = Math.Max(0.01, opt.PeckDepth);
            double retract = Math.Max(0.0, opt.RetractClearance);
            // convert to polyline (planar)
            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var angTol = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            var poly = path.ToPolyline(tol, angTol, 0.0, double.MaxValue);
            // If the curve cannot be read as a single polyline, the original path is passed
            // through unchanged and no passes are built.
            if(!poly.TryGetPolyline(out var pl)) { DA.SetDataList(0, new List<Curve>{ path }); return; }
            var passes=new List<Curve>();
            double cur = z0;
            double depth = z0;
            // Down moves
            while(depth > tgtZ + 1e-9)
            {
                double next = Math.Max(tgtZ, depth - peckDepth);
                // vertical plunge
                var pA=pl[0]; var pB=new Point3d(pA.X, pA.Y, next);
                passes.Add(new PolylineCurve(new Polyline(new []{ new Point3d(pA.X, pA.Y, cur), pB })));
                // 2D path at next Z (project all pts to next Z)
                var seg=new Polyline();
                foreach(var p in pl) seg.Add(new Point3d(p.X, p.Y, next));
                passes.Add(new PolylineCurve(seg));
                // retract
                if(retract>0)
                {
                    passes.Add(new PolylineCurve(new Polyline(new [] { new Point3d(pl[pl.Count-1].X, pl[pl.Count-1].Y, next), new Point3d(pl[pl.Count-1].X, pl[pl.Count-1].Y, next+retract) })));
                }
                depth = next;
                // The next plunge starts from the lifted height, so after the first pass each
                // plunge begins retract above the previous level. With retract 0 it starts right
                // at that level.
                cur = next + retract;
            }
            DA.SetDataList(0, passes);
        }
        public override Guid ComponentGuid => new Guid("1A571D31-909D-41F0-B559-95F072A1F1F2");
        protected override System.Drawing.Bitmap Icon => global::TordeTro.Helpers.IconLoader.Load("PeckNew3.png");
    }
}
