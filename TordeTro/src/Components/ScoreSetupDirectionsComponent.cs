using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino.Geometry;

namespace TordeTro.Components;

public class ScoreSetupDirectionsComponent : GH_Component
{
    /// <summary>
    /// These three flags are menu options rather than input parameters and default to true. The
    /// toggle handlers flip them, Write saves them, Read restores them, and SolveInstance copies
    /// them into locals.
    /// </summary>
    private bool m_requireVisibility = true;
    private bool m_rejectUndercuts = true;
    private bool m_unifyNormals = true;

    public ScoreSetupDirectionsComponent()
        : base("Score Setup Directions", "SetupScore",
            "Rank candidate setup directions for conservative 3-axis milling access.",
            "TordeTro", "Analyze")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
        p.AddVectorParameter("Candidate Directions", "D", "Directions to score. If empty, geometry-derived candidates are auto-generated.", GH_ParamAccess.list);
        // Access Angle and Undercut Angle are copied into the profile unchanged, and this
        // component does not check how they relate to each other.
        p.AddNumberParameter("Access Angle", "A", "Faces at or below this angle are treated as angle-accessible.", GH_ParamAccess.item, 90.0);
        p.AddNumberParameter("Undercut Angle", "U", "Faces at or beyond this angle are treated as undercut candidates.", GH_ParamAccess.item, 95.0);
        p.AddNumberParameter("Ray Offset", "O", "Offset distance used for visibility rays.", GH_ParamAccess.item, 0.1);
        // The cap is always passed to the scoring helper, but the summary mentions it only when D
        // was empty.
        p.AddIntegerParameter("Max Auto Candidates", "MC", "Maximum number of directions the auto-solver may evaluate when D is empty.", GH_ParamAccess.item, 24);

        // D is the only optional input, so an unconnected D still lets the solve run with an empty
        // direction list.
        p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        // SolveInstance writes these outputs by position (0 to 11), so any change to this order
        // must be matched by the SetData and SetDataList indices.
        p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for setup-direction scoring.", GH_ParamAccess.item);
        p.AddVectorParameter("Ranked Directions", "RD", "Candidate directions sorted from best to worst.", GH_ParamAccess.list);
        p.AddNumberParameter("Scores", "S", "Overall setup score per ranked direction.", GH_ParamAccess.list);
        p.AddIntegerParameter("Candidate Indices", "I", "Original candidate indices corresponding to the ranked directions.", GH_ParamAccess.list);
        p.AddVectorParameter("Best Direction", "BD", "Best-ranked setup direction.", GH_ParamAccess.item);
        p.AddNumberParameter("Best Score", "BS", "Best-ranked setup score.", GH_ParamAccess.item);
        p.AddNumberParameter("Accessible Area Ratio", "AR", "Accessible area ratio per ranked direction.", GH_ParamAccess.list);
        p.AddNumberParameter("Average Accessibility", "AA", "Area-weighted average accessibility per ranked direction.", GH_ParamAccess.list);
        p.AddNumberParameter("Undercut Area Ratio", "UR", "Undercut area ratio per ranked direction.", GH_ParamAccess.list);
        p.AddTextParameter("Reviews", "R", "Readable review summary for each ranked direction.", GH_ParamAccess.list);
        p.AddTextParameter("Best Review", "BRv", "Readable review summary for the best-ranked setup direction.", GH_ParamAccess.item);
        p.AddTextParameter("Summary", "Sum", "Readable setup direction scoring summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // These local defaults match the parameter defaults and are overwritten by the GetData
        // calls below.
        IGH_GeometricGoo? geometryGoo = null;
        var inputDirections = new List<Vector3d>();
        var accessAngle = 90.0;
        var undercutAngle = 95.0;
        var rayOffset = 0.1;
        // Taking a snapshot of the fields means a menu toggle during this solve cannot change the
        // values the summary reports.
        var requireVisibility = m_requireVisibility;
        var rejectUndercuts = m_rejectUndercuts;
        var unifyNormals = m_unifyNormals;
        var maxAutoCandidates = 24;

        // A failed fetch of any required input ends the solve before any output is set.
        if (!DA.GetData(0, ref geometryGoo)) return;
        DA.GetDataList(1, inputDirections);
        if (!DA.GetData(2, ref accessAngle)) return;
        if (!DA.GetData(3, ref undercutAngle)) return;
        if (!DA.GetData(4, ref rayOffset)) return;
        if (!DA.GetData(5, ref maxAutoCandidates)) return;

        // The ray offset goes in through the factory, and the angle thresholds and flags are then
        // set on the returned profile.
        var profile = ManufacturingProfile.CreateThreeAxisMilling(rayOffset);
        profile.AccessAngleDegrees = accessAngle;
        profile.UndercutAngleDegrees = undercutAngle;
        profile.RequireVisibility = requireVisibility;
        profile.RejectUndercuts = rejectUndercuts;

        // The helper prepares the analysis mesh and scores the directions in one call. It receives
        // the open-geometry warning text to use. When it returns false, this component sets no
        // outputs.
        if (!OrientationScoringComponentSupport.TryScoreOrientations(
                this,
                geometryGoo,
                inputDirections,
                profile,
                maxAutoCandidates,
                unifyNormals,
                "Input geometry is open. Setup scoring is most reliable on closed geometry.",
                out var mesh,
                out var results))
        {
            return;
        }

        // Every list is sized to the result count and filled in the same loop, so index i in each
        // output describes the same result.
        var rankedDirections = new List<Vector3d>(results.Count);
        var rankedScores = new List<double>(results.Count);
        var candidateIndices = new List<int>(results.Count);
        var accessibleRatios = new List<double>(results.Count);
        var averageAccessibilities = new List<double>(results.Count);
        var undercutRatios = new List<double>(results.Count);
        // The reviews are built from the same results list, so review i belongs to direction i,
        // and review 0 goes to Best Review.
        var rankedReviews = OrientationReviewBuilder.BuildReviews(results, profile);

        foreach (var result in results)
        {
            rankedDirections.Add(result.Direction);
            rankedScores.Add(result.Score);
            candidateIndices.Add(result.CandidateIndex);
            accessibleRatios.Add(result.AccessibleAreaRatio);
            averageAccessibilities.Add(result.AverageAccessibility);
            undercutRatios.Add(result.UndercutAreaRatio);
        }

        DA.SetData(0, mesh);
        DA.SetDataList(1, rankedDirections);
        DA.SetDataList(2, rankedScores);
        DA.SetDataList(3, candidateIndices);
        // The first result is published as the best direction and score.
        DA.SetData(4, results[0].Direction);
        DA.SetData(5, results[0].Score);
        DA.SetDataList(6, accessibleRatios);
        DA.SetDataList(7, averageAccessibilities);
        DA.SetDataList(8, undercutRatios);
        DA.SetDataList(9, rankedReviews);
        DA.SetData(10, rankedReviews[0]);
        DA.SetData(11, BuildSummary(results, inputDirections.Count == 0, maxAutoCandidates, accessAngle, undercutAngle,
            requireVisibility, rejectUndercuts, unifyNormals));
    }

    /// <summary>
    /// Each item is enabled and shows a check mark that reflects the current field value.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        var requireVisibilityItem = Menu_AppendItem(menu, "Require Visibility", ToggleRequireVisibility, true, m_requireVisibility);
        requireVisibilityItem.ToolTipText = "Require faces to be directly visible from the setup direction.";

        var rejectUndercutsItem = Menu_AppendItem(menu, "Reject Undercuts", ToggleRejectUndercuts, true, m_rejectUndercuts);
        rejectUndercutsItem.ToolTipText = "Reject faces that are classified as undercuts.";

        var unifyNormalsItem = Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals);
        unifyNormalsItem.ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
    }

    /// <summary>
    /// The undo event is recorded before the flag flips, so undo restores the earlier value.
    /// ExpireSolution(true) then re-runs the solve with the new setting.
    /// </summary>
    private void ToggleRequireVisibility(object? sender, EventArgs e)
    {
        RecordUndoEvent("Toggle Require Visibility");
        m_requireVisibility = !m_requireVisibility;
        ExpireSolution(true);
    }

    private void ToggleRejectUndercuts(object? sender, EventArgs e)
    {
        RecordUndoEvent("Toggle Reject Undercuts");
        m_rejectUndercuts = !m_rejectUndercuts;
        ExpireSolution(true);
    }

    private void ToggleUnifyNormals(object? sender, EventArgs e)
    {
        RecordUndoEvent("Toggle Unify Normals");
        m_unifyNormals = !m_unifyNormals;
        ExpireSolution(true);
    }

    /// <summary>
    /// The flags are written under fixed keys before the base data is written. Read looks up the
    /// same keys.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetBoolean("RequireVisibility", m_requireVisibility);
        writer.SetBoolean("RejectUndercuts", m_rejectUndercuts);
        writer.SetBoolean("UnifyNormals", m_unifyNormals);
        return base.Write(writer);
    }

    /// <summary>
    /// Each key is checked with ItemExists first, so a file saved without a key keeps the field's
    /// current value, which is true on a new instance.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        if (reader.ItemExists("RequireVisibility"))
        {
            m_requireVisibility = reader.GetBoolean("RequireVisibility");
        }

        if (reader.ItemExists("RejectUndercuts"))
        {
            m_rejectUndercuts = reader.GetBoolean("RejectUndercuts");
        }

        if (reader.ItemExists("UnifyNormals"))
        {
            m_unifyNormals = reader.GetBoolean("UnifyNormals");
        }

        return base.Read(reader);
    }

    /// <summary>
    /// The score range and average are computed over all results. For example, scores 0.8, 0.5 and
    /// 0.2 give "Score Range: 0.2 - 0.8" and "Average Score: 0.5". The 0.### format shows up to
    /// three decimals and drops trailing zeros.
    /// </summary>
    private static string BuildSummary(
        IReadOnlyList<OrientationScore> results,
        bool autoGenerated,
        int maxAutoCandidates,
        double accessAngle,
        double undercutAngle,
        bool requireVisibility,
        bool rejectUndercuts,
        bool unifyNormals)
    {
        var scores = results.Select(result => result.Score).ToList();
        var best = results[0];

        return $"Profile: 3-Axis Milling\n" +
               $"Candidates Scored: {results.Count}\n" +
               $"Candidate Source: {(autoGenerated ? $"Auto-generated (max {maxAutoCandidates})" : "Input directions")}\n" +
               $"Best Direction: ({best.Direction.X:0.###}, {best.Direction.Y:0.###}, {best.Direction.Z:0.###})\n" +
               $"Best Score: {best.Score:0.###}\n" +
               $"Score Range: {scores.Min():0.###} - {scores.Max():0.###}\n" +
               $"Average Score: {scores.Average():0.###}\n" +
               $"Access Angle: {accessAngle:0.###} deg\n" +
               $"Undercut Angle: {undercutAngle:0.###} deg\n" +
               $"Require Visibility: {requireVisibility}\n" +
               $"Reject Undercuts: {rejectUndercuts}\n" +
               $"Unify Normals: {unifyNormals}";
    }

    /// <summary>
    /// Grasshopper uses this GUID to identify the component type in saved files, so it must stay
    /// unchanged.
    /// </summary>
    public override Guid ComponentGuid => new Guid("9F711C0C-4C0B-4727-AAC1-6AA82E11A488");
    /// <summary>
    /// Returning null gives the component no custom icon.
    /// </summary>
    protected override System.Drawing.Bitmap? Icon => null;
}
