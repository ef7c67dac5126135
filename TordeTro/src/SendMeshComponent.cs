/*
 * Grasshopper component that exchanges a mesh with an external editor through files in a sync
 * folder. Each solve resolves the folder with SyncUtils and outputs the request and response
 * paths. A solve started by one of two canvas buttons also writes the input mesh as a request or
 * reads the response mesh back. The nested attributes class draws the Send and Fetch buttons; a
 * click sets _pendingAction and expires the solution, and the next SolveInstance consumes that
 * action once. Emit sets every output and keeps the last fetch flag and summary, which the
 * attributes read when painting.
 */
using System;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Handles sending mesh requests to Blender and fetching mesh responses via a shared sync folder.
    /// </summary>
    public class SendMeshComponent : GH_Component
    {
        /// <summary>
        /// Appended to the ready, sent and not-found summaries so the setup step stays in view.
        /// </summary>
        private const string BlenderAddonInstallHint = "Blender add-on: install blender/tordetro_sync.zip from the TordeTro package, then set its Sync Folder to this component's Sync Folder output.";

        // Internal states for UI button actions
        private enum PendingAction { None, Send, Fetch }
        /// <summary>
        /// Set only by the two Trigger methods and reset to None at the start of the next solve.
        /// </summary>
        private PendingAction _pendingAction = PendingAction.None;

        private string _lastSummary = "Ready.";
        /// <summary>
        /// Updated only in Emit, and read by the attributes for the Fetch button colour and the
        /// status text.
        /// </summary>
        private bool _lastFetchFound = false;

        public SendMeshComponent()
            : base("Blender Mesh Sync", "BlendSync",
                  "Sends a mesh to Blender through request.json and fetches the edited mesh back from response.json. Install blender/tordetro_sync.zip in Blender for import/export buttons.",
                  "TordeTro", "Utilities")
        { }

        public bool LastFetchFound => _lastFetchFound;
        public string LastSummary => _lastSummary;

        public override void CreateAttributes()
        {
            // Replaces the default attributes so the component gets the extra strip with buttons
            // and status.
            m_attributes = new BlenderMeshSyncAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Mesh to send to Blender. Only required when pressing Send.", GH_ParamAccess.item);
            pManager.AddTextParameter("Sync Folder", "F", "Optional sync folder. Defaults to a TordeTro_BlenderSync folder beside the saved GH file, or app data if unsaved.", GH_ParamAccess.item);

            // Both inputs are optional so the component can solve and show its paths before a mesh
            // is connected; the mesh is checked only on Send.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Sent Mesh", "SM", "Pass-through mesh written to request.json on Send.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Fetched Mesh", "FM", "Mesh read from Blender response.json on Fetch.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Fetched", "OK", "True when the latest Fetch found and parsed response.json.", GH_ParamAccess.item);
            pManager.AddTextParameter("Request Path", "Req", "Path to request.json for Blender import.", GH_ParamAccess.item);
            pManager.AddTextParameter("Response Path", "Res", "Path where Blender should write response.json.", GH_ParamAccess.item);
            pManager.AddTextParameter("Sync Folder", "F", "Resolved sync folder.", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable sync status.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inputMesh = null;
            string requestedFolder = string.Empty;

            // The return values are ignored: a missing mesh stays null and a missing folder stays
            // an empty string, which is passed on to ResolveSyncFolder as is.
            DA.GetData(0, ref inputMesh);
            DA.GetData(1, ref requestedFolder);

            // FilePath is null for an unsaved document and also when no owning document is found.
            string docPath = OnPingDocument()?.FilePath;
            string syncFolder;
            try
            {
                // A failure here ends the solve before Emit, so no outputs are set.
                syncFolder = SyncUtils.ResolveSyncFolder(docPath, requestedFolder);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not resolve sync folder: " + ex.Message);
                return;
            }

            string requestPath = SyncUtils.GetRequestPath(syncFolder);
            string responsePath = SyncUtils.GetResponsePath(syncFolder);

            // Default summary, kept for every solve that was not started by a button.
            string summary = $"Ready.\n{BlenderAddonInstallHint}\nSync Folder: {syncFolder}\nRequest: {requestPath}\nResponse: {responsePath}";
            Mesh fetchedMesh = null;
            bool fetched = false;

            // Check if our custom buttons were triggered
            var action = _pendingAction;
            // The action is cleared before it is acted on, so only the first solve after a click
            // writes or reads; later solves caused by input changes only refresh the paths.
            _pendingAction = PendingAction.None; // Reset action state

            if (action == PendingAction.Send)
            {
                // Emit still runs so the paths and the folder are shown next to the failure
                // summary.
                if (inputMesh == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect a mesh before pressing Send.");
                    summary = "Send failed: no mesh input.";
                    Emit(DA, inputMesh, fetchedMesh, fetched, requestPath, responsePath, syncFolder, summary);
                    return;
                }

                try
                {
                    var state = SyncUtils.WriteRequestMesh(inputMesh, syncFolder);

                    summary =
                        "Mesh request written for Blender.\n" +
                        $"Vertices: {state.vertexCount}\n" +
                        $"Faces: {state.faceCount}\n" +
                        "Request: " + state.requestPath + "\n" +
                        "Response Target: " + state.responsePath + "\n" +
                        BlenderAddonInstallHint;

                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Mesh request written for Blender.");
                }
                catch (Exception ex)
                {
                    // A write failure returns without Emit, so no outputs are set and _lastSummary
                    // keeps its previous text.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to write Blender sync request: " + ex.Message);
                    return;
                }
            }
            else if (action == PendingAction.Fetch)
            {
                try
                {
                    // A null mesh is treated as "no response found"; thrown errors are handled in
                    // the catch below.
                    fetchedMesh = SyncUtils.ReadResponseMesh(syncFolder, out var state, out var modifiedUtc);
                    fetched = fetchedMesh != null;

                    if (fetched)
                    {
                        // modifiedUtc is printed in the round-trip "O" format; a null timestamp or
                        // request id is shown as "(unknown)".
                        summary =
                            "Fetched Blender response mesh.\n" +
                            $"Vertices: {fetchedMesh.Vertices.Count}\n" +
                            $"Faces: {fetchedMesh.Faces.Count}\n" +
                            "Modified UTC: " + (modifiedUtc?.ToString("O") ?? "(unknown)") + "\n" +
                            "Request Id: " + (state?.requestId ?? "(unknown)");

                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Fetched Blender response mesh.");
                    }
                    else
                    {
                        summary =
                            "No Blender response mesh found.\n" +
                            "Expected: " + responsePath + "\n" +
                            "In Blender, export the edited mesh to response.json.\n" +
                            BlenderAddonInstallHint;

                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Blender response mesh found.");
                    }
                }
                catch (Exception ex)
                {
                    // A fetch error does not return early: Emit still publishes the paths, with
                    // fetched false.
                    summary = "Fetch failed: " + ex.Message;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, summary);
                }
            }

            // Every solve without a button action passes fetched=false here, so the Fetch button
            // falls back to its not-found colour after any later recompute.
            Emit(DA, inputMesh, fetchedMesh, fetched, requestPath, responsePath, syncFolder, summary);
        }

        private void Emit(IGH_DataAccess DA, Mesh sentMesh, Mesh fetchedMesh, bool fetched, string requestPath, string responsePath, string syncFolder, string summary)
        {
            // The mesh outputs are set only when a mesh exists and stay empty otherwise.
            if (sentMesh != null)
            {
                DA.SetData(0, sentMesh);
            }
            if (fetchedMesh != null)
            {
                DA.SetData(1, fetchedMesh);
            }
            DA.SetData(2, fetched);
            DA.SetData(3, requestPath);
            DA.SetData(4, responsePath);
            DA.SetData(5, syncFolder);
            DA.SetData(6, summary);

            // Kept after the outputs are set so the next canvas repaint reflects this solve.
            _lastFetchFound = fetched;
            _lastSummary = summary;
        }

        /// <summary>
        /// Button triggers invoked from the canvas.
        /// </summary>
        internal void TriggerSendFromUi()
        {
            // The undo record comes first; then the action is queued and ExpireSolution(true) runs
            // the solve that consumes it.
            RecordUndoEvent("Send Mesh To Blender");
            _pendingAction = PendingAction.Send;
            ExpireSolution(true);
        }

        internal void TriggerFetchFromUi()
        {
            RecordUndoEvent("Fetch Mesh From Blender");
            _pendingAction = PendingAction.Fetch;
            ExpireSolution(true);
        }

        private sealed class BlenderMeshSyncAttributes : GH_ComponentAttributes
        {
            private readonly SendMeshComponent owner;
            private System.Drawing.RectangleF sendBounds;
            private System.Drawing.RectangleF fetchBounds;
            private System.Drawing.RectangleF statusBounds;

            public BlenderMeshSyncAttributes(SendMeshComponent owner) : base(owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Grows the base layout by 48 units in height and to at least 160 in width, then
            /// divides the new strip into two buttons and a status line. Example at width 160: each
            /// button is (160 - 18) / 2 = 71 wide, Send spans X+6 to X+77 and Fetch spans X+83 to
            /// X+154. The buttons run from Bottom-36 to Bottom-14 and the status line from
            /// Bottom-14 to Bottom-4.
            /// </summary>
            protected override void Layout()
            {
                base.Layout();

                var base_bounds = Bounds;
                float extraHeight = 48f;
                Bounds = new System.Drawing.RectangleF(base_bounds.X, base_bounds.Y, System.Math.Max(base_bounds.Width, 160f), base_bounds.Height + extraHeight);

                float inset = 6f;
                float buttonTop = Bounds.Bottom - 36f;
                float buttonWidth = (Bounds.Width - inset * 3f) / 2f;
                float buttonHeight = 22f;

                sendBounds = new System.Drawing.RectangleF(
                    Bounds.X + inset,
                    buttonTop,
                    buttonWidth,
                    buttonHeight);

                fetchBounds = new System.Drawing.RectangleF(
                    sendBounds.Right + inset,
                    buttonTop,
                    buttonWidth,
                    buttonHeight);

                statusBounds = new System.Drawing.RectangleF(
                    Bounds.X + inset,
                    Bounds.Bottom - 14f,
                    Bounds.Width - inset * 2f,
                    10f);
            }

            protected override void Render(GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);

                // The buttons are painted only on the Objects channel, after the base body, so
                // they sit on top of it.
                if (channel != GH_CanvasChannel.Objects)
                {
                    return;
                }

                DrawButton(graphics, sendBounds, "Send",
                    System.Drawing.Color.FromArgb(195, 230, 245),
                    System.Drawing.Color.FromArgb(70, 120, 150));

                // Green when the last Emit recorded a successful fetch, amber-brown otherwise.
                DrawButton(graphics, fetchBounds, "Fetch",
                    owner.LastFetchFound ? System.Drawing.Color.FromArgb(200, 235, 200) : System.Drawing.Color.FromArgb(235, 220, 195),
                    owner.LastFetchFound ? System.Drawing.Color.FromArgb(70, 135, 75) : System.Drawing.Color.FromArgb(150, 115, 65));

                using (var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                })
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(110, 110, 110)))
                {
                    string statusText = owner.LastFetchFound ? "response loaded" : "request / response";
                    graphics.DrawString(statusText, Grasshopper.Kernel.GH_FontServer.Small, brush, statusBounds, format);
                }
            }

            /// <summary>
            /// Hit tests use canvas coordinates, matching the bounds computed in Layout. A click on
            /// a button queues its action, asks for an immediate redraw and returns Handled so the
            /// base handler does not also process it.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (sendBounds.Contains(e.CanvasLocation))
                {
                    owner.TriggerSendFromUi();
                    Instances.ActiveCanvas?.ScheduleRegen(0);
                    return GH_ObjectResponse.Handled;
                }

                if (fetchBounds.Contains(e.CanvasLocation))
                {
                    owner.TriggerFetchFromUi();
                    Instances.ActiveCanvas?.ScheduleRegen(0);
                    return GH_ObjectResponse.Handled;
                }

                // Clicks outside both buttons get the default behaviour.
                return base.RespondToMouseDown(sender, e);
            }

            private static void DrawButton(System.Drawing.Graphics graphics, System.Drawing.RectangleF bounds, string label, System.Drawing.Color fill, System.Drawing.Color border)
            {
                using (var brush = new System.Drawing.SolidBrush(fill))
                using (var pen = new System.Drawing.Pen(border, 1.4f))
                using (var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(25, 25, 25)))
                using (var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                })
                {
                    graphics.FillRectangle(brush, bounds);
                    // The outline is drawn on the integer-rounded bounds, while the fill and the
                    // label use the float bounds.
                    graphics.DrawRectangle(pen, System.Drawing.Rectangle.Round(bounds));
                    graphics.DrawString(label, Grasshopper.Kernel.GH_FontServer.Standard, textBrush, bounds, format);
                }
            }
        }

        /// <summary>
        /// Saved files refer to the component by this GUID, so it has to stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C5E38D22-7B9C-4E1A-B3F5-886B9C7D1A4B");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("SendMeshB.png");
    }
}
