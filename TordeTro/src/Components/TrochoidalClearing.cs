/*
 * Reads one base curve and a clearing options object, and passes the curve, the document
 * tolerance, and the options' TrochRadius and TrochAdvance to TrochoidGenerator. Whatever curves
 * it returns become the output list.
 */
using System;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class TrochoidalClearing : GH_Component
    {
        public TrochoidalClearing() : base("Trochoidal Clearing","Troch","Generates trochoidal loops along a base toolpath.","TordeTro","Milling") {}
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Path", "P", "Base path (planar)", GH_ParamAccess.item);
            p.AddParameter(new Param_ClearingOptions(), "Options", "Opt", "Clearing options (TrochRadius/Advance used)", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Trochoids", "T", "Trochoidal loops as curves", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve? p = null;
            GH_ClearingOptions? optsIn = null;
            if (!DA.GetData(0, ref p)) return;
            // Both inputs are required; the component stops before generating if either is
            // missing.
            if (!DA.GetData(1, ref optsIn)) return;
            // A wrapper with a null Value falls back to a default ClearingOptions.
            var opts = optsIn?.Value ?? new ClearingOptions();

            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // p is non-null here because GetData succeeded for input 0.
            var loops = TrochoidGenerator.Generate(p!, tol, opts.TrochRadius, opts.TrochAdvance);
            DA.SetDataList(0, loops);
        }

        public override Guid ComponentGuid => new Guid("E4E3FC3D-1A5D-4B52-B901-0B91DA24D607");
        /// <summary>
        /// The icon is loaded from an embedded resource, and null is returned when the resource
        /// name is not found.
        /// </summary>
        protected override System.Drawing.Bitmap? Icon {
            get {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream("TordeTro.Properties.TrochoidalClear.png")) {
                    if (s != null) return new System.Drawing.Bitmap(s);
                }
                return null;
            }
        }
    }
}
