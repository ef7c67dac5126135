/*
 * Turns guide curves into a cloud of short straight cutting strokes at a fixed Z, then orders them
 * into a toolpath with a greedy nearest-neighbour walk. SolveInstance reads the inputs and, when a
 * milling stream is wired, lets unwired spacing, length, width and cut Z inherit from the stream's
 * tool diameter and current Z. It then clamps the values, samples each guide at even arc-length
 * steps and fans a row of jittered bristle lines across the guide's horizontal normal at each
 * sample. One seeded Random drives every jitter, so equal inputs and seed reproduce equal strokes.
 * OrderNearest duplicates and reorders the strokes and returns the rapid links, and
 * SetMarkMetadata tags each line's user dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class BrushStrokeMillingComponent : GH_Component
    {
        public BrushStrokeMillingComponent()
            : base("Brush Stroke Milling", "MillBrush",
                  "Turns guide curves into short bristle-like milling strokes for gestural surface clearing and tool-mark drawing.",
                  "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Guide Curves", "G", "Curves used as the center gesture for generated milling strokes.", GH_ParamAccess.list);
            p.AddNumberParameter("Stroke Spacing", "S", "Distance between brush stroke clusters along each guide.", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Stroke Length", "L", "Nominal bristle stroke length.", GH_ParamAccess.item, 5.0);
            p.AddIntegerParameter("Bristles", "B", "Number of bristle strokes across each guide sample.", GH_ParamAccess.item, 5);
            p.AddNumberParameter("Brush Width", "W", "Total width of the bristle bundle across the guide.", GH_ParamAccess.item, 4.0);
            p.AddNumberParameter("Angle Jitter", "AJ", "Random angular variation in degrees.", GH_ParamAccess.item, 18.0);
            p.AddNumberParameter("Length Jitter", "LJ", "Random length variation as a fraction of Stroke Length.", GH_ParamAccess.item, 0.35);
            p.AddNumberParameter("Cut Z", "Z", "Z value assigned to generated brush strokes.", GH_ParamAccess.item, -0.5);
            p.AddIntegerParameter("Seed", "Seed", "Deterministic random seed.", GH_ParamAccess.item, 23);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream. When connected, unwired spacing/size/depth inputs can inherit from tool diameter and current Z.", GH_ParamAccess.item);
            // Index 9 is the Milling Stream; it is the only optional input, while the others carry
            // registered defaults.
            p[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Brush Strokes", "S", "Generated short bristle-like milling strokes.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between generated strokes.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable brush stroke generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var guides = new List<Curve>();
            double spacing = 3.0;
            double length = 5.0;
            int bristles = 5;
            double width = 4.0;
            double angleJitter = 18.0;
            double lengthJitter = 0.35;
            double cutZ = -0.5;
            int seed = 23;
            GH_GCodeSettings streamGoo = null;

            // Without a guide list the solve stops; the other inputs keep the local defaults below
            // if their fetch fails.
            if (!DA.GetDataList(0, guides)) return;
            DA.GetData(1, ref spacing);
            DA.GetData(2, ref length);
            DA.GetData(3, ref bristles);
            DA.GetData(4, ref width);
            DA.GetData(5, ref angleJitter);
            DA.GetData(6, ref lengthJitter);
            DA.GetData(7, ref cutZ);
            DA.GetData(8, ref seed);
            DA.GetData(9, ref streamGoo);
            // If no stream is wired or its value is not a MillingGCodeSettings, stream stays null
            // and nothing is inherited.
            var stream = streamGoo?.Value as MillingGCodeSettings;

            var toolDiameter = stream?.Tool?.Diameter;
            double diameter = toolDiameter.GetValueOrDefault();
            // Inheritance needs a positive tool diameter, and it replaces only inputs with no
            // wired source. For example, a 6 unit tool gives spacing 5.4, length 12 and width 9.
            if (diameter > 0.0)
            {
                if (Params.Input[1].SourceCount == 0) spacing = diameter * 0.9;
                if (Params.Input[2].SourceCount == 0) length = diameter * 2.0;
                if (Params.Input[4].SourceCount == 0) width = diameter * 1.5;
            }
            // Cut Z is taken from the stream only when the Z input is unwired and the stream's Z
            // is not essentially zero, so a stream sitting at Z 0 leaves the -0.5 default in
            // place.
            if (Params.Input[7].SourceCount == 0 && stream != null && Math.Abs(stream.CurrentPosition.Z) > 1e-9)
            {
                cutZ = stream.CurrentPosition.Z;
            }

            // With no active document the tolerance falls back to 0.01. Spacing and length are
            // held at least at that tolerance, so the step division below stays finite and no
            // zero-length line is built.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            spacing = Math.Max(tol, spacing);
            length = Math.Max(tol, length);
            bristles = Math.Max(1, bristles);
            width = Math.Max(0.0, width);
            angleJitter = Math.Max(0.0, angleJitter);
            lengthJitter = Math.Max(0.0, lengthJitter);

            // A single generator is shared by all guides. Each bristle draws three numbers in a
            // fixed order (lateral, angle, length), so adding a guide or a bristle shifts the
            // jitter of every later stroke.
            var rng = new Random(seed);
            var strokes = new List<Curve>();
            int usedGuideCount = 0;
            int skippedGuideCount = 0;
            int clusterCount = 0;

            foreach (var guide in guides)
            {
                // Null, invalid or tolerance-short guides are counted as skipped and produce no
                // clusters.
                if (guide == null || !guide.IsValid || guide.GetLength() <= tol)
                {
                    skippedGuideCount++;
                    continue;
                }
                usedGuideCount++;

                double guideLength = guide.GetLength();
                // The loop below runs i = 0..steps inclusive. A guide of length 10 with spacing 3
                // gives steps 3 and samples at 0, 3, 6 and 9. A guide of length 2 with spacing 3
                // is forced to steps 1 and samples at 0 and min(2, 3) = 2, which are both ends.
                int steps = Math.Max(1, (int)Math.Floor(guideLength / spacing));
                for (int i = 0; i <= steps; i++)
                {
                    // Min keeps the sample on the curve when i * spacing would pass its end.
                    double targetLength = Math.Min(guideLength, i * spacing);
                    // A sample whose arc length cannot be mapped to a parameter is skipped and is
                    // not counted as a cluster.
                    if (!guide.LengthParameter(targetLength, out double parameter)) continue;
                    var center = guide.PointAt(parameter);
                    var tangent = guide.TangentAt(parameter);
                    // The tangent is flattened to XY so strokes lie in the cut plane. A vertical
                    // tangent cannot be unitized and falls back to world X.
                    tangent.Z = 0.0;
                    if (!tangent.Unitize()) tangent = Vector3d.XAxis;
                    // Z × tangent is the tangent turned 90° counter-clockwise in plan, which gives
                    // the sideways direction the bristles spread along.
                    var normal = Vector3d.CrossProduct(Vector3d.ZAxis, tangent);
                    if (!normal.Unitize()) normal = Vector3d.YAxis;

                    clusterCount++;
                    for (int bristle = 0; bristle < bristles; bristle++)
                    {
                        // This spreads the bristles evenly from -0.5 to +0.5 of the width. For 5
                        // bristles the factors are -0.5, -0.25, 0, 0.25 and 0.5, and with width 4
                        // the offsets run from -2 to 2. A single bristle sits on the guide.
                        double lateralFactor = bristles == 1 ? 0.0 : (-0.5 + bristle / (double)(bristles - 1));
                        // The random sideways offset is up to ±8% of the width, so width 4 gives
                        // up to ±0.32.
                        double lateralJitter = ((rng.NextDouble() * 2.0) - 1.0) * width * 0.08;
                        var strokeCenter = center + normal * (lateralFactor * width + lateralJitter);
                        strokeCenter.Z = cutZ;

                        var strokeDirection = tangent;
                        // The stroke gets a uniform random angle in ±angleJitter degrees, turned
                        // about world Z.
                        double angle = ((rng.NextDouble() * 2.0) - 1.0) * angleJitter;
                        strokeDirection.Rotate(Rhino.RhinoMath.ToRadians(angle), Vector3d.ZAxis);

                        // The length factor lies in [1 - LJ, 1 + LJ), so length 5 with LJ 0.35
                        // gives 3.25 to 6.75. With LJ above 1 the product can drop to zero or
                        // below, and the next line lifts it back to the tolerance.
                        double strokeLength = length * (1.0 + (((rng.NextDouble() * 2.0) - 1.0) * lengthJitter));
                        strokeLength = Math.Max(tol, strokeLength);
                        // The stroke is centred on strokeCenter, half its length each way along
                        // its rotated direction.
                        var start = strokeCenter - strokeDirection * (strokeLength * 0.5);
                        var end = strokeCenter + strokeDirection * (strokeLength * 0.5);
                        start.Z = cutZ;
                        end.Z = cutZ;

                        var line = new LineCurve(start, end);
                        // The mark index is the position in generation order. OrderNearest later
                        // changes the output order but keeps this stored index.
                        SetMarkMetadata(line, "BrushStroke", strokes.Count, bristle, cutZ);
                        strokes.Add(line);
                    }
                }
            }

            // The output strokes are reordered duplicates, some of them reversed. The links are
            // straight segments from one stroke's end to the next stroke's start.
            var toolpaths = OrderNearest(strokes, out var links);
            DA.SetDataList(0, toolpaths);
            DA.SetDataList(1, links);
            DA.SetData(2, $"Input Guides: {guides.Count}\n" +
                          $"Valid Guides: {usedGuideCount}\n" +
                          $"Skipped Guides: {skippedGuideCount}\n" +
                          $"Stroke Clusters: {clusterCount}\n" +
                          $"Output Strokes: {toolpaths.Count}\n" +
                          $"Stroke Spacing: {spacing:0.###}\n" +
                          $"Stroke Length: {length:0.###}\n" +
                          $"Bristles: {bristles}\n" +
                          $"Brush Width: {width:0.###}\n" +
                          $"Stream Tool Diameter: {(diameter > 0.0 ? diameter.ToString("0.###") : "None")}\n" +
                          $"Cut Z: {cutZ:0.###}");

            // Every guide was skipped or no sample could be placed, so the output lists are empty.
            if (toolpaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Brush Stroke Milling generated no strokes. Check guide curves, spacing, and stroke length.");
            }
        }

        /// <summary>
        /// Greedy nearest-neighbour ordering, with O(n²) distance checks. The walk starts at the
        /// first curve's start point, so that curve is picked first at distance 0 and unreversed.
        /// On each pass both ends of every remaining curve are tested. Strict &lt; keeps the
        /// earliest curve on ties and prefers its start over its end. Empty input returns two empty
        /// lists.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, out List<Curve> links)
        {
            links = new List<Curve>();
            var remaining = new List<Curve>();
            foreach (var c in source)
            {
                // Curves are duplicated so that reversing them later leaves the caller's curves
                // untouched. Null or invalid curves are dropped.
                if (c != null && c.IsValid) remaining.Add(c.DuplicateCurve());
            }

            var ordered = new List<Curve>();
            var current = remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin;
            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool bestReverse = false;
                double bestDist = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double startDist = remaining[i].PointAtStart.DistanceTo(current);
                    double endDist = remaining[i].PointAtEnd.DistanceTo(current);
                    if (startDist < bestDist)
                    {
                        bestDist = startDist;
                        bestIndex = i;
                        bestReverse = false;
                    }
                    if (endDist < bestDist)
                    {
                        bestDist = endDist;
                        bestIndex = i;
                        bestReverse = true;
                    }
                }

                var c = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                // Reversing turns the nearest end into the start, so cutting proceeds from there
                // and the walk continues from the far end.
                if (bestReverse) c.Reverse();
                // Gaps up to 1e-9 get no link, so a chain of touching strokes produces no
                // zero-length rapids.
                if (current.DistanceTo(c.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(current, c.PointAtStart));
                }
                ordered.Add(c);
                current = c.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Each key is set in its own try, so one failing write does not stop the rest; failures
        /// are ignored and the curve is still emitted.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, int bristle, double cutZ)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("BristleIndex", bristle); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
        }

        public override Guid ComponentGuid => new Guid("4FE7E835-2B95-452B-95CB-8334066B0D51");
        protected override Bitmap Icon => Helpers.IconLoader.Load("BrushStrokeMilling.png");
    }
}
