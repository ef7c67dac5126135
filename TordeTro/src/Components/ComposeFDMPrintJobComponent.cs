/*
 * Composes one FDM job by adding generated toolpaths and an optional end block to a copy of the
 * connected printing stream, then outputs each part and the full text. SolveInstance runs three
 * steps in a fixed order on that copy: FDMPrintJobComposer.PreparePrefix, then AppendToolpaths,
 * then AppendEndBlock when finishing is enabled. Each helper adds its text after what the step
 * before it left. The end-block steps are not inputs. They are seven flags set from the context
 * menu, saved and loaded through Write and Read, and turned into FDMEndBlockOptions at solve time.
 * Toggling a flag records an undo event and re-solves the component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Composes a single reproducible FDM job from an explicit TordeTro printing stream,
    /// a flat curve toolpath list, and optional controlled end-block postamble.
    /// </summary>
    public class ComposeFDMPrintJobComponent : GH_Component
    {
        /// <summary>
        /// End-block flags, all on by default. SolveInstance reads them only through
        /// BuildEndOptions, so they change the postamble but never the prefix or toolpath text.
        /// </summary>
        private bool _retractFilament = true;
        private bool _moveToSafeZ = true;
        private bool _homeAxes = true;
        private bool _turnOffFan = true;
        private bool _turnOffExtruder = true;
        private bool _turnOffBed = true;
        private bool _disableMotors = true;

        public ComposeFDMPrintJobComponent()
            : base(
                "Compose FDM Print Job",
                "ComposeFDM",
                "Builds a reproducible FDM print job by explicitly separating stream prefix, generated toolpaths, and optional end-block postamble.",
                "TordeTro",
                "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // SolveInstance reads inputs by position 0–3, so this registration order must match
            // those GetData indices.
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream", "Printing/FDM stream used as the source of machine and material settings.", GH_ParamAccess.item);
            p.AddCurveParameter("Toolpaths", "TP", "Ordered finalized FDM toolpaths to emit.", GH_ParamAccess.list);
            p.AddBooleanParameter("Reset Stream", "Reset", "Reinitialize the stream header from settings before composing the job.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Finalize Job", "End", "Append the configured end-block postamble after toolpaths.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Outputs are written by index 0–5 in SolveInstance, so adding or reordering outputs
            // means changing those SetData calls too.
            p.AddParameter(new Param_GCodeSettings(), "Composed Stream", "Stream", "Duplicated FDM stream with prefix, toolpaths, and optional postamble composed.", GH_ParamAccess.item);
            p.AddTextParameter("Prefix GCode", "Pre", "The initialized or preserved stream prefix before the generated toolpaths.", GH_ParamAccess.item);
            p.AddTextParameter("Toolpath GCode", "TP", "Only the G-code generated from the supplied toolpaths.", GH_ParamAccess.item);
            p.AddTextParameter("Postamble GCode", "Post", "Optional FDM end-block commands appended after the toolpaths.", GH_ParamAccess.item);
            p.AddTextParameter("GCode", "G", "Full composed FDM job text.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable job composition summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings streamWrapper = null;
            var curves = new List<Curve>();
            bool resetStream = false;
            bool finalizeJob = true;

            // If the stream or the curve list cannot be read, the solve returns with no outputs
            // set. Reset and Finalize have registered defaults, so their results are ignored and
            // the locals keep false and true.
            if (!DA.GetData(0, ref streamWrapper)) return;
            if (!DA.GetDataList(1, curves)) return;
            DA.GetData(2, ref resetStream);
            DA.GetData(3, ref finalizeJob);

            // A wrapper holding a different settings type fails this cast and gives null, so a
            // non-printing stream ends the solve with an error.
            var printingSettings = streamWrapper?.Value as PrintingGCodeSettings;
            if (printingSettings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Compose FDM Print Job requires a Printing/FDM GCode Stream.");
                return;
            }

            // Every later append writes into this duplicate, not into the connected stream object.
            var output = printingSettings.Duplicate() as PrintingGCodeSettings;
            if (output == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not duplicate the connected FDM stream.");
                return;
            }

            // Taken before PreparePrefix runs, so it describes the incoming text. It only chooses
            // the summary's wording for the prefix source.
            bool incomingPrefixExisted = output.GCode != null && !string.IsNullOrWhiteSpace(output.GCode.ToString());
            var prefix = FDMPrintJobComposer.PreparePrefix(output, resetStream);
            // Uses the active Rhino document's absolute tolerance as the toolpath precision, or
            // 0.01 when no document is open.
            double precision = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            var result = FDMPrintJobComposer.AppendToolpaths(output, curves, precision);

            // Each failed toolpath becomes a separate warning, and composing goes on with the
            // rest, so the job is still produced.
            foreach (var failure in result.FailureMessages)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Skipped failed FDM toolpath: {failure}");
            }

            // Stays empty when finishing is off, so the Post output is "" and the summary reports
            // 0 postamble lines.
            string postamble = string.Empty;
            if (finalizeJob)
            {
                postamble = FDMPrintJobComposer.AppendEndBlock(output, BuildEndOptions());
            }

            // Read only after all appends, so this text covers the prefix, the toolpaths and any
            // postamble.
            string gcode = output.GCode?.ToString() ?? string.Empty;

            DA.SetData(0, new GH_GCodeSettings(output));
            DA.SetData(1, prefix);
            DA.SetData(2, result.BlockText);
            DA.SetData(3, postamble);
            DA.SetData(4, gcode);
            DA.SetData(5, BuildSummary(
                curves.Count, result.GeneratedCount, result.SkippedCount, result.FailedCount,
                result.GeneratedLength,
                incomingPrefixExisted,
                resetStream,
                finalizeJob,
                prefix,
                result.BlockText,
                postamble,
                gcode));
        }

        /// <summary>
        /// Each item shows its flag's current value as the check state and calls the matching
        /// toggle handler when clicked.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Retract Filament", ToggleRetractFilament, true, _retractFilament);
            Menu_AppendItem(menu, "Move to Safe Z", ToggleMoveToSafeZ, true, _moveToSafeZ);
            Menu_AppendItem(menu, "Home Axes (G28)", ToggleHomeAxes, true, _homeAxes);
            Menu_AppendItem(menu, "Turn Off Fan (M107)", ToggleTurnOffFan, true, _turnOffFan);
            Menu_AppendItem(menu, "Turn Off Extruder (M104 S0)", ToggleTurnOffExtruder, true, _turnOffExtruder);
            Menu_AppendItem(menu, "Turn Off Bed (M140 S0)", ToggleTurnOffBed, true, _turnOffBed);
            Menu_AppendItem(menu, "Disable Motors (M84)", ToggleDisableMotors, true, _disableMotors);
        }

        /// <summary>
        /// These keys must match the ones Read looks up. A renamed key would silently load as the
        /// default.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("RetractFilament", _retractFilament);
            writer.SetBoolean("MoveToSafeZ", _moveToSafeZ);
            writer.SetBoolean("HomeAxes", _homeAxes);
            writer.SetBoolean("TurnOffFan", _turnOffFan);
            writer.SetBoolean("TurnOffExtruder", _turnOffExtruder);
            writer.SetBoolean("TurnOffBed", _turnOffBed);
            writer.SetBoolean("DisableMotors", _disableMotors);
            return base.Write(writer);
        }

        /// <summary>
        /// A key that is missing keeps the field's current value, so a file saved without these
        /// entries loads with every end-block step enabled.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("RetractFilament")) _retractFilament = reader.GetBoolean("RetractFilament");
            if (reader.ItemExists("MoveToSafeZ")) _moveToSafeZ = reader.GetBoolean("MoveToSafeZ");
            if (reader.ItemExists("HomeAxes")) _homeAxes = reader.GetBoolean("HomeAxes");
            if (reader.ItemExists("TurnOffFan")) _turnOffFan = reader.GetBoolean("TurnOffFan");
            if (reader.ItemExists("TurnOffExtruder")) _turnOffExtruder = reader.GetBoolean("TurnOffExtruder");
            if (reader.ItemExists("TurnOffBed")) _turnOffBed = reader.GetBoolean("TurnOffBed");
            if (reader.ItemExists("DisableMotors")) _disableMotors = reader.GetBoolean("DisableMotors");
            return base.Read(reader);
        }

        /// <summary>
        /// Copies the flag values as they are at this solve into the options object handed to
        /// AppendEndBlock.
        /// </summary>
        private FDMEndBlockOptions BuildEndOptions()
        {
            return new FDMEndBlockOptions
            {
                RetractFilament = _retractFilament,
                MoveToSafeZ = _moveToSafeZ,
                HomeAxes = _homeAxes,
                TurnOffFan = _turnOffFan,
                TurnOffExtruder = _turnOffExtruder,
                TurnOffBed = _turnOffBed,
                DisableMotors = _disableMotors
            };
        }

        private static string BuildSummary(
            int suppliedToolpaths,
            int generatedToolpaths,
            int skippedToolpaths,
            int failedToolpaths,
            double generatedLength,
            bool hadIncomingPrefix,
            bool resetStream,
            bool finalizeJob,
            string prefix,
            string toolpathBlock,
            string postamble,
            string gcode)
        {
            // Reset takes priority. With Reset true, the summary says "Regenerated" even when an
            // incoming prefix existed. Without Reset, a non-blank incoming GCode gives
            // "Preserved", otherwise "Initialized".
            string prefixSource = resetStream
                ? "Regenerated from stream settings"
                : hadIncomingPrefix
                    ? "Preserved incoming stream prefix"
                    : "Initialized from stream settings";

            // Line counts come from CountLines on each part. The part counts may not add up to the
            // total if the helpers' texts overlap or differ from the final GCode.
            return $"Prefix Source: {prefixSource}\n" +
                   $"Toolpaths Supplied: {suppliedToolpaths}\n" +
                   $"Toolpaths Generated: {generatedToolpaths}\n" +
                   $"Skipped Invalid/Short: {skippedToolpaths}\n" +
                   $"Failed: {failedToolpaths}\n" +
                   $"Generated Toolpath Length: {generatedLength:0.###}\n" +
                   $"Finalize Job: {(finalizeJob ? "Yes" : "No")}\n" +
                   $"Prefix Lines: {CountLines(prefix)}\n" +
                   $"Toolpath Lines: {CountLines(toolpathBlock)}\n" +
                   $"Postamble Lines: {CountLines(postamble)}\n" +
                   $"Total GCode Lines: {CountLines(gcode)}";
        }

        /// <summary>
        /// Counts non-empty lines, treating \r and \n both as separators and dropping empty pieces.
        /// For example, "G28\r\nM84\r\n" gives 2. Null or whitespace-only text gives 0, but a line
        /// made only of spaces inside longer text still counts.
        /// </summary>
        private static int CountLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Each toggle records the undo event before flipping the flag, so undo restores the
        /// earlier value. ExpireSolution(true) then rebuilds the postamble with the new setting.
        /// </summary>
        private void ToggleRetractFilament(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Retract Filament");
            _retractFilament = !_retractFilament;
            ExpireSolution(true);
        }

        private void ToggleMoveToSafeZ(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Move To Safe Z");
            _moveToSafeZ = !_moveToSafeZ;
            ExpireSolution(true);
        }

        private void ToggleHomeAxes(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Home Axes");
            _homeAxes = !_homeAxes;
            ExpireSolution(true);
        }

        private void ToggleTurnOffFan(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Turn Off Fan");
            _turnOffFan = !_turnOffFan;
            ExpireSolution(true);
        }

        private void ToggleTurnOffExtruder(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Turn Off Extruder");
            _turnOffExtruder = !_turnOffExtruder;
            ExpireSolution(true);
        }

        private void ToggleTurnOffBed(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Turn Off Bed");
            _turnOffBed = !_turnOffBed;
            ExpireSolution(true);
        }

        private void ToggleDisableMotors(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Disable Motors");
            _disableMotors = !_disableMotors;
            ExpireSolution(true);
        }

        /// <summary>
        /// Identifies this component in saved Grasshopper files; changing it stops existing
        /// definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("31F95C2E-2F3D-4D57-BF52-7D3768BD55F6");
        protected override Bitmap Icon => Helpers.IconLoader.Load("SquiggleScale.png");
    }
}
