/*
 * Adds a Grasshopper component that writes an endmill tool as a JSON object into a JSON array
 * file, appending it or replacing a same-named entry when the overwrite option is on.
 * SolveInstance resolves the path (the default library path when none is wired), makes sure the
 * file exists, parses the array, searches it by name and rewrites the whole file indented. The
 * overwrite flag is shared by the context menu, Write/Read persistence and SolveInstance.
 * ExportToolAttributes draws a Save button under the component body, and clicking it expires the
 * solution, which reruns the export.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using GH_IO.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using System.Windows.Forms;
using TordeTro.Parameters;

namespace TordeTro.Tools
{
    public class ExportEndmillToolComponent : GH_Component
    {
        /// <summary>
        /// Off by default, so a name clash leaves the file untouched; saved with the document under
        /// the key Overwrite.
        /// </summary>
        private bool _overwriteExisting = false;

        public ExportEndmillToolComponent()
          : base("Export Endmill Tool",
                 "ExportTool",
                 "Exports an Endmill Tool definition to a JSON file",
                 "TordeTro", "Milling")
        { }

        public override Guid ComponentGuid => new Guid("E7DFA5A4-9723-44A1-939F-8F20C67CC59A");
        public override void CreateAttributes() => m_attributes = new ExportToolAttributes(this);
        protected override Bitmap Icon
        {
            get
            {
                var asm = Assembly.GetExecutingAssembly();
                // Returns null, and so no icon, when the embedded resource is absent.
                using var stream = asm.GetManifestResourceStream("TordeTro.Properties.ExportTool.png");
                return stream != null ? new Bitmap(stream) : null;
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Overwrite", _overwriteExisting);
            return base.Write(writer);
        }
        public override bool Read(GH_IReader reader)
        {
            // Starts from the current value so a missing or unreadable key keeps it.
            bool overwrite = _overwriteExisting;
            if (reader.ItemExists("Overwrite") && reader.TryGetBoolean("Overwrite", ref overwrite))
                _overwriteExisting = overwrite;
            return base.Read(reader);
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(new Param_EndmillTool(), "Tool", "Tool", "Endmill tool to export", GH_ParamAccess.item);
            p.AddTextParameter("File Path", "Path", "Optional JSON path (defaults to app-data ToolLibrary.json)", GH_ParamAccess.item);
            // Only the path is optional; the tool input is required.
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("File Path", "Path", "Where the JSON file was saved", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Overwrite if name exists", (s, e) =>
            {
                // The undo record is taken before the flip so undo restores the earlier state; the
                // expire then reruns the export with the new setting.
                RecordUndoEvent("Toggle Overwrite");
                _overwriteExisting = !_overwriteExisting;
                ExpireSolution(true);
            }, true, _overwriteExisting);

            Menu_AppendItem(menu, "Open Library Folder", (s, e) =>
            {
                try
                {
                    // Opens the default library folder, not a path wired into the input; failures,
                    // including a missing folder, are ignored.
                    string path = GetDefaultPath();
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
                }
                catch { }
            });
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Parameters.GH_EndmillTool ghTool = null;
            string path = null;

            if (!DA.GetData(0, ref ghTool))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool input is required.");
                return;
            }
            // Return value ignored: an unwired path leaves path null, which selects the default
            // below.
            DA.GetData(1, ref path);

            var tool = ghTool?.Value;
            if (tool == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid tool input."); return; }

            if (path == null) path = GetDefaultPath();
            // Creates the folder and an empty array file when needed so the read below has
            // something to parse.
            EnsureLibraryFile(path);

            try
            {
                JArray arr;
                try
                {
                    string text = File.ReadAllText(path);
                    // A blank file counts as an empty library; content that is not a JSON array
                    // makes Parse throw and is reported below.
                    arr = string.IsNullOrWhiteSpace(text) ? new JArray() : JArray.Parse(text);
                }
                catch (Exception readEx)
                {
                    // Unparseable JSON stops the export, so the existing file is left untouched.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not read tool library: " + readEx.Message);
                    return;
                }

                JObject toolObj = SerializeTool(tool);

                int idx = -1;
                // Ordinal case-insensitive match on name that stops at the first hit, so 'Flat
                // Endmill' and 'flat endmill' count as the same tool; entries that are not objects
                // are skipped.
                for (int i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is JObject o && string.Equals((string)o["name"], tool.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i; break;
                    }
                }

                if (idx >= 0)
                {
                    if (_overwriteExisting)
                    {
                        // Replacing in place keeps the entry's position in the array.
                        arr[idx] = toolObj;
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Tool '{tool.Name}' overwritten.");
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Tool '{tool.Name}' already exists. Overwrite is off.");
                        // The path is still output even though nothing was written.
                        DA.SetData(0, path);
                        return;
                    }
                }
                else
                {
                    arr.Add(toolObj);
                }

                // The whole array is rewritten each time; other entries survive only because they
                // were parsed and are emitted again.
                string json = JsonConvert.SerializeObject(arr, Formatting.Indented);
                File.WriteAllText(path, json);
                DA.SetData(0, path);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Export failed: " + ex.Message);
            }
        }

        private static string GetDefaultPath()
        {
            return Helpers.LibraryPaths.GetOrCreateToolLibraryPath();
        }
        /// <summary>
        /// Does nothing when folder and file both exist; an existing file's content is not touched
        /// here.
        /// </summary>
        private static void EnsureLibraryFile(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            if (!File.Exists(path)) File.WriteAllText(path, "[]");
        }

        /// <summary>
        /// Writes a fixed core of keys, with a null name written as empty and enums as their member
        /// names; geometry, profile and tip point are not included.
        /// </summary>
        public static JObject SerializeTool(EndmillTool t)
        {
            var obj = new JObject
            {
                ["name"] = t.Name ?? "",
                ["toolNumber"] = t.ToolNumber,
                ["toolType"] = t.ToolType.ToString(),
                ["diameter"] = t.Diameter,
                ["length"] = t.Length,
                ["fluteCount"] = t.FluteCount,
                ["toolMaterial"] = t.ToolMaterial.ToString(),
                ["toolCoating"] = t.ToolCoating.ToString()
            };

            // Each nullable value gets a key only when it has a value, so an absent key means not
            // set rather than zero.
            if (t.Fillet.HasValue) obj["fillet"] = t.Fillet.Value;
            if (t.ChamferAngle.HasValue) obj["chamferAngle"] = t.ChamferAngle.Value;
            if (t.StickOut.HasValue) obj["stickOut"] = t.StickOut.Value;
            if (t.HelixAngle.HasValue) obj["helixAngle"] = t.HelixAngle.Value;
            if (t.MaxRPM.HasValue) obj["maxRPM"] = t.MaxRPM.Value;
            if (t.MaxFeed.HasValue) obj["maxFeed"] = t.MaxFeed.Value;
            // Taper fields are written only for Tapered tools, even if they are set on another
            // type.
            if (t.ToolType == Tools.EndmillToolType.Tapered)
            {
                if (t.TaperAngleDeg.HasValue) obj["taperAngleDeg"] = t.TaperAngleDeg.Value;
                if (t.TipType.HasValue) obj["tipType"] = t.TipType.Value.ToString();
                if (t.TipRadius.HasValue) obj["tipRadius"] = t.TipRadius.Value;
                if (t.TipDiameter.HasValue) obj["tipDiameter"] = t.TipDiameter.Value;
            }

            return obj;
        }
    }

    public class ExportToolAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Button rectangle in canvas coordinates, recomputed on every Layout.
        /// </summary>
        private RectangleF _buttonBounds;
        /// <summary>
        /// Chooses label and fill: Save on pink before a click, Saved on green after it.
        /// </summary>
        private bool _savedRecently = false;

        public ExportToolAttributes(ExportEndmillToolComponent owner) : base(owner) { }

        protected override void Layout()
        {
            base.Layout();
            var rec = Bounds;
            // Grows the body by 30 units; the 80 by 22 button is centred horizontally with its top
            // 25 above the new bottom, leaving 3 below. Example: bounds X 0 and width 120 give a
            // button X of 20.
            Bounds = new RectangleF(rec.X, rec.Y, rec.Width, rec.Height + 30);
            _buttonBounds = new RectangleF(
                Bounds.X + (Bounds.Width - 80) / 2,
                Bounds.Bottom - 25,
                80, 22);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // Drawn only on the Objects channel so the button sits over the component body after it
            // is painted.
            if (channel != GH_CanvasChannel.Objects) return;

            string text = _savedRecently ? "Saved" : "Save";
            var fill = _savedRecently ? Color.LightGreen : Color.FromArgb(255, 200, 200);
            var stroke = Color.DarkGreen;

            using var brush = new SolidBrush(fill);
            using var pen = new Pen(stroke, 1.5f);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            graphics.FillRectangle(brush, _buttonBounds);
            graphics.DrawRectangle(pen, Rectangle.Round(_buttonBounds));
            graphics.DrawString(text, GhFonts.Ui(), Brushes.Black, _buttonBounds, sf);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                // The label is reset to Save and a redraw scheduled first; the recompute is queued
                // on the UI thread, and once ExpireSolution(true) returns the label turns to Saved
                // and another redraw is scheduled.
                _savedRecently = false;
                Grasshopper.Instances.ActiveCanvas?.ScheduleRegen(0);

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    (Owner as ExportEndmillToolComponent)?.ExpireSolution(true);
                    _savedRecently = true;

                    Grasshopper.Instances.ActiveCanvas?.ScheduleRegen(0);
                }));

                // Returning Handled keeps the base mouse handling from running for clicks on the
                // button.
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }


        private static class GhFonts
        {
            private static Font _cached;
            public static Font Ui()
            {
                // The font is resolved once and cached for all later calls, fallback included.
                if (_cached != null) return _cached;
                try
                {

                    // Looks up Grasshopper's font server by reflection and takes its public static
                    // Standard property when present; any failure falls through to the system
                    // message-box font.
                    var asm = typeof(Grasshopper.Instances).Assembly;
                    var t = asm.GetType("Grasshopper.GUI.GH_FontServer");
                    var prop = t?.GetProperty("Standard", BindingFlags.Public | BindingFlags.Static);
                    if (prop != null && prop.GetValue(null) is Font f) return _cached = f;
                }
                catch { }
                return _cached = SystemFonts.MessageBoxFont; // fallback
            }
        }


    }
}
