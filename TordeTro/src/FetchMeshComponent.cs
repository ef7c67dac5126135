/*
 * Loads a mesh from a JSON file that sits next to the saved Grasshopper definition. It runs only
 * while the Fetch toggle is true. It first resolves the file path through SyncUtils, checks that
 * the file exists, then reads the text and hands it to SyncUtils.DeserializeMesh. Each failure
 * stage produces a runtime message and leaves the output empty.
 */
using System;
using System.IO;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    public class FetchMeshComponent : GH_Component
    {
        public FetchMeshComponent()
          : base("Fetch Mesh", "FetchMesh",
                 "Reads the updated mesh from the GH definition's folder (BlenderSync.json).",
                 "TordeTro", "Sync")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The default is false, so nothing is read until the user sets this toggle.
            pManager.AddBooleanParameter("Fetch", "F", "Trigger to load the mesh file", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Mesh read from BlenderSync.json", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool fetch = false;
            DA.GetData(0, ref fetch);
            if (!fetch)
                return;

            // Where is this GH file?
            string ghFolder = OnPingDocument().FilePath;
            // An unsaved definition has no file path, so there is no folder to look in.
            if (string.IsNullOrEmpty(ghFolder))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                  "Please save your Grasshopper file before fetching a mesh.");
                return;
            }

            // Build path near .gh file
            string filePath = SyncUtils.CreateFilePathNearGhFile(ghFolder);
            if (string.IsNullOrEmpty(filePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                  "Failed to create file path in GH directory.");
                return;
            }

            // A missing file is reported only as a warning, because the file may simply not have
            // been written yet.
            if (!File.Exists(filePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                  $"No file found at: {filePath}");
                return;
            }

            // Read and parse errors are turned into a component error instead of being thrown into
            // Grasshopper.
            try
            {
                string json = File.ReadAllText(filePath);
                Mesh result = SyncUtils.DeserializeMesh(json);

                // Output the mesh
                DA.SetData(0, result);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                  $"Error parsing mesh file: {ex.Message}");
            }
        }

        public override Guid ComponentGuid => new Guid("1DF30DA6-DEA5-43A2-919E-6135660F686C");
    }
}
