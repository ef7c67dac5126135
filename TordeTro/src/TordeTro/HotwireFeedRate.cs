using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace TordeTro.TordeTro
{
	/// <summary>
	/// Estimates a hot-wire foam cutting feed rate from a lookup base rate divided by the foam
	/// thickness.
	/// </summary>
	public class HotwireFeedRate : GH_Component
	{
		public HotwireFeedRate()
		  : base("Hotwire Feed Rate", "HW Feed", "Calculates the feed rate for CNC hotwire foam cutting based on foam type and thickness", "TordeTro", "Hotwire")
		{
		}

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddTextParameter("Foam Type", "FT", "Type of foam for CNC hotwire foam cutting", GH_ParamAccess.item);
			pManager.AddNumberParameter("Foam Thickness", "TH", "Thickness of foam (in inches or millimeters)", GH_ParamAccess.item);
			pManager.AddBooleanParameter("Metric", "M", "True for metric units, false for imperial units", GH_ParamAccess.item, false); // Added default value
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddNumberParameter("Feed Rate", "FR", "Calculated feed rate (in inches or millimeters per minute)", GH_ParamAccess.item);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			string foamType = "";
			double foamThickness = 0.0;
			bool isMetric = false; // Default value set to false

			if (!DA.GetData(0, ref foamType)) return;
			if (!DA.GetData(1, ref foamThickness)) return;
			if (!DA.GetData(2, ref isMetric)) return;

			if (string.IsNullOrEmpty(foamType))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Foam Type is empty or null");
				return;
			}
			// Convert metric units to imperial units
			if (isMetric)
			{
				// All calculation is done in inches; the result is converted back to millimetres
				// afterwards.
				foamThickness /= 25.4; // Convert mm to inches
			}

			double feedRate = CalculateFeedRate(foamType, foamThickness, isMetric);

			DA.SetData(0, feedRate);
		}
		private double CalculateFeedRate(string foamType, double foamThickness, bool isMetric)
		{
			Dictionary<string, double> foamFeedRates = new Dictionary<string, double>
			{
				{"EPS", 12.0 }, 
				{"XPS", 20.0 }, 
				{"EPP", 24.0 }, 
				{"Polyurethane", 28.0}
			};

			double feedRate = -1.0;
			// Keys match exactly and case-sensitively; an unknown foam type returns -1.
			if (foamFeedRates.ContainsKey(foamType))
			{
				feedRate = foamFeedRates[foamType];
				// Adjust feed rate based on foam thickness (to account for both hotwire temperature and foam heat resistance)
				// Ensure thickness doesn't result in overly large feed rates
				double adjustedThickness = Math.Max(1, foamThickness);
				feedRate /= adjustedThickness;
				// Convert back to metric if needed
				if (isMetric)
				{
					feedRate *= 25.4; // Convert inches per minute to mm per minute
				}
			}
			return feedRate;
		}
		protected override System.Drawing.Bitmap Icon
		{
			get
			{
				return null;
			}
		}

		public override System.Guid ComponentGuid
		{
			get { return new Guid("99afb5e6-354a-4b39-8d27-b5c00480270a"); }
		}
	}
}
