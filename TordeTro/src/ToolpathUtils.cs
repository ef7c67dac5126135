using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino;

namespace TordeTro
{
    public static class ToolpathUtils
    {
        /// <summary>
        /// Compares the curves at 101 matching normalized parameters (0, 0.01 … 1), not at true
        /// closest points. The result depends on parameterization and is a sampled estimate.
        /// </summary>
        public static double CalculateMaxDistanceBetweenCurves(Curve curve1, Curve curve2)
        {
            double maxDistance = 0;

            //get the domain of each curve
            var domain1 = curve1.Domain;
            var domain2 = curve2.Domain;

            //get the value at each 100th of the domain
            for (int i = 0; i <= 100; i++)
            {
                double t1 = domain1.ParameterAt(i / 100.0);
                double t2 = domain2.ParameterAt(i / 100.0);

                Point3d p1 = curve1.PointAt(t1);
                Point3d p2 = curve2.PointAt(t2);

                double distance = p1.DistanceTo(p2);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                }
            }
            return maxDistance;
        }

        public static List<Curve> OffsetCurve(Curve curve, Plane plane, double distance, double tolerance)
        {
            // Get the offset curves
            Curve[] offsetCurves = curve.Offset(plane, distance, tolerance, CurveOffsetCornerStyle.None);

            //check if curves are valid
            if (offsetCurves == null || offsetCurves.Length == 0)
            {
                return new List<Curve>();
            }

            return new List<Curve>(offsetCurves);
        }

        public static List<Curve> TrimAndValidateOffsets(
                                  List<Curve> offsetCurves,
                                  Curve outerBoundary,
                                  Curve innerBoundary,
                                  Plane projectionPlane)
        {
            List<Curve> validCurves = new List<Curve>();

            foreach (Curve offsetCurve in offsetCurves)
            {
                // Trim by outer boundary
                var outerIntersections = Intersection.CurveCurve(offsetCurve, outerBoundary, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 0.0);
                // Duplicate hit parameters are dropped so that Split does not get repeated values.
                var outerParams = outerIntersections.Select(intersection => intersection.ParameterA).Distinct().ToList();
                Curve[] outerSplits = offsetCurve.Split(outerParams.ToArray());

                foreach (Curve splitAfterOuter in outerSplits)
                {
                    // Trim by inner boundary
                    var innerIntersections = Intersection.CurveCurve(splitAfterOuter, innerBoundary, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 0.0);
                    var innerParams = innerIntersections.Select(intersection => intersection.ParameterA).Distinct().ToList();
                    Curve[] finalSplits = splitAfterOuter.Split(innerParams.ToArray());

                    foreach (Curve splitAfterInner in finalSplits)
                    {
                        // Check if the midpoint of the curve is inside the outer boundary and outside the inner boundary
                        Point3d midPoint = splitAfterInner.PointAtNormalizedLength(0.5);
                        // A piece is kept only when its midpoint is strictly inside the outer
                        // boundary and not strictly inside the inner one. A midpoint lying on the
                        // inner boundary still passes.
                        if (outerBoundary.Contains(midPoint, projectionPlane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) == PointContainment.Inside &&
                            innerBoundary.Contains(midPoint, projectionPlane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) != PointContainment.Inside)
                        {
                            validCurves.Add(splitAfterInner);
                        }
                    }
                }
            }

            return validCurves;
        }

        private static Curve ProjectCurveToPlane(Curve curve, Plane plane)
        {
            // Project the curve to the plane
            var projectedPoints = curve.ToNurbsCurve().Points.Select(pt => plane.ClosestPoint(pt.Location));

            // Create a new curve from the projected points
            return new PolylineCurve(projectedPoints);
        }

        public static Curve PrepareOffsetBoundaryCurve(Brep brep, double toolDiameter, Plane basePlane)
        {
            // Step 1: Project the boundary curve to the computed plane
            // Assuming that the 3D edges of the Brep surface are planar and lie on their canonical planes
            var edgeCurve = brep.Faces[0].OuterLoop.To3dCurve();

            // Project the edgeCurve to basePlane
            var projectedCurve = Curve.ProjectToPlane(edgeCurve, basePlane);

            // Step 2: Set the distance for the offset
            double offsetDistance = toolDiameter / 2;

            // Determine the correct offset direction based on curve orientation
            var massProperties = AreaMassProperties.Compute(projectedCurve);
            if (massProperties == null)
            {
                // Handle the case where Area mass properties cannot be computed
                return null;
            }

            // The curve orientation in basePlane flips the offset so that the tool-radius offset
            // goes to the side the code expects.
            if (projectedCurve.ClosedCurveOrientation(basePlane) == CurveOrientation.Clockwise)
            {
                // If the curve is oriented clockwise, we reverse the offset direction
                offsetDistance *= -1;
            }

            var offsetCurvesArray = projectedCurve.Offset(basePlane, offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);

            //handle offset curves edge cases
            if (offsetCurvesArray == null || offsetCurvesArray.Length == 0)
            {
                // Handle the case where the offset failed
                return null;
            }
            else
            {
                var offsetBoundaryCurve = Curve.JoinCurves(offsetCurvesArray, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                // Only the first joined piece is returned. If the offset breaks into several
                // loops, the rest are dropped.
                if (offsetBoundaryCurve.Length > 0) { return offsetBoundaryCurve[0]; };
            }

            return null;
        }

        public static Curve PrepareOffsetBoundaryEdgeCurve(Brep brep, double toolDiameter, Plane basePlane)
        {
            // Create a list to store the projected edges
            List<Curve> projectedCurves = new List<Curve>();
            //get boundary edge

            foreach (var edge in brep.Edges)
            {
                // Every Brep edge is flattened, including inner and seam edges. They are joined
                // into loops, which the boolean union then merges into an outline.
                var projectedEdge = Curve.ProjectToPlane(edge.EdgeCurve, basePlane);
                if (projectedEdge != null)
                {
                    projectedCurves.Add(projectedEdge);
                }
            }

            var union = Curve.CreateBooleanUnion(Curve.JoinCurves(projectedCurves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance), RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (union == null || union.Length == 0)
            {
                // Handle the case where the union failed
                return null;
            }
            // union[0] is taken as the outline, and other disjoint regions are discarded.
            var projectedCurve = Curve.ProjectToPlane(union[0], basePlane);

            var massProperties = AreaMassProperties.Compute(projectedCurve);

            if (massProperties == null)
            {
                // Handle the case where Area mass properties cannot be computed
                return null;
            }

            // The sign starts opposite to PrepareOffsetBoundaryCurve, so for the same orientation
            // the offset goes to the other side.
            double offsetDistance = -toolDiameter / 2;

            if (projectedCurve.ClosedCurveOrientation(basePlane) == CurveOrientation.Clockwise)
            {
                // If the curve is oriented clockwise, we reverse the offset direction
                offsetDistance *= -1;
            }

            var offsetCurvesArray = projectedCurve.Offset(basePlane, offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);

            //handle offset curves edge cases
            if (offsetCurvesArray == null || offsetCurvesArray.Length == 0)
            {
                // Handle the case where the offset failed
                return null;
            }
            else
            {
                var offsetBoundaryCurve = Curve.JoinCurves(offsetCurvesArray, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (offsetBoundaryCurve.Length > 0) { return offsetBoundaryCurve[0]; };
            }

            return null;
        }

        public static List<Curve> TrimCurvesWithBoundary(List<Curve> curves, Curve boundaryCurve, Plane projectionPlane)
        {
            List<Curve> insideCurves = new List<Curve>();

            foreach (var curve in curves)
            {
                // Flatten the vertical curve to the xy plane
                Curve flatCurve = Curve.ProjectToPlane(curve, projectionPlane);

                // Flatten the offset boundary curve to the xy plane
                Curve flatBoundaryCurve = Curve.ProjectToPlane(boundaryCurve, projectionPlane);

                // Check for intersections between the flattened curves
                var intersections = Intersection.CurveCurve(flatCurve, flatBoundaryCurve, 0.01, 0.01);
                if (intersections == null || !intersections.Any())
                {
                    if (IsCurveInsideBoundary(flatCurve, flatBoundaryCurve, projectionPlane))
                    {
                        insideCurves.Add(flatCurve);
                    }
                    continue;
                }

                // Get the parameters of the intersections
                var parameters = intersections
                    .SelectMany(e => e.IsOverlap ? new[] { e.OverlapA.T0, e.OverlapA.T1 } : new[] { e.ParameterA })
                    .Distinct()
                    .OrderBy(t => t);

                // Split the curve at the intersection parameters
                var splitCurves = flatCurve.Split(parameters.ToArray());

                foreach (var splitCurve in splitCurves)
                {
                    if (IsCurveInsideBoundary(splitCurve, flatBoundaryCurve, projectionPlane))
                    {
                        insideCurves.Add(splitCurve);
                    }
                }
            }

            return insideCurves;
        }

        // Check if a curve is inside the flattened boundary curve
        private static bool IsCurveInsideBoundary(Curve curve, Curve boundary, Plane projectionPlane)
        {
            var midPoint = curve.PointAtNormalizedLength(0.5);
            // Only pieces whose midpoint is strictly inside are kept. Pieces lying on the boundary
            // are dropped.
            var containment = boundary.Contains(midPoint, projectionPlane, 0.01);
            return containment == PointContainment.Inside;
        }


        public static List<Curve> ProjectCurvesOntoBrep(List<Curve> insideCurves, Brep brepSurface, Vector3d projectionDirection)
        {
            List<Curve> projectedCurves = new List<Curve>();
            foreach (var curve in insideCurves)
            {
                // Project the inside curve along the projection direction onto the Brep surface
                var projection = Curve.ProjectToBrep(curve, new[] { brepSurface }, projectionDirection, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                if (projection != null && projection.Length > 0)
                {
                    projectedCurves.AddRange(projection);
                }
            }
            return projectedCurves;
        }

        public static Brep ExtrudeOffsetBoundary(Curve offsetBoundaryCurve, double extrusionDepth, Plane basePlane)
        {
            // Ensure the extrusion depth is absolute
            extrusionDepth = Math.Abs(extrusionDepth);

            // Extrude the offset boundary
            Extrusion extrusionUp = Extrusion.Create(offsetBoundaryCurve, extrusionDepth, true);
            // Extrusions go both ways from the boundary with capped ends. Each is shifted 1 unit
            // toward the other, so the two overlap in Z before the join.
            Extrusion extrusionDown = Extrusion.Create(offsetBoundaryCurve, -extrusionDepth, true);

            // Convert the Extrusion into Breps and move by a small amount to address rhino native offset-curve bug
            Brep topEnd = null;
            Brep botEnd = null;

            if (extrusionUp != null && extrusionDown != null)
            {
                topEnd = extrusionUp.ToBrep();
                botEnd = extrusionDown.ToBrep();

                // The shift is along world Z by a fixed 1 unit, whatever the plane or the depth.
                Transform moveDown = Transform.Translation(0, 0, -1); // Assuming downward projection
                Transform moveUp = Transform.Translation(0, 0, 1);

                topEnd.Transform(moveDown);
                botEnd.Transform(moveUp);
            }
            else
            {
                // Handle failed extrusions
                return null;
            }

            // Unite the two Breps: they are closed and overlap, so they have no open edges to join
            List<Brep> breps = new List<Brep>();

            // Both values are non-null at this point, because a failed extrusion already returned.
            if (topEnd != null) breps.Add(topEnd);
            if (botEnd != null) breps.Add(botEnd);

            Brep[] resultBreps = Brep.CreateBooleanUnion(breps, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (resultBreps != null && resultBreps.Length > 0)
            {
                // Only the first united Brep is returned.
                return resultBreps[0];
            }
            else
            {
                // Handle union failure
                return null;
            }
        }
        

        public static List<Curve> TrimProjectedToolpaths(List<Curve> toolpaths, Brep cutter)
        {
            List<Curve> validPaths = new List<Curve>();

            foreach (var curve in toolpaths)
            {
                // Keeps the pieces of each toolpath, split where it crosses the cutter, whose
                // midpoint lies inside the cutter solid. Curves with no inside portion contribute nothing.
                Curve[] pieces = curve.Split(cutter, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians);
                
                if (pieces != null)
                {
                    validPaths.AddRange(pieces.Where(piece => IsCurveInsideCutter(piece, cutter)));
                }
            }
            return validPaths;
        }

        public static bool IsCurveInsideCutter(Curve curve, Brep cutter)

        {
            Point3d midpoint = curve.PointAtNormalizedLength(0.5);
            // Strict test with the document tolerance, so a midpoint on the surface counts as
            // outside.
            return cutter.IsPointInside(midpoint, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, false);
        }

        public static List<Curve> GenerateAndTrimSpiral(Point3d center, double startRadius, double endRadius, double toolDiameter, double stepover, Curve boundaryCurve, double tolerance)
        {
            // Create the spiral
            Curve spiral = SpiralToolpathClass.Create2DSpiralToolpath(center, startRadius, endRadius, toolDiameter, stepover);
            // Returns an empty list, not null, when the spiral cannot be built.
            if (spiral == null) return new List<Curve>();

            // Project boundary to XY
            Curve flatBoundaryCurve = Curve.ProjectToPlane(boundaryCurve, Plane.WorldXY);

            // Find intersections
            var intersections = Intersection.CurveCurve(spiral, flatBoundaryCurve, tolerance, tolerance);
            // With no boundary hits, the whole spiral is returned untrimmed, even when it lies
            // entirely outside the boundary.
            if (intersections == null || intersections.Count == 0)
                return new List<Curve> { spiral };

            // Overlap hits contribute only their ParameterA, not their overlap interval.
            var parameters = intersections.Select(e => e.ParameterA).OrderBy(t => t).ToArray();
            var splitCurves = spiral.Split(parameters);

            // Only include pieces inside the flat boundary
            var trimmed = new List<Curve>();
            foreach (var split in splitCurves)
            {
                if (CurveIsInsideBoundary(split, flatBoundaryCurve, tolerance))
                {
                    trimmed.Add(split);
                }
            }

            // If something goes wrong, return the original
            if (trimmed.Count == 0)
            {
                // If no piece is inside, the untrimmed spiral comes back in place of an empty
                // result.
                var single = new List<Curve>();
                single.Add(spiral);
                return single;
            }

            // Merge the pieces back together
            var merged = Curve.JoinCurves(trimmed, tolerance, false).ToList();
            return merged;
        }
        private static bool CurveIsInsideBoundary(Curve curve, Curve flatBoundaryCurve, double tolerance)
        {
            // Use midpoint test
            var midPoint = curve.PointAtNormalizedLength(0.5);
            return (flatBoundaryCurve.Contains(midPoint, Plane.WorldXY, tolerance) == PointContainment.Inside);
        }
        // Split curves into those lying inside another closed planar curve (inner) and the rest (outer)
        public static void GroupCurvesByContainment(
            List<Curve> curves,
            Plane curvePlane,
            double tol,
            out List<Curve> outer,
            out List<Curve> inner)
        {
            // A curve is inner when its centroid is strictly inside some other closed planar curve
            // in the list. Checking every pair costs O(n²).
            outer = new List<Curve>();
            inner = new List<Curve>();

            foreach (var ci in curves)
            {
                // 1. Compute area-centroid; fall back to mid-length point
                Point3d centroid;
                var props = AreaMassProperties.Compute(ci);
                if (props != null)
                    centroid = props.Centroid;          // good for planar closed regions
                else
                    centroid = ci.PointAtNormalizedLength(0.5);  // open-curve fallback

                bool isInside = false;
                foreach (var cj in curves)
                {
                    // Skips only the curve itself, by reference. Two distinct copies of the same
                    // curve classify each other as inner.
                    if (ReferenceEquals(cj, ci)) continue;

                    // 2. Only treat *closed planar* curves as boundaries
                    if (!cj.IsClosed || !cj.IsPlanar(tol))
                        continue;

                    // 3. Strict containment of the centroid point
                    var contain = cj.Contains(centroid, curvePlane, tol);
                    if (contain == PointContainment.Inside)
                    {
                        isInside = true;
                        break;
                    }
                }

                if (isInside) inner.Add(ci); else outer.Add(ci);
            }
        }
    } // End of public static class ToolpathUtils   
} // End of namespace
