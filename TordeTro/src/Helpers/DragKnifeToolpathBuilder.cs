/*
 * Converts input curves into drag-knife tool-centre paths, handling each curve on its own with no
 * state shared between calls. Build resolves a working plane for a curve and reduces it to
 * polyline points. It drops a duplicated closing point and can rotate a closed loop to start on
 * the edge best aligned with a preferred direction. It then adds closure and overcut points,
 * pushes each segment forward by the blade offset, and joins segments with a swivel arc around the
 * cut corner or a straight link. A curve that fails any step is skipped, and counters report what
 * survived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Helpers
{
  /// <summary>
  /// Turns curves into drag-knife paths. The blade tip trails the tool centre by the blade offset,
  /// so each cut line is shifted forward along its direction, and sharp corners get a swivel arc
  /// around the cut corner.
  /// </summary>
  public static class DragKnifeToolpathBuilder
  {
    /// <summary>
    /// Output of Build. Toolpaths, CutPaths and StartPoints get exactly one entry per accepted
    /// curve, so they line up by index. SwivelArcs is one flat list across all curves, so its
    /// entries do not line up with a curve index.
    /// </summary>
    public sealed class BuildResult
    {
      public IReadOnlyList<Curve> Toolpaths { get; set; }
      public IReadOnlyList<Curve> CutPaths { get; set; }
      public IReadOnlyList<Curve> SwivelArcs { get; set; }
      public IReadOnlyList<Point3d> StartPoints { get; set; }
      /// <summary>
      /// InputCurveCount counts every entry, including null and invalid ones, while ValidCurveCount
      /// counts only curves that produced a toolpath; their difference is the number of skipped
      /// curves.
      /// </summary>
      public int InputCurveCount { get; set; }
      public int ValidCurveCount { get; set; }
      public int FallbackPlaneCount { get; set; }
      public int ClosedCurveCount { get; set; }
      public int SeamShiftCount { get; set; }
    }

    public static BuildResult Build(
      IReadOnlyList<Curve> curves,
      double bladeOffset,
      double swivelAngleDegrees,
      Plane? preferredPlane,
      Vector3d? preferredStartDirection,
      double overcutLength,
      double polylineTolerance,
      double documentTolerance)
    {
      var toolpaths = new List<Curve>();
      var cutPaths = new List<Curve>();
      var swivelArcs = new List<Curve>();
      var startPoints = new List<Point3d>();
      int validCurveCount = 0;
      int fallbackPlaneCount = 0;
      int closedCurveCount = 0;
      int seamShiftCount = 0;

      // The floor keeps every distance check positive even when the document tolerance is zero or
      // negative.
      double tolerance = Math.Max(documentTolerance, RhinoMath.ZeroTolerance);
      // Chord tolerance is the larger of the two, so a curve is never approximated more finely
      // than the working tolerance.
      double chordTolerance = polylineTolerance > tolerance ? polylineTolerance : tolerance;
      // A negative swivel angle is clamped to zero, which makes every corner with any turn at all
      // try for an arc.
      double swivelAngleRadians = RhinoMath.ToRadians(Math.Max(0.0, swivelAngleDegrees));
      bool hasPreferredPlane = preferredPlane.HasValue && preferredPlane.Value.IsValid;
      bool hasPreferredStartDirection = preferredStartDirection.HasValue && preferredStartDirection.Value.IsValid && preferredStartDirection.Value.Length > RhinoMath.ZeroTolerance;

      // A null list yields an empty result with zero counts instead of throwing.
      if (curves == null)
        return new BuildResult { Toolpaths = toolpaths, CutPaths = cutPaths, SwivelArcs = swivelArcs, StartPoints = startPoints, InputCurveCount = 0, ValidCurveCount = 0 };

      for (int curveIndex = 0; curveIndex < curves.Count; curveIndex++)
      {
        var curve = curves[curveIndex];
        if (curve == null || !curve.IsValid)
          continue;

        if (!TryResolvePlane(curve, preferredPlane, hasPreferredPlane, tolerance, out Plane plane, out bool usedFallbackPlane))
          continue;

        if (!TryGetPolylinePoints(curve, chordTolerance, tolerance, out List<Point3d> points))
          continue;
        if (points.Count < 2)
          continue;

        // A curve also counts as closed when its polyline ends meet within tolerance, even if the
        // curve itself reports open.
        bool isClosed = curve.IsClosed || points[0].DistanceTo(points[points.Count - 1]) <= tolerance;
        // The duplicated closing vertex is removed so each corner appears once. The count is
        // checked again because a two-point closed list drops to one point here.
        NormalizeClosedPoints(points, isClosed, tolerance);
        if (points.Count < 2)
          continue;

        bool seamShifted = false;
        if (isClosed && hasPreferredStartDirection)
          seamShifted = ReindexClosedPolyline(points, plane, preferredStartDirection.Value);

        List<Point3d> cutPathPoints = BuildCutPathPoints(points, isClosed, overcutLength, tolerance);
        if (cutPathPoints.Count < 2)
          continue;

        // A negative blade offset is clamped to zero, which makes the toolpath a plain copy of the
        // cut path.
        var toolpath = BuildBladeCenterToolpath(cutPathPoints, plane, Math.Max(0.0, bladeOffset), swivelAngleRadians, tolerance,
          out var cutPathCurve, out var currentSwivelArcs, out var startPoint);

        // All four outputs are added together only when both curves are valid, so the per-curve
        // lists stay aligned.
        if (toolpath == null || !toolpath.IsValid || cutPathCurve == null || !cutPathCurve.IsValid)
          continue;

        toolpaths.Add(toolpath);
        cutPaths.Add(cutPathCurve);
        swivelArcs.AddRange(currentSwivelArcs);
        startPoints.Add(startPoint);

        validCurveCount++;
        if (usedFallbackPlane)
          fallbackPlaneCount++;
        if (isClosed)
          closedCurveCount++;
        if (seamShifted)
          seamShiftCount++;
      }

      return new BuildResult
      {
        Toolpaths = toolpaths,
        CutPaths = cutPaths,
        SwivelArcs = swivelArcs,
        StartPoints = startPoints,
        InputCurveCount = curves.Count,
        ValidCurveCount = validCurveCount,
        FallbackPlaneCount = fallbackPlaneCount,
        ClosedCurveCount = closedCurveCount,
        SeamShiftCount = seamShiftCount
      };
    }

    /// <summary>
    /// Picks a plane in priority order: the preferred plane for every curve, else the curve's own
    /// plane within tolerance, else WorldXY. A non-planar 3D curve therefore gets WorldXY and is
    /// counted as a fallback.
    /// </summary>
    private static bool TryResolvePlane(Curve curve, Plane? preferredPlane, bool hasPreferredPlane, double tolerance, out Plane plane, out bool usedFallbackPlane)
    {
      if (hasPreferredPlane)
      {
        plane = preferredPlane.Value;
        usedFallbackPlane = false;
        return true;
      }

      if (curve.TryGetPlane(out plane, tolerance))
      {
        usedFallbackPlane = false;
        return true;
      }

      plane = Plane.WorldXY;
      usedFallbackPlane = true;
      return true;
    }

    /// <summary>
    /// A curve that already is a polyline keeps its exact vertices. Any other curve is approximated
    /// with the chord tolerance and the active document's angle tolerance, or 1 degree when no
    /// document is open, with no minimum and no maximum segment length.
    /// </summary>
    private static bool TryGetPolylinePoints(Curve curve, double chordTolerance, double documentTolerance, out List<Point3d> points)
    {
      points = null;

      if (curve.TryGetPolyline(out var polyline))
      {
        points = polyline.ToList();
        return true;
      }

      double angleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
      var polylineCurve = curve.ToPolyline(chordTolerance, angleTolerance, 0.0, double.MaxValue);

      if (polylineCurve == null || !polylineCurve.TryGetPolyline(out polyline))
        return false;

      points = polyline.ToList();
      return points.Count >= 2;
    }

    private static void NormalizeClosedPoints(List<Point3d> points, bool isClosed, double tolerance)
    {
      if (!isClosed || points.Count < 2)
        return;

      // Only one trailing point is removed. A curve flagged closed whose ends do not coincide
      // keeps every point.
      if (points[0].DistanceTo(points[points.Count - 1]) <= tolerance)
        points.RemoveAt(points.Count - 1);
    }

    /// <summary>
    /// Rotates a closed loop so that it starts at the edge whose direction best matches the
    /// preferred direction after that direction is flattened into the plane. For the square
    /// (0,0),(1,0),(1,1),(0,1) with direction +Y, the edge scores are 0, 1, 0 and -1. The seam
    /// moves to index 1, giving (1,0),(1,1),(0,1),(0,0).
    /// </summary>
    private static bool ReindexClosedPolyline(List<Point3d> points, Plane plane, Vector3d preferredStartDirection)
    {
      if (points.Count < 3)
        return false;

      // Dropping the normal component projects the direction into the plane; on WorldXY, (1,0,1)
      // becomes (1,0,0). A direction along the normal projects to zero and fails Unitize.
      Vector3d projectedDirection = plane.XAxis * (preferredStartDirection * plane.XAxis)
                                    + plane.YAxis * (preferredStartDirection * plane.YAxis);
      if (!projectedDirection.Unitize())
        return false;

      int seamIndex = 0;
      double bestScore = double.NegativeInfinity;

      for (int i = 0; i < points.Count; i++)
      {
        // The modulo wraps the last vertex back to the first, so the closing edge is also scored.
        int nextIndex = (i + 1) % points.Count;
        Vector3d edge = points[nextIndex] - points[i];
        if (!edge.Unitize())
          continue;

        double score = edge * projectedDirection;
        // The strict comparison keeps the earliest edge when scores tie.
        if (score > bestScore)
        {
          bestScore = score;
          seamIndex = i;
        }
      }

      // If the best edge already starts the loop, nothing changes and no seam shift is counted.
      if (seamIndex == 0)
        return false;

      var shiftedPoints = new List<Point3d>(points.Count);
      for (int i = 0; i < points.Count; i++)
        shiftedPoints.Add(points[(seamIndex + i) % points.Count]);

      points.Clear();
      points.AddRange(shiftedPoints);
      return true;
    }

    /// <summary>
    /// A closed loop gets its first point appended again and then an overcut that continues along
    /// the first edge, so the knife recuts the start. A square starting at (0,0) heading +X with
    /// overcut 0.5 ends ...,(0,0),(0.5,0). An open path is instead extended past its last point
    /// along its final segment. Callers guarantee at least two base points.
    /// </summary>
    private static List<Point3d> BuildCutPathPoints(List<Point3d> basePoints, bool isClosed, double overcutLength, double tolerance)
    {
      var cutPathPoints = new List<Point3d>(basePoints.Count + 2);
      cutPathPoints.AddRange(basePoints);

      if (isClosed)
      {
        cutPathPoints.Add(basePoints[0]);

        if (overcutLength > tolerance)
        {
          Vector3d direction = basePoints[1] - basePoints[0];
          if (direction.Unitize())
            cutPathPoints.Add(basePoints[0] + (direction * overcutLength));
        }
      }
      else if (overcutLength > tolerance)
      {
        Vector3d direction = basePoints[basePoints.Count - 1] - basePoints[basePoints.Count - 2];
        if (direction.Unitize())
          cutPathPoints.Add(basePoints[basePoints.Count - 1] + (direction * overcutLength));
      }

      // This removes zero-length steps, such as a closing point that already coincides with its
      // neighbour.
      RemoveConsecutiveDuplicates(cutPathPoints, tolerance);
      return cutPathPoints;
    }

    private static Curve BuildBladeCenterToolpath(
      List<Point3d> cutPathPoints,
      Plane plane,
      double bladeOffset,
      double swivelAngleRadians,
      double tolerance,
      out Curve cutPathCurve,
      out List<Curve> swivelArcs,
      out Point3d startPoint)
    {
      swivelArcs = new List<Curve>();
      cutPathCurve = new PolylineCurve(cutPathPoints);
      startPoint = cutPathPoints[0];

      var segmentVectors = new List<Vector3d>();
      for (int i = 0; i < cutPathPoints.Count - 1; i++)
      {
        Vector3d direction = cutPathPoints[i + 1] - cutPathPoints[i];
        if (!direction.Unitize())
          continue;

        segmentVectors.Add(direction);
      }

      // With no usable segment direction the caller skips the curve.
      if (segmentVectors.Count == 0)
        return null;

      // An offset within tolerance needs no compensation, so the start point stays on the first
      // cut point and no arcs are made.
      if (bladeOffset <= tolerance)
      {
        return cutPathCurve.DuplicateCurve();
      }

      // The centre starts one offset ahead of the first point, so the tip lands exactly on the first
      // cut point. For example, with an offset of 0.25 heading +X from (0,0), the start is
      // (0.25,0).
      startPoint = cutPathPoints[0] + (segmentVectors[0] * bladeOffset);
      var toolpath = new PolyCurve();
      Point3d currentPoint = startPoint;

      for (int i = 0; i < segmentVectors.Count; i++)
      {
        Vector3d dir = segmentVectors[i];
        Point3d segmentEnd = cutPathPoints[i + 1];
        // For a segment from (0,0) to (10,0) with offset 0.25, the centre line ends at (10.25,0),
        // so the tip reaches the corner.
        Point3d offsetEnd = segmentEnd + (dir * bladeOffset);

        AppendLineIfLong(toolpath, currentPoint, offsetEnd, tolerance);
        currentPoint = offsetEnd;

        // The last segment has no following corner to connect.
        if (i >= segmentVectors.Count - 1)
          continue;

        Vector3d nextDir = segmentVectors[i + 1];
        Point3d pivotPoint = segmentEnd;
        // The next segment's centre line starts one offset ahead of the corner along the new
        // direction. Both the end of the current line and this start lie at radius bladeOffset
        // from the corner.
        Point3d nextLineStart = pivotPoint + (nextDir * bladeOffset);
        // The turn angle is in radians between 0 and pi. With a 30 degree threshold, a 90 degree
        // corner gets an arc, while a 10 degree bend gets a straight link.
        double turnAngle = Vector3d.VectorAngle(dir, nextDir);

        if (turnAngle > swivelAngleRadians)
        {
          // If the arc cannot be built, control falls through to the straight connector.
          var arc = TryCreateSwivelArc(pivotPoint, currentPoint, nextLineStart, plane, tolerance);
          if (arc != null && arc.IsValid)
          {
            toolpath.Append(arc);
            swivelArcs.Add(arc);
            currentPoint = nextLineStart;
            continue;
          }
        }

        AppendLineIfLong(toolpath, currentPoint, nextLineStart, tolerance);
        currentPoint = nextLineStart;
      }

      return toolpath.IsValid ? toolpath : null;
    }

    /// <summary>
    /// Builds a three-point arc around the corner. The midpoint comes from rotating the start
    /// direction by half the turn about the plane normal, and the sign of the cross product fixes
    /// the rotation sense. Heading +X into corner (10,0) and turning +Y with offset 0.25, the arc
    /// runs from (10.25,0) to (10,0.25). On WorldXY its midpoint is 0.25 from the corner at 45
    /// degrees.
    /// </summary>
    private static Curve TryCreateSwivelArc(
      Point3d pivotPoint,
      Point3d startPoint,
      Point3d endPoint,
      Plane plane,
      double tolerance)
    {
      // Coincident ends give no arc, and the caller's fallback line is then dropped by the length
      // check.
      if (startPoint.DistanceTo(endPoint) <= tolerance)
        return null;

      Vector3d fromPivotToStart = startPoint - pivotPoint;
      Vector3d fromPivotToEnd = endPoint - pivotPoint;

      if (!fromPivotToStart.Unitize() || !fromPivotToEnd.Unitize())
        return null;

      double radius = pivotPoint.DistanceTo(startPoint);
      double turnAngle = Vector3d.VectorAngle(fromPivotToStart, fromPivotToEnd);
      if (turnAngle <= RhinoMath.ZeroTolerance)
        return null;

      double sign = Math.Sign(Vector3d.CrossProduct(fromPivotToStart, fromPivotToEnd) * plane.Normal);
      // Math.Sign returns zero when the directions are parallel or opposite, as in a full
      // reversal. It then defaults to positive so the arc turns counter-clockwise about the
      // normal.
      if (Math.Abs(sign) < RhinoMath.ZeroTolerance)
        sign = 1.0;

      var dirMid = fromPivotToStart;
      dirMid.Rotate((sign * turnAngle) * 0.5, plane.Normal);

      Point3d arcMidPoint = pivotPoint + (dirMid * radius);
      var arc = new Arc(startPoint, arcMidPoint, endPoint);

      return arc.IsValid ? new ArcCurve(arc) : null;
    }

    /// <summary>
    /// Lines no longer than tolerance are left out so the polycurve never gets degenerate pieces.
    /// </summary>
    private static void AppendLineIfLong(PolyCurve toolpath, Point3d startPoint, Point3d endPoint, double tolerance)
    {
      if (startPoint.DistanceTo(endPoint) <= tolerance)
        return;

      toolpath.Append(new LineCurve(startPoint, endPoint));
    }

    /// <summary>
    /// Walking backwards keeps unvisited indices stable while removing. For a chain of points each
    /// within tolerance of the one before, only the first survives.
    /// </summary>
    private static void RemoveConsecutiveDuplicates(List<Point3d> points, double tolerance)
    {
      if (points.Count < 2)
        return;

      for (int i = points.Count - 1; i > 0; i--)
      {
        if (points[i].DistanceTo(points[i - 1]) <= tolerance)
          points.RemoveAt(i);
      }
    }
  }
}
