/*
 * Grasshopper component that takes a G-code stream object, reports its settings as text and
 * outputs its G-code, optionally moved by a point. SolveInstance duplicates the incoming settings
 * first, so every later step reads and edits the copy only. The summary is built from the shared
 * base fields, then from the fields of whichever settings subclass matches the runtime type. When
 * a point is given, each stream line passes through UpdateCoordinateInLine once per axis, which
 * adds the point's coordinates to the first X, Y and Z values before the text is sent out.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using TordeTro.Helpers;
using System.Text;
using System.Globalization;

namespace TordeTro
{
    public class UseGCodeSettingsComponent : GH_Component
    {
        /// <summary>
        /// Registers the component under the TordeTro tab in the 01 Stream group, with the display
        /// name and nickname shown on the canvas.
        /// </summary>
        public UseGCodeSettingsComponent()
            : base("Use GCode Stream", "UseGCode",
                  "Uses the G-code stream.",
                  "TordeTro", "01 Stream")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is required: without it SolveInstance stops with an error and sets no
            // outputs.
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
            // Input 1 is used as a translation, not as an absolute origin: its X, Y and Z are
            // added to the coordinates already in the stream.
            pManager.AddPointParameter("Update WCS", "WCS", "Optional new working coordinate system origin", GH_ParamAccess.item);
            // Marking it optional lets the component solve with only a stream connected;
            // DA.GetData then returns false and the stream passes through unchanged.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output 0 carries the summary text and output 1 the full G-code string; SolveInstance
            // fills them by these indexes.
            pManager.AddTextParameter("Settings", "Info", "Information about the G-code settings", GH_ParamAccess.item);
            pManager.AddTextParameter("GCode", "GCode", "The generated G-code", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcodeSettingsW = null;
            // When the input is missing or cannot be converted, the component reports an error and
            // leaves both outputs unset.
            if (!DA.GetData(0, ref gcodeSettingsW))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get G-code settings");
                return;
            }

            // Duplicate is overridden per settings type (the waterjet one rebuilds its own class),
            // so the pattern switch below can still match the copy's subclass.
            var baseSettings = gcodeSettingsW.Value.Duplicate();
            var sb = new System.Text.StringBuilder();

            // These base lines appear for every settings type; the subclass lines follow them.
            sb.AppendLine($"Feed Rate: {baseSettings.FeedRate}");
            sb.AppendLine($"Coord Mode: {baseSettings.CoordMode}");
            sb.AppendLine($"Plane: {baseSettings.Plane}");
            sb.AppendLine($"Units: {baseSettings.Unit}");
            sb.AppendLine($"Safe Height: {baseSettings.SafeHeight}");
            // The format 0.### shows up to three decimals and drops trailing zeros, so 12.5 prints
            // as 12.5 and 1.23456 prints as 1.235.
            sb.AppendLine($"Current Position: X{baseSettings.CurrentPosition.X:0.###}, Y{baseSettings.CurrentPosition.Y:0.###}, Z{baseSettings.CurrentPosition.Z:0.###}");

            // Cases test the runtime type in order and the first match wins; a settings type that
            // matches no case gets only the base lines above.
            switch (baseSettings)
            {
                case MillingGCodeSettings milling:
                    sb.AppendLine($"Spindle Speed: {milling.SpindleSpeed}");
                    sb.AppendLine($"Coolant Mode: {milling.CoolantState}");
                    sb.AppendLine($"Arc Fitting: {(milling.EnableArcFitting ? "On" : "Off")} (Tol {milling.ArcFitTolerance:0.###})");
                    // The three engagement values are listed only while the modifier is on.
                    if (milling.EnableEngagementFeedModifier)
                    {
                        sb.AppendLine("Engagement Feed Mod: On");
                        sb.AppendLine($"  WOC Fraction: {milling.AssumedRadialWidthFraction:0.###}");
                        sb.AppendLine($"  Min Scale @ Slot: {milling.MinFeedScaleAtFullSlot:0.###}");
                        sb.AppendLine($"  Exponent: {milling.EngagementExponent:0.###}");
                    }
                    else
                    {
                        sb.AppendLine("Engagement Feed Mod: Off");
                    }
                    // Tool lines are skipped when no tool is assigned, so the summary never reads
                    // members of a null tool.
                    if (milling.Tool is not null)
                    {
                        sb.AppendLine($"Tool Name: {milling.Tool.Name}");
                        sb.AppendLine($"Tool Diameter: {milling.Tool.Diameter}");
                        sb.AppendLine($"Tool Length: {milling.Tool.Length}");
                        sb.AppendLine($"Flute Count: {milling.Tool.FluteCount}");
                    }
                    break;

                case PrintingGCodeSettings printing:
                    sb.AppendLine($"Bed Temp: {printing.BedTemp}");
                    sb.AppendLine($"Extruder Temp: {printing.ExtruderTemp}");
                    sb.AppendLine($"Filament Ø: {printing.FilamentDiameter}");
                    sb.AppendLine($"Nozzle Ø: {printing.NozzleDiameter}");
                    sb.AppendLine($"Layer Height: {printing.LayerHeight}");
                    // A width of zero or below prints as auto; for example, 0 gives auto and 0.45
                    // gives 0.45.
                    sb.AppendLine($"Extrusion Width: {(printing.ExtrusionWidth > 0 ? printing.ExtrusionWidth.ToString("0.###") : "auto")}");
                    sb.AppendLine($"Flow Multiplier: {printing.FlowMultiplier:0.###}");
                    // With the automatic rate on, the shown value comes from
                    // GetEffectiveMaxVolumetricRate and is labelled with the material, not taken
                    // from the stored MaxVolumetricRate.
                    if (printing.AutoMaxVolumetric)
                        sb.AppendLine($"Max Volumetric: auto ≈ {printing.GetEffectiveMaxVolumetricRate():0.###} mm^3/s ({printing.Material})");
                    else
                        sb.AppendLine($"Max Volumetric: {printing.MaxVolumetricRate:0.###} mm^3/s");

                    sb.AppendLine($"E Mode: {(printing.UseRelativeExtrusion ? "Relative (M83)" : "Absolute (M82)")}");
                    sb.AppendLine($"Include Homing: {(printing.IncludeHoming ? "On" : "Off")}");
                    sb.AppendLine($"Travel via Safe Height: {(printing.UseSafeHeightForTravels ? "On" : "Off")}");
                    // Negative fan values stand for not set and print as Unset; 0 and above print
                    // as the stored number.
                    sb.AppendLine($"Default Fan: {(printing.DefaultFanPwm < 0 ? "Unset" : printing.DefaultFanPwm.ToString())}");
                    sb.AppendLine($"Active Fan: {(printing.ActiveFanPwm < 0 ? "Unset" : printing.ActiveFanPwm.ToString())}");
                    // NaN marks an unset active extruder temperature.
                    sb.AppendLine($"Active Extruder Temp: {(double.IsNaN(printing.ActiveExtruderTemp) ? "Unset" : printing.ActiveExtruderTemp.ToString("0.###"))}");
                    
                    // The retraction details appear only while retraction is on, and each Z-hop,
                    // coasting or wipe line appears only when its distance is above zero.
                    if (printing.EnableRetraction)
                    {
                        sb.AppendLine($"Retraction: On ({printing.RetractionLength:0.###}mm @ {printing.RetractionSpeed:0.###} mm/min, min travel {printing.MinTravelBeforeRetract:0.###}mm)");
                        if (printing.ZHopHeight > 0)
                            sb.AppendLine($"  Z-hop: {printing.ZHopHeight:0.###}mm @ {printing.ZHopSpeed:0.###} mm/min");
                        if (printing.CoastingDistance > 0)
                            sb.AppendLine($"  Coasting: {printing.CoastingDistance:0.###}mm");
                        if (printing.WipeDistance > 0)
                            sb.AppendLine($"  Wipe: {printing.WipeDistance:0.###}mm");
                    }
                    
                    sb.AppendLine($"Corner Comp: {(printing.EnableCornerCompensation ? "On" : "Off")}");
                    if (printing.EnableCornerCompensation)
                    {
                        sb.AppendLine($"  Angle ≥ {printing.CornerAngleThresholdDeg:0.###}°, Speed×{printing.CornerSpeedScale:0.###}, Flow×{printing.CornerFlowScale:0.###}");
                    }
                    sb.AppendLine($"Arc Fitting: {(printing.EnableArcFittingFDM ? "On" : "Off")} (Tol {printing.ArcFitToleranceFDM:0.###})");

                    break;

                case LaserCuttingGCodeSettings laser:
                    sb.AppendLine($"Laser Power: {laser.LaserPower:0.###}");
                    sb.AppendLine($"Feed Rate: {laser.FeedRate:0.###}");
                    // KerfWidth is called as a method, so the printed kerf is computed from the
                    // laser settings when the summary is built.
                    sb.AppendLine($"Kerf Comp: {(laser.EnableKerfCompensation ? "On" : "Off")} ({laser.KerfSide}) Kerf≈{laser.KerfWidth():0.###}mm");
                    sb.AppendLine($"Corner Comp: {(laser.EnableCornerCompensation ? "On" : "Off")} (Angle≥{laser.CornerAngleThresholdDeg:0.###}°, Power×{laser.CornerPowerScale:0.###}, Speed×{laser.CornerSpeedScale:0.###})");
                    sb.AppendLine($"Lead In/Out: {(laser.EnableLeadInOut ? "On" : "Off")} (In {laser.LeadInLength:0.###}, Out {laser.LeadOutLength:0.###})");
                    // The dwell line is left out when the dwell is zero or negative, and the
                    // material line when the material is blank or whitespace.
                    if (laser.PierceDwellMs > 0) sb.AppendLine($"Pierce Dwell: {laser.PierceDwellMs} ms");
                    if (!string.IsNullOrWhiteSpace(laser.Material))
                        sb.AppendLine($"Material: {laser.Material} ({laser.Thickness:0.###} mm)");
                    break;

                case DragKnifeGCodeSettings drag:
                    sb.AppendLine($"Knife Offset: {drag.KnifeOffset:0.###}");
                    sb.AppendLine($"Cut Depth: {drag.CutDepth:0.###}");
                    sb.AppendLine($"Lift Between Paths: {(drag.LiftBetweenPaths ? "On" : "Off")}");
                    sb.AppendLine($"Oscillation: {(drag.EnableOscillation ? "On" : "Off")}");
                    if (drag.EnableOscillation)
                    {
                        sb.AppendLine($"  Timing: {(drag.OscillationBeforePlunge ? "Before plunge" : "After plunge")}");
                        // Blank or whitespace commands print as (unset).
                        sb.AppendLine($"  On Cmd: {(string.IsNullOrWhiteSpace(drag.OscillationOnCommand) ? "(unset)" : drag.OscillationOnCommand)}");
                        sb.AppendLine($"  Off Cmd: {(string.IsNullOrWhiteSpace(drag.OscillationOffCommand) ? "(unset)" : drag.OscillationOffCommand)}");
                    }
                    break;

                case TangentialKnifeGCodeSettings tk:
                    sb.AppendLine($"Cut Depth: {tk.CutDepth:0.###}");
                    sb.AppendLine($"Lift Between Paths: {(tk.LiftBetweenPaths ? "On" : "Off")}");
                    sb.AppendLine($"Rotation Axis: {tk.RotationAxisLetter}");
                    sb.AppendLine($"Angle Offset: {tk.AngleOffsetDegrees:0.###} deg");
                    // UseUnsignedAngles selects which of the two printed ranges is reported.
                    sb.AppendLine($"Angle Range: {(tk.UseUnsignedAngles ? "0..360" : "-180..180")}");
                    sb.AppendLine($"Invert Rotation: {(tk.InvertRotationDirection ? "On" : "Off")}");
                    sb.AppendLine($"Lift At Sharp Turns: {(tk.LiftAtSharpTurns ? "On" : "Off")} (>{tk.SharpTurnAngleDegrees:0.###} deg)");
                    sb.AppendLine($"Oscillation: {(tk.EnableOscillation ? "On" : "Off")}");
                    if (tk.EnableOscillation)
                    {
                        sb.AppendLine($"  Timing: {(tk.OscillationBeforePlunge ? "Before plunge" : "After plunge")}");
                        sb.AppendLine($"  On Cmd: {(string.IsNullOrWhiteSpace(tk.OscillationOnCommand) ? "(unset)" : tk.OscillationOnCommand)}");
                        sb.AppendLine($"  Off Cmd: {(string.IsNullOrWhiteSpace(tk.OscillationOffCommand) ? "(unset)" : tk.OscillationOffCommand)}");
                    }
                    break;

                case WaterjetGCodeSettings jet:
                                        sb.AppendLine($"Water Pressure: {jet.WaterPressure:0.###}");
                                        sb.AppendLine($"Pierce: {jet.PierceType} ({jet.PierceDwellSeconds:0.###}s)");
                                        sb.AppendLine($"Quality: {jet.DefaultQuality}");
                                        sb.AppendLine($"Kerf Comp: {(jet.EnableKerfCompensation ? "On" : "Off")} ({jet.KerfSide})");
                                        // The kerf model is printed as its formula, which
                                        // WaterjetGCodeWriter.KerfWidthAtFeed evaluates at the
                                        // quality-scaled feed.
                                        sb.AppendLine($"  Kerf Model: {jet.KerfA:0.###} + {jet.KerfB:0.###} * Feed^{jet.KerfExp:0.###}");
                                        sb.AppendLine($"Taper Comp: {(jet.EnableTaperCompensation ? "On" : "Off")} (R<{jet.TaperMinRadius:0.###}, Scale {jet.TaperMinScale:0.###})");
                                        sb.AppendLine($"Auto Tabs: {(jet.EnableAutoTabs ? "On" : "Off")} (Interval {jet.TabInterval:0.###}, Length {jet.TabLength:0.###})");
                                        // The jet commands are quoted so empty or space-padded
                                        // values stay visible.
                                        sb.AppendLine($"Jet Cmds: On '{jet.JetOnCommand}', Off '{jet.JetOffCommand}'");
                                        break;

            }

            Point3d pt = Point3d.Unset;
            // GetData returns false when the optional point is not connected, and pt stays
            // Point3d.Unset; nothing is shifted then.
            bool pointSupplied = DA.GetData(1, ref pt);
            if (pointSupplied)
            {
                var offset = new Vector3d(pt.X, pt.Y, pt.Z);
                // The text is split at each CR and at each LF separately, and each piece is
                // rewritten and joined again with AppendLine.
                string[] gcodeLines = baseSettings.GCode.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.None);
                var updated = new StringBuilder();
                foreach (string line in gcodeLines)
                {
                    string newLine = line;
                    // Each axis gets its own call, so a line keeps the axes it lacks: with offset
                    // (1, 2, 3), G1 X10.5 Y2 becomes G1 X11.50 Y4.00 and gets no Z.
                    newLine = UpdateCoordinateInLine(newLine, 'X', offset.X);
                    newLine = UpdateCoordinateInLine(newLine, 'Y', offset.Y);
                    newLine = UpdateCoordinateInLine(newLine, 'Z', offset.Z);
                    updated.AppendLine(newLine);
                }
                // The shifted text is assigned to the duplicate of the input settings, so the output
                // below reads the shifted stream and the upstream stream stays as it was.
                baseSettings.GCode = updated;
            }

            string gcodeString = baseSettings.GCode.ToString();
            // The warning is raised only on macOS or Unix, and only for text over 50000 characters
            // or text that already ends in an ellipsis; the output is set either way.
            if ((Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix) &&
                (gcodeString.Length > 50000 || gcodeString.EndsWith("...") || gcodeString.EndsWith("…")))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "GCode output may be truncated in Grasshopper panels on macOS. Use ExportGCode for safe saving.");
            }

            // Trim drops the trailing newline left by the last AppendLine.
            DA.SetData(0, sb.ToString().Trim());
            DA.SetData(1, gcodeString);
        }

        private static string UpdateCoordinateInLine(string line, char coordinate, double offset)
        {
            // IndexOf finds only the first occurrence of the letter anywhere in the line, so later
            // occurrences stay as they were.
            int index = line.IndexOf(coordinate);
            if (index >= 0)
            {
                int start = index + 1;
                int end = start;
                // The number is taken as the run of digits, dots and minus signs right after the
                // letter: X-3.5 yields -3.5, and a space right after the letter yields an empty
                // run.
                while (end < line.Length && (char.IsDigit(line[end]) || line[end] == '.' || line[end] == '-'))
                {
                    end++;
                }
                string num = line.Substring(start, end - start);
                // Invariant culture reads a dot as the decimal separator under any system locale;
                // if parsing fails, as with an empty run, the line is returned unchanged.
                if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                {
                    double newVal = val + offset;
                    // F2 rounds to two decimals, so X1.2345 shifted by 0 becomes X1.23.
                    string newNum = newVal.ToString("F2", CultureInfo.InvariantCulture);
                    line = line.Substring(0, start) + newNum + line.Substring(end);
                }
            }
            return line;
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it has to
        /// stay the same.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("9b45b217-27c7-44b7-af5a-0b63afa66c5a");

        protected override Bitmap Icon =>
            IconLoader.Load("UseGCodeIcon.png");
    }
}
