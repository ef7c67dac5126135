/*
 * Validates the inputs shared by the orientation-scoring components and runs the scoring. Each
 * failure is reported as a runtime message on the calling component, and the method returns false.
 * Once the checks pass, it builds an analysis mesh with the document tolerances and wraps
 * everything in a DirectionalContext. It then scores the supplied directions, or auto-solves
 * candidates when none are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components;

internal static class OrientationScoringComponentSupport
{
    public static bool TryScoreOrientations(
        GH_Component component,
        Grasshopper.Kernel.Types.IGH_GeometricGoo geometryGoo,
        IEnumerable<Vector3d> candidateDirections,
        ManufacturingProfile profile,
        int maxAutoCandidates,
        bool unifyNormals,
        string openGeometryMessage,
        out Mesh analysisMesh,
        out IReadOnlyList<OrientationScore> results)
    {
        // Outputs are set first so every early return leaves a null mesh and an empty result list.
        analysisMesh = null;
        results = [];

        GeometryBase sourceGeometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);

        if (sourceGeometry is null)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
            return false;
        }

        if (profile is null)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A valid manufacturing profile is required.");
            return false;
        }

        if (profile.RayOffset <= 0.0)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ray offset must be greater than zero.");
            return false;
        }

        if (maxAutoCandidates <= 0)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Max Auto Candidates must be greater than zero.");
            return false;
        }

        // An open-geometry warning does not stop the scoring.
        DirectionalityComponentSupport.WarnIfOpenGeometry(component, sourceGeometry, openGeometryMessage);

        // Without an active document, the fallbacks are 0.01 for distance and 1 degree for angle.
        double distanceTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
        double angleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
        analysisMesh = GeometryAnalysisMeshBuilder.Build(
            sourceGeometry,
            distanceTolerance,
            angleTolerance,
            unifyNormals,
            out string analysisError);

        if (analysisMesh is null)
        {
            // A generic message is used when the builder returns no error text.
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, analysisError ?? "Failed to build analysis mesh.");
            return false;
        }

        var context = new DirectionalContext
        {
            SourceGeometry = sourceGeometry,
            AnalysisMesh = analysisMesh,
            DistanceTolerance = distanceTolerance,
            AngleToleranceRadians = angleTolerance,
            UnifyMeshNormals = unifyNormals
        };

        try
        {
            var providedDirections = candidateDirections?.ToList() ?? [];

            // A null or empty direction list switches to auto-solving, capped by
            // maxAutoCandidates, and a remark reports how many candidates it produced.
            if (providedDirections.Count == 0)
            {
                results = OrientationAutoSolver.Solve(context, profile, maxAutoCandidates);
                component.AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    $"No candidate directions supplied. Auto-solved {results.Count} orientation candidates from geometry.");
            }
            else
            {
                results = OrientationScorer.ScoreOrientations(context, providedDirections, profile);
            }
        }
        catch (Exception ex)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            results = [];
            return false;
        }

        // An empty result counts as failure even when no exception was thrown.
        if (results.Count == 0)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No orientations were scored.");
            return false;
        }

        return true;
    }
}
