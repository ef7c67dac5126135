/*
 * Appends one coolant M-code to a copy of a G-code settings stream. The integer mode picks mist
 * (M07), flood (M08) or off (M09). Any other value raises an error and sets no outputs. A summary
 * names the mode and the appended command.
 */
using Grasshopper.Kernel;
using System;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace TordeTro.Components;

public class SetCoolantCommand : GH_Component
{
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    public SetCoolantCommand()
        : base("Set Coolant Command", "Coolant", "Sets the coolant command (M07 mist, M08 flood, M09 off) in the G-code stream.", "TordeTro", "01 Stream")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "G-code settings stream to modify", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Coolant Mode", "C", "0 = Mist (M07), 1 = Flood (M08), 2 = Off (M09)", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "G", "Modified G-code settings stream with coolant command", GH_ParamAccess.item);
        pManager.AddTextParameter("Summary", "S", "Readable coolant command summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_GCodeSettings? gcodeGoo = null;
        // -1 matches none of the modes, but the solve returns before the switch if the fetch
        // fails.
        var mode = -1;

        if (!DA.GetData(0, ref gcodeGoo)) return;
        if (!DA.GetData(1, ref mode)) return;

        if (gcodeGoo == null || gcodeGoo.Value == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid G-code settings.");
            return;
        }

        // The mode maps directly to a command, for example 1 gives "M08". Unmapped values give
        // null, which is rejected below.
        string? cmd = mode switch
        {
            0 => "M07",
            1 => "M08",
            2 => "M09",
            _ => null
        };

        if (cmd == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Coolant mode must be 0 (Mist), 1 (Flood), or 2 (Off).");
            return;
        }

        // The line is appended to a duplicate, so the incoming stream keeps its text.
        var settings = gcodeGoo.Value.Duplicate();
        settings.GCode.AppendLine(cmd);

        DA.SetData(0, new GH_GCodeSettings(settings));
        DA.SetData(1, $"Coolant mode set to {ModeName(mode)}. Appended: {cmd}");
    }

    /// <summary>
    /// This repeats the mapping used for the command. It is only reached with modes 0 to 2, because
    /// invalid modes return earlier.
    /// </summary>
    private static string ModeName(int mode) => mode switch
    {
        0 => "Mist",
        1 => "Flood",
        2 => "Off",
        _ => "Unknown"
    };

    public override Guid ComponentGuid => new("F41D5D9B-938F-441B-AB1F-4FCAD45ACB00");
    /// <summary>
    /// The icon is read from an embedded PNG by manifest resource name. If that resource is not
    /// found, there is no icon.
    /// </summary>
    protected override Bitmap? Icon
    {
        get
        {
            var a = Assembly.GetExecutingAssembly();
            var resName = "TordeTro.Properties.CoolantToggle.png";
            using var s = a.GetManifestResourceStream(resName);
            if (s != null)
                return new Bitmap(s);
            return null;
        }
    }
}
