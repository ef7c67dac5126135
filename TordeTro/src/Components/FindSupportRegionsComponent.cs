/*
 * Checks a Mesh or Brep, a build direction, a support angle and a ray offset, then meshes the
 * geometry into an analysis mesh using the active document's tolerances. It passes that mesh to
 * SupportRegionAnalyzer.EvaluateFaces inside a DirectionalContext. One pass over the returned
 * faces then fills the per-face output lists, the lists of faces flagged for support, and the
 * totals used by the text summary. Two settings come from the context menu rather than from
 * inputs: build-plate-only and unify-normals. Each lives in a field that Write/Read save with the
 * document, and toggling either records an undo step and re-solves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino.Geometry;

namespace TordeTro.Components;

public class FindSupportRegionsComponent : GH_Component
{
    /// <summary>
    /// Menu setting with a default of false, handed to the analyzer on every solve and saved under
    /// the key "BuildPlateOnly".
    /// </summary>
    private bool m_buildPlateOnly = false;
    /// <summary>
    /// Menu setting with a default of true, handed to the mesh builder and recorded in the context;
    /// it is saved under the key "UnifyNormals".
    /// </summary>
    private bool m_unifyNormals = true;

    public FindSupportRegionsComponent()
        : base(
            "Find Support Regions",
            "SupportRegs",
            "Find conservative FDM support regions relative to a build direction.",
            "TordeTro",
            "Analyze")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
        p.AddVectorParameter("Build Direction", "D", "Build direction to evaluate against.", GH_ParamAccess.item, Vector3d.ZAxis);
        p.AddNumberParameter("Support Angle", "A", "Faces at or beyond this angle are treated as support candidates.", GH_ParamAccess.item, 135.0);
        // A value of zero or less is rejected in SolveInstance before any meshing happens.
        p.AddNumberParameter("Ray Offset", "O", "Offset distance used to start reachability rays outside each face center.", GH_ParamAccess.item, 0.1);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for support region analysis.", GH_ParamAccess.item);
        p.AddBooleanParameter("Support Flags", "S", "Per-face support flag.", GH_ParamAccess.list);
        p.AddPointParameter("Support Centers", "SC", "Centers of faces that require support.", GH_ParamAccess.list);
        p.AddIntegerParameter("Support Indices", "SI", "Analysis mesh face indices that require support.", GH_ParamAccess.list);
        p.AddNumberParameter("Angles", "Ang", "Angle between face normal and build direction, in degrees.", GH_ParamAccess.list);
        p.AddBooleanParameter("Reachable From Below", "R", "Per-face flag indicating reachability from below.", GH_ParamAccess.list);
        p.AddNumberParameter("Severity", "Sev", "Normalized support severity per face.", GH_ParamAccess.list);
        p.AddNumberParameter("Support Area", "Area", "Total area of faces that require support.", GH_ParamAccess.item);
        p.AddTextParameter("Summary", "Sum", "Readable support region analysis summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        IGH_GeometricGoo? geometryGoo = null;
        Vector3d buildDirection = Vector3d.ZAxis;
        double supportAngle = 135.0;
        double rayOffset = 0.1;
        // The menu settings are copied into locals so that the analyzer, the mesh builder and the
        // summary all see the same values.
        bool buildPlateOnly = m_buildPlateOnly;
        bool unifyNormals = m_unifyNormals;

        // When any input yields no data, the solve ends before any output is set.
        if (!DA.GetData(0, ref geometryGoo)) return;
        if (!DA.GetData(1, ref buildDirection)) return;
        if (!DA.GetData(2, ref supportAngle)) return;
        if (!DA.GetData(3, ref rayOffset)) return;

        GeometryBase? geometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);
        if (geometry is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
            return;
        }

        // Unset or near-zero vectors are rejected; the vector is passed on as given, without being
        // unitized here.
        if (!buildDirection.IsValid || buildDirection.IsTiny())
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Build direction must be a valid non-zero vector.");
            return;
        }

        if (rayOffset <= 0.0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ray offset must be greater than zero.");
            return;
        }

        // Open geometry only raises a warning, and the analysis still runs.
        DirectionalityComponentSupport.WarnIfOpenGeometry(this, geometry, "Input geometry is open. Support region analysis is most reliable on closed geometry.");

        Rhino.RhinoDoc? doc = Rhino.RhinoDoc.ActiveDoc;
        // Without an active document the tolerances fall back to 0.01 for distance and 1 degree
        // for angle.
        double distanceTolerance = doc?.ModelAbsoluteTolerance ?? 1e-2;
        double angleTolerance = doc?.ModelAngleToleranceRadians ?? Rhino.RhinoMath.ToRadians(1.0);

        // A null mesh means the build failed; its report text, when present, becomes the error
        // message.
        Mesh? analysisMesh = TordeTro.Analysis.Directionality.Services.GeometryAnalysisMeshBuilder.Build(geometry, distanceTolerance, angleTolerance, unifyNormals, out var report);
        if (analysisMesh is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, report ?? "Failed to build analysis mesh.");
            return;
        }

        DirectionalContext context = new DirectionalContext
        {
            SourceGeometry = geometry,
            AnalysisMesh = analysisMesh,
            Direction = buildDirection,
            DistanceTolerance = distanceTolerance,
            AngleToleranceRadians = angleTolerance,
            UnifyMeshNormals = unifyNormals
        };

        IReadOnlyList<DirectionalSupportFaceData> faces;
        // Any exception thrown by the analyzer is turned into an error message, so the component
        // shows an error and sets no outputs.
        try
        {
            faces = SupportRegionAnalyzer.EvaluateFaces(context, supportAngle, rayOffset, buildPlateOnly);
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            return;
        }

        // These four lists line up by position with faces, one entry per face; the center and
        // index lists hold only the flagged faces.
        var supportFlags = new List<bool>(faces.Count);
        var supportCenters = new List<Point3d>();
        var supportIndices = new List<int>();
        var angles = new List<double>(faces.Count);
        var reachableFlags = new List<bool>(faces.Count);
        var severities = new List<double>(faces.Count);
        double supportArea = 0.0;
        // totalArea and severitySum include every face, because the summary divides by all faces
        // rather than only the flagged ones.
        double totalArea = 0.0;
        double severitySum = 0.0;
        int reachableCount = 0;

        foreach (DirectionalSupportFaceData face in faces)
        {
            supportFlags.Add(face.RequiresSupport);
            angles.Add(face.DirectionalFace.AngleToDirectionDegrees);
            reachableFlags.Add(face.ReachableFromBelow);
            severities.Add(face.Severity);
            totalArea += face.FaceArea;
            severitySum += face.Severity;

            if (face.ReachableFromBelow)
                reachableCount++;

            // Faces that need no support still add to the totals and per-face lists above before
            // this skip.
            if (!face.RequiresSupport)
                continue;

            supportArea += face.FaceArea;
            supportCenters.Add(face.DirectionalFace.Center);
            supportIndices.Add(face.FaceIndex);
        }

        DA.SetData(0, analysisMesh);
        DA.SetDataList(1, supportFlags);
        DA.SetDataList(2, supportCenters);
        DA.SetDataList(3, supportIndices);
        DA.SetDataList(4, angles);
        DA.SetDataList(5, reachableFlags);
        DA.SetDataList(6, severities);
        DA.SetData(7, supportArea);
        // supportIndices.Count equals the number of faces flagged for support.
        DA.SetData(8, BuildSummary(faces.Count, supportIndices.Count, reachableCount, supportArea, totalArea, severitySum, buildDirection, supportAngle, buildPlateOnly, unifyNormals));
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        // The check mark on each item mirrors the current field value.
        var item = Menu_AppendItem(menu, "Build Plate Only", ToggleBuildPlateOnly, true, m_buildPlateOnly);
        item.ToolTipText = "Only keep support candidates that are reachable from below.";
        item = Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals);
        item.ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
    }

    private void ToggleBuildPlateOnly(object? sender, EventArgs e)
    {
        // The undo event is recorded before the flip, so undoing restores the earlier value.
        RecordUndoEvent("Toggle Build Plate Only");
        m_buildPlateOnly = !m_buildPlateOnly;
        // Re-solving makes the outputs reflect the new setting straight away.
        ExpireSolution(true);
    }

    private void ToggleUnifyNormals(object? sender, EventArgs e)
    {
        RecordUndoEvent("Toggle Unify Normals");
        m_unifyNormals = !m_unifyNormals;
        ExpireSolution(true);
    }

    public override bool Write(GH_IWriter writer)
    {
        // These keys must match the ones Read looks for.
        writer.SetBoolean("BuildPlateOnly", m_buildPlateOnly);
        writer.SetBoolean("UnifyNormals", m_unifyNormals);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        // Each key is read only if present, so files saved without it keep the field's current
        // value.
        if (reader.ItemExists("BuildPlateOnly"))
        {
            m_buildPlateOnly = reader.GetBoolean("BuildPlateOnly");
        }

        if (reader.ItemExists("UnifyNormals"))
        {
            m_unifyNormals = reader.GetBoolean("UnifyNormals");
        }

        return base.Read(reader);
    }

    private static string BuildSummary(int faceCount, int supportCount, int reachableCount, double supportArea, double totalArea, double severitySum, Vector3d buildDirection, double supportAngle, bool buildPlateOnly, bool unifyNormals)
    {
        // Each ratio falls back to 0 when its divisor is zero; for example, 40 flagged faces out
        // of 200 gives a Support Face Ratio of 0.2.
        double supportRatio = faceCount > 0 ? supportCount / (double)faceCount : 0.0;
        double supportAreaRatio = totalArea > 0 ? supportArea / totalArea : 0.0;
        double meanSeverity = faceCount > 0 ? severitySum / faceCount : 0.0;

        return
            $"Faces: {faceCount}\n" +
            $"Support Faces: {supportCount}\n" +
            $"Reachable From Below: {reachableCount}\n" +
            $"Support Face Ratio: {supportRatio:0.###}\n" +
            $"Support Area: {supportArea:0.###}\n" +
            $"Support Area Ratio: {supportAreaRatio:0.###}\n" +
            $"Mean Severity: {meanSeverity:0.###}\n" +
            $"Build Direction: ({buildDirection.X:0.###}, {buildDirection.Y:0.###}, {buildDirection.Z:0.###})\n" +
            $"Support Angle: {supportAngle:0.###} deg\n" +
            $"Build Plate Only: {buildPlateOnly}\n" +
            $"Unify Normals: {unifyNormals}";
    }

    /// <summary>
    /// Grasshopper identifies this component in saved files by this GUID, so changing it stops
    /// existing definitions from finding the component.
    /// </summary>
    public override Guid ComponentGuid
        => new Guid("B210E5AE-0AC6-42A0-B0D0-D7A351A39B42");

    protected override Bitmap? Icon => null;
}
