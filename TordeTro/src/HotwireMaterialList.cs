/*
 * Defines the shape of the materials JSON and a Grasshopper drop-down value list of material
 * names. The constructor loads the JSON once from the working directory, falling back to a
 * resource embedded in the assembly. It deserializes the text into HotwireMaterialsConfig and
 * fills the list with one item per material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;

namespace TordeTro
{
    /// <summary>
    /// Json.NET binds these properties to the JSON keys by name, so renaming one stops that field
    /// from loading or saving.
    /// </summary>
    public class HotwireMaterial
    {
        public string name { get; set; }
        public double baseFeedRate { get; set; }
        public double density { get; set; }
        public double cuttingTemperatureC { get; set; }
        public double energyPerMM { get; set; }
    }

    /// <summary>
    /// Root of the JSON document: a single materials array.
    /// </summary>
    public class HotwireMaterialsConfig
    {
        public List<HotwireMaterial> materials { get; set; }
    }

    public class HotwireMaterialList : GH_ValueList
    {
        /// <summary>
        /// Set by each load; null after a parse failure.
        /// </summary>
        private HotwireMaterialsConfig materialsConfig;

        public HotwireMaterialList()
        {
            Name = "Hotwire Materials";
            NickName = "Materials";
            Description = "Lists available hotwire cutting materials from the hotwire_materials.json file. Add new materials or edit values as needed.";
            Category = "TordeTro";
            SubCategory = "Hotwire";
            // Loading happens only here, so later edits to the file are not reflected in an
            // existing list.
            LoadMaterialsAndPopulateList();
        }

        private void LoadMaterialsAndPopulateList()
        {
            // An unreadable or missing external file yields null, and the embedded copy is used
            // instead.
            string jsonContent = LoadExternalJson("hotwire_materials.json");
            if (jsonContent == null)
            {
                jsonContent = LoadEmbeddedResource("TordeTro.hotwire_materials.json");
            }
            try
            {
                materialsConfig = JsonConvert.DeserializeObject<HotwireMaterialsConfig>(jsonContent);
            }
            catch (JsonException)
            {
                materialsConfig = null;
            }

            if (materialsConfig == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load materials from JSON.");
                return;
            }

            List<GH_ValueListItem> listItems = new List<GH_ValueListItem>();
            foreach (var material in materialsConfig.materials)
            {
                // Each item's expression is the name wrapped in quotes, so the list outputs the
                // name as text.
                listItems.Add(new GH_ValueListItem(material.name, $"\"{material.name}\""));
            }

            // Replaces the value list's existing items rather than appending to them.
            ListItems.Clear();
            ListItems.AddRange(listItems);
            ListMode = GH_ValueListMode.DropDown;
        }

        private string LoadEmbeddedResource(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Any exception (missing file, denied access) is turned into null so the caller falls back
        /// to the embedded resource.
        /// </summary>
        private string LoadExternalJson(string filePath)
        {
            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the icon resource is absent, leaving Grasshopper to use its default
        /// icon.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Mat2.png";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }

        public override Guid ComponentGuid
        {
            // Must stay constant so that saved definitions still find this object.
            get { return new Guid("a9b5e13e-3a5b-4e68-b9c6-8d7f3041e1e3"); }
        }
    }
}
