/*
 * Finds the materials JSON text, deserializes it with Newtonsoft.Json, and hands out single
 * material entries and their base feed rates. It looks first for a file named
 * hotwire_materials.json relative to the process's current directory, then for an embedded
 * assembly resource. The load helpers swallow their exceptions and return null, so TryLoad reports
 * one error string instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Central loader for hotwire material entries from hotwire_materials.json.
    /// </summary>
    public static class HotwireMaterialLibrary
    {
        public static bool TryLoad(out HotwireMaterialsConfig config, out string error)
        {
            config = null;
            error = null;

            // The file on disk, when present and readable, wins over the embedded copy; blank text
            // from either source counts as a load failure.
            string json = LoadExternalJson("hotwire_materials.json") ?? LoadEmbeddedResource("TordeTro.hotwire_materials.json");
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Failed to load hotwire materials JSON.";
                return false;
            }

            try
            {
                config = JsonConvert.DeserializeObject<HotwireMaterialsConfig>(json);
            }
            catch (Exception ex)
            {
                error = "Failed to parse hotwire materials JSON: " + ex.Message;
                return false;
            }

            // Valid JSON such as null, or an object without a materials array, still fails at this
            // point.
            if (config == null || config.materials == null)
            {
                error = "Hotwire materials JSON did not contain a valid materials list.";
                return false;
            }

            return true;
        }

        public static HotwireMaterial FindMaterial(HotwireMaterialsConfig config, string materialName)
        {
            if (config?.materials == null || string.IsNullOrWhiteSpace(materialName))
            {
                return null;
            }

            // Returns the first entry whose name matches case-insensitively, or null when none
            // does or when the config or name is missing.
            return config.materials.Find(m => m != null && m.name.Equals(materialName, StringComparison.OrdinalIgnoreCase));
        }

        public static double GetBaseFeedRateMmPerMin(HotwireMaterial material)
        {
            // baseFeedRate is read as inches per second: 25.4 mm per inch and 60 s per minute give
            // mm/min; negatives and null clamp to 0.
            double inchesPerSecond = Math.Max(0.0, material?.baseFeedRate ?? 0.0);
            return inchesPerSecond * 25.4 * 60.0;
        }

        private static string LoadEmbeddedResource(string resourceName)
        {
            try
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                string[] resources = thisAssembly.GetManifestResourceNames();
                // Matching by suffix tolerates extra leading segments in the manifest name; the
                // first match, ignoring case, is used.
                string full = Array.Find(resources, element => element.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
                if (full == null)
                {
                    return null;
                }

                using (Stream stream = thisAssembly.GetManifestResourceStream(full))
                using (StreamReader reader = stream != null ? new StreamReader(stream) : null)
                {
                    return reader?.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        private static string LoadExternalJson(string filePath)
        {
            try
            {
                return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
