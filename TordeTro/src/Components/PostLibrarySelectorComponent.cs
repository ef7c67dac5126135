/*
 * Lets the user pick one post profile from a JSON post library and outputs it with a status line.
 * The library is cached as a name list plus a name-to-JSON map. It is loaded from the default path
 * when the component is placed on the canvas, and again whenever the path input changes. The
 * right-click menu offers Refresh and one checkable entry per profile name, which sets the
 * selected index and re-solves. SolveInstance resolves the chosen name through the map and only
 * then converts that JSON into a profile object.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Posts;
using Newtonsoft.Json.Linq;
using TordeTro.Parameters;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class PostLibrarySelectorComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Keeps load order for the menu and the selected index, while profileMap holds the JSON
        /// per name. A name that occurs twice is listed twice, but both entries resolve to the last
        /// object with that name because the map entry is overwritten.
        /// </summary>
        private readonly List<string> profileNames = new List<string>();
        private readonly Dictionary<string, JObject> profileMap = new Dictionary<string, JObject>();
        /// <summary>
        /// Index into profileNames. It is not reset when the library reloads, so after a reload it
        /// may point at a different name or past the end, which SolveInstance reports as no valid
        /// selection.
        /// </summary>
        private int selectedIndex = 0;
        private string lastPathUsed = string.Empty;
        public PostLibrarySelectorComponent() : base("Load Post Profile", "LoadPost", "Select a post profile from PostLibrary.json in the TordeTro app-data folder or a custom path.", "TordeTro", "01 Stream") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Library Path", "Path", "Optional path to PostLibrary.json", GH_ParamAccess.item);
            p[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_PostProfile(), "Post", "Post", "Selected post profile", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable post library selection summary.", GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // load the default library when the component is placed
            string path = GetDefaultLibraryPath();
            LoadPostLibrary(path);
            lastPathUsed = path;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string userPath = null;
            // A missing or blank path input falls back to the default library path.
            if (!DA.GetData(0, ref userPath) || string.IsNullOrWhiteSpace(userPath)) userPath = GetDefaultLibraryPath();

            // reload if path changed
            if (!string.Equals(userPath, lastPathUsed, StringComparison.Ordinal))
            {
                LoadPostLibrary(userPath);
                lastPathUsed = userPath;
            }

            if (profileNames.Count == 0 || selectedIndex < 0 || selectedIndex >= profileNames.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid post profile selected.");
                DA.SetData(1, $"No valid post profile selected. Library path: {userPath}. Profiles loaded: {profileNames.Count}");
                return; // nothing we can do if no valid name is selected
            }

            var selectedName = profileNames[selectedIndex];
            if (!profileMap.TryGetValue(selectedName, out var jo))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Post profile '{selectedName}' not found in library.");
                DA.SetData(1, $"Post profile '{selectedName}' not found. Library path: {userPath}. Profiles loaded: {profileNames.Count}");
                return;
            }

            try
            {
                var prof = PostProfileSerialization.FromJson(jo);
                DA.SetData(0, new GH_PostProfile(prof));
                DA.SetData(1, $"Selected post '{prof.Name}' ({prof.Controller}, {prof.NormalizedExtension()}). Library path: {userPath}. Profiles loaded: {profileNames.Count}");
            }
            catch (System.Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to load profile '{selectedName}': {ex.Message}");
                DA.SetData(1, $"Failed to load post '{selectedName}': {ex.Message}");
            }
        }

        private void LoadPostLibrary(string path)
        {
            // Both collections are cleared first, so a missing or unreadable library leaves the
            // component with no profiles rather than the previous ones.
            profileMap.Clear(); profileNames.Clear();

            // When the file is absent, an embedded copy of the library is used instead. The
            // warning appears only if that copy is also missing or empty.
            if (!File.Exists(path))
            {
                // Try loading embedded resource as fallback
                var embedded = LoadEmbeddedJson("TordeTro.post_library.json");
                if (!string.IsNullOrWhiteSpace(embedded))
                {
                    LoadFromJsonText(embedded);
                    return;
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Post library not found at: {path}");
                return;
            }

            try
            {
                var json = File.ReadAllText(path);
                // An empty file is not an error; it just leaves no profiles and no message.
                if (string.IsNullOrWhiteSpace(json)) return;
                LoadFromJsonText(json);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to parse post library: {ex.Message}");
            }
        }

        private void LoadFromJsonText(string text)
        {
            var token = JToken.Parse(text);
            // Accept both plain array and wrapper {"posts":[...]}
            JArray arr = token as JArray;
            if (arr == null && token is JObject root)
            {
                arr = root["posts"] as JArray;
            }

            // Any other JSON shape, or a wrapper without a posts array, leaves the library empty.
            if (arr == null) return;

            // Entries that are not objects or have no name are skipped.
            foreach (var item in arr.OfType<JObject>())
            {
                var name = item.Value<string>("name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                profileMap[name] = item;
                profileNames.Add(name);
            }
        }

        private static string? LoadEmbeddedJson(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            Menu_AppendItem(menu, "Refresh", (_, __) =>
            {
                LoadPostLibrary(lastPathUsed ?? GetDefaultLibraryPath());
                ExpireSolution(true);
            });

            if (profileNames.Count > 0) Menu_AppendSeparator(menu);

            for (int i = 0; i < profileNames.Count; i++)
            {
                // Copying the loop counter gives each menu lambda its own index. The for variable
                // is shared across iterations, so capturing i directly would make every item
                // select profileNames.Count.
                int idx = i;
                var item = new ToolStripMenuItem(profileNames[i], null, (_, __) =>
                {
                    // Recording the undo event before the index changes lets undo restore the
                    // previous selection.
                    RecordUndoEvent("Post Profile Selection");
                    selectedIndex = idx;
                    ExpireSolution(true);
                })
                {
                    Checked = (selectedIndex == idx)
                };
                menu.Items.Add(item);
            }
        }

    private static string GetDefaultLibraryPath()
    {
        return LibraryPaths.GetOrCreatePostLibraryPath();
    }
        protected override System.Drawing.Bitmap Icon => global::TordeTro.Helpers.IconLoader.Load("LoadPostIcon.png");
        public override Guid ComponentGuid => new Guid("2C23F31A-B224-4271-9C66-F6321B2FACEE");
    }
}
