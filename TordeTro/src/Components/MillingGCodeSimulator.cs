/*
 * Plays back the tool motion of a milling G-code stream inside Grasshopper. The stream is parsed
 * once into a list of timed steps. While playback runs, each solve adds the wall-clock time since
 * the previous solve to the playback clock, finds the two steps that bracket that time and
 * interpolates the tool position. It then records the position in a fading trail, outputs the tip
 * and its label, and schedules another solve 20 ms later until the last step's time is reached.
 * The nested attributes class draws Run/Pause and Reset buttons that change this shared state and
 * trigger a new solution. The viewport preview draws the same current step, the trail and a copy
 * of the tool geometry moved to the tip.
 */
using Grasshopper.Kernel;
using TordeTro.Simulation;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TordeTro.Components
{
    public class MillingGCodeSimulator : GH_Component
    {
        /// <summary>
        /// The stream accepted by the latest solve; DrawViewportWires also reads it for the tool
        /// geometry and tip point.
        /// </summary>
        private MillingGCodeSettings loadedStream;
        /// <summary>
        /// Wall-clock time of the last playback advance; elapsed time is measured from here.
        /// </summary>
        private DateTime lastUpdate;
        private bool isRunning = false;
        /// <summary>
        /// Simulated time in seconds, compared against each step's Time; it is not clamped, so it
        /// can run past the last step.
        /// </summary>
        private double playbackTime = 0.0;

        /// <summary>
        /// Filled only while empty. The segment search and the use of the last step's Time as the
        /// total duration both treat it as ordered by Time.
        /// </summary>
        private List<ToolStep> simulationSteps = new List<ToolStep>();
        private ToolTrailManager trailManager = new ToolTrailManager();
        /// <summary>
        /// Null before the first interpolation and after a reset; the preview draws nothing while
        /// it is null.
        /// </summary>
        private ToolStep currentStep = null;

        public MillingGCodeSimulator()
          : base("Milling Simulator", "MillSim", "Simulates milling tool motion from a G-code stream.", "TordeTro", "Utilities") { }

        public override Guid ComponentGuid => new Guid("D93F9A57-25A3-4A47-B951-4C1E671B1F5A");
        protected override System.Drawing.Bitmap Icon => null;

        public override void CreateAttributes()
        {
            m_attributes = new MillingSimAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "Milling G-code stream", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Tool Tip", "Tip", "Tool tip position", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Status", "Playback status label", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghSettings = null;
            // Outputs stay unset when the input is missing or its value is not a
            // MillingGCodeSettings.
            if (!DA.GetData(0, ref ghSettings) || !(ghSettings?.Value is MillingGCodeSettings))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid G-code stream.");
                return;
            }

            loadedStream = (MillingGCodeSettings)ghSettings.Value;

            // The steps are parsed only while the list is empty, so later solves and resets keep
            // the first parsed list. The playback clock restarts at zero whenever a parse happens.
            if (simulationSteps.Count == 0)
            {
                simulationSteps = GCodeStepParser.FromStream(new GH_GCodeSettings(loadedStream), Point3d.Origin);
                playbackTime = 0.0;
            }

            if (isRunning)
            {
                // Elapsed wall-clock time is added to the clock. For example, a solve 0.05 s after
                // lastUpdate advances playback by 0.05.
                double deltaTime = (DateTime.Now - lastUpdate).TotalSeconds;
                playbackTime += deltaTime;
                lastUpdate = DateTime.Now;
            }


            // At least two steps are needed to form a segment to interpolate along.
            if (simulationSteps.Count < 2) return;

            double totalTime = simulationSteps[^1].Time;
            // Clamping holds the tool at the final step once playback passes the end.
            double clampedTime = Math.Min(playbackTime, totalTime);

            // Find segment between two steps
            ToolStep step0 = simulationSteps[0], step1 = simulationSteps[1];
            // Picks the first step whose Time reaches the clamped time, together with its
            // predecessor. For step times 0, 2 and 5 and a time of 3, this gives steps at 2 and 5
            // and t = (3−2)/3 ≈ 0.33. A time of 0 gives the first pair with t = 0.
            for (int i = 1; i < simulationSteps.Count; i++)
            {
                if (simulationSteps[i].Time >= clampedTime)
                {
                    step1 = simulationSteps[i];
                    step0 = simulationSteps[i - 1];
                    break;
                }
            }

            double segmentDuration = step1.Time - step0.Time;
            // Two steps with the same Time would divide by zero, so t falls back to 0.
            double t = segmentDuration > 0 ? (clampedTime - step0.Time) / segmentDuration : 0;

            currentStep = ToolStep.GetInterpolatedStep(step0, step1, t);

            // If interpolation yields null, the outputs stay unset for this solve.
            if (currentStep == null) return;

            // The trail receives each interpolated position, and CullOld is passed the same
            // clamped time.
            trailManager.Add(currentStep.Position, currentStep.Color, clampedTime);
            trailManager.CullOld(clampedTime);

            DA.SetData(0, currentStep.Position);
            DA.SetData(1, currentStep.Label);
            ExpirePreview(true);
            // While running, the next solve is scheduled, so playback advances until the program ends.
            if (isRunning && playbackTime < totalTime) OnPingDocument()?.ScheduleSolution(20, d => ExpireSolution(false));
        }

        /// <summary>
        /// Draws the current tip and the trail points, then the tool outline placed so that its tip
        /// point sits on the current position.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (currentStep != null)
            {
                args.Display.DrawPoint(currentStep.Position, Rhino.Display.PointStyle.RoundSimple, 4, currentStep.Color);
                var points = trailManager.GetTrailPoints(playbackTime);
                foreach (var (point, color) in points)
                {
                    args.Display.DrawPoint(point, Rhino.Display.PointStyle.RoundSimple, 4, color);
                }
            }

            if (loadedStream?.ToolGeometry != null && currentStep != null)
            {
                // Works on a duplicate so the translation does not move the stored tool geometry
                // between redraws.
                var toolPreview = loadedStream.ToolGeometry.DuplicateBrep();
                Point3d toolTip = loadedStream.ToolTipPoint;
                Point3d movePoint = currentStep.Position;
                // The translation vector runs from the tool's tip point to the current position. A
                // tip at (0,0,5) and a position at (10,0,2) move the tool by (10,0,−3).
                var toMove = Transform.Translation(movePoint - toolTip);
                toolPreview.Transform(toMove);
                args.Display.DrawBrepWires(toolPreview, currentStep.Color, 1);
            }
        }

        /// <summary>
        /// Starting playback resets lastUpdate, so time spent paused is not added on the next
        /// solve.
        /// </summary>
        public void TogglePlayPause()
        {
            isRunning = !isRunning;
            if (isRunning) lastUpdate = DateTime.Now;
        }

        /// <summary>
        /// Stops playback and rewinds to zero, then clears the trail and the current step. The
        /// expired solution recomputes the tip at time 0 from the kept step list.
        /// </summary>
        public void ResetSimulation()
        {
            playbackTime = 0.0;
            isRunning = false;
            currentStep = null;
            trailManager.Clear();
            ExpireSolution(true);
        }

        private class MillingSimAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
        {
            private readonly MillingGCodeSimulator owner;

            private System.Drawing.RectangleF playBounds;
            private System.Drawing.RectangleF resetBounds;

            public MillingSimAttributes(MillingGCodeSimulator owner) : base(owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Grows the base layout by 40 units and places two 60×22 buttons 30 units above the
            /// new bottom edge, at x+5 and x+70.
            /// </summary>
            protected override void Layout()
            {
                base.Layout();

                // Extend bounds to make room for buttons
                Bounds = new System.Drawing.RectangleF(
                    Bounds.X,
                    Bounds.Y,
                    Bounds.Width,
                    Bounds.Height + 40);

                playBounds = new System.Drawing.RectangleF(Bounds.X + 5, Bounds.Bottom - 30, 60, 22);
                resetBounds = new System.Drawing.RectangleF(Bounds.X + 70, Bounds.Bottom - 30, 60, 22);
            }

            protected override void Render(Grasshopper.GUI.Canvas.GH_Canvas canvas, System.Drawing.Graphics graphics, Grasshopper.GUI.Canvas.GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);

                // Render runs once per canvas channel, so the buttons are painted only on the
                // Objects pass.
                if (channel == Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects)
                {
                    // The label follows isRunning, so it shows the action that a click would
                    // perform.
                    DrawButton(graphics, playBounds, owner.isRunning ? "Pause" : "Run", System.Drawing.Brushes.LightGreen);
                    DrawButton(graphics, resetBounds, "Reset", System.Drawing.Brushes.Orange);
                }
            }

            private void DrawButton(System.Drawing.Graphics g, System.Drawing.RectangleF bounds, string label, System.Drawing.Brush fill)
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 1.5f))
                using (var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                })
                {
                    g.FillRectangle(fill, bounds);
                    // DrawRectangle takes integer bounds, so the float rectangle is rounded first.
                    g.DrawRectangle(pen, System.Drawing.Rectangle.Round(bounds));
                    g.DrawString(label, Grasshopper.Kernel.GH_FontServer.Standard, Brushes.Black, bounds, format);
                }
            }
        

            public override Grasshopper.GUI.Canvas.GH_ObjectResponse RespondToMouseDown(Grasshopper.GUI.Canvas.GH_Canvas sender, Grasshopper.GUI.GH_CanvasMouseEvent e)
            {
                // Hit tests use canvas coordinates against the rectangles computed in Layout; a
                // handled click does not reach the base handler.
                if (playBounds.Contains(e.CanvasLocation))
                {
                    owner.TogglePlayPause();
                    // Playback advances only when the component solves again, so the click starts a
                    // new solution.
                    owner.ExpireSolution(true);
                    return Grasshopper.GUI.Canvas.GH_ObjectResponse.Handled;
                }

                if (resetBounds.Contains(e.CanvasLocation))
                {
                    owner.ResetSimulation();
                    // The canvas is regenerated so that the button label returns to "Run" after
                    // the reset.
                    Grasshopper.Instances.ActiveCanvas.ScheduleRegen(0);
                    return Grasshopper.GUI.Canvas.GH_ObjectResponse.Handled;
                }

                return base.RespondToMouseDown(sender, e);
            }
        }

    }
}
