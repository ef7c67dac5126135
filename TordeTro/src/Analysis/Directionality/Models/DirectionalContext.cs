/*
 * Bundles the settings the directional analyzers read: source geometry, analysis mesh, direction
 * (default +Z), angle thresholds and tolerances. SupportRegionAnalyzer copies each property into a
 * reversed context, so new properties must be copied there too.
 */
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

public class DirectionalContext
{
    public GeometryBase SourceGeometry { get; set; }

    public Mesh AnalysisMesh { get; set; }

    public Vector3d Direction { get; set; } = Vector3d.ZAxis;

    public double StrongAngleDegrees { get; set; } = 30.0;

    public double PerpendicularBandDegrees { get; set; } = 15.0;

    public double DistanceTolerance { get; set; } = 0.01;

    public double AngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);

    public bool UnifyMeshNormals { get; set; } = true;
}
