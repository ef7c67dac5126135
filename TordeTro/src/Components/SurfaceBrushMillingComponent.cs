/*
 * Scatters short straight strokes over each Brep face to imitate brush marks for milling. Each
 * face is sampled on a rows-by-columns grid in its UV domain. Each sample inside the trimmed face
 * yields a cluster of bristle lines laid along the local U direction, spread along V and moved
 * along the normal. One seeded Random drives the bristle spacing and angle jitter, so the same
 * inputs and seed give the same strokes. The strokes are then chained in a greedy nearest-next
 * order with link lines between them, and a text summary reports the counts and sizes used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class SurfaceBrushMillingComponent : GH_Component
    {
        public SurfaceBrushMillingComponent() : base(
            "Surface Brush Milling",
            "MillSrfBrush",
            "Generates bristle-like milling strokes directly over Brep faces with normal offset, using UV brush rows.",
            "TordeTro",
            "Milling")
        {
        }

        public override Guid ComponentGuid => new Guid("7F690C9E-F1B0-4E39-9DB5-EB8A67A92C57");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap? Icon => IconLoader.Load("PaintRoller.png");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Surface", "Srf", "Brep surface to receive brush-like milling marks.", GH_ParamAccess.item);
            p.AddIntegerParameter("Rows", "R", "Brush stroke rows per face.", GH_ParamAccess.item, 16);
            p.AddIntegerParameter("Columns", "C", "Brush stroke clusters along each row.", GH_ParamAccess.item, 28);
            p.AddIntegerParameter("Bristles", "B", "Number of bristle strokes across each cluster.", GH_ParamAccess.item, 5);
            p.AddNumberParameter("Stroke Length", "L", "Approximate stroke length in model units.", GH_ParamAccess.item, 4.0);
            p.AddNumberParameter("Brush Width", "W", "Approximate brush width in model units.", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Angle Jitter", "AJ", "Random angular variation in degrees.", GH_ParamAccess.item, 18.0);
            p.AddNumberParameter("Normal Offset", "Off", "Offset from the surface along normal.", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Seed", "Seed", "Deterministic random seed.", GH_ParamAccess.item, 41);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream",
                "Optional milling stream. When connected, unwired stroke size inputs can inherit from tool diameter.", GH_ParamAccess.item);
            p[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Surface Strokes", "S", "Surface-projected bristle milling strokes.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between generated strokes.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable surface brush summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep? brep = null;
            var rows = 16;
            var columns = 28;
            var bristles = 5;
            var length = 4.0;
            var width = 3.0;
            var jitter = 18.0;
            var normalOffset = 0.0;
            var seed = 41;
            GH_GCodeSettings? stream = null;

            // Only the surface is required. The other inputs keep their defaults when no value
            // arrives.
            if (!DA.GetData(0, ref brep)) return;
            DA.GetData(1, ref rows);
            DA.GetData(2, ref columns);
            DA.GetData(3, ref bristles);
            DA.GetData(4, ref length);
            DA.GetData(5, ref width);
            DA.GetData(6, ref jitter);
            DA.GetData(7, ref normalOffset);
            DA.GetData(8, ref seed);
            DA.GetData(9, ref stream);

            var distanceTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            if (brep is null || !brep.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Surface must be a valid Brep.");
                return;
            }

            // When the stream carries a tool with a positive diameter and Stroke Length or Brush
            // Width has no wire, that size comes from the tool. A diameter of 6 gives length 12
            // and width 9. A null diameter compares false, so without a stream the typed values
            // stand.
            var settings = (stream?.Value as MillingGCodeSettings);
            var tool = settings?.Tool;
            var toolDiameter = tool?.Diameter;
            if (toolDiameter > 0 && Params.Input[4].SourceCount == 0)
            {
                length = toolDiameter.Value * 2.0;
            }

            if (toolDiameter > 0 && Params.Input[5].SourceCount == 0)
            {
                width = toolDiameter.Value * 1.5;
            }

            // The clamps make every loop run at least once and keep strokes from having zero
            // length. Length is at least the model tolerance, and width and jitter cannot go below
            // zero. normalOffset stays signed, so a negative value places strokes on the opposite
            // side of the surface.
            rows = Math.Max(1, rows);
            columns = Math.Max(1, columns);
            bristles = Math.Max(1, bristles);
            length = Math.Max(distanceTolerance, length);
            width = Math.Max(0.0, width);
            jitter = Math.Max(0.0, jitter);

            // One generator serves the whole solve, with two draws per bristle in a fixed loop
            // order. Changing rows, columns, bristles or the face count therefore shifts every
            // later random value.
            var rng = new Random(seed);
            var strokes = new List<Curve>();
            var skippedSamples = 0;
            var emittedClusters = 0;

            foreach (var face in brep.Faces)
            {
                var u = face.Domain(0);
                var v = face.Domain(1);

                for (var row = 0; row < rows; row++)
                {
                    // Samples sit at cell centres. With 16 rows, row 0 maps to t = 0.03125 and row
                    // 15 to 0.96875, so no cluster is centred on a domain edge.
                    var t = (row + 0.5) / rows;
                    var vv = v.ParameterAt(t);

                    for (var col = 0; col < columns; col++)
                    {
                        var s = (col + 0.5) / columns;
                        var uu = u.ParameterAt(s);
                        // Grid points that fall in trimmed-away parts of the face are counted as
                        // skipped and produce no strokes.
                        if (face.IsPointOnFace(uu, vv) == PointFaceRelation.Exterior)
                        {
                            skippedSamples++;
                            continue;
                        }

                        emittedClusters++;
                        // Central differences over 0.2% of each domain length give the surface
                        // tangents in U and V. Clamping keeps the samples inside the domain, which
                        // makes the difference one-sided at an edge.
                        var du = face.PointAt(ClampToDomain(uu + u.Length * 0.002, u), vv)
                                 - face.PointAt(ClampToDomain(uu - u.Length * 0.002, u), vv);
                        var dv = face.PointAt(uu, ClampToDomain(vv + v.Length * 0.002, v))
                                 - face.PointAt(uu, ClampToDomain(vv - v.Length * 0.002, v));
                        // Degenerate tangents, where both samples give the same point, fall back
                        // to world axes so the stroke still has a direction.
                        if (!du.Unitize()) du = Vector3d.XAxis;
                        if (!dv.Unitize()) dv = Vector3d.YAxis;

                        var n = face.NormalAt(uu, vv);
                        if (!n.Unitize()) n = Vector3d.ZAxis;

                        for (var j = 0; j < bristles; j++)
                        {
                            // Bristles spread evenly across the brush width along V. With 5
                            // bristles the ratios are -0.5, -0.25, 0, 0.25 and 0.5, so a width of
                            // 3 gives offsets from -1.5 to 1.5 in steps of 0.75. A single bristle
                            // sits on the centre.
                            var bristleRatio = bristles == 1
                                ? 0.0
                                : (-0.5 + (j / (double)(bristles - 1)));
                            // Each bristle is also nudged across the row by up to 8% of the width
                            // either way, which is up to 0.24 for a width of 3.
                            var normalJitter = (rng.NextDouble() * 2.0 - 1.0) * width * 0.08;
                            var bristleOffset = dv * (bristleRatio * width + normalJitter);
                            var center = face.PointAt(uu, vv) + bristleOffset + n * normalOffset;
                            // The stroke direction starts along U and turns about the surface
                            // normal by a uniform angle in [-jitter, jitter] degrees.
                            var angleDeg = (rng.NextDouble() * 2.0 - 1.0) * jitter;
                            var dir = du;
                            dir.Rotate(RhinoMath.ToRadians(angleDeg), n);
                            if (!dir.Unitize()) dir = du;

                            // The endpoints sit half the length on each side of the centre. The
                            // line is straight along the tangent and does not follow a curved
                            // face.
                            var a = center - dir * (length * 0.5);
                            var b = center + dir * (length * 0.5);
                            var line = new LineCurve(a, b);
                            // MarkIndex is taken before the stroke is added, so it records the
                            // stroke's position in generation order, not its place after
                            // reordering.
                            SetMarkMetadata(line, "SurfaceBrush", strokes.Count, j, normalOffset);
                            strokes.Add(line);
                        }
                    }
                }
            }

            // Strokes are reordered and reversed where needed to shorten travel, and the links are
            // straight lines across the gaps between consecutive strokes.
            var ordered = OrderNearest(strokes, out var links);
            DA.SetDataList(0, ordered);
            DA.SetDataList(1, links);
            DA.SetData(2, $"Faces: {brep.Faces.Count}\n" +
                          $"Rows / Face: {rows}\n" +
                          $"Columns / Face: {columns}\n" +
                          $"Bristles / Cluster: {bristles}\n" +
                          $"Clusters: {emittedClusters}\n" +
                          $"Skipped Samples: {skippedSamples}\n" +
                          $"Output Strokes: {ordered.Count}\n" +
                          $"Stroke Length: {length:0.###}\n" +
                          $"Brush Width: {width:0.###}\n" +
                          $"Stream Tool Diameter: {(toolDiameter > 0 ? toolDiameter.Value.ToString("0.###") : "None")}\n" +
                          $"Normal Offset: {normalOffset:0.###}");

            if (ordered.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Surface Brush Milling generated no strokes. Check the Brep and sampling settings.");
            }
        }

        /// <summary>
        /// Clamps a parameter into the interval so the finite-difference samples never leave the
        /// face domain.
        /// </summary>
        private static double ClampToDomain(double value, Interval domain) =>
            Math.Max(domain.Min, Math.Min(domain.Max, value));

        /// <summary>
        /// Builds a greedy nearest-neighbour order. Starting from the first curve's start, it
        /// repeatedly takes the pending curve whose start or end lies closest to the current end
        /// point, reversing it when its end is closer. The search cost grows with the square of the
        /// curve count. Null and invalid curves are dropped, and the rest are duplicated, so
        /// reversal never touches the caller's curves.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, out List<Curve> links)
        {
            links = new List<Curve>();
            var pending = new List<Curve>();
            foreach (var item in source)
            {
                if (item is not null && item.IsValid)
                    pending.Add(item.DuplicateCurve());
            }

            var ordered = new List<Curve>();
            var anchor = pending.Count > 0 ? pending[0].PointAtStart : Point3d.Origin;
            while (pending.Count > 0)
            {
                var bestIndex = 0;
                var reverse = false;
                var bestDist = double.PositiveInfinity;
                for (var i = 0; i < pending.Count; i++)
                {
                    var d1 = pending[i].PointAtStart.DistanceTo(anchor);
                    var d2 = pending[i].PointAtEnd.DistanceTo(anchor);
                    // Start is tested before end with strict comparisons. On a tie the start wins,
                    // and so does the earlier curve.
                    if (d1 < bestDist)
                    {
                        bestDist = d1;
                        bestIndex = i;
                        reverse = false;
                    }

                    if (d2 < bestDist)
                    {
                        bestDist = d2;
                        bestIndex = i;
                        reverse = true;
                    }
                }

                var current = pending[bestIndex];
                pending.RemoveAt(bestIndex);
                if (reverse)
                    current.Reverse();

                // The first pick is curve 0 at distance 0, so it gets no link. A later link is
                // skipped only when a curve begins within 1e-9 of where the previous one ended.
                if (anchor.DistanceTo(current.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(anchor, current.PointAtStart));
                }

                ordered.Add(current);
                anchor = current.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Each key is written in its own try block so a failure on one key does not stop the
        /// others, and failures are ignored.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, int bristle, double normalOffset)
        {
            try
            {
                curve.UserDictionary.Set("MillingMarkType", type);
            }
            catch
            {
                // Keep silent: preview metadata is optional.
            }

            try
            {
                curve.UserDictionary.Set("MarkIndex", index);
            }
            catch
            {
            }

            try
            {
                curve.UserDictionary.Set("BristleIndex", bristle);
            }
            catch
            {
            }

            try
            {
                curve.UserDictionary.Set("NormalOffset", normalOffset);
            }
            catch
            {
            }
        }
    }
}
