/*
 * Grasshopper component that takes a list of cutting curves and a safe height, can reorder the
 * curves, and passes them to SafeMoveHelper.InsertSafeHeightMoves to get a combined
 * cut-plus-traverse path and the separate traverse polylines. When a G-code stream is connected
 * and writing is enabled, it takes Duplicate() of the stream's settings and stores the safe height
 * on that object. It then appends the combined path through SafeMoveHelper.AppendToGCodeStream and
 * outputs that object plus a text preview. Five context-menu flags hold the component's state;
 * flipping one re-solves the component, and all five are saved and restored with the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    public class SafeheightInjector : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.tertiary; // Tertiary Milling

        // Toggles
        private bool _optimizeOrder = true;
        private bool _zAwareSorting = true;  // default ON so you get layer-first clustering
        /// <summary>
        /// Passed straight through to InsertSafeHeightMoves; this component does nothing else with
        /// it.
        /// </summary>
        private bool _prependLeadIn = true;
        /// <summary>
        /// When off, only the SM output is blanked; the traverses are still computed and still part
        /// of Combined.
        /// </summary>
        private bool _outputSeparateMoves = true;
        /// <summary>
        /// The stream output and the preview are produced only when this is on and the connected
        /// stream has a value; otherwise both are cleared.
        /// </summary>
        private bool _writeToGCodeStream = true;

        public SafeheightInjector()
          : base("Safeheight Injector", "Safeheighter",
                 "Adds safe-height hops between toolpaths; optionally writes hops + cuts into a G-code stream.",
                 "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Curves to connect with safe-height hops", GH_ParamAccess.list);
            p.AddNumberParameter("Safe Height", "SH", "Safe height for traverses", GH_ParamAccess.item, 15.0);
            p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "Stream", "Incoming G-code stream (optional)", GH_ParamAccess.item);
            // The stream is the only optional input; a missing curve list or safe height ends
            // SolveInstance before any output is set.
            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Combined", "CT", "Combined path (cuts + safe-height moves)", GH_ParamAccess.list);
            p.AddCurveParameter("Safe Moves", "SM", "Safe-height traverse polylines", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream (if provided)", GH_ParamAccess.item);
            // The preview is the whole G-code text of the updated stream, including anything
            // written upstream, not just the lines added here.
            p.AddTextParameter("GCode", "G", "G-code preview (on macOS truncated for stability; use ExportGCode for full file)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            double safe = 0;
            GH_GCodeSettings incomingGH = null;

            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref safe)) return;
            DA.GetData(2, ref incomingGH); // optional

            // Reached when the input delivers an empty list.
            if (curves == null || curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves supplied.");
                return;
            }
            // This is only a warning: a low value such as 3.0 is still used unchanged for every
            // hop.
            if (safe < 5.0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Safe height is low (< 5mm). This may risk collisions.");

            // Order handling
            List<Curve> ordered = curves;
            bool zPreSorted = false;
            // With optimize on and Z-aware on, the curves pass through unchanged and optimizeOrder
            // tells the helper to do the ordering. With optimize off, both stay as given and
            // zPreSorted stays false.
            if (_optimizeOrder)
            {
                if (_zAwareSorting)
                {
                    // Don’t re-optimize here; SafeMoveHelper handles the Z-aware ordering
                    ordered = curves;
                    zPreSorted = true;
                }
                else
                {
                    // The curves are reordered here, so the helper is told below not to reorder
                    // them again.
                    ordered = ToolpathOptimizerClass.OptimizeCurves(curves); // nearest-neighbor order
                    zPreSorted = false;
                }
            }

            // The named argument carries zPreSorted, so the helper is asked to order the curves
            // itself only when both optimize and Z-aware sorting are on.
            var result = SafeMoveHelper.InsertSafeHeightMoves(
                ordered,
                safe,
                _prependLeadIn,
                optimizeOrder: zPreSorted
            );

            DA.SetDataList(0, result.Combined);
            DA.SetDataList(1, _outputSeparateMoves ? result.SafeMoves : new List<PolylineCurve>());

            if (_writeToGCodeStream && incomingGH?.Value != null)
            {
                // A copy of the incoming settings is changed before the moves are appended, so
                // solving again does not append to the upstream stream. The copy is passed downstream.
                var plc = incomingGH.Value.Duplicate();
                // Stored on the outgoing settings so that later consumers of the stream see the
                // same height that was used for the hops.
                plc.SafeHeight = safe; // keep settings in sync
                
                // Get model absolute tolerance
                double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
                
                // tol falls back to 0.01 when no Rhino document is active, and is forwarded
                // unchanged to the append helper.
                SafeMoveHelper.AppendToGCodeStream(plc, result.Combined, tol);

                // The outgoing wrapper holds the object returned by Duplicate, not
                // incomingGH.Value.
                DA.SetData(2, new GH_GCodeSettings(plc));

                // Preview: on macOS, truncate to keep UI snappy
                string preview = plc.GCode.ToString();
                // Both the MacOSX and the Unix platform IDs pass this check. Example: a
                // 25,000-character stream previews as its first 20,000 characters plus the
                // truncation marker, while the stream output keeps all of the text.
                if ((Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix) && preview.Length > 20000)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "GCode preview truncated on macOS for stability. Use ExportGCode component to save the full file.");
                    preview = preview.Substring(0, 20000) + "\n... (truncated)";
                }
                DA.SetData(3, preview);
            }
            else
            {
                // Reached when writing is off or no stream value arrived: the stream output is set
                // to null and the preview to an empty string.
                DA.SetData(2, null);
                DA.SetData(3, string.Empty);
            }
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            var optimizeOrderItem = Menu_AppendItem(menu, "Optimize Toolpath Order: " + (_optimizeOrder ? "On" : "Off"), (sender, e) =>
            {
                // ExpireSolution(true) recomputes at once, so the outputs follow the new flag;
                // every item below uses the same pattern.
                _optimizeOrder = !_optimizeOrder; ExpireSolution(true);
            }, true, _optimizeOrder);
            // Each label and check mark is built from the field values at the time the menu is
            // created.
            optimizeOrderItem.ToolTipText = "Nearest-neighbor reordering (or Z-aware, if enabled below).";

            var zAwareItem = Menu_AppendItem(menu, "Z-aware sorting (finish Z layers first): " + (_zAwareSorting ? "On" : "Off"), (sender, e) =>
            {
                _zAwareSorting = !_zAwareSorting; ExpireSolution(true);
            }, true, _zAwareSorting);
            zAwareItem.ToolTipText = "When ON, paths are grouped by Z (within tolerance) and linked in XY per layer. Turn OFF to use nearest-neighbor only.";

            Menu_AppendItem(menu, "Prepend Lead-In: " + (_prependLeadIn ? "On" : "Off"), (sender, e) =>
            {
                _prependLeadIn = !_prependLeadIn; ExpireSolution(true);
            }, true, _prependLeadIn);

            Menu_AppendItem(menu, "Output Separate Safe Moves: " + (_outputSeparateMoves ? "On" : "Off"), (sender, e) =>
            {
                _outputSeparateMoves = !_outputSeparateMoves; ExpireSolution(true);
            }, true, _outputSeparateMoves);

            Menu_AppendItem(menu, "Write to G-code Stream: " + (_writeToGCodeStream ? "On" : "Off"), (sender, e) =>
            {
                _writeToGCodeStream = !_writeToGCodeStream; ExpireSolution(true);
            }, true, _writeToGCodeStream);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // These keys must match the ones in Read; a renamed key makes saved files load with
            // the default for that flag.
            writer.SetBoolean("opt", _optimizeOrder);
            writer.SetBoolean("zsort", _zAwareSorting);
            writer.SetBoolean("lead", _prependLeadIn);
            writer.SetBoolean("sep", _outputSeparateMoves);
            writer.SetBoolean("gcode", _writeToGCodeStream);
            return base.Write(writer);
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // TryGetBoolean leaves the field untouched when a key is missing, so a file without
            // that key keeps the initializer default of true.
            reader.TryGetBoolean("opt", ref _optimizeOrder);
            reader.TryGetBoolean("zsort", ref _zAwareSorting);
            reader.TryGetBoolean("lead", ref _prependLeadIn);
            reader.TryGetBoolean("sep", ref _outputSeparateMoves);
            reader.TryGetBoolean("gcode", ref _writeToGCodeStream);
            return base.Read(reader);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The icon is null when the embedded resource name does not resolve.
                using (var stream = asm.GetManifestResourceStream("TordeTro.Properties.Safeheight2.png"))
                {
                    return stream != null ? new System.Drawing.Bitmap(stream) : null;
                }
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved files by this GUID, so it has to stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7583b228-b503-4451-9374-4b881997c63d");
    }
}
