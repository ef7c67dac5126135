using Clipper2Lib;

namespace TordeTro
{
    /// <summary>
    /// Data structure containing mesh data.
    /// </summary>
    public class MeshData
    {
        public string name { get; set; }         // Name of the mesh
        public string filepath { get; set; }     // File path for exported mesh data (if necessary)
        /// <summary>
        /// Each inner array is one vertex, expected to hold three coordinates.
        /// </summary>
        public double[][] vertices { get; set; }   // Vertices of the mesh [[x, y, z], [x, y, z], ...]
        /// <summary>
        /// Entries are indexes into vertices, so they must stay in range after any edit.
        /// </summary>
        public int[][] faces { get; set; }         // Faces of the mesh (triangles) [[v1, v2, v3], [v1, v2, v3], ...]
        
        public MeshData()
        {}
    }
}
