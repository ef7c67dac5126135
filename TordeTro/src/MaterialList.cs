using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Rhino;
using System.Reflection;
using System.Drawing;

namespace TordeTro
{
    public class MaterialList : GH_ValueList
    {
        private MaterialsConfig materialsConfig;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        public MaterialList()
        {
            Name = "Milling Materials";
            NickName = "Materials";
            Description = "Lists machining materials from materials.json. Add/edit values as needed.";
            Category = "TordeTro";
            SubCategory = "Milling";

            LoadMaterialsAndPopulateList();
        }

        private void LoadMaterialsAndPopulateList()
        {
            // Try loading from external JSON file
            string json = LoadExternalJson("materials.json");

            // If external file not found, load embedded resource
            if (json == null)
            {
                // The embedded copy is used only when the external file is absent or unreadable.
                // An empty external file is not null, so it fails validation instead of falling
                // back.
                json = LoadEmbeddedResource("TordeTro.materials.json");
            }

            try
            {
                materialsConfig = !string.IsNullOrWhiteSpace(json)
                    ? JsonConvert.DeserializeObject<MaterialsConfig>(json)
                    : null;
            }
            catch (JsonException)
            {
                materialsConfig = null;
            }

            // Validate and populate
            if (materialsConfig == null || materialsConfig.materials == null || materialsConfig.materials.Count == 0)
            {
                // The error leaves the list with whatever items it already had.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load materials from JSON.");
                return;
            }

            // Sort materials by name for a nice order in the dropdown
            var sorted = new List<Material>(materialsConfig.materials);
            // Ordinal case-insensitive sort. Null entries or names compare as null.
            sorted.Sort((a, b) => string.Compare(a?.name, b?.name, StringComparison.OrdinalIgnoreCase));

            // Populate the value list UI
            var listItems = new List<GH_ValueListItem>();
            foreach (var material in sorted)
            {
                // Quote the text so the value is a valid Grasshopper string literal.
                // This lets you paste/edit names with spaces and special chars easily.
                listItems.Add(new GH_ValueListItem(
                    material.name,                 // Display text
                    "\"" + material.name + "\""    // Value string (GH string literal)
                ));
            }

            ListItems.Clear();
            ListItems.AddRange(listItems);

            // Set up the list as a dropdown
            ListMode = GH_ValueListMode.DropDown;
            return;
        }

        private string LoadEmbeddedResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = stream == null
                ? null
                : new StreamReader(stream))
            {
                return reader == null
                    ? null
                    : reader.ReadToEnd();
            }
        }

        // Load external materials.json file (user-editable)
        private string LoadExternalJson(string filePath)
        {
            try
            {
                // This is a relative path, resolved against the process working directory. Read
                // errors are swallowed and count as no file.
                if (File.Exists(filePath))
                {
                    return File.ReadAllText(filePath);
                }
            }
            catch { }
            return null;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream("TordeTro.Properties.Mat2.png"))
                {
                    // A missing resource gives no icon, not an exception.
                    return stream == null
                        ? null
                        : new Bitmap(stream); // 24x24 recommended
                }
            }
        }

        /// <summary>
        /// This must stay fixed, or saved definitions lose the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7afd96df-5e76-4f09-ad21-0d2cb0119d7c");
    }
}
