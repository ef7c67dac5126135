/*
 * One connected cluster of selected mesh faces, with sorted face indices, total area,
 * area-weighted centroid and normal, and its extracted submesh.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

public class DirectionalRegion
{
    public int RegionIndex { get; set; }

    public IReadOnlyList<int> FaceIndices { get; set; }

    public double Area { get; set; }

    public Point3d Centroid { get; set; }

    public Vector3d AverageNormal { get; set; }

    public int FaceCount { get; set; }

    public Mesh RegionMesh { get; set; }
}
