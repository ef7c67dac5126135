/*
 * Lists every font family name reported by SkiaSharp's default font manager and offers the names
 * as a Grasshopper value list. Each solve builds a fresh list from those names and sends it to the
 * output. On a solve where the component sits in a document and no value list nicknamed "Available
 * Fonts" exists there, that list is also placed on the canvas beside the component through a
 * scheduled solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using SkiaSharp;

namespace TordeTro
{
    public class FontValueListGenerator : GH_Component
    {
        public FontValueListGenerator()
            : base("Font Value List Generator", "FontVL", "Generates a value list with available fonts using SkiaSharp", "TordeTro", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Font Value List", "VL", "A value list of available fonts", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var fonts = SKFontManager.Default.FontFamilies.ToList();
            var valueList = CreateOrUpdateValueList(fonts);

            // The canvas check goes by nickname alone, so any value list named "Available Fonts"
            // stops another being added; without the check, every solve would drop a new list on
            // the canvas.
            if (OnPingDocument() != null && !IsValueListOnCanvas())
            {
                AddValueListToCanvas(valueList);
            }

            DA.SetData(0, valueList);
        }

        private GH_ValueList CreateOrUpdateValueList(List<string> fonts)
        {
            GH_ValueList valueList = new GH_ValueList
            {
                NickName = "Available Fonts",
                Description = "A list of available system fonts using SkiaSharp",
                Name = "Font Value List"
            };
            valueList.ListItems.Clear();
            foreach (var font in fonts)
            {
                // The item's expression is the name in double quotes, so picking it yields the
                // font name as text: Arial gives "Arial".
                valueList.ListItems.Add(new GH_ValueListItem(font, $"\"{font}\""));
            }
            return valueList;
        }

        private void AddValueListToCanvas(GH_ValueList valueList)
        {
            var doc = OnPingDocument();
            if (doc != null)
            {
                // The object is added in a callback scheduled one millisecond ahead rather than
                // during this solve, while the document is in the middle of solving.
                doc.ScheduleSolution(1, d =>
                {
                    d.AddObject(valueList, false, int.MaxValue);
                    var pivot = new Point3d(Attributes.Pivot.X, Attributes.Pivot.Y, 0);
                    // The new list goes 120 canvas units to the right of this component's pivot,
                    // at the same height: a pivot at (300, 200) puts it at (420, 200).
                    var newLocation = pivot + new Vector3d(120, 0, 0);
                    valueList.Attributes.Pivot = new PointF((float)newLocation.X, (float)newLocation.Y);
                    valueList.ExpireSolution(false);
                });
            }
        }

        private bool IsValueListOnCanvas()
        {
            var doc = OnPingDocument();
            if (doc != null)
            {
                return doc.Objects.OfType<GH_ValueList>().Any(vl => vl.NickName == "Available Fonts");
            }
            return false;
        }

        public override Guid ComponentGuid => new Guid("d4691a44-5c3e-4b6e-b8bb-c12261463e25");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.FontList24.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }

                return null; // Default if icon is missing
            }
        }
    }
}
