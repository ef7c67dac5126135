/*
 * Acts as a gate on a data tree: while open it passes the incoming tree downstream and keeps a
 * copy, and while closed it outputs that held copy or an empty tree instead. Openness comes from a
 * toggle stored on the component, which a wired Open input replaces for the solve, and a release
 * flag set by the canvas button or the Release input lets one solve pass while closed. The custom
 * attributes draw the Open/Closed and Release buttons under the standard body and call back into
 * the component, which records an undo step and expires the solution. Only the toggle and the hold
 * option are saved with the document; the cached tree is not.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class SluiceComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Button state used whenever the Open input is unwired; flipped by the canvas toggle and
        /// saved with the document.
        /// </summary>
        private bool m_open = true;
        /// <summary>
        /// Set by the Release button and cleared at the start of the next solve, so one click lets
        /// exactly one solve pass.
        /// </summary>
        private bool m_releaseOnce = false;
        /// <summary>
        /// Menu option choosing whether a closed sluice outputs the cached tree or an empty tree;
        /// saved with the document.
        /// </summary>
        private bool m_holdLastWhenClosed = true;
        /// <summary>
        /// Copy of the tree from the last passing solve, kept apart from the incoming tree so later
        /// upstream changes do not alter what a closed sluice outputs.
        /// </summary>
        private GH_Structure<IGH_Goo> m_cache = new GH_Structure<IGH_Goo>();
        /// <summary>
        /// Separate from m_cache because an empty cached tree is still a valid held result; only
        /// ClearCache and Read reset it.
        /// </summary>
        private bool m_hasCache = false;
        /// <summary>
        /// Last status text, exposed to the attributes through Status and also written to output S.
        /// </summary>
        private string m_status = "Open";

        public SluiceComponent()
          : base("Sluice", "Sluice",
              "Controls when data is released downstream. Close it to hold the last released tree while upstream components continue changing.",
              "TordeTro", "01 Stream") { }

        public bool IsOpen => m_open;
        public bool HasCache => m_hasCache;
        public string Status => m_status;

        public override void CreateAttributes()
        {
            m_attributes = new SluiceAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Data", "D", "Data tree to control.", GH_ParamAccess.tree);
            p.AddBooleanParameter("Open Override", "Open", "Optional external override for the component's open/closed button state.", GH_ParamAccess.item);
            p.AddBooleanParameter("Release", "Rel", "Optional external momentary release. When true, refreshes once even if Open is false.", GH_ParamAccess.item, false);

            // All three inputs are optional so the sluice can run with nothing wired; an unwired
            // Data input is then cached as an empty tree.
            p[0].Optional = true;
            p[1].Optional = true;
            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Data", "D", "Released or held data tree.", GH_ParamAccess.tree);
            p.AddBooleanParameter("Passing", "P", "True when the current solve released upstream data.", GH_ParamAccess.item);
            p.AddTextParameter("Status", "S", "Current sluice state.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Start from the stored button state and pending release, so an unwired input falls
            // back to what the canvas buttons set.
            bool openInput = m_open;
            bool releaseInput = m_releaseOnce;

            // Only read the override when something is wired, otherwise the stored m_open would be
            // replaced by the input's value.
            if (Params.Input[1].SourceCount > 0)
                DA.GetData(1, ref openInput);

            // A wired Release input that stays true lets every solve pass, unlike the one-shot
            // button flag.
            if (Params.Input[2].SourceCount > 0)
                DA.GetData(2, ref releaseInput);

            // Release is momentary by design.
            m_releaseOnce = false;

            // Either condition lets data through; e.g. closed with a button release gives
            // openInput false, releaseInput true, so this solve passes and refreshes the cache.
            bool shouldPass = openInput || releaseInput;

            if (shouldPass)
            {
                GH_Structure<IGH_Goo> tree;
                // If the tree cannot be read, an empty tree is cached and m_hasCache still becomes
                // true, so the sluice then holds that empty result.
                if (!DA.GetDataTree(0, out tree))
                    tree = new GH_Structure<IGH_Goo>();

                m_cache = DuplicateTree(tree);
                m_hasCache = true;

                // Output a second copy rather than the cache itself so downstream code never holds
                // the same structure the sluice keeps.
                DA.SetDataTree(0, DuplicateTree(m_cache));
                DA.SetData(1, true);
                m_status = openInput
                    ? "Open: passing upstream data."
                    : "Released once: cache refreshed while closed.";
                DA.SetData(2, m_status);
                return;
            }

            // Held output needs both the option and a cache; after a document load or Clear Cached
            // Data a closed sluice outputs empty until something passes.
            if (m_holdLastWhenClosed && m_hasCache)
            {
                DA.SetDataTree(0, DuplicateTree(m_cache));
                DA.SetData(1, false);
                m_status = "Closed: holding last released data.";
                DA.SetData(2, m_status);
            }
            else
            {
                DA.SetDataTree(0, new GH_Structure<IGH_Goo>());
                DA.SetData(1, false);
                m_status = "Closed: output empty.";
                DA.SetData(2, m_status);
            }
        }

        /// <summary>
        /// Undo is recorded before the flip so undo restores the previous state, then the solution
        /// is expired so the new state takes effect at once.
        /// </summary>
        internal void ToggleOpenFromUi()
        {
            RecordUndoEvent("Toggle Sluice");
            m_open = !m_open;
            ExpireSolution(true);
        }

        internal void ReleaseOnceFromUi()
        {
            RecordUndoEvent("Release Sluice Once");
            m_releaseOnce = true;
            ExpireSolution(true);
        }

        /// <summary>
        /// Deep copy that keeps every branch path, including empty ones; null items stay in place,
        /// and a null source gives an empty tree.
        /// </summary>
        private static GH_Structure<IGH_Goo> DuplicateTree(GH_Structure<IGH_Goo> source)
        {
            var target = new GH_Structure<IGH_Goo>();
            if (source == null)
                return target;

            foreach (var path in source.Paths)
            {
                // EnsurePath runs before the items so a branch with no items still shows up in the
                // copy with its path.
                var branch = source.get_Branch(path);
                target.EnsurePath(path);
                foreach (var item in branch)
                {
                    // Each item is duplicated through IGH_Goo, so the copy holds separate goo
                    // objects; anything else is kept as a null placeholder so item indices match
                    // the source.
                    target.Append(item is IGH_Goo goo ? goo.Duplicate() : null, path);
                }
            }

            return target;
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            var item = Menu_AppendItem(menu, "Hold Last When Closed", ToggleHoldLastWhenClosed, true, m_holdLastWhenClosed);
            item.ToolTipText = "When closed, output the last released tree instead of an empty tree.";

            var clear = Menu_AppendItem(menu, "Clear Cached Data", ClearCache);
            clear.ToolTipText = "Forget the last released tree.";
        }

        private void ToggleHoldLastWhenClosed(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Hold Last When Closed");
            m_holdLastWhenClosed = !m_holdLastWhenClosed;
            ExpireSolution(true);
        }

        private void ClearCache(object sender, EventArgs e)
        {
            RecordUndoEvent("Clear Sluice Cache");
            m_cache = new GH_Structure<IGH_Goo>();
            m_hasCache = false;
            ExpireSolution(true);
        }

        /// <summary>
        /// Writes only the open toggle and hold option; the cached tree is not stored in the file.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Open", m_open);
            writer.SetBoolean("HoldLastWhenClosed", m_holdLastWhenClosed);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Each key is read only if present, so files lacking it keep the field's default.
            if (reader.ItemExists("Open"))
                m_open = reader.GetBoolean("Open");
            if (reader.ItemExists("HoldLastWhenClosed"))
                m_holdLastWhenClosed = reader.GetBoolean("HoldLastWhenClosed");

            // The cache is discarded on load because it is never written, leaving a closed sluice
            // empty until data passes again.
            m_cache = new GH_Structure<IGH_Goo>();
            m_hasCache = false;

            return base.Read(reader);
        }

        public override Guid ComponentGuid
            => new Guid("6BD5E7C2-1F4D-46C3-BD75-59A49F36C52A");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("SluiceIcon.png");

        private sealed class SluiceAttributes : GH_ComponentAttributes
        {
            private readonly SluiceComponent owner;
            private System.Drawing.RectangleF toggleBounds;
            private System.Drawing.RectangleF releaseBounds;
            private System.Drawing.RectangleF statusBounds;

            public SluiceAttributes(SluiceComponent owner) : base(owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Lets the base class size the component, then adds a 48-unit strip at the bottom for
            /// the two buttons and the cache label.
            /// </summary>
            protected override void Layout()
            {
                base.Layout();

                var bounds = Bounds;
                float height = 48f;
                // The width is raised to at least 150 so both buttons have room for their labels.
                Bounds = new System.Drawing.RectangleF(bounds.X, bounds.Y, Math.Max(bounds.Width, 150f), bounds.Height + height);

                float margin = 6f;
                // The buttons start 36 above the new bottom and are 22 tall, ending 14 above it,
                // where the 10-tall status line begins.
                float y = Bounds.Bottom - 36f;
                // Two buttons share the width with three margins; at width 150 each is (150 - 18)
                // / 2 = 66 wide.
                float w = (Bounds.Width - margin * 3) / 2f;
                toggleBounds = new System.Drawing.RectangleF(Bounds.X + margin, y, w, 22f);
                releaseBounds = new System.Drawing.RectangleF(toggleBounds.Right + margin, y, w, 22f);
                statusBounds = new System.Drawing.RectangleF(Bounds.X + margin, Bounds.Bottom - 14f, Bounds.Width - margin * 2, 10f);
            }

            protected override void Render(GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // Buttons are drawn only on the Objects channel, after the base pass has drawn the
                // standard component.
                if (channel != GH_CanvasChannel.Objects)
                    return;

                // The toggle shows the stored button state, not a wired Open override, so the
                // label can differ from what the last solve used.
                DrawButton(graphics, toggleBounds,
                    owner.IsOpen ? "Open" : "Closed",
                    owner.IsOpen ? System.Drawing.Color.FromArgb(190, 225, 175) : System.Drawing.Color.FromArgb(235, 190, 170),
                    owner.IsOpen ? System.Drawing.Color.FromArgb(70, 120, 70) : System.Drawing.Color.FromArgb(150, 75, 55));

                // The Release fill is tinted when a cache exists, hinting that a release will
                // replace held data.
                DrawButton(graphics, releaseBounds,
                    "Release",
                    owner.HasCache ? System.Drawing.Color.FromArgb(210, 225, 245) : System.Drawing.Color.FromArgb(225, 225, 225),
                    System.Drawing.Color.FromArgb(85, 105, 130));

                using (var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center,
                })
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(110, 110, 110)))
                {
                    string text = owner.HasCache ? "cache ready" : "no cache";
                    graphics.DrawString(text, GH_FontServer.Small, brush, statusBounds, format);
                }
            }

            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Clicks inside a button are handled here and not passed to the base, which would
                // otherwise start selecting or dragging the component.
                if (toggleBounds.Contains(e.CanvasLocation))
                {
                    owner.ToggleOpenFromUi();
                    // A redraw is scheduled so the button label and colours update without waiting
                    // for another canvas event.
                    Grasshopper.Instances.ActiveCanvas?.ScheduleRegen(0);
                    return GH_ObjectResponse.Handled;
                }

                if (releaseBounds.Contains(e.CanvasLocation))
                {
                    owner.ReleaseOnceFromUi();
                    Grasshopper.Instances.ActiveCanvas?.ScheduleRegen(0);
                    return GH_ObjectResponse.Handled;
                }

                return base.RespondToMouseDown(sender, e);
            }

            private static void DrawButton(
                System.Drawing.Graphics graphics,
                System.Drawing.RectangleF bounds,
                string label,
                System.Drawing.Color fill,
                System.Drawing.Color border)
            {
                using (var fillBrush = new System.Drawing.SolidBrush(fill))
                using (var pen = new System.Drawing.Pen(border, 1.4f))
                using (var text = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(25, 25, 25)))
                using (var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center,
                })
                {
                    graphics.FillRectangle(fillBrush, bounds);
                    // The border is drawn on the rounded integer rectangle, so it may sit up to
                    // half a unit off the filled area.
                    graphics.DrawRectangle(pen, System.Drawing.Rectangle.Round(bounds));
                    graphics.DrawString(label, GH_FontServer.Standard, text, bounds, format);
                }
            }
        }
    }
}
