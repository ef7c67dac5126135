/*
 * Registers a persistent Grasshopper parameter for clearing options under the TordeTro Parameters
 * tab. Its set-one and set-many prompts return fresh default ClearingOptions and ask the user for
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;

namespace TordeTro.Parameters
{
    public class Param_ClearingOptions : GH_PersistentParam<GH_ClearingOptions>
    {
        public Param_ClearingOptions()
            : base("Clearing Options", "Clear", "Clearing strategy options", "TordeTro", "Parameters")
        { }

        /// <summary>
        /// Setting one value gives the defaults: Trochoidal mode, step-down 1 mm and step-over 0.4.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_ClearingOptions value)
        {
            value = new GH_ClearingOptions(new ClearingOptions());
            return GH_GetterResult.success;
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_ClearingOptions> values)
        {
            values = new List<GH_ClearingOptions> { new GH_ClearingOptions(new ClearingOptions()) };
            return GH_GetterResult.success;
        }

        /// <summary>
        /// Grasshopper finds this parameter in saved definitions by this GUID, so the value must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1BDBD91E-0C8E-4CFC-9C0A-8B5A2CA8E02A");
        protected override Bitmap Icon => IconLoader.Load("ClearingParamIcon.png");
    }
}
