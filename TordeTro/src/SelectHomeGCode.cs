/*
 * Grasshopper component that appends one G28 homing line to the settings returned by Duplicate()
 * of an incoming G-code stream, with the axis letters chosen by three context-menu toggles. It
 * outputs that stream with a short summary of the command. The toggles are saved with the
 * document, and each change records an undo step and re-solves the component.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Inserts a G28 homing command into the G-code stream with control over which axes to home.
    /// </summary>
    public class SelectHomeGCode : GH_Component
    {
        /// <summary>
        /// All three axes home by default, and the order of the checks below fixes the letter order
        /// as X, Y, Z.
        /// </summary>
        private bool m_homeX = true;
        private bool m_homeY = true;
        private bool m_homeZ = true;

        public SelectHomeGCode()
            : base("Selected Axes Home", "SelHomeAxes",
                "Adds a G28 homing command to the G-code stream with selected axes.",
                "TordeTro", "01 Stream")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable selected-axis homing summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghStream = null;

            // With nothing connected the solve stops and no outputs are set.
            if (!DA.GetData(0, ref ghStream)) return;

            // Extract base settings from the GH wrapper
            BaseGCodeSettings gCodeSettings = ghStream.Value?.Duplicate();

            // Null when the wrapper holds no settings; the command is appended to the object
            // returned by Duplicate rather than to ghStream.Value.
            if (gCodeSettings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            // Build the G28 command string based on the toggles
            string cmd = "G28";
            // With all toggles off, the line is a bare "G28 ; Home selected axes". Example: X and
            // Z on with Y off gives "G28 XZ ; Home selected axes".
            if (m_homeX || m_homeY || m_homeZ)
            {
                cmd += " ";
                if (m_homeX) cmd += "X";
                if (m_homeY) cmd += "Y";
                if (m_homeZ) cmd += "Z";
            }
            cmd += " ; Home selected axes";

            // Append the command to the GCode stream
            gCodeSettings.GCode.AppendLine(cmd);

            // Update the outgoing GH wrapper
            DA.SetData(0, new GH_GCodeSettings(gCodeSettings));
            // Splitting at ';' and trimming leaves only the command for the summary, e.g. "G28
            // XZ".
            DA.SetData(1, "Inserted selected-axis homing command. Appended: " + cmd.Split(';')[0].Trim());
        }
        
        /// <summary>
        /// The check marks mirror the fields, and each handler flips exactly one of them.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            var mX = Menu_AppendItem(menu, "Home X Axis", ToggleHomeX, true, m_homeX);
            mX.ToolTipText = "Enable or disable homing for the X axis.";
            var mY = Menu_AppendItem(menu, "Home Y Axis", ToggleHomeY, true, m_homeY);
            mY.ToolTipText = "Enable or disable homing for the Y axis.";
            var mZ = Menu_AppendItem(menu, "Home Z Axis", ToggleHomeZ, true, m_homeZ);
            mZ.ToolTipText = "Enable or disable homing for the Z axis.";
        }

        private void ToggleHomeX(object sender, EventArgs e) { 
            // The undo record is taken before the flip, so an undo restores the previous axis
            // choice.
            RecordUndoEvent("Toggle Home X Axis"); 
            m_homeX = !m_homeX; 
            ExpireSolution(true); 
        }
        private void ToggleHomeY(object sender, EventArgs e) { 
            RecordUndoEvent("Toggle Home Y Axis"); 
            m_homeY = !m_homeY; 
            ExpireSolution(true); 
        }
        private void ToggleHomeZ(object sender, EventArgs e) { 
            RecordUndoEvent("Toggle Home Z Axis"); 
            m_homeZ = !m_homeZ; 
            ExpireSolution(true); 
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("HomeX", m_homeX);
            writer.SetBoolean("HomeY", m_homeY);
            writer.SetBoolean("HomeZ", m_homeZ);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // These keys match the ones that Write stores.
            m_homeX = reader.GetBoolean("HomeX");
            m_homeY = reader.GetBoolean("HomeY");
            m_homeZ = reader.GetBoolean("HomeZ");
            return base.Read(reader);
        }

        /// <summary>
        /// Saved files refer to the component by this GUID, so it has to stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8b220e4f-4be2-4824-96ad-d3e093c5b952");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.HomeAxiB.png";
                // With no matching embedded resource, the getter returns null.
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null) { return new System.Drawing.Bitmap(stream); }
                }
                return null;
            }
        }
    }
}
