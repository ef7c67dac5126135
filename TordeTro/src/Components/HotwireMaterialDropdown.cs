/*
 * Grasshopper value list offering hotwire material names as a dropdown. The constructor fills it
 * once from hotwire_materials.json, read from disk or else from the copy embedded in the assembly,
 * and turns each named material into an item. If neither source yields usable JSON, an error is
 * shown and the list keeps its previous items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;

namespace TordeTro.Components
{
    public class HotwireMaterialDropdown : GH_ValueList
    {
        public HotwireMaterialDropdown()
        {
            Name = "Hotwire Material Selector";
            NickName = "HW Material";
            Description = "Dropdown of materials from hotwire_materials.json for hotwire foam cutting components.";
            Category = "TordeTro";
            SubCategory = "Hotwire";

            Populate();
            ListMode = GH_ValueListMode.DropDown;
        }

        private void Populate()
        {
            // Load from file first, fallback to embedded resource
            var json = LoadExternalJson("hotwire_materials.json");
            // A disk read failure returns null instead of throwing, which triggers this fallback;
            // the disk path is relative, so it resolves against the process's current directory.
            if (json == null)
                json = LoadEmbeddedResource("TordeTro.hotwire_materials.json");
    
            Config config = null;
            try
            {
                // If both loaders returned null, the deserializer throws on the null input; the
                // empty catch swallows that and malformed JSON alike, leaving config null for the
                // check below.
                config = JsonConvert.DeserializeObject<Config>(json);
            }
            catch { }
    
            if (config == null || config.materials == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load hotwire materials.");
                return;
            }
    
            var items = new List<GH_ValueListItem>();
            foreach (var m in config.materials)
            {
                if (string.IsNullOrWhiteSpace(m.name)) continue;
                // The expression wraps the name in double quotes, so Grasshopper evaluates it as a
                // text value equal to the name.
                items.Add(new GH_ValueListItem(m.name, "\"" + m.name + "\""));
            }
    
            ListItems.Clear();
            ListItems.AddRange(items);
        }

        private static string LoadEmbeddedResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            try
            {
                // A missing resource gives a null stream, which makes the StreamReader constructor
                // throw; the catch turns that into a null return.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch { return null; }
        }

        private static string LoadExternalJson(string filePath)
        {
            try { return File.ReadAllText(filePath); }
            catch { return null; }
        }

        protected override Bitmap Icon => null;

        public override Guid ComponentGuid => new Guid("E0D0B9C3-1D7E-4B1B-9A3E-0F3D96F5F2A0");

        // --- JSON POCOs ---
        private class Material { public string name { get; set; } }
        private class Config { public List<Material> materials { get; set; } }
    }
}
