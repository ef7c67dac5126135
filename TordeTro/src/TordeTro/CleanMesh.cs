/*
 * Exposes mesh cleanup as a component: it reads a mesh and five cleanup settings, passes them
 * unchanged to MeshUtilities.CleanMesh, and outputs the mesh that call returns. The align
 * tolerance defaults to the active document's absolute tolerance both at registration and in
 * SolveInstance.
 */
using System;

using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Utilities;
using Newtonsoft.Json;

namespace TordeTro
{
    public class CleanMesh : GH_Component
    {
        public CleanMesh()
          : base("Clean Mesh",
                 "CleanMesh",
                 "Cleans and optimizes a mesh.",
                 "TordeTro", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "The mesh to clean.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Combine Identical", "CI", "Combine identical vertices", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Cull Unused", "CU", "Cull unused vertices", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Unify Normals", "UN", "Unify normals", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Align Naked Vertices", "AN", "Align vertices on naked edges", GH_ParamAccess.item, false);
            // The default is read from the active document once, when the input is registered.
            pManager.AddNumberParameter("Align Tolerance", "AT", "Tolerance for aligning vertices", GH_ParamAccess.item, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Cleaned Mesh", "CM", "The cleaned mesh.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            bool combineIdentical = true;
            bool cullUnused = true;
            bool unifyNormals = true;
            bool alignNakedVertices = false;
            // This value is used only when the tolerance input supplies no data.
            double alignTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // Without a mesh the component ends here, before reading the other inputs, and outputs
            // nothing.
            if (!DA.GetData(0, ref mesh)) return;
            DA.GetData(1, ref combineIdentical);
            DA.GetData(2, ref cullUnused);
            DA.GetData(3, ref unifyNormals);
            DA.GetData(4, ref alignNakedVertices);
            DA.GetData(5, ref alignTolerance);

            // The five settings are passed through in input order, and the result is output as
            // returned.
            Mesh cleanedMesh = MeshUtilities.CleanMesh(mesh, combineIdentical, cullUnused, unifyNormals, alignNakedVertices, alignTolerance);
            DA.SetData(0, cleanedMesh);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.CleanMeshB.png";
                // The embedded resource is read again each time the icon is requested. When it is
                // missing, a warning is written to the Rhino command line and no icon is shown.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                RhinoApp.WriteLine($"Warning: Icon resource '{resourceName}' not found.");
                return null;
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper uses this identifier to find the component in saved definitions, so
            // changing it breaks existing files.
            get { return new Guid("d4f6d1c6-4d7f-4c37-9b18-3b4c8d8f4eb8"); }
        }
    }
}
