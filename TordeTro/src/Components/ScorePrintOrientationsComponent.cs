/*
 * Ranks candidate build directions for FDM printing with a profile that starts from the FDM
 * defaults. The support angle, bed contact angle and Build Plate Only flag then adjust it.
 * SolveInstance gathers the inputs and passes the profile, with the geometry, directions and
 * normal-unifying flag, to OrientationScoringComponentSupport, which returns the analysis mesh and
 * the ranked OrientationScore list. The ranked list is split into parallel per-direction outputs
 * plus reviews and a summary. Two boolean fields hold the menu options; the context menu toggles
 * them and Write/Read store them with the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class ScorePrintOrientationsComponent : Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// Defaults to false. It is copied into the profile's BuildPlateOnly on each solve and
        /// saved under the key BuildPlateOnly.
        /// </summary>
        private bool m_buildPlateOnly = false;
        /// <summary>
        /// Defaults to true. It is passed to the scoring helper on each solve and saved under the
        /// key UnifyNormals.
        /// </summary>
        private bool m_unifyNormals = true;

        public ScorePrintOrientationsComponent()
            : base("Score Print Orientations", "PrintScore", "Rank candidate build directions for conservative FDM printability.", "TordeTro", "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            p.AddVectorParameter("Candidate Directions", "D", "Directions to score. If empty, geometry-derived candidates are auto-generated.", GH_ParamAccess.list);
            // The defaults of 135 and 150 degrees also seed the locals in SolveInstance, and both
            // values end up in the profile and in the summary text.
            p.AddNumberParameter("Support Angle", "A", "Faces at or beyond this angle are treated as support candidates.", GH_ParamAccess.item, 135d);
            p.AddNumberParameter("Bed Contact Angle", "B", "Faces at or beyond this angle and reachable from below count toward bed contact.", GH_ParamAccess.item, 150d);
            p.AddNumberParameter("Ray Offset", "O", "Offset distance used for reachability rays.", GH_ParamAccess.item, 0.1);
            p.AddIntegerParameter("Max Auto Candidates", "MC", "Maximum number of directions the auto-solver may evaluate when D is empty.", GH_ParamAccess.item, 24);
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // These fourteen outputs are filled by index 0 to 13 in SolveInstance, so the order
            // here and there must match.
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for print-orientation scoring.", GH_ParamAccess.item);
            p.AddVectorParameter("Ranked Directions", "RD", "Candidate directions sorted from best to worst.", GH_ParamAccess.list);
            p.AddNumberParameter("Scores", "S", "Overall printability score per ranked direction.", GH_ParamAccess.list);
            p.AddIntegerParameter("Candidate Indices", "I", "Original candidate indices corresponding to the ranked directions.", GH_ParamAccess.list);
            p.AddVectorParameter("Best Direction", "BD", "Best-ranked build direction.", GH_ParamAccess.item);
            p.AddNumberParameter("Best Score", "BS", "Best-ranked printability score.", GH_ParamAccess.item);
            p.AddNumberParameter("Support Area Ratio", "SR", "Support area ratio per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Average Support Severity", "AS", "Area-weighted average support severity per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Bed Contact Ratio", "BR", "Bed contact area ratio per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Projected Height", "H", "Projected build height per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Height Score", "HS", "Normalized projected-height score per ranked direction.", GH_ParamAccess.list);
            p.AddTextParameter("Reviews", "R", "Readable review summary for each ranked direction.", GH_ParamAccess.list);
            p.AddTextParameter("Best Review", "BRv", "Readable review summary for the best-ranked build direction.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "Sum", "Readable print orientation scoring summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo? geometry = null;
            var candidateDirections = new List<Vector3d>();
            double supportAngle = 135d;
            double bedContactAngle = 150d;
            double offset = 0.1;
            // Both menu flags are copied once so that the profile, the scoring call and the
            // summary all use the same values.
            bool buildPlateOnly = m_buildPlateOnly;
            bool unifyNormals = m_unifyNormals;
            int maxAutoCandidates = 24;

            // A false return from any required GetData ends the solve before the profile is built,
            // leaving the outputs unset.
            if (!DA.GetData(0, ref geometry)) return;
            // The return value is ignored because the input is optional; an unconnected input
            // leaves the list empty.
            DA.GetDataList(1, candidateDirections);
            if (!DA.GetData(2, ref supportAngle)) return;
            if (!DA.GetData(3, ref bedContactAngle)) return;
            if (!DA.GetData(4, ref offset)) return;
            if (!DA.GetData(5, ref maxAutoCandidates)) return;

            // Starts from the FDM profile for the given ray offset, then overwrites three settings
            // with the component inputs and the menu flag. These overrides must come after
            // creation and before scoring to take effect.
            var profile = ManufacturingProfile.CreateFdm(offset);
            profile.SupportAngleDegrees = supportAngle;
            profile.BedContactAngleDegrees = bedContactAngle;
            profile.BuildPlateOnly = buildPlateOnly;

            if (!OrientationScoringComponentSupport.TryScoreOrientations(
                this,
                geometry!,
                candidateDirections,
                profile,
                maxAutoCandidates,
                unifyNormals,
                "Input geometry is open. Print orientation scoring is most reliable on closed geometry.",
                out var mesh,
                out var rankedResults))
            {
                return;
            }

            var rankedDirections = new List<Vector3d>(rankedResults.Count);
            var rankedScores = new List<double>(rankedResults.Count);
            var candidateIndices = new List<int>(rankedResults.Count);
            var support = new List<double>(rankedResults.Count);
            var severity = new List<double>(rankedResults.Count);
            var bedContact = new List<double>(rankedResults.Count);
            var height = new List<double>(rankedResults.Count);
            var heightScores = new List<double>(rankedResults.Count);
            // reviews[0] is later published as the best review, so the reviews list is taken to
            // follow the ranked order.
            var reviews = OrientationReviewBuilder.BuildReviews(rankedResults, profile);

            // Each result is split into parallel lists, so index i in every per-direction output,
            // including projected height and support severity, refers to the same ranked
            // direction.
            foreach (var result in rankedResults)
            {
                rankedDirections.Add(result.Direction);
                rankedScores.Add(result.Score);
                candidateIndices.Add(result.CandidateIndex);
                support.Add(result.SupportAreaRatio);
                severity.Add(result.AverageSupportSeverity);
                bedContact.Add(result.BedContactAreaRatio);
                height.Add(result.ProjectedHeight);
                heightScores.Add(result.HeightScore);
            }

            DA.SetData(0, mesh!);
            DA.SetDataList(1, rankedDirections);
            DA.SetDataList(2, rankedScores);
            DA.SetDataList(3, candidateIndices);
            // The first ranked entry is published as the best direction and score.
            DA.SetData(4, rankedResults[0].Direction);
            DA.SetData(5, rankedResults[0].Score);
            DA.SetDataList(6, support);
            DA.SetDataList(7, severity);
            DA.SetDataList(8, bedContact);
            DA.SetDataList(9, height);
            DA.SetDataList(10, heightScores);
            DA.SetDataList(11, reviews);
            DA.SetData(12, reviews[0]);
            DA.SetData(13, BuildSummary(rankedResults, candidateDirections.Count == 0, maxAutoCandidates, supportAngle, bedContactAngle, buildPlateOnly, unifyNormals));
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Check marks reflect the current field values, and each item calls its own toggle
            // handler.
            var buildPlateItem = Menu_AppendItem(menu, "Build Plate Only", ToggleBuildPlateOnly, true, m_buildPlateOnly);
            buildPlateItem.ToolTipText = "Only keep support candidates that are reachable from below.";

            var unifyItem = Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals);
            unifyItem.ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
        }

        private void ToggleBuildPlateOnly(object? sender, EventArgs e)
        {
            // Recording undo before the flip lets undo restore the earlier value;
            // ExpireSolution(true) re-runs the solve so the outputs reflect the change.
            RecordUndoEvent("Toggle Build Plate Only");
            m_buildPlateOnly = !m_buildPlateOnly;
            ExpireSolution(true);
        }

        private void ToggleUnifyNormals(object? sender, EventArgs e)
        {
            // Follows the same undo, flip, recompute sequence as the Build Plate Only toggle.
            RecordUndoEvent("Toggle Unify Normals");
            m_unifyNormals = !m_unifyNormals;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("BuildPlateOnly", m_buildPlateOnly);
            writer.SetBoolean("UnifyNormals", m_unifyNormals);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is checked before it is read, so documents saved without it keep the field
            // defaults of false and true.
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

        /// <summary>
        /// Builds one newline-separated report with fixed profile text, min, max and average from
        /// one score list, and results[0] as the best entry. Numbers use 0.###, so at most three
        /// decimals appear: a support angle of 135 prints as 135 deg and an average of 0.66666 as
        /// 0.667.
        /// </summary>
        private static string BuildSummary(
            IReadOnlyList<OrientationScore> results,
            bool autoGenerated,
            int maxAutoCandidates,
            double supportAngle,
            double bedContactAngle,
            bool buildPlateOnly,
            bool unifyNormals)
        {
            var scores = results.Select(result => result.Score).ToList();
            var best = results[0];
            return $"Profile: FDM\n" +
                   $"Candidates Scored: {results.Count}\n" +
                   $"Candidate Source: {(autoGenerated ? $"Auto-generated (max {maxAutoCandidates})" : "Input directions")}\n" +
                   $"Best Direction: ({best.Direction.X:0.###}, {best.Direction.Y:0.###}, {best.Direction.Z:0.###})\n" +
                   $"Best Score: {best.Score:0.###}\n" +
                   $"Score Range: {scores.Min():0.###} - {scores.Max():0.###}\n" +
                   $"Average Score: {scores.Average():0.###}\n" +
                   $"Support Angle: {supportAngle:0.###} deg\n" +
                   $"Bed Contact Angle: {bedContactAngle:0.###} deg\n" +
                   $"Build Plate Only: {buildPlateOnly}\n" +
                   $"Unify Normals: {unifyNormals}";
        }

        public override Guid ComponentGuid => new("02CFD947-7E3D-49A4-96A8-E3EE4BBF248B");

        protected override System.Drawing.Bitmap? Icon => null;
    }
}
