/*
 * Scores candidate directions for a chosen built-in manufacturing profile and publishes the ranked
 * results. SolveInstance reads the inputs and resolves the profile by name. It then hands the
 * geometry, directions and normal-unifying flag to OrientationScoringComponentSupport, which
 * returns the analysis mesh and a ranked list of OrientationScore entries. That list is split into
 * parallel output lists, reviews and a text summary. The normal-unifying flag lives in one field
 * that the context menu toggles and Write/Read store with the document.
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
    public class ScoreOrientationsComponent : Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// Defaults to true. It is read once per solve into a local, flipped by the context menu
        /// and saved under the key UnifyNormals.
        /// </summary>
        private bool m_unifyNormals = true;

        public ScoreOrientationsComponent()
            : base("Score Orientations", "ScoreDirs", "Rank candidate directions for built-in FDM or 3-axis milling profiles.", "TordeTro", "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            p.AddVectorParameter("Candidate Directions", "D", "Directions to score. If empty, geometry-derived candidates are auto-generated.", GH_ParamAccess.list);
            // The default name goes to ManufacturingProfile.TryCreateBuiltIn, which decides which
            // names are accepted; a rejected name stops the solve with its error message.
            p.AddTextParameter("Profile", "P", "Built-in orientation scoring profile: 3AxisMilling or FDM.", GH_ParamAccess.item, "3AxisMilling");
            p.AddNumberParameter("Ray Offset", "O", "Offset distance used for visibility and reachability rays.", GH_ParamAccess.item, 0.1);
            p.AddIntegerParameter("Max Auto Candidates", "MC", "Maximum number of directions the auto-solver may evaluate when D is empty.", GH_ParamAccess.item, 24);
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // The output order here fixes the indices 0 to 13 used by SetData and SetDataList in
            // SolveInstance; reordering one side without the other sends values to the wrong
            // outputs.
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for orientation scoring.", GH_ParamAccess.item);
            p.AddVectorParameter("Ranked Directions", "RD", "Candidate directions sorted from best to worst.", GH_ParamAccess.list);
            p.AddNumberParameter("Scores", "S", "Overall orientation score per ranked direction.", GH_ParamAccess.list);
            p.AddIntegerParameter("Candidate Indices", "I", "Original candidate indices corresponding to the ranked directions.", GH_ParamAccess.list);
            p.AddVectorParameter("Best Direction", "BD", "Best-ranked direction.", GH_ParamAccess.item);
            p.AddNumberParameter("Best Score", "BS", "Best-ranked score.", GH_ParamAccess.item);
            p.AddNumberParameter("Accessible Area Ratio", "AR", "Accessible area ratio per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Undercut Area Ratio", "UR", "Undercut area ratio per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Support Area Ratio", "SR", "Support area ratio per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Bed Contact Ratio", "BR", "Bed contact area ratio per ranked direction.", GH_ParamAccess.list);
            p.AddNumberParameter("Height Score", "HS", "Normalized projected-height score per ranked direction.", GH_ParamAccess.list);
            p.AddTextParameter("Reviews", "R", "Readable review summary for each ranked direction.", GH_ParamAccess.list);
            p.AddTextParameter("Best Review", "BRv", "Readable review summary for the best-ranked direction.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "Sum", "Readable orientation scoring summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo? geometry = null;
            var candidateDirections = new List<Vector3d>();
            string profileName = "3AxisMilling";
            double offset = 0.1;
            // The field is copied once so that scoring and the summary report the same value.
            bool unifyNormals = m_unifyNormals;
            int maxAutoCandidates = 24;

            // Any required GetData returning false ends the solve before anything is scored or
            // output.
            if (!DA.GetData(0, ref geometry)) return;
            DA.GetDataList(1, candidateDirections);
            if (!DA.GetData(2, ref profileName)) return;
            if (!DA.GetData(3, ref offset)) return;
            if (!DA.GetData(4, ref maxAutoCandidates)) return;

            // On failure the error text is expected to be set, hence the null-forgiving use below;
            // it is shown as an error and no outputs are set.
            if (!ManufacturingProfile.TryCreateBuiltIn(profileName, offset, out var profile, out string? error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error!);
                return;
            }

            if (!OrientationScoringComponentSupport.TryScoreOrientations(
                this,
                geometry!,
                candidateDirections,
                profile!,
                maxAutoCandidates,
                unifyNormals,
                "Input geometry is open. Orientation scoring is most reliable on closed geometry.",
                out var mesh,
                out var rankedResults))
            {
                return;
            }

            var rankedDirections = new List<Vector3d>(rankedResults.Count);
            var rankedScores = new List<double>(rankedResults.Count);
            var candidateIndices = new List<int>(rankedResults.Count);
            var accessible = new List<double>(rankedResults.Count);
            var undercut = new List<double>(rankedResults.Count);
            var support = new List<double>(rankedResults.Count);
            var bedContact = new List<double>(rankedResults.Count);
            var heightScores = new List<double>(rankedResults.Count);
            // Reviews are built from the same ranked list, and reviews[0] is published as the best
            // review, so the list is taken to follow the ranked order.
            var reviews = OrientationReviewBuilder.BuildReviews(rankedResults, profile!);

            // Splits each ranked result into parallel lists, so position i in every per-direction
            // output describes the same direction. Its CandidateIndex points back to its place
            // among the candidates.
            foreach (var result in rankedResults)
            {
                rankedDirections.Add(result.Direction);
                rankedScores.Add(result.Score);
                candidateIndices.Add(result.CandidateIndex);
                accessible.Add(result.AccessibleAreaRatio);
                undercut.Add(result.UndercutAreaRatio);
                support.Add(result.SupportAreaRatio);
                bedContact.Add(result.BedContactAreaRatio);
                heightScores.Add(result.HeightScore);
            }

            DA.SetData(0, mesh!);
            DA.SetDataList(1, rankedDirections);
            DA.SetDataList(2, rankedScores);
            DA.SetDataList(3, candidateIndices);
            // The first ranked entry is published as the best, matching the best-to-worst order of
            // Ranked Directions.
            DA.SetData(4, rankedResults[0].Direction);
            DA.SetData(5, rankedResults[0].Score);
            DA.SetDataList(6, accessible);
            DA.SetDataList(7, undercut);
            DA.SetDataList(8, support);
            DA.SetDataList(9, bedContact);
            DA.SetDataList(10, heightScores);
            DA.SetDataList(11, reviews);
            DA.SetData(12, reviews[0]);
            DA.SetData(13, BuildSummary(rankedResults, profile!, candidateDirections.Count == 0, maxAutoCandidates, unifyNormals));
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // The last argument sets the check mark from the current field value.
            var unifyItem = Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals);
            unifyItem.ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
        }

        private void ToggleUnifyNormals(object? sender, EventArgs e)
        {
            // The undo record is taken before the flip so undo restores the previous value;
            // ExpireSolution(true) then recomputes with the new setting.
            RecordUndoEvent("Toggle Unify Normals");
            m_unifyNormals = !m_unifyNormals;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("UnifyNormals", m_unifyNormals);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Files written without this key keep the field's default of true.
            if (reader.ItemExists("UnifyNormals"))
            {
                m_unifyNormals = reader.GetBoolean("UnifyNormals");
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Builds one newline-separated text block from the ranked results, with results[0] as the
        /// best entry and min, max and average from one score list. Numbers use 0.###, so at most
        /// three decimals show: a best score of 0.87654 prints as 0.877, and scores 0.2 and 0.9
        /// give Score Range: 0.2 - 0.9.
        /// </summary>
        private static string BuildSummary(
            IReadOnlyList<OrientationScore> results,
            ManufacturingProfile profile,
            bool autoGenerated,
            int maxAutoCandidates,
            bool unifyNormals)
        {
            var scores = results.Select(result => result.Score).ToList();
            var best = results[0];
            return $"Profile: {profile.Name}\n" +
                   $"Candidates Scored: {results.Count}\n" +
                   $"Candidate Source: {(autoGenerated ? $"Auto-generated (max {maxAutoCandidates})" : "Input directions")}\n" +
                   $"Best Direction: ({best.Direction.X:0.###}, {best.Direction.Y:0.###}, {best.Direction.Z:0.###})\n" +
                   $"Best Score: {best.Score:0.###}\n" +
                   $"Score Range: {scores.Min():0.###} - {scores.Max():0.###}\n" +
                   $"Average Score: {scores.Average():0.###}\n" +
                   $"Unify Normals: {unifyNormals}";
        }

        public override Guid ComponentGuid => new("76C7A0B4-D2B9-4BE6-A7F0-0A48A39151CE");

        protected override System.Drawing.Bitmap? Icon => null;
    }
}
