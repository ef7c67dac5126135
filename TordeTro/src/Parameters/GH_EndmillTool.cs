using System;
using Grasshopper.Kernel.Types;
using TordeTro.Tools;

namespace TordeTro.Parameters
{
    /// <summary>
    /// Grasshopper wrapper for an EndmillTool object.
    /// Makes an EndmillTool show up as a single goo in GH (not unpacked numbers).
    /// </summary>
    public class GH_EndmillTool : GH_Goo<EndmillTool>
    {
        /// <summary>
        /// Default constructor so Grasshopper can create instances as needed.
        /// </summary>
        public GH_EndmillTool()
            : this(new EndmillTool
            {
                Name = "Flat Endmill 6mm",
                Diameter = 6.0,
                Length = 30.0,
                FluteCount = 2,
                ToolNumber = 1,
                ToolType = EndmillToolType.Flat,
                ToolMaterial = ToolMaterial.Carbide,
                ToolCoating = ToolCoating.Uncoated,
                StickOut = 20.0,
                HelixAngle = 30.0,
                MaxRPM = 24000,
                MaxFeed = 6000
            })
        { }

        /// <summary>
        /// Wrap an existing EndmillTool instance.
        /// </summary>
        public GH_EndmillTool(EndmillTool tool)
        {
            Value = tool;
        }

        /// <summary>
        /// Duplicate this goo (used internally by Grasshopper).
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            // Copies the tool so later edits downstream do not change the upstream value; a null
            // tool stays null.
            return new GH_EndmillTool(this.Value?.Duplicate());
        }

        /// <summary>
        /// Is this goo valid (non-null)?
        /// </summary>
        public override bool IsValid => Value != null;

        /// <summary>
        /// Type name shown in Grasshopper.
        /// </summary>
        public override string TypeName => "Endmill Tool";

        /// <summary>
        /// Type description shown in Grasshopper.
        /// </summary>
        public override string TypeDescription => "CNC endmill tool definition";

        /// <summary>
        /// String representation in Grasshopper (shown on the wire / in panels).
        /// </summary>
        public override string ToString()
        {
            if (Value == null) return "Null Endmill";

            var sb = new System.Text.StringBuilder();
            // Example output: "Flat 6mm — Flat Endmill 6mm | 2F Carbide/Uncoated | T1" for the
            // default tool.
            sb.Append($"{Value.ToolType} {Value.Diameter:0.###}mm");
            if (!string.IsNullOrWhiteSpace(Value.Name))
                sb.Append($" — {Value.Name}");

            sb.Append($" | {Value.FluteCount}F {Value.ToolMaterial}/{Value.ToolCoating}");
            sb.Append($" | T{Value.ToolNumber}");

            return sb.ToString();
        }
    }
}
