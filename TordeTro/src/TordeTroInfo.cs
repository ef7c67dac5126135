/*
 * Supplies the assembly metadata that Grasshopper shows for the plugin: its name, icon,
 * description, id, author fields and version string.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Render.ChangeQueue;

namespace TordeTro
{
    public class TordeTroInfo : GH_AssemblyInfo
    {
        public override string Name => "TordeTro";
        /// <summary>
        /// Reads the embedded resource on every access and returns null when it is missing.
        /// </summary>
        public override Bitmap Icon => LoadIconFromResource("TordeTro.Properties.TordeTroIcon.png");

        private System.Drawing.Bitmap LoadIconFromResource(string resourceName)
        {
            var assembly = GetType().Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                return new Bitmap(stream);
            }
        }

        public override string Description => "TordeTro is a Grasshopper toolkit for digital fabrication workflows, including G-code stream setup, toolpath generation, preview, export, validation, and reporting tools for milling, FDM/printing, laser, drag knife, tangential knife, waterjet, hotwire, and resin workflows. It also includes Blender Mesh Sync for file-based request/response mesh exchange between Grasshopper and Blender.";


        /// <summary>
        /// Built from a constant string, so every access returns the same Guid.
        /// </summary>
        public override Guid Id => new Guid("85817614-db84-4cc2-bb73-c58510b2a8b1");

        public override string AuthorName => "Jordan Example";

        public override string AuthorContact => "mailto:jordan@mail.example";

        /// <summary>
        /// Prefers the informational version attribute and falls back to the assembly's numeric
        /// version when that attribute is absent.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                                  ?? GetType().Assembly.GetName().Version.ToString();
    }
}
