/*
 * A Grasshopper value list shown as a dropdown, filled once in the constructor from
 * FDMFilamentMaterials.GetDisplayNames(). Each item shows a material name and outputs that name as
 * text to downstream components.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    /// <summary>
    /// Filament material dropdown (standard Grasshopper value list) listing
    /// the supported filament display names.
    /// </summary>
    public class FDMFilamentMaterialDropdown : GH_ValueList
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public FDMFilamentMaterialDropdown()
        {
            Name = "FDM Filament Material Selector";
            NickName = "FDM Material";
            Description = "Dropdown of supported FDM filament materials for components such as FDM Material Preset and Set Printing GCode Stream.";
            Category = "TordeTro";
            SubCategory = "FDM";
            Populate();
            ListMode = GH_ValueListMode.DropDown;
        }

        private void Populate()
        {
            var items = new List<GH_ValueListItem>();
            foreach (string name in FDMFilamentMaterials.GetDisplayNames())
            {
                // The expression is wrapped in double quotes so Grasshopper evaluates it as a text
                // literal equal to the display name.
                items.Add(new GH_ValueListItem(name, $"\"{name}\""));
            }

            // Clearing first leaves only the material names in the list.
            ListItems.Clear();
            ListItems.AddRange(items);
        }

        protected override Bitmap Icon => IconLoader.Load("FDMMaterial.png");

        public override Guid ComponentGuid => new Guid("8BF4F2C0-47B7-4F7A-BD19-8E1E13F3D234");
    }
}
