/*
 * Lets the user pick one endmill from a JSON tool library through the right-click menu and outputs
 * it as an endmill tool. toolNames holds the library entries in file order and toolMap maps each
 * name to its JSON object. selectedIndex points into toolNames, and lastPathUsed records which
 * file those two collections were loaded from. The library is loaded when the component is added
 * to a document and again in SolveInstance whenever the resolved path differs. A menu click or
 * Refresh changes this state and then expires the solution, so SolveInstance can deserialize the
 * chosen entry.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino;
using TordeTro.Tools;
using TordeTro.Helpers;
using TordeTro.Parameters;
using GhComponent = Grasshopper.Kernel.GH_Component;

namespace TordeTro.Components
{
    public class ToolLibrarySelectorComponent : GhComponent
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Order follows the file, and the menu and selectedIndex both rely on it; a name repeated
        /// in the file appears here more than once.
        /// </summary>
        private List<string> toolNames = new List<string>();
        private Dictionary<string, JObject> toolMap = new Dictionary<string, JObject>();

        /// <summary>
        /// Starts at 0, so the first tool in the library is output until the user chooses another.
        /// It is not reset when a library is reloaded.
        /// </summary>
        private int selectedIndex = 0;
        /// <summary>
        /// Compared ordinally, so a path that differs only in letter case still triggers a reload.
        /// </summary>
        private string lastPathUsed = string.Empty;

        public ToolLibrarySelectorComponent()
          : base("Load Endmill from Library", "LoadEndmill",
                 "Right-click to select an endmill tool from ToolLibrary.json in the TordeTro app-data folder or a custom path.", "TordeTro", "Milling") { }

        public override Guid ComponentGuid => new Guid("5A27E29D-06C6-4A9A-BC1C-55E4292F2D5F");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The stream is null when the resource is missing, and the icon is then null.
                using var stream = assembly.GetManifestResourceStream("TordeTro.Properties.ToolLibrary.png");
                return stream != null ? new System.Drawing.Bitmap(stream) : null;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Library Path", "Path", "Optional path to ToolLibrary.json", GH_ParamAccess.item);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_EndmillTool(), "Tool", "Tool", "Selected endmill tool", GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Loading here fills the menu before the first solve. Setting lastPathUsed afterwards
            // stops SolveInstance from loading the same default file a second time.
            LoadToolLibrary(GetDefaultLibraryPath());
            lastPathUsed = GetDefaultLibraryPath();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string libraryPath = null;
            // A missing, empty or whitespace-only path all resolve to the default library.
            if (!DA.GetData(0, ref libraryPath) || string.IsNullOrWhiteSpace(libraryPath))
            {
                libraryPath = GetDefaultLibraryPath();
            }

            // Reload library if path has changed
            if (!string.Equals(libraryPath, lastPathUsed, StringComparison.Ordinal))
            {
                LoadToolLibrary(libraryPath);
                lastPathUsed = libraryPath;
            }

            // Also catches a selectedIndex left over from a longer library, for example index 5
            // after a reload that yields only three tools.
            if (toolNames.Count == 0 || selectedIndex < 0 || selectedIndex >= toolNames.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid tool selected.");
                return;
            }

            string name = toolNames[selectedIndex];
            if (!toolMap.TryGetValue(name, out var toolJson))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Tool '{name}' not found in library.");
                return;
            }

            // A fresh EndmillTool is built from the stored JSON on every solve.
            EndmillTool tool = ToolLibraryDeserializer.FromJson(toolJson);
            DA.SetData(0, new TordeTro.Parameters.GH_EndmillTool(tool));
        }

        private void LoadToolLibrary(string path)
        {
            // Clearing first means that a missing file or a parse failure leaves an empty library
            // rather than the previous one.
            toolMap.Clear();
            toolNames.Clear();

            if (!File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Tool library not found at: " + path);
                return;
            }

            try
            {
                string json = File.ReadAllText(path);
                // A blank file gives an empty library with no message.
                if (string.IsNullOrWhiteSpace(json)) return;

                // The top level must be a JSON array. Anything else throws and is reported by the
                // catch below, and elements that are not objects are skipped by OfType.
                var toolsArray = JArray.Parse(json);

                foreach (var toolObj in toolsArray.OfType<JObject>())
                {
                    string name = toolObj.Value<string>("name");
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // With duplicate names the later object wins in the map while the name is
                        // listed twice, so both menu entries resolve to that last object.
                        toolMap[name] = toolObj;
                        toolNames.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to parse JSON: " + ex.Message);
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            // Add "Refresh" option
            Menu_AppendItem(menu, "Refresh", (s, e) =>
            {
                // Reloads whichever file was last loaded, then forces a new solve so the output
                // follows the file's current contents.
                LoadToolLibrary(lastPathUsed ?? GetDefaultLibraryPath());
                ExpireSolution(true);
            });

            if (toolNames.Count > 0)
                Menu_AppendSeparator(menu);

            for (int i = 0; i < toolNames.Count; i++)
            {
                // The loop variable is copied so that each click handler keeps its own index
                // instead of the final value of i.
                int idx = i;
                string label = toolNames[i];

                var item = new ToolStripMenuItem(label)
                {
                    Checked = selectedIndex == idx
                };

                item.Click += (_, _) =>
                {
                    // The undo event is recorded before selectedIndex changes, so undo restores
                    // the earlier choice.
                    RecordUndoEvent("Tool Selection");
                    selectedIndex = idx;
                    ExpireSolution(true);
                };

                menu.Items.Add(item);
            }
        }

        private string GetDefaultLibraryPath()
        {
            return LibraryPaths.GetOrCreateToolLibraryPath();
        }
    }
}
