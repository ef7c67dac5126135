/*
 * Grasshopper component that turns a closed polyline boundary and optional hole curves into nested
 * pocket-clearing toolpaths, using Clipper2 integer offsetting. SolveInstance scales XY
 * coordinates by 1000 and truncates them to Path64. It gives the boundary positive orientation and
 * the holes the opposite, so Clipper treats the holes as voids, then insets everything by half the
 * tool diameter. From that first inset it repeatedly offsets inward by tool diameter times
 * stepover, until a pass is empty or a cap derived from the bounding box is reached. Every path is
 * scaled back and closed as a flat polyline curve on Z = 0, with the first inset ahead of all
 * later rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing;
using System.Reflection;
using System.IO;
using Clipper2Lib;

namespace TordeTro
{
	public class ClipperComplex2DClearing : GH_Component
	{
		public ClipperComplex2DClearing()
		  : base("Complex 2D Clearing", "Cmplx Clearing", "Create offset toolpaths from Complex planar curves with holes", "TordeTro", "Milling")
		{
		}

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddCurveParameter("boundaryCurve", "C", "Boundary Curve", GH_ParamAccess.item);
			pManager.AddNumberParameter("toolDiameter", "TD", "Tool Diameter", GH_ParamAccess.item);
			// Stepover is a fraction of the tool diameter; the default 0.8 moves each ring 80
			// percent of the diameter inward.
			pManager.AddNumberParameter("stepover", "SD", "Stepover", GH_ParamAccess.item, 0.8);
			pManager.AddCurveParameter("Hole Curves", "H", "Curves representing holes", GH_ParamAccess.list);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths", GH_ParamAccess.list);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			Curve boundaryCurve = null;
			double toolDiameter = 0;
			double stepover = 0;
			List<Curve> holeCurves = new List<Curve>();

			if (!DA.GetData(0, ref boundaryCurve)) return;
			if (!DA.GetData(1, ref toolDiameter)) return;
			if (!DA.GetData(2, ref stepover)) return;
			// The return value is not checked, so an empty hole list means only the boundary is
			// offset.
			DA.GetDataList(3, holeCurves);

			if (toolDiameter <= 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be above 0");
			}

			if (stepover <= 0 || stepover > 1)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover value must be between 0.1 and 1.0.");
				return;
			}

			Polyline boundaryPolyline;
			// TryGetPolyline succeeds only for curves made of straight segments, so curved
			// boundaries are rejected here rather than approximated.
			if (!boundaryCurve.TryGetPolyline(out boundaryPolyline) || !boundaryCurve.IsClosed)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary curve must be a closed polyline.");
				return;
			}

			

			// Clipper works on integers, so coordinates are multiplied before truncation: x =
			// 12.3456 becomes 12345.6 and then 12345, keeping three decimals of model units.
			double scaleFactor = 1000; // Increase scale factor for higher precision
			PathD boundary = ConvertCurveToPathD(boundaryCurve, scaleFactor);
			// Holes that are not polylines come back null with a warning and are dropped rather
			// than stopping the solve.
			List<PathD> holes = holeCurves.Select(curve => ConvertCurveToPathD(curve, scaleFactor)).Where(p => p != null).ToList();

			Paths64 allPaths = new Paths64();
			Path64 boundary64 = ConvertPathDToPath64(boundary);
			// With polygon offsetting, opposite orientations make the holes act as voids: the
			// negative delta below shrinks the boundary and grows each hole.
			if (!Clipper.IsPositive(boundary64)) boundary64.Reverse();
			allPaths.Add(boundary64);
			foreach (var hole in holes)
			{
				Path64 hole64 = ConvertPathDToPath64(hole);
				if (Clipper.IsPositive(hole64)) hole64.Reverse();
				allPaths.Add(hole64);
			}

			// Miter limit 2.0 and arc tolerance 0, which lets Clipper pick its own arc tolerance;
			// round joins keep a constant distance around convex corners.
			ClipperOffset clipperOffset = new ClipperOffset(2.0, 0, false, false);
			clipperOffset.AddPaths(allPaths, JoinType.Round, EndType.Polygon);
			Paths64 insetCurves = new Paths64();
			// The delta is in scaled units: a 6 mm tool gives -6 * 1000 / 2 = -3000.
			clipperOffset.Execute(-toolDiameter * scaleFactor / 2, insetCurves);

			// Converted first, so the initial inset leads the output list.
			var toolpaths = convertPathsToCurves(insetCurves, scaleFactor);

			// Recursive clearing
			List<Paths64> allOffsets = new List<Paths64>();
			// Measured back in model units from the first inset, so the cap below can be compared
			// with unscaled tool sizes.
			BoundingBox bbox = GetBoundingBoxFromPaths(insetCurves, scaleFactor);
			double largestDimension = Math.Max(bbox.Diagonal.X, bbox.Diagonal.Y);
			// Upper bound on passes: a 100 x 40 inset with a 6 mm tool at 0.8 stepover gives
			// floor(100 / 4.8) = 20, though the empty-result break usually ends the loop sooner.
			int maxIterations = (int)Math.Floor(largestDimension / (toolDiameter * stepover));
			Paths64 currentPaths = new Paths64(insetCurves);

			for (int i = 1; i <= maxIterations; i++)
			{
				// Each pass offsets the previous pass, not the first inset, so the distance is one
				// stepover rather than i stepovers.
				double combinedStepover = -(toolDiameter * stepover * scaleFactor);
				ClipperOffset clipper = new ClipperOffset(2.0, 0, false, false);
				clipper.AddPaths(currentPaths, JoinType.Round, EndType.Polygon);
				Paths64 insetIteration = new Paths64();
				clipper.Execute(combinedStepover, insetIteration);

				// Check if the inset path is empty, stopping early if no valid paths are found.
				if (insetIteration.Count == 0)
				{
					break;
				}

				currentPaths = new Paths64(insetIteration);
				// Each non-empty pass is stored as its own group, ordered from outermost inward.
				allOffsets.Add(insetIteration);
			}

			foreach (var offset in allOffsets)
			{
				var offsetCurves = convertPathsToCurves(offset, scaleFactor);
				toolpaths.AddRange(offsetCurves);
			}

			DA.SetDataList(0, toolpaths);
		}

		private PathD ConvertCurveToPathD(Curve curve, double scaleFactor)
		{
			Polyline polyline;
			if (curve.TryGetPolyline(out polyline))
			{
				return new PathD(polyline.Select(pt => new PointD(pt.X * scaleFactor, pt.Y * scaleFactor)));
			}
			AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to convert curve to polyline.");
			return null;
		}

		private PathD ScalePathD(PathD path, double scaleFactor)
		{
			return new PathD(path.Select(pt => new PointD(pt.x * scaleFactor, pt.y * scaleFactor)));
		}

		private Path64 ConvertPathDToPath64(PathD pathD)
		{
			// The cast truncates toward zero, so a scaled coordinate loses up to one unit, which
			// is 0.001 in model units.
			return new Path64(pathD.Select(pt => new Point64((long)pt.x, (long)pt.y)));
		}

		private PathD ConvertPath64ToPathD(Path64 path64)
		{
			return new PathD(path64.Select(pt => new PointD(pt.X, pt.Y)));
		}

		private Polyline ConvertPathDToPolyline(PathD path)
		{
			double inverseScaleFactor = 1 / 1000.0;
			var pts = new Polyline(path.Select(p => new Point3d(p.x * inverseScaleFactor, p.y * inverseScaleFactor, 0)));
			if (!pts.IsClosed) pts.Add(pts[0]);
			return pts;
		}

		private BoundingBox GetBoundingBoxFromPaths(Paths64 paths, double scaleFactor)
		{
			List<Point3d> points = new List<Point3d>();

			foreach (var path in paths)
			{
				foreach (var pt in path)
				{
					points.Add(new Point3d(pt.X / scaleFactor, pt.Y / scaleFactor, 0));
				}
			}

			return new BoundingBox(points);
		}

		private List<Curve> convertPathsToCurves(Paths64 paths, double scaleFactor)
		{
			List<Curve> curves = new List<Curve>();
			double inverseScaleFactor = 1 / scaleFactor;
			foreach (var path in paths)
			{
				// Z is always 0, so the output lies on the world XY plane whatever the height of
				// the input curves.
				var pts = new Polyline(path.Select(p => new Point3d(p.X * inverseScaleFactor, p.Y * inverseScaleFactor, 0)));
				// Single-point paths are skipped; each kept path gets its first point appended,
				// because Clipper paths are implicitly closed.
				if (pts.Count > 1)
				{
					pts.Add(pts[0]); // Ensure the polyline is closed
					curves.Add(pts.ToNurbsCurve());
				}
			}
			return curves;
		}

		protected override Bitmap Icon
		{
			get
			{
				// Get the executing assembly and construct the resource path
				var assembly = Assembly.GetExecutingAssembly();
				string resourcePath = "TordeTro.Properties.ParallelPaths.png";

				// Attempt to load the resource
				using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
				{
					if (stream != null)
					{
						return new Bitmap(stream);
					}
				}

				// Without the embedded image the component has no custom icon.
				return null;
			}
		}

		public override Guid ComponentGuid
		{
			// Grasshopper identifies saved instances of this component by this fixed ID, so
			// changing it breaks existing definitions.
			get { return new Guid("5f51ff84-f917-4592-a80a-485ccc457e56"); }
		}
	}
}
