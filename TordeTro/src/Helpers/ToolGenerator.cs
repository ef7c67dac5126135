/*
 * Builds generic milling-cutter solids for an EndmillTool. Each method draws a half-profile in the
 * YZ plane (x = 0), with the tip at the origin and the tool rising along +Z to its length. It
 * revolves that profile about the Z axis into a Brep and writes the Brep, the profile curve and
 * the tip point back onto the tool. The methods differ only in the profile shape and share no
 * state. Curve joins use the active document's absolute tolerance, or 0.001 when no document is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Pure geometry helper for creating generic Milling tools.
    /// </summary>
    public static class ToolGenerator
    {
        /// <summary>
        /// The flat profile runs from the top of the axis out to the radius, down the side, and
        /// across the bottom back to the axis, so revolving it gives a cylinder of the tool's
        /// diameter and length.
        /// </summary>
        public static void GenerateFlat(Tools.EndmillTool tool)
        {
            double r = tool.Diameter / 2.0;
            double length = tool.Length;
            
            // Draw profile in YZ plane (x=0)
            var p0 = new Point3d(0, 0, 0);      // on axis at tip
            var p4 = new Point3d(0, r, length); // on circle at top
            var p3 = new Point3d(0, r, 0);      // on circle at tip
            var p5 = new Point3d(0, 0, length); // on axis at top
            
            var l1 = new Line(p4, p3);
            var l2 = new Line(p3, p0);
            var l3 = new Line(p5, p4);
            
            Curve c1 = l1.ToNurbsCurve();
            Curve c2 = l2.ToNurbsCurve();
            Curve c3 = l3.ToNurbsCurve();
            
            var joined = Curve.JoinCurves(new[] { c3, c1, c2 }, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            Curve profile = joined.FirstOrDefault();
            
            var axis = new Line(new Point3d(0, 0, 0), new Point3d(0, 0, 1));
            RevSurface rev = RevSurface.Create(profile, axis);
            Brep outerBrep = Brep.CreateFromRevSurface(rev, true, true);


            tool.Geometry  = outerBrep;
            tool.Profile   = profile;
            tool.TipPoint  = p0;  // Define precise cutting tip coordinate
        }

        /// <summary>
        /// The profile is a quarter arc for the ball, a vertical side line up to the tool length,
        /// and a top line back to the axis.
        /// </summary>
        public static void GenerateBallnose(Tools.EndmillTool tool)
        {
            double r = tool.Diameter / 2.0;
            double length = tool.Length;
            
            var center = new Point3d(0, 0, r);
            // The arc plane has its X axis along world +Y and its Y axis along world -Z, so the
            // quarter arc starts at (0, r, r) beside the ball centre and ends at the tip (0, 0,
            // 0); for r = 3 it runs from (0, 3, 3) down to the origin.
            var plane = new Plane(center, new Vector3d(0, 1, 0), new Vector3d(0, 0, -1));
            // Quarter circle arc
            Arc arc = new Arc(plane, r, RhinoMath.HalfPI);
            NurbsCurve arcCurve = arc.ToNurbsCurve();
            
            var startPt = arc.StartPoint; // Should be (0, r, r)
            // The side line rises by length - r from the arc start at z = r, so its top sits at z
            // = length.
            var endPt = startPt + new Vector3d(0, 0, length - r);
            
            Curve l1 = new Line(startPt, endPt).ToNurbsCurve();
            Curve l2 = new Line(new Point3d(0, 0, length), endPt).ToNurbsCurve();
            
            // Join order: arcCurve, l1 (from startPt to endPt), l2 (from axis top to endPt)
            var joined = Curve.JoinCurves(new[] { arcCurve, l1, l2 }, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001)[0];
            
            RevSurface rev = RevSurface.Create(joined, new Line(Point3d.Origin, new Point3d(0, 0, 1)));
            Brep outerBrep = Brep.CreateFromRevSurface(rev, true, true);

            tool.Geometry  = outerBrep;
            tool.Profile   = joined;
            tool.TipPoint  = Point3d.Origin;
        }

        /// <summary>
        /// Builds a corner-radius cutter from four pieces. A flat bottom runs from the axis out to
        /// r - fillet. A quarter arc of the fillet radius rises to the side at z = fillet. Then
        /// come the side and the top. A fillet larger than the radius throws ArgumentException.
        /// </summary>
        public static void GenerateBullnose(Tools.EndmillTool tool, double fillet)
        {
            double r = tool.Diameter / 2.0;
            double length = tool.Length;
            
            if (fillet > r)
                throw new ArgumentException("Fillet must be less than or equal to half the diameter.");

            // r1 at (0,0)
            var p0 = Point3d.Origin;
            // r2 at (0, r, length)
            var p1 = new Point3d(0, r, length);
            // r3 at (0, r, fillet) top end of fillet curve
            var p2 = new Point3d(0, r, fillet);
            // r5 at (0, 0, length)
            var p4 = new Point3d(0, 0, length);
            // Center of corner arc: (0, r-fillet, fillet)
            var center = new Point3d(0, r - fillet, fillet);
            
            // Uses the same arc orientation as the ball nose, centred at (0, r - fillet, fillet).
            // For r = 5 and fillet 1 the arc runs from (0, 5, 1) down to (0, 4, 0), and the bottom
            // line continues from there to the origin.
            var plane = new Plane(center, new Vector3d(0, 1, 0), new Vector3d(0, 0, -1));
            Arc arc = new Arc(plane, fillet, RhinoMath.HalfPI);
            NurbsCurve arcCurve = arc.ToNurbsCurve();
            // arc.EndPoint = bottom end at r4 = (0, r-fillet, 0)
            
            Curve l1 = new Line(arcCurve.PointAtEnd, p0).ToNurbsCurve();
            Curve l2 = new Line(p1, arcCurve.PointAtStart).ToNurbsCurve();
            Curve l3 = new Line(p4, p1).ToNurbsCurve();
            
            var joined = Curve.JoinCurves(new[] { l3, l2, arcCurve, l1 }, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001)
                               .FirstOrDefault();
                               
            RevSurface rev = RevSurface.Create(joined, new Line(Point3d.Origin, new Point3d(0, 0, 1)));
            Brep outerBrep = Brep.CreateFromRevSurface(rev, true, true);

            tool.Geometry  = outerBrep;
            tool.Profile   = joined;
            tool.TipPoint  = Point3d.Origin;
        }

        /// <summary>
        /// Builds a V-bit: a straight cone from the tip on the axis out to the full radius, then a
        /// cylindrical side up to the length.
        /// </summary>
        public static void GenerateChamfer(Tools.EndmillTool tool, double angleDegrees)
        {
            double r = tool.Diameter / 2.0;
            double length = tool.Length;

            // angleDegrees is the included angle of the cutting cone.
            double halfAngle = RhinoMath.ToRadians(angleDegrees / 2.0);
            // The cone reaches full radius at height r / tan(angle/2); a 90-degree included angle
            // with r = 3 gives height 3, a 60-degree one about 5.196.
            double coneHeight = r / Math.Tan(halfAngle);
            var coneEdge = new Point3d(0.0, r, coneHeight);

            var points = new List<Point3d>
            {
                new Point3d(0.0, 0.0, 0.0),
                coneEdge,
                new Point3d(0.0, r, length),
                new Point3d(0.0, 0.0, length)
            };
            // The four points form one open polyline, so no join is needed before revolving.
            var polyline = new Polyline(points);
            Curve joined = polyline.ToNurbsCurve();
            
            var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
            RevSurface rev = RevSurface.Create(joined, axis);
            Brep outerBrep = Brep.CreateFromRevSurface(rev, true, true);

            tool.Geometry  = outerBrep;
            tool.Profile   = joined;
            tool.TipPoint  = Point3d.Origin;
        }

        /// <summary>
        /// Generates a conical (tapered) end mill profile comparable to standard end mill profile generation.
        /// Profile type (ball vs. flat bottom) is determined by the TipType input parameter.
        /// </summary>
        public static void GenerateTapered(Tools.EndmillTool t)
        {
            // Clamps inputs first: diameter at least 0.1, length at least 1, and taper angle
            // between 1 and 60 degrees, with 10 when unset. A null TipType is read as the enum's
            // default value.
            double diameter = Math.Max(0.1, t.Diameter);
            double length = Math.Max(1.0, t.Length);
            double r = diameter * 0.5;
            double taperAngle = Math.Max(1.0, Math.Min(60.0, t.TaperAngleDeg ?? 10.0));
            var tipType = t.TipType.GetValueOrDefault();

            Curve profile;
            Point3d tipPoint;

            if (tipType == Tools.TaperedTipType.Ball)
            {
                // A -> tip on axis, arc rises to B where the taper line starts.
                double ballR = Math.Max(0.01, t.TipRadius ?? 0.5);
                var arcPlane = new Plane(new Point3d(0, 0, ballR), Vector3d.YAxis, -Vector3d.ZAxis);
                var arc = new Arc(arcPlane, ballR, RhinoMath.HalfPI);
                NurbsCurve arcCurve = arc.ToNurbsCurve();

                // Taper height above B: tan(taper) = (r - ballR) / (rootZ - ballR)
                double needed = Math.Tan(RhinoMath.ToRadians(taperAngle));
                // The taper angle is measured from the axis: the side line leaves the ball at (0,
                // ballR, ballR) and reaches radius r at height bz. For r = 3, ballR = 0.5 and 10
                // degrees, tan is about 0.1763, so bz ≈ 0.5 + 2.5 / 0.1763 ≈ 14.68.
                double bz = ballR + (r - ballR) / needed;
                // rootZ is clamped between ballR and the tool length, so on a short tool the taper
                // ends at the top.
                double rootZ = Math.Min(length, Math.Max(ballR, bz));
                var shankLine = new Line(arcCurve.PointAtStart, new Point3d(0, r, rootZ)).ToNurbsCurve();
                // The profile closes straight from the end of the taper to the top of the axis,
                // with no separate cylindrical shank segment.
                var rootLine = new Line(new Point3d(0, r, rootZ), new Point3d(0, 0, length)).ToNurbsCurve();

                var joinedArr = Curve.JoinCurves(new[] { arcCurve, shankLine, rootLine },
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
                // If joining yields nothing, only the arc is revolved.
                profile = joinedArr != null && joinedArr.Length > 0 ? joinedArr[0] : arcCurve;
                tipPoint = Point3d.Origin;
            }
            else
            {
                // Tip-first profile: A(0,0,0) -> B(0,tipR,0) -> C(0,r,rootZ) -> D(0,0,l)
                double tipR = Math.Max(0.0, (t.TipDiameter ?? 0.5) * 0.5);

                // Taper height: tan(taper) = (r - tipR) / rootZ
                double needed = Math.Tan(RhinoMath.ToRadians(taperAngle));
                // With r = 3, tipR = 0.25 and 10 degrees, bz ≈ 2.75 / 0.1763 ≈ 15.60; a tip wider
                // than the tool gives a negative bz, which the next lines clamp to 0.
                double bz = (r - tipR) / needed;
                double rootZ = Math.Max(0.0, bz);
                rootZ = Math.Min(length, rootZ);

                var aToB = new Line(new Point3d(0, 0, 0), new Point3d(0, tipR, 0)).ToNurbsCurve();
                var bToShank = new Line(new Point3d(0, tipR, 0), new Point3d(0, r, rootZ)).ToNurbsCurve();
                var shankToTop = new Line(new Point3d(0, r, rootZ), new Point3d(0, 0, length)).ToNurbsCurve();

                var joinedArr = Curve.JoinCurves(
                    new[] { aToB, bToShank, shankToTop },
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);

                // If joining yields nothing, only the bottom line is revolved.
                profile = joinedArr != null && joinedArr.Length > 0 ? joinedArr[0] : aToB;
                tipPoint = Point3d.Origin;
            }

            var axis = new Line(Point3d.Origin, new Point3d(0, 0, 1));
            RevSurface rev = RevSurface.Create(profile, axis);
            Brep geo = Brep.CreateFromRevSurface(rev, true, true);

            t.Profile = profile;
            t.Geometry = geo;
            t.TipPoint = tipPoint;
        }

    }
}
