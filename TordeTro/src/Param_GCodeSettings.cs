/*
 * Defines the Grasshopper parameter type that carries GH_GCodeSettings values between components
 * in the "01 Stream" group. Both manual prompts create blank values without asking the user, and
 * the icon comes from an embedded PNG resource.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using System.Drawing;
using Rhino.Geometry;
using System.Reflection;
using System.IO;

namespace TordeTro
{
    public class Param_GCodeSettings : GH_PersistentParam<GH_GCodeSettings>
    {

        /* Constructor */
        public Param_GCodeSettings()
            : base(new GH_InstanceDescription("GCode Stream", "GCode", "Contains a collection Machine State Settings and comulative gcode", "TordeTro", "01 Stream"))
        { }

        //allows adding manually blanks
        protected override GH_GetterResult Prompt_Singular(ref GH_GCodeSettings value)
        {
            // A manual set places one new, default stream into the parameter.
            value = new GH_GCodeSettings();
            return GH_GetterResult.success;
        }

        /// <summary>
        /// A manual multiple set produces an empty list rather than any default entries.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref List<GH_GCodeSettings> values)
        {
            values = new List<GH_GCodeSettings>();
            return GH_GetterResult.success;
        }

        // icon
        protected override Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.GCodeParam.png";

                // Returns null when the resource name is not embedded in the assembly, and
                // Grasshopper then shows no custom icon.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null; // fallback if icon not found
            }
        }

        /// <summary>
        /// Grasshopper uses this GUID to identify the parameter in saved definitions, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("821a8a08-c526-46f7-a8b4-5ddc77baf599"); }
        }
    }
}
