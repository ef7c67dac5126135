/*
 * Moves Rhino meshes between Grasshopper and Blender as JSON, either through files in a shared
 * folder or over a local TCP connection. Both routes encode a mesh with SerializeMeshAndPath as
 * vertex triples plus face index arrays, and both decode replies with DeserializeMesh. For the
 * folder route, ResolveSyncFolder picks the directory, WriteRequestMesh writes request.json and
 * then state.json, and ReadResponseMesh later loads response.json together with the saved state.
 * SendMeshToBlender instead sends the JSON and reads the reply on one connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro
{
    public static class SyncUtils
    {
        // ------------------------------------------------------------
        // FILE-BASED SHARED FOLDER SYNC
        // ------------------------------------------------------------

        public const string RequestFileName = "request.json";
        public const string ResponseFileName = "response.json";
        public const string StateFileName = "state.json";

        /// <summary>
        /// Returns BlenderSync.json in the Grasshopper file's directory, or null for an empty path
        /// or one with no directory part; nothing is created on disk.
        /// </summary>
        public static string CreateFilePathNearGhFile(string ghFilePath)
        {
            if (string.IsNullOrEmpty(ghFilePath))
                return null;

            string dir = Path.GetDirectoryName(ghFilePath);
            if (string.IsNullOrEmpty(dir))
                return null;

            string fileName = "BlenderSync.json";
            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// Files written with this encoding carry no UTF-8 byte order mark.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Returns the full path of the chosen folder after creating it; CreateDirectory also
        /// succeeds when the folder already exists. A requested folder is trimmed and has
        /// environment variables such as %TEMP% expanded first.
        /// </summary>
        public static string ResolveSyncFolder(string ghFilePath, string requestedFolder)
        {
            // A manually supplied folder wins.
            if (!string.IsNullOrWhiteSpace(requestedFolder))
            {
                string folder = Environment.ExpandEnvironmentVariables(requestedFolder.Trim());
                return Directory.CreateDirectory(folder).FullName;
            }

            // Without a requested folder, a TordeTro_BlenderSync subfolder next to the definition
            // is used, so a blank path from an unsaved definition falls through to the per-user
            // location.
            if (!string.IsNullOrWhiteSpace(ghFilePath))
            {
                string ghDir = Path.GetDirectoryName(ghFilePath);
                if (!string.IsNullOrWhiteSpace(ghDir))
                    return Directory.CreateDirectory(Path.Combine(ghDir, "TordeTro_BlenderSync")).FullName;
            }

            // Last resort is TordeTro\BlenderSync under roaming application data, or under the
            // temp folder when that lookup is empty.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(roaming))
                roaming = Path.GetTempPath();

            return Directory.CreateDirectory(Path.Combine(roaming, "TordeTro", "BlenderSync")).FullName;
        }

        /// <summary>
        /// These three helpers only join names; they neither check nor create the folder.
        /// </summary>
        public static string GetRequestPath(string syncFolder)
        {
            return Path.Combine(syncFolder, RequestFileName);
        }

        public static string GetResponsePath(string syncFolder)
        {
            return Path.Combine(syncFolder, ResponseFileName);
        }

        public static string GetStatePath(string syncFolder)
        {
            return Path.Combine(syncFolder, StateFileName);
        }

        /// <summary>
        /// Vertices become [x, y, z] arrays in mesh order, so face indices still point at the same
        /// entries; the name only reflects mesh validity.
        /// </summary>
        public static string SerializeMeshAndPath(Mesh mesh, string filePath, bool triangulateQuads = true)
        {
            MeshData data = new MeshData
            {
                name = mesh.IsValid ? "GrasshopperMesh" : "UntitledMesh",
                filepath = filePath,
                vertices = new double[mesh.Vertices.Count][]
            };

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var vertex = mesh.Vertices[i];
                data.vertices[i] = new double[] { vertex.X, vertex.Y, vertex.Z };
            }

            var faces = new List<int[]>();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                // Triangles go out with three indices. With triangulateQuads a quad is split along
                // its A–C diagonal, so face 0,1,2,3 becomes [0,1,2] and [0,2,3]; otherwise it
                // keeps four indices.
                if (face.IsTriangle)
                {
                    faces.Add(new int[] { face.A, face.B, face.C });
                }
                else if (face.IsQuad && triangulateQuads)
                {
                    faces.Add(new int[] { face.A, face.B, face.C });
                    faces.Add(new int[] { face.A, face.C, face.D });
                }
                else if (face.IsQuad)
                {
                    faces.Add(new int[] { face.A, face.B, face.C, face.D });
                }
            }

            data.faces = faces.ToArray();
            return JsonConvert.SerializeObject(data, Formatting.Indented);
        }

        /// <summary>
        /// Throws on a null mesh or blank folder. request.json is written before state.json, so a
        /// state reading RequestWritten refers to a file already on disk.
        /// </summary>
        public static BlenderSyncState WriteRequestMesh(Mesh mesh, string syncFolder)
        {
            if (mesh == null)
                throw new ArgumentNullException("mesh");
            if (string.IsNullOrWhiteSpace(syncFolder))
                throw new ArgumentException("Sync folder is required.", "syncFolder");

            Directory.CreateDirectory(syncFolder);

            string requestPath = GetRequestPath(syncFolder);
            string responsePath = GetResponsePath(syncFolder);
            string requestId = Guid.NewGuid().ToString("N");

            // Do not triangulate quads here.
            string json = SerializeMeshAndPath(mesh, requestPath, false);
            // The JSON's filepath field holds this same request path, and because quads stay
            // whole, faceCount below counts Rhino faces rather than triangles.
            File.WriteAllText(requestPath, json, Utf8NoBom);

            BlenderSyncState state = new BlenderSyncState
            {
                requestId = requestId,
                status = "RequestWritten",
                requestPath = requestPath,
                responsePath = responsePath,
                updatedUtc = DateTime.UtcNow.ToString("O"),
                vertexCount = mesh.Vertices.Count,
                faceCount = mesh.Faces.Count,
                message = "Mesh request written. In Blender, import request.json, edit, then export response.json."
            };
            WriteState(syncFolder, state);
            return state;
        }

        /// <summary>
        /// State is read first, so it is filled even when no response exists yet. A blank folder or
        /// missing response.json returns null and leaves lastModifiedUtc null. Malformed JSON is
        /// not caught here, so the exception from JsonConvert reaches the caller.
        /// </summary>
        public static Mesh ReadResponseMesh(string syncFolder, out BlenderSyncState state, out DateTime? lastModifiedUtc)
        {
            state = ReadState(syncFolder);
            lastModifiedUtc = null;

            if (string.IsNullOrWhiteSpace(syncFolder))
                return null;

            string responsePath = GetResponsePath(syncFolder);
            if (!File.Exists(responsePath))
                return null;

            FileInfo info = new FileInfo(responsePath);
            lastModifiedUtc = info.LastWriteTimeUtc;

            string json = File.ReadAllText(responsePath, Utf8NoBom);
            return DeserializeMesh(json);
        }

        /// <summary>
        /// A blank folder, a missing file, and any read or parse error all return null, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public static BlenderSyncState ReadState(string syncFolder)
        {
            if (string.IsNullOrWhiteSpace(syncFolder))
                return null;

            string statePath = GetStatePath(syncFolder);
            if (!File.Exists(statePath))
                return null;

            try
            {
                string json = File.ReadAllText(statePath, Utf8NoBom);
                return JsonConvert.DeserializeObject<BlenderSyncState>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing for a blank folder or null state; otherwise overwrites state.json
        /// completely.
        /// </summary>
        public static void WriteState(string syncFolder, BlenderSyncState state)
        {
            if (string.IsNullOrWhiteSpace(syncFolder) || state == null)
                return;

            Directory.CreateDirectory(syncFolder);
            string json = JsonConvert.SerializeObject(state, Formatting.Indented);
            File.WriteAllText(GetStatePath(syncFolder), json, Utf8NoBom);
        }

        // ------------------------------------------------------------
        // DIRECT SOCKET SYNC
        // ------------------------------------------------------------

        public static Mesh DeserializeMesh(string json)
        {
            // Used by both the file and the socket route. Returns null when the JSON holds null or
            // lacks vertices or faces.
            var data = JsonConvert.DeserializeObject<MeshData>(json);
            if (data == null || data.vertices == null || data.faces == null)
            {
                System.Diagnostics.Debug.WriteLine("Warning: Deserialized JSON data is incomplete or invalid.");
                return null;
            }

            Mesh mesh = new Mesh();
            foreach (var v in data.vertices)
            {
                mesh.Vertices.Add(v[0], v[1], v[2]);
            }

            foreach (var f in data.faces)
            {
                // Faces with three or four indices are added; any other length is skipped
                // silently.
                if (f.Length == 3) mesh.Faces.AddFace(f[0], f[1], f[2]);
                else if (f.Length == 4) mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
            }

            // Normals are computed once all faces exist; Compact then drops vertices that no face
            // references.
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Quads are always triangulated on this route. Any connect, timeout or decode failure is
        /// logged to debug output and yields null instead of throwing.
        /// </summary>
        public static Mesh SendMeshToBlender(Mesh mesh, string filePath)
        {
            Mesh receivedMesh = null;
            string json = SerializeMeshAndPath(mesh, filePath, triangulateQuads: true);

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("127.0.0.1", 9001);
                    NetworkStream stream = client.GetStream();

                    byte[] data = Encoding.UTF8.GetBytes(json);
                    stream.Write(data, 0, data.Length);
                    // Shutting down the send side marks the end of the request for the peer while
                    // leaving the connection open for the reply.
                    client.Client.Shutdown(SocketShutdown.Send);
                    System.Diagnostics.Debug.WriteLine("Request JSON sent to Blender.");

                    int maxBufferSize = 1024 * 1024;
                    byte[] buffer = new byte[maxBufferSize];
                    MemoryStream ms = new MemoryStream();

                    // A read that waits more than ten seconds throws IOException, which the catch
                    // below turns into null.
                    stream.ReadTimeout = 10000;
                    System.Diagnostics.Debug.WriteLine("Start receiving response from Blender...");

                    try
                    {
                        int bytesRead;
                        // Reads chunks of up to 1 MiB. The loop stops when the peer closes its
                        // side (Read returns 0) or as soon as a chunk leaves no further bytes
                        // already waiting on the socket.
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            System.Diagnostics.Debug.WriteLine($"Bytes received: {bytesRead}");
                            ms.Write(buffer, 0, bytesRead);
                            if (client.Available == 0)
                            {
                                System.Diagnostics.Debug.WriteLine("No more data immediately available on socket.");
                                break;
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        System.Diagnostics.Debug.WriteLine("Receive timeout: " + ex.Message);
                        return null;
                    }

                    System.Diagnostics.Debug.WriteLine($"Total bytes received in response: {ms.Length}");
                    // An empty reply, or one DeserializeMesh rejects, leaves receivedMesh null.
                    if (ms.Length > 0)
                    {
                        string responseJson = Encoding.UTF8.GetString(ms.ToArray());
                        System.Diagnostics.Debug.WriteLine("Raw JSON response received: " + responseJson);

                        receivedMesh = DeserializeMesh(responseJson);
                        if (receivedMesh != null)
                            System.Diagnostics.Debug.WriteLine($"Mesh response deserialized successfully. Vertices: {receivedMesh.Vertices.Count}, Faces: {receivedMesh.Faces.Count}");
                        else
                            System.Diagnostics.Debug.WriteLine("Warning: Deserialization returned null mesh.");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("No response received from Blender (or empty response).");
                    }

                    client.Close();
                    System.Diagnostics.Debug.WriteLine("Socket client closed in Grasshopper.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error in SendMeshToBlender: " + ex.Message);
                return null;
            }

            return receivedMesh;
        }
    }
}
