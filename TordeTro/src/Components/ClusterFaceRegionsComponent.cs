/*
 * Groups chosen analysis-mesh faces into contiguous regions with RegionClusterer.ClusterFaces,
 * which also drops regions smaller than the minimum area. Each resulting DirectionalRegion is then
 * unpacked into parallel output lists and a tree of face indices with one branch per region. An
 * invalid mesh stops the solve with an error, and an empty index list stops it with a warning.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class ClusterFaceRegionsComponent : GH_Component
    {
        public ClusterFaceRegionsComponent()
            : base("Cluster Face Regions", "FaceRegs",
                  "Cluster selected analysis-mesh faces into contiguous regions.",
                  "TordeTro", "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddMeshParameter("Analysis Mesh", "AM", "Analysis mesh whose face indices will be clustered.", GH_ParamAccess.item);
            p.AddIntegerParameter("Face Indices", "I", "Analysis mesh face indices to cluster into contiguous regions.", GH_ParamAccess.list);
            p.AddNumberParameter("Min Region Area", "A", "Discard regions with total area smaller than this value.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddIntegerParameter("Region Count", "RC", "Number of clustered regions.", GH_ParamAccess.item);
            p.AddMeshParameter("Region Meshes", "RM", "One mesh per clustered region.", GH_ParamAccess.list);
            p.AddIntegerParameter("Region Face Indices", "RI", "Face indices for each clustered region.", GH_ParamAccess.tree);
            p.AddNumberParameter("Region Areas", "RA", "Area per clustered region.", GH_ParamAccess.list);
            p.AddPointParameter("Region Centroids", "C", "Area-weighted centroid per clustered region.", GH_ParamAccess.list);
            p.AddVectorParameter("Region Normals", "N", "Area-weighted average normal per clustered region.", GH_ParamAccess.list);
            p.AddIntegerParameter("Region Face Counts", "FC", "Face count per clustered region.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh analysisMesh = null;
            var selectedFaceIndices = new List<int>();
            double minRegionArea = 0.0;

            // All three inputs are required, and a failed fetch ends the solve with no outputs.
            if (!DA.GetData(0, ref analysisMesh)) return;
            if (!DA.GetDataList(1, selectedFaceIndices)) return;
            if (!DA.GetData(2, ref minRegionArea)) return;

            if (analysisMesh == null || !analysisMesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Analysis Mesh must be a valid mesh.");
                return;
            }

            // With nothing to cluster, the solve stops after a warning and leaves the outputs
            // unset.
            if (selectedFaceIndices.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No face indices supplied.");
                return;
            }

            IReadOnlyList<DirectionalRegion> regions;
            try
            {
                // The area filter is applied inside the clusterer, so the regions returned are the
                // ones that passed it.
                regions = RegionClusterer.ClusterFaces(analysisMesh, selectedFaceIndices, minRegionArea);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            var regionMeshes = new List<Mesh>(regions.Count);
            var regionAreas = new List<double>(regions.Count);
            var regionCentroids = new List<Point3d>(regions.Count);
            var regionNormals = new List<Vector3d>(regions.Count);
            var regionFaceCounts = new List<int>(regions.Count);
            // Branch {k} of this tree matches item k of every list output.
            var regionFaceIndices = new GH_Structure<GH_Integer>();

            for (int regionIndex = 0; regionIndex < regions.Count; regionIndex++)
            {
                var region = regions[regionIndex];
                var regionPath = new GH_Path(regionIndex);

                regionMeshes.Add(region.RegionMesh);
                regionAreas.Add(region.Area);
                regionCentroids.Add(region.Centroid);
                regionNormals.Add(region.AverageNormal);
                regionFaceCounts.Add(region.FaceCount);

                // A region with no face indices adds no items and so gets no branch in the tree.
                foreach (var faceIndex in region.FaceIndices)
                {
                    regionFaceIndices.Append(new GH_Integer(faceIndex), regionPath);
                }
            }

            // The region count equals the length of each list output.
            DA.SetData(0, regions.Count);
            DA.SetDataList(1, regionMeshes);
            DA.SetDataTree(2, regionFaceIndices);
            DA.SetDataList(3, regionAreas);
            DA.SetDataList(4, regionCentroids);
            DA.SetDataList(5, regionNormals);
            DA.SetDataList(6, regionFaceCounts);
        }

        public override Guid ComponentGuid => new Guid("D0B9EAF0-C1F7-4C16-A3B0-7C1718E28791");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("HexScale.png");
    }
}
