/*
 * Takes G-code from a settings object, a plain string or string-valued goo, checks it, and caches
 * the text with a resolved file path on each solve. Nothing is written to disk until the canvas
 * Save button calls TriggerSave. ExportGCodeAttributes grows the node, draws that button and
 * passes its click onto the Rhino UI thread through delegates. SavedRecently is shared state:
 * TriggerSave sets it after a successful write, Render reads it to show "Saved", and
 * BeforeSolveInstance clears it. The outputs report readiness, path, line count and UTF-8 byte
 * count without touching the file.
 */
using System; // Import the System namespace to use 'Math'
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.IO;
using Rhino;
using GH_IO;
using GH_IO.Serialization;
using Rhino.UI;
using Grasshopper.GUI;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Attributes;

// Export G-code from the GH_GCodeSettings component to a file. Passing the full
// source path into this component also avoids the macOS Panel(True) bottleneck when
// the G-code is large.

namespace TordeTro
{
    public class ExportGCode : GH_Component
    {
        /// <summary>
        /// These two fields are written only when a solve reaches the success path, and TriggerSave
        /// writes whatever they hold at click time.
        /// </summary>
        private string _cachedGCode = null;
        private string _cachedFilePath = null;
        /// <summary>
        /// Internal so the attributes' delegate can read it; it stays true from a successful save
        /// until the next solve starts.
        /// </summary>
        internal bool SavedRecently = false;

        public ExportGCode()
          : base("Export GCode", "ExportG", "Exports GCode to a file", "TordeTro", "01 Stream")
        {
        }

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9E2D4AC9-1C7B-478E-9451-1D2AE2F37BE1");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.SDCard24.png";

                // Loads the PNG embedded under this manifest name and returns null when that
                // resource is absent.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                        return new System.Drawing.Bitmap(stream);
                }
                return null;
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("GCode", "G", "GCode string or stream to export", GH_ParamAccess.item);
            pManager.AddTextParameter("Filename", "F", "Optional filename (defaults to Rhino file name)", GH_ParamAccess.item);
            pManager.AddTextParameter("Directory", "D", "Optional folder to export to (defaults to Desktop/TordeTro_Exports)", GH_ParamAccess.item);
            pManager.AddTextParameter("Extension", "Ext", "Optional file extension (e.g. .gcode, .nc, .tap)", GH_ParamAccess.item, ".gcode");

            // Only input 0 is required; the other three fall back to defaults resolved in
            // GetExportPath and NormalizeExtension.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0 to 4 here are the indices Emit writes, so both places must change
            // together.
            pManager.AddBooleanParameter("Ready", "R", "True when valid G-code and an export path are cached for the Save button.", GH_ParamAccess.item);
            pManager.AddTextParameter("Path", "P", "Resolved export file path.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Line Count", "L", "Number of G-code lines that will be written.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Byte Count", "B", "Estimated UTF-8 byte count that will be written.", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable export summary.", GH_ParamAccess.item);
        }

        // Reset before each canvas solve so the custom button state is clean.
        protected override void BeforeSolveInstance()
        {
            // Cleared before the base call so every new solve starts with the pink Save state.
            SavedRecently = false;
            base.BeforeSolveInstance();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object input = null;
            string inputName = null;
            string inputDirectory = null;
            string inputExtension = ".gcode";

            // Without input the method returns before Emit, so no outputs are set.
            if (!DA.GetData(0, ref input))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No GCode input found.");
                return;
            }

            // Unconnected optional inputs leave these locals at null, or at ".gcode" for the
            // extension.
            DA.GetData(1, ref inputName);
            DA.GetData(2, ref inputDirectory);
            DA.GetData(3, ref inputExtension);

            // Stays null when the input matches none of the three cases below, and the whitespace
            // check then rejects it.
            string gCodeText = null;

            // 1. TordeTro's custom Grasshopper goo wrapper.
            if (input is GH_GCodeSettings gCodeGoo && gCodeGoo.Value != null)
            {
                // The settings object's GCode is turned to text with ToString; this is the only
                // source exempt from the size check further down.
                gCodeText = gCodeGoo.Value.GCode.ToString();
            }
            // 2. Plain C# strings.
            else if (input is string plainString)
            {
                gCodeText = plainString;
            }
            // 3. Standard Grasshopper Panel text paths, plus coercible sources.
            else if (input is Grasshopper.Kernel.Types.IGH_Goo goo &&
                     goo.ScriptVariable() is string gooString)
            {
                // Reached for goo whose script value is a string, such as Panel text; any other
                // goo leaves gCodeText null.
                gCodeText = gooString;
            }

            // Empty and whitespace-only text are both rejected here.
            if (string.IsNullOrWhiteSpace(gCodeText))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid GCode detected.");
                // Ready false, an empty path and zero counts tell downstream components that
                // nothing new was cached.
                Emit(DA, false, null, 0, 0, "No valid G-code detected.");
                return;
            }

            // macOS Panels can truncate long G-code text. Feed this component the
            // full source stream/string directly instead of panel display text.
            bool isUnixLike = Environment.OSVersion.Platform == PlatformID.MacOSX ||
                              Environment.OSVersion.Platform == PlatformID.Unix;

            // Text ending in three dots or in the single ellipsis character counts as cut off,
            // whatever its length.
            bool looksTruncated =
                gCodeText.EndsWith("...") ||
                gCodeText.EndsWith("…");

            // On macOS and Linux, text over 50,000 characters is refused unless it came from the
            // full G-code stream. .NET reports macOS as Unix, so both platform values are tested.
            if (
                isUnixLike
                && !(input is GH_GCodeSettings)
                && (gCodeText.Length > 50_000 || looksTruncated)
            )
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Detected possible truncated GCode text (macOS Panels often cut long output). " +
                    "Please connect the full GCode stream instead of a Panel."
                );
                Emit(DA, false, null, 0, 0, "Possible truncated panel text detected. Connect the full stream instead of a Panel.");
                return;
            }

            // Both cache fields are replaced together, and only after every check has passed.
            _cachedGCode = gCodeText;
            // GetExportPath may create the target folder during the solve, before any save
            // happens.
            _cachedFilePath = GetExportPath(inputName, inputDirectory, inputExtension);

            int lineCount = CountLines(gCodeText);
            // Counts the bytes the text takes in UTF-8, the encoding File.WriteAllText uses when
            // none is given.
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(gCodeText);
            Emit(DA, true, _cachedFilePath, lineCount, byteCount,
                $"Ready to save {lineCount} line(s), {byteCount} UTF-8 byte(s) to {_cachedFilePath}");
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // Expiring the layout makes Layout run again, so the grown bounds and the button
            // rectangle follow any change in node size.
            Attributes?.ExpireLayout();
        }

        public override void CreateAttributes()
        {
            // Swaps in the attributes that add the Save button, which is the only caller of
            // TriggerSave.
            m_attributes = new ExportGCodeAttributes(this);
        }

        /// <summary>
        /// Resolves the target file. Filename "part.nc" with no folder and Ext "tap" gives
        /// Desktop/TordeTro_Exports/part.tap. An unsaved document has no name, so "GCode" is
        /// used.
        /// </summary>
        private static string GetExportPath(string inputName, string inputDirectory, string inputExtension)
        {
            // An empty filename takes the active Rhino document's name, so "bracket.3dm" becomes
            // "bracket"; with no document or no name, "GCode" is used.
            string name = string.IsNullOrWhiteSpace(inputName)
                ? Path.GetFileNameWithoutExtension(Rhino.RhinoDoc.ActiveDoc?.Name ?? "GCode")
                : inputName;

            // Also strips folders and the extension from a typed name, so "jobs/part.nc" becomes
            // "part".
            name = Path.GetFileNameWithoutExtension(name);
            // A name such as ".nc" strips to empty and falls back to "GCode".
            if (string.IsNullOrWhiteSpace(name)) name = "GCode";

            string ext = NormalizeExtension(inputExtension);

            // A given directory is used as typed, whether relative or absolute.
            string dir = string.IsNullOrWhiteSpace(inputDirectory)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "TordeTro_Exports"
                  )
                : inputDirectory;

            try
            {
                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every solve.
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                // The failure is written to the Rhino command line only, and the Desktop itself
                // becomes the target folder.
                Rhino.RhinoApp.WriteLine("Failed to create directory: " + ex.Message);
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // NormalizeExtension always returns text starting with a dot, so it is appended
            // directly to the name.
            return Path.Combine(dir, name + ext);
        }

        private static string NormalizeExtension(string ext)
        {
            // Examples: null or blank gives ".gcode", " nc " gives ".nc", ".tap" stays ".tap", and
            // a lone "." gives ".gcode".
            if (string.IsNullOrWhiteSpace(ext)) return ".gcode";

            ext = ext.Trim();
            if (ext == ".") return ".gcode";

            return ext.StartsWith(".") ? ext : "." + ext;
        }

        // Called when the save button is clicked.
        internal void TriggerSave()
        {
            // Runs from the button's UI-thread callback, apart from any solve, and uses only the
            // cached fields.
            if (!string.IsNullOrWhiteSpace(_cachedGCode) &&
                !string.IsNullOrWhiteSpace(_cachedFilePath))
            {
                try
                {
                    // WriteAllText replaces any existing file at that path without asking.
                    File.WriteAllText(_cachedFilePath, _cachedGCode);

                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Remark,
                        $"Saved to: {_cachedFilePath}"
                    );

                    // Render reads this flag to show the green "Saved" state until the next solve
                    // clears it.
                    SavedRecently = true;
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Error,
                        $"Failed to save G-code: {ex.Message}"
                    );

                    SavedRecently = false;
                }
            }
            else
            {
                // Reached when no solve has yet cached both text and a path.
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "No cached G-code/path is ready to save."
                );
            }
        }

        private static int CountLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;

            // Counts '\n' characters plus one, then drops the empty line after a trailing newline,
            // so "G1\nG2" and "G1\nG2\n" both give 2; "\r\n" endings count once because only '\n'
            // is matched.
            int count = 1;
            foreach (char ch in text)
            {
                if (ch == '\n') count++;
            }

            if (text.EndsWith("\n", StringComparison.Ordinal))
                count--;

            return Math.Max(0, count);
        }

        /// <summary>
        /// Every output is set, and a null path or summary is written as empty text.
        /// </summary>
        private static void Emit(IGH_DataAccess DA, bool ready, string path, int lineCount, int byteCount, string summary)
        {
            DA.SetData(0, ready);
            DA.SetData(1, path ?? string.Empty);
            DA.SetData(2, lineCount);
            DA.SetData(3, byteCount);
            DA.SetData(4, summary ?? string.Empty);
        }
    }

    // Custom attributes: grow the node and draw a small bottom-center Save button.
    public class ExportGCodeAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Set in Layout in canvas coordinates, then used by Render to draw and by
        /// RespondToMouseDown for hit testing.
        /// </summary>
        private RectangleF _buttonBounds;
        /// <summary>
        /// True from the mouse-down until the UI-thread callback has run the save.
        /// </summary>
        private bool _wasClicked = false;

        /// <summary>
        /// These delegates let the attributes read a saved flag and start a save without a typed
        /// owner.
        /// </summary>
        private readonly Func<bool> _savedRecently;
        private readonly Action _triggerSave;

        /// <summary>
        /// Binds the delegates to this exporter's SavedRecently flag and TriggerSave method.
        /// </summary>
        public ExportGCodeAttributes(ExportGCode owner)
            : this(owner, () => owner.SavedRecently, owner.TriggerSave)
        {
        }

        /// <summary>
        /// The same Save button under another exporter, read and answered through its own saved
        /// flag and save call.
        /// </summary>
        protected ExportGCodeAttributes(GH_Component owner, Func<bool> savedRecently, Action triggerSave)
            : base(owner)
        {
            _savedRecently = savedRecently;
            _triggerSave = triggerSave;
        }

        /// <summary>
        /// Hides the base property with a typed one. The public constructor only accepts
        /// ExportGCode; under another exporter this is null.
        /// </summary>
        public new ExportGCode Owner => base.Owner as ExportGCode;

        protected override void Layout()
        {
            // The base layout runs first, so the extra height is added to the standard size and
            // pin layout.
            base.Layout();

            // Tall and narrow node: extra vertical pixels, same width.
            RectangleF grown = Bounds;
            // Adds 30 px at the bottom for the button and keeps the width.
            Bounds = new RectangleF(grown.X, grown.Y, grown.Width, grown.Height + 30);

            float buttonWidth = 60f;
            float buttonHeight = 22f;

            // Centers the button horizontally; on a node 100 px wide, x = X + 20.
            float x = Bounds.X + (Bounds.Width - buttonWidth) / 2f;

            // Button top sits 25px above the node's bottom edge.
            float y = Bounds.Bottom - 25f;

            // With a 22 px button whose top is 25 px above the bottom edge, 3 px of node remain
            // below it.
            _buttonBounds = new RectangleF(x, y, buttonWidth, buttonHeight);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            // Drawing only in the Objects channel paints the button once per frame, over the node
            // body the base call drew.
            if (channel == GH_CanvasChannel.Objects)
            {
                string text = "Save";

                // Default: light pink
                Color fill = Color.FromArgb(255, 255, 192, 203);
                Color border = Color.FromArgb(255, 255, 105, 180);

                // After a successful save, the button is colored green.
                if (_savedRecently())
                {
                    fill = Color.FromArgb(200, 200, 255, 200);
                    border = Color.DarkGreen;
                    text = "Saved";
                }

                // Pressed state fades to a slightly darker pink.
                if (_wasClicked)
                {
                    // Applied after the saved check, so a press overrides the saved colors while
                    // the text can still read "Saved".
                    fill = Color.FromArgb(255, 255, 160, 180);
                    border = Color.HotPink;
                }

                // Brush, pen, format and path are created and disposed on every render.
                using (Brush fillBrush = new SolidBrush(fill))
                using (Pen borderPen = new Pen(border, 1.5f))
                using (StringFormat format = new StringFormat()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                using (GraphicsPath path = RoundedRect(_buttonBounds, 6f))
                {
                    graphics.FillPath(fillBrush, path);
                    graphics.DrawPath(borderPen, path);

                    graphics.DrawString(
                        text,
                        GH_FontServer.Standard,
                        Brushes.Black,
                        _buttonBounds,
                        format
                    );
                }
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // CanvasLocation and _buttonBounds are both in canvas coordinates, so no conversion is
            // needed.
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                _wasClicked = true;

                // Repaint now so the pressed shade appears immediately.
                Instances.ActiveCanvas.ScheduleRegen(0);

                // Marshal onto the Rhino UI thread, revert the button color,
                // and write to disk.
                Rhino.RhinoApp.InvokeOnUiThread(
                    new Action(() =>
                    {
                        // Write the cached G-code to disk.
                        _triggerSave();

                        // Clearing the pressed flag after the save lets the next repaint show the
                        // saved or default colors.
                        _wasClicked = false;
                        // The null check covers there being no active canvas when the callback
                        // runs.
                        Instances.ActiveCanvas?.ScheduleRegen(0);
                    })
                );

                // Returning Handled ends the event here, so a click on the button does not also
                // select or drag the node.
                return GH_ObjectResponse.Handled;
            }

            // Clicks outside the button keep the default component behavior.
            return base.RespondToMouseDown(sender, e);
        }

        private static GraphicsPath RoundedRect(RectangleF bounds, float radius)
        {
            // Arcs run clockwise from the top-left corner, each inside a 12 by 12 square for the 6
            // px radius, and GraphicsPath joins consecutive arcs with straight edges.
            float diameter = radius * 2f;
            SizeF size = new SizeF(diameter, diameter);
            RectangleF arc = new RectangleF(bounds.Location, size);

            GraphicsPath path = new GraphicsPath();

            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            // CloseFigure adds the left edge from the last arc back to the first.
            path.CloseFigure();
            return path;
        }
    }
}
