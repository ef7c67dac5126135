using Clipper2Lib;

namespace TordeTro
{
    /// <summary>
    /// Data structure to manage the state during synchronization with Blender.
    /// </summary>
    public class BlenderSyncState
    {
        public string requestId { get; set; }      // Unique identifier for the sync request
        /// <summary>
        /// A mismatch in vertex or face count is reported through this status text.
        /// </summary>
        public string status { get; set; }         // Status message ("sending", "success", "failed (mismatch in vertex/face count)")
        public string requestPath { get; set; }         // File path of the request file (req_id_req.json)
        public string responsePath { get; set; }         // File path of the response file (req_id_res.json)
        public string updatedUtc { get; set; }     // Timestamp for when the request was updated
        /// <summary>
        /// These counts are compared with the mesh data to detect the mismatch noted in status.
        /// </summary>
        public int vertexCount { get; set; }       // Number of vertices in the mesh
        public int faceCount { get; set; }         // Number of faces in the mesh
        public string message { get; set; }        // Task succes/failure message
        
        public BlenderSyncState()
        {}
    }
}
