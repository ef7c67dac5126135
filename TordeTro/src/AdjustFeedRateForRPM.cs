using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Reflection;

namespace TordeTro
{
    /// <summary>
    /// Scales the feed in proportion to spindle speed, which keeps feed per revolution, the chip
    /// load, constant.
    /// </summary>
    public class AdjustFeedRateForRPM : GH_Component
    {
        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }
        public AdjustFeedRateForRPM()
          : base("AdjustFeedRateForRPM", "AdjFeedRPM",
              "Adjusts the feed rate based on a target spindle speed while maintaining chip load.",
              "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Current RPM", "CRPM", "The current spindle speed in RPM.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Target RPM", "TRPM", "The target spindle speed in RPM.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Current Feed Rate", "CFR", "The current feed rate in IPM or MM/min, matching target feed rate units.", GH_ParamAccess.item);

        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Adjusted Feed Rate", "AFR", "The adjusted feed rate to maintain chip load at the target RPM, in the same units as the current feed rate.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double currentRPM = 0.0;
            double targetRPM = 0.0;
            double currentFeedRate = 0.0;

            // Retrieve inputs
            if (!DA.GetData(0, ref currentRPM) ||
                !DA.GetData(1, ref targetRPM) ||
                !DA.GetData(2, ref currentFeedRate))
            {
                return;
            }

            // Ensure current RPM is not zero to avoid division by zero
            if (currentRPM == 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Current RPM cannot be zero.");
                return;
            }

            // Calculate adjusted feed rate
            double adjustedFeedRate = (targetRPM / currentRPM) * currentFeedRate;

            // Output the adjusted feed rate
            DA.SetData(0, adjustedFeedRate);
        }

        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Get the current executing assembly
                System.Reflection.Assembly assembly = Assembly.GetExecutingAssembly();

                // Specify the namespace and resource name
                string resourceName = "TordeTro.Properties.SpindleSet.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("a3e710b1-e3bf-42e8-a0f4-e5d5cbf77f3a"); }
        }
    }
}
