/*
 * Turns Breps and Meshes into one black-and-white PNG per layer for resin printing, and outputs
 * the paths of the files it wrote. It first joins the bounding boxes of all inputs. That box sets
 * the Z origin and, when End Layer is negative, the number of layers. Each layer is then cut by a
 * horizontal plane, and every contour becomes a polyline mapped from millimetres to pixels and
 * filled into a single even-odd path. Drawing happens on a bitmap enlarged by the supersample
 * factor, which is scaled back to the target resolution before encoding. Pixel mapping, file names
 * and the output folder all come from the resin settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using SkiaSharp;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class ResinSliceGenerator : GH_Component
    {
        public ResinSliceGenerator() : base(
            "Resin Slice Generator",
            "ResinSlice",
            "Slices Breps/Meshes into monochrome masks and saves PNGs to the settings output folder.",
            "TordeTro", "Resin")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddParameter(new Param_ResinSettings(), "Resin Settings", "Set", "Resin printing job settings", GH_ParamAccess.item);
            p.AddBrepParameter("Breps", "B", "Solid geometry to slice", GH_ParamAccess.list);
            p.AddMeshParameter("Meshes", "M", "Mesh geometry to slice", GH_ParamAccess.list);
            // Breps, meshes or both are sliced.
            p[1].Optional = p[2].Optional = true;
            p.AddIntegerParameter("Start Layer", "L0", "Start layer index (0-based)", GH_ParamAccess.item, 0);
            // A negative End Layer makes SolveInstance derive the last layer from the total height
            // of the inputs.
            p.AddIntegerParameter("End Layer", "L1", "End layer index (inclusive). If <0, computed from bounding box.", GH_ParamAccess.item, -1);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddTextParameter("Images", "Imgs", "Generated image file paths", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_ResinSettings? setWrap = null;
            var breps = new List<Brep>();
            var meshes = new List<Mesh>();
            int L0 = 0;
            int L1 = -1;

            // Without settings the solve stops before any folder or file is touched. Breps, meshes
            // and layer bounds that are not supplied keep their defaults.
            if (!DA.GetData(0, ref setWrap)) return;
            DA.GetDataList(1, breps);
            DA.GetDataList(2, meshes);
            DA.GetData(3, ref L0);
            DA.GetData(4, ref L1);

            var set = setWrap?.Value; // expose underlying settings

            if (set is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Missing resin settings");
                return;
            }

            // Creates the folder and any missing parents, and does nothing if it already exists.
            Directory.CreateDirectory(set.OutputFolder);

            var outPaths = new List<string>();

            // Compute Z range
            var bbox = BoundingBox.Empty;
            // Null items are skipped, and if nothing is added the box stays invalid.
            foreach (var b in breps) if (b != null) bbox.Union(b.GetBoundingBox(true));
            foreach (var m in meshes) if (m != null) bbox.Union(m.GetBoundingBox(true));
            // With no usable geometry the box becomes the build area, one layer high, so its Min.Z
            // of zero still anchors the slice planes.
            if (!bbox.IsValid)
            {
                // fallback to build platform size
                bbox = new BoundingBox(new Point3d(0, 0, 0), new Point3d(set.BuildSizeX, set.BuildSizeY, set.LayerHeight));
            }

            if (L1 < 0)
            {
                var zRange = bbox.Max.Z - bbox.Min.Z;
                // The height is divided by the layer height, rounded up, then reduced by one for
                // an inclusive index. A 2 mm part at 0.5 mm layers gives ceil(4) - 1 = 3, so
                // layers 0 to 3. The 1e-6 floor avoids dividing by zero, and Math.Max keeps L1 at
                // least L0 so one layer is still written.
                L1 = Math.Max(L0, (int)Math.Ceiling(zRange / Math.Max(1e-6, set.LayerHeight)) - 1);
            }

            // scaling factors from mm -> px with origin
            double sx = set.ResolutionX / set.BuildSizeX;
            // Pixels per millimetre on each axis: 1440 px over a 72 mm build width gives 20 px/mm.
            double sy = set.ResolutionY / set.BuildSizeY;
            double ox = set.OriginX;
            // The origin is the world point that maps to pixel zero, before mirroring and the Y
            // flip.
            double oy = set.OriginY;

            // iterate layers
            for (int layer = L0; layer <= L1; layer++)
            {
                // Each layer slices half a layer above its bottom, so layer 0 does not lie on a flat
                // bottom face.
                double z = bbox.Min.Z + (layer + 0.5) * set.LayerHeight;
                // Slicing uses a plane parallel to world XY, so inputs are always cut along world
                // Z.
                var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);

                // Only 2 and 4 are kept as supersample factors. Any other value, such as 3 or 0,
                // renders at native resolution.
                int ss = set.Supersample < 1 ? 1 : (set.Supersample == 2 || set.Supersample == 4) ? set.Supersample : 1;
                int wSup = set.ResolutionX * ss;
                int hSup = set.ResolutionY * ss;

                using var bmp = new SKBitmap(wSup, hSup, SKColorType.Gray8, SKAlphaType.Opaque);
                using var canvas = new SKCanvas(bmp);
                canvas.Clear(SKColors.Black);

                // Antialiasing is off, so the supersampled bitmap holds only pure black and white.
                // Grey edge values come only from the downsampling below.
                using var paint = new SKPaint
                {
                    Color = new SKColor(255, 255, 255),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = false
                };

                // Collect all contours across geometry into a single list of curves
                var allCurves = new List<Curve>();
                foreach (var brep in breps)
                {
                    if (brep is null) continue;
                    var cs = Brep.CreateContourCurves(brep, plane);
                    if (cs != null) allCurves.AddRange(cs);
                }
                foreach (var mesh in meshes)
                {
                    if (mesh is null) continue;
                    // The tolerance falls back to 0.01 when no Rhino document is open, and the
                    // polyline conversion below uses the same fallback.
                    var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
                    var cs = Mesh.CreateContourCurves(mesh, plane, tol);
                    if (cs != null) allCurves.AddRange(cs);
                }

                // All contours of the layer form one path filled even-odd, so a contour inside another is a hole.
                using var path = new SKPath { FillType = SKPathFillType.EvenOdd };
                foreach (var curve in allCurves)
                {
                    if (curve is null) continue;
                    // Curves are approximated within the model tolerance and one degree of
                    // turning, with no effective limit on segment length.
                    var poly = curve.ToPolyline(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01, Math.PI / 180.0, 0, double.MaxValue);
                    // A curve that does not come back as a polyline, or that has fewer than three
                    // points and so encloses no area, adds nothing to the mask.
                    if (!poly.TryGetPolyline(out var pl) || pl.Count < 3)
                    {
                        continue;
                    }

                    bool first = true;
                    foreach (var pt in pl)
                    {
                        // world->px, flip Y for raster coords
                        double Px = (pt.X - ox) * sx * ss;
                        // Example: x = 10 mm with origin 0, 20 px/mm and ss = 2 gives Px = 400 in
                        // the supersampled bitmap.
                        double Py = (pt.Y - oy) * sy * ss;
                        // mirror handling
                        if (set.MirrorX) Px = wSup - 1 - Px;
                        // MirrorY runs before the row flip below, so the two cancel and world Y
                        // then runs top-down in the image.
                        if (set.MirrorY) Py = hSup - 1 - Py;
                        if (first)
                        {
                            // Bitmap rows grow downward, so subtracting from hSup - 1 puts larger
                            // world Y higher in the image.
                            path.MoveTo((float)Px, (float)(hSup - 1 - Py));
                            first = false;
                        }
                        else
                        {
                            path.LineTo((float)Px, (float)(hSup - 1 - Py));
                        }
                    }
                    // Each contour is closed on its own, so it stays a separate loop for the
                    // even-odd rule.
                    path.Close();
                }
                canvas.DrawPath(path, paint);

                // ImagePattern is a composite format string that takes the layer index as argument
                // 0. A pattern like layer_{0:D4}.png names layer 7 layer_0007.png.
                string fileName = string.Format(set.ImagePattern, layer);
                string fullPath = Path.Combine(set.OutputFolder, fileName);
                // Save at final resolution (downsample if supersampled)
                SKBitmap toSave = bmp;
                if (ss > 1)
                {
                    var destInfo = new SKImageInfo(set.ResolutionX, set.ResolutionY, SKColorType.Gray8, SKAlphaType.Opaque);
                    var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
                    // Linear filtering averages the supersampled pixels into grey edges. If
                    // resizing returns null, the full-size supersampled bitmap is saved instead.
                    var resized = bmp.Resize(destInfo, sampling);
                    if (resized != null) toSave = resized;
                }
                using (var image = SKImage.FromBitmap(toSave))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    // FileMode.Create overwrites any file already at that path, so a rerun
                    // replaces earlier layers with the same name.
                    using var fsO = File.Open(fullPath, FileMode.Create, FileAccess.Write);
                    data.SaveTo(fsO);
                    outPaths.Add(fullPath);
                }
            }

            DA.SetDataList(0, outPaths);
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3D4AE5F3-1B68-4B27-9D5D-31B8AF471A61");
        protected override System.Drawing.Bitmap Icon => global::TordeTro.Helpers.IconLoader.Load("Scrape.png");
    }
}
