/*
 * Grasshopper component that clears a single boundary curve using RhinoCommon offsets instead of
 * Clipper. It offsets the boundary once by minus half the tool diameter, takes a pass count from
 * the smaller side of that curve's bounding box, and then offsets that same first curve by whole
 * multiples of tool diameter times stepover. Only closed, valid results are kept. The inputs are
 * read into fields rather than locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing;

namespace TordeTro
{
	public class NewCurveClearing : GH_Component
	{
		// Define input parameter variables
		private Curve boundaryCurve;
		private double toolDiameter;
		private double stepover;

		public NewCurveClearing()
		  : base("NewCurveClearing", "Curve Clearing", "NewCurveClearing description", "TordeTro", "Milling")
		{
		}

		

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddCurveParameter("boundaryCurve", "C", "Boundary Curve", GH_ParamAccess.item);
			
			pManager.AddNumberParameter("toolDiameter", "TD", "Tool Diameter", GH_ParamAccess.item);

			pManager.AddNumberParameter("stepover", "SD", "Stepover", GH_ParamAccess.item);
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths",GH_ParamAccess.tree);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			if (!DA.GetData(0, ref boundaryCurve)) return;
			if (!DA.GetData(1, ref toolDiameter)) return;
			if (!DA.GetData(2, ref stepover)) return;

			// Negative half-diameter: a diameter of 6 gives -3.
			double offsetDistance = toolDiameter / -2.0;
			Curve[] firstOffsets = boundaryCurve.Offset(Plane.WorldXY, offsetDistance, 0.01, CurveOffsetCornerStyle.Sharp);
			// If Rhino cannot offset the curve, the component returns without setting any output.
			if (firstOffsets == null || firstOffsets.Length == 0) return;
			Curve offsetCurve = firstOffsets[0];

			// Compute the max amount of passes
			BoundingBox bbox = offsetCurve.GetBoundingBox(true);
			// A 100 x 40 box gives min(100, 40) / 2 = 20; with a 6 mm tool at 0.5 stepover, the
			// cap below is floor(20 / 3) = 6 passes.
			double diagonalDistance = Math.Min(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y) / 2.0; // Half of the smallest bounding box side
			double combinedStepover = toolDiameter * stepover;
			int maxIterations = (int)Math.Floor(diagonalDistance / combinedStepover);

			// Recursive clearing
			List<Curve> allOffsets = new List<Curve>();

			for (int i = 1; i <= maxIterations; i++)
			{
				// Each pass offsets the first offset curve by i stepovers, so pass 3 at a 3 mm
				// stepover lies 9 mm from it, rather than chaining offset after offset.
				double nextOffsetDistance = -i * combinedStepover;
				Curve[] currentOffsets = offsetCurve.Offset(Plane.WorldXY, nextOffsetDistance, 0.01, CurveOffsetCornerStyle.Sharp);
				if (currentOffsets != null)
				{
					foreach (var curve in currentOffsets)
					{
						// Open or invalid pieces are dropped, while every closed, valid piece of a
						// split offset is kept.
						if (curve.IsClosed && curve.IsValid)
						{
							allOffsets.Add(curve);
						}
					}
				}
			}

			// Include the first offset along with subsequent offsets
			List<Curve> allCurves = new List<Curve>();
			// The first offset comes ahead of all passes in the output.
			allCurves.Add(offsetCurve);
			allCurves.AddRange(allOffsets);

			DA.SetDataList(0, allCurves);
		}

		protected override Bitmap Icon
		{
			get { return null; }
			
		}

		public override Guid ComponentGuid
		{
			get { return new Guid("8f1d524d-3968-4edd-89ad-c40e050af7ed"); }
		}
	}
}
