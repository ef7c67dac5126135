/*
 * Records a 3+2 indexing plane and an enable flag on a duplicate of a milling stream, and appends
 * a traceable comment line with the plane origin. The geometry transform is not applied here. The
 * values are stored on the settings for later use. Streams that are not milling streams only
 * produce a warning.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Rhino.Geometry;

namespace TordeTro.Components;

public class SetIndexingPlane : GH_Component
{
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    public SetIndexingPlane()
        : base("Set Indexing Plane", "Index3+2", "Sets a 3+2 indexing plane on a Milling G-code stream. Writer pre-rotates geometry if enabled.", "TordeTro", "Milling")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "Milling G-code stream", GH_ParamAccess.item);
        // The default plane is WorldXY.
        p.AddPlaneParameter("Index Plane", "Pln", "Target working plane (becomes XY)", GH_ParamAccess.item, Rhino.Geometry.Plane.WorldXY);
        p.AddBooleanParameter("Enable", "On", "Enable pre-rotation transform in writer", GH_ParamAccess.item, true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated stream with indexing plane set", GH_ParamAccess.item);
        p.AddTextParameter("Summary", "S", "Readable indexing plane summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_GCodeSettings? goo = null;
        var pln = Rhino.Geometry.Plane.WorldXY;
        var enable = true;
        // Missing data and a stream that is not a milling stream give the same warning. The
        // pattern binds the typed milling settings when the check passes.
        if (!DA.GetData(0, ref goo) || goo?.Value is not MillingGCodeSettings ms)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Requires a Milling G-code stream.");
            return;
        }
        // The return values are ignored, so unfetched values keep their defaults of WorldXY and
        // true.
        DA.GetData(1, ref pln);
        DA.GetData(2, ref enable);

        // Working on a duplicate keeps other components wired to the same upstream stream from
        // seeing the plane, the flag and the comment.
        var settings = (MillingGCodeSettings)ms.Duplicate();
        settings.IndexingPlane = pln;
        settings.UseIndexingTransform = enable;

        // Embed a comment for tracing
        settings.GCode.AppendLine($"; INDEX 3+2 plane: O=({pln.OriginX:0.###},{pln.OriginY:0.###},{pln.OriginZ:0.###})");

        DA.SetData(0, new GH_GCodeSettings(settings));
        // The summary reports whether the transform is enabled or disabled, together with the same
        // origin.
        DA.SetData(1, $"Indexing transform {(enable ? "enabled" : "disabled")}. Plane origin: {pln.OriginX:0.###}, {pln.OriginY:0.###}, {pln.OriginZ:0.###}");
    }

    public override Guid ComponentGuid => new("4F6A2737-8B44-4D5B-903E-5B90ACF8D1B0");
    protected override Bitmap? Icon
    {
        get
        {
            var a = Assembly.GetExecutingAssembly();
            using var s = a.GetManifestResourceStream("TordeTro.Properties.IndexingPlane.png");
            if (s != null) return new Bitmap(s);
            return null;
        }
    }
}
