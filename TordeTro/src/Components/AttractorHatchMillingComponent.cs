/*
 * Fills closed planar curves with short hatch strokes for milling, shaped by optional attractor
 * and repellor points. For each region, the curve is mapped into WorldXY and covered with parallel
 * stripe lines. The stripes are clipped to the region and split into segments whose midpoints
 * become candidate samples. A seeded random draw against an influence-driven density decides which
 * samples survive. Each kept sample becomes a stroke that follows the field vector and is
 * lengthened by influence, then clipped again, mapped back and flattened to the cut Z. The strokes
 * are tagged, chained into a nearest-neighbour order with link lines, and matched back to their
 * influence values through the MarkIndex tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro.Components
{
public class AttractorHatchMillingComponent : GH_Component
{
public AttractorHatchMillingComponent() : base("Attractor Hatch Milling", "MillAttrHatch", "Generates clipped hatch strokes whose direction, density, and length respond to attractor and repellor fields.", "TordeTro", "Milling") {}
public override GH_Exposure Exposure => GH_Exposure.secondary;

protected override void RegisterInputParams(GH_InputParamManager p)
{
p.AddCurveParameter("Regions", "R", "Closed planar regions to fill with field-responsive hatch marks.", GH_ParamAccess.list);
p.AddPointParameter("Attractors", "A", "Points that pull and swirl hatch direction.", GH_ParamAccess.list);
p.AddPointParameter("Repellors", "Rep", "Optional points that push hatch direction away.", GH_ParamAccess.list);
p.AddNumberParameter("Spacing", "S", "Distance between candidate hatch rows.", GH_ParamAccess.item, 2.0);
p.AddNumberParameter("Stroke Length", "L", "Nominal hatch stroke length.", GH_ParamAccess.item, 8.0);
p.AddNumberParameter("Base Angle", "A0", "Base hatch angle in degrees.", GH_ParamAccess.item, 0.0);
p.AddNumberParameter("Influence Radius", "Rin", "Attractor and repellor influence radius.", GH_ParamAccess.item, 30.0);
p.AddNumberParameter("Attractor Strength", "AS", "Strength of direction pull toward attractors.", GH_ParamAccess.item, 1.0);
p.AddNumberParameter("Repellor Strength", "RS", "Strength of direction push away from repellors.", GH_ParamAccess.item, 1.0);
p.AddNumberParameter("Swirl Strength", "Sw", "Tangential direction around attractors.", GH_ParamAccess.item, 0.5);
p.AddNumberParameter("Min Density", "Dmin", "Keep probability outside field influence.", GH_ParamAccess.item, 0.35);
p.AddNumberParameter("Max Density", "Dmax", "Keep probability at high field influence.", GH_ParamAccess.item, 1.0);
p.AddNumberParameter("Length Scale", "LS", "Additional length multiplier at high field influence.", GH_ParamAccess.item, 0.75);
p.AddNumberParameter("Cut Z", "Z", "Z value assigned to generated hatch strokes.", GH_ParamAccess.item, -0.5);
p.AddIntegerParameter("Seed", "Seed", "Deterministic random seed.", GH_ParamAccess.item, 37);
p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream providing tool-aware spacing/stroke defaults and current Z fallback.", GH_ParamAccess.item);
// Input indices here must match the indices read in SolveInstance; attractors, repellors and the
// milling stream may stay unwired.
p[1].Optional = true;
p[2].Optional = true;
p[15].Optional = true;
}

protected override void RegisterOutputParams(GH_OutputParamManager p)
{
p.AddCurveParameter("Hatch Strokes", "H", "Generated attractor-responsive hatch strokes.", GH_ParamAccess.list);
p.AddNumberParameter("Influence", "I", "Normalized field influence for each output stroke.", GH_ParamAccess.list);
p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between generated strokes.", GH_ParamAccess.list);
p.AddTextParameter("Summary", "S", "Readable attractor hatch summary.", GH_ParamAccess.item);
}

protected override void SolveInstance(IGH_DataAccess DA)
{
var regions = new List<Curve>();
var attractors = new List<Point3d>();
var repellors = new List<Point3d>();
// These locals repeat the registered defaults and stay in effect whenever a GetData call gets
// nothing.
double spacing = 2.0, length = 8.0, angle = 0.0, influence = 30.0, attractorStrength = 1.0, repellorStrength = 1.0, swirl = 0.5, minDensity = 0.35, maxDensity = 1.0, lengthScale = 0.75, cutZ = -0.5;
int seed = 37;
// Regions is the only input whose absence stops the solve, so no outputs are set in that case.
if (!DA.GetDataList(0, regions)) return;
DA.GetDataList(1, attractors);
DA.GetDataList(2, repellors);
DA.GetData(3, ref spacing);
DA.GetData(4, ref length);
DA.GetData(5, ref angle);
DA.GetData(6, ref influence);
DA.GetData(7, ref attractorStrength);
DA.GetData(8, ref repellorStrength);
DA.GetData(9, ref swirl);
DA.GetData(10, ref minDensity);
DA.GetData(11, ref maxDensity);
DA.GetData(12, ref lengthScale);
DA.GetData(13, ref cutZ);
DA.GetData(14, ref seed);
GH_GCodeSettings? streamGoo = null;
DA.GetData(15, ref streamGoo);
// A stream that is absent or not a MillingGCodeSettings leaves milling null, so no tool-based
// overrides apply.
var milling = streamGoo?.Value as MillingGCodeSettings;
double toolDiameter = milling?.Tool?.Diameter ?? 0.0;
if (toolDiameter > 0.0)
{
// The tool-based values replace spacing and length only when those inputs are unwired. For
// example, a 6 mm tool gives spacing 2.7 and stroke length 15.
if (Params.Input[3].SourceCount == 0) spacing = toolDiameter * 0.45;
if (Params.Input[4].SourceCount == 0) length = toolDiameter * 2.5;
}
// A stream Z of zero is not used, so cutZ keeps the value read from input 13.
if (Params.Input[13].SourceCount == 0 && milling != null && Math.Abs(milling.CurrentPosition.Z) > 1e-9)
cutZ = milling.CurrentPosition.Z;
double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
// Clamping to the model tolerance keeps spacing, length and radius positive, which the later
// divisions len/length, (max-min)/spacing and distance/radius need.
spacing = Math.Max(tolerance, spacing);
length = Math.Max(tolerance, length);
influence = Math.Max(tolerance, influence);
minDensity = Clamp01(minDensity);
// Max density is never below min density. For example, min 0.6 and max 0.4 both end up at 0.6.
maxDensity = Math.Max(minDensity, Clamp01(maxDensity));
lengthScale = Math.Max(0.0, lengthScale);
// The draws are taken in a fixed loop order, so the same seed and inputs reproduce the same kept
// strokes.
var rng = new Random(seed);
var results = new List<Curve>();
var influences = new List<double>();
int skipped = 0, rows = 0, clippedCandidates = 0, candidates = 0, rejected = 0;
foreach (var source in regions)
{
// Null, invalid or open curves are counted in the summary and skipped.
if (source == null || !source.IsValid || !source.IsClosed) { skipped++; continue; }
var face = source.DuplicateCurve();
// A curve that is not planar within tolerance falls back to WorldXY, and the transforms then leave
// it unchanged.
if (!face.TryGetPlane(out var facePlane, tolerance)) facePlane = Plane.WorldXY;
var ToWorldXY = Transform.PlaneToPlane(facePlane, Plane.WorldXY);
var ToWorld = Transform.PlaneToPlane(Plane.WorldXY, facePlane);
var local = face.DuplicateCurve();
local.Transform(ToWorldXY);
// Field points are flattened into the region's local plane, so all field maths stays
// two-dimensional.
var attractors2 = ProjectPointsToPlane(attractors, ToWorldXY);
var repellors2 = ProjectPointsToPlane(repellors, ToWorldXY);
var stripes = MakeStripeLines(local.GetBoundingBox(true), spacing, angle);
rows += stripes.Count;
foreach (var stripe in stripes)
{
foreach (var clipped in ClipStripeToRegion(local, stripe, Plane.WorldXY, tolerance))
{
double len = clipped.GetLength();
if (len <= tolerance) continue;
clippedCandidates++;
// Each clipped run is split into equal segments no shorter than the nominal length. For example, a
// run of 20 with length 8 gives 2 segments of 10, sampled at 5 and 15; a run of 5 gives one sample
// at 2.5.
int segmentCount = Math.Max(1, (int)Math.Floor(len / length));
double segmentLength = len / segmentCount;
for (int segment = 0; segment < segmentCount; segment++)
{
candidates++;
double t = (segment + 0.5) * segmentLength;
// LengthParameter turns arc length into a curve parameter; a sample whose conversion fails is
// dropped without drawing a random number.
if (!clipped.LengthParameter(t, out double param)) continue;
var p = clipped.PointAt(param);
double influenceValue = EvaluateInfluence(p, attractors2, repellors2, influence);
double density = Lerp(minDensity, maxDensity, influenceValue);
// Density is the keep probability; at density 1 no sample is rejected, because NextDouble is below
// 1.
if (rng.NextDouble() > density) { rejected++; continue; }
var direction = EvaluateField(p, attractors2, repellors2, angle, influence, attractorStrength, repellorStrength, swirl);
// A zero field vector cannot be unitized, so the stroke falls back to the base hatch angle.
if (!direction.Unitize()) direction = BaseDirection(angle);
var dir = new Vector3d(direction.X, direction.Y, 0.0);
double adaptiveLength = length * (1.0 + influenceValue * lengthScale);
var start = p - dir * (adaptiveLength * 0.5);
var end = p + dir * (adaptiveLength * 0.5);
var marker = new LineCurve(start, end);
// Clipping the stroke again can split it into several pieces on a concave region, and each piece
// is output with the same influence.
foreach (var finalCandidate in ClipStripeToRegion(local, marker, Plane.WorldXY, tolerance))
{
if (finalCandidate.GetLength() <= tolerance) continue;
var moved = MoveCurveToWorldCutZ(finalCandidate, ToWorld, cutZ, tolerance);
if (moved == null || moved.GetLength() <= tolerance) continue;
// MarkIndex is set to the position the curve and its influence take in results and influences, so
// it can be matched up after reordering.
SetMarkMetadata(moved, "AttractorHatch", results.Count, influenceValue, cutZ);
results.Add(moved);
influences.Add(influenceValue);
}
}
}
}
}
var ordered = OrderNearest(results, out var links);
// A missing or out-of-range MarkIndex yields an influence of 0 for that stroke.
var orderedInfluences = ordered.Select(c => c.UserDictionary.TryGetInteger("MarkIndex", out var index) && index >= 0 && index < influences.Count ? influences[index] : 0.0).ToList();
DA.SetDataList(0, ordered);
DA.SetDataList(1, orderedInfluences);
DA.SetDataList(2, links);
DA.SetData(3, $"Input Regions: {regions.Count}\nSkipped Regions: {skipped}\nAttractors: {attractors.Count}\nRepellors: {repellors.Count}\nCandidate Rows: {rows}\nClipped Runs: {clippedCandidates}\nCandidate Strokes: {candidates}\nRejected By Density: {rejected}\nOutput Strokes: {ordered.Count}\nStream Tool Diameter: {(toolDiameter > 0.0 ? toolDiameter.ToString("0.###") : "Unset")}\nSpacing: {spacing:0.###}\nStroke Length: {length:0.###}\nInfluence Radius: {influence:0.###}\nCut Z: {cutZ:0.###}");
if (ordered.Count == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Attractor Hatch Milling generated no strokes. Check regions, spacing, density, and influence settings.");
}

/// <summary>
/// Collects the stripe's end parameters plus every crossing and overlap end with the region, sorts
/// them and merges values within tolerance. It then tests the midpoint of each interval for
/// containment and lazily yields the trimmed pieces that lie inside.
/// </summary>
private static IEnumerable<Curve> ClipStripeToRegion(Curve region, Curve stripe, Plane plane, double tolerance)
{
var inside = new List<double> { stripe.Domain.T0, stripe.Domain.T1 };
var events = Intersection.CurveCurve(region, stripe, tolerance, tolerance);
if (events != null) foreach (var e in events) { if (e.IsPoint) inside.Add(e.ParameterB); else { inside.Add(e.OverlapB.T0); inside.Add(e.OverlapB.T1); } }
inside.Sort();
var thresholds = new List<double>();
foreach (var t in inside) if (thresholds.Count == 0 || Math.Abs(t - thresholds[^1]) > tolerance) thresholds.Add(t);
for (int i = 0; i < thresholds.Count - 1; i++)
{
double t0 = thresholds[i], t1 = thresholds[i + 1];
if (t1 - t0 <= tolerance) continue;
var p = stripe.PointAt((t0 + t1) * 0.5);
var containment = region.Contains(p, plane, tolerance);
// Coincident is accepted so pieces that run along the boundary are kept.
if (containment != PointContainment.Inside && containment != PointContainment.Coincident) continue;
var trimmed = stripe.Trim(t0, t1);
if (trimmed != null && trimmed.GetLength() > tolerance) yield return trimmed;
}
}

/// <summary>
/// Projects the box corners onto the stripe normal to get the offset range, then places one line
/// per spacing step starting at the minimum. One extra line comes before that and two after, so the
/// edges are covered. Each line is 2.5 times the planar diagonal long and centred on the box centre
/// along the direction, so it overshoots the box at any angle. For example, a box from y 0 to 4 at
/// angle 0 with spacing 2 gives lines at y -2, 0, 2, 4, 6 and 8.
/// </summary>
private static List<LineCurve> MakeStripeLines(BoundingBox bounds, double spacing, double angleDegrees)
{
var lines = new List<LineCurve>();
var direction = BaseDirection(angleDegrees);
var normal = new Vector2d(-direction.Y, direction.X);
double min = double.PositiveInfinity, max = double.NegativeInfinity;
foreach (var corner in bounds.GetCorners())
{
double v = corner.X * normal.X + corner.Y * normal.Y;
min = Math.Min(min, v); max = Math.Max(max, v);
}
double extent = Math.Sqrt(bounds.Diagonal.X * bounds.Diagonal.X + bounds.Diagonal.Y * bounds.Diagonal.Y) * 2.5;
int count = (int)Math.Ceiling((max - min) / spacing) + 2;
double center = bounds.Center.X * direction.X + bounds.Center.Y * direction.Y;
for (int i = -1; i <= count; i++)
{
double offset = min + i * spacing;
var origin = new Point2d(direction.X * center + normal.X * offset, direction.Y * center + normal.Y * offset);
var ext = direction * (extent * 0.5);
lines.Add(new LineCurve(new Point3d(origin.X - ext.X, origin.Y - ext.Y, 0), new Point3d(origin.X + ext.X, origin.Y + ext.Y, 0)));
}
return lines;
}

/// <summary>
/// Starts from the base direction weighted by 0.35. Each attractor in range adds a pull toward it
/// and a counter-clockwise swirl perpendicular to that pull, and each repellor in range adds a push
/// away, all scaled by Falloff. The result is not unitized here.
/// </summary>
private static Vector2d EvaluateField(Point3d point, List<Point3d> attractors, List<Point3d> repellors, double baseAngle, double influenceRadius, double attractorStrength, double repellorStrength, double swirlStrength)
{
var direction = BaseDirection(baseAngle) * 0.35;
foreach (var attractor in attractors)
{
var pull = new Vector2d(attractor.X - point.X, attractor.Y - point.Y);
double d = pull.Length;
// Points on the sample or beyond the radius are skipped, which avoids unitizing a zero vector.
if (d <= 1e-9 || d > influenceRadius) continue;
pull.Unitize();
double falloff = Falloff(d, influenceRadius);
direction += pull * attractorStrength * falloff;
direction += new Vector2d(-pull.Y, pull.X) * swirlStrength * falloff;
}
foreach (var repellor in repellors)
{
var push = new Vector2d(point.X - repellor.X, point.Y - repellor.Y);
double d = push.Length;
if (d <= 1e-9 || d > influenceRadius) continue;
push.Unitize();
direction += push * repellorStrength * Falloff(d, influenceRadius);
}
return direction;
}

private static double EvaluateInfluence(Point3d point, List<Point3d> attractors, List<Point3d> repellors, double radius)
{
double value = 0.0;
// The strongest single influence is taken instead of a sum, so overlapping fields never exceed 1.
foreach (var attractor in attractors) value = Math.Max(value, Falloff(point.DistanceTo(attractor), radius));
foreach (var repellor in repellors) value = Math.Max(value, Falloff(point.DistanceTo(repellor), radius));
return Clamp01(value);
}

private static Vector2d BaseDirection(double angleDegrees)
{
double r = RhinoMath.ToRadians(angleDegrees);
var v = new Vector2d(Math.Cos(r), Math.Sin(r));
return v.Unitize() ? v : new Vector2d(1, 0);
}

private static double Falloff(double distance, double radius)
{
// This is a smoothstep of 1 - d/r. A distance of 0 gives 1, d = r/2 gives 0.5, d = 0.75r gives
// 0.15625, and anything at or beyond r gives 0.
double t = Math.Max(0.0, Math.Min(1.0, 1.0 - distance / radius));
return t * t * (3.0 - 2.0 * t);
}

private static List<Point3d> ProjectPointsToPlane(IEnumerable<Point3d>? points, Transform toPlane)
{
var result = new List<Point3d>();
if (points == null) return result;
foreach (var point in points) { var p = point; p.Transform(toPlane); p.Z = 0.0; result.Add(p); }
return result;
}

private static Curve? MoveCurveToWorldCutZ(Curve curve, Transform toWorld, double cutZ, double tolerance)
{
// Samples the curve at the given tolerance, a 2-degree angle limit and edges of at most ten times
// the tolerance. If that gives no usable polyline, a straight line between the end points is used
// instead.
var p = curve.ToPolyline(tolerance, 2.0 * Math.PI / 180.0, 0.0, Math.Max(tolerance, tolerance * 10.0));
if (!p.TryGetPolyline(out var poly) || poly.Count < 2)
{
var a = curve.PointAtStart; var b = curve.PointAtEnd;
a.Transform(toWorld); b.Transform(toWorld); a.Z = cutZ; b.Z = cutZ;
return new LineCurve(a, b);
}
for (int i = 0; i < poly.Count; i++) { var point = poly[i]; point.Transform(toWorld); point.Z = cutZ; poly[i] = point; }
return new PolylineCurve(poly);
}

/// <summary>
/// Greedy chaining starts at the first curve's start point. Each step takes the pending curve whose
/// start or end is nearest the cursor, reversing it when the end is nearer. A link line is added
/// whenever the gap exceeds 1e-9. The work grows with the square of the curve count.
/// </summary>
private static List<Curve> OrderNearest(IEnumerable<Curve> source, out List<Curve> links)
{
links = new List<Curve>();
var pending = new List<Curve>();
foreach (var curve in source) if (curve != null && curve.IsValid) pending.Add(curve.DuplicateCurve());
var ordered = new List<Curve>();
var cursor = pending.Count > 0 ? pending[0].PointAtStart : Point3d.Origin;
while (pending.Count > 0)
{
int best = 0; bool reversed = false; double bestDist = double.PositiveInfinity;
for (int i = 0; i < pending.Count; i++)
{
double a = pending[i].PointAtStart.DistanceTo(cursor), b = pending[i].PointAtEnd.DistanceTo(cursor);
// Strict comparisons send ties to the earlier curve, and to its start before its end.
if (a < bestDist) { bestDist = a; best = i; reversed = false; }
if (b < bestDist) { bestDist = b; best = i; reversed = true; }
}
var next = pending[best]; pending.RemoveAt(best);
if (reversed) next.Reverse();
if (cursor.DistanceTo(next.PointAtStart) > 1e-9) links.Add(new LineCurve(cursor, next.PointAtStart));
ordered.Add(next);
cursor = next.PointAtEnd;
}
return ordered;
}
private static void SetMarkMetadata(Curve curve, string type, int index, double influence, double cutZ)
{ try { curve.UserDictionary.Set("MillingMarkType", type); } catch {} try { curve.UserDictionary.Set("MarkIndex", index); } catch {} try { curve.UserDictionary.Set("FieldInfluence", influence); } catch {} try { curve.UserDictionary.Set("CutZ", cutZ); } catch {} }
/// <summary>
/// t is clamped, so the result always lies between a and b.
/// </summary>
private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
public override Guid ComponentGuid => new("BC0DA641-6D19-4688-9D91-C0B7531CF11B");
protected override Bitmap? Icon => IconLoader.Load("LaserHatchIcon.png");
}
}
