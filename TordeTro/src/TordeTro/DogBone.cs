/*
 * Grasshopper component that turns one closed polyline into a milling path with a dogbone notch at
 * every vertex. SolveInstance checks the inputs, then for each vertex places an arc start one tool
 * radius back along the incoming edge and an arc end one tool radius along the outgoing edge.
 * Those points are joined by an arc of tool radius bulging away from the vertex average, or by a
 * straight line when no arc can be made. The corner pieces are then linked by connector lines
 * along the shortened edges, and a text summary counts arcs, fallbacks and connectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using Rhino.Geometry;
using Grasshopper.Kernel;

namespace TordeTro
{
    public class DogBone : GH_Component
    {
        public DogBone()
          : base("Dog Bone", "Dog Bone",
              "Prepares a closed curve for milling by cutting out dogbone notches at each corner.",
              "TordeTro", "Tools")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Input Curve", "C", "Input closed polyline for dogbone processing", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "D", "Diameter of the cutting tool", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Output Curve", "OC", "Modified polycurve with dogbone notches inserted", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable dogbone generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            double toolDiameter = 0.0;

            if (!DA.GetData(0, ref inputCurve)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;

            // A non-positive diameter stops the solve with an error and no output.
            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be greater than zero.");
                return;
            }

            double toolRadius = toolDiameter / 2.0;

            // Only polyline input is accepted; any other curve ends the solve with an error.
            if (!inputCurve.TryGetPolyline(out Polyline poly))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input curve must be a polyline.");
                return;
            }

            // Repeating the first vertex closes an open polyline, so its first and last vertices
            // also become corners.
            if (!poly.IsClosed)
                poly.Add(poly[0]); // Close it if needed

            // n distinct vertices give n corner pieces and n connectors.
            int n = poly.Count - 1;
            List<Curve> segments = new List<Curve>();
            List<LineCurve> connectors = new List<LineCurve>();
            int fallbackCount = 0;

            // Precompute start and end points for each corner arc
            List<Point3d> arcStarts = new List<Point3d>();
            List<Point3d> arcEnds = new List<Point3d>();

            for (int i = 0; i < n; i++)
            {
                Point3d corner = poly[i];
                // prev and next wrap with modulo, so vertex 0 uses the last distinct vertex as
                // prev.
                Point3d prev = poly[(i - 1 + n) % n];
                Point3d next = poly[(i + 1) % n];

                Vector3d dirIn = corner - prev;
                dirIn.Unitize();
                Vector3d dirOut = next - corner;
                dirOut.Unitize();

                // With tool radius 1 on the square (0,0), (10,0), (10,10), (0,10), the corner
                // (10,0) gives arcStart (9,0) and arcEnd (10,1).
                Point3d arcStart = corner - dirIn * toolRadius;
                Point3d arcEnd = corner + dirOut * toolRadius;

                arcStarts.Add(arcStart);
                arcEnds.Add(arcEnd);

                // radius holds the chord length between arcStart and arcEnd, √2 ≈ 1.414 in the
                // example.
                double radius = arcStart.DistanceTo(arcEnd);

                // A circle of tool radius can only pass through both points if the chord is at
                // most one tool diameter; otherwise a straight line is used and counted as a
                // fallback.
                if (radius > 2 * toolRadius)
                {
                    segments.Add(new LineCurve(arcStart, arcEnd));
                    fallbackCount++;
                }
                else
                {
                    Point3d mid = (arcStart + arcEnd) / 2.0;
                    // dist is how far either centre of a tool-radius circle through both ends lies
                    // from the chord midpoint: √(1 − 0.707²) ≈ 0.707 in the example, giving
                    // centres (9,1) and (10,0).
                    double dist = Math.Sqrt((toolRadius * toolRadius) - ((radius / 2.0) * (radius / 2.0)));
                    Vector3d chordDir = arcEnd - arcStart;
                    chordDir.Unitize();
                    Vector3d perp = chordDir;
                    perp.Rotate(Math.PI / 2.0, Vector3d.ZAxis);
                    // Average of the n distinct vertices, (5,5) for the example square; it is
                    // recomputed for each corner.
                    Point3d curveCenter = Point3d.Origin;
                    for (int j = 0; j < n; j++)
                    {
                        curveCenter += poly[j];
                    }
                    curveCenter.X /= n;
                    curveCenter.Y /= n;
                    curveCenter.Z /= n;
                    Point3d insideCenter = mid + perp * dist;
                    Point3d outsideCenter = mid - perp * dist;
                    double insideDist = insideCenter.DistanceTo(curveCenter);
                    double outsideDist = outsideCenter.DistanceTo(curveCenter);

                    // mid2 is the arc's middle point: one tool radius beyond the candidate centre
                    // farther from the vertex average, so the notch bulges outward past the
                    // corner.
                    Point3d notchCenter = insideDist > outsideDist ? insideCenter : outsideCenter;
                    Vector3d outward = notchCenter - mid;
                    outward.Unitize();
                    // In the example the farther centre is the corner (10,0) itself, outward is
                    // about (0.707,−0.707) and mid2 ≈ (10.707,−0.707), so the arc follows a
                    // tool-radius circle around the corner.
                    Point3d mid2 = notchCenter + outward * toolRadius;

                    // An Arc built from three collinear points is invalid rather than throwing, so
                    // validity is checked to reach this catch in that case.
                    try
                    {
                        Arc arc = new Arc(arcStart, mid2, arcEnd);
                        if (!arc.IsValid) throw new InvalidOperationException();
                        segments.Add(new ArcCurve(arc));
                    }
                    catch
                    {
                        segments.Add(new LineCurve(arcStart, arcEnd));
                        fallbackCount++;
                    }
                }
            }

            PolyCurve internalPolyCurve = new PolyCurve();

            // Each corner piece is followed by a line to the next corner's start, so the path
            // alternates corner piece and shortened edge.
            for (int i = 0; i < n; i++)
            {
                internalPolyCurve.Append(segments[i]);

                int ni = (i + 1) % n;
                // Add connector line from this arc's end to next arc's start
                LineCurve connector = new LineCurve(arcEnds[i], arcStarts[ni]);
                connectors.Add(connector);
                internalPolyCurve.Append(connector);
            }

            // Ensure closure
            internalPolyCurve.MakeClosed(Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            DA.SetData(0, internalPolyCurve);
            // The arc count is the number of corner pieces minus fallbacks; the connector count
            // always equals the corner count.
            DA.SetData(1, BuildSummary(n, segments.Count - fallbackCount, fallbackCount, connectors.Count, toolDiameter));
        }

        /// <summary>
        /// Builds a newline-separated report, showing the diameter with up to three decimals.
        /// </summary>
        private static string BuildSummary(int cornerCount, int arcCount, int lineFallbackCount, int connectorCount, double toolDiameter)
        {
            return $"Corners: {cornerCount}\n" +
                   $"Dogbone Arcs: {arcCount}\n" +
                   $"Line Fallbacks: {lineFallbackCount}\n" +
                   $"Connectors: {connectorCount}\n" +
                   $"Tool Diameter: {toolDiameter:0.###}";
        }

        /// <summary>
        /// Loaded from an embedded resource by its full manifest name; returns null, so no icon,
        /// when it is missing.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.BonesClean.png";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null) return new Bitmap(stream);
                }
                return null;
            }
        }

        /// <summary>
        /// Grasshopper identifies this component in saved files by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("a69bceb8-991f-4d21-91d2-cf4b22dd6a71"); }
        }
    }
}
