/*
 * Turns a text string into milling toolpaths, G-code and a 3D brep inside a Grasshopper component.
 * SolveInstance reads the inputs and outlines each non-whitespace character in a row along world
 * X. It moves the row onto a rotated plane at the anchor point and groups nearby outline fragments
 * into letters. It then sorts each group into outer plates and holes and runs both through
 * Clipper2 to get inward offset rings. Those flat rings, at Z 0, are copied down to every depth
 * step for the curve outputs and passed unchanged to the G-code and extrusion helpers, which apply
 * the depth themselves.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Clipper2Lib;
using Grasshopper.Kernel;
using GH_IO.Serialization;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component listed under TordeTro &gt; Milling; all geometry work runs in
    /// SolveInstance, which calls the private helpers below.
    /// </summary>
    public class EngravingToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary; // Show as secondary button

        /// <summary>
        /// Initializes a new instance of EngravingToolpath.
        /// </summary>
        public EngravingToolpath()
            : base("EngravingToolpath", "EngraveTP",
                   "Converts text into engraving toolpaths using Clipper2 clearing logic, processing each character serially",
                   "TordeTro", "Milling")
        { }

        /// <summary>
        /// The registration order sets the indices 0–13 that SolveInstance passes to DA.GetData, so
        /// inserting or reordering a parameter shifts every index used there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Text", "T", "Text to engrave", GH_ParamAccess.item, "Sample Text");
            pManager.AddTextParameter("Font", "F", "Font type for engraving (case-sensitive)", GH_ParamAccess.item, "Arial");
            pManager.AddNumberParameter("Font Size", "FS", "Size of the text", GH_ParamAccess.item, 10.0);
            // The integer is handed unchanged to Curve.CreateTextOutlines as its style argument.
            pManager.AddIntegerParameter("Font Style", "ST", "Font style (0=Regular, 1=Bold, 2=Italic)", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Small Caps Scale", "SCS", "Small caps scale factor as percentage", GH_ParamAccess.item, 100.0);
            pManager.AddNumberParameter("Engraving Depth", "ED", "Total engraving depth (positive value)", GH_ParamAccess.item, 5.0);
            // Has no default, so SolveInstance stops with an error when nothing is connected.
            pManager.AddSurfaceParameter("Target Surface", "S", "Surface or object to engrave on", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Text Alignment", "A", "Alignment (0=Left, 1=Center, 2=Right)", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Rotation Angle", "R", "Rotation angle in degrees", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height for rapid moves", GH_ParamAccess.item, 5.0);
            pManager.AddPointParameter("Offset", "O", "Offset position (serves as the anchor for alignment)", GH_ParamAccess.item, Point3d.Origin);
            pManager.AddNumberParameter("Tool Radius", "TR", "Tool radius (positive value)", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Step Down", "SD", "Vertical step per pass", GH_ParamAccess.item, 2.0);
            // Multiplied by the tool diameter to give the spacing between successive inward rings.
            pManager.AddNumberParameter("Stepover", "SP", "Stepover as fraction of tool diameter (0.1–1.0)", GH_ParamAccess.item, 0.8);
        }

        /// <summary>
        /// Indices 0–3 are filled at the end of SolveInstance; outputs 0 and 3 receive the same
        /// toolpath list.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Engraving Toolpaths", "ETP", "Toolpath curves for multi-depth passes", GH_ParamAccess.list);
            pManager.AddBrepParameter("3D Engraved Text", "3DET", "3D geometry of the engraved text", GH_ParamAccess.item);
            pManager.AddTextParameter("GCode", "GC", "Generated multi-pass G-code", GH_ParamAccess.item);
            pManager.AddCurveParameter("Visualization", "V", "Visualization curves", GH_ParamAccess.list);
        }

        /// <summary>
        /// A missing text, font size or surface ends the solve with an error before any geometry is
        /// built; every other input falls back to the same default it was registered with.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Retrieve Inputs ---
            string textToEngrave = string.Empty;
            string fontName = "Arial";
            double fontSize = 10.0;
            double engravingDepth = 5.0;
            Surface targetSurface = null;
            int alignment = 1; // 0=Left, 1=Center, 2=Right
            double rotationAngle = 0.0;
            double safeHeight = 5.0;
            Point3d offset = Point3d.Origin;
            double toolRadius = 0.5;
            double stepDown = 2.0;
            double stepover = 0.8;
            // Not exposed as an input; always passed as true to CreateTextOutlines.
            bool smoothSplines = true;
            int fontStyle = 0; // 0=Regular, 1=Bold, 2=Italic
            double smallCapsScale = 100.0;
            // Needs an open Rhino document; this one tolerance drives outline creation, joining
            // and the containment tests.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // Whitespace-only text is rejected here; text whose characters produce no outlines is
            // caught later.
            if (!DA.GetData(0, ref textToEngrave) || string.IsNullOrWhiteSpace(textToEngrave))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Text input is missing or invalid.");
                return;
            }

            if (!DA.GetData(1, ref fontName))
                fontName = "Arial";
            if (!DA.GetData(2, ref fontSize) || fontSize <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Font Size must be > 0.");
                return;
            }
            if (!DA.GetData(5, ref engravingDepth))
                engravingDepth = 5.0;
            if (!DA.GetData(3, ref fontStyle))
                fontStyle = 0;
            if (!DA.GetData(4, ref smallCapsScale))
                smallCapsScale = 100.0;
            if (!DA.GetData(6, ref targetSurface) || targetSurface == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Target Surface is missing.");
                return;
            }
            // An alignment outside 0–2 falls back to centered without a message.
            if (!DA.GetData(7, ref alignment) || (alignment < 0 || alignment > 2))
                alignment = 1;
            if (!DA.GetData(8, ref rotationAngle))
                rotationAngle = 0.0;
            if (!DA.GetData(9, ref safeHeight))
                safeHeight = 5.0;
            if (!DA.GetData(10, ref offset))
                offset = Point3d.Origin;
            if (!DA.GetData(11, ref toolRadius))
                toolRadius = 0.5;
            if (!DA.GetData(12, ref stepDown))
                stepDown = 2.0;
            if (!DA.GetData(13, ref stepover))
                stepover = 0.8;

            // --- Build Text Plane ---
            Plane textPlane = Plane.WorldXY;
            textPlane.Origin = offset;
            // Plane.Rotate turns about the plane's own origin, so the text rotates around the
            // offset point, which is also the alignment anchor.
            textPlane.Rotate(rotationAngle * Math.PI / 180.0, textPlane.ZAxis);

            // --- Process Each Character Serially ---
            // This loop collects the outlines of each character (ignoring whitespace); fragments
            // (for example, the dot of an "i") are regrouped into full characters below. Each
            // character is outlined on world XY where the previous one ends, so totalWidth is
            // their extent along X.
            double totalWidth = 0.0;
            List<Curve> allCharacterOutlines = new List<Curve>();
            string textInput = textToEngrave;

            foreach (char c in textInput)
            {
                // Whitespace is skipped entirely and advances nothing, so it adds no gap between
                // words.
                if (char.IsWhiteSpace(c))
                    continue;
                string charStr = c.ToString();
                Plane charPlane = Plane.WorldXY;
                // Each character starts where the previous outlines ended, so glyphs are set edge
                // to edge; if the first glyph reaches X = 6.2, the next starts at 6.2.
                charPlane.Origin = new Point3d(totalWidth, 0, 0);
                Curve[] rawOutlines = Curve.CreateTextOutlines(charStr, fontName, fontSize, fontStyle, smoothSplines, charPlane, smallCapsScale, tolerance);
                // Characters the font cannot outline are skipped and add no width.
                if (rawOutlines == null || rawOutlines.Length == 0)
                    continue;
                foreach (Curve raw in rawOutlines)
                    totalWidth = Math.Max(totalWidth, raw.GetBoundingBox(true).Max.X);
                // Joining happens per character; if it yields nothing the raw pieces are kept.
                Curve[] joinedChar = Curve.JoinCurves(rawOutlines, tolerance);
                if (joinedChar != null && joinedChar.Length > 0)
                    allCharacterOutlines.AddRange(joinedChar);
                else
                    allCharacterOutlines.AddRange(rawOutlines);
            }
            // Alignment 0, 1 or 2 moves the line back by none, half or all of its width before it
            // is placed on the text plane.
            Transform toTextPlane = Transform.PlaneToPlane(Plane.WorldXY, textPlane) * Transform.Translation(-totalWidth * alignment / 2.0, 0, 0);
            // In the product the right-hand translation applies first, so the shift happens in
            // world XY before the plane mapping. For example, width 40 with alignment 1 moves the
            // row by −20 along X, then rotates it about the anchor.
            foreach (Curve outline in allCharacterOutlines)
                outline.Transform(toTextPlane);

            // Checked after the transform loop, which simply does nothing on an empty list.
            if (allCharacterOutlines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No outlines generated for any character.");
                return;
            }

            // Group fragments whose centroids lie close to each other.
            List<List<Curve>> groupedFragments = new List<List<Curve>>();
            foreach (Curve frag in allCharacterOutlines)
            {
                // AreaMassProperties.Compute gives null for curves it cannot measure, such as open
                // ones; the point at half the curve length stands in then.
                Point3d fragCentroid = AreaMassProperties.Compute(frag)?.Centroid ?? frag.PointAtNormalizedLength(0.5);
                bool merged = false;
                foreach (var group in groupedFragments)
                {
                    // Only the group's first member is compared, and its centroid is recomputed
                    // for each comparison. A fragment joins the first group within 0.75 × font
                    // size, for example closer than 7.5 units at size 10, or starts a new group.
                    Point3d groupCentroid = AreaMassProperties.Compute(group[0])?.Centroid ?? group[0].PointAtNormalizedLength(0.5);
                    if (fragCentroid.DistanceTo(groupCentroid) < fontSize * 0.75)
                    {
                        group.Add(frag);
                        merged = true;
                        break;
                    }
                }
                if (!merged)
                {
                    groupedFragments.Add(new List<Curve> { frag });
                }
            }

            // For each group, split it into non-submerged base curves and submerged (hole) curves.
            List<Curve> baseCurves = new List<Curve>();
            // Clipper offsets integer coordinates, so model values are multiplied by 1000 before
            // rounding, keeping a resolution of 1/1000 of a model unit.
            double globalScale = 1000.0;
            // Holds twice the tool radius, the tool diameter: 1.0 for radius 0.5.
            double radiusScaled = 2 * toolRadius;

            foreach (var group in groupedFragments)
            {
                List<Curve> nonSubmerged = new List<Curve>();
                List<Curve> submerged = new List<Curve>();

                foreach (Curve frag in group)
                {
                    // A point on the fragment itself, not its centroid: the centroid of an "o"'s outer
                    // loop lies inside its counter.
                    Point3d fragPoint = frag.PointAtStart;
                    bool isSubmerged = false;
                    foreach (Curve otherFrag in group)
                    {
                        if (object.ReferenceEquals(otherFrag, frag))
                            continue;
                        // A fragment lying inside another fragment of the same group is treated as
                        // a hole, such as the counter of an "o".
                        if (otherFrag.Contains(fragPoint, textPlane, tolerance) == PointContainment.Inside)
                        {
                            isSubmerged = true;
                            break;
                        }
                    }
                    if (isSubmerged)
                        submerged.Add(frag);
                    else
                        nonSubmerged.Add(frag);
                }

                List<Curve> plateCurves = new List<Curve>();
                if (nonSubmerged.Count > 0)
                {
                    Curve[] joinedNonSub = Curve.JoinCurves(nonSubmerged, tolerance);
                    // Every joined curve becomes a plate, so a letter close enough to share the
                    // group of the one before it is offset too.
                    plateCurves.AddRange((joinedNonSub != null && joinedNonSub.Length > 0) ? joinedNonSub : nonSubmerged.ToArray());
                }

                // Join submerged fragments (if any) for hole generation.
                List<Curve> holeCurves = new List<Curve>();
                if (submerged.Count > 0)
                {
                    Curve[] joinedSub = Curve.JoinCurves(submerged, tolerance);
                    if (joinedSub != null && joinedSub.Length > 0)
                        holeCurves.AddRange(joinedSub);
                    else
                        holeCurves.AddRange(submerged);
                }

                // A group holding only holes produces no toolpath.
                if (plateCurves.Count == 0)
                    continue;

                // Convert the plate curves to scaled PathD objects.
                List<PathD> platePaths = plateCurves.Select(p => ConvertCurveToPathD(p, globalScale)).Where(p => p != null).ToList();
                // Convert submerged curves into PathD objects.
                List<PathD> holePaths = new List<PathD>();
                foreach (Curve holeCurve in holeCurves)
                {
                    PathD holePath = ConvertCurveToPathD(holeCurve, globalScale);
                    if (holePath != null)
                        holePaths.Add(holePath);
                }

                // Use Clipper to offset the plate and holes inward by the tool radius.
                Paths64 subject = new Paths64();
                // Plates and holes go into one subject list and are offset together in a single
                // call.
                foreach (PathD p in platePaths)
                    subject.Add(ConvertPathDToPath64(p));
                foreach (PathD h in holePaths)
                {
                    subject.Add(ConvertPathDToPath64(h));
                }
                // Constructor arguments are the miter limit 2.0 and the arc tolerance 0.0; with
                // round joins the arc tolerance governs how rounded corners are approximated.
                ClipperOffset clipperInit = new ClipperOffset(2.0, 0.0);
                clipperInit.AddPaths(subject, JoinType.Round, EndType.Polygon);
                Paths64 innerClean = new Paths64();
                // A negative delta shrinks the outlines. With radius 0.5 it is −(1.0 × 1000 × 0.5)
                // = −500 integer units, which is 0.5 model units, so the tool's edge runs along
                // the letter outline.
                clipperInit.Execute(-radiusScaled * globalScale * 0.5, innerClean);

                // Compute bounding box of the innerClean paths.
                BoundingBox bboxClean = GetBoundingBoxFromPaths(innerClean, globalScale);
                // The larger side of the first ring's box bounds how many further rings can fit.
                double boundingDim = Math.Max(bboxClean.Diagonal.X, bboxClean.Diagonal.Y);
                // Example: a 6 × 4 box with diameter 1.0 and stepover 0.8 gives at most floor(6 /
                // 0.8) = 7 further rings.
                int steps = (int)Math.Floor(boundingDim / (radiusScaled * stepover));
                List<Paths64> hierarchicalOffsets = new List<Paths64>();
                Paths64 currentClean = new Paths64(innerClean);
                // Each ring is offset from the previous one, not from innerClean, so rings are
                // spaced diameter × stepover apart (0.8 in the example). The loop stops early once
                // a shrink leaves no path.
                for (int i = 1; i <= steps; i++)
                {
                    double offsetAmount = -radiusScaled * stepover * globalScale;
                    ClipperOffset clipperIter = new ClipperOffset(2.0, 0.0);
                    clipperIter.AddPaths(currentClean, JoinType.Round, EndType.Polygon);
                    Paths64 offsetted = new Paths64();
                    clipperIter.Execute(offsetAmount, offsetted);
                    if (offsetted.Count == 0)
                        break;
                    currentClean = new Paths64(offsetted);
                    hierarchicalOffsets.Add(offsetted);
                }

                // Convert clean offset paths to curves.
                List<Curve> groupCurves = new List<Curve>();
                // The outermost ring comes first, then ever smaller ones; the G-code follows this
                // order within each pass.
                groupCurves.AddRange(ConvertPathsToCurves(innerClean, globalScale));
                foreach (var lvl in hierarchicalOffsets)
                {
                    groupCurves.AddRange(ConvertPathsToCurves(lvl, globalScale));
                }

                baseCurves.AddRange(groupCurves);
            }

            // Also reached when every group held only holes or every curve conversion failed.
            if (baseCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Clipper offsetting failed for all characters.");
                return;
            }

            // --- Create Multi-Depth Toolpaths (Merged Version) ---
            List<double> depthSteps = new List<double>();
            // Example: depth 5 with step 2 gives passes at 2, 4 and 5; step 2.5 gives 2.5 and 5. A
            // step of zero or less, or one at least the full depth, gives a single full-depth
            // pass.
            if (stepDown <= 0.0 || stepDown >= engravingDepth)
            {
                depthSteps.Add(engravingDepth);
            }
            else
            {
                double currentDepth = stepDown;
                while (currentDepth < engravingDepth)
                {
                    depthSteps.Add(currentDepth);
                    currentDepth += stepDown;
                }
                // Adds the final pass when the accumulated steps stop short of the full depth.
                if (depthSteps.Last() < engravingDepth)
                    depthSteps.Add(engravingDepth);
            }

            // Duplicate baseCurves for each depth level:
            List<Curve> toolpathCurves = new List<Curve>();
            foreach (double depth in depthSteps)
            {
                foreach (Curve baseCurve in baseCurves)
                {
                    // Copies are moved so that baseCurves stay at Z 0 for the G-code and extrusion
                    // below; the list is ordered depth first, then ring.
                    Curve offsetCurve = baseCurve.DuplicateCurve();
                    offsetCurve.Translate(new Vector3d(0, 0, -depth));
                    toolpathCurves.Add(offsetCurve);
                }
            }

            // --- Generate Multi-Depth G-code ---
            string gcode = GenerateGCodeForPasses(baseCurves, depthSteps, safeHeight);

            // --- Create 3D Text Geometry ---
            Brep extrudedText = ExtrudeCurves(baseCurves, -engravingDepth);

            // --- Set Outputs ---
            DA.SetDataList(0, toolpathCurves);
            DA.SetData(1, extrudedText);
            DA.SetData(2, gcode);
            DA.SetDataList(3, toolpathCurves);

            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Engraving toolpaths generated successfully.");
        }

        #region Helper Methods

        /// <summary>
        /// Keeps X and Y scaled by scaleFactor and drops Z. Curves that are not already polylines
        /// are sampled at 1/50 of their length, ends included, and closed by repeating the first
        /// point. If sampling gives null or fewer than two parameters, a warning is added and null
        /// is returned; callers skip nulls.
        /// </summary>
        private PathD ConvertCurveToPathD(Curve curve, double scaleFactor)
        {
            if (!curve.TryGetPolyline(out Polyline polyline))
            {
                double divisionDistance = curve.GetLength() / 50.0;
                double[] divisionParams = curve.DivideByLength(divisionDistance, true);
                if (divisionParams == null || divisionParams.Length < 2)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to convert curve to polyline via sampling.");
                    return null;
                }
                IEnumerable<Point3d> pts = divisionParams.Select(t => curve.PointAt(t));
                polyline = new Polyline(pts);
                if (!polyline.IsClosed && polyline.Count > 0)
                    polyline.Add(polyline[0]);
            }
            return new PathD(polyline.Select(pt => new PointD(pt.X * scaleFactor, pt.Y * scaleFactor)));
        }

        /// <summary>
        /// Convert.ToInt64 rounds to the nearest integer, midpoints to even, and throws
        /// OverflowException outside the long range.
        /// </summary>
        private Path64 ConvertPathDToPath64(PathD pathD)
        {
            List<Point64> pts = new List<Point64>();
            foreach (PointD pd in pathD)
            {
                pts.Add(new Point64(Convert.ToInt64(pd.x), Convert.ToInt64(pd.y)));
            }
            return new Path64(pts);
        }

        /// <summary>
        /// Undoes the scaling, places every point at Z 0, and closes open paths by repeating the
        /// first point. Paths with fewer than two points are discarded.
        /// </summary>
        private List<Curve> ConvertPathsToCurves(Paths64 paths, double scaleFactor)
        {
            List<Curve> curves = new List<Curve>();
            double invScale = 1.0 / scaleFactor;
            foreach (var path in paths)
            {
                Polyline pl = new Polyline(path.Select(p => new Point3d(p.X * invScale, p.Y * invScale, 0)));
                if (pl.Count > 1)
                {
                    if (!pl.IsClosed)
                        pl.Add(pl[0]);
                    curves.Add(pl.ToNurbsCurve());
                }
            }
            return curves;
        }

        /// <summary>
        /// Divides by scaleFactor so the box is in model units; every point lies at Z 0.
        /// </summary>
        private BoundingBox GetBoundingBoxFromPaths(Paths64 paths, double scaleFactor)
        {
            List<Point3d> pts = new List<Point3d>();
            foreach (var path in paths)
            {
                foreach (var p in path)
                {
                    pts.Add(new Point3d(p.X / scaleFactor, p.Y / scaleFactor, 0));
                }
            }
            return new BoundingBox(pts);
        }

        /// <summary>
        /// For each depth, and for each curve in list order, it retracts to safeHeight, makes a
        /// rapid move to the first point, plunges to −depth, feeds through the remaining points and
        /// retracts again. Numbers are written with two decimals in invariant culture, so the
        /// decimal separator is always a point; the header declares millimeters.
        /// </summary>
        private string GenerateGCodeForPasses(List<Curve> baseCurves, List<double> depthSteps, double safeHeight)
        {
            StringBuilder gcodeBuilder = new StringBuilder();
            gcodeBuilder.AppendLine("G21 ; Set units to millimeters");
            gcodeBuilder.AppendLine("G90 ; Absolute positioning");
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            foreach (double depth in depthSteps)
            {
                gcodeBuilder.AppendLine(FormattableString.Invariant($"; Starting pass at depth -{depth:F2}"));
                foreach (Curve curve in baseCurves)
                {
                    if (!curve.TryGetPolyline(out Polyline polyline))
                    {
                        // Fallback samples at model-tolerance spacing; curves that cannot be
                        // divided are skipped without a message.
                        double[] t = curve.DivideByLength(tol, true);
                        if (t == null || t.Length < 2)
                        {
                            continue;
                        }
                        IEnumerable<Point3d> pts = t.Select(u => curve.PointAt(u));
                        polyline = new Polyline(pts);
                    }
                    if (polyline.Count < 1)
                        continue;
                    gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 Z{safeHeight:F2}"));
                    gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 X{polyline[0].X:F2} Y{polyline[0].Y:F2}"));
                    gcodeBuilder.AppendLine(FormattableString.Invariant($"G1 Z-{depth:F2}"));
                    for (int i = 1; i < polyline.Count; i++)
                    {
                        gcodeBuilder.AppendLine(FormattableString.Invariant($"G1 X{polyline[i].X:F2} Y{polyline[i].Y:F2}"));
                    }
                    gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 Z{safeHeight:F2}"));
                }
            }
            gcodeBuilder.AppendLine("M30 ; Program end");
            return gcodeBuilder.ToString();
        }

        /// <summary>
        /// Extrudes each curve along Z by depth into an open surface and joins them at model
        /// tolerance. Only the first joined brep is returned, or null when joining yields nothing.
        /// </summary>
        private Brep ExtrudeCurves(List<Curve> curves, double depth)
        {
            List<Brep> breps = new List<Brep>();
            foreach (Curve curve in curves)
            {
                Surface surface = Surface.CreateExtrusion(curve, Vector3d.ZAxis * depth);
                if (surface != null)
                    breps.Add(surface.ToBrep());
            }
            Brep[] joinedBreps = Brep.JoinBreps(breps, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            return (joinedBreps == null) ? null : joinedBreps.FirstOrDefault();
        }

        #endregion

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7b8e4b98-d28c-4d3e-ab0a-bf131fc1b344");

        /// <summary>
        /// Loads the embedded PNG by its manifest resource name; returns null, showing no icon,
        /// when the resource is absent.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.EngravingB.png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }
    }
}
