/*
 * Builds a 3D-printing settings object from seven component inputs and emits it on one output.
 * Each solve reads the inputs by index in registration order, stops without setting the output if
 * any read fails, casts the three integer inputs to enums, and wraps the resulting
 * PrintingGCodeSettings in a GH_GCodeSettings value for downstream components.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Drawing;

using Rhino.Geometry;


namespace TordeTro
{
    public class SetPrintingGCode : GH_Component
    {
        public SetPrintingGCode()
          : base("Set Printing GCode Stream", "SetPrintingGCodeStream",
              "Sets the G-code settings for 3D Printing operations.",
              "TordeTro", "G-code")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Feed rate is the only input without a default, so the component outputs nothing
            // until it is supplied.
            pManager.AddNumberParameter("Feed Rate", "FR", "Feed rate", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bed Temp", "BT", "Bed temperature", GH_ParamAccess.item, 60.0);
            pManager.AddNumberParameter("Extruder Temp", "ET", "Extruder temperature", GH_ParamAccess.item, 220.0);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height", GH_ParamAccess.item, 15.0);
            pManager.AddIntegerParameter("Coordinate Mode", "CM", "Coordinate mode (0 for Absolute, 1 for Incremental)", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Plane", "PL", "Plane (0 for XY, 1 for ZX, 2 for YZ)", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Units", "UN", "Units (0 for Metric, 1 for Imperial)", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // The custom parameter type is what carries the GH_GCodeSettings value set in
            // SolveInstance.
            pManager.AddParameter(new Param_GCodeSettings(), "Updated GCode Stream", "GCode", "Updated G-code settings", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double feedRate = 0.0;
            double bedTemp = 0.0;
            double extruderTemp = 0.0;
            double safeHeight = 0.0;
            int coordModeInt = 0;
            int planeInt = 0;
            int unitInt = 0;

            // Indices 0 to 6 follow the order of RegisterInputParams, so reordering the inputs
            // there shifts every one of these reads.
            if (!DA.GetData(0, ref feedRate)) return;
            if (!DA.GetData(1, ref bedTemp)) return;
            if (!DA.GetData(2, ref extruderTemp)) return;
            if (!DA.GetData(3, ref safeHeight)) return;
            if (!DA.GetData(4, ref coordModeInt)) return;
            if (!DA.GetData(5, ref planeInt)) return;
            if (!DA.GetData(6, ref unitInt)) return;

            // The casts keep the raw integer, so an input such as 3 passes through as that numeric
            // enum value.
            CoordinateMode coordMode = (CoordinateMode)coordModeInt;
            PlaneSelection plane = (PlaneSelection)planeInt;
            Units unit = (Units)unitInt;

            // The position starts at the origin, so each solve produces settings positioned at the
            // world origin.
            PrintingGCodeSettings printingSettings = new PrintingGCodeSettings
            {
                FeedRate = feedRate,
                BedTemp = bedTemp,
                ExtruderTemp = extruderTemp,
                SafeHeight = safeHeight,
                CoordMode = coordMode,
                Plane = plane,
                Unit = unit,
                CurrentPosition = Point3d.Origin
            };

            DA.SetData(0, new GH_GCodeSettings(printingSettings));
        }
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3879c113-0904-4edb-9949-e9b706d32d61");

        protected override System.Drawing.Bitmap Icon => null;
    }
}
