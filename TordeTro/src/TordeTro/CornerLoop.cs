/*
 * Grasshopper component that turns each input curve into a closed toolpath with extra loops at
 * corners sharper than an angle threshold. SolveInstance reads the inputs and hands them to
 * CreateCornerLoops. CreateCornerLoops can first offset each curve by half the cutter diameter,
 * then converts it to a polyline and walks its corners. Each sharp corner gets either an extension
 * arc from AppendExtensionArc or, when a loop radius is given, a radius-driven loop from
 * AppendRadiusLoop, which falls back to the extension arc if it cannot be built. Three menu-driven
 * fields (flip, offset side, loop type) persist across solves and are saved with the document
 * through Write and Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel;

namespace TordeTro
{
    /// <summary>
    /// Class to generate corner loops in the input curves with an optional cutter tolerance.
    /// </summary>
    public class CornerLoop : GH_Component
    {
        /// <summary>
        /// Reverses each input copy before offsetting and looping; toggled from the context menu
        /// and persisted by Write and Read.
        /// </summary>
        private bool m_flipInputCurve = false;
        /// <summary>
        /// Chooses the offset sign in GetSignedOffsetDistance; only consulted when the cutting
        /// diameter is above zero.
        /// </summary>
        private OffsetSideMode m_offsetSideMode = OffsetSideMode.Automatic;
        /// <summary>
        /// Selects fillet-arc or full-circle output in AppendRadiusLoop; has no effect unless the
        /// loop radius input is above zero.
        /// </summary>
        private LoopTypeMode m_loopTypeMode = LoopTypeMode.FilletArc;

        public CornerLoop()
          : base(
              "Corner Loop",
              "C.Loop",
              "Generates a corner loop toolpath for sharper corners in CNC milling, hotwire cutting, or water jet cutting.",
              "TordeTro",
              "Tools")
        { }

        /// <summary>
        /// Inputs are read by index 0 to 4 in SolveInstance, so reordering these registrations
        /// changes which value each GetData call receives.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Input Curves", "C",
                "Input curves for the corner loop generation",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Tolerance", "T",
                "Tolerance angle (in degrees) for when to create a loop",
                GH_ParamAccess.item, 30.0);

            pManager.AddNumberParameter("Extension Length", "E",
                "Extension length for polyline segments before generating the loop",
                GH_ParamAccess.item, 1.0);

            pManager.AddNumberParameter("Cutting Diameter", "D",
                "Optional cutter diameter. If > 0, input curves are offset by radius (D/2) before corner loop generation.",
                GH_ParamAccess.item, 0.0);

            pManager.AddNumberParameter("Loop Radius", "R",
                "Optional alternate loop mode radius. If > 0, uses radius-driven tangent loop logic.",
                GH_ParamAccess.item, 0.0);

            // Only diameter and loop radius may be left empty; their zero defaults in
            // SolveInstance then disable the offset and radius modes.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Output Curves", "O",
                "Output curves with corner loops",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// The menu fields are read while this runs, so a menu change only takes effect once
        /// ExpireSolution triggers a new solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> inputCurves = new List<Curve>();
            double tolerance = 30.0;
            double extensionLength = 1.0;

            // Optional cutter diameter (default 0.0 = disabled).
            double cuttingDiameter = 0.0;

            // Optional loop radius (default 0.0 = disabled).
            double loopRadius = 0.0;

            // If curves, tolerance or extension cannot be read, the solve stops with no output;
            // the two optional reads below ignore their result, so an empty input keeps the local
            // zero.
            if (!DA.GetDataList<Curve>(0, inputCurves)) return;
            if (!DA.GetData<double>(1, ref tolerance)) return;
            if (!DA.GetData<double>(2, ref extensionLength)) return;

            DA.GetData<double>(3, ref cuttingDiameter);

            DA.GetData<double>(4, ref loopRadius);

            // The loop type is passed explicitly, while flip and offset side are read from the
            // fields inside the helpers.
            List<Curve> outputCurves = CreateCornerLoops(inputCurves, tolerance, extensionLength, cuttingDiameter, loopRadius, m_loopTypeMode);
            DA.SetDataList(0, outputCurves);
        }

        /// <summary>
        /// Curves are processed independently, giving one output per input in the same order: a
        /// looped PolyCurve when the curve becomes a polyline, otherwise the flipped or offset
        /// curve unchanged.
        /// </summary>
        private List<Curve> CreateCornerLoops(List<Curve> inputCurves, double tolerance, double extensionLength, double cuttingDiameter, double loopRadius, LoopTypeMode loopType)
        {
            List<Curve> outputCurves = new List<Curve>();
            // Without an active Rhino document, the square root of machine epsilon serves as the
            // geometric tolerance.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;
            // Negative diameters and radii are clamped to zero, which disables the matching mode;
            // a diameter of 6 gives an offset of 3.
            double radiusOffset = Math.Max(0.0, cuttingDiameter) * 0.5;
            double userLoopRadius = Math.Max(0.0, loopRadius);

            foreach (var inputCurve in inputCurves)
            {
                // Work on a copy so flipping and offsetting never touch the caller's curve.
                Curve processedInput = inputCurve.DuplicateCurve();
                if (m_flipInputCurve && processedInput != null)
                {
                    // Reversing changes the corner traversal order and, for closed curves, the
                    // orientation GetSignedOffsetDistance uses to pick a side.
                    processedInput.Reverse();
                }

                // Offset pass: if user provides Cutting Diameter, pre-offset geometry first.
                if (radiusOffset > 0.0)
                {
                    // Offsetting needs a plane; a curve with no plane within tolerance falls back
                    // to WorldXY with a warning.
                    if (!processedInput.TryGetPlane(out Plane basePlane, tol))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "Corner Loop: could not determine curve plane, using WorldXY for offset.");
                        basePlane = Plane.WorldXY;
                    }

                    double signedOffsetDistance = GetSignedOffsetDistance(processedInput, basePlane, radiusOffset);
                    // Sharp corner style keeps offset corners as vertices rather than rounding
                    // them, so the polyline conversion below can still find the corners.
                    Curve[] offsets = processedInput.Offset(
                        basePlane,
                        signedOffsetDistance,
                        tol,
                        CurveOffsetCornerStyle.Sharp);

                    // A null or empty offset result leaves the un-offset curve in use and adds a
                    // warning; the curve is still processed.
                    if (offsets != null && offsets.Length > 0)
                    {
                        // Use the longest offset result as the operational input for corner generation.
                        processedInput = offsets
                            .OrderByDescending(c => c.GetLength())
                            .First();
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "Corner Loop: offset failed for one or more curves; using original curve.");
                    }
                }

                // Curves that do not convert to a polyline, such as smooth arcs, skip corner
                // processing entirely.
                if (processedInput.TryGetPolyline(out Polyline polyline))
                {
                    // An open polyline is closed by repeating its first vertex, so a closing edge
                    // is added and every vertex becomes a corner.
                    if (!polyline.IsClosed) polyline.Add(polyline[0]);

                    // count is the number of distinct vertices; the repeated closing vertex is
                    // left out of both the average and the corner loop.
                    int count = polyline.Count - 1;
                    // This is a plain vertex average, not an area centroid; the corner helpers
                    // only use it to tell outward from inward by taking the candidate farther from
                    // it.
                    Point3d centroid = new Point3d();
                    for (int i = 0; i < count; i++)
                    {
                        centroid += polyline[i];
                    }
                    centroid.X /= count;
                    centroid.Y /= count;
                    centroid.Z /= count;

                    PolyCurve loopedCurve = new PolyCurve();

                    // Iteration i emits edge P to Q plus the loop at Q when Q is sharp; the modulo
                    // wraps the last corners, so for a square with vertices 0 to 3, i = 3 uses P =
                    // v3, Q = v0, R = v1.
                    for (int i = 0; i < count; i++)
                    {
                        Point3d P = polyline[i];
                        Point3d Q = polyline[(i + 1) % count];
                        Point3d R = polyline[(i + 2) % count];

                        Vector3d vPQ = Q - P;
                        Vector3d vQR = R - Q;
                        // VectorAngle returns 0 to π, so the turn is 0° for a straight
                        // continuation and 180° for a full reversal; a square corner turns 90°,
                        // which loops under the default tolerance of 30.
                        double turnAngleDeg = Vector3d.VectorAngle(vPQ, vQR) * (180.0 / Math.PI);

                        if (Math.Abs(turnAngleDeg) <= tolerance)
                        {
                            loopedCurve.Append(new LineCurve(P, Q));
                        }
                        else if (!vPQ.Unitize() || !vQR.Unitize())
                        {
                            // Reached when an edge has zero length and cannot be unitized; that
                            // edge is kept plain.
                            loopedCurve.Append(new LineCurve(P, Q));
                        }
                        else
                        {
                            // The condition above has unitized both direction vectors, so the
                            // extension length and loop radius act as true distances in the
                            // helpers.
                            if (loopRadius > 0.0)
                            {
                                bool appended = AppendRadiusLoop(
                                    loopedCurve,
                                    P,
                                    Q,
                                    vPQ,
                                    vQR,
                                    centroid,
                                    extensionLength,
                                    userLoopRadius,
                                    loopType,
                                    tol);

                                // A failure switches only this corner to the extension arc and
                                // adds a warning; later corners still try the radius loop.
                                if (!appended)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        "Corner Loop: radius loop failed at one corner; using extension-arc fallback.");
                                    AppendExtensionArc(loopedCurve, P, Q, vPQ, vQR, centroid, extensionLength);
                                }
                            }
                            else
                            {
                                AppendExtensionArc(loopedCurve, P, Q, vPQ, vQR, centroid, extensionLength);
                            }
                        }
                    }

                    // Closes any small gap between the last and first segments within tolerance;
                    // the curve is added even if some corners fell back.
                    loopedCurve.MakeClosed(tol);
                    outputCurves.Add(loopedCurve);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Corner Loop: input could not be converted to polyline; passing curve through unchanged.");
                    // The curve is passed through with a warning so the output list stays
                    // one-to-one with the input list.
                    outputCurves.Add(processedInput);
                }
            }

            return outputCurves;
        }

        /// <summary>
        /// Extension-arc corner logic used when radius mode is disabled.
        /// </summary>
        private void AppendExtensionArc(
            PolyCurve loopedCurve,
            Point3d P,
            Point3d Q,
            Vector3d vPQ,
            Vector3d vQR,
            Point3d centroid,
            double extensionLength)
        {
            // extPQ continues the incoming edge past Q, while extQR lies on the outgoing edge's
            // line behind Q; with extension 1 at P (0,0), Q (10,0), R (10,10), extPQ = (11,0) and
            // extQR = (10,-1).
            Point3d extPQ = Q + vPQ * extensionLength;
            Point3d extQR = Q - vQR * extensionLength;

            // The arc's middle point sits half an extension sideways from the chord midpoint; in
            // the example the midpoint (10.5,-0.5) gives candidates (10.5,0) and (10.5,-1).
            Point3d midPoint = (extPQ + extQR) / 2.0;
            Vector3d perpVector = vPQ;
            // Sideways is found by turning the incoming direction by plus and minus 90° about the
            // world Z axis.
            perpVector.Rotate(RhinoMath.ToRadians(90), Vector3d.ZAxis);
            perpVector.Unitize();

            Vector3d perpVector2 = vPQ;
            perpVector2.Rotate(RhinoMath.ToRadians(-90), Vector3d.ZAxis);
            perpVector2.Unitize();

            Point3d arcMidPoint = midPoint + perpVector * (extensionLength / 2.0);
            Point3d arcMidPoint2 = midPoint + perpVector2 * (extensionLength / 2.0);

            // The candidate farther from the vertex average makes the loop bulge outward; with the
            // square's average at (5,5), (10.5,-1) at about 8.14 beats (10.5,0) at about 7.43.
            Point3d midPointExternal = arcMidPoint.DistanceTo(centroid) > arcMidPoint2.DistanceTo(centroid) ? arcMidPoint : arcMidPoint2;

            Arc arc = new Arc(extPQ, midPointExternal, extQR);

            // A three-point arc is invalid when its points are collinear or coincide; the loop is
            // then drawn as straight lines through the same extension points, so the path stays
            // continuous.
            if (!arc.IsValid)
            {
                AppendLineIfLong(loopedCurve, P, extPQ);
                loopedCurve.Append(new LineCurve(extPQ, extQR));
                AppendLineIfLong(loopedCurve, extQR, Q);
                return;
            }

            // For the example this gives line (0,0) to (11,0), an arc to (10,-1), then a line back
            // to Q (10,0), where the next iteration continues.
            AppendLineIfLong(loopedCurve, P, extPQ);
            loopedCurve.Append(new ArcCurve(arc));
            AppendLineIfLong(loopedCurve, extQR, Q);
        }

        /// <summary>
        /// Alternate loop logic for when user provides a valid loop radius.
        /// Builds a circle tangent to both incoming and outgoing line rays, then keeps through-corner tangency.
        /// </summary>
        private bool AppendRadiusLoop(
            PolyCurve loopedCurve,
            Point3d P,
            Point3d Q,
            Vector3d vPQ,
            Vector3d vQR,
            Point3d centroid,
            double extensionLength,
            double loopRadius,
            LoopTypeMode loopType,
            double tol)
        {
            // These are the same extension points as in AppendExtensionArc; the tangent circle is
            // fitted to rays that start there.
            Point3d extPQ = Q + vPQ * extensionLength;
            Point3d extQR = Q - vQR * extensionLength;

            // incoming keeps going past the corner along PQ, and outgoing points away from Q along
            // the line of QR, against its direction of travel.
            Vector3d incoming = vPQ;
            Vector3d outgoing = -vQR;

            if (!TryBuildTangentCircleCenter(
                    extPQ,
                    incoming,
                    extQR,
                    outgoing,
                    centroid,
                    loopRadius,
                    tol,
                    out Plane circlePlane,
                    out Point3d center))
            {
                return false;
            }

            // Find tangent points on both incoming and outgoing rays.
            Line incomingRay = new Line(extPQ, extPQ + incoming * 1000.0);
            Line outgoingRay = new Line(extQR, extQR + outgoing * 1000.0);

            // Each tangent point is the foot of the perpendicular from the centre to its ray line,
            // which is where a circle tangent to that line touches it.
            double tIn = incomingRay.ClosestParameter(center);
            double tOut = outgoingRay.ClosestParameter(center);
            if (!RhinoMath.IsValidDouble(tIn) || !RhinoMath.IsValidDouble(tOut))
            {
                return false;
            }

            Point3d tangentIn = incomingRay.PointAt(tIn);
            Point3d tangentOut = outgoingRay.PointAt(tOut);

            // The circle lies in the plane spanned by both rays, so its tangents at tangentIn and
            // tangentOut run along them.
            Circle circle = new Circle(circlePlane, center, loopRadius);
            if (!circle.IsValid)
            {
                return false;
            }

            // The edge now runs from P to the first tangent point; a piece shorter than tolerance
            // is skipped.
            AppendLineIfLong(loopedCurve, P, tangentIn);

            // Fillet mode: edge to tangentIn, the best-matching arc round to tangentOut, then back
            // along the line of QR to Q.
            if (loopType == LoopTypeMode.FilletArc)
            {
                if (!TryCreateTangentMatchedArc(circle, tangentIn, tangentOut, vPQ, vQR, out Arc matchedArc))
                {
                    return false;
                }

                loopedCurve.Append(new ArcCurve(matchedArc));
                AppendLineIfLong(loopedCurve, tangentOut, Q);
                return true;
            }

            // Full Circle mode: include the full closed circle and keep cutter-tangent arc branch.
            NurbsCurve circleCurve = circle.ToNurbsCurve();
            // The full circle is re-seamed at tangentIn so it starts and ends there and splices
            // into the path without a jump.
            if (!circleCurve.ClosestPoint(tangentIn, out double seamT))
            {
                return false;
            }

            Curve seamCircle = circleCurve.DuplicateCurve();
            if (!seamCircle.ChangeClosedCurveSeam(seamT))
            {
                return false;
            }

            loopedCurve.Append(seamCircle);

            // After the full turn the path is back at tangentIn, so the same matched arc as in
            // fillet mode carries it on to tangentOut.
            if (!TryCreateTangentMatchedArc(circle, tangentIn, tangentOut, vPQ, vQR, out Arc matchedFullLoopArc))
            {
                return false;
            }

            loopedCurve.Append(new ArcCurve(matchedFullLoopArc));
            AppendLineIfLong(loopedCurve, tangentOut, Q);
            return true;
        }

        /// <summary>
        /// A line is emitted only when its ends are farther apart than model tolerance, so no
        /// zero-length segment is added when tangent or extension points land on P or Q.
        /// </summary>
        private void AppendLineIfLong(PolyCurve loopedCurve, Point3d a, Point3d b)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;
            if (a.DistanceTo(b) > tol)
            {
                loopedCurve.Append(new LineCurve(a, b));
            }
        }

        /// <summary>
        /// Finds a centre at distance radius from both ray lines: each line is shifted sideways by
        /// plus or minus radius within their shared plane, and the four shifted pairs are
        /// intersected. Returns false for parallel directions, whose cross product cannot be
        /// unitized into a plane normal.
        /// </summary>
        private bool TryBuildTangentCircleCenter(
            Point3d p1,
            Vector3d d1,
            Point3d p2,
            Vector3d d2,
            Point3d centroid,
            double radius,
            double tol,
            out Plane plane,
            out Point3d center)
        {
            plane = Plane.WorldXY;
            center = Point3d.Unset;

            Vector3d normal = Vector3d.CrossProduct(d1, d2);
            if (!normal.Unitize())
            {
                return false;
            }

            plane = new Plane(p1, normal);

            // n1 and n2 are unit perpendiculars to each ray lying inside the plane, so offsetting
            // along them keeps candidates in the circle's plane.
            Vector3d n1 = Vector3d.CrossProduct(plane.Normal, d1);
            Vector3d n2 = Vector3d.CrossProduct(plane.Normal, d2);
            if (!n1.Unitize() || !n2.Unitize())
            {
                return false;
            }

            List<Point3d> candidates = new List<Point3d>();
            // This length only builds the Line objects; the intersection below treats them as
            // unbounded because its finite-segment flag is false.
            double curveLen = 1000.0;

            foreach (double s1 in new[] { -1.0, 1.0 })
            {
                foreach (double s2 in new[] { -1.0, 1.0 })
                {
                    Point3d o1 = p1 + n1 * (s1 * radius);
                    Point3d o2 = p2 + n2 * (s2 * radius);

                    Line offsetLine1 = new Line(o1, o1 + d1 * curveLen);
                    Line offsetLine2 = new Line(o2, o2 + d2 * curveLen);

                    if (!Intersection.LineLine(offsetLine1, offsetLine2, out double a, out double b, tol, false))
                    {
                        continue;
                    }

                    Point3d c1 = offsetLine1.PointAt(a);
                    Point3d c2 = offsetLine2.PointAt(b);
                    // A pair is accepted only if its closest points really meet within ten times
                    // tolerance, and their midpoint is stored.
                    if (c1.DistanceTo(c2) <= tol * 10.0)
                    {
                        candidates.Add((c1 + c2) / 2.0);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            // Pick the candidate that is farther outward from shape center.
            center = candidates
                .OrderByDescending(c => c.DistanceTo(centroid))
                .First();

            return true;
        }

        private bool TryCreateTangentMatchedArc(
            Circle circle,
            Point3d start,
            Point3d end,
            Vector3d desiredStartTangent,
            Vector3d desiredEndTangent,
            out Arc arc)
        {
            // Arc.Unset is left in place whenever false is returned, when a projection fails or
            // neither three-point arc is valid.
            arc = Arc.Unset;

            // tA and tB are circle parameters of the two tangent points; the point at their
            // average lies on one arc between them, and the point half a turn later lies on the
            // other.
            if (!circle.ClosestParameter(start, out double tA))
            {
                return false;
            }

            if (!circle.ClosestParameter(end, out double tB))
            {
                return false;
            }

            // Both directions between the tangent points are tried, each through its own midpoint
            // on the circle, and the one whose end tangents best follow the incoming and outgoing
            // edges wins.
            double tMid = (tA + tB) / 2.0;
            Arc option1 = new Arc(start, circle.PointAt(tMid), end);
            Arc option2 = new Arc(start, circle.PointAt(tMid + Math.PI), end);

            // If just one option is valid it is taken without scoring.
            if (!option1.IsValid && !option2.IsValid)
            {
                return false;
            }

            if (!option1.IsValid)
            {
                arc = option2;
                return true;
            }

            if (!option2.IsValid)
            {
                arc = option1;
                return true;
            }

            double score1 = ArcTangentMismatchScore(option1, desiredStartTangent, desiredEndTangent);
            double score2 = ArcTangentMismatchScore(option2, desiredStartTangent, desiredEndTangent);
            // On equal scores the first option, through the midpoint of tA and tB, is kept.
            arc = score1 <= score2 ? option1 : option2;
            return true;
        }

        /// <summary>
        /// Sums the angles in radians between the arc's end tangents and the desired edge
        /// directions: 0 when the arc leaves along the incoming edge and arrives along the outgoing
        /// one, at most 2π otherwise. A degenerate tangent or direction returns double.MaxValue so
        /// that option loses.
        /// </summary>
        private double ArcTangentMismatchScore(Arc arc, Vector3d desiredStartTangent, Vector3d desiredEndTangent)
        {
            Curve arcCurve = new ArcCurve(arc);
            Vector3d t0 = arcCurve.TangentAt(arcCurve.Domain.T0);
            Vector3d t1 = arcCurve.TangentAt(arcCurve.Domain.T1);

            if (!t0.Unitize() || !t1.Unitize())
                return double.MaxValue;

            Vector3d d0 = desiredStartTangent;
            Vector3d d1 = desiredEndTangent;
            if (!d0.Unitize() || !d1.Unitize())
                return double.MaxValue;

            return Vector3d.VectorAngle(t0, d0) + Vector3d.VectorAngle(t1, d1);
        }

        /// <summary>
        /// Determines offset direction for this component's local offset pass.
        /// For closed curves with Inside/Outside mode, orientation drives offset distance sign.
        /// For open curves (or Automatic), this falls back to Automatic behavior.
        /// </summary>
        private double GetSignedOffsetDistance(Curve curve, Plane plane, double radiusOffset)
        {
            // Automatic returns the positive distance unchanged, so the side follows the curve's
            // direction, which the flip option reverses.
            if (m_offsetSideMode == OffsetSideMode.Automatic)
            {
                return radiusOffset;
            }

            // This warning is added once per open curve while Inside or Outside is selected.
            if (!curve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Corner Loop: Inside/Outside offset requires closed curves; using Automatic side for open curves.");
                return radiusOffset;
            }

            CurveOrientation orientation = curve.ClosedCurveOrientation(plane);
            bool isCounterClockwise = orientation == CurveOrientation.CounterClockwise;
            // When the orientation cannot be determined, the positive distance is used as in
            // Automatic.
            if (orientation == CurveOrientation.Undefined)
            {
                return radiusOffset;
            }

            bool wantsInside = m_offsetSideMode == OffsetSideMode.Inside;
            // For RhinoCommon offsets with this plane, a counter-clockwise curve goes inward at a
            // negative distance; the sign flips for Outside or for clockwise curves.
            return (wantsInside == isCounterClockwise) ? -radiusOffset : radiusOffset;
        }

        /// <summary>
        /// Adds the flip toggle and two submenus acting as radio groups; each item's checked flag
        /// mirrors the current field, and each handler records undo and re-solves.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendItem(
                menu,
                "Flip Input Curve",
                ToggleFlipInputCurve,
                true,
                m_flipInputCurve);

            // Menu_AppendItem returns the created item, and its DropDown receives the sub-items
            // below.
            var offsetSideMenu = Menu_AppendItem(menu, "Offset Side");

            Menu_AppendItem(
                offsetSideMenu.DropDown,
                "Automatic",
                (s, e) => SetOffsetSide(OffsetSideMode.Automatic),
                true,
                m_offsetSideMode == OffsetSideMode.Automatic);

            Menu_AppendItem(
                offsetSideMenu.DropDown,
                "Inside",
                (s, e) => SetOffsetSide(OffsetSideMode.Inside),
                true,
                m_offsetSideMode == OffsetSideMode.Inside);

            Menu_AppendItem(
                offsetSideMenu.DropDown,
                "Outside",
                (s, e) => SetOffsetSide(OffsetSideMode.Outside),
                true,
                m_offsetSideMode == OffsetSideMode.Outside);

            var loopTypeMenu = Menu_AppendItem(menu, "Radius Loop Type");

            Menu_AppendItem(
                loopTypeMenu.DropDown,
                "Fillet Arc",
                (s, e) => SetLoopType(LoopTypeMode.FilletArc),
                true,
                m_loopTypeMode == LoopTypeMode.FilletArc);

            Menu_AppendItem(
                loopTypeMenu.DropDown,
                "Full Circle",
                (s, e) => SetLoopType(LoopTypeMode.FullCircle),
                true,
                m_loopTypeMode == LoopTypeMode.FullCircle);
        }

        /// <summary>
        /// Undo is recorded before the field changes so undoing restores the previous value;
        /// ExpireSolution(true) reruns the solve with the new setting.
        /// </summary>
        private void ToggleFlipInputCurve(object sender, EventArgs e)
        {
            RecordUndoEvent("Flip Input Curve");
            m_flipInputCurve = !m_flipInputCurve;
            ExpireSolution(true);
        }

        private void SetOffsetSide(OffsetSideMode mode)
        {
            // Picking the mode already selected does nothing, so no undo entry or recompute is
            // created.
            if (m_offsetSideMode == mode)
            {
                return;
            }

            RecordUndoEvent("Offset Side");
            m_offsetSideMode = mode;
            ExpireSolution(true);
        }

        private void SetLoopType(LoopTypeMode mode)
        {
            if (m_loopTypeMode == mode)
            {
                return;
            }

            RecordUndoEvent("Radius Loop Type");
            m_loopTypeMode = mode;
            ExpireSolution(true);
        }

        /// <summary>
        /// Enums are stored as integers, so reordering the members of LoopTypeMode or
        /// OffsetSideMode would make saved files load a different mode.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("FlipInputCurve", m_flipInputCurve);
            writer.SetInt32("OffsetSideMode", (int)m_offsetSideMode);
            writer.SetInt32("LoopTypeMode", (int)m_loopTypeMode);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is read only if present, so files without it keep the field defaults.
            if (reader.ItemExists("FlipInputCurve"))
            {
                m_flipInputCurve = reader.GetBoolean("FlipInputCurve");
            }

            if (reader.ItemExists("OffsetSideMode"))
            {
                m_offsetSideMode = (OffsetSideMode)reader.GetInt32("OffsetSideMode");
            }

            if (reader.ItemExists("LoopTypeMode"))
            {
                m_loopTypeMode = (LoopTypeMode)reader.GetInt32("LoopTypeMode");
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Loaded from an embedded resource by its full manifest name; when it is not found, null
        /// is returned and no icon is shown.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.CornerLoop.png";

                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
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
            get { return new Guid("e5680edb-9ce4-41c9-9ab6-026d5f8e9b12"); }
        }

        /// <summary>
        /// Member order fixes the integer written by Write.
        /// </summary>
        private enum LoopTypeMode
        {
            FilletArc,
            FullCircle
        }

        private enum OffsetSideMode
        {
            Automatic,
            Inside,
            Outside
        }
    }
}
