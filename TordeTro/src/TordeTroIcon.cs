/*
 * Registers the plugin category's icon, short name and symbol with Grasshopper's component server
 * during priority load.
 */
using System;
using System.Drawing;
using System.IO;
using static Grasshopper.Instances;
using Grasshopper.Kernel;
using Rhino;

namespace TordeTro
{
    public class TordeTroIcon : GH_AssemblyPriority
    {
        // Category name for your components
        const string CategoryName = "TordeTro";
        // Embedded category icon
        const string EmbeddedIconName = "TordeTro.Properties.TordeTroIcon.png";

        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                using (Stream istream = typeof(TordeTroIcon).Assembly.GetManifestResourceStream(EmbeddedIconName))
                {
                    if (istream != null)
                    {
                        // The stream-backed bitmap is copied so that the registered icon stays
                        // usable after the stream and the original bitmap are disposed.
                        using (Bitmap bmp = new Bitmap(istream))
                        {
                            // Use a copy of the bitmap directly without upscaling
                            Bitmap icon = new Bitmap(bmp);
                            ComponentServer.AddCategoryIcon(CategoryName, icon);
                        }
                    }
                    // These run even when the icon resource is missing, but an exception while
                    // loading the icon skips them.
                    ComponentServer.AddCategoryShortName(CategoryName, "TCat");
                    ComponentServer.AddCategorySymbolName(CategoryName, 'T');
                }
            }
            catch (Exception)
            {
                // Silently handle any icon resource issues
            }

            // Always proceeds, so an icon failure never stops the plugin from loading.
            return GH_LoadingInstruction.Proceed;
        }
    }
}
