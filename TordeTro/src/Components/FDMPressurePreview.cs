/*
 * Estimates extrusion-pressure risk along an ordered list of curves. Each usable curve gets a
 * volumetric demand built from its own user-dictionary values, falling back to the optional stream
 * settings and then to fixed defaults. Each curve is then compared with the one before it. The
 * relative change in demand is raised by a factor of 1.25 when the travel gap between them is
 * short. Transitions above the limit come out as points, link lines, severities, a text summary
 * and a warning.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Estimates pressure risk along an ordered FDM sequence by flagging abrupt
    /// changes in volumetric demand. This is intentionally relative, not a
    /// calibrated material-pressure model.
    /// </summary>
    public class FDMPressurePreview : GH_Component
    {
        public FDMPressurePreview()
            : base("FDM Pressure Preview", "FDMPressure",
                "Estimates extrusion-pressure risk from abrupt changes in flow demand between ordered FDM toolpaths.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Ordered Toolpaths", "TP", "FDM toolpaths in intended print order.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream",
                "Optional stream providing feed, width, height, and flow defaults.", GH_ParamAccess.item);
            // Without a stream, the fallbacks below apply: feed 2400, width 0.45, height 0.2 and
            // flow 1.0.
            p[1].Optional = true;
            p.AddNumberParameter("Demand Change Limit", "Limit",
                "Relative demand change that becomes risky. 0.5 means a 50% change.", GH_ParamAccess.item, 0.50);
            p.AddNumberParameter("Short Travel", "Travel",
                "Travel gaps below this distance increase restart-pressure risk.", GH_ParamAccess.item, 2.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Acceptable", "OK", "True when no configured pressure-risk transitions were found.", GH_ParamAccess.item);
            p.AddPointParameter("Risk Points", "P", "Start points of risky pressure transitions.", GH_ParamAccess.list);
            p.AddCurveParameter("Transition Links", "L", "Links between paths at risky transitions.", GH_ParamAccess.list);
            p.AddNumberParameter("Demand", "D", "Estimated volumetric demand per path in mm^3/s.", GH_ParamAccess.list);
            p.AddNumberParameter("Severity", "Sev", "Relative pressure-change severity per risky transition.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable pressure preview summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputPaths = new List<Curve>();
            GH_GCodeSettings stream = null;
            double changeLimit = 0.50;
            double shortTravel = 2.0;
            // With no toolpath data the component stops before setting any output.
            if (!DA.GetDataList(0, inputPaths)) return;
            DA.GetData(1, ref stream);
            DA.GetData(2, ref changeLimit);
            DA.GetData(3, ref shortTravel);
            // Flooring the limit at 1% keeps a zero or negative input from flagging every
            // transition, including identical neighbours.
            changeLimit = Math.Max(0.01, changeLimit);
            shortTravel = Math.Max(0.0, shortTravel);

            var settings = stream?.Value as PrintingGCodeSettings;
            // Each fallback is floored at 0.001, so demand stays positive and the later division
            // by the previous demand stays bounded.
            double defaultFeed = Math.Max(0.001, settings?.FeedRate ?? 2400);
            double defaultWidth = Math.Max(0.001, settings?.EffectiveLineWidth() ?? 0.45);
            double defaultHeight = Math.Max(0.001, settings?.LayerHeight ?? 0.2);
            double defaultFlow = Math.Max(0.001, settings?.FlowMultiplier ?? 1.0);

            var paths = new List<Curve>();
            var demands = new List<double>();
            foreach (Curve curve in inputPaths)
            {
                // Null, invalid or zero-length curves are skipped together with their demand, so
                // paths[i] and demands[i] stay aligned. This is also why the analyzed count can be
                // smaller than the input count.
                if (curve == null || !curve.IsValid || curve.GetLength() <= 1e-9) continue;
                paths.Add(curve);
                double width = Math.Max(0.001, ReadUserDouble(curve, "LineWidth") ?? defaultWidth);
                double height = Math.Max(0.001, ReadUserDouble(curve, "LayerHeight") ?? defaultHeight);
                // Per-curve LineWidth and LayerHeight replace the defaults, but FlowScale is
                // relative: it is multiplied by the stream's flow multiplier.
                double flow = Math.Max(0.001, ReadUserDouble(curve, "FlowScale") ?? 1.0) * defaultFlow;
                // SpeedScale multiplies the feed, and the feed is treated as per minute, hence the
                // /60. Example: width 0.45, height 0.2, flow 1, feed 2400 and speed 1 give 0.45 x
                // 0.2 x 2400 / 60 = 3.6.
                double speed = Math.Max(0.001, ReadUserDouble(curve, "SpeedScale") ?? 1.0);
                // mm^3/s-like relative demand.
                demands.Add(width * height * flow * defaultFeed * speed / 60.0);
            }

            var risks = new List<Point3d>();
            var links = new List<Curve>();
            var severities = new List<double>();
            int increases = 0, decreases = 0;
            double maxChange = 0.0;
            // Starting at 1 pairs each path with its predecessor. With zero or one analyzed path
            // there are no transitions, and Acceptable is true.
            for (int i = 1; i < paths.Count; i++)
            {
                double previous = demands[i - 1];
                double current = demands[i];
                // The change is measured against the earlier path. Example: 3.6 then 5.4 gives 1.8
                // / 3.6 = 0.5.
                double relative = Math.Abs(current - previous) / Math.Max(0.001, previous);
                double gap = paths[i - 1].PointAtEnd.DistanceTo(paths[i].PointAtStart);
                // Touching paths (gap of about 0) do not get the factor. A gap of 1 mm with the
                // default 2 mm threshold turns 0.5 into 0.625, which exceeds the 0.5 limit.
                double travelFactor = gap > 1e-9 && gap <= shortTravel ? 1.25 : 1.0;
                double severity = relative * travelFactor;
                // The maximum covers every transition, including ones under the limit, and already
                // includes the travel factor.
                maxChange = Math.Max(maxChange, severity);
                if (severity <= changeLimit) continue;
                // Equal demands can never reach this line because the limit is at least 0.01, so
                // the else branch only counts real decreases.
                if (current > previous) increases++; else decreases++;
                // The risk point is the start of the later path. The link runs from the end of the
                // earlier path to that start.
                risks.Add(paths[i].PointAtStart);
                links.Add(new LineCurve(paths[i - 1].PointAtEnd, paths[i].PointAtStart));
                severities.Add(severity);
            }

            DA.SetData(0, severities.Count == 0);
            DA.SetDataList(1, risks);
            DA.SetDataList(2, links);
            DA.SetDataList(3, demands);
            DA.SetDataList(4, severities);
            DA.SetData(5,
                $"Input Paths: {inputPaths.Count}\n" +
                $"Analyzed Paths: {paths.Count}\n" +
                $"Risk Transitions: {severities.Count}\n" +
                $"Abrupt Demand Increases: {increases}\n" +
                $"Abrupt Demand Decreases: {decreases}\n" +
                $"Maximum Relative Change: {maxChange:P1}\n" +
                $"Configured Change Limit: {changeLimit:P1}\n" +
                $"Short-Travel Restart Threshold: {shortTravel:0.###}\n" +
                "Interpretation: Increases may under-extrude initially; decreases may blob or over-extrude.");
            if (severities.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{severities.Count} abrupt extrusion-demand transition(s) found.");
        }

        /// <summary>
        /// Reads a numeric user-dictionary entry stored as a double, float, int or parsable string;
        /// any other type yields null.
        /// </summary>
        private static double? ReadUserDouble(Curve curve, string key)
        {
            try
            {
                if (!curve.UserDictionary.ContainsKey(key)) return null;
                object value = curve.UserDictionary[key];
                if (value is double d) return d;
                if (value is float f) return f;
                if (value is int i) return i;
                // Strings are parsed with the current culture's number format.
                if (value is string s && double.TryParse(s, out double parsed)) return parsed;
            }
            catch { }
            // Null means the key is missing, the type is unsupported, the parse failed or reading
            // threw. Callers then use their fallback.
            return null;
        }

        public override Guid ComponentGuid => new Guid("{B006BE5C-29AB-4C06-91CD-DDEED650B74C}");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("FDMVolumetric.png");
    }
}
