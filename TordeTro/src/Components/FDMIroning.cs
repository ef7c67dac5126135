/*
 * Lays one family of closely spaced parallel lines over each closed top region, clips them to the
 * region after an optional inward offset, and tags each piece for a low-flow, low-speed pass. The
 * stripe and longest-curve helpers repeat the infill component's private ones, and clipping calls
 * FDMInfill.ClipToRegion, so a change to that method affects both components. Flow and speed
 * scales are stored in the metadata as given and are not clamped here.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
	// Creates short, dense, low-flow passes over top surfaces to improve top quality.
	public class FDMIroning : GH_Component
	{
		public FDMIroning()
			: base("Ironing", "Iron",
				"Generate a low-flow, tight-spacing skim over top surfaces and annotate flow/speed.",
				"TordeTro", "FDM") {}

		protected override void RegisterInputParams(GH_InputParamManager p)
		{
			p.AddCurveParameter("Top Regions", "R", "Closed top surfaces to iron", GH_ParamAccess.list);
			p.AddNumberParameter("Spacing", "S", "Line spacing (mm)", GH_ParamAccess.item, 0.20);
			p.AddNumberParameter("Angle", "A", "Angle in degrees", GH_ParamAccess.item, 0.0);
			p.AddNumberParameter("Flow Scale", "F", "Flow multiplier during ironing (0..1)", GH_ParamAccess.item, 0.12);
			p.AddNumberParameter("Speed Scale", "V", "Speed multiplier during ironing (0..1)", GH_ParamAccess.item, 0.4);
			p.AddNumberParameter("Overlap", "WO", "Inset inward before ironing (mm)", GH_ParamAccess.item, 0.0);
		}

		protected override void RegisterOutputParams(GH_OutputParamManager p)
		{
			p.AddCurveParameter("Ironing", "I", "Ironing line segments (annotated)", GH_ParamAccess.list);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			var regions = new List<Curve>();
			double spacing = 0.20, angleDeg = 0.0;
			double flowScale = 0.12, speedScale = 0.4, overlap = 0.0;
			// With no regions connected the component returns before setting any output; inputs
			// that are not set keep the defaults above.
			if (!DA.GetDataList(0, regions)) return;
			DA.GetData(1, ref spacing);
			DA.GetData(2, ref angleDeg);
			DA.GetData(3, ref flowScale);
			DA.GetData(4, ref speedScale);
			DA.GetData(5, ref overlap);

			double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
			var result = new List<Curve>();
			foreach (var rgn in regions)
			{
				// Open or null curves are dropped without a message, because the clip needs a
				// closed region.
				if (rgn == null || !rgn.IsClosed) continue;
				Curve clip = rgn.DuplicateCurve();
				// Offsets no larger than the model tolerance are skipped; otherwise the sign
				// follows the winding so both windings offset to the same side, and only the
				// longest resulting curve is used for clipping.
				if (overlap > tol)
				{
					var inner = rgn.Offset(Plane.WorldXY, rgn.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise ? overlap : -overlap, tol, CurveOffsetCornerStyle.Sharp);
					if (inner != null && inner.Length > 0) clip = PickLargest(inner);
				}
				var bb = clip.GetBoundingBox(true);
				// Only one direction is laid, unlike the grid infill's two. With the default
				// spacing 0.2, angle 0 and a 10 mm tall box, count is ceil(10/0.2)+2 = 52, so 54
				// lines are built.
				var lines = MakeStripeLines(bb, spacing, angleDeg);
				foreach (var ln in lines)
				{
					var inter = FDMInfill.ClipToRegion(clip, ln, tol);
					if (inter == null) continue;
					foreach (var seg in inter)
					{
						// Metadata is copied from the original region, not the offset one, and
						// then flow, speed, top flag and operation are written; IsTop is stored as
						// the integer 1.
						Helpers.FDMCurveMetadata.CopyKnown(rgn, seg, true);
						Helpers.FDMCurveMetadata.Set(seg, "FlowScale", flowScale);
						Helpers.FDMCurveMetadata.Set(seg, "SpeedScale", speedScale);
						Helpers.FDMCurveMetadata.Set(seg, "IsTop", 1);
						Helpers.FDMCurveMetadata.Set(seg, "OperationType", "Ironing");
						result.Add(seg);
					}
				}
			}
			DA.SetDataList(0, result);
		}

		/// <summary>
		/// Works like the infill component's version: the longest curve wins, ties keep the first,
		/// and the array must be non-empty.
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
		/// Uses the same construction as the infill component: lines at Z=0, two XY box diagonals
		/// long, stepped along the normal from one spacing before the box band to past its end.
		/// Spacing of zero or below gives no lines.
		/// </summary>
		private static List<LineCurve> MakeStripeLines(BoundingBox bb, double spacing, double angleDeg)
		{
			var lines = new List<LineCurve>();
			if (spacing <= 0.0) return lines;
			double rad = Rhino.RhinoMath.ToRadians(angleDeg);
			var dir = new Vector2d(Math.Cos(rad), Math.Sin(rad));
			if (dir.Length < 1e-12) return lines;
			dir.Unitize();
			var n = new Vector2d(-dir.Y, dir.X);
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
			int count = (int)Math.Ceiling((maxN - minN) / spacing) + 2;
			// Stripes are centred on the bbox centre's position along the stripe direction.
			double c = bb.Center.X * dir.X + bb.Center.Y * dir.Y;
			for (int i = -1; i <= count; i++)
			{
				double t = minN + i * spacing;
				var center = new Point2d(n.X * t + dir.X * c, n.Y * t + dir.Y * c);
				var halfSpan = new Vector2d(dir.X, dir.Y) * (Math.Sqrt(bb.Diagonal.X * bb.Diagonal.X + bb.Diagonal.Y * bb.Diagonal.Y) * 2.0);
				var p0 = new Point2d(center.X - halfSpan.X * 0.5, center.Y - halfSpan.Y * 0.5);
				var p1 = new Point2d(center.X + halfSpan.X * 0.5, center.Y + halfSpan.Y * 0.5);
				lines.Add(new LineCurve(new Point3d(p0.X, p0.Y, 0), new Point3d(p1.X, p1.Y, 0)));
			}
			return lines;
		}

		public override Guid ComponentGuid => new Guid("9A1D9D77-3EC5-4B78-8B5B-3D5D2E8D1A90");

		protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("Ironing.png");
	}
}
