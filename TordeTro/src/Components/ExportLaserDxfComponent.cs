/*
 * Prepares laser curves for DXF export on each solve but writes a file only when TriggerSave is
 * called. SolveInstance runs LaserDxfExporter.Prepare, caches the preparation and resolved path in
 * fields, and outputs the path, layer names and summary. TriggerSave later exports that cached
 * state. SavedRecently is cleared before each solve and set after a successful save.
 * AfterSolveInstance expires the layout of the ExportLaserDxfAttributes installed by
 * CreateAttributes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class ExportLaserDxfComponent : GH_Component
    {
        /// <summary>
        /// The most recent non-empty preparation and its target path, set together in SolveInstance
        /// and read by TriggerSave. A solve that returns early keeps the previous values.
        /// </summary>
        private LaserDxfExporter.PreparationSummary _cachedPreparation;
        private string _cachedFilePath;

        /// <summary>
        /// Cleared in BeforeSolveInstance and set only after a successful Export, so it stays true
        /// only until the next solve.
        /// </summary>
        internal bool SavedRecently { get; private set; }

        public ExportLaserDxfComponent()
            : base(
                name: "Export Laser DXF",
                nickname: "LaserDXF",
                description: "Export annotated laser curves to DXF using layer, color, and lineweight metadata while keeping the same curves usable for G-code generation.",
                category: "TordeTro",
                subCategory: "Laser")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Laser curves to export. Annotation metadata from Assign Laser Operations is honored when present.", GH_ParamAccess.list);
            p.AddTextParameter("Filename", "F", "Optional output filename. Defaults to the Rhino document name.", GH_ParamAccess.item);
            // Filename and directory are optional; when absent they stay null and GetExportPath
            // supplies defaults.
            p[1].Optional = true;
            p.AddTextParameter("Directory", "D", "Optional export directory. Defaults to Desktop/TordeTro_Exports.", GH_ParamAccess.item);
            p[2].Optional = true;
            p.AddTextParameter("Default Layer Prefix", "P", "Prefix used when a curve does not already specify an export layer.", GH_ParamAccess.item, "Laser");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("File Path", "FP", "Resolved DXF export path.", GH_ParamAccess.item);
            p.AddTextParameter("Layer Names", "L", "Resolved DXF layers present in the current export set.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable export summary.", GH_ParamAccess.item);
        }

        protected override void BeforeSolveInstance()
        {
            SavedRecently = false;
            base.BeforeSolveInstance();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            string inputName = null;
            string inputDirectory = null;
            var defaultLayerPrefix = "Laser";

            if (!DA.GetDataList(0, curves))
            {
                return;
            }

            // Return values are ignored because both inputs are optional.
            DA.GetData(1, ref inputName);
            DA.GetData(2, ref inputDirectory);
            if (!DA.GetData(3, ref defaultLayerPrefix))
            {
                return;
            }

            // A blank prefix falls back to "Laser"; any other prefix is trimmed before Prepare
            // uses it.
            var preparation = LaserDxfExporter.Prepare(curves, string.IsNullOrWhiteSpace(defaultLayerPrefix) ? "Laser" : defaultLayerPrefix.Trim());
            // With no valid curves, the component warns and returns before the cache is updated.
            if (preparation.CurveCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid curves were supplied for DXF export.");
                return;
            }

            _cachedPreparation = preparation;
            // Resolving the path also creates the export directory, so that happens on every
            // successful solve, not only on save.
            _cachedFilePath = GetExportPath(inputName, inputDirectory);

            // The mixed color and mixed lineweight checks only add warnings; outputs are still
            // set.
            if (preparation.MixedColorLayerCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more DXF layers contain mixed curve colors. Some controller software reads only layer color, so keep one operation/color per layer when possible.");
            }

            if (preparation.MixedLineWeightLayerCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more DXF layers contain mixed lineweights. Downstream software may flatten these to a single layer plot weight.");
            }

            DA.SetData(0, _cachedFilePath);
            DA.SetDataList(1, preparation.LayerNames);
            DA.SetData(2, preparation.BuildSummary());
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // Expiring the layout makes the custom attributes recompute their bounds after every
            // solve.
            Attributes?.ExpireLayout();
        }

        public override void CreateAttributes()
        {
            m_attributes = new ExportLaserDxfAttributes(this);
        }

        internal void TriggerSave()
        {
            // Blocks a save before any solve has filled the cache.
            if (_cachedPreparation == null || string.IsNullOrWhiteSpace(_cachedFilePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No DXF export is currently prepared.");
                return;
            }

            try
            {
                // Export failures, such as an unwritable path, become an error message and leave
                // SavedRecently unchanged.
                var result = LaserDxfExporter.Export(_cachedPreparation, _cachedFilePath);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Saved DXF: {result.FilePath} ({result.CurveCount} curve(s), {result.LayerCount} layer(s))");
                SavedRecently = true;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        private static string GetExportPath(string inputName, string inputDirectory)
        {
            // The name, from the input or the document name, loses its extension and any folder
            // part; for example, "part.3dm" becomes "part". A null document name or an empty
            // result falls back to LaserJob.
            var base_name = string.IsNullOrWhiteSpace(inputName)
                ? System.IO.Path.GetFileNameWithoutExtension(RhinoDoc.ActiveDoc?.Name ?? "LaserJob")
                : inputName;
            base_name = System.IO.Path.GetFileNameWithoutExtension(base_name);
            if (string.IsNullOrWhiteSpace(base_name))
            {
                base_name = "LaserJob";
            }

            // A blank directory becomes a TordeTro_Exports folder on the Desktop.
            var directory = string.IsNullOrWhiteSpace(inputDirectory)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TordeTro_Exports")
                : inputDirectory;

            // If the directory cannot be created, the failure is logged to the Rhino command line
            // and the Desktop itself is used, without a second check.
            try
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Failed to create DXF export directory: " + ex.Message);
                directory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // ".dxf" is always appended, since any supplied extension was stripped above.
            return System.IO.Path.Combine(directory, base_name + ".dxf");
        }

        public override Guid ComponentGuid => new Guid("f59d8976-6573-4382-8bd2-7a635c8d9688");
        protected override Bitmap Icon => IconLoader.Load("ExportLaserDxfIcon.png");
    }
}
