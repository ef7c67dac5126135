// Stand-in for Blender's side of the TordeTro mesh exchange (Blender itself is a host program not here).
// It does what the add-on does after a user imports request.json and exports again: it reads the
// request mesh of a sync folder, triangulates its quads as an export does, and writes response.json
// and state.json; given a Grasshopper file path it also writes BlenderSync.json beside that file.
//   BlenderStub SYNC_FOLDER [GH_FILE_PATH]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BlenderStub
{
    public static class BlenderResponder
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>Answers the request of a sync folder; returns the number of faces written.</summary>
        public static int Respond(string syncFolder, string ghFilePath = null)
        {
            string requestPath = Path.Combine(syncFolder, "request.json");
            string responsePath = Path.Combine(syncFolder, "response.json");
            string statePath = Path.Combine(syncFolder, "state.json");

            var request = JObject.Parse(File.ReadAllText(requestPath, Utf8NoBom));
            var vertices = request["vertices"].ToObject<double[][]>();
            var faces = new List<int[]>();
            foreach (var face in request["faces"].ToObject<int[][]>())
            {
                faces.Add(new[] { face[0], face[1], face[2] });
                if (face.Length == 4) faces.Add(new[] { face[0], face[2], face[3] });
            }

            var response = new JObject
            {
                ["name"] = (string)request["name"] ?? "BlenderMesh",
                ["filepath"] = responsePath,
                ["vertices"] = JArray.FromObject(vertices),
                ["faces"] = JArray.FromObject(faces),
            };
            string json = response.ToString(Formatting.Indented);
            File.WriteAllText(responsePath, json, Utf8NoBom);
            if (!string.IsNullOrEmpty(ghFilePath))
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ghFilePath)), "BlenderSync.json"), json, Utf8NoBom);

            var state = File.Exists(statePath) ? JObject.Parse(File.ReadAllText(statePath, Utf8NoBom)) : new JObject();
            state["status"] = "ResponseWritten";
            state["requestPath"] = requestPath;
            state["responsePath"] = responsePath;
            state["updatedUtc"] = DateTime.UtcNow.ToString("O");
            state["vertexCount"] = vertices.Length;
            state["faceCount"] = faces.Count;
            state["message"] = "Edited mesh exported to response.json.";
            File.WriteAllText(statePath, state.ToString(Formatting.Indented), Utf8NoBom);
            return faces.Count;
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: BlenderStub SYNC_FOLDER [GH_FILE_PATH]");
                return 2;
            }
            int faces = Respond(args[0], args.Length > 1 ? args[1] : null);
            Console.WriteLine($"response.json written: {faces} faces");
            return 0;
        }
    }
}
