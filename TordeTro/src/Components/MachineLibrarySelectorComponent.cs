/*
 * Loads machine profiles from a JSON library file and outputs the one picked in the component's
 * context menu. The library is read when the component is added to a document. It is read again
 * whenever a solve's path differs from the last one loaded, and a menu item can force a reload.
 * Entries go into a name list, which fixes menu order and the selected index, and into a
 * name-to-JSON map. SolveInstance converts the chosen entry through MachineProfileSerialization
 * only when it outputs it. A missing file falls back to a JSON resource embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Machines;
using TordeTro.Parameters;
using Newtonsoft.Json.Linq;

namespace TordeTro.Components
{
    public class MachineLibrarySelectorComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Names in file order; selectedIndex indexes this list and the menu builds one item per
        /// entry. A name repeated in the file appears here twice, while profileMap keeps only the
        /// later object, so both menu items output that object.
        /// </summary>
        private readonly List<string> profileNames = new List<string>();
        private readonly Dictionary<string, JObject> profileMap = new Dictionary<string, JObject>();
        /// <summary>
        /// Not reset when the library reloads, so after a reload it points at whatever name now
        /// sits at the same position.
        /// </summary>
        private int selectedIndex = 0;
        /// <summary>
        /// SolveInstance compares this with an ordinal, case-sensitive check, so the file is reread
        /// only when the path text changes.
        /// </summary>
        private string lastPathUsed = string.Empty;

        public MachineLibrarySelectorComponent()
            : base("Load Machine Profile", "LoadMachine", "Select a machine profile from MachineLibrary.json in the TordeTro app-data folder or a custom path.", "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Library Path", "Path", "Optional path to MachineLibrary.json", GH_ParamAccess.item);
            p[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_MachineProfile(), "Machine", "Machine", "Selected machine profile", GH_ParamAccess.item);
        }

        /// <summary>
        /// Loading here gives the menu names before the first solve, and recording the path stops a
        /// solve with no Path input from loading the same file again.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            string defaultPath = GetDefaultLibraryPath();
            LoadMachineLibrary(defaultPath);
            lastPathUsed = defaultPath;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = null;
            if (!DA.GetData(0, ref path) || string.IsNullOrWhiteSpace(path))
                path = GetDefaultLibraryPath();

            if (!string.Equals(path, lastPathUsed, StringComparison.Ordinal))
            {
                LoadMachineLibrary(path);
                lastPathUsed = path;
            }

            if (profileNames.Count == 0 || selectedIndex < 0 || selectedIndex >= profileNames.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid machine profile selected.");
                return;
            }

            string selectedName = profileNames[selectedIndex];
            if (!profileMap.TryGetValue(selectedName, out JObject job))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Machine profile '{selectedName}' not found in library.");
                return;
            }

            try
            {
                // Conversion happens per solve, so a malformed entry raises an error for that
                // profile alone and leaves the output empty.
                MachineProfile profile = MachineProfileSerialization.FromJson(job);
                DA.SetData(0, new GH_MachineProfile(profile));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to load profile '{selectedName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Both collections are cleared first, so a failed read leaves no profiles rather than the
        /// previous library's. An existing file that is blank leaves the lists empty with no
        /// message, and SolveInstance then warns that no valid profile is selected.
        /// </summary>
        private void LoadMachineLibrary(string path)
        {
            profileMap.Clear();
            profileNames.Clear();

            if (!File.Exists(path))
            {
                // The warning is raised only if the embedded resource is absent as well.
                string embedded = LoadEmbeddedJson("TordeTro.machine_library.json");
                if (string.IsNullOrWhiteSpace(embedded))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Machine library not found at: {path}");
                    return;
                }
                LoadFromJsonText(embedded);
                return;
            }

            try
            {
                string text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text))
                    return;
                LoadFromJsonText(text);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to parse machine library: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts a top-level array of profile objects or an object whose machines property holds
        /// that array; any other shape adds nothing. Non-object items and entries without a
        /// non-blank name are skipped.
        /// </summary>
        private void LoadFromJsonText(string text)
        {
            JToken root = JToken.Parse(text);
            JArray machines = root as JArray;
            if (machines == null && root is JObject obj)
                machines = obj["machines"] as JArray;
            if (machines == null)
                return;

            foreach (JObject job in machines.OfType<JObject>())
            {
                string name = job.Value<string>("name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                profileMap[name] = job;
                profileNames.Add(name);
            }
        }

        /// <summary>
        /// Returns null when the resource is absent or reading throws, and LoadMachineLibrary
        /// treats that like empty text.
        /// </summary>
        private static string LoadEmbeddedJson(string resourceName)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using Stream stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                using StreamReader sr = new StreamReader(stream);
                return sr.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            // Rereads the last path and expires the solution so the output reflects edits to the
            // file on disk.
            GH_DocumentObject.Menu_AppendItem(menu, "Refresh", (s, e) =>
            {
                LoadMachineLibrary(lastPathUsed ?? GetDefaultLibraryPath());
                ExpireSolution(true);
            });

            if (profileNames.Count > 0)
                GH_DocumentObject.Menu_AppendSeparator(menu);

            for (int i = 0; i < profileNames.Count; i++)
            {
                // Copied so each handler keeps its own index instead of sharing the loop variable,
                // which would hold its final value once the loop ends.
                int idx = i;
                string name = profileNames[i];
                var item = new ToolStripMenuItem(name, null, (_, _) =>
                {
                    // Undo is recorded before the index changes, so undoing restores the previous
                    // selection.
                    RecordUndoEvent("Machine Profile Selection");
                    selectedIndex = idx;
                    ExpireSolution(true);
                })
                {
                    Checked = selectedIndex == idx
                };
                menu.Items.Add(item);
            }
        }

        private static string GetDefaultLibraryPath()
        {
            return LibraryPaths.GetOrCreateMachineLibraryPath();
        }

        protected override Bitmap Icon => IconLoader.Load("LoadMachineIcon.png");

        public override Guid ComponentGuid => new Guid("46f5f6e0-2dd6-4b45-94d1-48784ec7b12f");
    }
}
