using System;
using System.IO;
using BlenderStub;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using RunComponent;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>The Blender mesh exchange (against the Blender stand-in) and Clean Mesh.</summary>
    public class MeshExchangeTests
    {
        /// <summary>
        /// Points on the component where the Send and Fetch buttons are clicked.
        /// </summary>
        private const string SendButton = "40,160", FetchButton = "120,160";

        /// <summary>
        /// Only a path is made here; after Send, request.json is found inside it.
        /// </summary>
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "tordetro-sync-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void SendThenFetchBringsBlendersAnswerBack()
        {
            var folder = NewFolder();
            var runner = new Runner();
            // The "click=" argument presses Send during the first solve; the 10 × 10 × 5 box has 8
            // vertices and 12 triangles.
            var sync = runner.Place("Blender Mesh Sync", "M=box:0,0,0,10,10,5", "F=" + folder, "click=" + SendButton);
            runner.Solve();
            Assert.StartsWith("Mesh request written for Blender.\nVertices: 8\nFaces: 12", Text(sync, "S"));
            Assert.True(File.Exists(Path.Combine(folder, "request.json")));

            Assert.Equal(12, BlenderResponder.Respond(folder));
            Runner.Click(sync, FetchButton);
            Assert.True(Value<bool>(sync, "OK"));
            var mesh = Value<Mesh>(sync, "FM");
            Assert.Equal(8, mesh.Vertices.Count);
            Assert.Equal(12, mesh.Faces.Count);
            // The request id shown in the status matches the one kept in the folder's state.
            Assert.Contains("Request Id: " + SyncUtils.ReadState(folder).requestId, Text(sync, "S"));
        }

        [Fact]
        public void ButtonsReportWhatIsMissing()
        {
            var runner = new Runner();
            // Fetch is pressed on an empty folder, and Send is then pressed with no mesh
            // connected.
            var sync = runner.Place("Blender Mesh Sync", "F=" + NewFolder(), "click=" + FetchButton);
            runner.Solve();
            Assert.Contains("No Blender response mesh found.", Messages(sync, GH_RuntimeMessageLevel.Warning));
            Assert.False(Value<bool>(sync, "OK"));
            Runner.Click(sync, SendButton);
            Assert.Contains("Connect a mesh before pressing Send.", Messages(sync, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void FetchMeshReadsTheFileBesideTheDocument()
        {
            var folder = NewFolder();
            Run(C("Blender Mesh Sync", "M=box:0,0,0,4,4,4", "F=" + folder, "click=" + SendButton));
            // The document path passed here ties the response to part.gh in the same folder.
            BlenderResponder.Respond(folder, Path.Combine(folder, "part.gh"));

            var fetch = Run(C("Fetch Mesh", "F=true", "doc=" + Path.Combine(folder, "part.gh"))).Placed[0];
            Assert.Equal(12, Value<Mesh>(fetch, "M").Faces.Count);

            // With no document path, Fetch Mesh refuses to run.
            var unsaved = Run(C("Fetch Mesh", "F=true")).Placed[0];
            Assert.Contains("Please save your Grasshopper file before fetching a mesh.", Messages(unsaved, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void CleanMeshWeldsCullsAndUnifies()
        {
            // Two triangles of a square, each with its own corners, the second wound the other way, and one unused vertex.
            var mesh = new Mesh();
            // Vertices 3 and 5 repeat 0 and 2, and (5,5,5) is used by no face, so 7 vertices
            // should clean down to 4.
            foreach (var p in new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 0, 0), new Point3d(0, 1, 0), new Point3d(1, 1, 0), new Point3d(5, 5, 5) })
                mesh.Vertices.Add(p);
            mesh.Faces.AddFace(0, 1, 2);
            mesh.Faces.AddFace(3, 5, 4);

            var runner = new Runner();
            var clean = runner.Place("Clean Mesh");
            ((Param_Mesh)Runner.Input(clean, "M")).SetPersistentData(mesh);
            runner.Solve();
            var cleaned = Value<Mesh>(clean, "CM");
            Assert.Equal(4, cleaned.Vertices.Count);
            Assert.Equal(cleaned.FaceNormals[0], cleaned.FaceNormals[1]);

            ((Param_Boolean)Runner.Input(clean, "CI")).SetPersistentData(false);
            // NewSolution(true) expires every object, so the new CI value is used.
            runner.Document.NewSolution(true);
            // With CI off, 6 of the 7 vertices remain instead of 4.
            Assert.Equal(6, Value<Mesh>(clean, "CM").Vertices.Count);
        }
    }
}
