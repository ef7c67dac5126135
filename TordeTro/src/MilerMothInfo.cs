using System;

using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper reads this class to describe the plug-in assembly; each property is an override
    /// it queries when the library loads.
    /// </summary>
    public class MilerMothInfo : Grasshopper.Kernel.GH_AssemblyInfo
    {
        public override string Name
        {
            get
            {
                // This display name is what users see in Grasshopper's library listings.
                return "TordeTro";
            }
        }
        public override System.Drawing.Bitmap Icon
        {
            get
            {
                //Return a 24x24 pixel bitmap to represent this GHA library.
                return null;
            }
        }
        public override string Description
        {
            get
            {
                //Return a short string describing the purpose of this GHA library.
                return "TordeTro is a collection of tools that address CNC milling workflows. Generating roughing and finishing toolpaths for common milling strategies based on models and endmills, simulation of material removal and rest machining, as well as basic toolpath collision detection and toolpath adjustment. TordeTro is an experiement in extending grasshopper into the gap between dedicated CAM software.";
            }
        }
        public override Guid Id
        {
            get
            {
                // This identifier must stay fixed across releases, since Grasshopper uses it to
                // recognise the library; changing it makes it appear as a different plug-in.
                return new Guid("85817614-db84-4cc2-bb73-c58510b2a8b1");
            }
        }

        public override string AuthorName
        {
            get
            {
                //Return a string identifying you or your company.
                return "Alex Sample";
            }
        }
        public override string AuthorContact
        {
            get
            {
                //Return a string representing your preferred contact details.
                return "alex.sample@mail.example";
            }
        }
    }
}
