using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Rhino.Display;
using Rhino.Geometry;
using Rhino;

namespace TordeTro
{
    // Extension to add a SetUserColor method to Rhino's Brep class
    public static class BrepColorExtensions
    {
        /// <summary>
        /// Sets the color of the brep object and saves it as a user string on each face
        /// </summary>
        /// <param name="brep">Brep Geo</param>
        /// <param name="color">System.Drawing.Color</param>
        public static void SetUserColor(this Brep brep, Color color)
        {
            // Stores the color name on each face rather than on the brep; a known color gives its
            // name, such as "Red", while others give a hex ARGB string.
            foreach (var fab in brep.Faces)
                fab.SetUserString("Color", color.Name);
        }
    }
}
