/*
 * Grasshopper component that orders curves into a cutting sequence by greedy nearest-endpoint
 * search, reversing curves so each begins at the end closest to where the previous one finished.
 * OptimizeCurves records a start and an end for every curve in the shared allEndpoints list, then
 * repeatedly asks FindNextClosestEndpoint for the nearest endpoint of an unused curve and
 * continues from that curve's opposite end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace TordeTro
{
    public class ToolpathOptimizer : GH_Component
    {
        /// <summary>
        /// Both fields are overwritten or cleared on every solve and only hold data for the current
        /// run.
        /// </summary>
        private List<Curve> curves = new List<Curve>();
        private List<CurveEndpoint> allEndpoints = new List<CurveEndpoint>();

        public ToolpathOptimizer()
            : base("Toolpath Optimizer", "TPO",
                  "Reorders curves and optimizes toolpaths based on closest-point strategy",
                  "TordeTro", "Tools")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to optimize", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Optimized Toolpaths", "OT", "Ordered list of optimized toolpaths", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Get input curves
            List<Curve> inputCurves = new List<Curve>();
            if (!DA.GetDataList(0, inputCurves)) return;

            // Optimize curves
            List<Curve> optimizedCurves = OptimizeCurves(inputCurves);
            
            // Output optimized curves
            DA.SetDataList(0, optimizedCurves);
        }

        private List<Curve> OptimizeCurves(List<Curve> inputCurves)
        {
            curves = inputCurves;
            allEndpoints.Clear();

            // Collect all endpoints
            for (int i = 0; i < curves.Count; i++)
            {
                allEndpoints.Add(new CurveEndpoint 
                { 
                    Point = curves[i].PointAtStart, 
                    IsStartPoint = true, 
                    CurveIndex = i 
                });
                allEndpoints.Add(new CurveEndpoint 
                { 
                    Point = curves[i].PointAtEnd, 
                    IsStartPoint = false, 
                    CurveIndex = i 
                });
            }

            List<Curve> optimizedCurves = new List<Curve>();
            
            // Start with the first endpoint
            if (allEndpoints.Count == 0) return optimizedCurves;

            // This is the start of curve 0, at distance zero from itself, so curve 0 is always
            // output first and unreversed.
            CurveEndpoint currentEndpoint = allEndpoints[0];
            HashSet<int> processedCurves = new HashSet<int>();

            while (processedCurves.Count < curves.Count)
            {
                // Find the next closest endpoint
                var nextEndpoint = FindNextClosestEndpoint(currentEndpoint, processedCurves);
                
                if (!nextEndpoint.HasValue)
                {
                    // If no more valid endpoints, break
                    break;
                }
                
                // Determine if this curve needs to be flipped to connect properly
                var nextEndpointValue = nextEndpoint.Value;
                processedCurves.Add(nextEndpointValue.CurveIndex);

                // Create a copy of the curve
                Curve processedCurve = curves[nextEndpointValue.CurveIndex].DuplicateCurve();
                
                // Determine if we should flip the curve
                bool shouldFlip = !nextEndpointValue.IsStartPoint;
                // A curve reached at its end is reversed so the toolpath starts there; a closed
                // curve's start is recorded first and wins the tie, so it stays as is.
                if (shouldFlip)
                {
                    processedCurve.Reverse();
                }
                
                optimizedCurves.Add(processedCurve);

                // Update current endpoint to the opposite end of the just-processed curve
                currentEndpoint = allEndpoints.FirstOrDefault(ep => 
                    ep.CurveIndex == nextEndpointValue.CurveIndex && 
                    ep.IsStartPoint == shouldFlip);
            }

            return optimizedCurves;
        }

        /// <summary>
        /// Scans every endpoint of unprocessed curves; squared distance keeps the same order
        /// without square roots, and the strict comparison lets the earlier record win ties. Null
        /// means no unprocessed curve remains.
        /// </summary>
        private CurveEndpoint? FindNextClosestEndpoint(CurveEndpoint currentEndpoint, HashSet<int> processedCurves)
        {
            double minDistance = Double.MaxValue;
            CurveEndpoint? closestEndpoint = null;

            foreach (var endpoint in allEndpoints)
            {
                // Skip if curve is already processed
                if (processedCurves.Contains(endpoint.CurveIndex))
                    continue;

                double distance = currentEndpoint.Point.DistanceToSquared(endpoint.Point);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestEndpoint = endpoint;
                }
            }

            return closestEndpoint;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Returns null when the embedded icon resource is missing.
                var assembly = Assembly.GetExecutingAssembly();

                string resourceName = $"TordeTro.Properties.Optimizer.png";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }

                return null;
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper matches saved definitions to the component by this GUID, so it has to
            // stay fixed.
            get { return new Guid("4b02fb5b-e41a-45cf-a8a5-88114d34ae38"); }
        }

        /// <summary>
        /// A value type, so records returned by the search are copies.
        /// </summary>
        private struct CurveEndpoint
        {
            public Point3d Point;
            public bool IsStartPoint;
            public int CurveIndex;
        }
    }
}
