/*
 * Sets the part-cooling fan on FDM printing streams only. It checks that the stream is a
 * PrintingGCodeSettings and that the speed is from 0 to 255, then stores the speed in both fan PWM
 * properties of a duplicate. A fan command is appended only when the duplicated stream already has
 * text. A missing or blank stream is initialized instead, and no command is appended here. The
 * summary reports the speed as a fraction of 255.
 */
using Grasshopper.Kernel;
using System;
using System.IO;
using System.Drawing;
using System.Reflection;

namespace TordeTro.Components;

public class SetFanSpeedComponent : GH_Component
{
    public SetFanSpeedComponent()
        : base("Set Fan Speed", "FanSpeed", "Sets the part cooling fan speed for FDM printing (0–255).", "TordeTro", "01 Stream")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "G-code stream to modify", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Fan Speed", "S", "Fan speed from 0 (off) to 255 (full power)", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "G", "Modified G-code stream with fan speed command", GH_ParamAccess.item);
        pManager.AddTextParameter("Summary", "S", "Readable fan speed command summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_GCodeSettings? gcodeGoo = null;
        // -1 lies outside the valid range, but the solve returns before validation if the fetch
        // fails.
        var speedInt = -1;
        if (!DA.GetData(0, ref gcodeGoo)) return;
        if (!DA.GetData(1, ref speedInt)) return;

        if (gcodeGoo?.Value is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid G-code stream.");
            return;
        }

        // The type pattern rejects milling or other non-printing streams and binds the typed
        // settings for the steps below.
        if (gcodeGoo.Value is not PrintingGCodeSettings printingSettings)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Set Fan Speed requires a Printing/FDM G-code stream.");
            return;
        }

        // Both limits are inclusive: 0 and 255 are accepted, and -1 or 256 are rejected.
        if (speedInt < 0 || speedInt > 255)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fan speed must be between 0 and 255.");
            return;
        }

        // 0 becomes "M107" (fan off), and any other speed becomes M106 with an S value, for
        // example 128 gives "M106 S128".
        var command = speedInt == 0 ? "M107" : $"M106 S{speedInt}";
        // The as-cast gives null if Duplicate returns some other settings type. That case is
        // reported as an error.
        var modifiedSettings = printingSettings.Duplicate() as PrintingGCodeSettings;
        if (modifiedSettings == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not duplicate the connected FDM stream.");
            return;
        }

        // Both the default and the active PWM take the new speed, so later stream operations that
        // read either property see it.
        modifiedSettings.DefaultFanPwm = speedInt;
        modifiedSettings.ActiveFanPwm = speedInt;
        var streamWasNewlyInitialized = false;
        // The property pattern matches a null GCode, and the whitespace check matches an empty
        // stream. Either case triggers initialization.
        if (modifiedSettings.GCode is not { } gcode || string.IsNullOrWhiteSpace(gcode.ToString()))
        {
            modifiedSettings.InitializeGCodeStream();
            streamWasNewlyInitialized = true;
        }

        // The command is appended only to a stream that already had text before this component
        // ran.
        if (!streamWasNewlyInitialized)
        {
            modifiedSettings.GCode!.AppendLine(command);
        }

        DA.SetData(0, new GH_GCodeSettings(modifiedSettings));
        // The percentage uses the P0 format with the current culture. For example, 128 gives 128 /
        // 255 ≈ 0.502, shown as about 50 %.
        DA.SetData(1, speedInt == 0
            ? "Fan turned off. Appended: M107"
            : $"Fan speed set to {speedInt}/255 ({speedInt / 255.0:P0}). Appended: {command}");
    }

    public override Guid ComponentGuid => new Guid("A0C5A841-3C47-4A29-91F7-96588F8F9BA1");
    protected override Bitmap? Icon
    {
        get
        {
            var a = Assembly.GetExecutingAssembly();
            var resName = "TordeTro.Properties.FanSpeedB.png";
            using var s = a.GetManifestResourceStream(resName);
            if (s != null){
                return new Bitmap(s);
            }
            return null;
        }
    }
}
