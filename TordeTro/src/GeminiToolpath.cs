/*
 * Grasshopper component that slices a Brep with horizontal planes from its top downward in
 * step-down increments and offsets each slice by minus half the tool diameter. It then repeatedly
 * offsets those contours by tool diameter times step over. SolveInstance validates the three
 * numbers, GenerateContours builds the starting contours, RecursiveOffset builds rings level by
 * level, and CreateOutputDataTree puts each level on its own branch. Only the first piece of each
 * offset continues a chain; extra pieces of a split offset start their own chain through a nested
 * call.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro
{
	public class GeminiToolpath : GH_Component
	{
		public GeminiToolpath()
		  : base("Gemini Toolpath", "TPGen", "Generates roughing toolpaths for CNC", "TordeTro", "Machining")
		{
		}

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddBrepParameter("Brep", "B", "Input Brep", GH_ParamAccess.item);
			pManager.AddNumberParameter("Tool Diameter", "D", "Diameter of the cutting tool", GH_ParamAccess.item);
			// Step over is a fraction of the diameter; values of 0 or below and anything above 1
			// are rejected.
			pManager.AddNumberParameter("Step Over", "SO", "Step over percentage (0.0 - 1.0)", GH_ParamAccess.item);
			pManager.AddNumberParameter("Step Down", "SD", "Depth per cut", GH_ParamAccess.item);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths", GH_ParamAccess.tree);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			Brep brep = null;
			double toolDiameter = 0.0;
			double stepOver = 0.0;
			double stepDown = 0.0;

			if (!DA.GetData(0, ref brep)) return;
			if (!DA.GetData(1, ref toolDiameter)) return;
			if (!DA.GetData(2, ref stepOver)) return;
			if (!DA.GetData(3, ref stepDown)) return;

			if (stepOver <= 0 || stepOver > 1)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Over must be between 0 and 1");
				return;
			}

			if (stepDown <= 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Down must be greater than 0");
				return;
			}

			if (toolDiameter <= 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be greater than 0");
				return;
			}

			// Generate contours by slicing the Brep
			List<Curve> contours = GenerateContours(brep, toolDiameter, stepDown);

			// Create recursive offsets
			List<List<Curve>> toolpaths = RecursiveOffset(contours, toolDiameter, stepOver);

			// Convert toolpaths to a tree structure for Grasshopper
			DA.SetDataTree(0, CreateOutputDataTree(toolpaths));
		}

		private List<Curve> GenerateContours(Brep brep, double toolDiameter, double stepDown)
		{
			List<Curve> initialContours = new List<Curve>();
			BoundingBox bbox = brep.GetBoundingBox(true);
			double maxZ = bbox.Max.Z;
			double minZ = bbox.Min.Z;
			double offset = -toolDiameter / 2; // Half of the tool diameter

			// Slicing starts at the top of the box and stops before minZ: maxZ 10, minZ 0 and step
			// 3 cut at 10, 7, 4 and 1, so the bottom face is never sliced.
			for (double z = maxZ; z > minZ; z -= stepDown)
			{
				// The plane is world-aligned through z, so slices are horizontal whatever the
				// Brep's orientation.
				Plane slicePlane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
				Curve[] intersectionCurves;
				Point3d[] intersectionPoints;

				// 0.01 is the intersection tolerance in model units; a failed intersection just
				// skips that level.
				bool success = Intersection.BrepPlane(brep, slicePlane, 0.01, out intersectionCurves, out intersectionPoints);
				if (success)
				{
					foreach (var curve in intersectionCurves)
					{
						// Which side the negative distance lands on depends on the curve's
						// direction; only the first resulting piece is kept.
						var offsetCurves = curve.Offset(Plane.WorldXY, offset, 0.01, CurveOffsetCornerStyle.Sharp);
						if (offsetCurves != null && offsetCurves.Length > 0)
						{
							initialContours.Add(offsetCurves[0]);
						}
					}
				}
			}

			return initialContours;
		}

		/// <summary>
		/// Loops until a pass accepts no curves. The input contours themselves are not returned, so
		/// the first level is their first offset. The pass that ends the loop still adds its empty
		/// list, so any non-empty input yields a final empty level. Empty input returns an empty
		/// list.
		/// </summary>
		private List<List<Curve>> RecursiveOffset(List<Curve> curves, double toolDiameter, double stepOver)
		{
			List<List<Curve>> allOffsets = new List<List<Curve>>();
			List<Curve> splitCurves = new List<Curve>();

			while (curves.Count > 0)
			{
				List<Curve> newOffsets = new List<Curve>();
				foreach (var curve in curves)
				{
					// Invert the offset direction by using a negative value
					double offsetDistance = -(toolDiameter * stepOver);
					var offsetCurves = curve.Offset(Plane.WorldXY, offsetDistance, 0.01, CurveOffsetCornerStyle.Sharp);

					if (offsetCurves != null && offsetCurves.Length > 0)
					{
						Curve newCurve = offsetCurves[0];

						// Ensure the new curve is smaller in perimeter
						if (IsCurveShorter(newCurve, curve))
						{
							newOffsets.Add(newCurve);

							// Collect additional curves
							for (int i = 1; i < offsetCurves.Length; i++)
							{
								// Extra pieces are collected only when the first piece passed the
								// length test.
								splitCurves.Add(offsetCurves[i]);
							}
						}
					}
				}
				allOffsets.Add(newOffsets);
				curves = newOffsets;

				// Process collected split curves
				if (splitCurves.Count > 0)
				{
					// The split pieces' levels are inserted between this level and the next level
					// of the current chain.
					allOffsets.AddRange(RecursiveOffset(splitCurves, toolDiameter, stepOver));
					// Cleared after the nested call so the same pieces are not offset again on the
					// next pass.
					splitCurves.Clear();
				}
			}
			return allOffsets;
		}

		private bool IsCurveShorter(Curve newCurve, Curve originalCurve)
		{
			// Check if the new curve is shorter than the original curve
			double newLength = newCurve.GetLength();
			double originalLength = originalCurve.GetLength();

			// Accepts the new curve only if it is strictly shorter than the original, e.g. an
			// original of 100 accepts anything under 100.
			return newLength < originalLength;
		}

		private DataTree<Curve> CreateOutputDataTree(List<List<Curve>> toolpaths)
		{
			DataTree<Curve> dataTree = new DataTree<Curve>();

			for (int i = 0; i < toolpaths.Count; i++)
			{
				// Level i goes to branch {i}, so branch order matches nesting order.
				GH_Path path = new GH_Path(i);
				dataTree.AddRange(toolpaths[i], path);
			}

			return dataTree;
		}

		public override Guid ComponentGuid
		{
			// Fixed ID Grasshopper uses to match saved instances of this component.
			get { return new Guid("035999ab-9eba-4a2e-aba9-cfbbd0eb12e5"); }
		}
	}
}
