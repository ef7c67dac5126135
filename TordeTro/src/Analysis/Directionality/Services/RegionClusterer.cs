/*
 * Groups the selected faces of an analysis mesh into regions by breadth-first search over a face
 * adjacency map, never stepping outside the selected set. Each region gets an area-weighted
 * centroid and normal plus a submesh. Regions below the minimum area are dropped, and the rest are
 * sorted by descending area, with ties broken by lowest face index, then numbered 0, 1, 2 in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Analysis.Directionality.Models;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services;

public static class RegionClusterer
{
    public static IReadOnlyList<DirectionalRegion> ClusterFaces(Mesh analysisMesh, IEnumerable<int> faceIndices, double minimumRegionArea = 0.0)
    {
        if (analysisMesh == null)
        {
            throw new ArgumentNullException(nameof(analysisMesh));
        }

        if (faceIndices == null)
        {
            throw new ArgumentNullException(nameof(faceIndices));
        }

        if (minimumRegionArea < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumRegionArea), "Minimum region area must be greater than or equal to zero.");
        }

        // Indices are validated and deduplicated; duplicates collapse, and any out-of-range index
        // throws before any work starts.
        var selectedFaceSet = PrepareFaceSet(analysisMesh, faceIndices);
        if (selectedFaceSet.Count == 0)
        {
            return Array.Empty<DirectionalRegion>();
        }

        var adjacencyMap = AnalysisMeshFaceUtilities.BuildFaceAdjacencyMap(analysisMesh);
        var visited = new HashSet<int>();
        var regions = new List<DirectionalRegion>();

        // Ascending seeds make discovery repeatable; a face already visited was absorbed into an
        // earlier region.
        foreach (int faceIndex in selectedFaceSet.OrderBy(index => index))
        {
            if (!visited.Add(faceIndex))
            {
                continue;
            }

            var regionFaces = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(faceIndex);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                regionFaces.Add(current);

                // adjacencyMap is indexed by face, so it must cover every face index of the mesh.
                foreach (int neighbour in adjacencyMap[current])
                {
                    // Unselected faces act as walls: two selected patches touching only through
                    // unselected faces become separate regions.
                    if (!selectedFaceSet.Contains(neighbour))
                    {
                        continue;
                    }

                    // Marking on enqueue, not dequeue, keeps a face reached from two neighbours
                    // from entering the queue twice.
                    if (visited.Add(neighbour))
                    {
                        queue.Enqueue(neighbour);
                    }
                }
            }

            var region = BuildRegion(analysisMesh, regionFaces);
            // A region dropped here still leaves its faces marked visited, so they never join
            // another region.
            if (region.Area >= minimumRegionArea)
            {
                regions.Add(region);
            }
        }

        // Example: areas 2, 5, 5 whose lowest faces are 9, 3, 1 come out as 5 (face 1), 5 (face
        // 3), 2, with RegionIndex 0, 1, 2.
        return regions
            .OrderByDescending(region => region.Area)
            .ThenBy(region => region.FaceIndices[0])
            .Select((region, index) =>
            {
                region.RegionIndex = index;
                return region;
            })
            .ToList();
    }

    private static HashSet<int> PrepareFaceSet(Mesh analysisMesh, IEnumerable<int> faceIndices)
    {
        var set = new HashSet<int>();

        foreach (int faceIndex in faceIndices)
        {
            if (faceIndex < 0 || faceIndex >= analysisMesh.Faces.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(faceIndices), $"Face index {faceIndex} is outside the analysis mesh face range.");
            }

            set.Add(faceIndex);
        }

        return set;
    }

    private static DirectionalRegion BuildRegion(Mesh analysisMesh, List<int> regionFaces)
    {
        // Face normals are recomputed only when their count differs from the face count; this
        // writes to the mesh passed in.
        var faceNormals = analysisMesh.FaceNormals;
        if (faceNormals.Count != analysisMesh.Faces.Count)
        {
            faceNormals.ComputeFaceNormals();
        }
        // Sorting makes FaceIndices[0] the region's lowest face, which the tie-break in
        // ClusterFaces relies on.
        var orderedFaces = regionFaces.OrderBy(index => index).ToList();

        double totalArea = 0.0;
        double centroidXSum = 0.0;
        double centroidYSum = 0.0;
        double centroidZSum = 0.0;
        var weightedNormal = Vector3d.Zero;

        foreach (int faceIndex in orderedFaces)
        {
            double faceArea = AnalysisMeshFaceUtilities.GetFaceArea(analysisMesh, faceIndex);
            var faceCenter = AnalysisMeshFaceUtilities.GetFaceCenter(analysisMesh, faceIndex);
            // Unitized so each face's normal is weighted by its area alone.
            var faceNormal = new Vector3d(faceNormals[faceIndex]);
            faceNormal.Unitize();

            totalArea += faceArea;
            centroidXSum += faceCenter.X * faceArea;
            centroidYSum += faceCenter.Y * faceArea;
            centroidZSum += faceCenter.Z * faceArea;
            weightedNormal += faceNormal * faceArea;
        }

        // Centroid is sum(center times area) over total area; faces of area 1 at x=0 and area 3 at
        // x=4 give x=3. Zero total area yields Point3d.Unset.
        var centroid = totalArea > 0.0
            ? new Point3d(centroidXSum / totalArea, centroidYSum / totalArea, centroidZSum / totalArea)
            : Point3d.Unset;

        // Opposing normals can cancel to a near-zero sum; such a vector is left as it is instead
        // of being scaled up.
        if (weightedNormal.IsValid && !weightedNormal.IsTiny())
        {
            weightedNormal.Unitize();
        }

        // RegionIndex keeps its default here and is assigned after sorting.
        return new DirectionalRegion
        {
            FaceIndices = orderedFaces,
            Area = totalArea,
            Centroid = centroid,
            AverageNormal = weightedNormal,
            FaceCount = orderedFaces.Count,
            RegionMesh = AnalysisMeshFaceUtilities.CreateSubmesh(analysisMesh, orderedFaces)
        };
    }
}
