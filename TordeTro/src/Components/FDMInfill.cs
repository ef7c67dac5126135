/*
 * Turns closed boundary curves into FDM infill segments that lie inside each boundary, optionally
 * shrunk by a wall-overlap offset. SolveInstance reads the inputs and offsets each closed
 * boundary. It then either builds families of straight parallel lines across the boundary's
 * bounding box with MakeStripeLines, or samples a periodic field over that box and traces its
 * level contours with MakeGyroidIsocontours. Both kinds of candidate curve go through
 * ClipToRegion, which keeps only the spans inside the offset boundary. AnnotateSegment then tags
 * each span with metadata copied from the untouched boundary plus the operation and pattern names,
 * and all boundaries feed one output list.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;

namespace TordeTro.Components
{
	/// <summary>
	/// Grasshopper component under the TordeTro FDM tab; its ClipToRegion is also called by the
	/// ironing component.
	/// </summary>
	public class FDMInfill : GH_Component
	{
		public FDMInfill()
			: base("FDM Infill", "Infill",
				"Generate grid or tri-hex infill clipped to boundaries with optional wall overlap.",
				"TordeTro", "FDM") {}

		public override GH_Exposure Exposure => GH_Exposure.primary;

		protected override void RegisterInputParams(GH_InputParamManager p)
		{
			p.AddCurveParameter("Boundaries", "B", "Closed regions to fill", GH_ParamAccess.list);
			// Text other than Grid or TriHex, compared without regard to case, falls through to
			// the contour pattern, so an unrecognised name gives contours rather than an error.
			p.AddTextParameter("Pattern", "P", "Pattern: Grid, TriHex, or Gyroid", GH_ParamAccess.item, "Grid");
			p.AddNumberParameter("Line Spacing", "S", "Infill line spacing (mm)", GH_ParamAccess.item, 3.0);
			p.AddNumberParameter("Angle", "A", "Base angle in degrees (Grid base; TriHex rotates internally)", GH_ParamAccess.item, 45.0);
			p.AddNumberParameter("Wall Overlap", "WO", "Inset inward before infill (mm)", GH_ParamAccess.item, 0.0);
			// Density and Z Phase are used only by the contour pattern, where values outside 0..1
			// are clamped.
			p.AddNumberParameter("Density", "D", "Relative density 0..1 (more iso-levels)", GH_ParamAccess.item, 0.5);
			p[p.ParamCount - 1].Optional = true;
			p.AddNumberParameter("Z Phase", "ZP", "Phase shift fraction 0..1 to vary pattern between layers", GH_ParamAccess.item, 0.0);
			p[p.ParamCount - 1].Optional = true;
		}

		protected override void RegisterOutputParams(GH_OutputParamManager p)
		{
			p.AddCurveParameter("Infill", "I", "Infill line segments", GH_ParamAccess.list);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			var regions = new List<Curve>();
			string pattern = "Grid";
			double spacing = 3.0;
			double angleDeg = 45.0;
			double overlap = 0.0;
			// Without any boundary the component stops and sets no output; the later reads leave
			// the local defaults in place when an input has no value.
			if (!DA.GetDataList(0, regions)) return;
			DA.GetData(1, ref pattern);
			DA.GetData(2, ref spacing);
			DA.GetData(3, ref angleDeg);
			DA.GetData(4, ref overlap);
			double density = 0.5;
			double zPhase = 0.0;
			DA.GetData(5, ref density);
			DA.GetData(6, ref zPhase);

			// With no open Rhino document the tolerance falls back to 0.01, which also sets the
			// smallest overlap that triggers an offset.
			double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
			Plane plane = Plane.WorldXY;

			var outCurves = new List<Curve>();
			foreach (var rgn in regions)
			{
				if (rgn == null || !rgn.IsClosed) continue;
				// Apply inward overlap by offsetting inside then using the inner region
				Curve clipRegion = rgn.DuplicateCurve();
				// Offsets no larger than the model tolerance are skipped, and the clip then
				// uses an unmodified copy of the boundary.
				if (overlap > tol)
				{
					// The distance sign flips with the winding around +Z so clockwise and
					// counter-clockwise boundaries are offset to the same side. When the offset
					// returns null or nothing, the unmodified copy is kept; when it returns
					// several curves only the longest is kept and the rest are dropped.
					var inner = rgn.Offset(plane, rgn.ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.Clockwise ? overlap : -overlap, tol, CurveOffsetCornerStyle.Sharp);
					if (inner != null && inner.Length > 0) clipRegion = PickLargest(inner);
				}
				// Candidate lines and contours are sized from the offset region's box, not from
				// the original boundary.
				var bb = clipRegion.GetBoundingBox(true);

				if (pattern.Equals("grid", StringComparison.OrdinalIgnoreCase))
				{
					// Grid is two stripe families at right angles, each clipped separately, so
					// segments are not split where the two families cross.
					var lines = MakeStripeLines(bb, spacing, angleDeg);
					var orthoLines = MakeStripeLines(bb, spacing, angleDeg + 90.0);
					ClipLinesToRegion(clipRegion, rgn, lines, tol, outCurves, pattern: "Grid");
					ClipLinesToRegion(clipRegion, rgn, orthoLines, tol, outCurves, pattern: "Grid");
				}
				else if (pattern.Equals("trihex", StringComparison.OrdinalIgnoreCase))
				{
					// TriHex lays three families at the base angle and at 60 and 120 degrees from
					// it, all with the same spacing; angle 45 gives stripes at 45, 105 and 165
					// degrees.
					var lines0 = MakeStripeLines(bb, spacing, angleDeg);
					var lines60 = MakeStripeLines(bb, spacing, angleDeg + 60.0);
					var lines120 = MakeStripeLines(bb, spacing, angleDeg + 120.0);
					ClipLinesToRegion(clipRegion, rgn, lines0, tol, outCurves, pattern: "TriHex");
					ClipLinesToRegion(clipRegion, rgn, lines60, tol, outCurves, pattern: "TriHex");
					ClipLinesToRegion(clipRegion, rgn, lines120, tol, outCurves, pattern: "TriHex");
				}
				else // Gyroid scaffold as filled zero-thickness contours
				{
					// The contour pass returns many short two-point segments, each clipped on its
					// own, so output for this pattern is not joined into longer curves.
					var lines = MakeGyroidIsocontours(bb, spacing, angleDeg, density, zPhase);
					ClipCurvesToRegion(clipRegion, rgn, lines, tol, outCurves, pattern: "Gyroid");
				}
			}

			DA.SetDataList(0, outCurves);
		}

		/// <summary>
		/// Returns the longest curve, and ties keep the earlier one. curves[0] is read
		/// unconditionally, so the caller must pass a non-empty array.
		/// </summary>
		private static Curve PickLargest(Curve[] curves)
		{
			Curve best = curves[0];
			double bestLen = best.GetLength();
			for (int i = 1; i < curves.Length; i++)
			{
				double len = curves[i].GetLength();
				if (len > bestLen) { best = curves[i]; bestLen = len; }
			}
			return best;
		}

		/// <summary>
		/// Builds lines at Z=0 running angleDeg from +X, stepped along the left-hand normal n
		/// across the band that the box corners project onto. Example: a box 0..10 in X and Y with
		/// angle 0 and spacing 3 gives n=(0,1), minN 0, maxN 10 and count 6, so i runs -1..6 and
		/// lines sit at y=-3,0,...,18, each 28.28 long and centred at x=5. Spacing of zero or below
		/// returns an empty list.
		/// </summary>
		private static List<LineCurve> MakeStripeLines(BoundingBox bb, double spacing, double angleDeg)
		{
			var lines = new List<LineCurve>();
			if (spacing <= 0.0) return lines;
			double rad = RhinoMath.ToRadians(angleDeg);
			var dir = new Vector2d(Math.Cos(rad), Math.Sin(rad));
			if (dir.Length < 1e-12) return lines;
			dir.Unitize();
			var n = new Vector2d(-dir.Y, dir.X);

			// Project bbox corners to get line-parameter range
			var corners = new List<Point2d>
			{
				new Point2d(bb.Min.X, bb.Min.Y),
				new Point2d(bb.Min.X, bb.Max.Y),
				new Point2d(bb.Max.X, bb.Min.Y),
				new Point2d(bb.Max.X, bb.Max.Y)
			};
			double minN = double.PositiveInfinity, maxN = double.NegativeInfinity;
			foreach (var p in corners)
			{
				double q = p.X * n.X + p.Y * n.Y;
				if (q < minN) minN = q;
				if (q > maxN) maxN = q;
			}
			// The +2 and the start at i=-1 add spare lines past both ends of the band so it is
			// covered at its edges; lines beyond the region clip to nothing.
			int count = (int)Math.Ceiling((maxN - minN) / spacing) + 2;
			// Stripes are centred on the bbox centre's position along the stripe direction.
			double c = bb.Center.X * dir.X + bb.Center.Y * dir.Y;
			for (int i = -1; i <= count; i++)
			{
				double t = minN + i * spacing;
				// Long infinite-ish segment spanning bbox diagonal
				var center = new Point2d(n.X * t + dir.X * c, n.Y * t + dir.Y * c);
				// Each line is twice the bbox diagonal long and centred where the stripe passes
				// the bbox centre, which keeps it crossing the whole box at any angle.
				var halfSpan = new Vector2d(dir.X, dir.Y) * (Math.Sqrt(bb.Diagonal.X * bb.Diagonal.X + bb.Diagonal.Y * bb.Diagonal.Y) * 2.0);
				var p0 = new Point2d(center.X - halfSpan.X * 0.5, center.Y - halfSpan.Y * 0.5);
				var p1 = new Point2d(center.X + halfSpan.X * 0.5, center.Y + halfSpan.Y * 0.5);
				lines.Add(new LineCurve(new Point3d(p0.X, p0.Y, 0), new Point3d(p1.X, p1.Y, 0)));
			}
			return lines;
		}

		private static void ClipLinesToRegion(Curve region, Curve sourceRegion, List<LineCurve> lines, double tol, List<Curve> outCurves, string pattern)
		{
			foreach (var ln in lines)
			{
				// A line with no overlap gives no pieces and is skipped. Each returned piece
				// becomes its own output segment.
				var inter = ClipToRegion(region, ln, tol);
				if (inter == null) continue;
				foreach (var seg in inter)
				{
					outCurves.Add(AnnotateSegment(seg, sourceRegion, pattern));
				}
			}
		}

		private static void ClipCurvesToRegion(Curve region, Curve sourceRegion, List<Curve> curves, double tol, List<Curve> outCurves, string pattern)
		{
			foreach (var c in curves)
			{
				var inter = ClipToRegion(region, c, tol);
				if (inter == null) continue;
				foreach (var seg in inter)
				{
					outCurves.Add(AnnotateSegment(seg, sourceRegion, pattern));
				}
			}
		}

		/// <summary>
		/// The pieces of an open curve, taken onto the region's plane, that lie inside the closed
		/// region. Curve booleans take closed curves only, so the curve is split where it crosses
		/// the region and each span whose middle is inside is kept.
		/// </summary>
		internal static Curve[] ClipToRegion(Curve region, Curve open, double tol)
		{
			// A region that is not planar within tol is treated as lying in world XY.
			if (!region.TryGetPlane(out Plane plane, tol)) plane = Plane.WorldXY;
			Curve flat = Curve.ProjectToPlane(open, plane);
			// Domain ends are included so the spans before the first crossing and after the last
			// one are tested too.
			var splitTs = new List<double> { flat.Domain.T0, flat.Domain.T1 };
			foreach (var e in Rhino.Geometry.Intersect.Intersection.CurveCurve(flat, region, tol, tol))
			{
				// Where the curve runs along the boundary, both ends of the overlap become split
				// points; that span's midpoint then lies on the boundary, is not Inside, and is
				// dropped.
				if (e.IsPoint) splitTs.Add(e.ParameterA);
				else { splitTs.Add(e.OverlapA.T0); splitTs.Add(e.OverlapA.T1); }
			}
			splitTs.Sort();
			var pieces = new List<Curve>();
			for (int i = 0; i + 1 < splitTs.Count; i++)
			{
				// Duplicate split values, such as a crossing exactly at a curve end, leave
				// zero-length spans that are skipped here.
				if (splitTs[i + 1] - splitTs[i] <= RhinoMath.ZeroTolerance) continue;
				// One midpoint test per span suffices because the curve does not cross the
				// boundary between neighbouring split points.
				if (region.Contains(flat.PointAt(0.5 * (splitTs[i] + splitTs[i + 1])), plane, tol) == PointContainment.Inside)
					pieces.Add(flat.Trim(splitTs[i], splitTs[i + 1]));
			}
			// When nothing lies inside, the result is an empty array, not null.
			return pieces.ToArray();
		}

		private static Curve AnnotateSegment(Curve segment, Curve sourceRegion, string pattern)
		{
			// Metadata comes from the unmodified boundary, so the offset copy need not carry it;
			// the operation and pattern keys are written after the copy.
			Helpers.FDMCurveMetadata.CopyKnown(sourceRegion, segment, true);
			Helpers.FDMCurveMetadata.Set(segment, "OperationType", "Infill");
			Helpers.FDMCurveMetadata.Set(segment, "Pattern", pattern);
			return segment;
		}

		// Approximate gyroid scaffold by sampling plane z=0 and extracting iso-contours via marching squares
		// on a dense grid.
		private static List<Curve> MakeGyroidIsocontours(BoundingBox bb, double spacing, double angleDeg, double density, double zPhase)
		{
			var segs = new List<Curve>();
			// Use a grid tuned to spacing, standard gyroid mapping
			double kScale = Math.Max(0.001, spacing);
			// k makes the field repeat once per spacing along each rotated axis; spacing at or
			// below 0.001 is floored so k stays finite.
			double k = 2.0 * Math.PI / kScale;
			double ang = RhinoMath.ToRadians(angleDeg);
			double wx = Math.Cos(ang), wy = Math.Sin(ang);
			double z = 2.0 * Math.PI * Clamp01(zPhase); // convert phase fraction to radians
			// sample grid based on bbox; cap resolution for performance
			double cell = Math.Max(0.25, spacing / 8.0);
			int nx = Math.Max(2, (int)Math.Ceiling((bb.Max.X - bb.Min.X) / cell) + 1);
			int ny = Math.Max(2, (int)Math.Ceiling((bb.Max.Y - bb.Min.Y) / cell) + 1);
			var x = new double[nx];
			var y = new double[ny];
			for (int i = 0; i < nx; i++) x[i] = bb.Min.X + i * cell;
			for (int j = 0; j < ny; j++) y[j] = bb.Min.Y + j * cell;
			// Evaluate potential over the grid
			var pot = new double[nx, ny];
			for (int j = 0; j < ny; j++)
			{
				for (int i = 0; i < nx; i++)
				{
					double px = x[i], py = y[j];
					double xr = wx * px + wy * py;  // rotate into pattern space
					double yr = -wy * px + wx * py;
					pot[i, j] = Math.Sin(k * xr + z) * Math.Cos(k * yr + z)
							 + Math.Sin(k * yr + z) * Math.Cos(k * xr + z);
				}
			}

			// Build multiple iso levels based on density: more levels => thicker pattern.
			var levels = BuildIsoSet(density);
			// Each level is traced over every cell independently, so segments from different
			// levels are mixed in one list.
			foreach (var iso in levels)
			{
				for (int j = 0; j < ny - 1; j++)
				{
					for (int i = 0; i < nx - 1; i++)
					{
						var p0 = new Point3d(x[i], y[j], 0);
						var p1 = new Point3d(x[i + 1], y[j], 0);
						var p2 = new Point3d(x[i + 1], y[j + 1], 0);
						var p3 = new Point3d(x[i], y[j + 1], 0);
						double v0 = pot[i, j], v1 = pot[i + 1, j], v2 = pot[i + 1, j + 1], v3 = pot[i, j + 1];
						// Bits 1, 2, 4 and 8 mark corners p0 (i,j), p1 (i+1,j), p2 (i+1,j+1) and
						// p3 (i,j+1) lying above the level; masks 0 and 15 mean the whole cell is
						// on one side and has no crossing.
						int mask = 0;
						if (v0 > iso) mask |= 1;
						if (v1 > iso) mask |= 2;
						if (v2 > iso) mask |= 4;
						if (v3 > iso) mask |= 8;
						if (mask == 0 || mask == 15) continue;
						// Edges are numbered 0 = p0-p1, 1 = p1-p2, 2 = p2-p3 and 3 = p3-p0, and
						// each case joins the edges whose ends straddle the level; mask 1 (only p0
						// above) links the left and bottom edges. Masks 5 and 10 have opposite
						// corners above and emit two segments by a fixed pairing, without sampling
						// the cell centre.
						switch (mask)
						{
							case 1: Add(EdgePoint(3), EdgePoint(0)); break;
							case 2: Add(EdgePoint(0), EdgePoint(1)); break;
							case 3: Add(EdgePoint(3), EdgePoint(1)); break;
							case 4: Add(EdgePoint(1), EdgePoint(2)); break;
							case 5: Add(EdgePoint(0), EdgePoint(1)); Add(EdgePoint(2), EdgePoint(3)); break;
							case 6: Add(EdgePoint(0), EdgePoint(2)); break;
							case 7: Add(EdgePoint(3), EdgePoint(2)); break;
							case 8: Add(EdgePoint(2), EdgePoint(3)); break;
							case 9: Add(EdgePoint(0), EdgePoint(2)); break;
							case 10: Add(EdgePoint(0), EdgePoint(3)); Add(EdgePoint(1), EdgePoint(2)); break;
							case 11: Add(EdgePoint(1), EdgePoint(2)); break;
							case 12: Add(EdgePoint(1), EdgePoint(3)); break;
							case 13: Add(EdgePoint(0), EdgePoint(1)); break;
							case 14: Add(EdgePoint(3), EdgePoint(0)); break;
						}

						// These local functions capture this cell's corners and values and the
						// current level.
						void Add(Point3d a, Point3d b)
						{
							segs.Add(new LineCurve(a, b));
						}

						Point3d EdgePoint(int edge)
						{
							switch (edge)
							{
								case 0: return LerpIso(p0, v0, p1, v1, iso);
								case 1: return LerpIso(p1, v1, p2, v2, iso);
								case 2: return LerpIso(p2, v2, p3, v3, iso);
								default: return LerpIso(p3, v3, p0, v0, iso);
							}
						}
					}
				}
			}

			return segs;
		}

		/// <summary>
		/// Locates the level between two samples by linear interpolation, clamped to the edge.
		/// Example: va -0.2, vb 0.6 and iso 0 give t = 0.2/0.8 = 0.25, a quarter of the way from a.
		/// Equal values give the midpoint.
		/// </summary>
		private static Point3d LerpIso(Point3d a, double va, Point3d b, double vb, double iso)
		{
			double t = 0.5;
			double denom = (vb - va);
			if (Math.Abs(denom) > 1e-12) t = (iso - va) / denom;
			t = Math.Max(0.0, Math.Min(1.0, t));
			return new Point3d(
				a.X + (b.X - a.X) * t,
				a.Y + (b.Y - a.Y) * t,
				a.Z + (b.Z - a.Z) * t
			);
		}

		/// <summary>
		/// Density picks 1 to 5 levels spread evenly from -0.8 to 0.8, with 0 added only for odd
		/// counts. Density 0.5 gives 3 levels {-0.8, 0, 0.8}; 0.75 gives 4 levels {-0.8, -0.4, 0.4,
		/// 0.8}; 0.125 gives d*4 = 0.5, which Math.Round rounds to even 0, leaving just {0}.
		/// </summary>
		private static double[] BuildIsoSet(double density)
		{
			double d = Clamp01(density);
			// More levels when denser. Levels are centered around 0 to keep structure balanced.
			int levels = 1 + (int)Math.Round(d * 4); // 1..5 levels
			if (levels <= 1) return new double[] { 0.0 };
			var list = new List<double>();
			int half = levels / 2;
			double range = 0.8; // cover enough span so multiple distinct contours appear
			for (int i = half; i >= 1; i--)
			{
				list.Add(-range * (i) / half);
			}
			if (levels % 2 == 1) list.Add(0.0);
			for (int i = 1; i <= half; i++)
			{
				list.Add(range * (i) / half);
			}
			return list.ToArray();
		}

		/// <summary>
		/// Values below 0 become 0 and values above 1 become 1; NaN passes through unchanged.
		/// </summary>
		private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

		protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("FDMInfill.png");

		public override Guid ComponentGuid => new Guid("C2A4D0B0-2D88-4E29-BB51-EC3F3F9239B4");
	}
}
