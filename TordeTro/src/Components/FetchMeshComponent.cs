/*
 * Grasshopper component that runs when its boolean input is true. It gets a file path next to the
 * saved Grasshopper definition from SyncUtils.CreateFilePathNearGhFile, reads that file's text,
 * and outputs the mesh that SyncUtils.DeserializeMesh builds from it. Each step that fails ends
 * the solve with a runtime message and leaves the output empty.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace TordeTro.Components
{
    /// <summary>
    /// Fetches an updated mesh from the fixed file location.
    /// </summary>
    public class FetchMeshComponent : GH_Component
    {
        public FetchMeshComponent()
          : base("Fetch Mesh", "FetchMesh",
                 "Reads the updated mesh from the GH definition's folder (BlenderSync.json).",
                 "TordeTro", "Sync")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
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

            // When the trigger is false or unconnected (it defaults to false), the solve ends
            // silently with no output.
            if (!fetch) return;

            // Retrieve the grasshopper file path
            string ghPath = this.OnPingDocument().FilePath;

            // An unsaved definition has no file path, so there is no folder to build the sync path
            // from.
            if (string.IsNullOrEmpty(ghPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Please save your Grasshopper file before fetching a mesh.");
                return;
            }

            // Create the file path near the GH file
            string meshFile = SyncUtils.CreateFilePathNearGhFile(ghPath);

            if (string.IsNullOrEmpty(meshFile))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create file path in GH directory.");
                return;
            }

            // A missing file is only a warning, because the other side may not have written it
            // yet.
            if (!System.IO.File.Exists(meshFile))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No file found at: " + meshFile);
                return;
            }

            // Any exception from reading the text or building the mesh becomes an error message
            // instead of escaping the solve.
            try
            {
                string json = System.IO.File.ReadAllText(meshFile);
                Mesh mesh = SyncUtils.DeserializeMesh(json);
                DA.SetData(0, mesh);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error parsing mesh file: " + ex.Message);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this value in saved definitions, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new("1DF30DA6-DEA5-43A2-919E-6135660F686C");
    }
}
