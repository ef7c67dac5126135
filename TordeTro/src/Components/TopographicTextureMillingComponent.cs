/*
 * Slices a Brep with horizontal planes at a fixed Z spacing and outputs each contour as a milling
 * path, either at its own height or flattened to one cut height. SolveInstance first takes step
 * and cut Z from the stream when those inputs are unwired. It then clamps the step, picks the Z
 * range from wired values or the Brep bounding box, and walks levels upward from minZ.
 * FlattenCurve turns a contour into a polyline with every vertex at the cut Z. SetMarkMetadata
 * tags each path with MillingMarkType, SourceZ and CutZ; the toolmark composer reads back
 * MillingMarkType and CutZ.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class TopographicTextureMillingComponent : GH_Component
    {
        public TopographicTextureMillingComponent()
            : base("Topographic Texture Milling", "MillTopoTex",
                  "Contours Brep geometry by height to create topographic milling texture paths, with optional flattening to a single cut plane.",
                  "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Geometry", "G", "Brep geometry to contour into topographic milling paths.", GH_ParamAccess.item);
            p.AddNumberParameter("Height Step", "Step", "Vertical spacing between contour levels.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Min Z", "Min", "Optional minimum Z level. Leave unwired or set equal to Max Z for automatic bounds.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Max Z", "Max", "Optional maximum Z level. Leave unwired or set equal to Min Z for automatic bounds.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Flatten", "Flat", "If true, output contours are flattened to Cut Z for 2.5D texture milling.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Cut Z", "Z", "Z value used when Flatten is true.", GH_ParamAccess.item, -0.5);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream. When connected, unwired height step/depth inputs can inherit from tool diameter and current Z.", GH_ParamAccess.item);
            // Min Z and Max Z have defaults, so later SourceCount checks are what tell wired
            // values from defaults.
            p[2].Optional = true;
            p[3].Optional = true;
            p[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Texture Paths", "P", "Generated topographic texture paths.", GH_ParamAccess.list);
            p.AddNumberParameter("Levels", "L", "Contour Z levels that produced paths.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable contour generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep? geometry = null;
            double heightStep = 1.0;
            double minZ = 0.0;
            double maxZ = 0.0;
            bool flatten = true;
            double cutZ = -0.5;
            GH_GCodeSettings? streamInput = null;

            if (!DA.GetData(0, ref geometry)) return;
            DA.GetData(1, ref heightStep);
            DA.GetData(2, ref minZ);
            DA.GetData(3, ref maxZ);
            DA.GetData(4, ref flatten);
            DA.GetData(5, ref cutZ);
            DA.GetData(6, ref streamInput);

            // With no active Rhino document, a tolerance of 0.01 is used.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            if (geometry == null || !geometry.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry must be a valid Brep.");
                return;
            }

            var stream = streamInput?.Value as MillingGCodeSettings;
            // The step is 35% of the tool diameter only when Height Step is unwired; a 6 unit tool
            // gives a step of 2.1.
            if (stream?.Tool?.Diameter is double toolDiameter && toolDiameter > 0 &&
                Params.Input[1].SourceCount == 0)
            {
                heightStep = toolDiameter * 0.35;
            }
            // Cut Z comes from the stream only when flattening, Cut Z is unwired, and the stream Z
            // is nonzero beyond 1e-9. A stream Z of 0 keeps the default -0.5.
            if (flatten && Params.Input[5].SourceCount == 0 &&
                stream != null && Math.Abs(stream.CurrentPosition.Z) > 1e-9)
            {
                cutZ = stream.CurrentPosition.Z;
            }

            // Abs turns a negative step positive, and the tolerance floor keeps a zero step from
            // looping forever; a step of 0 becomes 0.01.
            heightStep = Math.Max(tolerance, Math.Abs(heightStep));
            var bb = geometry.GetBoundingBox(true);
            bool minWasInput = Params.Input[2].SourceCount > 0;
            bool maxWasInput = Params.Input[3].SourceCount > 0;
            if (!minWasInput) minZ = bb.Min.Z;
            if (!maxWasInput) maxZ = bb.Max.Z;
            // A range collapsed within tolerance, whether wired or defaulted, falls back to the
            // full bounding box.
            if (Math.Abs(maxZ - minZ) <= tolerance)
            {
                minZ = bb.Min.Z;
                maxZ = bb.Max.Z;
            }
            // A reversed range is swapped so the upward loop below still runs.
            if (maxZ < minZ)
            {
                double swap = minZ;
                minZ = maxZ;
                maxZ = swap;
            }

            var paths = new List<Curve>();
            var levels = new List<double>();
            int sampleCount = 0;
            int emptySamples = 0;

            // The tolerance margin keeps the top level despite drift from repeated addition. Min
            // 0, max 3 and step 1 test z = 0, 1, 2 and 3, which is four levels.
            for (double z = minZ; z <= maxZ + tolerance; z += heightStep)
            {
                sampleCount++;
                // Only the plane's Z matters for a horizontal slice; the bounding-box center just
                // places the origin over the part.
                var contours = Brep.CreateContourCurves(geometry, new Plane(new Point3d(bb.Center.X, bb.Center.Y, z), Vector3d.ZAxis));
                if (contours == null || contours.Length == 0)
                {
                    emptySamples++;
                    continue;
                }

                bool foundPath = false;
                foreach (var contour in contours)
                {
                    // Contours no longer than tolerance are dropped as degenerate.
                    if (contour == null || !contour.IsValid || contour.GetLength() <= tolerance) continue;
                    var path = flatten ? FlattenCurve(contour, cutZ, tolerance) : contour.DuplicateCurve();
                    if (path == null || path.GetLength() <= tolerance) continue;
                    // SourceZ records the slicing level. CutZ records the flatten target, or the
                    // level itself when not flattening.
                    SetMarkMetadata(path, "TopographicTexture", z, flatten ? cutZ : z);
                    paths.Add(path);
                    foundPath = true;
                }

                // A level is listed once, however many paths it produced.
                if (foundPath) levels.Add(z);
            }

            DA.SetDataList(0, paths);
            DA.SetDataList(1, levels);
            DA.SetData(2,
                $"Z Range: {minZ:0.###} to {maxZ:0.###}\n" +
                $"Height Step: {heightStep:0.###}\n" +
                $"Contour Levels Tested: {sampleCount}\n" +
                $"Empty Levels: {emptySamples}\n" +
                $"Levels With Paths: {levels.Count}\n" +
                $"Output Paths: {paths.Count}\n" +
                $"Flatten: {flatten}\n" +
                $"Stream Tool Diameter: {(stream?.Tool?.Diameter is double diameter && diameter > 0 ? diameter.ToString("0.###") : "None")}\n" +
                $"Cut Z: {cutZ:0.###}");

            // The warning comes after outputs are set, so the summary still explains why no paths
            // came out.
            if (paths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Topographic Texture Milling generated no paths. Check Brep bounds and height step.");
            }
        }

        /// <summary>
        /// Approximates the curve with a polyline using a 2 degree angle tolerance and a maximum
        /// segment length of ten times the tolerance, then sets every vertex Z to z. If no polyline
        /// of at least two points results, a copy is moved so its bounding-box center sits at z,
        /// keeping any Z variation it had.
        /// </summary>
        private static Curve FlattenCurve(Curve curve, double z, double tolerance)
        {
            var polyline = curve.ToPolyline(tolerance, Math.PI / 90.0, 0.0, Math.Max(tolerance, tolerance * 10.0));
            if (!polyline.TryGetPolyline(out var points) || points.Count < 2)
            {
                var duplicate = curve.DuplicateCurve();
                var box = duplicate.GetBoundingBox(true);
                duplicate.Transform(Transform.Translation(0, 0, z - box.Center.Z));
                return duplicate;
            }

            for (int i = 0; i < points.Count; i++)
            {
                var pt = points[i];
                pt.Z = z;
                points[i] = pt;
            }

            return new PolylineCurve(points);
        }

        /// <summary>
        /// Each key is set in its own try, so a failure on one key does not stop the others from
        /// being written.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, double sourceZ, double cutZ)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("SourceZ", sourceZ); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
        }

        /// <summary>
        /// Saved definitions locate the component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("438F4B3D-29F0-4814-978C-5DD7A15A5220");

        protected override System.Drawing.Bitmap? Icon => IconLoader.Load("MillTopographicIcon.png");
    }
}
